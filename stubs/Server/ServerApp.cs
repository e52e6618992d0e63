using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>Builds the server; the tests start it on a free loopback port.</summary>
public static class ServerApp
{
    public static WebApplication Build(string[] args, string? seedPath = null)
    {
        seedPath ??= Path.Combine(AppContext.BaseDirectory, "seed.json");
        var store = new Store(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject());

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(store);
        builder.Services.AddSignalR();
        var app = builder.Build();

        app.MapUpdate(store);
        app.MapUsers(store);
        app.MapSmartPassport(store);
        app.MapArticles(store);
        app.MapGames(store);
        app.MapTasks(store);
        app.MapQrPartners(store);
        app.MapWeather(store);

        return app;
    }
}

/// <summary>
/// All the server's data, in memory: the users and what they did here; each area keeps the rest
/// of its part in its own file.
/// </summary>
public partial class Store
{
    public JsonObject Seed { get; }
    public object Lock { get; } = new();
    public List<UserRecord> Users { get; } = [];
    public List<ActivityRecord> Activities { get; } = [];

    public Store(JsonObject seed)
    {
        Seed = seed;
        foreach (var u in seed["users"]?.AsArray() ?? [])
            Users.Add(u.Deserialize<UserRecord>(Json.Options)!);
    }

    public UserRecord? FindUser(int id) => Users.FirstOrDefault(u => u.Id == id);

    /// <summary>Adds points to a user and records what earned them; returns the new total.</summary>
    public int Earn(UserRecord user, ActivityRecord activity)
    {
        user.CurrentPoints += activity.Points;
        activity.UserId = user.Id;
        Activities.Add(activity);
        return user.CurrentPoints;
    }
}

public class UserRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string NfcId { get; set; } = "";
    public int CurrentPoints { get; set; }
    public string SessionToken { get; set; } = Guid.NewGuid().ToString("N");
    public string? Gender { get; set; }
    public string? Avatar { get; set; }
    public string? City { get; set; }
    public string? School { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>One thing a user completed, as /api/Users/{id}/activities reports it.</summary>
public class ActivityRecord
{
    public int UserId { get; set; }
    public string ActivityType { get; set; } = "";
    public int ContentId { get; set; }
    public string ActivityTitle { get; set; } = "";
    public string Description { get; set; } = "";
    public int Points { get; set; }
    public int Score { get; set; }
    public DateTime CompletedAt { get; set; } = DateTime.Now;
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
