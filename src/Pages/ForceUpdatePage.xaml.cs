/*
 * Keeps the store URL passed to the constructor and, when the click handler runs, opens it with
 * the system launcher unless it is null or empty.
 */
using Microsoft.Maui.ApplicationModel;

namespace NortaVan.Pages;

public partial class ForceUpdatePage : ContentPage
{
    private readonly string _storeUrl;

    public ForceUpdatePage(string storeUrl)
    {
        InitializeComponent();
        _storeUrl = storeUrl;
    }

    private async void OnUpdateClicked(object sender, EventArgs e)
    {
        // فتح رابط التحديث (Store URL)
        if (!string.IsNullOrEmpty(_storeUrl))
        {
            await Launcher.OpenAsync(_storeUrl);
        }
    }
}
