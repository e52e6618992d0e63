namespace NortaVan.Services;

/// <summary>
/// إعدادات API - تحدد عنوان السيرفر الرئيسي.
/// التطبيق يستخدم هذا العنوان لكل استدعاء API.
/// </summary>
public static class ApiConfig
{
    // ─── العنوان الرئيسي: النطاق الجديد الذي يخدم مسارات الـ API ───
    public const string BaseUrl = "https://api.learning-portal.example";
    /// <summary>
    /// Keep this equal to BaseUrl plus "/api"; it is a separate literal, so change both together.
    /// </summary>
    public const string ApiUrl = "https://api.learning-portal.example/api";
}
