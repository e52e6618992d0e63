/*
 * Holds server shapes for a user's completed activities and per-content progress, plus helpers
 * that map an activity type to an emoji, a text colour and a light background colour for display.
 */
namespace NortaVan.Models
{
    public class UserActivitiesResponse
    {
        public List<UserActivityDto> Activities { get; set; }
    }

    // نشاط منجز واحد (Users/{id}/activities)
    public class UserActivityDto
    {
        public string ActivityType { get; set; }
        public int ContentId { get; set; }
        public string ActivityTitle { get; set; }
        public string Description { get; set; }
        public int Points { get; set; }
        public int Score { get; set; }
        public DateTime CompletedAt { get; set; }

        // "منذ ..." كما يكتبها RecentActivity
        public string TimeAgo => new RecentActivity { Date = CompletedAt }.TimeAgo;

        /// <summary>
        /// Lower-casing makes "Video" and "video" match alike; a null ActivityType yields null
        /// through ?. and, like any unknown type, falls to the default leaf icon.
        /// </summary>
        public string GetActivityIcon() => ActivityType?.ToLower() switch
        {
            "article" or "text" => "📖",
            "video" => "🎥",
            "game" => "🎮",
            "luckwheel" => "🎡",
            _ => "🌱"
        };

        /// <summary>
        /// Luck-wheel activities get an icon of their own above but take the default green here and
        /// in the background colour.
        /// </summary>
        public string GetActivityColor() => ActivityType?.ToLower() switch
        {
            "article" or "text" => "#1976D2",
            "video" => "#C62828",
            "game" => "#7B1FA2",
            _ => "#2E7D32"
        };

        public string GetActivityBackgroundColor() => ActivityType?.ToLower() switch
        {
            "article" or "text" => "#E3F2FD",
            "video" => "#FFEBEE",
            "game" => "#F3E5F5",
            _ => "#E8F5E8"
        };
    }

    // تقدم المستخدم في محتوى واحد (Users/{id}/progress/{type}/{id} و recent-progress)
    public class UserProgressDto
    {
        public string ContentType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable, so readers must handle progress records that carry no completion time.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? Score { get; set; }
    }
}
