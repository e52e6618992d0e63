using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NortaVan.Host;
using NortaVan.Server;
using NortaVan.Services;

// The app and its host are process-wide: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaVan.Tests;

/// <summary>
/// The app started as the host starts it (MauiProgram, App, AppShell), pointed at a fresh server
/// stand-in on a free loopback port, with its own data folder.
/// </summary>
public sealed class TestApp : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    public HeadlessApp App { get; }
    public WebApplication? Server { get; }
    public string Url { get; }
    public Store Store => Server!.Services.GetRequiredService<Store>();
    public HttpClient Http { get; }

    private TestApp(HeadlessApp app, WebApplication? server, string url)
    {
        App = app;
        Server = server;
        Url = url;
        Http = new HttpClient { BaseAddress = new Uri(url) };
    }

    /// <param name="seed">changes to the server's seed data before it starts</param>
    /// <param name="preferences">what the phone has stored before the start</param>
    /// <param name="serverDown">no server listens at the app's address</param>
    public static TestApp Start(Action<JsonObject>? seed = null,
        Action<IDictionary<string, object>>? preferences = null, bool serverDown = false)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        WebApplication? server = null;
        if (!serverDown)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
            seed?.Invoke(data);
            var seedPath = Path.Combine(Directory.CreateTempSubdirectory("nortavan-seed").FullName, "seed.json");
            File.WriteAllText(seedPath, data.ToJsonString());
            server = ServerApp.Build(["--urls", url], seedPath);
            server.StartAsync().GetAwaiter().GetResult();
        }
        Environment.SetEnvironmentVariable("NORTAVAN_SERVER", url);
        var app = HeadlessApp.Start(Directory.CreateTempSubdirectory("nortavan-app").FullName, preferences);
        // the language is kept in memory for the process: start from the stored one, as a new process would
        app.Run(() => LocalizationService.Instance.SetLanguage(
            app.Preferences.TryGetValue("app_language", out var lang) ? (string)lang : "ar", false));
        return new TestApp(app, server, url);
    }

    /// <summary>Preferences of a child already logged in, as the login pages store them.</summary>
    public static Action<IDictionary<string, object>> LoggedIn(int userId, string name, int points, string token) => p =>
    {
        p["language_selected"] = true;
        p["is_logged_in"] = true;
        p["user_id"] = userId;
        p["user_name"] = name;
        p["user_points"] = points;
        p["session_token"] = token;
    };

    /// <summary>Waits until the page shown is a T, and returns it.</summary>
    public T Page<T>() where T : Page => App.WaitForPage<T>(Wait).GetAwaiter().GetResult();

    /// <summary>Shell navigation to <paramref name="route"/>, as the app's own pages navigate.</summary>
    public static void Go(TestApp t, string route) => t.App.RunAsync(() => Shell.Current.GoToAsync(route)).Wait();

    public static void Until(TestApp t, Func<bool> condition) =>
        Assert.True(t.App.WaitFor(condition, TestApp.Wait), t.App.Screen());

    public static void Shows(TestApp t, params string[] texts) =>
        Until(t, () => texts.All(t.App.Screen().Contains));

    /// <summary>Waits for the dialog saying <paramref name="says"/>, answers it, and returns its message.</summary>
    public static string Answer(TestApp t, string says, string answer)
    {
        DialogRecord? dialog = null;
        Until(t, () => (dialog = t.App.PendingDialog) != null);
        Assert.Contains(says, dialog!.ToString());
        t.App.Answers.Enqueue(answer);
        Until(t, () => t.App.PendingDialog != dialog);
        return dialog.Message ?? "";
    }

    public void Dispose()
    {
        App.Dispose();
        Http.Dispose();
        Server?.StopAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("NORTAVAN_SERVER", null);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
