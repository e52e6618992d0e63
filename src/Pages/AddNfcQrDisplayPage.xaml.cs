/*
 * Shows a user's name and a QR code made from the data string passed to the constructor, and
 * closes itself when the close handler runs.
 */
using ZXing.Net.Maui;

namespace NortaVan.Pages;

public partial class AddNfcQrDisplayPage : ContentPage
{
    private readonly int _userId;
    private readonly string _userName;
    private readonly string _qrData;

    public AddNfcQrDisplayPage(int userId, string userName, string qrData)
    {
        InitializeComponent();
        _userId = userId;
        _userName = userName;
        _qrData = qrData;

        UserNameLabel.Text = _userName;
        QrCodeView.Value = _qrData;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        // Pops this page, so it must have been pushed onto a navigation stack.
        await Navigation.PopAsync();
    }
}
