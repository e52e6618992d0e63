using System.Net.Http.Json;
using NortaVan.Host;
using NortaVan.Pages;
using NortaVan.Services;
using NortaVan.Stubs.Nfc;
using Plugin.Maui.Audio;
using Plugin.Maui.Pedometer;

namespace NortaVan.Tests;

/// <summary>Home: the dashboard that joins every page.</summary>
public class HomeTests
{
    private const int Sara = 1; // seed: passport NFC001, 120 points

    /// <summary>The app on Home, for Sara logged in, in English.</summary>
    private static TestApp AtHome(Action<IDictionary<string, object>>? preferences = null)
    {
        var t = TestApp.Start(preferences: p =>
        {
            TestApp.LoggedIn(Sara, "Sara", 120, "token-sara-1")(p);
            p.Remove("language_selected");
            p["app_language"] = "en";
            preferences?.Invoke(p);
        });
        t.Page<LanguageSelectionPage>();
        t.App.RunAsync(() => Shell.Current.GoToAsync("//home")).Wait();
        t.Page<HomePage>();
        return t;
    }

    private static void See(TestApp t, params string[] texts) =>
        Assert.True(t.App.WaitFor(() => texts.All(t.App.Screen().Contains), TestApp.Wait), t.App.Screen());

    private static DialogRecord Reply(TestApp t, string answer)
    {
        Assert.True(t.App.WaitFor(() => t.App.PendingDialog != null, TestApp.Wait), "no dialog\n" + t.App.Screen());
        var dialog = t.App.PendingDialog!;
        t.App.Answers.Enqueue(answer);
        return dialog;
    }

    private static void BackHome(TestApp t)
    {
        t.App.Settle();
        while (t.App.PendingDialog is { } dialog) // what the page said on opening
        {
            t.App.Answers.Enqueue(dialog.Buttons.LastOrDefault() ?? "");
            t.App.Settle();
        }
        t.App.Back().Wait();
        t.Page<HomePage>();
    }

    [Fact]
    public void AfterLoginHomeShowsTheChildsDashboard()
    {
        NfcReader.Default.IsSupported = NfcReader.Default.IsEnabled = true;
        using var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();
        t.App.Tap("English");
        t.App.Tap("Continue");
        t.Page<LoginPage>();
        t.App.Tap("ScanNfcBtn");
        Assert.True(t.App.WaitFor(() => NfcReader.Default.IsReading, TestApp.Wait));
        NfcReader.Default.Hold("NFC001");
        t.App.Tap("ContinueBtn");

        t.Page<HomePage>();
        See(t, "Hello سارة أحمد", "📍 أربيل", "120", "25°", "Erbil");
    }

    [Fact]
    public void WithoutALoginHomeGoesToLogin()
    {
        using var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();
        t.App.RunAsync(() => Shell.Current.GoToAsync("//home")).Wait();
        t.Page<LoginPage>();
    }

    [Fact]
    public void RecentActivitiesShowWhatTheChildDidAndOpenIt()
    {
        using var t = AtHome();
        See(t, "Start your eco journey!");
        var answers = new[] { (101, "صحيح"), (102, "خطأ"), (103, "نغسلها"), (104, "نطويه") }
            .Select(a => new { questionId = a.Item1, selectedAnswer = a.Item2 });
        t.Http.PostAsJsonAsync("/api/Articles/1/complete", new { userId = Sara, answers }).Result.EnsureSuccessStatusCode();

        t.App.Run(() => { ((IPageController)t.App.CurrentPage!).SendDisappearing(); ((IPageController)t.App.CurrentPage!).SendAppearing(); });
        See(t, "إعادة التدوير في البيت", "+10 🌱", "View all");
        t.App.Tap("إعادة التدوير في البيت");
        var reader = t.Page<ArticleReaderPage>();
        Assert.Equal((1, "true"), (reader.ArticleId, reader.ReviewMode));
        BackHome(t);

        t.App.Tap("View all");
        t.Page<ActivitiesPage>();
    }

    [Fact]
    public void EachMenuTileOpensItsPage()
    {
        using var t = AtHome();
        var pushed = new (string Tile, Type Page)[]
        {
            ("Articles", typeof(ArticlesListPage)), ("QR", typeof(QRScannerPage)), ("Store", typeof(PartnersRewardsPage)),
            ("Eco Tasks", typeof(TasksPage)), ("Rewards", typeof(PartnersRewardsPage)), ("Settings", typeof(SettingsPage)),
            ("Carbon Footprint", typeof(CarbonCalculatorPage)), ("Map", typeof(LocationsListPage)), ("Games", typeof(GamesPage)),
            ("Eco AI", typeof(EcoAiChatPage)), ("Luck Wheel", typeof(LuckWheelPage)), ("Emotion Explorer", typeof(EmotionWheelPage)),
        };
        foreach (var (tile, page) in pushed)
        {
            t.App.Tap(tile);
            Assert.True(t.App.WaitFor(() => t.App.CurrentPage?.GetType() == page, TestApp.Wait), tile + "\n" + t.App.Screen());
            BackHome(t);
        }
        // the strip stays three copies of the menu, however often Home appears
        Assert.Equal(3, t.App.Screen().Split('\n').Count(l => l.Trim() == "* Emotion Explorer"));

        t.App.Tap("Smart Passport");
        Assert.Contains("Login for another child 👶", Reply(t, "Link a new passport 📿").Buttons);
        t.Page<NfcScannerPage>();
        Assert.Equal(("addnfc", Sara), t.App.Run(() => (((NfcScannerPage)t.App.CurrentPage!).Mode, ((NfcScannerPage)t.App.CurrentPage!).UserId)));
    }
}
