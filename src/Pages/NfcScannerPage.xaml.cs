/*
 * Runs an NFC read on this page and, depending on the Mode query value, uses the tag ID in one of
 * three ways. With "createqr" it builds a QR code and opens the QR display page. With "addnfc" it
 * links the tag to the UserId account. Otherwise it waits for Continue and then logs in, or
 * registers a new account. OnAppearing checks NFC support, starts the read and hands the ID to
 * OnNfcDetected. The ID is kept in _scannedNfcId for the Continue button. Leaving the page stops
 * the read and disposes the NFC and API services.
 */
using NortaVan.Models;
using NortaVan.Services;
using Microsoft.Maui;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NortaVan.Pages
{
    [QueryProperty(nameof(Mode), "mode")]
    [QueryProperty(nameof(UserId), "userId")]
    public partial class NfcScannerPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor. Stopped and disposed in OnNavigatedFrom.
        /// </summary>
        private readonly NfcService _nfcService;
        private readonly QrCodeService _qrService;
        private readonly ApiService _apiService;
        /// <summary>
        /// Blocks a second read while one is running. It stays true until the read and all the
        /// processing awaited inside StartNfcScanning have finished.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Holds the last tag ID read. An empty value means nothing has been scanned yet, and
        /// Continue does nothing.
        /// </summary>
        private string _scannedNfcId = "";

        private int _userId;
        /// <summary>
        /// Filled from the "userId" query parameter. It is read only in "addnfc" mode, where it
        /// becomes the account that receives the new tag.
        /// </summary>
        public int UserId
        {
            get => _userId;
            set { _userId = value; }
        }

        private string _mode = "";
        /// <summary>
        /// Filled from the "mode" query parameter. "createqr" and "addnfc" pick those flows; any
        /// other value, including empty, means a normal NFC login.
        /// </summary>
        public string Mode
        {
            get => _mode;
            set { _mode = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Raised by the Mode setter through OnPropertyChanged. The caller's member name is filled
        /// in automatically.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Each page instance creates its own NFC, QR and API service objects rather than receiving
        /// shared ones.
        /// </summary>
        public NfcScannerPage()
        {
            InitializeComponent();
            _nfcService = new NfcService();
            _qrService = new QrCodeService();
            _apiService = new ApiService();
        }

        /// <summary>
        /// Sets the instruction text and the Continue button for the current Mode, then starts the
        /// NFC check and read. Continue is hidden in both the QR and add-tag modes, because those
        /// flows act right after the read.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // تخصيص النص حسب الـ Mode
            if (Mode == "createqr")
            {
                InstructionLabel.Text = Helpers.Tr.L(
                    "امسح جواز الطفل لإنشاء QR",
                    "پاسپۆرتی منداڵەکە سکان بکە بۆ دروستکردنی QR",
                    "Scan the child's passport to create a QR");
                ContinueBtn.IsVisible = false;
            }
            else if (Mode == "addnfc")
            {
                InstructionLabel.Text = Helpers.Tr.L(
                    "امسح القلادة/الساعة/البطاقة الجديدة",
                    "گەردانە/کاتژمێر/کارتی نوێ سکان بکە",
                    "Scan the new necklace/watch/card");
                ContinueBtn.IsVisible = false;
            }
            else
            {
                // الصفحة نفسها تُعاد في كل زيارة: زر الدخول يعود بعد وضع QR أو إضافة NFC
                ContinueBtn.IsVisible = true;
            }

            // A half-second pause before the support check and read start.
            await Task.Delay(500);
            await CheckNfcAndStartScanning();
        }

        /// <summary>
        /// Stops any read that is still running when the page goes off screen.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            StopScanning();
        }

        /// <summary>
        /// Runs in this order: device support, then NFC enabled, then the read. Each failed check
        /// shows its own message and returns without reading. Any other exception from the checks
        /// becomes an on-page error.
        /// </summary>
        private async Task CheckNfcAndStartScanning()
        {
            try
            {
                if (!_nfcService.IsNfcSupported())
                {
                    await ShowNfcNotSupported();
                    return;
                }

                if (!_nfcService.IsNfcEnabled())
                {
                    await ShowNfcNotEnabled();
                    return;
                }

                await StartNfcScanning();
            }
            catch (Exception ex)
            {
                await ShowError(Helpers.Tr.L("خطأ في فحص NFC", "هەڵە لە پشکنینی NFC", "Error checking NFC") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by OnAppearing, Retry and the registration paths. It reads one tag and passes its
        /// ID on. A timeout gets its own message, and any other failure shows the exception text.
        /// </summary>
        private async Task StartNfcScanning()
        {
            try
            {
                // Returns quietly if a read is already running. So a Retry tap during a read does
                // not start a second one.
                if (_isScanning) return;

                _isScanning = true;
                ShowScanningUI();
                StartPulseAnimation();

                StatusLabel.Text = Helpers.Tr.L(
                    "قرب الجواز الذكي من الهاتف...",
                    "پاسپۆرتی زیرەک لە مۆبایلەکە نزیک بکەرەوە...",
                    "Bring the smart passport close to the phone...");

                // Waits up to the 30 limit passed to the service. The ID is stored in the field
                // before processing so that Continue can use it later.
                _scannedNfcId = await _nfcService.StartReadingAsync(30);

                // Awaited inside the try, so errors from QR creation or tag linking that escape
                // OnNfcDetected also reach these catch blocks.
                await OnNfcDetected(_scannedNfcId);
            }
            catch (TimeoutException)
            {
                await ShowError(Helpers.Tr.L(
                    "انتهت مهلة البحث. تأكد من قرب الجواز من الهاتف وإعادة المحاولة.",
                    "کاتی گەڕان بەسەرچوو. دڵنیابە پاسپۆرتەکە لە مۆبایلەکە نزیکە و دووبارە هەوڵ بدەرەوە.",
                    "Search timed out. Make sure the passport is close to the phone and try again."));
            }
            catch (Exception ex)
            {
                await ShowError(Helpers.Tr.L("فشل في قراءة الجواز", "نەتوانرا پاسپۆرتەکە بخوێنرێتەوە", "Failed to read passport") + ": " + ex.Message);
            }
            finally
            {
                // Runs after success, timeout or error, so Retry or a later appearance of the page
                // can start a new read.
                _isScanning = false;
                StopPulseAnimation();
            }
        }

        /// <summary>
        /// Shows the detected ID, then branches on Mode after a one-second pause. In login mode it
        /// does not log in by itself; it leaves the ID for the Continue button.
        /// </summary>
        private async Task OnNfcDetected(string nfcId)
        {
            try
            {
                StopPulseAnimation();
                ShowSuccessUI(nfcId);

                StatusLabel.Text = Helpers.Tr.L(
                    "✅ تم اكتشاف الجواز بنجاح!",
                    "✅ پاسپۆرت بە سەرکەوتوویی دۆزرایەوە!",
                    "✅ Passport detected successfully!");

                // حسب الـ Mode
                if (Mode == "createqr")
                {
                    await Task.Delay(1000);
                    await CreateQrForChild(nfcId);
                }
                else if (Mode == "addnfc")
                {
                    await Task.Delay(1000);
                    await AddNfcToAccount(nfcId, _userId);
                }
                // Mode فارغ = تسجيل دخول عادي
                else
                {
                    // Login waits for Continue, which reads _scannedNfcId.
                    await Task.Delay(1000); // ننتظر المستخدم يضغط دخول
                }
            }
            catch (Exception ex)
            {
                await ShowError(Helpers.Tr.L("خطأ في معالجة النتيجة", "هەڵە لە پرۆسەکردنی ئەنجام", "Error processing result") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Continue handler. ShowLoading disables Continue and Cancel, so a second tap cannot start
        /// a parallel login while this one runs.
        /// </summary>
        private async void OnContinueClicked(object sender, EventArgs e)
        {
            // Does nothing until a tag has been read.
            if (string.IsNullOrEmpty(_scannedNfcId)) return;
            try
            {
                ShowLoading(Helpers.Tr.L("جاري تسجيل الدخول...", "چوونەژوورەوە دەکرێت...", "Logging in..."));
                await ProcessNfcLogin(_scannedNfcId);
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        // ============================
        // ✨ إنشاء QR للطفل
        // ============================
        private async Task CreateQrForChild(string nfcId)
        {
            // Before building the QR it asks the API whether the tag ID is valid. If not, it stops
            // with an alert and stays on this page.
            try
            {
                ShowLoading(Helpers.Tr.L(
                    "جاري إنشاء رمز QR آمن...",
                    "کۆدی QR ئارام دروست دەکرێت...",
                    "Creating secure QR code..."));

                bool isValid = await _apiService.ValidateNfc(nfcId);
                if (!isValid)
                {
                    HideLoading();
                    await DisplayAlert(
                        Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                        Helpers.Tr.L(
                            "الجواز الذكي غير صحيح أو غير مسجل",
                            "پاسپۆرتە زیرەکە هەڵەیە یان تۆمار نەکراوە",
                            "The smart passport is invalid or not registered"),
                        Helpers.Tr.L("موافق", "باشە", "OK"));
                    return;
                }

                // The QR text is built from the tag ID alone. Its remaining validity is then read
                // back from that text.
                string qrData = _qrService.GenerateSecureQrCode(nfcId);
                var validity = _qrService.GetRemainingValidity(qrData);

                HideLoading();
                // The QR text is URL-escaped because it travels as a query value. The validity
                // goes as whole minutes, rounded with Math.Round's default to-even rule: 4.6
                // becomes 5, and 14.5 becomes 14.
                await Shell.Current.GoToAsync(
                    $"qrdisplay?qrdata={Uri.EscapeDataString(qrData)}&nfcid={nfcId}&validity={Math.Round(validity.TotalMinutes)}");
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        // ============================
        // ✨ إضافة NFC لحسابك
        // ============================
        private async Task AddNfcToAccount(string nfcId, int userId)
        {
            // Three checks must pass in order before the link is created: the tag is valid, no
            // account already uses it, and the POST succeeds. Each failure hides the loader, shows
            // an alert and returns, leaving the account unchanged.
            try
            {
                ShowLoading(Helpers.Tr.L(
                    "جاري التحقق من الجواز الجديد...",
                    "پاسپۆرتی نوێ پشتڕاست دەکرێتەوە...",
                    "Verifying new passport..."));

                bool nfcExists = await _apiService.ValidateNfc(nfcId);

                if (!nfcExists)
                {
                    HideLoading();
                    await DisplayAlert(
                        Helpers.Tr.L("جواز غير صحيح ❌", "پاسپۆرتی هەڵە ❌", "Invalid passport ❌"),
                        Helpers.Tr.L(
                            $"رقم الجواز '{nfcId}' غير صحيح أو غير مسجل في النظام.",
                            $"ژمارەی پاسپۆرت '{nfcId}' هەڵەیە یان لە سیستەمدا تۆمار نەکراوە.",
                            $"Passport number '{nfcId}' is invalid or not registered in the system.")
                        + "\n\n" +
                        Helpers.Tr.L(
                            "تأكد من شراء الجواز من الجمعية.",
                            "دڵنیابە پاسپۆرتەکەت لە کۆمەڵگا کڕیوەتە.",
                            "Make sure you purchased the passport from the association."),
                        Helpers.Tr.L("موافق", "باشە", "OK"));
                    return;
                }

                UpdateLoadingText(Helpers.Tr.L(
                    "جاري التحقق من التوفر...",
                    "بەردەستبوون پشتڕاست دەکرێتەوە...",
                    "Checking availability..."));

                // If this check fails, it throws rather than returning false. The outer catch then
                // shows the error and the tag is not linked.
                bool isUsed = await CheckIfNfcIsUsed(nfcId);

                if (isUsed)
                {
                    HideLoading();
                    await DisplayAlert(
                        Helpers.Tr.L("جواز مستخدم ❌", "پاسپۆرت بەکارهاتووە ❌", "Passport already in use ❌"),
                        Helpers.Tr.L(
                            "هذا الجواز مرتبط بحساب آخر.\n\nكل جواز يمكن ربطه بحساب واحد فقط.",
                            "ئەم پاسپۆرتە پەیوەستە بە هەژمارێکی تر.\n\nهەر پاسپۆرتێک تەنها دەتوانرێت بە یەک هەژمار بەستراوە بێت.",
                            "This passport is linked to another account.\n\nEach passport can only be linked to one account."),
                        Helpers.Tr.L("موافق", "باشە", "OK"));
                    return;
                }

                UpdateLoadingText(Helpers.Tr.L(
                    "جاري ربط الجواز بحسابك...",
                    "پاسپۆرت بە هەژمارەکەت دەبەسترێتەوە...",
                    "Linking passport to your account..."));

                // The JSON property names come out exactly as written here: userId, nfcid,
                // isprimary, addeddate. A tag added this way is never marked primary, and
                // addeddate is the device's local time.
                var newNfcData = new
                {
                    userId = userId,
                    nfcid = nfcId,
                    isprimary = false,
                    addeddate = DateTime.Now
                };

                using var httpClient = new System.Net.Http.HttpClient();
                var json = System.Text.Json.JsonSerializer.Serialize(newNfcData);
                var content = new System.Net.Http.StringContent(
                    json, System.Text.Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(
                    $"{ApiConfig.ApiUrl}/UserNfcs", content);

                // The loader is hidden before the status branch, so both the success and the
                // failure alerts appear without it.
                HideLoading();

                if (response.IsSuccessStatusCode)
                {
                    await DisplayAlert(
                        Helpers.Tr.L("تم بنجاح! 🎉", "بە سەرکەوتوویی! 🎉", "Success! 🎉"),
                        Helpers.Tr.L(
                            $"تم ربط الجواز الجديد بحسابك!\n\nيمكنك الآن استخدام:\n📿 القلادة\n⌚ الساعة\n💳 البطاقة\n\nفي أي مكان لجمع النقاط! 🌟",
                            $"پاسپۆرتی نوێ بە هەژمارەکەت بەسترایەوە!\n\nئێستا دەتوانیت بەکاریبهێنیت:\n📿 گەردانە\n⌚ کاتژمێر\n💳 کارت\n\nلە هەر شوێنێک بۆ کۆکردنەوەی خاڵ! 🌟",
                            $"The new passport has been linked to your account!\n\nYou can now use:\n📿 Necklace\n⌚ Watch\n💳 Card\n\nAnywhere to collect points! 🌟"),
                        Helpers.Tr.L("رائع!", "نایاب!", "Great!"));

                    // After a successful link, the page's navigation stack is popped back to its
                    // root page.
                    await Navigation.PopToRootAsync();
                }
                else
                {
                    // The server's response body is shown as-is after the failure text.
                    var error = await response.Content.ReadAsStringAsync();
                    await DisplayAlert(
                        Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                        Helpers.Tr.L("فشل في ربط الجواز", "بەستنی پاسپۆرت سەرکەوتوو نەبوو", "Failed to link passport") + ": " + error,
                        Helpers.Tr.L("موافق", "باشە", "OK"));
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(
                    Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                    Helpers.Tr.L("حدث خطأ", "هەڵەیەک ڕوویدا", "An error occurred") + ": " + ex.Message,
                    Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Downloads the entire UserNfcs list and scans it on the device, returning true on the
        /// first exact, case-sensitive match of the tag ID. For example, with
        /// [{"nfcid":"A1"},{"NFCId":"B2"}] and "B2", the first item has no match and the second
        /// returns true.
        /// </summary>
        private async Task<bool> CheckIfNfcIsUsed(string nfcId)
        {
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                var response = await httpClient.GetAsync($"{ApiConfig.ApiUrl}/UserNfcs");
                // A non-success status throws here and is rethrown by the catch below, so the
                // caller never reads it as "not used".
                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var allUserNfcs = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(json);

                    foreach (var userNfc in allUserNfcs)
                    {
                        // Property lookup in JsonElement is case-sensitive, so both spellings of
                        // the key are tried. Items with neither key are skipped.
                        if (userNfc.TryGetProperty("nfcid", out var nfcIdProp) ||
                            userNfc.TryGetProperty("NFCId", out nfcIdProp))
                        {
                            if (nfcIdProp.GetString() == nfcId)
                            {
                                return true;
                            }
                        }
                    }
                }
                // Returned only when no item's tag ID matched.
                return false;
            }
            catch
            {
                // تعذّر الفحص لا يعني أن الجواز غير مستخدم: الخطأ يُعرض في AddNfcToAccount ولا يُربط الجواز
                throw;
            }
        }

        // ============================
        // أزرار إضافية (تبقى للتوافق)
        // ============================
        private async void OnGenerateQrClicked(object sender, EventArgs e) { }
        private async void OnHelpClicked(object sender, EventArgs e) { }

        // ============================
        // تسجيل دخول عادي بـ NFC
        // ============================
        private async Task ProcessNfcLogin(string nfcId)
        {
            // The inner try separates an unknown account from other login failures. The outer
            // catch turns any remaining error into an alert and hides the loader.
            try
            {
                UpdateLoadingText(Helpers.Tr.L("جاري التحقق من البيانات...", "زانیاری پشتڕاست دەکرێتەوە...", "Verifying data..."));

                try
                {
                    var authResult = await _apiService.LoginWithNfc(nfcId);
                    await CompleteLogin(authResult);
                }
                catch (Exception ex)
                {
                    // Only a message containing this exact Arabic phrase leads to registration.
                    // The tag is then validated, and an invalid one throws to the outer catch.
                    if (ex.Message.Contains("مستخدم غير موجود"))
                    {
                        UpdateLoadingText(Helpers.Tr.L(
                            "مستخدم جديد! جاري التحقق من صحة الجواز...",
                            "بەکارهێنەری نوێ! دروستی پاسپۆرت پشتڕاست دەکرێتەوە...",
                            "New user! Verifying passport..."));

                        bool isValid = await _apiService.ValidateNfc(nfcId);

                        if (!isValid)
                        {
                            throw new Exception(Helpers.Tr.L(
                                $"رقم الجواز '{nfcId}' غير صحيح أو غير مسجل في النظام.",
                                $"ژمارەی پاسپۆرت '{nfcId}' هەڵەیە یان لە سیستەمدا تۆمار نەکراوە.",
                                $"Passport number '{nfcId}' is invalid or not registered in the system."));
                        }

                        await RegisterNewUser(nfcId);
                    }
                    else
                    {
                        // Any other failure is rethrown with the same message text, so the outer
                        // alert shows it.
                        throw new Exception(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Collects profile details, activates the account for this tag and logs in. It handles its
        /// own errors, so failures here never reach the alert in ProcessNfcLogin.
        /// </summary>
        private async Task RegisterNewUser(string nfcId)
        {
            try
            {
                UpdateLoadingText(Helpers.Tr.L(
                    "مستخدم جديد! يرجى إدخال معلوماتك...",
                    "بەکارهێنەری نوێ! تکایە زانیارییەکانت بنووسە...",
                    "New user! Please enter your information..."));

                await Task.Delay(500);
                HideLoading();

                var userInfo = await CollectUserInfo();
                // Cancelling any prompt abandons registration and starts a fresh read. The read
                // can begin because the earlier one had already finished.
                if (userInfo == null)
                {
                    await StartNfcScanning();
                    return;
                }

                ShowLoading(Helpers.Tr.L("جاري حفظ بياناتك...", "زانیارییەکانت پاشەکەوت دەکرێن...", "Saving your data..."));

                // The tag ID read from the device is paired with the typed details. The activation
                // result is used as the login data.
                var activationRequest = new ActivateAccountRequest
                {
                    NfcId = nfcId,
                    Name = userInfo.Name,
                    School = userInfo.School,
                    City = userInfo.City,
                    Gender = userInfo.Gender,
                    Avatar = userInfo.Avatar
                };

                var result = await _apiService.ActivateAccount(activationRequest);
                HideLoading();

                await DisplayAlert(
                    Helpers.Tr.L("مرحباً", "بەخێربێیت", "Welcome") + $" {result.UserName}! 🎉",
                    Helpers.Tr.L("تم تسجيلك بنجاح!", "بە سەرکەوتوویی تۆمارکرایت!", "You've registered successfully!") + "\n" +
                    Helpers.Tr.L($"حصلت على {result.CurrentPoints} إيكوز كمكافأة ترحيب! 🌟",
                                 $"تۆ {result.CurrentPoints} ئیکۆت وەرگرت وەک خەلاتی بەخێرهاتن! 🌟",
                                 $"You earned {result.CurrentPoints} Ecos as a welcome bonus! 🌟"),
                    Helpers.Tr.L("ابدأ الرحلة", "گەشتەکە دەست پێ بکە", "Start the journey"));

                // isNewUser sets the extra first-visit preferences in CompleteLogin.
                await CompleteLogin(result, isNewUser: true);
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Helpers.Tr.L("خطأ في التسجيل", "هەڵە لە تۆمارکردن", "Registration Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
                await StartNfcScanning();
            }
        }

        /// <summary>
        /// Asks for name, school, city and gender one after another. A cancel or a blank answer at
        /// any step, or any exception, returns null.
        /// </summary>
        private async Task<UserInfo> CollectUserInfo()
        {
            try
            {
                string name = await DisplayPromptAsync(
                    Helpers.Tr.L("مرحباً بك! 🌟", "بەخێربێیت! 🌟", "Welcome! 🌟"),
                    Helpers.Tr.L("ما اسمك الكامل؟", "ناوی تەواوت چییە؟", "What's your full name?"),
                    Helpers.Tr.L("التالي", "دواتر", "Next"),
                    Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"),
                    Helpers.Tr.L("أدخل اسمك الكامل", "ناوی تەواوت بنووسە", "Enter your full name"));
                // DisplayPromptAsync returns null on cancel, so blank and cancelled answers are
                // treated the same.
                if (string.IsNullOrWhiteSpace(name)) return null;

                string school = await DisplayPromptAsync(
                    Helpers.Tr.L("معلومات المدرسة", "زانیاری قوتابخانە", "School Information"),
                    Helpers.Tr.L("ما اسم مدرستك؟", "ناوی قوتابخانەکەت چییە؟", "What's your school's name?"),
                    Helpers.Tr.L("التالي", "دواتر", "Next"),
                    Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"),
                    Helpers.Tr.L("أدخل اسم المدرسة", "ناوی قوتابخانەکە بنووسە", "Enter your school's name"));
                if (string.IsNullOrWhiteSpace(school)) return null;

                string city = await DisplayPromptAsync(
                    Helpers.Tr.L("معلومات المدينة", "زانیاری شار", "City Information"),
                    Helpers.Tr.L("في أي مدينة تسكن؟", "لە کام شار نیشتەجێیت؟", "Which city do you live in?"),
                    Helpers.Tr.L("التالي", "دواتر", "Next"),
                    Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"),
                    Helpers.Tr.L("مثال: أربيل", "نموونە: هەولێر", "e.g. Erbil"));
                if (string.IsNullOrWhiteSpace(city)) return null;

                // Gender is picked from an action sheet with two options. There is no free-text
                // entry.
                string gender = await DisplayActionSheet(
                    Helpers.Tr.L("الجنس", "ڕەگەز", "Gender"),
                    Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"),
                    null,
                    Helpers.Tr.L("ذكر", "نێر", "Male"),
                    Helpers.Tr.L("أنثى", "مێ", "Female"));

                // The sheet returns the cancel label when cancelled, and may return null when
                // dismissed; both count as cancel.
                if (gender == Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel") || string.IsNullOrEmpty(gender))
                    return null;

                // Text answers are trimmed before saving. Every new account starts with the same 🌱
                // avatar.
                return new UserInfo
                {
                    Name = name.Trim(),
                    School = school.Trim(),
                    City = city.Trim(),
                    // تُحفظ بالعربية مهما كانت لغة العرض، كما يقرؤها باقي التطبيق
                    Gender = gender == Helpers.Tr.L("أنثى", "مێ", "Female") ? "أنثى" : "ذكر",
                    Avatar = "🌱"
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Saves the login to Preferences and then moves to the home route. The values must be
        /// stored before the move so the home page can read them. Any failure shows an alert and
        /// leaves the user on this page.
        /// </summary>
        private async Task CompleteLogin(AuthResponse authResult, bool isNewUser = false)
        {
            try
            {
                UpdateLoadingText($"{Helpers.Tr.L("مرحباً", "بەخێربێیت", "Welcome")} {authResult.UserName}! 🌟");
                await Task.Delay(1000);

                // These keys form the stored session. is_logged_in is also what OnCancelClicked
                // checks to choose home or login.
                Microsoft.Maui.Storage.Preferences.Set("user_id", authResult.UserId);
                Microsoft.Maui.Storage.Preferences.Set("user_name", authResult.UserName);
                Microsoft.Maui.Storage.Preferences.Set("user_nfc_id", authResult.NfcId);
                Microsoft.Maui.Storage.Preferences.Set("user_points", authResult.CurrentPoints);
                // المدينة والجنس تعرضهما الصفحة الرئيسية (المدينة والصورة الرمزية)
                Microsoft.Maui.Storage.Preferences.Set("user_city", authResult.City ?? "غير محدد");
                Microsoft.Maui.Storage.Preferences.Set("user_gender", authResult.Gender ?? "ذكر");
                Microsoft.Maui.Storage.Preferences.Set("session_token", authResult.SessionToken ?? "");
                Microsoft.Maui.Storage.Preferences.Set("is_logged_in", true);
                // The login time uses the device's local clock in year-month-day and 24-hour
                // hour:minute:second form.
                Microsoft.Maui.Storage.Preferences.Set("login_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // Set only after a registration, never after a normal login.
                if (isNewUser)
                {
                    Microsoft.Maui.Storage.Preferences.Set("is_first_visit_after_registration", true);
                    Microsoft.Maui.Storage.Preferences.Set("has_shown_welcome_bonus", false);
                }

                HideLoading();
                await Shell.Current.GoToAsync("//home");
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), Helpers.Tr.L("فشل في حفظ البيانات", "پاشەکەوتکردنی زانیاری سەرکەوتوو نەبوو", "Failed to save data") + ": " + ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Hides the error and starts a new read. The _isScanning guard ignores the tap if a read
        /// is already running.
        /// </summary>
        private async void OnRetryClicked(object sender, EventArgs e)
        {
            HideError();
            await StartNfcScanning();
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Stops the read before leaving. With one page on the stack and is_logged_in false,
            // the target is //login; with more than one page, it is "..".
            StopScanning();
            // الصفحة جذر قسمها (///nfcscanner) فلا صفحة تحتها: نعود إلى الدخول أو الرئيسية
            await Shell.Current.GoToAsync(Navigation.NavigationStack.Count > 1 ? ".." : Microsoft.Maui.Storage.Preferences.Get("is_logged_in", false) ? "//home" : "//login");
        }

        /// <summary>
        /// Resets the screen to the waiting state: no result, no error and no loader.
        /// </summary>
        private void ShowScanningUI()
        {
            InstructionLabel.Text = Helpers.Tr.L(
                "قرب الجواز الذكي من الهاتف",
                "پاسپۆرتی زیرەک لە مۆبایلەکە نزیک بکەرەوە",
                "Bring the smart passport close to the phone");
            ResultFrame.IsVisible = false;
            ErrorFrame.IsVisible = false;
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }

        /// <summary>
        /// Shows the result frame with the ID after a successful read and hides any earlier error.
        /// </summary>
        private void ShowSuccessUI(string nfcId)
        {
            InstructionLabel.Text = Helpers.Tr.L("تم اكتشاف الجواز! 🎉", "پاسپۆرت دۆزرایەوە! 🎉", "Passport detected! 🎉");
            ResultFrame.IsVisible = true;
            ErrorFrame.IsVisible = false;
            NfcIdLabel.Text = Helpers.Tr.L("رقم الجواز", "ژمارەی پاسپۆرت", "Passport number") + ": " + nfcId;
        }

        /// <summary>
        /// Switches the screen to the error state and puts the message in ErrorLabel.
        /// </summary>
        private async Task ShowError(string message)
        {
            InstructionLabel.Text = Helpers.Tr.L("حدث خطأ في المسح", "هەڵەیەک لە سکانکردن ڕوویدا", "An error occurred while scanning");
            ResultFrame.IsVisible = false;
            ErrorFrame.IsVisible = true;
            ErrorLabel.Text = message;
            StopPulseAnimation();
        }

        private void HideError()
        {
            ErrorFrame.IsVisible = false;
        }

        /// <summary>
        /// The status label carries the progress text. Both buttons stay disabled until
        /// HideLoading.
        /// </summary>
        private void ShowLoading(string message)
        {
            StatusLabel.Text = message;
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            ResultFrame.IsVisible = false;
            ErrorFrame.IsVisible = false;
            ContinueBtn.IsEnabled = false;
            CancelBtn.IsEnabled = false;
        }

        private void UpdateLoadingText(string message)
        {
            StatusLabel.Text = message;
        }

        /// <summary>
        /// Re-enables Continue and Cancel as well as hiding the spinner. Every path that calls
        /// ShowLoading calls this before its alert.
        /// </summary>
        private void HideLoading()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            ContinueBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;
        }

        /// <summary>
        /// Unsupported devices get a message only; no read is started.
        /// </summary>
        private async Task ShowNfcNotSupported()
        {
            await ShowError(Helpers.Tr.L(
                "هذا الجهاز لا يدعم تقنية NFC.\n\nيمكنك استخدام هاتف آخر يدعم NFC.",
                "ئەم ئامێرە پشتگیری تەکنەلۆجیای NFC نەکات.\n\nدەتوانیت مۆبایلێکی تر کە پشتگیری NFC دەکات بەکاربهێنیت.",
                "This device doesn't support NFC technology.\n\nYou can use another phone that supports NFC."));
        }

        /// <summary>
        /// Opening settings is offered. Whatever the answer, the page then shows the enable-NFC
        /// error, and no read starts until Retry is tapped.
        /// </summary>
        private async Task ShowNfcNotEnabled()
        {
            var result = await DisplayAlert(
                Helpers.Tr.L("NFC غير مفعل", "NFC چالاک نییە", "NFC is disabled"),
                Helpers.Tr.L(
                    "تقنية NFC غير مفعلة في هذا الجهاز.\nهل تريد فتح الإعدادات لتفعيلها؟",
                    "تەکنەلۆجیای NFC لەم ئامێرە چالاک نییە.\nدەتەوێت ڕێکخستنەکان بکرێنەوە بۆ چالاککردنی؟",
                    "NFC technology is not enabled on this device.\nWould you like to open settings to enable it?"),
                Helpers.Tr.L("فتح الإعدادات", "کردنەوەی ڕێکخستنەکان", "Open Settings"),
                Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"));

            // Runs only when the user picked the settings button.
            if (result) await _nfcService.OpenNfcSettingsAsync();

            await ShowError(Helpers.Tr.L(
                "يرجى تفعيل NFC من الإعدادات أولاً.",
                "تکایە سەرەتا NFC لە ڕێکخستنەکان چالاک بکە.",
                "Please enable NFC from settings first."));
        }

        private void StartPulseAnimation() { }
        private void StopPulseAnimation() { }

        /// <summary>
        /// Clears the flag and asks the service to stop reading. A StartNfcScanning call still
        /// awaiting the service resets the flag again in its finally block.
        /// </summary>
        private void StopScanning()
        {
            _isScanning = false;
            _nfcService?.StopReading();
            StopPulseAnimation();
        }

        /// <summary>
        /// Runs when the page is navigated away from. The read is stopped first, then the NFC and
        /// API services are disposed.
        /// </summary>
        protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
        {
            base.OnNavigatedFrom(args);
            StopScanning();
            _nfcService?.Dispose();
            _apiService?.Dispose();
        }
    }
}
