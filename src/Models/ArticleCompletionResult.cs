/*
 * Carries the reply after an article's game or quiz is completed: points earned, the new balance,
 * a message and the score breakdown.
 */
namespace NortaVan.Models
{
    // نتيجة إكمال مقال أو لعبة (Articles/{id}/complete-game)
    public class ArticleCompletionResult
    {
        public int PointsEarned { get; set; }
        public int CurrentPoints { get; set; }
        public string Message { get; set; }
        public double ScorePercentage { get; set; }
        public int CorrectAnswers { get; set; }
        public int TotalQuestions { get; set; }
    }
}
