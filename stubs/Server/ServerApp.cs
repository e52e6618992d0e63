using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>Builds the server; the tests start it on a free loopback port.</summary>
public static class ServerApp
{
    public static WebApplication Build(string[] args, string? seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        seedPath ??= Path.Combine(AppContext.BaseDirectory, "seed.json");
        var store = new Store(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject());
        app.MapUpdate(store);
        return app;
    }
}

/// <summary>All the server's data, in memory; each area keeps its part in its own file.</summary>
public partial class Store(JsonObject seed)
{
    public JsonObject Seed { get; } = seed;
    public object Lock { get; } = new();
}
