namespace NortaVan.Services;

/// <summary>
/// إعدادات API - تحدد عنوان السيرفر الرئيسي.
/// التطبيق يستخدم هذا العنوان لكل استدعاء API.
/// The environment variable NORTAVAN_SERVER (e.g. http://127.0.0.1:5080), when set, replaces this
/// address and the addresses of the outside services the app calls.
/// </summary>
public static class ApiConfig
{
    private static string? Server =>
        Environment.GetEnvironmentVariable("NORTAVAN_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : null;

    // ─── العنوان الرئيسي: النطاق الجديد الذي يخدم مسارات الـ API ───
    public static string BaseUrl => Server ?? "https://api.learning-portal.example";
    /// <summary>
    /// BaseUrl plus "/api".
    /// </summary>
    public static string ApiUrl => BaseUrl + "/api";

    /// <summary>
    /// An outside service's address, sent to NORTAVAN_SERVER when it is set, else as written.
    /// </summary>
    public static string Outside(string url) =>
        Server is { } server ? server + new Uri(url).PathAndQuery : url;
}
