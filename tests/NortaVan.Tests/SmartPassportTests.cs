/*
 * Drives the login page through a simulated NFC reader shared by the whole process, then checks
 * the saved preferences, the server's store and the dialogs. Each UI test starts at the English
 * login page from AtLogin. It then waits for the reader to read, holds a tag, and answers dialogs
 * through the queued answers. The last tests call QrCodeService and ApiService directly, with a
 * settable clock, to pin down expiry, alteration and one-time activation.
 */
using System.Text;
using NortaVan.Host;
using NortaVan.Models;
using NortaVan.Pages;
using NortaVan.Services;
using NortaVan.Stubs.Nfc;
using ZXing.Net.Maui.Controls;

namespace NortaVan.Tests;

/// <summary>The smart passport: log in or register with an NFC tag, a login QR for another child, an extra tag.</summary>
public class SmartPassportTests
{
    /// <summary>
    /// The one reader every test uses; a test that switches a flag off must switch it back, or the
    /// tests after it run without NFC.
    /// </summary>
    private static readonly NfcReader Reader = NfcReader.Default;

    /// <summary>The app at its login page, in English, with the phone's reader on.</summary>
    private static TestApp AtLogin()
    {
        // Both flags are set on every start, so a state left by an earlier test does not carry
        // over.
        Reader.IsSupported = Reader.IsEnabled = true;
        var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();
        t.App.Tap("English");
        t.App.Tap("Continue");
        t.Page<LoginPage>();
        return t;
    }

    /// <summary>Holds a tag to the reader once the page reads.</summary>
    private static void Hold(TestApp t, string id)
    {
        // Holding a tag before the page starts reading would find no read to answer. The bool from
        // Hold is asserted so that an ignored tag fails here.
        Assert.True(t.App.WaitFor(() => Reader.IsReading, TestApp.Wait), "nothing reads\n" + t.App.Screen());
        Assert.True(Reader.Hold(id));
    }

    /// <summary>Answers the next dialog and returns it.</summary>
    private static DialogRecord Reply(TestApp t, string answer)
    {
        // The dialog is taken before its answer is queued, so the record returned is the one that
        // answer closes. Callers check its Title or Message.
        Assert.True(t.App.WaitFor(() => t.App.PendingDialog != null, TestApp.Wait), "no dialog\n" + t.App.Screen());
        var dialog = t.App.PendingDialog!;
        t.App.Answers.Enqueue(answer);
        return dialog;
    }

    private static void WaitForScreen(TestApp t, string text) =>
        Assert.True(t.App.WaitFor(() => t.App.Screen().Contains(text), TestApp.Wait), $"no '{text}'\n" + t.App.Screen());

    /// <summary>
    /// Returns the wait's result rather than asserting, so a caller can use it inside its own
    /// assertion.
    /// </summary>
    private static bool AtHome(TestApp t) =>
        t.App.WaitFor(() => Shell.Current.CurrentState.Location.OriginalString.EndsWith("/home"), TestApp.Wait);

    [Fact]
    public void WithoutNfcTheLoginPageWarnsAndItsHelpSaysWhatToDo()
    {
        using var t = AtLogin();
        // Switched off only after the login page has loaded with NFC on, so the scanner opened
        // next is the part that finds no support.
        Reader.IsSupported = false;
        try
        {
            t.App.Tap("Login for another child");
            Reply(t, "Continue");
            WaitForScreen(t, "doesn't support NFC");  // the scanner's error
            t.App.Tap("Cancel");
            var login = t.Page<LoginPage>();
            Assert.True(t.App.WaitFor(() => login.FindByName<View>("NoNfcWarning").IsVisible, TestApp.Wait));
            // Read on the UI thread through Run; both scan buttons must be hidden together.
            Assert.False(t.App.Run(() => login.FindByName<View>("ScanNfcBtn").IsVisible || login.FindByName<View>("LoginForOthersBtn").IsVisible));

            t.App.Tap("Need help?");
            Assert.Contains("Scan the QR code", Reply(t, "OK").Message);
        }
        finally { Reader.IsSupported = true; }
    }

