/*
 * Scans a partner's QR code with the camera, checks that it belongs to the partner passed in from
 * the previous page, then redeems the reward for the stored user. Detection events are moved onto
 * the main thread, where a processing flag and turning off the reader let only one code be handled
 * at a time. Every failure path ends in ShowError, which restarts scanning. Success updates the
 * cached points and navigates back.
 */
using NortaVan.Helpers;
using NortaVan.Services;
using Microsoft.Maui.Storage;

namespace NortaVan.Pages;

// Receives reward details via query parameters
[QueryProperty(nameof(RewardId), "rewardId")]
[QueryProperty(nameof(PartnerId), "partnerId")]
[QueryProperty(nameof(RewardName), "rewardName")]
[QueryProperty(nameof(Points), "points")]
public partial class RedeemScannerPage : ContentPage
{
    private readonly PartnersService _partnersService;
    /// <summary>
    /// Set when a detected code is taken for handling and cleared only in ShowError. It is only
    /// touched on the main thread, so checking it and setting it cannot interleave.
    /// </summary>
    private bool _isProcessing = false;

    // Query parameters received from previous page
    public int RewardId { get; set; }
    public int PartnerId { get; set; }
    public string? RewardName { get; set; }
    public int Points { get; set; }

    public RedeemScannerPage()
    {
        InitializeComponent();
        _partnersService = new PartnersService();

        // Configure QR detection
        BarcodeReader.Options = new ZXing.Net.Maui.BarcodeReaderOptions
        {
            Formats = ZXing.Net.Maui.BarcodeFormat.QrCode,
            AutoRotate = true,
            Multiple = false
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Display reward name and points
        RewardNameLabel.Text = Uri.UnescapeDataString(RewardName ?? Tr.L("الهدية", "خەلات", "Reward"));
        PointsLabel.Text = $"{Points} {Tr.L("نقطة", "خاڵ", "points")}";

        // Resume detection
        BarcodeReader.IsDetecting = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops camera detection while hidden. OnAppearing turns it back on.
        BarcodeReader.IsDetecting = false;
    }

    private void OnBarcodesDetected(object sender, ZXing.Net.Maui.BarcodeDetectionEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Detection events queued before IsDetecting turns false still reach here, and this
            // check drops them.
            if (_isProcessing) return;

            if (e.Results != null && e.Results.Length > 0)
            {
                _isProcessing = true;
                BarcodeReader.IsDetecting = false;

                // Options allow a single code, so only the first result is used.
                var qrContent = e.Results[0].Value;
                await ProcessQrCode(qrContent);
            }
        });
    }

    private async Task ProcessQrCode(string qrContent)
    {
        try
        {
            StatusLabel.Text = Tr.L("جاري المعالجة...", "پرۆسەکردن...", "Processing...");

            // Remove deep link prefix if present
            string code;
            if (qrContent.StartsWith("eco://partner/"))
            {
                code = qrContent.Replace("eco://partner/", "");
            }
            else
            {
                code = qrContent;
            }

            // Check if QR code is valid
            var verifyResult = await _partnersService.VerifyPartnerCodeAsync(code);
            if (!verifyResult.Valid)
            {
                await ShowError(verifyResult.Message ?? Tr.L("كود غير صالح", "کۆد بەسوود نییە", "Invalid code"));
                return;
            }

            // Check if QR code belongs to the correct partner
            if (verifyResult.PartnerId != PartnerId)
            {
                // A code the server accepts still fails here if its PartnerId differs from the one
                // received in the query.
                await ShowError(Tr.L("هذا ليس كود الشريك الصحيح", "ئەمە کۆدی دروستی هاوبەش نییە", "This is not the correct partner code"));
                return;
            }

            // Valid QR - Now redeem the reward
            await RedeemReward();
        }
        catch (Exception ex)
        {
            await ShowError(Tr.L("خطأ", "هەڵە", "Error") + ": " + ex.Message);
        }
    }

    private async Task RedeemReward()
    {
        try
        {
            StatusLabel.Text = Tr.L("جاري الاسترداد...", "وەرگرتنەوە...", "Redeeming...");

            // Get user ID from preferences
            int userId = Preferences.Get("user_id", 0);

            // A user_id of 0, which is the Preferences default, means no user id has been stored.
            if (userId == 0)
            {
                await ShowError(Tr.L("لم يتم العثور على المستخدم", "بەکارهێنەر نەدۆزرایەوە", "User not found"));
                return;
            }

            var result = await _partnersService.AppRedeemAsync(PartnerId, userId, RewardId);

            // On success, the server's remaining balance replaces the cached user_points. The
            // alert reports Points from the query as the amount deducted.
            if (result.Success)
            {
                // Update local points
                Preferences.Set("user_points", result.RemainingPoints);

                await DisplayAlert(
                    Tr.L("🎉 تم بنجاح!", "🎉 بە سەرکەوتوویی!", "🎉 Success!"),
                    $"{Tr.L("تم استرداد", "وەرگیرایەوە", "Redeemed")}: {Uri.UnescapeDataString(RewardName ?? Tr.L("الهدية", "خەلات", "Reward"))}\n{Tr.L("النقاط المخصومة", "خاڵی کەمکراوەتەوە", "Points deducted")}: {Points}\n{Tr.L("الرصيد المتبقي", "باڵانسی ماوە", "Remaining balance")}: {result.RemainingPoints}",
                    Tr.L("رائع!", "نایاب!", "Great!")
                );

                // Return to previous page
                await Shell.Current.GoToAsync("..");
            }
            else
            {
                await ShowError(result.Message);
            }
        }
        catch (Exception ex)
        {
            await ShowError(Tr.L("فشل الاسترداد", "وەرگرتنەوە سەرکەوتوو نەبوو", "Failed to redeem") + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Scanning resumes only after the alert is dismissed, so no new code is processed while an
    /// error is on screen.
    /// </summary>
    private async Task ShowError(string message)
    {
        await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), message, Tr.L("موافق", "باشە", "OK"));
        StatusLabel.Text = Tr.L("جاري البحث عن QR...", "بەدوای QR گەڕان...", "Searching for QR...");
        _isProcessing = false;
        BarcodeReader.IsDetecting = true;
    }

    /// <summary>
    /// Leaves without redeeming. The async void signature is required because this is an event
    /// handler.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
