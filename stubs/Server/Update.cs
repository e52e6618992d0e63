namespace NortaVan.Server;

public static class UpdateEndpoints
{
    // version.json: the lowest build that may still run, and where to get a newer one
    public static void MapUpdate(this WebApplication app, Store store)
    {
        app.MapGet("/version.json", () => Results.Json(new
        {
            MinBuild = (int)store.Seed["version"]!["minBuild"]!,
            StoreUrl = (string?)store.Seed["version"]!["storeUrl"]
        }));
    }
}
