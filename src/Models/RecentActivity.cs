using System;
using System.Text.Json.Serialization;

namespace NortaVan.Models
{
    public class RecentActivity
    {
        public DateTime Date { get; set; }
        public string Icon { get; set; } = "🌱";
        public int Points { get; set; }
        public string BackgroundColor { get; set; } = "#F5F5F5";  // اللون الافتراضي
        public string TextColor { get; set; } = "#424242";        // اللون الافتراضي        
        /// <summary>
        /// Age is measured against the local clock and each unit is truncated by the int cast, so
        /// 90 minutes fails the minutes test, gives TotalHours 1.5 and reads "منذ 1 ساعة".
        /// </summary>
        public string TimeAgo
        {
            get
            {
                var timeSpan = DateTime.Now - Date;
                if (timeSpan.TotalMinutes < 60)
                    return $"منذ {(int)timeSpan.TotalMinutes} دقيقة";
                if (timeSpan.TotalHours < 24)
                    return $"منذ {(int)timeSpan.TotalHours} ساعة";
                // Anything under 30 whole days is still shown in days, so 29.9 days reads 29.
                if (timeSpan.TotalDays < 30)
                    return $"منذ {(int)timeSpan.TotalDays} يوم";
                // From 30 days on, a fixed day/month/year date replaces the relative text.
                return Date.ToString("dd/MM/yyyy");
            }
        }
        public string Title { get; set; } = string.Empty;
    }
    

    public class ArticleCompletionDto
    {
        /// <summary>
        /// These names bind the camelCase JSON keys in System.Text.Json.
        /// </summary>
        [JsonPropertyName("completedAt")]
        public DateTime CompletedAt { get; set; }

        [JsonPropertyName("pointsEarned")]
        public int PointsEarned { get; set; }

        [JsonPropertyName("scorePercentage")]
        public decimal ScorePercentage { get; set; }

        [JsonPropertyName("articleTitle")]
        public string ArticleTitle { get; set; } = string.Empty;
    }

}
