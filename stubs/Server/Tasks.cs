using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>
/// Eco tasks, the saved avatar, and a stand-in for the avatar SVG service (avataaars.io), which
/// draws a small picture from the avatar's parameters.
/// </summary>
public static class TaskEndpoints
{
    public static void MapTasks(this WebApplication app, Store store)
    {
        // what users did before this start, if the seed holds any
        foreach (var a in store.Seed["activities"]?.AsArray() ?? [])
            store.Activities.Add(a.Deserialize<ActivityRecord>(Json.Options)!);

        // the seed's active tasks, user-facing or not: the app picks the ones it shows
        app.MapGet("/api/Tasks/active", () =>
            Results.Json(store.Tasks.Where(t => (bool?)t["isActive"] ?? true).ToList()));

        app.MapPost("/api/Users/{id:int}/update-avatar", (int id, AvatarRequest body) =>
        {
            lock (store.Lock)
            {
                if (store.FindUser(id) is not { } u) return Results.NotFound(new { message = "المستخدم غير موجود" });
                if (string.IsNullOrWhiteSpace(body.AvatarUrl)) return Results.BadRequest(new { message = "رابط الأفاتار مطلوب" });
                u.AvatarUrl = body.AvatarUrl;
                return Results.Json(new { avatarUrl = u.AvatarUrl });
            }
        });

        // avataaars.io answers at its root; only a request carrying avatarStyle is taken here
        app.MapWhen(c => c.Request.Path == "/" && c.Request.Query.ContainsKey("avatarStyle"),
            branch => branch.Run(c =>
            {
                c.Response.ContentType = "image/svg+xml";
                return c.Response.WriteAsync(AvatarSvg.Draw(c.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString())));
            }));
    }

    public record AvatarRequest(string? AvatarUrl);
}

public partial class Store
{
    public List<JsonNode> Tasks => _tasks ??= Seed["tasks"]?.AsArray().Select(t => t!).ToList() ?? [];
    private List<JsonNode>? _tasks;
}

/// <summary>Draws the avatar: colours from the named colours, shapes picked by each part's name.</summary>
public static class AvatarSvg
{
    static readonly Dictionary<string, string> Skin = new()
    {
        ["Tanned"] = "FD9841", ["Yellow"] = "F8D25C", ["Pale"] = "FFDBB4", ["Light"] = "EDB98A",
        ["Brown"] = "D08B5B", ["DarkBrown"] = "AE5D29", ["Black"] = "614335"
    };
    static readonly Dictionary<string, string> Hair = new()
    {
        ["Auburn"] = "A55728", ["Black"] = "2C1B18", ["Blonde"] = "B58143", ["BlondeGolden"] = "D6B370", ["Brown"] = "724133",
        ["BrownDark"] = "4A312C", ["Platinum"] = "ECDCBF", ["Red"] = "C93305", ["SilverGray"] = "E8E1E1"
    };
    static readonly Dictionary<string, string> Cloth = new()
    {
        ["Black"] = "262E33", ["Blue01"] = "65C9FF", ["Blue02"] = "5199E4", ["Blue03"] = "25557C", ["Gray01"] = "E6E6E6",
        ["Gray02"] = "929598", ["Heather"] = "3C4F5C", ["PastelBlue"] = "B1E2FF", ["PastelGreen"] = "A7FFC4",
        ["PastelOrange"] = "FFDEB5", ["PastelRed"] = "FFAFB9", ["PastelYellow"] = "FFFFB1", ["Pink"] = "FF488E",
        ["Red"] = "FF5C5C", ["White"] = "FFFFFF"
    };

