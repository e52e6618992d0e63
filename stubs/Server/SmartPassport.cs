using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>
/// Smart passports: the NFC cards the association issued, the tags linked to each account, login
/// with a tag, and the first activation of a card that makes its account.
/// </summary>
public static class SmartPassportEndpoints
{
    // the app starts registration only on a message holding this text
    private const string UserNotFound = "مستخدم غير موجود";
    private const int WelcomePoints = 50;

    public static void MapSmartPassport(this WebApplication app, Store store)
    {
        app.MapPost("/api/Users/login-nfc", (NfcLoginBody body) =>
        {
            lock (store.Lock)
            {
                if (store.OwnerOf(body.NfcId) is not { } user)
                    return Results.NotFound(new { message = $"{UserNotFound}: لا يوجد حساب مرتبط بهذا الجواز" });
                return Results.Json(Auth(user));
            }
        });

        // is this card one the association issued and registered in the system?
        app.MapGet("/api/Nfcs/{nfcId}", (string nfcId) =>
        {
            lock (store.Lock)
                return store.FindCard(nfcId) is { } card
                    ? Results.Json(new { nfcId = card.NfcId, isRegistered = card.Registered })
                    : Results.NotFound(new { message = "الجواز غير موجود" });
        });

        // the first use of a card: makes its account with the welcome points
        app.MapPost("/api/Users/activate-account", (ActivateBody body) =>
        {
            lock (store.Lock)
            {
                if (store.FindCard(body.NfcId ?? "") is not { Registered: true } card)
                    return Results.BadRequest(new { message = "الجواز غير صحيح أو غير مسجل في النظام" });
                if (store.OwnerOf(card.NfcId) is not null)
                    return Results.Conflict(new { message = "هذا الجواز مفعّل مسبقاً لحساب آخر" });
                if (string.IsNullOrWhiteSpace(body.Name))
                    return Results.BadRequest(new { message = "الاسم مطلوب" });

                var user = new UserRecord
                {
                    Id = store.Users.Select(u => u.Id).DefaultIfEmpty(0).Max() + 1,
                    Name = body.Name.Trim(),
                    NfcId = card.NfcId,
                    CurrentPoints = WelcomePoints,
                    School = body.School,
                    City = body.City,
                    Gender = body.Gender,
                    Avatar = body.Avatar,
                };
                store.Users.Add(user);
                store.UserNfcs.Add(new UserNfcRecord(store.UserNfcs.Count + 1, user.Id, card.NfcId, true, DateTime.Now));
                return Results.Json(Auth(user));
            }
        });

        app.MapGet("/api/UserNfcs", () =>
        {
            lock (store.Lock)
                return Results.Json(store.UserNfcs.Select(n => new { id = n.Id, userId = n.UserId, nfcid = n.NfcId, isprimary = n.IsPrimary, addeddate = n.AddedDate }).ToList());
        });

        // links one more tag (necklace, watch, card) to an account
        app.MapPost("/api/UserNfcs", (UserNfcBody body) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(body.UserId) is null)
                    return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (store.FindCard(body.Nfcid ?? "") is not { Registered: true } card)
                    return Results.BadRequest(new { message = "الجواز غير صحيح أو غير مسجل في النظام" });
                if (store.OwnerOf(card.NfcId) is not null)
                    return Results.Conflict(new { message = "هذا الجواز مرتبط بحساب آخر" });

                var link = new UserNfcRecord(store.UserNfcs.Count + 1, body.UserId, card.NfcId, body.Isprimary, body.Addeddate ?? DateTime.Now);
                store.UserNfcs.Add(link);
                return Results.Created($"/api/UserNfcs/{link.Id}", new { id = link.Id, userId = link.UserId, nfcid = link.NfcId, isprimary = link.IsPrimary, addeddate = link.AddedDate });
            }
        });

        // what the user did, as the login page reports it (e.g. taskName "Login")
        app.MapPost("/api/UserProgress", (JsonObject body) =>
        {
            lock (store.Lock)
            {
                var userId = body["userId"]?.GetValue<int>() ?? 0;
                if (store.FindUser(userId) is null)
                    return Results.NotFound(new { message = "المستخدم غير موجود" });
                body["id"] = store.UserProgress.Count + 1;
                store.UserProgress.Add(body);
                return Results.Created($"/api/UserProgress/{store.UserProgress.Count}", body);
            }
        });
    }

    private static object Auth(UserRecord u) => new
    {
        userId = u.Id, userName = u.Name, nfcId = u.NfcId, currentPoints = u.CurrentPoints,
        sessionToken = u.SessionToken, gender = u.Gender, avatar = u.Avatar,
        city = u.City, school = u.School, avatarUrl = u.AvatarUrl
    };

    public record NfcLoginBody(string NfcId);
    public record ActivateBody(string? NfcId, string? Name, string? School, string? City, string? Gender, string? Avatar);
    public record UserNfcBody(int UserId, string? Nfcid, bool Isprimary, DateTime? Addeddate);
}

/// <summary>A card the association issued; Registered once it is registered in the system (sold).</summary>
public record CardRecord(string NfcId, bool Registered);

/// <summary>A tag linked to an account; each account's first one is its passport (primary).</summary>
public record UserNfcRecord(int Id, int UserId, string NfcId, bool IsPrimary, DateTime AddedDate);

public partial class Store
{
    private List<CardRecord>? _cards;
    private List<UserNfcRecord>? _userNfcs;

    public List<CardRecord> Cards => _cards ??=
        (Seed["cards"]?.AsArray() ?? []).Select(c => c.Deserialize<CardRecord>(Json.Options)!).ToList();

    // each seeded user's own passport is their first linked tag
    public List<UserNfcRecord> UserNfcs => _userNfcs ??=
        Users.Where(u => u.NfcId != "").Select((u, i) => new UserNfcRecord(i + 1, u.Id, u.NfcId, true, DateTime.Now)).ToList();

    public List<JsonObject> UserProgress { get; } = [];

    public CardRecord? FindCard(string nfcId) =>
        Cards.FirstOrDefault(c => string.Equals(c.NfcId, nfcId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The account a tag is linked to, if any.</summary>
    public UserRecord? OwnerOf(string nfcId) =>
        UserNfcs.FirstOrDefault(n => string.Equals(n.NfcId, nfcId, StringComparison.OrdinalIgnoreCase)) is { } link
            ? FindUser(link.UserId) : null;
}
