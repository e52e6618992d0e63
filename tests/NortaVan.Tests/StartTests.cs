/*
 * Checks what the app shows before a child uses it. On a first start it shows language selection,
 * which stores the choice only on Continue. It shows a forced update when the server demands a
 * newer build and carries on when the server is down. A logged-in start goes through the sponsor
 * page to home.
 */
using NortaVan.Pages;

namespace NortaVan.Tests;

/// <summary>The first screens: language choice, forced update, the sponsor splash.</summary>
public class StartTests
{
    [Fact]
    public void FirstStartChoosesTheLanguageAndStoresIt()
    {
        using var t = TestApp.Start();
        t.Page<LanguageSelectionPage>();

        // A tap changes the shell's direction at once as a preview; Kurdish is right-to-left and
        // English left-to-right.
        t.App.Tap("Kurdish");
        Assert.Equal(FlowDirection.RightToLeft, t.App.Run(() => Shell.Current.FlowDirection));
        t.App.Tap("English");
        Assert.Equal(FlowDirection.LeftToRight, t.App.Run(() => Shell.Current.FlowDirection));
        Assert.False(t.App.Preferences.ContainsKey("app_language")); // a preview only

        t.App.Tap("Continue");
        t.Page<LoginPage>();
        Assert.Equal(true, t.App.Preferences["language_selected"]);
        Assert.Equal("en", t.App.Preferences["app_language"]);
    }

    [Fact]
    public void AnOlderBuildMustUpdateFirst()
    {
        // Raising the minimum build in the seed makes the running build too old.
        using var t = TestApp.Start(seed: s => s["version"]!["minBuild"] = 2);
        t.Page<ForceUpdatePage>();

        // No language is stored yet, so the app starts in its default Arabic and the button is
        // found by its Arabic label.
        t.App.Tap("تحديث الآن");
        Assert.True(t.App.WaitFor(() => t.App.Launched.Contains("https://store.example/nortavan"), TestApp.Wait));
    }

    [Fact]
    public void WithTheServerDownTheStartGoesOn()
    {
        using var t = TestApp.Start(serverDown: true);
        t.Page<LanguageSelectionPage>();
    }

    [Fact]
    public void ALaterStartShowsTheSponsorsThenHome()
    {
        // LoggedIn also marks the language as chosen, so the language and login pages are skipped.
        using var t = TestApp.Start(preferences: TestApp.LoggedIn(1, "Sara", 120, "token-sara-1"));
        t.Page<PartnersIntroPage>();
        // A longer wait than TestApp.Wait, to allow for the time the sponsor page stays up.
        Assert.True(t.App.WaitFor(() => t.App.CurrentPage is HomePage, TimeSpan.FromSeconds(15)), t.App.Screen());
        Assert.IsType<AppShell>(t.App.Window.Page);
    }
}
