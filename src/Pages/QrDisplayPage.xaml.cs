/*
 * Shows a QR code with passport and validity labels, fed by the Shell query parameters qrdata,
 * nfcid and validity. Each property setter stores the value, raises this class's PropertyChanged
 * and at once redraws the QR view or the labels. OnAppearing picks between the empty view and the
 * QR view, then repeats both updates. The refresh handler asks QrCodeService for a new code from
 * the passport number and assigns it through the same setters, so the display follows. The other
 * handlers navigate to absolute Shell routes or show a fixed alert.
 */
using NortaVan.Helpers;
using NortaVan.Services;

namespace NortaVan.Pages;

/// <summary>
/// صفحة عرض QR ديناميكي - تعرض الرمز الذي ولّده الطفل المرسل
/// </summary>
[QueryProperty(nameof(QrData), "qrdata")]
[QueryProperty(nameof(NfcId), "nfcid")]
[QueryProperty(nameof(ValidityMinutes), "validity")]
public partial class QrDisplayPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// بيانات QR المشفرة
    /// </summary>
    private string _qrData = "";
    public string QrData
    {
        get => _qrData;
        set
        {
            _qrData = value;
            OnPropertyChanged();
            // Redraws as soon as the value is set, even before the page appears; an empty value
            // leaves the previous QR image in place, because UpdateQrCode skips it.
            UpdateQrCode();
        }
    }

    /// <summary>
    /// رقم الجواز
    /// </summary>
    private string _nfcId = "";
    public string NfcId
    {
        get => _nfcId;
        set
        {
            _nfcId = value;
            OnPropertyChanged();
            // UpdateLabels refreshes both labels, so setting either NfcId or ValidityMinutes
            // rewrites whichever of the two has a non-empty value.
            UpdateLabels();
        }
    }

    /// <summary>
    /// مدة الصلاحية
    /// </summary>
    private string _validityMinutes = "";
    public string ValidityMinutes
    {
        get => _validityMinutes;
        set
        {
            _validityMinutes = value;
            OnPropertyChanged();
            UpdateLabels();
        }
    }

    /// <summary>
    /// Declared with new, so it hides the event inherited from the page base class;
    /// OnPropertyChanged below raises only this one.
    /// </summary>
    public new event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected new void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// خدمة إنشاء وتحليل QR
    /// </summary>
    private readonly QrCodeService _qrService;

    /// <summary>
    /// منشئ الصفحة
    /// </summary>
    public QrDisplayPage()
    {
        InitializeComponent();
        _qrService = new QrCodeService();
    }

    /// <summary>
    /// عند ظهور الصفحة
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // التحقق من وجود بيانات
        if (string.IsNullOrEmpty(QrData) && string.IsNullOrEmpty(NfcId))
        {
            // إظهار واجهة "لا توجد بيانات"
            NoDataView.IsVisible = true;
            // The empty view is shown only when both values are empty; if just one is set, the QR
            // view is shown and the missing part keeps its XAML default.
            QrContentView.IsVisible = false;
        }
        else
        {
            // إظهار رمز QR
            NoDataView.IsVisible = false;
            QrContentView.IsVisible = true;

            // Repeats what the setters did, after the view switch.
            UpdateQrCode();
            UpdateLabels();
        }
    }

    /// <summary>
    /// الانتقال لصفحة الهدايا
    /// </summary>
    private async void OnGoToRewardsClicked(object sender, EventArgs e)
    {
        // The leading "//" makes this an absolute Shell route, which replaces the navigation stack
        // instead of pushing onto it.
        await Shell.Current.GoToAsync("//partners");
    }

    /// <summary>
    /// تحديث رمز QR
    /// </summary>
    private void UpdateQrCode()
    {
        try
        {
            if (!string.IsNullOrEmpty(QrData))
            {
                // Any exception from the QR control is only written to debug output, so a bad
                // value leaves the page showing the last good image.
                QrCodeView.Value = QrData;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error updating QR code: {ex.Message}");
        }
    }

    /// <summary>
    /// تحديث النصوص
    /// </summary>
    private void UpdateLabels()
    {
        try
        {
            // Each label is guarded on its own, so an empty passport number leaves the passport
            // label as it was while the validity label can still change.
            if (!string.IsNullOrEmpty(NfcId))
            {
                NfcIdLabel.Text = Tr.L("الجواز", "پاسپۆرت", "Passport") + ": " + NfcId;
            }

            if (!string.IsNullOrEmpty(ValidityMinutes))
            {
                ValidityLabel.Text = Tr.L($"صالح لمدة: {ValidityMinutes} دقائق",
                    $"بەردەوامە بۆ: {ValidityMinutes} خولەک",
                    $"Valid for: {ValidityMinutes} minutes");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error updating labels: {ex.Message}");
        }
    }

    /// <summary>
    /// إنشاء رمز QR جديد
    /// </summary>
    private async void OnRefreshQrClicked(object? sender, EventArgs e)
    {
        try
        {
            // Without a passport number there is nothing to pass to GenerateSecureQrCode, so the
            // user is told and nothing else changes.
            if (string.IsNullOrEmpty(NfcId))
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"),
                    Tr.L("لا يمكن إنشاء رمز جديد بدون رقم الجواز", "نەتوانرێت کۆدی نوێ دروست بکرێت بەبێ ژمارەی پاسپۆرت", "Cannot create a new code without a passport number"),
                    Tr.L("موافق", "باشە", "OK"));
                return;
            }

            // إنشاء رمز QR جديد
            var newQrData = _qrService.GenerateSecureQrCode(NfcId);
            // Read from the newly generated code, so the minutes shown match that code, not the
            // old one.
            var remainingTime = _qrService.GetRemainingValidity(newQrData);

            // Going through the property redraws the QR view via its setter; the next assignment
            // then runs UpdateLabels a second time.
            QrData = newQrData;
            // The whole time left in minutes, rounded: 4 min 59 s shows "5", 1 h 5 min "65".
            ValidityMinutes = Math.Round(remainingTime.TotalMinutes).ToString();

            await DisplayAlert(Tr.L("تم! ✅", "تەواوبوو! ✅", "Done! ✅"),
                Tr.L("تم إنشاء رمز QR جديد بنجاح!", "کۆدی QR ی نوێ بە سەرکەوتوویی دروستکرا!", "A new QR code was created successfully!"),
                Tr.L("موافق", "باشە", "OK"));
        }
        catch (Exception ex)
        {
            // Any failure in generating the code or reading its validity lands here, with the
            // exception message added to the localized text.
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"),
                Tr.L("فشل في إنشاء رمز جديد", "دروستکردنی کۆدی نوێ سەرکەوتوو نەبوو", "Failed to create a new code") + ": " + ex.Message,
                Tr.L("موافق", "باشە", "OK"));
        }
    }

    /// <summary>
    /// العودة للصفحة الرئيسية
    /// </summary>
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Also an absolute route, so going back resets the stack to the login page.
        await Shell.Current.GoToAsync("//login");
    }

    /// <summary>
    /// عند الضغط على أيقونة المعلومات
    /// </summary>
    private async void OnInfoTapped(object? sender, TappedEventArgs e)
    {
        // The alert is static text and reads none of the page's values.
        await DisplayAlert(
            Tr.L("🔒 معلومات الأمان", "🔒 زانیاری ئاسایش", "🔒 Security Information"),
            Tr.L("• هذا الرمز مشفر وآمن\n" +
                "• يصلح للاستخدام مرة واحدة فقط\n" +
                "• ينتهي تلقائياً بعد انتهاء المدة\n" +
                "• لا يمكن لأحد آخر استخدامه",
            "• ئەم کۆدە کۆدراو و ئارامە\n" +
                "• تەنها بۆ یەک جار بەکارهاتنە\n" +
                "• خۆکارانە لە کۆتایی ماوەکەدا بەسەردەچێت\n" +
                "• هیچ کەسێکی تر نەتوانێت بەکاری بهێنێت",
            "• This code is encrypted and secure\n" +
                "• Valid for one-time use only\n" +
                "• Automatically expires after the time limit\n" +
                "• No one else can use it"),
            Tr.L("فهمت", "تێگەیشتم", "Got it"));
    }
}