    // a stable number from lo to hi for a part's name, different for each name of a part
    // (string.GetHashCode changes from run to run)
    static string Vary(string value, double lo, double hi)
    {
        uint h = 2166136261;
        foreach (var ch in value) h = (h ^ ch) * 16777619;
        return (lo + (hi - lo) * (h % 1009) / 1009.0).ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static string Draw(IReadOnlyDictionary<string, string> p)
    {
        string Get(string key) => p.TryGetValue(key, out var v) ? v : "";
        string Color(Dictionary<string, string> names, string key, string fallback) =>
            "#" + (names.TryGetValue(Get(key), out var hex) ? hex : fallback);

        var svg = new StringBuilder("<svg width=\"264px\" height=\"280px\" xmlns=\"http://www.w3.org/2000/svg\">");
        if (Get("avatarStyle") == "Circle")
        {
            var bg = Get("backgroundColor");
            bg = bg.Length == 6 && int.TryParse(bg, NumberStyles.HexNumber, null, out _) ? bg : "65C9FF";
            svg.Append($"<circle cx=\"132\" cy=\"160\" r=\"120\" fill=\"#{bg}\"/>");
        }

        var skin = Color(Skin, "skinColor", Skin["Light"]);
        var hairColor = Color(Hair, "hairColor", Hair["BrownDark"]);
        var top = Get("topType");
        // clothes: the neckline by type, the colour by clotheColor, a badge for the graphic
        svg.Append($"<path d=\"M40 280 Q132 {Vary(Get("clotheType"), 190, 230)} 224 280 Z\" fill=\"{Color(Cloth, "clotheColor", Cloth["Blue03"])}\"/>");
        if (Get("clotheType") == "GraphicShirt")
            svg.Append($"<circle cx=\"132\" cy=\"255\" r=\"{Vary(Get("graphicType"), 5, 15)}\" fill=\"#FFFFFF\"/>");
        // face
        svg.Append($"<rect x=\"112\" y=\"170\" width=\"40\" height=\"30\" fill=\"{skin}\"/>");
        svg.Append($"<ellipse cx=\"132\" cy=\"125\" rx=\"62\" ry=\"70\" fill=\"{skin}\"/>");
        // hair or head cover: long hair and the hijab fall to the shoulders
        if (top is { Length: > 0 } and not "NoHair")
        {
            var cover = top == "Hijab" || top.Contains("Hat") ? "#5D6D7E" : hairColor;
            var end = top.StartsWith("LongHair") || top == "Hijab" ? Vary(top, 170, 200) : Vary(top, 80, 110);
            svg.Append($"<path d=\"M66 {end} Q60 30 132 34 Q204 30 198 {end} L186 {end} Q186 70 132 72 Q78 70 78 {end} Z\" fill=\"{cover}\"/>");
        }
        // eyes, eyebrows and mouth: their shape by their names
        var eye = Vary(Get("eyeType"), 3, 9);
        svg.Append($"<circle cx=\"108\" cy=\"120\" r=\"{eye}\" fill=\"#333\"/><circle cx=\"156\" cy=\"120\" r=\"{eye}\" fill=\"#333\"/>");
        var brow = Vary(Get("eyebrowType"), 92, 108);
        svg.Append($"<path d=\"M94 100 L120 {brow} M144 {brow} L170 100\" stroke=\"#333\" stroke-width=\"4\"/>");
        svg.Append($"<path d=\"M112 150 Q132 {Vary(Get("mouthType"), 130, 175)} 152 150\" stroke=\"#8B2E2E\" stroke-width=\"4\" fill=\"none\"/>");
        if (Get("accessoriesType") is { Length: > 0 } glasses and not "Blank")
            svg.Append($"<rect x=\"92\" y=\"110\" width=\"80\" height=\"{Vary(glasses, 12, 22)}\" rx=\"7\" fill=\"none\" stroke=\"#222\" stroke-width=\"3\"/>");
        if (Get("facialHairType") is { Length: > 0 } beard and not "Blank")
            svg.Append($"<path d=\"M90 150 Q132 {Vary(beard, 200, 215)} 174 150\" fill=\"{hairColor}\"/>");
        return svg.Append("</svg>").ToString();
    }
}
