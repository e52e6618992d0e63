namespace NortaVan.Pages
{
    /// <summary>
    /// Display model for one article or video in the articles list; the colours are hex strings.
    /// </summary>
    public class ArticleViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Points { get; set; }
        public string ContentType { get; set; }
        public string ShortContent { get; set; }
        public string ContentTypeIcon { get; set; }
        public string BackgroundColor { get; set; }

        // حالة الإكمال
        public bool IsCompleted { get; set; }
        public int UserScore { get; set; }
        public string CompletionIcon { get; set; }
        public string CompletionText { get; set; }
        public string CompletionBadgeColor { get; set; }
    }
}
