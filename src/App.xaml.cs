/*
 * Shows an empty page at once, then runs a mandatory-update check and replaces the window's page
 * with one of three screens: the force-update screen, the shell sent to language selection on
 * first launch, or the partners intro.
 */
using NortaVan.Pages;
using NortaVan.Services;

namespace NortaVan;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new ContentPage());
        // The start task is not awaited, so the window is returned straight away and shows the
        // blank page until StartAsync replaces it.
        _ = StartAsync(window);
        return window;
    }

    // تحديث إلزامي أولاً، ثم اختيار اللغة في أول تشغيل، وإلا شاشة الشركاء
    private static async Task StartAsync(Window window)
    {
        var update = await new UpdateCheckService().CheckAsync();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (update.NeedsUpdate)
            {
                window.Page = new ForceUpdatePage(update.StoreUrl);
            }
            else if (!Preferences.Get("language_selected", false))
            {
                // The shell has to be the window's page before Shell.Current can navigate; the
                // absolute "//language" route is not among the routes AppShell registers in code.
                window.Page = new AppShell();
                await Shell.Current.GoToAsync("//language");
            }
            else
            {
                window.Page = new PartnersIntroPage();
            }
        });
    }
}
