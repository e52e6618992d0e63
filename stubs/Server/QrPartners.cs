/*
 * Maps the access-card and printed-code endpoints. An access card's code is matched
 * case-insensitively to an NFC id, and a printed code is checked for a matching HMAC-SHA256
 * signature. Recycling (two points per item) and eco activities are credited through Store.Earn,
 * with an optional code id that counts only once in UsedCodes. Partners, their rewards with a
 * canAfford flag per user, and a redeem that deducts a reward's points are also served here. The
 * Store part lazily loads these lists from the seed and holds the used codes, completed activities
 * and redemptions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NortaVan.Server;

/// <summary>
/// The printed QR codes and the partners: access cards (an ECOCARD: code standing for an issued
/// NFC card), the recycling and activity codes the association prints (signed with the server's
/// key, which never leaves the server), each code used once, the eco activities, partners with
/// their codes, their rewards, and a redeem that needs enough points.
/// </summary>
public static class QrPartnerEndpoints
{
    // مفتاح توقيع الرموز المطبوعة: عند الخادم وحده
    private const string SigningKey = "NortaVan-printed-qr-server-2024-b61d0e7a93c4f528";
    private const int PointsPerItem = 2;

    public static void MapQrPartners(this WebApplication app, Store store)
    {
        app.MapPost("/api/AccessCards/redeem", (QrBody body) =>
        {
            lock (store.Lock)
                return store.AccessCards.FirstOrDefault(c => string.Equals(c.Code, body.QrData?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } card
                    ? Results.Json(new { nfcId = card.NfcId })
                    : Results.NotFound(new { error = "بطاقة الدخول غير معروفة" });
        });

        app.MapPost("/api/Qr/verify", (QrBody body) => IsSigned(body.QrData)
            ? Results.Json(new { valid = true })
            : Results.BadRequest(new { error = "الرمز غير موقّع أو تم التلاعب به" }));

        app.MapPost("/api/Tasks/complete-recycling", (RecyclingBody body) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(body.UserId) is not { } user)
                    return Results.NotFound(new { error = "userNotFound", message = "المستخدم غير موجود" });
                if (body.ItemsCollected <= 0)
                    return Results.BadRequest(new { error = "noItems", message = "لا توجد مواد لتسجيلها" });
                if (body.QrUniqueId != null && !store.UsedCodes.Add(body.QrUniqueId))
                    return Results.Conflict(new { error = "qrAlreadyUsed", message = "هذا الرمز تم استخدامه مسبقاً" });

                var points = body.ItemsCollected * PointsPerItem;
                var total = store.Earn(user, new ActivityRecord
                {
                    ActivityType = "recycling", ContentId = body.TaskId, ActivityTitle = "إعادة التدوير",
                    Description = $"💧 {body.WaterBottles} 🥤 {body.SodaCans}", Points = points
                });
                return Results.Json(new { pointsAdded = points, totalPoints = total });
            }
        });

        app.MapPost("/api/EnvironmentalActivities/complete", (ActivityBody body) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(body.UserId) is not { } user)
                    return Results.NotFound(new { error = "userNotFound", message = "المستخدم غير موجود" });
                if (store.EcoActivities.FirstOrDefault(a => a.Id == body.ActivityId) is not { } activity)
                    return Results.NotFound(new { error = "activityNotFound", message = "النشاط غير موجود" });
                if (store.CompletedEcoActivities.Contains((user.Id, activity.Id)))
                    return Results.Conflict(new { error = "alreadyCompleted", message = "لقد أكملت هذا النشاط مسبقاً" });
                if (body.QrUniqueId != null && !store.UsedCodes.Add(body.QrUniqueId))
                    return Results.Conflict(new { error = "qrAlreadyUsed", message = "هذا الرمز تم استخدامه مسبقاً" });

                store.CompletedEcoActivities.Add((user.Id, activity.Id));
                var total = store.Earn(user, new ActivityRecord
                {
                    ActivityType = "activity", ContentId = activity.Id, ActivityTitle = activity.Title,
                    Description = activity.Type, Points = activity.Points
                });
                return Results.Json(new { pointsAdded = activity.Points, totalPoints = total, activityType = activity.Type });
            }
        });

        app.MapGet("/api/PartnerRewards/all-with-points/{userId:int}", (int userId) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(userId) is not { } user)
                    return Results.NotFound(new { message = "المستخدم غير موجود" });
                return Results.Json(new
                {
                    userPoints = user.CurrentPoints,
                    allRewards = store.Rewards.Select(r => new
                    {
                        r.Id, r.PartnerId, partnerName = store.Partners.FirstOrDefault(p => p.Id == r.PartnerId)?.Name,
                        r.Name, r.NameKu, r.NameEn, r.Points, canAfford = user.CurrentPoints >= r.Points
                    }).ToList()
                });
            }
        });

        // the partners' codes stay with the partners
        app.MapGet("/api/Partners", () => Results.Json(store.Partners.Select(p => new { p.Id, p.Name }).ToList()));

        app.MapGet("/api/Partners/verify-code/{code}", (string code) =>
            store.Partners.FirstOrDefault(p => p.Code == code) is { } partner
                ? Results.Json(new { valid = true, partnerId = partner.Id, partnerName = partner.Name, message = "كود الشريك صحيح" })
                : Results.NotFound(new { valid = false, partnerId = 0, message = "كود الشريك غير صحيح" }));

        app.MapPost("/api/Partners/{partnerId:int}/app-redeem", (int partnerId, RedeemBody body) =>
        {
            lock (store.Lock)
            {
                if (store.Rewards.FirstOrDefault(r => r.Id == body.RewardId && r.PartnerId == partnerId) is not { } reward)
                    return Results.BadRequest(new { message = "هذه الهدية ليست من هذا الشريك" });
                if (store.FindUser(body.UserId) is not { } user)
                    return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (user.CurrentPoints < reward.Points)
                    return Results.BadRequest(new { message = $"نقاطك غير كافية: تحتاج {reward.Points} وعندك {user.CurrentPoints}" });

                user.CurrentPoints -= reward.Points;
                store.Redemptions.Add(new RedemptionRecord(user.Id, reward.Id, partnerId, reward.Points, DateTime.Now));
                return Results.Json(new { message = "تم استرداد الهدية", rewardName = reward.Name,
                                          pointsDeducted = reward.Points, remainingPoints = user.CurrentPoints });
            }
        });
    }

    /// <summary>HMAC-SHA256 of a code's data with the server's key, in hex.</summary>
    public static string Sign(string data) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SigningKey), Encoding.UTF8.GetBytes(data)));

    /// <summary>
    /// A printed code (JSON, or Base64 of it) whose signature matches its data: {"d":…,"s":sig},
    /// or the older {"payload":…,"signature":sig}; the data is signed as it is written in the code.
    /// </summary>
    public static bool IsSigned(string? qrData)
    {
        try
        {
            var text = qrData?.Trim() ?? "";
            if (!text.StartsWith('{')) text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            var root = JsonDocument.Parse(text).RootElement;
            var (data, signature) =
                root.TryGetProperty("d", out var d) && root.TryGetProperty("s", out var s) ? (d, s)
                : root.TryGetProperty("payload", out var p) && root.TryGetProperty("signature", out var g) ? (p, g)
                : default;
            return signature.ValueKind == JsonValueKind.String && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Sign(data.GetRawText())), Encoding.ASCII.GetBytes(signature.GetString()!.ToUpperInvariant()));
        }
        catch (Exception) { return false; }
    }

    public record QrBody(string? QrData);
    public record RecyclingBody(int TaskId, int UserId, int WaterBottles, int SodaCans, int ItemsCollected, string? QrUniqueId);
    public record ActivityBody(int ActivityId, int UserId, string? QrUniqueId);
    public record RedeemBody(int UserId, int RewardId);
}

/// <summary>A printed access card: its code stands for the issued NFC card.</summary>
public record AccessCardRecord(string Code, string NfcId);

/// <summary>A code the association printed, with the id it carries; Base64 when printed so.</summary>
public record PrintedCodeRecord(string Id, JsonElement Qr, bool Base64);

/// <summary>An eco activity (visit, campaign, workshop) with its points.</summary>
public record EcoActivityRecord(int Id, string Title, string Type, int Points);

public record PartnerRecord(int Id, string Name, string Code);

public record RewardRecord(int Id, int PartnerId, string Name, string? NameKu, string? NameEn, int Points);

public record RedemptionRecord(int UserId, int RewardId, int PartnerId, int Points, DateTime RedeemedAt);

public partial class Store
{
    private List<AccessCardRecord>? _accessCards;
    private List<PrintedCodeRecord>? _printedCodes;
    private List<EcoActivityRecord>? _ecoActivities;
    private List<PartnerRecord>? _partners;
    private List<RewardRecord>? _rewards;

    public List<AccessCardRecord> AccessCards => _accessCards ??= Seed["accessCards"]?.Deserialize<List<AccessCardRecord>>(Json.Options) ?? [];
    public List<PrintedCodeRecord> PrintedCodes => _printedCodes ??= Seed["printedCodes"]?.Deserialize<List<PrintedCodeRecord>>(Json.Options) ?? [];
    public List<EcoActivityRecord> EcoActivities => _ecoActivities ??= Seed["ecoActivities"]?.Deserialize<List<EcoActivityRecord>>(Json.Options) ?? [];
    public List<PartnerRecord> Partners => _partners ??= Seed["partners"]?.Deserialize<List<PartnerRecord>>(Json.Options) ?? [];
    public List<RewardRecord> Rewards => _rewards ??= Seed["rewards"]?.Deserialize<List<RewardRecord>>(Json.Options) ?? [];

    /// <summary>The ids of the printed codes already used (each counts once).</summary>
    public HashSet<string> UsedCodes { get; } = [];
    public HashSet<(int UserId, int ActivityId)> CompletedEcoActivities { get; } = [];
    public List<RedemptionRecord> Redemptions { get; } = [];

    /// <summary>What a camera reads from the printed code with this id.</summary>
    public string PrintedCode(string id)
    {
        var code = PrintedCodes.First(c => c.Id == id);
        var text = code.Qr.GetRawText();
        return code.Base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) : text;
    }
}
