/*
 * Serves the games list, a per-user one-time game completion that awards the game's MaxPoints
 * through Store.Earn, and a luck wheel that allows a spin only once 24 hours have passed since the
 * user's last spin. It also serves the seeded locations, a SignalR hub for two-player rooms and
 * match-making, and an imitation of a chat-completions endpoint. The Store part here adds the
 * games, completions, last spins and the lobby. The HTTP handlers for games and the luck wheel
 * lock store.Lock, while the hub locks the lobby object instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace NortaVan.Server;

/// <summary>
/// Games (list, completion), the daily luck wheel and the eco locations; a plain stand-in of the
/// games' server (the SignalR hub /gameHub) and of the chat model (/v1/chat/completions).
/// </summary>
public static class GamesEndpoints
{
    public static void MapGames(this WebApplication app, Store store)
    {
        app.MapGet("/api/Games", () =>
        {
            lock (store.Lock)
                return Results.Json(store.Games, Json.Options);
        });

        // A game's completion. The route is the articles' one, matched here only by its last segment
        // "complete-game"; the id is looked up among the games alone (seed "games"), never among the
        // articles. Points once per user and game.
        app.MapPost("/api/Articles/{gameId:int}/complete-game", (int gameId, CompleteGameRequest body) =>
        {
            lock (store.Lock)
            {
                if (store.Games.FirstOrDefault(g => g.Id == gameId) is not { } game)
                    return Results.NotFound(new { message = "اللعبة غير موجودة" });
                if (store.FindUser(body.UserId) is not { } user)
                    return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (!store.CompletedGames.Add((user.Id, game.Id)))
                    return Results.Json(new { pointsEarned = 0, currentPoints = user.CurrentPoints,
                                              message = "لقد أكملت هذه اللعبة من قبل" });
                var total = store.Earn(user, new ActivityRecord
                {
                    ActivityType = "game", ContentId = game.Id, ActivityTitle = game.Title,
                    Description = game.Description, Points = game.MaxPoints, Score = 100
                });
                return Results.Json(new { pointsEarned = game.MaxPoints, currentPoints = total, message = "أحسنت!" });
            }
        });

        // one spin a day: 24 h from the last spin
        app.MapGet("/api/Users/{id:int}/luck-wheel-status", (int id) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(id) is null) return Results.NotFound(new { message = "المستخدم غير موجود" });
                var left = store.LuckWheelTimeLeft(id);
                return left <= TimeSpan.Zero
                    ? Results.Json(new { canSpin = true })
                    : Results.Json(new { canSpin = false, remainingHours = (int)left.TotalHours, remainingMinutes = left.Minutes });
            }
        });

        app.MapPost("/api/Users/{id:int}/luck-wheel-spin", (int id, SpinRequest body) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(id) is not { } user) return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (store.LuckWheelTimeLeft(id) > TimeSpan.Zero)
                    return Results.BadRequest(new { message = "لقد استخدمت عجلة الحظ اليوم" });
                if (body.Points < 0) return Results.BadRequest(new { message = "نقاط غير صحيحة" });
                store.LastSpins[id] = DateTime.Now;
                if (body.Points > 0)
                    store.Earn(user, new ActivityRecord
                    {
                        ActivityType = "luckwheel", ActivityTitle = "عجلة الحظ", Description = "جائزة عجلة الحظ",
                        Points = body.Points
                    });
                return Results.Json(new { pointsEarned = body.Points, currentPoints = user.CurrentPoints });
            }
        });

        // all places, active or not: the app shows the active ones
        app.MapGet("/api/Locations", () => Results.Text(store.Seed["locations"]?.ToJsonString() ?? "[]", "application/json"));

        app.MapHub<GameHub>("/gameHub");

        app.MapPost("/v1/chat/completions", (JsonObject body, HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            // Only a non-empty value after "Bearer " is required, and any such value is accepted;
            // the OpenAI chat completions API also answers 401 for a key it does not recognise,
            // which this stub never does.
            if (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length)
                return Results.Json(new { error = new { message = "Missing API key", type = "invalid_request_error" } }, statusCode: 401);
            // The reply is picked from EcoChat's fixed Arabic templates using the roles and
            // contents of the messages, not generated by a model, so other request fields such as
            // temperature or max_tokens have no effect here.
            var answer = EcoChat.Answer(body["messages"]?.AsArray() ?? []);
            // Token usage is always reported as zero, whereas the real API counts prompt and
            // completion tokens. The model field echoes the request's model or falls back to
            // gpt-4o-mini.
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string?)body["model"] ?? "gpt-4o-mini",
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 }
            });
        });
    }

    public record CompleteGameRequest(int UserId);
    public record SpinRequest(int Points);
}

public class GameRecord
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int MaxPoints { get; set; }
    public string HtmlContent { get; set; } = "";
}

public partial class Store
{
    private List<GameRecord>? _games;
    public List<GameRecord> Games => _games ??= Seed["games"]?.Deserialize<List<GameRecord>>(Json.Options) ?? [];
    public HashSet<(int UserId, int GameId)> CompletedGames { get; } = [];
    public Dictionary<int, DateTime> LastSpins { get; } = [];
    public GameLobby Lobby { get; } = new();

    public TimeSpan LuckWheelTimeLeft(int userId) =>
        LastSpins.TryGetValue(userId, out var last) ? last.AddHours(24) - DateTime.Now : TimeSpan.Zero;
}

/// <summary>
/// Stand-in for a game's server: rooms by id (two players), match-making by game, and each move,
/// quit, restart or disconnect sent on to the other player.
/// </summary>
public class GameLobby
{
    public class Player
    {
        public string ConnectionId = "";
        public int UserId;
        public string UserName = "";
        public string Symbol = "";
    }

    public readonly Dictionary<string, List<Player>> Rooms = [];
    public readonly Dictionary<string, Player> Waiting = [];   // by game id
    private readonly Random _random = new();

    public string NewRoomId()
    {
        string id;
        do id = _random.Next(100000, 1000000).ToString(); while (Rooms.ContainsKey(id));
        return id;
    }

    public (string RoomId, List<Player> Players)? RoomOf(string connectionId) =>
        Rooms.Where(r => r.Value.Any(p => p.ConnectionId == connectionId))
             .Select(r => ((string, List<Player>)?)(r.Key, r.Value)).FirstOrDefault();
}

public class GameHub(Store store) : Hub
{
    private GameLobby lobby => store.Lobby;

    private static object Info(GameLobby.Player p) => new { userId = p.UserId, userName = p.UserName, symbol = p.Symbol };

    public async Task<string> CreateRoom(int userId, string userName)
    {
        string roomId;
        lock (lobby)
        {
            roomId = lobby.NewRoomId();
            lobby.Rooms[roomId] = [new() { ConnectionId = Context.ConnectionId, UserId = userId, UserName = userName, Symbol = "X" }];
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, roomId);
        return roomId;
    }

    public async Task<bool> JoinRoom(string roomId, int userId, string userName)
    {
        GameLobby.Player me;
        List<GameLobby.Player> players;
        lock (lobby)
        {
            if (!lobby.Rooms.TryGetValue(roomId, out players!) || players.Count >= 2)
                me = null!;
            else
                players.Add(me = new() { ConnectionId = Context.ConnectionId, UserId = userId, UserName = userName, Symbol = "O" });
        }
        if (me == null)
        {
            await Clients.Caller.SendAsync("Error", players == null ? "الغرفة غير موجودة" : "الغرفة ممتلئة");
            return false;
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, roomId);
        await Clients.OthersInGroup(roomId).SendAsync("PlayerJoined", new { roomId, player = Info(me) });
        await StartGame(roomId, players);
        return true;
    }

    // each player learns the room, their own symbol and the other player
    private async Task StartGame(string roomId, List<GameLobby.Player> players)
    {
        foreach (var p in players)
            await Clients.Client(p.ConnectionId).SendAsync("GameStarted",
                new { roomId, symbol = p.Symbol, opponent = Info(players.First(o => o != p)) });
    }

    public async Task SendMove(string kind, string data)
    {
        GameLobby.Player? me;
        string? roomId;
        lock (lobby)
        {
            var room = lobby.RoomOf(Context.ConnectionId);
            roomId = room?.RoomId;
            me = room?.Players.First(p => p.ConnectionId == Context.ConnectionId);
            if (kind == "quit" && room is { } r)
            {
                r.Players.Remove(me!);
                if (r.Players.Count == 0) lobby.Rooms.Remove(r.RoomId);
            }
        }
        if (roomId == null || me == null) return;
        var others = Clients.OthersInGroup(roomId);
        switch (kind)
        {
            case "move": await others.SendAsync("MoveReceived", new { move = data, player = Info(me) }); break;
            case "quit":
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, roomId);
                await Clients.Group(roomId).SendAsync("PlayerQuit", new { player = Info(me) });
                break;
            case "restart": await others.SendAsync("GameRestarted", new { player = Info(me) }); break;
        }
    }

    public async Task FindMatch(int userId, string userName, string gameId)
    {
        GameLobby.Player? other;
        var me = new GameLobby.Player { ConnectionId = Context.ConnectionId, UserId = userId, UserName = userName };
        string? roomId = null;
        lock (lobby)
        {
            if (lobby.Waiting.Remove(gameId, out other) && other.ConnectionId != Context.ConnectionId)
            {
                roomId = lobby.NewRoomId();
                other.Symbol = "X";
                me.Symbol = "O";
                lobby.Rooms[roomId] = [other, me];
            }
            else
                lobby.Waiting[gameId] = me;
        }
        if (roomId == null) return;
        foreach (var p in new[] { other!, me })
        {
            await Groups.AddToGroupAsync(p.ConnectionId, roomId);
            await Clients.Client(p.ConnectionId).SendAsync("MatchFound",
                new { roomId, gameId, symbol = p.Symbol, opponent = Info(p == me ? other! : me) });
        }
    }

    public Task CancelMatch(string gameId)
    {
        lock (lobby)
            if (lobby.Waiting.TryGetValue(gameId, out var p) && p.ConnectionId == Context.ConnectionId)
                lobby.Waiting.Remove(gameId);
        return Task.CompletedTask;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        GameLobby.Player? me = null;
        string? roomId = null;
        lock (lobby)
        {
            foreach (var w in lobby.Waiting.Where(w => w.Value.ConnectionId == Context.ConnectionId).ToList())
                lobby.Waiting.Remove(w.Key);
            if (lobby.RoomOf(Context.ConnectionId) is { } room)
            {
                roomId = room.RoomId;
                me = room.Players.First(p => p.ConnectionId == Context.ConnectionId);
                room.Players.Remove(me);
                if (room.Players.Count == 0) lobby.Rooms.Remove(roomId);
            }
        }
        if (roomId != null)
            await Clients.Group(roomId).SendAsync("PlayerDisconnected", new { player = Info(me!) });
        await base.OnDisconnectedAsync(exception);
    }
}

/// <summary>
/// Plain stand-in of the chat model: an Arabic answer built from the conversation it is sent (the
/// child's name and, from the emotion wheel, the feeling in the system prompt; the step; the last
/// choice), ending in [a|b|c] choices.
/// </summary>
public static class EcoChat
{
    private static readonly string[] Facts =
    [
        "هَلْ تَعْلَمُ أَنَّ الشَّجَرَةَ الْوَاحِدَةَ تُنْتِجُ الْأُكْسُجِينَ لِشَخْصَيْنِ كُلَّ يَوْمٍ؟",
        "إِعَادَةُ تَدْوِيرِ عُلْبَةٍ وَاحِدَةٍ تُوَفِّرُ طَاقَةً تَكْفِي لِتَشْغِيلِ تِلْفَازٍ ثَلَاثَ سَاعَاتٍ.",
        "إِغْلَاقُ الصُّنْبُورِ أَثْنَاءَ تَنْظِيفِ الْأَسْنَانِ يُوَفِّرُ لِتْرَاتٍ كَثِيرَةً مِنَ الْمَاءِ.",
        "النَّحْلُ يُسَاعِدُ فِي إِنْبَاتِ ثُلُثِ طَعَامِنَا تَقْرِيبًا."
    ];

    public static string Answer(JsonArray messages)
    {
        string Content(JsonNode? m) => m?["content"] switch
        {
            JsonValue v => (string?)v ?? "",
            JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
            _ => ""
        };
        var system = Content(messages.FirstOrDefault(m => (string?)m?["role"] == "system"));
        var lastUser = Content(messages.LastOrDefault(m => (string?)m?["role"] == "user"));
        var step = messages.Count(m => (string?)m?["role"] == "assistant");
        var name = Line(system, "اسم الطفل:") ?? "صديقي";

        var feeling = Line(system, "يشعر بـ:");
        if (feeling != null)
            return step switch
            {
                0 => $"أَنَا أُحِسُّ بِكَ يَا {name}. شُعُورُكَ ({feeling}) طَبِيعِيٌّ، وَكُلُّنَا نَمُرُّ بِهِ. [احكيلي أكثر|أعطني نصيحة|نشاط ممتع]",
                1 => $"اخْتَرْتَ: {lastUser}. عِنْدَمَا نَشْعُرُ بِـ{feeling} يُحَاوِلُ قَلْبُنَا أَنْ يُخْبِرَنَا بِشَيْءٍ مُهِمٍّ. [أعطني نصيحة|نشاط ممتع|احكيلي أكثر]",
                2 => "خُذْ نَفَسًا عَمِيقًا، وَعُدَّ حَتَّى خَمْسَةٍ، ثُمَّ ارْسُمْ مَا تَشْعُرُ بِهِ. [نشاط ممتع|احكيلي أكثر|أعطني نصيحة]",
                3 => "امْشِ قَلِيلًا بَيْنَ الْأَشْجَارِ، وَاسْتَمِعْ إِلَى الْعَصَافِيرِ. [كلمة أخيرة|نشاط ممتع|أعطني نصيحة]",
                _ => $"أَنْتَ لَسْتَ وَحْدَكَ يَا {name}، وَأَنَا فَخُورٌ بِكَ. 💚 [حقيقة بيئية|تحدي بيئي|العودة لعجلة المشاعر]"
            };

        if (lastUser.Contains("تحدي"))
            return "تَحَدٍّ: أَيُّ هَذِهِ الْأَشْيَاءِ يُمْكِنُ إِعَادَةُ تَدْوِيرِهِ؟ [علبة الألمنيوم|قشر الموز|المنديل المستعمل]";
        var fact = Facts[step % Facts.Length];
        var opening = step == 0 ? $"مَرْحَبًا يَا {name}! " : $"اخْتَرْتَ: {lastUser}. ";
        if (lastUser == "علبة الألمنيوم") opening = "أَحْسَنْتَ! عُلْبَةُ الْأَلُمِنْيُومِ تُدَوَّرُ مَرَّاتٍ كَثِيرَةً. ";
        return opening + fact + " [حقيقة أخرى|تحدي بيئي|نصائح بيئية]";
    }

    private static string? Line(string text, string label) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(label))
            .Select(l => l[(l.IndexOf(label) + label.Length)..].Trim()).FirstOrDefault(l => l.Length > 0);
}
