using System.Text.Json;
using Microsoft.Maui.ApplicationModel;

namespace NortaVan.Services;

public class UpdateCheckResult
{
    public bool NeedsUpdate { get; set; }
    public string StoreUrl { get; set; } = "";
}

/// <summary>
/// يتحقق عند بدء التطبيق إذا كان يوجد تحديث إلزامي من الموقع.
/// يقرأ version.json من عنوان السيرفر (ApiConfig.BaseUrl)
/// ويقارن MinBuild مع رقم البناء الحالي للتطبيق (AppInfo.BuildString)
/// </summary>
public class UpdateCheckService
{
    private static string VersionUrl => ApiConfig.BaseUrl + "/version.json";

    /// <summary>
    /// يقارن رقم البناء الحالي (AppInfo.BuildString) مع ما في version.json.
    /// إذا كان الحالي أقل من MinBuild → يحتاج لتحديث إلزامي.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            // The short timeout keeps a slow server from holding up startup. A timeout lands in
            // the catch and reports no update.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (PrileLin)");
            var json = await http.GetStringAsync(VersionUrl);
            var info = JsonSerializer.Deserialize<VersionInfo>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A body of "null" means no update is required.
            if (info is null) return new UpdateCheckResult { NeedsUpdate = false };

            // A non-numeric build string counts as build 0, so any positive MinBuild then forces
            // an update.
            int currentBuild = int.TryParse(AppInfo.Current.BuildString, out var b) ? b : 0;

            return new UpdateCheckResult
            {
                NeedsUpdate = currentBuild < info.MinBuild,
                StoreUrl    = info.StoreUrl ?? ""
            };
        }
        catch { return new UpdateCheckResult { NeedsUpdate = false }; }
    }

    private class VersionInfo
    {
        public int    MinBuild { get; set; }
        public string? StoreUrl { get; set; }
    }
}