    [Fact]
    public void ARegisteredPassportLogsInAfterATimedOutRead()
    {
        using var t = AtLogin();
        t.App.Tap("Scan smart passport");
        t.Page<NfcScannerPage>();
        Assert.True(t.App.WaitFor(() => Reader.IsReading, TestApp.Wait));
        // Ends the read with no tag, which the page reports as a timeout.
        Reader.Expire();
        WaitForScreen(t, "Search timed out");

        t.App.Tap("Try again");
        Hold(t, "NFC001");
        WaitForScreen(t, "Passport number: NFC001");
        t.App.Tap("Log in");

        Assert.True(AtHome(t));
        var p = t.App.Preferences;
        // The login fills these preference keys from the server's record for NFC001.
        Assert.Equal(1, p["user_id"]);
        Assert.Equal("سارة أحمد", p["user_name"]);
        Assert.Equal(120, p["user_points"]);
        Assert.Equal("token-sara-1", p["session_token"]);
        Assert.Equal(true, p["is_logged_in"]);
    }

    [Fact]
    public void ANewPassportRegistersWithTheWelcomePoints()
    {
        using var t = AtLogin();
        t.App.Tap("Scan smart passport");
        Hold(t, "NFC002");
        WaitForScreen(t, "Passport number: NFC002");
        Thread.Sleep(1100);  // the page's second to show the number
        t.App.Tap("Log in");
        Reply(t, "");  // an empty name ends the sign-up and the page reads again
        Hold(t, "NFC002");
        WaitForScreen(t, "Passport number: NFC002");
        t.App.Tap("Log in");
        // Answers the four sign-up prompts in order: name, school, city, gender.
        foreach (var answer in new[] { "Lana", "Ashti School", "Erbil", "Female" }) Reply(t, answer);
        var welcome = Reply(t, "Start the journey");
        Assert.Contains("Lana", welcome.Title);
        Assert.Contains("50", welcome.Message);

        Assert.True(AtHome(t));
        var user = t.Store.OwnerOf("NFC002")!;
        // The answer "Female" is stored as the server's own gender value, not as the English word.
        Assert.Equal(("Lana", 50, "Erbil", "أنثى"), (user.Name, user.CurrentPoints, user.City, user.Gender));
        Assert.Equal(user.Id, t.App.Preferences["user_id"]);
        // One user only: the first sign-up, ended by the empty name, created none.
        Assert.Single(t.Store.Users, u => u.NfcId == "NFC002");
    }

    [Fact]
    public void AnOtherChildGetsALoginQrThatRefreshes()
    {
        using var t = AtLogin();
        t.App.Tap("Login for another child");
        Reply(t, "Continue");
        Hold(t, "NFC553CD4A5");
        var display = t.Page<QrDisplayPage>();
        var qr = new QrCodeService();
        var first = t.App.Run(() => display.FindByName<BarcodeGeneratorView>("QrCodeView").Value)!;
        // The code shown on the page must decode back to the tag id in the current format alone.
        Assert.Equal("NFC553CD4A5", qr.ValidateAndExtractNfcId(first, includeOldFormat: false));
        WaitForScreen(t, "Valid for: 5 minutes");

        Thread.Sleep(1100);  // a new second, so a new expiry
        t.App.Tap("Create new code");
        Reply(t, "OK");
        var second = t.App.Run(() => display.FindByName<BarcodeGeneratorView>("QrCodeView").Value)!;
        // Each code carries its own expiry, so a code made a second later must differ.
        Assert.NotEqual(first, second);
        Assert.Equal("NFC553CD4A5", qr.ValidateAndExtractNfcId(second, isForOtherChild: false));

        // a card the association has not registered gets no code
        t.App.Tap("Back");
        t.Page<LoginPage>();
        t.App.Tap("Login for another child");
        Reply(t, "Continue");
        Hold(t, "NFC004");
        Assert.Contains("invalid or not registered", Reply(t, "OK").Message);
        Assert.IsType<NfcScannerPage>(t.App.CurrentPage);
    }

    [Fact]
    public void AnExtraTagIsLinkedOnceOnly()
    {
        using var t = AtLogin();
        // Opens the scanner in add-tag mode by route query, for user 2, with no login.
        t.App.Run(() => Shell.Current.GoToAsync("///nfcscanner?mode=addnfc&userId=2"));
        Hold(t, "NFC003");
        Assert.Contains("linked to your account", Reply(t, "Great!").Message);
        // The extra tag is stored as non-primary, and the store now reports user 2 as its owner.
        Assert.Contains(t.Store.UserNfcs, n => n.UserId == 2 && n.NfcId == "NFC003" && !n.IsPrimary);
        Assert.Equal(2, t.Store.OwnerOf("NFC003")!.Id);

        t.App.Tap("Cancel");
        t.Page<LoginPage>();
        t.App.Run(() => Shell.Current.GoToAsync("///nfcscanner?mode=addnfc&userId=1"));
        Hold(t, "NFC003");
        Assert.Contains("linked to another account", Reply(t, "OK").Message);
        // The refusal leaves no link for user 1.
        Assert.DoesNotContain(t.Store.UserNfcs, n => n.UserId == 1 && n.NfcId == "NFC003");
    }

