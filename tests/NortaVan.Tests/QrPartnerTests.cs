/*
 * Tests the QR scanner's handling of each kind of code, partner reward redemption, the settings
 * page and the server rules behind them. Start opens the app in English on the language page with
 * Sara or nobody logged in. Scanner and Settings then reach their pages, Scan feeds a code to the
 * visible camera view, and AtHome waits for the shell to land on //home. Outcomes are checked
 * through the dialogs, the points and records in t.Store, and the preferences the app writes. The
 * last tests call the scanner's private detection method by reflection, and call the HTTP
 * endpoints and PartnersService directly.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using NortaVan.Pages;
using NortaVan.Services;
using NortaVan.Stubs.Nfc;
using ZXing.Net.Maui.Controls;
using static NortaVan.Tests.TestApp;

namespace NortaVan.Tests;

/// <summary>The QR scanner (access card, child-login QR, recycling, activity, partner code), partner rewards, settings.</summary>
public class QrPartnerTests
{
    const int Sara = 1, Karwan = 2; // the seed's children: 120 and 80 points

    // ---------- the scanner ----------

    [Fact]
    public void AnAccessCardLogsItsChildInOrRegistersItsIssuedCard()
    {
        // Nobody is logged in, so an access card acts as a login.
        using var t = Start(0);
        Scanner(t);
        Scan(t, "ECOCARD:FFFF0000");
        // An unknown card id gets its own dialog, and the next scan is read on the same page.
        Answer(t, "بطاقة الدخول غير معروفة", "OK");
        Scan(t, "ECOCARD:7F3A9C21");
        AtHome(t);
        // The known card logs Sara in and stores her id and 120 points as preferences.
        Assert.Equal((Sara, 120), ((int)t.App.Preferences["user_id"], (int)t.App.Preferences["user_points"]));

        Scanner(t);
        Scan(t, "ECOCARD:B2D4E6F8"); // an issued card no child has used yet
        // The issued card opens a registration form on the same page.
        Shows(t, "Enter your details to finish registering");
        t.App.Type("NameEntry", "Rebin");
        t.App.Type("SchoolEntry", "Ashti School");
        t.App.Type("CityEntry", "Erbil");
        t.App.Tap("FemaleRadio");
        t.App.Tap("RegisterSubmitButton");
        Assert.Contains("50 welcome points", Answer(t, "Welcome Rebin", "Start the journey"));
        AtHome(t);
        // The registered child owns NFC005 in the store, with the entered details and 50 points,
        // and becomes the logged-in user.
        var rebin = t.Store.OwnerOf("NFC005")!;
        Assert.Equal(("Rebin", "Erbil", "أنثى", 50), (rebin.Name, rebin.City, rebin.Gender, rebin.CurrentPoints));
        Assert.Equal(rebin.Id, t.App.Preferences["user_id"]);
    }

    [Fact]
    public void AChildLoginQrShowsItsTimeLeftAndConfirmLogsIn()
    {
        using var t = Start(0);
        var page = Scanner(t);
        // The code is Base64 of JSON, so swapping the passport id inside it without signing it
        // again makes it invalid.
        var qr = new QrCodeService();
        var code = qr.GenerateSecureQrCode("NFC553CD4A5");
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(code));
        Scan(t, Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace("NFC553CD4A5", "NFC001"))));
        Answer(t, "invalid or has been altered", "OK");
        // A code generated by a clock set six minutes back is reported as expired.
        Scan(t, new QrCodeService(new SmartPassportTests.Clock(DateTimeOffset.UtcNow.AddMinutes(-6))).GenerateSecureQrCode("NFC553CD4A5"));
        Answer(t, "expired", "OK");

        Scan(t, code);
        Shows(t, "NFC553CD4A5", "QR Code valid ✓");
        // A freshly generated code shows 4 or 5 minutes left.
        Assert.Matches(@"^[45] min \d+ sec$", t.App.Run(() => page.FindByName<Label>("ValidityLabel").Text));
        t.App.Tap("Confirm and log in");
        AtHome(t);
        // Confirming logs in the child who owns NFC553CD4A5 in the seed, which is Karwan with 80
        // points.
        Assert.Equal((Karwan, "Karwan Ali", 80), ((int)t.App.Preferences["user_id"], (string)t.App.Preferences["user_name"], (int)t.App.Preferences["user_points"]));
    }

    [Fact]
    public void ARecyclingCodeAddsItsPointsOnceAndReturnsHome()
    {
        using var t = Start(Sara);
        Scanner(t);
        Scan(t, t.Store.PrintedCode("RC-1001").Replace("\"w\":3", "\"w\":9")); // an altered count
        Answer(t, "الرمز غير موقّع أو تم التلاعب به", "OK");
        // The rejected code leaves Sara's 120 points untouched.
        Assert.Equal(120, t.Store.FindUser(Sara)!.CurrentPoints);

        Scan(t, t.Store.PrintedCode("RC-1001"));
        // Three bottles and one can give +14, so 120 becomes 134 in the dialog, the store and the
        // preferences, and a recycling activity of 14 points is logged.
        var said = Answer(t, "Well done سارة أحمد", "Great!");
        foreach (var line in new[] { "Water bottles: 3", "Soda cans: 1", "+14 Ecos", "balance now: 134 Ecos" })
            Assert.Contains(line, said);
        AtHome(t);
        Assert.Equal(134, t.Store.FindUser(Sara)!.CurrentPoints);
        Assert.Equal(134, t.App.Preferences["user_points"]);
        Assert.Contains(t.Store.Activities, a => a.UserId == Sara && a.ActivityType == "recycling" && a.Points == 14);

        Scanner(t);
        Scan(t, t.Store.PrintedCode("RC-1001"));
        // The same printed code is refused on a second scan, and the balance stays 134.
        Answer(t, "qrAlreadyUsed", "OK");
        Assert.Equal(134, t.Store.FindUser(Sara)!.CurrentPoints);
    }

    [Fact]
    public void AnActivityCodeAddsItsPointsAndShowsItsKindOnce()
    {
        using var t = Start(Sara);
        Scanner(t);
        Scan(t, t.Store.PrintedCode("AC-2002")); // Base64, a campaign of 40 points
        Assert.Contains("+40 Ecos", Answer(t, "🌳 Well done", "Great!"));
        AtHome(t);
        // 120 + 40 = 160, both on the server and in the preferences.
        Assert.Equal(160, t.Store.FindUser(Sara)!.CurrentPoints);
        Assert.Equal(160, t.App.Preferences["user_points"]);

        Scanner(t);
        Scan(t, t.Store.PrintedCode("AC-2002"));
        // A second scan of the code is refused as an activity already completed.
        Answer(t, "You've already completed this activity!", "OK");
        Assert.Equal(160, t.Store.FindUser(Sara)!.CurrentPoints);
    }

    [Fact]
    public void APartnerCodeSendsTheUserToTheRewards()
    {
        using var t = Start(Sara);
        Scanner(t);
        Scan(t, "eco://partner/1.K7P2QX");
        Answer(t, "Partner code 🎁", "Go to rewards");
        t.Page<PartnersRewardsPage>();
        Shows(t, "Picture book", "مكتبة الطفل");
    }

    // ---------- rewards ----------

    [Fact]
    public void ARewardIsRedeemedWithItsPartnersCodeWhileThePointsLast()
    {
        using var t = Start(Sara);
        Go(t, "//partners");
        Shows(t, "120", "Bookmarks", "Fresh juice", "Picture book", "Eco lunch box");
        var screen = t.App.Screen();
        Assert.True(screen.IndexOf("Picture book") < screen.IndexOf("Eco lunch box")); // what the child can afford first
        t.App.Tap("Eco lunch box");
        // The 300-point box is refused, and the dialog shows both the cost and the balance.
        Assert.Contains("You need 300 points.\nYou have 120 points.", Answer(t, "Not enough points", "OK"));

        t.App.Tap("Picture book");
        Answer(t, "Cost: 100 points", "Scan QR");
        t.Page<RedeemScannerPage>();
        Shows(t, "Picture book", "100 points");
        Scan(t, "2.M4R8TZ"); // the café's code, not the library's
        Answer(t, "This is not the correct partner code", "OK");
        Scan(t, "1.K7P2QX");
        // The library's code matches, so 120 − 100 leaves 20 in the store and in the preferences.
        Assert.Contains("Remaining balance: 20", Answer(t, "Success!", "Great!"));
        t.Page<PartnersRewardsPage>();
        Assert.Equal(20, t.Store.FindUser(Sara)!.CurrentPoints);
        Assert.Equal(20, t.App.Preferences["user_points"]);

        t.App.Tap("Fresh juice"); // the list still says affordable: the server says no
        Answer(t, "Cost: 60 points", "Scan QR");
        Scan(t, "eco://partner/2.M4R8TZ");
        // The server refuses, the refusal is shown, and no second redemption is recorded.
        Answer(t, "نقاطك غير كافية", "OK");
        Assert.Equal(20, t.Store.FindUser(Sara)!.CurrentPoints);
        Assert.Single(t.Store.Redemptions);

        // a scanner opened without the reward's name redeems the same way
        t.Store.FindUser(Sara)!.CurrentPoints = 60;
        // The scanner is opened by route with only ids and a cost of 40, so 60 − 40 leaves 20 and
        // a second redemption is recorded.
        Go(t, "redeemScanner?rewardId=2&partnerId=1&points=40");
        Scan(t, "1.K7P2QX");
        Assert.Contains("Remaining balance: 20", Answer(t, "Success!", "Great!"));
        Assert.Equal(2, t.Store.Redemptions.Count);
    }

    // ---------- settings ----------

    [Fact]
    public void SettingsStoreTheEffectAndLanguageShowThePassportWithNfcAndLogOut()
    {
        var reader = NfcReader.Default;
        // NfcReader.Default is shared, so the finally block restores IsEnabled for other tests.
        reader.IsSupported = true;
        reader.IsEnabled = false;
        using var t = Start(Sara);
        try
        {
            var page = Settings(t);
            Shows(t, "Normal Wave (Sine Wave)", "Version 1.0 (1)"); // the wave Home shows when nothing is stored
            // With NFC disabled, the passport option is hidden.
            Assert.DoesNotContain("Login for another child", t.App.Screen());
            t.App.Back().Wait();
            reader.IsEnabled = true;
            page = Settings(t);
            // Changing the picker index saves the effect at once; index 0 is stored and later
            // shown as the flat effect.
            t.App.Run(() => page.FindByName<Picker>("WaveAnimationPicker").SelectedIndex = 0);
            Answer(t, "The new effect has been saved", "OK");
            Assert.Equal(0, t.App.Preferences["wave_animation_type"]);

            t.App.Tap("Login for another child");
            // The passport option opens the NFC scanner in createqr mode.
            Assert.Equal("createqr", t.Page<NfcScannerPage>().Mode);
            page = Settings(t);
            Shows(t, "No Effect (Flat)");
            // Index 1 switches the app to ku, and every later label is in that language.
            t.App.Run(() => page.FindByName<Picker>("LanguagePicker").SelectedIndex = 1);
            Answer(t, "زمان گۆڕدرا", "باشە");
            Assert.Equal("ku", t.App.Preferences["app_language"]);
            Assert.Equal("ku", LocalizationService.Instance.CurrentLanguage);

            // Because the labels are now in ku, the logout button is found through its
            // localization key.
            t.App.Tap(t.App.Run(() => LocalizationService.Instance["Settings_Logout"]));
            Answer(t, "دەتەوێت بچیتە دەرەوە؟", "بەڵێ");
            t.Page<LoginPage>();
            // Logging out clears both user_id and user_name.
            Assert.False(t.App.Preferences.ContainsKey("user_id") || t.App.Preferences.ContainsKey("user_name"));
        }
        finally { reader.IsEnabled = true; }
    }

    // ---------- the rules ----------

    [Fact]
    public void TheScannerTellsEachKindOfCodeApart()
    {
        using var t = Start(0);
        var page = Scanner(t);
        // DetectQrType is private, so it is invoked by reflection on the UI thread.
        var detect = typeof(QRScannerPage).GetMethod("DetectQrType", BindingFlags.Instance | BindingFlags.NonPublic)!;
        string Kind(string code) => t.App.Run(() => (string)detect.Invoke(page, [code])!);

        Assert.All(new[] { "ECOCARD:7F3A9C21", "ecocard:7f3a9c21" }, c => Assert.Equal("AccessCard", Kind(c)));
        Assert.All(new[] { "1.K7P2QX", "eco://partner/2.M4R8TZ" }, c => Assert.Equal("Partner", Kind(c)));
        // Printed RC codes are detected as tasks and AC codes as environmental activities.
        Assert.All(new[] { "RC-1001", "RC-1002", "RC-0950", "RC-0900" }, id => Assert.Equal("Task", Kind(t.Store.PrintedCode(id))));
        Assert.All(new[] { "AC-2001", "AC-2002", "AC-0800" }, id => Assert.Equal("EnvironmentalActivity", Kind(t.Store.PrintedCode(id))));
        // the app's child-login codes, and anything it cannot read, go to the login path
        Assert.All(new[] { new QrCodeService().GenerateSecureQrCode("NFC001"), "https://example.org", "{broken" },
            c => Assert.Equal("Login", Kind(c)));
    }

    [Fact]
    public void TheServerCountsEachCodeOnceAndEachActivityOncePerChild()
    {
        using var t = Start(0);
        // Post returns only the numeric status code.
        int Post(string path, object body) => (int)t.Http.PostAsJsonAsync(path, body).Result.StatusCode;
        object Recycling(int user, string code) => new { taskId = 7, userId = user, waterBottles = 1, sodaCans = 0, itemsCollected = 1, qrUniqueId = code };
        object Activity(int user, int activity, string code) => new { activityId = activity, userId = user, qrUniqueId = code };

        Assert.Equal(200, Post("/api/Tasks/complete-recycling", Recycling(Sara, "RC-1002")));
        // A recycling code already used by one child returns 409 for another.
        Assert.Equal(409, Post("/api/Tasks/complete-recycling", Recycling(Karwan, "RC-1002")));
        Assert.Equal(200, Post("/api/EnvironmentalActivities/complete", Activity(Sara, 1, "AC-2001")));
        Assert.Equal(409, Post("/api/EnvironmentalActivities/complete", Activity(Sara, 1, "AC-9001"))); // alreadyCompleted
        Assert.Equal(409, Post("/api/EnvironmentalActivities/complete", Activity(Karwan, 1, "AC-2001"))); // qrAlreadyUsed
        // Karwan can still do activity 1 with a code that has not been spent.
        Assert.Equal(200, Post("/api/EnvironmentalActivities/complete", Activity(Karwan, 1, "AC-9001")));
        // Karwan's 80 rising to 110 means activity 1 pays 30, so Sara's 152 is 120 + 30 + 2 for
        // her one bottle.
        Assert.Equal((152, 110), (t.Store.FindUser(Sara)!.CurrentPoints, t.Store.FindUser(Karwan)!.CurrentPoints));

        Assert.Equal(200, Post("/api/Qr/verify", new { qrData = t.Store.PrintedCode("RC-0950") }));
        // Changing a field inside a signed code makes verification fail with 400.
        Assert.Equal(400, Post("/api/Qr/verify", new { qrData = t.Store.PrintedCode("RC-0950").Replace("\"soda_cans\":2", "\"soda_cans\":20") }));
        Assert.Equal(400, Post("/api/Qr/verify", new { qrData = t.Store.PrintedCode("RC-0900") })); // never signed
    }

    [Fact]
    public async Task ARedeemNeedsEnoughPointsAndThePartnersOwnReward()
    {
        using var t = Start(0);
        // PartnersService is called directly, without the UI.
        var partners = new PartnersService();
        Assert.False((await partners.VerifyPartnerCodeAsync("1.WRONG")).Valid);
        Assert.Contains("ليست من هذا الشريك", (await partners.AppRedeemAsync(2, Sara, 1)).Message);
        Assert.Contains("غير كافية", (await partners.AppRedeemAsync(2, Sara, 4)).Message); // 300 points
        Assert.Equal(120, t.Store.FindUser(Sara)!.CurrentPoints);

        // The first redeem leaves 20, and repeating it with only 20 points fails and keeps the
        // balance at 20.
        var redeemed = await partners.AppRedeemAsync(1, Sara, 1);
        Assert.True(redeemed.Success);
        Assert.Equal(20, redeemed.RemainingPoints);
        Assert.False((await partners.AppRedeemAsync(1, Sara, 1)).Success);
        Assert.Equal(20, t.Store.FindUser(Sara)!.CurrentPoints);
    }

    // ---------- helpers ----------

    /// <summary>The app in English on the shell's first page, the child given logged in (0: nobody), //home standing in.</summary>
    static TestApp Start(int user)
    {
        // Only Sara can be logged in; any other value, including 0, leaves no login.
        var t = TestApp.Start(preferences: p =>
        {
            if (user == Sara) TestApp.LoggedIn(Sara, "سارة أحمد", 120, "token-sara-1")(p);
            p["language_selected"] = false;
            p["app_language"] = "en";
        });
        // The shell opens on the language page, which is awaited before the app is returned.
        t.Page<LanguageSelectionPage>();
        return t;
    }


    static QRScannerPage Scanner(TestApp t)
    {
        Go(t, "qrscanner");
        return t.Page<QRScannerPage>();
    }

    /// <summary>Settings, pushed as the home menu pushes it.</summary>
    static SettingsPage Settings(TestApp t)
    {
        t.App.RunAsync(() => Shell.Current.Navigation.PushAsync(new SettingsPage())).Wait();
        return t.Page<SettingsPage>();
    }

    /// <summary>The camera on the page shown sees the code, once it is detecting again.</summary>
    internal static void Scan(TestApp t, string code) => Until(t, () =>
        t.App.CurrentPage!.GetVisualTreeDescendants().OfType<CameraBarcodeReaderView>().FirstOrDefault(c => c.IsVisible)?.See(code) == true);

    /// <summary>
    /// Waits until the shell's location is exactly //home.
    /// </summary>
    static void AtHome(TestApp t) => Until(t, () => Shell.Current.CurrentState.Location.OriginalString == "//home");
}
