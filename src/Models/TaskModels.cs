using NortaVan.Helpers;

namespace NortaVan.Models
{
    // مهمة بيئية كما يرسلها السيرفر (Tasks/active)، ونصوصها بلغة التطبيق الحالية
    public class EcoTask
    {
        public int Id { get; set; }
        public string NameAr { get; set; }
        public string NameKu { get; set; }
        public string NameEn { get; set; }
        // recycling / visit / planting / carbon_calculator
        public string TaskType { get; set; }
        // qr / nfc / غير ذلك = داخل التطبيق
        public string TaskMethod { get; set; }
        public string LocationAr { get; set; }
        public string LocationKu { get; set; }
        public string LocationEn { get; set; }
        public int Points { get; set; }
        // مهام النظام (مثل مكافأة الدخول اليومي) لا تُعرض للطفل
        public bool IsUserFacing { get; set; }

        public bool IsCarbonCalculator => TaskType == "carbon_calculator";

        public string DisplayName => Tr.L(NameAr, NameKu, NameEn);

        public string LocalizedLocation => Tr.L(LocationAr, LocationKu, LocationEn);

        public string TaskTypeIcon => TaskType switch
        {
            "recycling" => "♻️",
            "visit" => "📍",
            "planting" => "🌳",
            "carbon_calculator" => "🧮",
            _ => "🌱"
        };

        public string TaskTypeName => TaskType switch
        {
            "recycling" => Tr.L("إعادة تدوير", "ڕیسایکڵکردنەوە", "Recycling"),
            "visit" => Tr.L("زيارة موقع", "سەردانی شوێن", "Place visit"),
            "planting" => Tr.L("زراعة", "چاندن", "Planting"),
            "carbon_calculator" => Tr.L("حاسبة البصمة الكربونية", "ژمێرەری شوێنپێی کاربۆن", "Carbon calculator"),
            _ => Tr.L("مهمة بيئية", "ئەرکی ژینگەیی", "Eco task")
        };

        public string MethodIcon => TaskMethod switch
        {
            "qr" => "📷",
            "nfc" => "📶",
            _ => "📱"
        };
    }

    // ردّ السيرفر على إرسال إجابات الحاسبة (Tasks/complete-carbon-calculator)
    public class CalculatorResult
    {
        public string Level { get; set; }
        public string LevelIcon { get; set; }
        public string Message { get; set; }
        public int PointsEarned { get; set; }
        public List<string> Tips { get; set; } = new();
        public DateTime NextCalculatorDate { get; set; }
        public int TotalCarbonPoints { get; set; }
    }

    // طلب إرسال إجابات الحاسبة؛ لا يبنيه أي كود بعد، فلا أعضاء له
    public class CompleteCalculatorRequest
    {
    }

    // إجابة واحدة من الحاسبة ونقاطها الكربونية
    public class CalculatorAnswer
    {
        public int CarbonPoints { get; set; }
    }
}
