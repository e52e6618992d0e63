/*
 * Drives the app's Home dashboard through a TestApp harness. Each test starts the app with seeded
 * server data and preferences, taps controls by their visible text or name, answers dialogs, and
 * checks either the rendered screen text or the store behind the test server. AtHome reaches Home
 * by navigating to //home after the shell opens on the language page. BackHome returns there from
 * any page a tile pushed, clearing dialogs first. The NFC reader, pedometer and audio stubs are
 * shared statics set or fed directly, so a test sets the NFC flags it needs before starting the
 * app.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using NortaVan.Host;
using NortaVan.Pages;
using NortaVan.Services;
using NortaVan.Stubs.Nfc;
using Plugin.Maui.Audio;
using Plugin.Maui.Pedometer;
using ZXing.Net.Maui.Controls;

using static NortaVan.Tests.TestApp;

namespace NortaVan.Tests;

/// <summary>Home: the dashboard that joins every page.</summary>
public class HomeTests
{
    private const int Sara = 1; // seed: passport NFC001, 120 points

    /// <summary>The app on Home, for Sara logged in, in English.</summary>
    private static TestApp AtHome(Action<IDictionary<string, object>>? preferences = null, Action<JsonObject>? seed = null)
    {
        // The logged-in setup for Sara runs first, so the caller's own preference changes, such as
        // the welcome-bonus flags, override it.
        var t = TestApp.Start(seed, p =>
        {
            TestApp.LoggedIn(Sara, "Sara", 120, "token-sara-1")(p);
            p.Remove("language_selected");
            // Tiles and dialogs are matched by their English text, so the language is fixed to en.
            p["app_language"] = "en";
            preferences?.Invoke(p);
        });
        // The shell still opens on the language page, so the helper waits for it, navigates to
        // //home itself and blocks until that navigation finishes.
        t.Page<LanguageSelectionPage>();
        t.App.RunAsync(() => Shell.Current.GoToAsync("//home")).Wait();
        t.Page<HomePage>();
        return t;
    }


    /// <summary>
    /// Settles the UI and answers every pending dialog with its last button, or an empty answer if
    /// it has none. No dialog is then in front when Back runs and the helper waits for Home again.
    /// </summary>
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
        // NfcReader.Default is a shared stub, so both flags are set before the app starts.
        NfcReader.Default.IsSupported = NfcReader.Default.IsEnabled = true;
        using var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();
        t.App.Tap("English");
        t.App.Tap("Continue");
        t.Page<LoginPage>();
        t.App.Tap("ScanNfcBtn");
        // The tag is held only after the stubbed reader reports IsReading, so it reaches an active
        // read.
        Assert.True(t.App.WaitFor(() => NfcReader.Default.IsReading, TestApp.Wait));
        NfcReader.Default.Hold("NFC001");
        t.App.Tap("ContinueBtn");

        t.Page<HomePage>();
        // The greeting and city come from the server's record for the owner of NFC001, not from a
        // preference the test stored.
        Shows(t, "Hello سارة أحمد", "📍 أربيل", "120", "25°", "Erbil");
    }

    [Fact]
    public void WithoutALoginHomeGoesToLogin()
    {
        using var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();
        // With no login preferences, navigating to //home ends on the login page instead.
        t.App.RunAsync(() => Shell.Current.GoToAsync("//home")).Wait();
        t.Page<LoginPage>();
    }

    [Fact]
    public void RecentActivitiesShowWhatTheChildDidAndOpenIt()
    {
        using var t = AtHome();
        Shows(t, "Start your eco journey!");
        var answers = new[] { (101, "صحيح"), (102, "خطأ"), (103, "نغسلها"), (104, "نطويه") }
            .Select(a => new { questionId = a.Item1, selectedAnswer = a.Item2 });
        // The article is completed through the API rather than the UI, so Home must reload before
        // it can list it.
        t.Http.PostAsJsonAsync("/api/Articles/1/complete", new { userId = Sara, answers }).Result.EnsureSuccessStatusCode();

        // Sending Disappearing then Appearing makes Home reload its data without navigating away.
        t.App.Run(() => { t.App.CurrentPage!.SendDisappearing(); t.App.CurrentPage!.SendAppearing(); });
        Shows(t, "إعادة التدوير في البيت", "+10 🌱", "View all");
        t.App.Tap("إعادة التدوير في البيت");
        var reader = t.Page<ArticleReaderPage>();
        // The activity opens article 1 in review mode; ReviewMode holds the string "true".
        Assert.Equal((1, "true"), (reader.ArticleId, reader.ReviewMode));
        BackHome(t);

        t.App.Tap("View all");
        t.Page<ActivitiesPage>();
    }

    [Fact]
    public void EachMenuTileOpensItsPage()
    {
        using var t = AtHome();
        // Store and Rewards both lead to PartnersRewardsPage.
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
            // On failure the message carries the tile and the current screen text.
            Assert.True(t.App.WaitFor(() => t.App.CurrentPage?.GetType() == page, TestApp.Wait), tile + "\n" + t.App.Screen());
            BackHome(t);
        }
        // the strip stays three copies of the menu, however often Home appears
        Assert.Equal(3, t.App.Screen().Split('\n').Count(l => l.Trim() == "* Emotion Explorer"));

        t.App.Tap("Smart Passport");
        // Smart Passport raises an action sheet; the link option opens the NFC scanner in addnfc
        // mode for the logged-in child.
        Answer(t, "Login for another child 👶", "Link a new passport 📿");
        t.Page<NfcScannerPage>();
        Assert.Equal(("addnfc", Sara), t.App.Run(() => (((NfcScannerPage)t.App.CurrentPage!).Mode, ((NfcScannerPage)t.App.CurrentPage!).UserId)));
    }

    [Fact]
    public void APhoneWithoutNfcShowsACodeThatAnotherPhoneScansToLinkTheNewPassport()
    {
        NfcReader.Default.IsSupported = true;
        // NFC that is supported but disabled makes the link option show a QR code instead of
        // scanning.
        NfcReader.Default.IsEnabled = false;
        using var t = AtHome();
        t.App.Tap("Smart Passport");
        Answer(t, "Login for another child 👶", "Link a new passport 📿");
        var shown = t.Page<AddNfcQrDisplayPage>();
        // The code to scan is read from the QR view's Value on the UI thread.
        var code = t.App.Run(() => shown.FindByName<BarcodeGeneratorView>("QrCodeView").Value)!;
        t.App.Tap("إغلاق");
        t.Page<HomePage>();

        // the other phone, with NFC: its QR scanner takes the code, then the new tag is held to it
        NfcReader.Default.IsEnabled = true;
        t.App.Tap("QR");
        t.Page<QRScannerPage>();
        QrPartnerTests.Scan(t, code);
        Assert.True(t.App.WaitFor(() => NfcReader.Default.IsReading, TestApp.Wait), t.App.Screen());
        NfcReader.Default.Hold("NFC003");
        // The success dialog confirms the link made by reading NFC003 after the code.
        Assert.Contains("linked to your account", Answer(t, "Success", "Great!"));
        // The store gives the new tag to Sara, and an NFC login with it returns her id.
        Assert.Equal(Sara, t.Store.OwnerOf("NFC003")!.Id);
        var login = t.Http.PostAsJsonAsync("/api/Users/login-nfc", new { nfcId = "NFC003" }).Result;
        Assert.Equal(Sara, JsonNode.Parse(login.Content.ReadAsStringAsync().Result)!["userId"]!.GetValue<int>());
    }

    [Fact]
    public void TheProfileMenuEditsTheNameShowsStatsAndLogsOut()
    {
        using var t = AtHome();
        t.App.Tap("My Profile");
        Answer(t, "", "Edit Avatar");
        t.Page<AvatarEditorPage>();
        BackHome(t);

        t.App.Tap("My Profile");
        Answer(t, "", "Edit Information");
        // The edit prompt is answered with the new name, which the greeting then shows.
        Answer(t, "", "Rima");
        Answer(t, "Updated", "Excellent");
        Shows(t, "Hello Rima");
        t.App.Tap("My Profile");
        Answer(t, "", "View Detailed Stats");
        Assert.Contains("Rima", Answer(t, "", "OK"));

        t.Server!.StopAsync().Wait(); // offline: a refresh can't succeed
        t.App.Tap("My Profile");
        Answer(t, "", "Refresh Data");
        Answer(t, "Error", "OK");

        t.App.Tap("My Profile");
        Answer(t, "", "Log Out");
        Answer(t, "", "yes");
        t.Page<LoginPage>();
        // Logging out removes the is_logged_in preference.
        Assert.False(t.App.Preferences.ContainsKey("is_logged_in"));
    }

    [Fact]
    public void PointsEarnedOnAnotherPagePlayTheCoinsAndEndAtTheNewTotal()
    {
        using var t = AtHome();
        // Sounds are counted from here, so only those played after the spin count.
        var played = AudioManager.Current.Played.Count;
        t.App.RunAsync(() => Shell.Current.Navigation.PushAsync(new LuckWheelPage())).Wait();
        t.Page<LuckWheelPage>();
        t.App.Web("eco://spin_result/positive/10");
        Assert.True(t.App.WaitFor(() => t.Store.FindUser(Sara)!.CurrentPoints == 130, TestApp.Wait));
        Shows(t, "[Get points]"); // the page shows it once the server has answered
        t.App.Tap("Get points");

        // Tapping Get points returns to Home, which plays a sound, shows +10 and ends at 130.
        t.Page<HomePage>();
        Assert.True(t.App.WaitFor(() => AudioManager.Current.Played.Count > played, TestApp.Wait));
        Shows(t, "+10");
        Assert.True(t.App.WaitFor(() => t.App.Screen().Split('\n').Any(l => l.Trim() == "130"), TestApp.Wait), t.App.Screen());
    }

    [Fact]
    public void TheWelcomeBonusShowsOnceAfterRegistration()
    {
        // Both the preferences and the first seeded user hold 50 points, so the app and the server
        // agree on the balance.
        using var t = AtHome(p => { p["user_points"] = 50; p["is_first_visit_after_registration"] = true; },
            seed: s => s["users"]![0]!["currentPoints"] = 50);
        Assert.Contains("50", Answer(t, "", "Great"));
        t.App.Tap("Settings");
        BackHome(t);
        // No dialog appears within two seconds after returning from Settings, so the bonus is
        // shown only once.
        Assert.False(t.App.WaitFor(() => t.App.PendingDialog != null, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void StepsCountFromTheFirstReadingAndAfterAnotherPage()
    {
        using var t = AtHome();
        // The first reading, 1000, becomes the baseline, so the later 1040 shows 40 steps.
        t.App.Run(() => Pedometer.Default.Report(1000));
        t.App.Run(() => Pedometer.Default.Report(1003)); // below the sensitivity: not shown yet
        t.App.Run(() => Pedometer.Default.Report(1040));
        Shows(t, "40");
        t.App.Tap("Settings");
        t.Page<SettingsPage>();
        // The baseline is still 1000 after leaving Home and coming back, so 1100 shows 100, not
        // 60.
        BackHome(t);
        t.App.Run(() => Pedometer.Default.Report(1100));
        Shows(t, "100");
    }
}

