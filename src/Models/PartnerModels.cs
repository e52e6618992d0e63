/*
 * Shapes for the partner rewards reply: the user's point balance and every reward with its cost,
 * whether the user can afford it, and its name in the app's language.
 */
using NortaVan.Helpers;

namespace NortaVan.Models
{
    // PartnerRewards/all-with-points/{userId}
    public class PartnerRewardsResponse
    {
        public int UserPoints { get; set; }
        public List<PartnerReward> AllRewards { get; set; }
    }

    public class PartnerReward
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string PartnerName { get; set; }
        public string Name { get; set; }
        public string? NameKu { get; set; }
        public string? NameEn { get; set; }
        public int Points { get; set; }
        public bool CanAfford { get; set; }

        // اسم المكافأة بلغة التطبيق، والعربي حين لا توجد ترجمة
        public string LocalizedName => Tr.L(Name, NameKu ?? Name, NameEn ?? Name);

        /// <summary>
        /// CanAfford comes with the data, so green or grey follows that flag rather than a local
        /// comparison of Points with UserPoints.
        /// </summary>
        public string PointsProgressColor => CanAfford ? "#4CAF50" : "#9E9E9E";
    }

    public class Partner
    {
    }
}
