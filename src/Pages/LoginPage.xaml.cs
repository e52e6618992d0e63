/*
 * Drives the login screen by showing or hiding the NFC controls based on device support, sending
 * scan buttons to Shell scanner pages, and turning a scanned identifier into a saved session.
 * ProcessQrLogin decodes a QR payload into an NFC identifier and hands it to ProcessNfcLogin. That
 * method tries LoginWithNfc, and when the server reports an unknown user it validates the
 * identifier and moves into RegisterNewUser to collect profile details and activate the account.
 * Both the existing-user and the new-user paths end in CompleteLogin, which writes the session to
 * Preferences under two key sets, records a login activity and navigates home. ShowLoading,
 * UpdateLoadingText and HideLoading share the loading overlay and the enabled state of the three
 * buttons, and the paths that show the overlay hide it again before an alert, a prompt or
 * navigation.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NortaVan.Services;
using NortaVan.Models;
using NortaVan.Helpers;
using System;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Net.Http;

namespace NortaVan.Pages
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// The constructor creates the three services once for each page instance, and all handlers
        /// share them; _nfcService is asked about NFC support both on each appearance and when help
        /// is tapped.
        /// </summary>
        private readonly ApiService _apiService;
        private readonly QrCodeService _qrService;
        private readonly NfcService _nfcService;

        public LoginPage()
        {
            InitializeComponent();
            // Mirrors the layout for right-to-left languages by reading the localization setting
            // once, when the page is built; switching the language later does not flip an existing
            // page.
            FlowDirection = LocalizationService.Instance.IsRtl ? Microsoft.Maui.FlowDirection.RightToLeft : Microsoft.Maui.FlowDirection.LeftToRight;
            _apiService = new ApiService();
            _qrService = new QrCodeService();
            _nfcService = new NfcService();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, not only after construction, so the button visibility is
            // recomputed each time the user returns to this page.
            CheckNfcSupport();
        }

        private void CheckNfcSupport()
        {
            // Only the NFC scan button, the login-for-others button and the warning are toggled;
            // the QR scan button is left alone, so a phone without NFC can still log in with a QR
            // code made on another device.
            if (_nfcService.IsNfcSupported())
            {
                // الهاتف يدعم NFC - إظهار الواجهة الطبيعية
                ScanNfcBtn.IsVisible = true;
                LoginForOthersBtn.IsVisible = true;
                NoNfcWarning.IsVisible = false;
            }
            else
            {
                // الهاتف لا يدعم NFC - إظهار تحذير وإخفاء الأزرار
                ScanNfcBtn.IsVisible = false;
                LoginForOthersBtn.IsVisible = false;
                NoNfcWarning.IsVisible = true;
            }
        }

        /// <summary>
        /// Posts a best-effort login record to the UserProgress endpoint and never throws, because
        /// any failure, including a network error, is swallowed; the response status is not
        /// inspected, so a rejected post looks like a successful one to the caller.
        /// </summary>
        private async Task AddLoginActivity(int userId, string userName)
        {
            try
            {
                // System.Text.Json serializes this anonymous object with the property names
                // exactly as written, so these lower-case names are the field names the server
                // receives; the start and completion times are both the local time of the call.
                var activityData = new
                {
                    userId = userId,
                    taskName = "Login",
                    avatarId = (int?)null,
                    stage = "Completed",
                    progressPercentage = 0,
                    pointsEarned = 0,
                    startTime = DateTime.Now,
                    completionTime = DateTime.Now,
                    notes = $"مرحباً {userName}! تم تسجيل دخولك بنجاح",
                    deviceInfo = "تسجيل الدخول بالجواز البيئي"
                };

                // A fresh HttpClient is created and disposed for this single request instead of
                // going through _apiService.
                using var httpClient = new HttpClient();
                var json = JsonSerializer.Serialize(activityData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                await httpClient.PostAsync($"{ApiConfig.ApiUrl}/UserProgress", content);
                // تحديث صامت - لا نعرض رسائل للمستخدم عند الفشل
            }
            catch (Exception)
            {
                // Ignore activity update errors silently
            }
        }

        /// <summary>
        /// The triple-slash prefix makes nfcscanner an absolute Shell route, so the current
        /// navigation stack is replaced rather than the scanner being pushed on top of this page.
        /// </summary>
        private async void OnScanNfcClicked(object? sender, EventArgs e)
        {
            try
            {
                await Shell.Current.GoToAsync("///nfcscanner");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("فشل في فتح ماسح NFC", "کردنەوەی سکانەری NFC سەرکەوتوو نەبوو", "Failed to open NFC scanner") + ": " + ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Only changes the label text, so it expects the loading overlay to be visible already;
        /// ProcessQrLogin calls ShowLoading before handing over. The login attempt and the new-user
        /// fallback sit in an inner try so that an unknown user can be told apart from other
        /// failures, while the outer catch hides the overlay and turns any remaining exception into
        /// one error alert.
        /// </summary>
        private async Task ProcessNfcLogin(string nfcId)
        {
            try
            {
                UpdateLoadingText(Tr.L("جاري التحقق من البيانات...", "زانیاری پشتڕاست دەکرێتەوە...", "Verifying data..."));

                try
                {
                    // محاولة تسجيل الدخول
                    var authResult = await _apiService.LoginWithNfc(nfcId);
                    // CompleteLogin catches its own exceptions, so a failure while saving the
                    // session is reported there and never reaches the catch below.
                    await CompleteLogin(authResult);
                }
                catch (Exception ex)
                {
                    // A new user is recognised only by finding the server's Arabic not-found text
                    // in the exception message; if that wording differs, a new user gets the
                    // generic error alert instead of registration.
                    if (ex.Message.Contains("مستخدم غير موجود"))
                    {
                        // مستخدم جديد - نتحقق من وجود NFC ID أولاً
                        UpdateLoadingText(Tr.L("مستخدم جديد! جاري التحقق من صحة الجواز...", "بەکارهێنەری نوێ! دروستی پاسپۆرت پشتڕاست دەکرێتەوە...", "New user! Verifying passport..."));

                        // التحقق من صحة NFC ID أولاً
                        bool isValidNfc = await _apiService.ValidateNfc(nfcId);

                        // The identifier is checked against the system before any personal details
                        // are requested, so an unregistered passport ends in an error and no
                        // registration form is shown.
                        if (!isValidNfc)
                        {
                            // Tr.L returns the template for the active language, and a plain
                            // string replace then fills the {0} placeholder; an identifier of
                            // ABC123, for example, produces a message quoting 'ABC123'.
                            throw new Exception(Tr.L("رقم الجواز '{0}' غير صحيح أو غير مسجل في النظام.", "ژمارەی پاسپۆرت '{0}' هەڵەیە یان لە سیستەمدا تۆمار نەکراوە.", "Passport number '{0}' is invalid or not registered in the system.").Replace("{0}", nfcId) + "\n\n" +
                                Tr.L("يرجى التأكد من الرقم أو التواصل مع الإدارة.", "تکایە ژمارەکە دڵنیا بکەوە یان پەیوەندی بە بەڕێوەبردن بکە.", "Please check the number or contact the administration."));
                        }

                        // NFC ID صحيح ومستخدم جديد - نطلب معلومات التسجيل
                        await RegisterNewUser(nfcId);
                    }
                    else
                    {
                        // Rethrows with the message only, which is all the outer catch displays;
                        // the original exception type and stack trace are not carried along.
                        throw new Exception(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// A relative route, so the QR scanner is pushed on top of this page, unlike the absolute
        /// route used for the NFC scanner.
        /// </summary>
        private async void OnScanQrClicked(object? sender, EventArgs e)
        {
            try
            {
                await Shell.Current.GoToAsync("qrscanner");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Asks for confirmation first and returns quietly if the user cancels; on Continue it
        /// opens the NFC scanner route with mode=createqr as a query parameter.
        /// </summary>
        private async void OnLoginForOthersClicked(object? sender, EventArgs e)
        {
            try
            {
                // عرض رسالة توضيحية
                bool proceed = await DisplayAlert(Tr.L("إنشاء QR للطفل الآخر", "دروستکردنی QR بۆ منداڵی تر", "Create QR for another child"),
                    Tr.L("ستحتاج الآن لمسح الجواز الذكي للطفل باستخدام NFC لإنشاء رمز QR آمن له.\n\nتأكد أن لديك جواز الطفل معك!", "ئێستا پێویستت بە سکانکردنی پاسپۆرتی زیرەکی منداڵەکە بە NFC هەیە بۆ دروستکردنی کۆدی QR ئارامی بۆ ئەو.\n\nدڵنیابە پاسپۆرتی منداڵەکە لەگەڵتدایە!", "You'll now need to scan the child's smart passport using NFC to create a secure QR code for them.\n\nMake sure you have the child's passport with you!"),
                    Tr.L("متابعة", "بەردەوامبوون", "Continue"), Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"));

                if (!proceed) return;

                // فتح صفحة NFC مخصصة لإنشاء QR
                await Shell.Current.GoToAsync("///nfcscanner?mode=createqr");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Turns scanned QR text into an NFC identifier with isForOtherChild set to false, then
        /// reuses the NFC login path. ShowLoading disables the three buttons, so a second scan
        /// cannot start while the request runs.
        /// </summary>
        private async Task ProcessQrLogin(string qrData)
        {
            try
            {
                ShowLoading(Tr.L("جاري فك تشفير الرمز...", "کۆد دەکرێتەوە...", "Decoding code..."));

                // فك تشفير QR Code للحصول على NFC ID
                var nfcId = _qrService.ValidateAndExtractNfcId(qrData, isForOtherChild: false);

                UpdateLoadingText(Tr.L("جاري التحقق من البيانات...", "زانیاری پشتڕاست دەکرێتەوە...", "Verifying data..."));

                // معالجة تسجيل الدخول عبر NFC ID
                await ProcessNfcLogin(nfcId);

            }
            catch (Exception ex)
            {
                // Reached mainly when decoding or validating the QR text throws, because
                // ProcessNfcLogin reports its own failures and does not rethrow them.
                HideLoading();
                // عرض رسالة خطأ واضحة عن سبب فشل مسح QR Code
                await DisplayAlert(Tr.L("خطأ في QR Code", "هەڵە لە کۆدی QR", "QR Code Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Keeps the new-user text up for half a second, then hides the overlay and re-enables the
        /// buttons before prompting. If the form is cancelled, the method simply returns and leaves
        /// the page idle. On success the server reply drives the welcome alert and is passed to
        /// CompleteLogin with isNewUser set.
        /// </summary>
        private async Task RegisterNewUser(string nfcId)
        {
            try
            {
                UpdateLoadingText(Tr.L("مستخدم جديد! يرجى إدخال معلوماتك...", "بەکارهێنەری نوێ! تکایە زانیارییەکانت بنووسە...", "New user! Please enter your information..."));

                // إظهار النص لنصف ثانية ثم الانتقال للإدخال
                await Task.Delay(500);
                HideLoading();

                // جمع معلومات المستخدم
                var userInfo = await CollectUserInfo();
                // A null result covers both an explicit cancel and any exception inside
                // CollectUserInfo, so either one ends registration without a message.
                if (userInfo == null)
                {
                    return; // المستخدم ألغى التسجيل
                }

                ShowLoading(Tr.L("جاري حفظ بياناتك...", "زانیارییەکانت پاشەکەوت دەکرێن...", "Saving your data..."));

                // إنشاء حساب جديد
                var activationRequest = new ActivateAccountRequest
                {
                    NfcId = nfcId,
                    Name = userInfo.Name,
                    School = userInfo.School,
                    City = userInfo.City,
                    Gender = userInfo.Gender,
                    Avatar = userInfo.Avatar
                };

                // إرسال بيانات التسجيل للخادم
                var result = await _apiService.ActivateAccount(activationRequest);

                // The result of ActivateAccount supplies the user name and the welcome points
                // shown below, and the same object is handed to CompleteLogin.
                HideLoading();

                // إظهار رسالة ترحيب تحتوي على مكافأة الترحيب
                await DisplayAlert(
                    Tr.L("مرحباً", "بەخێربێیت", "Welcome") + " " + result.UserName + "! 🎉",
                    Tr.L("تم تسجيلك بنجاح!", "بە سەرکەوتوویی تۆمارکرایت!", "You've registered successfully!") + "\n" +
                    Tr.L($"حصلت على {result.CurrentPoints} إيكوز كمكافأة ترحيب! 🌟", $"تۆ {result.CurrentPoints} ئیکۆت وەرگرت وەک خەلاتی بەخێرهاتن! 🌟", $"You earned {result.CurrentPoints} Ecos as a welcome bonus! 🌟") + "\n\n" +
                    Tr.L("هذه المكافأة لتشجيعك على البدء في رحلة حماية البيئة!", "ئەم خەلاتە بۆ هاندانتە بۆ دەستپێکردنی گەشتی پاراستنی ژینگە!", "This bonus is to encourage you to start your environmental protection journey!") + "\n\n" +
                    Tr.L("استعد لرحلة ممتعة ومفيدة! 🌍💚", "ئامادەبە بۆ گەشتێکی خۆش و بەسوود! 🌍💚", "Get ready for a fun and rewarding journey! 🌍💚"),
                    Tr.L("ابدأ الرحلة", "گەشتەکە دەست پێ بکە", "Start the journey"));

                // إكمال عملية تسجيل الدخول
                await CompleteLogin(result, isNewUser: true);
            }
            catch (Exception ex)
            {
                HideLoading();
                await DisplayAlert(Tr.L("خطأ في التسجيل", "هەڵە لە تۆمارکردن", "Registration Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Asks three text prompts and a gender sheet in a fixed order and returns null as soon as
        /// any answer is missing. DisplayPromptAsync gives null on cancel, so IsNullOrWhiteSpace
        /// treats cancel, empty and blank input alike. Text answers are trimmed, so '  abc  ' is
        /// stored as 'abc'.
        /// </summary>
        private async Task<UserInfo?> CollectUserInfo()
        {
            try
            {
                // الاسم الكامل
                string? name = await DisplayPromptAsync(
                    "مرحباً بك! 🌟",
                    "ما اسمك الكامل؟",
                    "التالي",
                    "إلغاء",
                    "أدخل اسمك الكامل");

                if (string.IsNullOrWhiteSpace(name))
                    return null;

                // المدرسة
                string? school = await DisplayPromptAsync(
                    "معلومات المدرسة",
                    "ما اسم مدرستك؟",
                    "التالي",
                    "إلغاء",
                    "أدخل اسم المدرسة");

                if (string.IsNullOrWhiteSpace(school))
                    return null;

                // المدينة
                string? city = await DisplayPromptAsync(
                    "معلومات المدينة",
                    "في أي مدينة تسكن؟",
                    "التالي",
                    "إلغاء",
                    "مثال: أربيل");

                if (string.IsNullOrWhiteSpace(city))
                    return null;

                // الجنس
                string gender = await DisplayActionSheet(
                    "الجنس",
                    "إلغاء",
                    null,
                    "ذكر", "أنثى");

                // DisplayActionSheet returns the cancel button's text when cancelled, and a null
                // or empty result is also treated as a cancel; an accepted value is one of the two
                // option strings exactly as shown.
                if (gender == "إلغاء" || string.IsNullOrEmpty(gender))
                    return null;

                // No avatar is asked for, so a new account built here starts with the default
                // seedling emoji.
                return new UserInfo
                {
                    Name = name.Trim(),
                    School = school.Trim(),
                    City = city.Trim(),
                    Gender = gender,
                    Avatar = "🌱" // أيقونة افتراضية
                };
            }
            catch
            {
                // Any exception while prompting counts as a cancel, so the caller cannot tell a
                // failure from the user backing out.
                return null;
            }
        }

        /// <summary>
        /// Persists the session and moves to the home route, pausing one second after setting the
        /// welcome text. Session values are written twice: once as strings under PascalCase keys,
        /// and once under snake_case keys with native types such as int and bool. Code that reads a
        /// key must ask for the type it was written with.
        /// </summary>
        private async Task CompleteLogin(AuthResponse authResult, bool isNewUser = false)
        {
            try
            {
                UpdateLoadingText(Tr.L("مرحباً", "بەخێربێیت", "Welcome") + " " + authResult.UserName + "! 🌟");
                await Task.Delay(1000);

                // حفظ بيانات الجلسة
                Preferences.Set("UserId", authResult.UserId.ToString());
                Preferences.Set("UserName", authResult.UserName);
                Preferences.Set("NfcId", authResult.NfcId);
                Preferences.Set("CurrentPoints", authResult.CurrentPoints.ToString());
                // A missing session token is saved as an empty string, so both token keys are
                // written on each successful pass.
                Preferences.Set("SessionToken", authResult.SessionToken ?? "");
                Preferences.Set("IsLoggedIn", "true");
                // The login time is local device time in a fixed-width 24-hour format, so stored
                // values sort correctly as text.
                Preferences.Set("LoginDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // حفظ البيانات بمفاتيح أخرى للتوافق مع الصفحات الأخرى
                Preferences.Set("user_id", authResult.UserId);
                Preferences.Set("user_name", authResult.UserName);
                Preferences.Set("user_nfc_id", authResult.NfcId);
                Preferences.Set("user_points", authResult.CurrentPoints);
                // A missing city, school or gender falls back to Arabic placeholder text rather
                // than null, so these keys always hold a string after this step.
                Preferences.Set("user_city", authResult.City ?? "غير محدد");
                Preferences.Set("user_school", authResult.School ?? "غير محدد");
                Preferences.Set("session_token", authResult.SessionToken ?? "");
                Preferences.Set("is_logged_in", true);
                Preferences.Set("login_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // حفظ الجنس والأفاتار فقط (بدون خلفيات)
                Preferences.Set("user_gender", authResult.Gender ?? "غير معروف");
                Preferences.Set("user_avatar", authResult.Avatar ?? "🌱");
                // An avatar URL in the login response is stored under a per-user key; otherwise
                // the user record is fetched directly to look for one, and nothing is stored if
                // that has none either.
                if (!string.IsNullOrEmpty(authResult.AvatarUrl))
                {
                    Preferences.Set($"user_avatar_url_{authResult.UserId}", authResult.AvatarUrl);
                }
                else
                {
                    try
                    {
                        using var httpClient = new HttpClient();
                        var resp = await httpClient.GetAsync($"{ApiConfig.ApiUrl}/Users/{authResult.UserId}");
                        if (resp.IsSuccessStatusCode)
                        {
                            var respJson = await resp.Content.ReadAsStringAsync();
                            // The body is parsed as a loose JSON element, and TryGetProperty
                            // matches names case-sensitively, so only a property spelled exactly
                            // avatarUrl is used. A body that is not an object, or a value that is
                            // not a string, throws into the empty catch below, which leaves the
                            // URL unset without interrupting login.
                            var userDoc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(respJson);
                            if (userDoc.TryGetProperty("avatarUrl", out var avUrlEl))
                            {
                                var avUrl = avUrlEl.GetString();
                                if (!string.IsNullOrEmpty(avUrl))
                                    Preferences.Set($"user_avatar_url_{authResult.UserId}", avUrl);
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // تعيين علامة لعرض مكافأة الـ 50 إيكوز إذا كان مستخدماً جديداً
                if (isNewUser) // مستخدم جديد
                {
                    // Only a new registration sets these two flags; a login by an existing user
                    // leaves whatever values are already stored.
                    Preferences.Set("is_first_visit_after_registration", true);
                    Preferences.Set("has_shown_welcome_bonus", false);
                }

                // إضافة نشاط تسجيل الدخول
                await AddLoginActivity(authResult.UserId, authResult.UserName);

                // AddLoginActivity cannot throw, so on the success path the overlay is hidden here
                // before navigation.
                HideLoading();

                // An absolute route to home, replacing the current navigation stack.
                await Shell.Current.GoToAsync("//home");
            }
            catch (Exception ex)
            {
                // Keys written before the exception are not rolled back.
                HideLoading();
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("فشل في حفظ البيانات", "پاشەکەوتکردنی زانیاری سەرکەوتوو نەبوو", "Failed to save data") + ": " + ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Shows the overlay and disables all three action buttons; HideLoading is the exact
        /// counterpart, and UpdateLoadingText changes only the label, leaving visibility and button
        /// state as they are.
        /// </summary>
        private void ShowLoading(string message)
        {
            LoadingSection.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            LoadingLabel.Text = message;

            ScanNfcBtn.IsEnabled = false;
            ScanQrBtn.IsEnabled = false;
            LoginForOthersBtn.IsEnabled = false;
        }

        private void UpdateLoadingText(string message)
        {
            LoadingLabel.Text = message;
        }

        /// <summary>
        /// Enabling a button does not change its visibility, so buttons that CheckNfcSupport hid
        /// stay hidden.
        /// </summary>
        private void HideLoading()
        {
            LoadingSection.IsVisible = false;
            LoadingIndicator.IsRunning = false;

            ScanNfcBtn.IsEnabled = true;
            ScanQrBtn.IsEnabled = true;
            LoginForOthersBtn.IsEnabled = true;
        }

        /// <summary>
        /// Chooses the help text with the same NFC support check that sets the button visibility,
        /// so the instructions match the buttons the user can see.
        /// </summary>
        private async void OnHelpTapped(object sender, TappedEventArgs e)
        {
            string helpMessage;

            if (_nfcService.IsNfcSupported())
            {
                helpMessage = Tr.L("هاتفك يدعم NFC:\n\n" +
                               "1. اضغط زر مسح الجواز الذكي\n" +
                               "2. قرّب جوازك البيئي من الهاتف\n" +
                               "3. انتظر حتى يتم التحقق والدخول\n\n" +
                               "لمساعدة طفل آخر:\n" +
                               "• اضغط تسجيل دخول لطفل آخر\n" +
                               "• أدخل رقم جواز الطفل\n" +
                               "• سيظهر رمز QR للطفل", "مۆبایلەکەت پشتگیری NFC دەکات:\n\n" +
                               "1. دوگمەی سکانکردنی پاسپۆرتی زیرەک دابگرە\n" +
                               "2. پاسپۆرتی ژینگەییت لە مۆبایلەکە نزیک بکەرەوە\n" +
                               "3. چاوەڕێ بکە تا پشتڕاستکردنەوە و چوونەژوورەوە تەواو دەبێت\n\n" +
                               "بۆ یارمەتیدانی منداڵێکی تر:\n" +
                               "• دوگمەی چوونەژوورەوە بۆ منداڵێکی تر دابگرە\n" +
                               "• ژمارەی پاسپۆرتی منداڵەکە بنووسە\n" +
                               "• کۆدی QR بۆ منداڵەکە دەردەکەوێت", "Your phone supports NFC:\n\n" +
                               "1. Tap the smart passport scan button\n" +
                               "2. Bring your environmental passport close to the phone\n" +
                               "3. Wait for verification and login\n\n" +
                               "To help another child:\n" +
                               "• Tap \"Login for another child\"\n" +
                               "• Enter the child's passport number\n" +
                               "• A QR code for the child will appear");
            }
            else
            {
                helpMessage = Tr.L("هاتفك لا يدعم NFC\n\n" +
                               "لتفعيل جوازك:\n\n" +
                               "1. اطلب من شخص لديه هاتف يدعم NFC\n" +
                               "2. سيفتح التطبيق ويضغط تسجيل دخول لطفل آخر\n" +
                               "3. سيدخل رقم جوازك\n" +
                               "4. سيظهر رمز QR\n" +
                               "5. امسح رمز QR من زر مسح رمز QR\n\n" +
                               "بعدها يمكنك استخدام التطبيق بشكل طبيعي", "مۆبایلەکەت پشتگیری NFC نەکات\n\n" +
                               "بۆ چالاککردنی پاسپۆرتەکەت:\n\n" +
                               "1. لە کەسێک داوا بکە کە مۆبایلی پشتگیری NFC هەیە\n" +
                               "2. ئەپەکە دەکرێتەوە و دوگمەی چوونەژوورەوە بۆ منداڵێکی تر دادەگیرێت\n" +
                               "3. ژمارەی پاسپۆرتەکەت دەنووسرێت\n" +
                               "4. کۆدی QR دەردەکەوێت\n" +
                               "5. کۆدی QR لە دوگمەی سکانکردنی QR سکان بکە\n\n" +
                               "دوای ئەوە دەتوانیت ئەپەکە بە شێوەی ئاسایی بەکاربهێنیت", "Your phone doesn't support NFC\n\n" +
                               "To activate your passport:\n\n" +
                               "1. Ask someone with an NFC-enabled phone\n" +
                               "2. They'll open the app and tap \"Login for another child\"\n" +
                               "3. They'll enter your passport number\n" +
                               "4. A QR code will appear\n" +
                               "5. Scan the QR code using the \"Scan QR code\" button\n\n" +
                               "After that, you can use the app normally");
            }

            await DisplayAlert(Tr.L("المساعدة", "یارمەتی", "Help"), helpMessage, Tr.L("حسناً", "باشە", "OK"));
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Releases the API service when the page leaves the screen.
            _apiService?.Dispose();
        }
    }
}
