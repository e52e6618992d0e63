namespace NortaVan.Server;

/// <summary>A user's data, points and history, as every page reads them.</summary>
public static class UserEndpoints
{
    public static void MapUsers(this WebApplication app, Store store)
    {
        app.MapGet("/api/Users/{id:int}", (int id) =>
        {
            lock (store.Lock)
                return store.FindUser(id) is { } u
                    ? Results.Json(new { id = u.Id, name = u.Name, nfcId = u.NfcId, currentPoints = u.CurrentPoints,
                                         gender = u.Gender, avatar = u.Avatar, city = u.City, school = u.School, avatarUrl = u.AvatarUrl })
                    : Results.NotFound(new { message = "المستخدم غير موجود" });
        });

        // the new total; only with that user's own session token
        app.MapPut("/api/Users/{id:int}/points", (int id, PointsRequest body, HttpRequest request) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(id) is not { } u) return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (request.Headers.Authorization.ToString() != $"Bearer {u.SessionToken}")
                    return Results.Json(new { message = "غير مصرح" }, statusCode: 401);
                u.CurrentPoints = body.Points;
                return Results.Json(new { currentPoints = u.CurrentPoints });
            }
        });

        // what the user really did, newest first
        app.MapGet("/api/Users/{id:int}/activities", (int id, int? limit) =>
        {
            lock (store.Lock)
                return Results.Json(new
                {
                    activities = store.Activities.Where(a => a.UserId == id)
                        .OrderByDescending(a => a.CompletedAt).Take(limit ?? 50).ToList()
                });
        });
    }

    public record PointsRequest(int Points);
}
