using NortaVan.Pages;

namespace NortaVan.Tests;

/// <summary>The first screens: language choice, forced update, the sponsor splash.</summary>
public class StartTests
{
    [Fact]
    public void FirstStartChoosesTheLanguageAndStoresIt()
    {
        using var t = TestApp.Start();
        var page = t.Page<LanguageSelectionPage>();

        t.App.Tap("Kurdish");
        Assert.Equal(FlowDirection.RightToLeft, t.App.Run(() => Shell.Current.FlowDirection));
        t.App.Tap("English");
        Assert.Equal(FlowDirection.LeftToRight, t.App.Run(() => Shell.Current.FlowDirection));
        Assert.False(t.App.Preferences.ContainsKey("app_language")); // a preview only

        t.App.Tap("Continue");
        Assert.True(t.App.WaitFor(() => t.App.Preferences.ContainsKey("language_selected"), TestApp.Wait));
        Assert.Equal("en", t.App.Preferences["app_language"]);
    }

    [Fact]
    public void AnOlderBuildMustUpdateFirst()
    {
        using var t = TestApp.Start(seed: s => s["version"]!["minBuild"] = 2);
        t.Page<ForceUpdatePage>();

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
    public void ALaterStartShowsTheSponsorsThenTheShell()
    {
        using var t = TestApp.Start(preferences: p => p["language_selected"] = true);
        t.Page<PartnersIntroPage>();
        Assert.True(t.App.WaitFor(() => t.App.Run(() => Application.Current!.Windows[0].Page is AppShell),
            TimeSpan.FromSeconds(15)));
    }
}