    [Fact]
    public void TheAddNfcPagesShowTheirCodeAndClose()
    {
        using var t = AtLogin();
        // Passed through unchanged; the page must show exactly this string in its QR view.
        const string code = "PRILELIN_ADD_NFC:1:سارة أحمد:6f1c";
        t.App.Run(() => Shell.Current.Navigation.PushAsync(new AddNfcQrDisplayPage(1, "سارة أحمد", code)));
        var page = t.Page<AddNfcQrDisplayPage>();
        Assert.Equal(code, t.App.Run(() => page.FindByName<BarcodeGeneratorView>("QrCodeView").Value));
        WaitForScreen(t, "سارة أحمد");
        t.App.Tap("إغلاق");
        t.Page<LoginPage>();

        t.App.Run(() => Shell.Current.Navigation.PushAsync(new AddNfcPage()));
        t.Page<AddNfcPage>();
    }

    // ---------- the rules ----------

    internal sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Settable, so a test moves time forward instead of waiting for it.
        /// </summary>
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void ALoginQrIsValidForItsMinutesThenExpires()
    {
        var clock = new Clock(DateTimeOffset.UtcNow);
        var qr = new QrCodeService(clock);
        var code = qr.GenerateSecureQrCode("NFC001");

        // After 4 minutes the code still validates and 1 whole minute is left, which fits the
        // page's five-minute validity.
        clock.Now += TimeSpan.FromMinutes(4);
        Assert.Equal("NFC001", qr.ValidateAndExtractNfcId(code, includeOldFormat: false));
        Assert.Equal(1, qr.GetRemainingValidity(code).Minutes);

        clock.Now += TimeSpan.FromMinutes(2);
        // At 6 minutes validation throws, and the remaining time is clamped to zero rather than
        // going negative.
        Assert.Contains("expired", Assert.ThrowsAny<Exception>(() => qr.ValidateAndExtractNfcId(code)).Message);
        Assert.Equal(TimeSpan.Zero, qr.GetRemainingValidity(code));
    }

    [Fact]
    public void AnAlteredLoginQrIsRefused()
    {
        var qr = new QrCodeService();
        // The code is Base64 of UTF-8 JSON. Swapping the id and encoding it again leaves whatever
        // protects the content unchanged, so the service reports an alteration.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(qr.GenerateSecureQrCode("NFC001")));
        var altered = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace("NFC001", "NFC002")));
        Assert.Contains("altered", Assert.ThrowsAny<Exception>(() => qr.ValidateAndExtractNfcId(altered)).Message);
        // A bare id is not accepted as a code once the old format is off.
        Assert.ThrowsAny<Exception>(() => qr.ValidateAndExtractNfcId("NFC001", includeOldFormat: false));
    }

    [Fact]
    public async Task AnUnknownPassportIsRefusedAndACardActivatesOnce()
    {
        using var t = AtLogin();
        t.App.Tap("Scan smart passport");
        Hold(t, "NFC999");
        WaitForScreen(t, "Passport number: NFC999");
        t.App.Tap("Log in");
        Assert.Contains("'NFC999' is invalid or not registered", Reply(t, "OK").Message);
        // An unknown passport gets an error only: no sign-up prompt follows.
        Assert.DoesNotContain(t.App.Dialogs, d => d.Kind == "prompt");

        // the server's answers the app relies on
        var api = new ApiService();
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => api.LoginWithNfc("NFC002"));
        Assert.Contains("مستخدم غير موجود", unknown.Message);
        var request = new ActivateAccountRequest { NfcId = "NFC002", Name = "Lana", School = "S", City = "Erbil", Gender = "Female", Avatar = "🌱" };
        // First activation of a registered card gives 50 points. A second one, or one for an
        // unregistered card, throws. After activation the card logs in.
        Assert.Equal(50, (await api.ActivateAccount(request)).CurrentPoints);
        await Assert.ThrowsAnyAsync<Exception>(() => api.ActivateAccount(request));
        await Assert.ThrowsAnyAsync<Exception>(() => api.ActivateAccount(new ActivateAccountRequest { NfcId = "NFC004", Name = "X" }));
        Assert.Equal("Lana", (await api.LoginWithNfc("NFC002")).UserName);
    }
}
