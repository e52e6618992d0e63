/*
 * Holds one completed activity for display: its content identifiers, title and description, points
 * and score, completion time and icon styling, plus date and score strings prepared beforehand. It
 * has no logic of its own.
 */
using System;

namespace NortaVan.Pages
{
    public class ActivityViewModel
    {
        public string ContentType { get; set; }
        public int ContentId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Points { get; set; }
        public int Score { get; set; }
        public DateTime CompletedAt { get; set; }
        public string Icon { get; set; }
        public string IconBackgroundColor { get; set; }
        
        // خصائص إضافية للعرض
        public string DateText { get; set; }
        public string ScoreText { get; set; }
    }
}
