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
    }

    // تقدم المستخدم في محتوى واحد (Users/{id}/progress/{type}/{id} و recent-progress)
    public class UserProgressDto
    {
        public string ContentType { get; set; }
        public string Status { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? Score { get; set; }
    }
}
