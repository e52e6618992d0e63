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
}
