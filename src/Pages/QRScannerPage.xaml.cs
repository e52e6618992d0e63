/*
 * Runs the QR scanning page: the ZXing camera reader raises detection events, the first accepted
 * code is classified by DetectQrType, and ProcessQRContent routes it to a handler for that kind.
 * Access-card and login codes lead to an NFC login, with a registration form for unknown users;
 * recycling and activity codes are checked by the server and then posted to completion endpoints
 * that return points. Partner and add-passport codes only navigate elsewhere. _isProcessingScan
 * blocks further scans while one is handled, _extractedNfcId carries the ID from scan to confirm,
 * and _registerTcs links the form buttons to the awaiting registration. Most failures end in an
 * alert followed by RestartScanning, which resets this shared state.
 */
using NortaVan.Helpers;
using NortaVan.Models;
using NortaVan.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using System.Text.Json;

namespace NortaVan.Pages;

public partial class QRScannerPage : ContentPage
{
    private readonly QrCodeService _qrService;
    private readonly ApiService _apiService;
    /// <summary>
    /// Nullable because it is looked up in the app's service container rather than injected; when
    /// it is absent the points animation is simply skipped.
    /// </summary>
    private readonly PointsAnimationService? _pointsAnimationService;
    /// <summary>
    /// Set true when a scan is accepted and cleared only by RestartScanning and OnAppearing; while
    /// it is true, every detection event is dropped.
    /// </summary>
    private bool _isProcessingScan = false;
    /// <summary>
    /// Written by the access-card and login paths and read by OnConfirmClicked; RestartScanning
    /// sets it back to null so an old ID can't be confirmed later.
    /// </summary>
    private string? _extractedNfcId = null;
    /// <summary>
    /// A fresh source is created each time the registration form opens; the submit handler
    /// completes it with the entered data and the cancel handler completes it with null.
    /// </summary>
    private TaskCompletionSource<UserInfo?>? _registerTcs;

    public QRScannerPage()
    {
        InitializeComponent();
        _qrService = new QrCodeService();
        _apiService = new ApiService();
        // GetService returns null instead of throwing when the service isn't registered, and the
        // null-conditional chain also covers an app or handler that isn't ready yet.
        _pointsAnimationService = Application.Current?.Handler?.MauiContext?.Services?.GetService<PointsAnimationService>();

        // Limits decoding to QR codes, with one result per frame, so the handler only ever needs
        // to look at Results[0].
        BarcodeReader.Options = new ZXing.Net.Maui.BarcodeReaderOptions
        {
            Formats = ZXing.Net.Maui.BarcodeFormat.QrCode,
            AutoRotate = true,
            Multiple = false
        };
    }

    private void OnBarcodesDetected(object? sender, ZXing.Net.Maui.BarcodeDetectionEventArgs e)
    {
        // The flag check and set run on the main thread. The first event sets the flag before its
        // first await, so a second event queued right behind it finds the flag set and returns.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (_isProcessingScan)
                return;

            if (e.Results?.Length > 0)
            {
                _isProcessingScan = true;

                var qrContent = e.Results[0].Value;
                // Turns detection off for the whole time the code is handled; RestartScanning or
                // OnAppearing turns it back on.
                BarcodeReader.IsDetecting = false;

                // ProcessQRContent catches every exception itself, so nothing escapes this async
                // lambda.
                await ProcessQRContent(qrContent);
            }
        });
    }

    private async Task ProcessQRContent(string qrContent)
    {
        try
        {
            ShowLoading(Tr.L("جاري فك تشفير الرمز...", "کۆد دەکرێتەوە...", "Decoding code..."));
            // Keeps the decoding message on screen for half a second before classification, which
            // itself runs synchronously.
            await Task.Delay(500);

            // The strings compared below must match the values DetectQrType returns, character for
            // character.
            var qrType = DetectQrType(qrContent);

            if (qrType == "AccessCard")
            {
                await ProcessAccessCardQR(qrContent);
            }
            else if (qrType == "Login")
            {
                await ProcessLoginQR(qrContent);
            }
            else if (qrType == "Task")
            {
                await ProcessTaskQR(qrContent);
            }
            else if (qrType == "EnvironmentalActivity")
            {
                await ProcessEnvironmentalActivityQR(qrContent);
            }
            else if (qrType == "Partner")
            {
                // رمز شريك (خام أو deep link eco://partner/). نوجّه المستخدم لصفحة الهدايا،
                // لأن تسليم الهدية الحقيقي يتطلب اختيار الهدية أولًا ثم مسح رمزها.
                HideLoading();
                await DisplayAlert(Tr.L("رمز شريك 🎁", "کۆدی هاوبەش 🎁", "Partner code 🎁"),
                    Tr.L("هذا رمز خاص بالشركاء لاسترداد الهدايا.\n\nاذهب إلى صفحة الهدايا واختر الهدية التي تريدها، ثم امسح هذا الرمز هناك.",
                         "ئەمە کۆدی تایبەتی هاوبەشانە بۆ وەرگرتنی خەلات.\n\nبڕۆ بۆ پەڕەی خەلاتەکان و ئەو خەلاتەی دەتەوێت هەڵبژێرە، پاشان ئەم کۆدە لەوێ سکان بکە.",
                         "This is a partner code for redeeming rewards.\n\nGo to the rewards page, choose the reward you want, then scan this code there."),
                    Tr.L("الذهاب إلى الهدايا", "بڕۆ بۆ خەلاتەکان", "Go to rewards"));
                // The scan flag stays set on this path; it is cleared by OnAppearing when the user
                // comes back to this page.
                await Shell.Current.GoToAsync("//partners");
            }
            else if (qrType == "AddNfc")
            {
                // رمز إضافة جواز من هاتف بلا NFC: نمسح الجواز الجديد هنا ونربطه بحساب صاحب الرمز
                HideLoading();
                // The code has the form "PRILELIN_ADD_NFC:userId:userName:guid", so Split(':')
                // gives four parts and index 1 is the user ID. For example,
                // "PRILELIN_ADD_NFC:42:x:y" passes userId=42 to the NFC scanner route.
                await Shell.Current.GoToAsync($"///nfcscanner?mode=addnfc&userId={qrContent.Split(':')[1]}");
            }
            else
            {
                throw new Exception(Tr.L("نوع QR Code غير مدعوم", "جۆری کۆدی QR پشتگیری نەکراوە", "Unsupported QR Code type"));
            }
        }
        catch (Exception ex)
        {
            // Every handler failure ends here: the loading panel is hidden, the exception message
            // is shown, and the scanner is reset for a new code.
            HideLoading();
            await DisplayAlert(Tr.L("خطأ في QR Code", "هەڵە لە کۆدی QR", "QR Code Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            RestartScanning();
        }
    }

    /// <summary>
    /// يكتشف نوع رمز الـ QR تلقائياً
    /// </summary>
    private string DetectQrType(string qrContent)
    {
        // The checks run in order: fixed prefixes first, then the partner pattern, then JSON
        // (plain or Base64). The first match wins, and anything unmatched or failing is treated as
        // a login code.
        try
        {
            // ✅ 1. كرت دخول: مرجع قصير "ECOCARD:xxxxxxxx"
            if (qrContent.StartsWith("ECOCARD:", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix test ignores case, so "ecocard:" also counts as an access card; the
                // add-passport test below does not ignore case.
                return "AccessCard";
            }

            // ✅ 1a. رمز إضافة جواز: "PRILELIN_ADD_NFC:userId:userName:guid"
            if (qrContent.StartsWith("PRILELIN_ADD_NFC:"))
            {
                return "AddNfc";
            }

            // ✅ 1b. رمز شريك: مرجع خام "pid.nonce" أو رابط عميق "eco://partner/pid.nonce"
            if (qrContent.StartsWith("eco://partner/") ||
                System.Text.RegularExpressions.Regex.IsMatch(qrContent, @"^\d+\.[A-Za-z0-9]+$"))
            {
                // The raw form needs digits, a dot, then letters or digits only. For example,
                // "15.aB9" matches, while "15.aB-9" and ".aB9" don't and fall through to the JSON
                // checks.
                return "Partner";
            }

            // ✅ 2. فك Base64 والتحقق إذا كان JSON
            string jsonContent = qrContent;

            try
            {
                // Only text that doesn't already start with "{" is Base64-decoded. If decoding
                // fails, jsonContent stays the raw text, which then fails the "{" test and ends as
                // Login.
                if (!qrContent.TrimStart().StartsWith("{"))
                {
                    var bytes = System.Convert.FromBase64String(qrContent);
                    jsonContent = System.Text.Encoding.UTF8.GetString(bytes);
                }
            }
            catch
            {
                // ليس Base64
            }

            // ✅ 3. التحقق من JSON
            if (jsonContent.TrimStart().StartsWith("{"))
            {
                // Malformed JSON that starts with "{" throws here, and the outer catch turns that
                // into Login.
                var json = JsonDocument.Parse(jsonContent);
                var root = json.RootElement;

                // ✅ النظام الجديد: {"d":{...}, "s":"..."}
                if (root.TryGetProperty("d", out var data) && data.TryGetProperty("t", out var typeCode))
                {
                    var codeStr = typeCode.GetString();
                    if (codeStr == "r") return "Task";
                    if (codeStr == "a") return "EnvironmentalActivity";
                    return "Login";
                }

                // ✅ نظام قديم مع payload
                if (root.TryGetProperty("payload", out var payload))
                {
                    // In the older wrapped format, the type and ID fields below are read from the
                    // inner payload object instead of the root.
                    root = payload;
                }

                // تحقق من النوع
                if (root.TryGetProperty("type", out var typeProp))
                {
                    // If "type" isn't a JSON string, GetString throws, and the catch below returns
                    // Login.
                    var type = typeProp.GetString();
                    if (type == "recycling") return "Task";
                    if (type == "activity") return "EnvironmentalActivity";
                    return "Login";
                }

                // تحقق من existence of task_id
                if (root.TryGetProperty("task_id", out _) && root.TryGetProperty("items", out _))
                {
                    return "Task";
                }

                // تحقق من existence of activity_id
                if (root.TryGetProperty("activity_id", out _))
                {
                    return "EnvironmentalActivity";
                }
            }

            // افتراضياً: Login
            return "Login";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ ProQRScan.DetectQrType Error: {ex.Message}");
            // When classification fails, the code goes to the login handler, whose extractor then
            // either finds an NFC ID or reports the failure.
            return "Login"; // افتراضي
        }
    }

    /// <summary>
    /// يعالج كرت الدخول الفيزيائي (مرجع قصير "ECOCARD:...").
    /// يرسل المرجع كما هو إلى الخادم الذي يستخرج الهوية ويعيد nfcId، ثم يكمل تسجيل الدخول العادي.
    /// </summary>
    private async Task ProcessAccessCardQR(string qrContent)
    {
        // The whole scanned text, prefix included, is sent as qrData; the server works out the
        // identity and returns the nfcId.
        UpdateLoadingText(Tr.L("جاري التحقق من البطاقة...", "کارتەکە پشتڕاست دەکرێتەوە...", "Verifying card..."));

        // A new client with a 30-second timeout is made for each call; a timeout or network
        // failure propagates to ProcessQRContent's catch.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        var content = new StringContent(
            JsonSerializer.Serialize(new { qrData = qrContent }),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync(
            $"{ApiConfig.ApiUrl}/AccessCards/redeem",
            content);

        // The body is parsed as JSON before the status is checked, so a body that isn't JSON
        // throws here on success and on error alike.
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        if (response.IsSuccessStatusCode)
        {
            var nfcId = json.TryGetProperty("nfcId", out var nfcEl) ? nfcEl.GetString() : null;
            if (string.IsNullOrEmpty(nfcId))
            {
                throw new Exception(Tr.L("البطاقة صحيحة لكن تعذّر استخراج معرف الجواز",
                                         "کارتەکە دروستە بەڵام نەتوانرا ناسنامەی پاسپۆرت دەربهێنرێت",
                                         "The card is valid but the passport ID could not be extracted"));
            }

            _extractedNfcId = nfcId;
            // Unlike a login QR, a valid card logs in at once with no confirm step.
            // ProcessNfcLogin shows its own errors, so they don't reach ProcessQRContent.
            await ProcessNfcLogin(nfcId);
        }
        else
        {
            var err = json.TryGetProperty("error", out var errEl) ? errEl.GetString() : null;
            // The server's "error" text is shown when present; otherwise the fixed invalid-card
            // message is used.
            throw new Exception(err ?? Tr.L("البطاقة غير صالحة", "کارتەکە بەسوود نییە", "The card is invalid"));
        }
    }

    private async Task ProcessLoginQR(string qrContent)
    {
        // Passing includeOldFormat: false asks the service to reject the older login format.
        var nfcId = _qrService.ValidateAndExtractNfcId(qrContent, includeOldFormat: false);

        if (!string.IsNullOrEmpty(nfcId))
        {
            _extractedNfcId = nfcId;

            // Minutes and Seconds are TimeSpan components; for example, a remaining validity of
            // 275 seconds displays as "4 min 35 sec".
            var validity = _qrService.GetRemainingValidity(qrContent);
            NfcIdLabel.Text = nfcId;
            ValidityLabel.Text = Tr.L($"{validity.Minutes} دقيقة و {validity.Seconds} ثانية",
                                      $"{validity.Minutes} خولەک و {validity.Seconds} چرکە",
                                      $"{validity.Minutes} min {validity.Seconds} sec");
            StatusLabel.Text = Tr.L("QR Code صحيح ✓", "کۆدی QR دروستە ✓", "QR Code valid ✓");

            HideLoading();
            // The login stops here with the result panel shown. The scan flag stays set, so
            // nothing else is scanned until OnConfirmClicked logs in or a restart clears it.
            ScanResultFrame.IsVisible = true;
        }
        else
        {
            throw new Exception(Tr.L("فشل في استخراج معرف NFC من الرمز", "نەتوانرا ناسنامەی NFC لە کۆدەکە دەربهێنرێت", "Failed to extract NFC ID from the code"));
        }
    }

    private async Task ProcessTaskQR(string qrContent)
    {
        try
        {
            // Logs at most the first 50 characters, so a short code is logged whole without a
            // range error.
            System.Diagnostics.Debug.WriteLine($"📦 بدء معالجة مهمة QR: {qrContent[..Math.Min(50, qrContent.Length)]}...");

            int waterBottles = 0;
            int sodaCans = 0;
            string? qrUniqueId = null;

            string jsonData;

            // Tries Base64 first and falls back to the raw text, so both encoded and plain JSON
            // codes are parsed the same way.
            try
            {
                var bytes = Convert.FromBase64String(qrContent);
                jsonData = System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                jsonData = qrContent;
            }

            // ✅ النظام الجديد: {"d":{"w":3,"s":1,...},"s":"..."}
            var json = JsonDocument.Parse(jsonData).RootElement;
            // In the signed format the top-level "s" is the signature, while d.s inside the data
            // is the soda-can count.
            if (json.TryGetProperty("d", out var dataEl) && json.TryGetProperty("s", out _))
            {
                UpdateLoadingText(Tr.L("جاري التحقق من التوقيع...", "واژوو پشتڕاست دەکرێتەوە...", "Verifying signature..."));
                // The original scanned text, not the decoded JSON, goes to the server for
                // signature checking; the counts are read only after it passes.
                var result = await VerifyQrSignature(qrContent);
                if (!result.IsValid)
                    throw new Exception("❌ " + result.Error);

                waterBottles = dataEl.TryGetProperty("w", out var wEl) ? wEl.GetInt32() : 0;
                sodaCans = dataEl.TryGetProperty("s", out var sEl) ? sEl.GetInt32() : 0;
                qrUniqueId = dataEl.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                System.Diagnostics.Debug.WriteLine($"✅ Signature verified - W:{waterBottles}, S:{sodaCans}");
            }
            else if (json.TryGetProperty("payload", out var payload))
            {
                // نظام قديم مع payload موقّع
                UpdateLoadingText(Tr.L("جاري التحقق من التوقيع...", "واژوو پشتڕاست دەکرێتەوە...", "Verifying signature..."));
                var result = await VerifyQrSignature(qrContent);
                if (!result.IsValid)
                    throw new Exception("❌ " + result.Error);

                // GetProperty throws when "items" is missing, which the catch below reports as an
                // error; a missing count inside items defaults to 0.
                var items = payload.GetProperty("items");
                waterBottles = items.TryGetProperty("water_bottles", out var w) ? w.GetInt32() : 0;
                sodaCans = items.TryGetProperty("soda_cans", out var s) ? s.GetInt32() : 0;
                qrUniqueId = payload.TryGetProperty("qr_unique_id", out var qrId) ? qrId.GetString() : null;
            }
            else
            {
                // نظام قديم
                var items = json.GetProperty("items");
                waterBottles = items.TryGetProperty("water_bottles", out var w) ? w.GetInt32() : 0;
                sodaCans = items.TryGetProperty("soda_cans", out var s) ? s.GetInt32() : 0;
                qrUniqueId = json.TryGetProperty("qr_unique_id", out var qrId) ? qrId.GetString() : null;
                System.Diagnostics.Debug.WriteLine($"✅ Old format - W:{waterBottles}, S:{sodaCans}");
            }

            UpdateLoadingText(Tr.L("جاري إرسال البيانات...", "زانیاری دەنێردرێت...", "Sending data..."));

            // A user_id of 0 means no login has been saved; CompleteLogin writes this key.
            var userId = Preferences.Get("user_id", 0);
            var userName = Preferences.Get("user_name", Tr.L("صديق البيئة", "هاوڕێی ژینگە", "Eco friend"));

            System.Diagnostics.Debug.WriteLine($"👤 UserId: {userId}");

            if (userId == 0)
                throw new Exception(Tr.L("يجب تسجيل الدخول أولاً", "سەرەتا پێویستە بچیتە ژوورەوە", "You must log in first"));

            System.Diagnostics.Debug.WriteLine($"🌐 إرسال للـ API...");

            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Each soda can counts as four items. For example, 3 bottles and 2 cans give 3 + 2*4 =
            // 11 itemsCollected, while the raw counts are also sent separately.
            int totalItems = waterBottles + (sodaCans * 4);

            var requestData = new
            {
                taskId = 7,
                userId = userId,
                waterBottles = waterBottles,
                sodaCans = sodaCans,
                cardboard = 0,
                itemsCollected = totalItems,
                qrUniqueId = qrUniqueId,
                scanMethod = "Mobile"
            };

            var requestJson = System.Text.Json.JsonSerializer.Serialize(requestData);
            System.Diagnostics.Debug.WriteLine($"📤 الطلب: {requestJson}");

            var content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync(
                $"{ApiConfig.ApiUrl}/Tasks/complete-recycling",
                content);

            System.Diagnostics.Debug.WriteLine($"📊 StatusCode: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"✅ الرد: {responseContent}");

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseContent);

                // The success body must contain integer pointsAdded and totalPoints fields; if
                // either is missing, GetProperty throws and the catch below reports it.
                var pointsAdded = result.GetProperty("pointsAdded").GetInt32();
                var totalPoints = result.GetProperty("totalPoints").GetInt32();

                // Caches the new balance from the server so other screens can read it from
                // Preferences.
                Preferences.Set("user_points", totalPoints);

                HideLoading();

                // عرض النتيجة للمستخدم
                await DisplayAlert(
                    $"🎉 {Tr.L("أحسنت", "گەشبوویت", "Well done")} {userName}!",
                    $"{Tr.L("تم تسجيل مهمة إعادة التدوير بنجاح!", "ئەرکی ڕیسایکلینگ بە سەرکەوتوویی تۆمارکرا!", "The recycling task was registered successfully!")}\n\n" +
                    $"💧 {Tr.L("علب ماء", "بوتڵی ئاو", "Water bottles")}: {waterBottles}\n" +
                    $"🥤 {Tr.L("علب صودا", "قوتووی سۆدا", "Soda cans")}: {sodaCans}\n\n" +
                    $"✨ {Tr.L("حصلت على", "وەرتگرت", "You earned")}: +{pointsAdded} {Tr.L("إيكوز", "ئیکۆ", "Ecos")}\n" +
                    $"🌱 {Tr.L("رصيدك الآن", "باڵانسەکەت ئێستا", "Your balance now")}: {totalPoints} {Tr.L("إيكوز", "ئیکۆ", "Ecos")}",
                    Tr.L("رائع!", "نایاب!", "Great!"));

                await Shell.Current.GoToAsync("//home");

                // The animation runs only for a positive gain, half a second after the home
                // navigation has completed.
                if (pointsAdded > 0)
                {
                    await Task.Delay(500);
                    _pointsAnimationService?.TriggerPointsAnimation(pointsAdded, "Recycling");
                }
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"❌ خطأ: {errorContent}");
                // The server's response body is added to the message as it stands.
                throw new Exception(Tr.L("فشل في تسجيل المهمة", "تۆمارکردنی ئەرک سەرکەوتوو نەبوو", "Failed to register task") + $": {errorContent}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ خطأ في معالجة مهمة QR:");
            System.Diagnostics.Debug.WriteLine($"   نوع الخطأ: {ex.GetType().Name}");
            System.Diagnostics.Debug.WriteLine($"   الرسالة: {ex.Message}");
            System.Diagnostics.Debug.WriteLine($"   الخطأ الداخلي: {ex.InnerException?.Message}");

            string detailedError = Tr.L("خطأ في معالجة مهمة إعادة التدوير", "هەڵە لە پرۆسەکردنی ئەرکی ڕیسایکلینگ", "Error processing recycling task") + ":\n\n";
            detailedError += Tr.L("نوع الخطأ", "جۆری هەڵە", "Error type") + $": {ex.GetType().Name}\n";
            detailedError += Tr.L("الرسالة", "نامە", "Message") + $": {ex.Message}\n";
            if (ex.InnerException != null)
                detailedError += $"\n{Tr.L("خطأ داخلي", "هەڵەی ناوەکی", "Inner error")}: {ex.InnerException.Message}";

            // Every failure, including the login check above, is rethrown as a new exception whose
            // message includes the original type name and any inner message; ProcessQRContent
            // shows it.
            throw new Exception(detailedError);
        }
    }

    private async Task ProcessEnvironmentalActivityQR(string qrContent)
    {
        try
        {
            // Logs at most the first 50 characters, so a short code is logged whole without a
            // range error.
            System.Diagnostics.Debug.WriteLine($"🌍 بدء معالجة نشاط بيئي QR: {qrContent[..Math.Min(50, qrContent.Length)]}...");

            int activityId = 0;
            int pointsToAward = 0;
            string? qrUniqueId = null;

            string jsonData;

            // Tries Base64 first and falls back to the raw text, so both encoded and plain JSON
            // codes are parsed the same way.
            try
            {
                var bytes = Convert.FromBase64String(qrContent);
                jsonData = System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                jsonData = qrContent;
            }

            var json = JsonDocument.Parse(jsonData).RootElement;
            // The signed format needs both "d" and "s" at the top level; otherwise the code is
            // read as the plain older format.
            if (json.TryGetProperty("d", out var dataEl) && json.TryGetProperty("s", out _))
            {
                UpdateLoadingText(Tr.L("جاري التحقق من التوقيع...", "واژوو پشتڕاست دەکرێتەوە...", "Verifying signature..."));
                // The server checks the original scanned text; aid, p and id are read only after
                // it reports the signature valid.
                var result = await VerifyQrSignature(qrContent);
                if (!result.IsValid)
                    throw new Exception("❌ " + result.Error);

                activityId = dataEl.TryGetProperty("aid", out var aidEl) ? aidEl.GetInt32() : 0;
                if (dataEl.TryGetProperty("p", out var pEl))
                    pointsToAward = pEl.GetInt32();
                qrUniqueId = dataEl.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            }
            else
            {
                // GetProperty throws when activity_id is missing; this older format gets no
                // signature check, only the expiry test below.
                activityId = json.GetProperty("activity_id").GetInt32();
                qrUniqueId = json.TryGetProperty("qr_unique_id", out var qrId) ? qrId.GetString() : null;
                if (json.TryGetProperty("expires_at", out var exp))
                {
                    // A timestamp that carries an offset is converted to UTC before it is compared
                    // with UtcNow.
                    var expiresAt = DateTime.Parse(exp.GetString()!, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    if (DateTime.UtcNow > expiresAt)
                        throw new Exception(Tr.L("انتهت صلاحية هذا الرمز!", "ماوەی ئەم کۆدە بەسەرچووە!", "This code has expired!"));
                }
            }

            UpdateLoadingText(Tr.L("جاري التسجيل...", "تۆمار دەکرێت...", "Registering..."));

            var userId = Preferences.Get("user_id", 0);
            var userName = Preferences.Get("user_name", Tr.L("صديق البيئة", "هاوڕێی ژینگە", "Eco friend"));

            System.Diagnostics.Debug.WriteLine($"👤 UserId: {userId}, ActivityId: {activityId}");

            if (userId == 0)
                throw new Exception(Tr.L("يجب تسجيل الدخول أولاً", "سەرەتا پێویستە بچیتە ژوورەوە", "You must log in first"));

            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            var requestData = new
            {
                activityId = activityId,
                userId = userId,
                qrUniqueId = qrUniqueId
            };

            var content = new StringContent(
                JsonSerializer.Serialize(requestData),
                Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync(
                $"{ApiConfig.ApiUrl}/EnvironmentalActivities/complete",
                content);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"✅ Response: {responseContent}");

                // The success body must contain pointsAdded, totalPoints and activityType, or
                // GetProperty throws into the catch below.
                var result = JsonSerializer.Deserialize<JsonElement>(responseContent);

                var pointsAdded = result.GetProperty("pointsAdded").GetInt32();
                var totalPoints = result.GetProperty("totalPoints").GetInt32();
                var activityType = result.GetProperty("activityType").GetString();

                Preferences.Set("user_points", totalPoints);

                HideLoading();

                // ✅ عرض النتيجة للمستخدم
                var activityEmoji = activityType switch
                {
                    "visit" => "🏞️",
                    "campaign" => "🌳",
                    "workshop" => "♻️",
                    _ => "🌱"
                };

                await DisplayAlert(
                    $"{activityEmoji} {Tr.L("أحسنت", "گەشبوویت", "Well done")} {userName}!",
                    $"{Tr.L("تم تسجيل النشاط بنجاح!", "چالاکیەکە بە سەرکەوتوویی تۆمارکرا!", "The activity was registered successfully!")}\n\n" +
                    $"✨ {Tr.L("حصلت على", "وەرتگرت", "You earned")}: +{pointsAdded} {Tr.L("إيكوز", "ئیکۆ", "Ecos")}\n" +
                    $"🌱 {Tr.L("رصيدك الآن", "باڵانسەکەت ئێستا", "Your balance now")}: {totalPoints} {Tr.L("إيكوز", "ئیکۆ", "Ecos")}",
                    Tr.L("رائع!", "نایاب!", "Great!"));

                await Shell.Current.GoToAsync("//home");

                // The animation runs only for a positive gain, half a second after the home
                // navigation has completed.
                if (pointsAdded > 0)
                {
                    await Task.Delay(500);
                    _pointsAnimationService?.TriggerPointsAnimation(pointsAdded, "Activity");
                }
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"❌ Error: {errorContent}");

                // معالجة أخطاء محددة
                if (errorContent.Contains("alreadyCompleted"))
                    throw new Exception(Tr.L("لقد أكملت هذا النشاط مسبقاً!", "پێشتر ئەم چالاکیەت تەواوکردووە!", "You've already completed this activity!"));
                if (errorContent.Contains("qrAlreadyUsed"))
                    throw new Exception(Tr.L("هذا الرمز تم استخدامه مسبقاً!", "ئەم کۆدە پێشتر بەکارهاتووە!", "This code has already been used!"));

                throw new Exception(Tr.L("فشل في تسجيل النشاط", "تۆمارکردنی چالاکی سەرکەوتوو نەبوو", "Failed to register activity") + $": {errorContent}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ خطأ في معالجة نشاط بيئي QR:");

            // Wraps every failure under one heading with the original message; ProcessQRContent
            // shows it and restarts scanning.
            throw new Exception(Tr.L("خطأ في معالجة النشاط البيئي", "هەڵە لە پرۆسەکردنی چالاکی ژینگەیی", "Error processing environmental activity") + $":\n\n{ex.Message}");
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        // Guards against the handler running after a reset, when RestartScanning has already set
        // the ID back to null.
        if (string.IsNullOrEmpty(_extractedNfcId))
        {
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("لم يتم استخراج معرف NFC صحيح", "ناسنامەی NFC ی دروست دەرنەهات", "Failed to extract a valid NFC ID"), Tr.L("موافق", "باشە", "OK"));
            return;
        }

        try
        {
            ShowLoading(Tr.L("جاري تسجيل الدخول...", "چوونەژوورەوە دەکرێت...", "Logging in..."));
            // ProcessNfcLogin catches and shows its own errors, so this catch is reached only for
            // failures before that call.
            await ProcessNfcLogin(_extractedNfcId);
        }
        catch (Exception ex)
        {
            HideLoading();
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            RestartScanning();
        }
    }

    private async Task ProcessNfcLogin(string nfcId)
    {
        try
        {
            UpdateLoadingText(Tr.L("جاري التحقق من البيانات...", "زانیاری پشتڕاست دەکرێتەوە...", "Verifying data..."));

            try
            {
                // An existing user goes straight to CompleteLogin with the returned session.
                var authResult = await _apiService.LoginWithNfc(nfcId);
                await CompleteLogin(authResult);
            }
            catch (Exception ex) when (ex.Message.Contains("مستخدم غير موجود"))
            {
                UpdateLoadingText(Tr.L("مستخدم جديد! جاري التحقق من صحة الجواز...", "بەکارهێنەری نوێ! دروستی پاسپۆرت پشتڕاست دەکرێتەوە...", "New user! Verifying passport..."));

                var isValid = await _apiService.ValidateNfc(nfcId);

                if (!isValid)
                {
                    // This throw is not caught by the sibling catch below; C# catch clauses don't
                    // catch exceptions thrown from another clause of the same try, so it goes
                    // straight to the outer catch.
                    throw new Exception(Tr.L("رقم الجواز غير صحيح أو غير مسجل في النظام.\nيرجى التأكد من الرقم أو التواصل مع الإدارة.",
                                             "ژمارەی پاسپۆرت هەڵەیە یان لە سیستەمدا تۆمار نەکراوە.\nتکایە ژمارەکە دڵنیا بکەوە یان پەیوەندی بە بەڕێوەبردن بکە.",
                                             "The passport number is invalid or not registered in the system.\nPlease check the number or contact the administration."));
                }

                // RegisterNewUser shows and recovers from its own errors, so nothing comes back
                // from it.
                await RegisterNewUser(nfcId);
            }
            catch (Exception ex)
            {
                // Any other login failure is rethrown with only its message, and the outer catch
                // shows it.
                throw new Exception(ex.Message);
            }
        }
        catch (Exception ex)
        {
            HideLoading();
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            RestartScanning();
        }
    }

    private async Task RegisterNewUser(string nfcId)
    {
        try
        {
            UpdateLoadingText(Tr.L("مستخدم جديد! يرجى إدخال معلوماتك...", "بەکارهێنەری نوێ! تکایە زانیارییەکانت بنووسە...", "New user! Please enter your information..."));
            await Task.Delay(500);

            // The loading panel is hidden before the form opens so the form isn't covered.
            HideLoading();

            // Awaits until the submit or cancel handler completes _registerTcs; null means the
            // user cancelled.
            var userInfo = await CollectUserInfo();

            if (userInfo == null)
            {
                RestartScanning();
                return;
            }

            ShowLoading(Tr.L("جاري حفظ بياناتك...", "زانیارییەکانت پاشەکەوت دەکرێن...", "Saving your data..."));

            var activationRequest = new ActivateAccountRequest
            {
                NfcId = nfcId,
                Name = userInfo.Name,
                School = userInfo.School,
                City = userInfo.City,
                Gender = userInfo.Gender,
                Avatar = userInfo.Avatar
            };

            // The activation result is handed to CompleteLogin below, so it carries the same user
            // fields as a normal login response.
            var result = await _apiService.ActivateAccount(activationRequest);

            HideLoading();

            await DisplayAlert(
                Tr.L("مرحباً", "بەخێربێیت", "Welcome") + " " + result.UserName + "! 🎉",
                $"{Tr.L("تم تسجيلك بنجاح!", "بە سەرکەوتوویی تۆمارکرایت!", "You've registered successfully!")}\n" +
                $"{Tr.L($"حصلت على {result.CurrentPoints} نقطة ترحيب 🌟", $"تۆ {result.CurrentPoints} خاڵی بەخێرهاتنت وەرگرت 🌟", $"You earned {result.CurrentPoints} welcome points 🌟")}\n" +
                $"{Tr.L("استعد لرحلة ممتعة في حماية البيئة!", "ئامادەبە بۆ گەشتێکی خۆش لە پاراستنی ژینگەدا!", "Get ready for a fun journey in protecting the environment!")}",
                Tr.L("ابدأ الرحلة", "گەشتەکە دەست پێ بکە", "Start the journey"));

            await CompleteLogin(result);
        }
        catch (Exception ex)
        {
            HideLoading();
            await DisplayAlert(Tr.L("خطأ في التسجيل", "هەڵە لە تۆمارکردن", "Registration Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            RestartScanning();
        }
    }

    /// <summary>
    /// Not async: it prepares the form and returns the task of a new completion source, which the
    /// button handlers complete later.
    /// </summary>
    private Task<UserInfo?> CollectUserInfo()
    {
        // The camera is stopped and hidden, and the result and loading panels are closed, so the
        // form is the only thing on screen.
        BarcodeReader.IsDetecting = false;
        BarcodeReader.IsVisible = false;
        ScanResultFrame.IsVisible = false;
        HideLoading();

        NameEntry.Text = string.Empty;
        SchoolEntry.Text = string.Empty;
        CityEntry.Text = string.Empty;
        // The form opens with every text field empty and male selected, whatever was entered last
        // time.
        MaleRadio.IsChecked = true;

        RegisterFormScroll.IsVisible = true;

        _registerTcs = new TaskCompletionSource<UserInfo?>();
        return _registerTcs.Task;
    }

    private async void OnRegisterSubmitClicked(object? sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim();
        var school = SchoolEntry.Text?.Trim();
        var city = CityEntry.Text?.Trim();

        // The fields are checked in order: name, then school, then city. On the first empty one a
        // notice appears, the form stays open and the task isn't completed.
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert(Tr.L("تنبيه", "ئاگاداری", "Notice"), Tr.L("يرجى إدخال الاسم الكامل", "تکایە ناوی تەواو بنووسە", "Please enter your full name"), Tr.L("موافق", "باشە", "OK"));
            return;
        }

        if (string.IsNullOrWhiteSpace(school))
        {
            await DisplayAlert(Tr.L("تنبيه", "ئاگاداری", "Notice"), Tr.L("يرجى إدخال اسم المدرسة", "تکایە ناوی قوتابخانە بنووسە", "Please enter your school's name"), Tr.L("موافق", "باشە", "OK"));
            return;
        }

        if (string.IsNullOrWhiteSpace(city))
        {
            await DisplayAlert(Tr.L("تنبيه", "ئاگاداری", "Notice"), Tr.L("يرجى إدخال المدينة", "تکایە شار بنووسە", "Please enter your city"), Tr.L("موافق", "باشە", "OK"));
            return;
        }

        // The gender is stored in Arabic whatever the language shown, as the rest of the app reads it
        var gender = FemaleRadio.IsChecked ? "أنثى" : "ذكر";

        // The form is hidden before the task completes, so RegisterNewUser resumes with the form
        // already gone.
        RegisterFormScroll.IsVisible = false;

        // TrySetResult makes a repeated tap a no-op instead of an exception; the avatar is always
        // the fixed plant emoji.
        _registerTcs?.TrySetResult(new UserInfo
        {
            Name = name,
            School = school,
            City = city,
            Gender = gender,
            Avatar = "🌱"
        });
    }

    private void OnRegisterCancelClicked(object? sender, EventArgs e)
    {
        RegisterFormScroll.IsVisible = false;
        // A null result makes RegisterNewUser restart scanning instead of activating the account.
        _registerTcs?.TrySetResult(null);
    }

    private async Task CompleteLogin(AuthResponse authResult)
    {
        try
        {
            UpdateLoadingText(Tr.L("مرحباً", "بەخێربێیت", "Welcome") + " " + authResult.UserName + "! 🌟");
            // Holds the welcome text on screen for one second before the session is saved and the
            // page navigates away.
            await Task.Delay(1000);

            // These keys hold the saved session; the recycling and activity handlers read user_id
            // and user_name back from here.
            Preferences.Set("user_id", authResult.UserId);
            Preferences.Set("user_name", authResult.UserName);
            Preferences.Set("user_nfc_id", authResult.NfcId);
            Preferences.Set("user_points", authResult.CurrentPoints);
            // A null token is stored as an empty string.
            Preferences.Set("session_token", authResult.SessionToken ?? "");
            Preferences.Set("is_logged_in", true);
            // Stored as local time in a fixed pattern, for example "2030-01-31 14:05:09" for a
            // login at that moment.
            Preferences.Set("login_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // A missing gender is saved as the localized unknown label, while a missing city below
            // is always saved as a fixed Arabic text.
            Preferences.Set("user_gender", authResult.Gender ?? Tr.L("غير معروف", "نادیار", "Unknown"));

            Preferences.Set("user_avatar", authResult.Avatar ?? "🌱");
            Preferences.Set("user_city", authResult.City ?? "غير محدد");

            HideLoading();

            await Shell.Current.GoToAsync("//home");
        }
        catch (Exception ex)
        {
            // A failure here shows an alert but does not restart scanning.
            HideLoading();
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("فشل في حفظ البيانات", "پاشەکەوتکردنی زانیاری سەرکەوتوو نەبوو", "Failed to save data") + ": " + ex.Message, Tr.L("موافق", "باشە", "OK"));
        }
    }

    private void ShowLoading(string message)
    {
        LoadingFrame.IsVisible = true;
        LoadingLabel.Text = message;
        // Opening the loading panel also closes the scan result panel, so the two never appear
        // together.
        ScanResultFrame.IsVisible = false;
    }

    private void UpdateLoadingText(string message)
    {
        // Changes only the text, without changing whether the panel is visible.
        LoadingLabel.Text = message;
    }

    private void HideLoading()
    {
        // Closes only the loading panel and leaves the camera and the other panels as they are.
        LoadingFrame.IsVisible = false;
    }

    private void RestartScanning()
    {
        // Restores the state of a fresh page: no scan in progress, no extracted ID, every panel
        // closed, and the camera visible and detecting.
        _isProcessingScan = false;
        _extractedNfcId = null;
        ScanResultFrame.IsVisible = false;
        LoadingFrame.IsVisible = false;
        RegisterFormScroll.IsVisible = false;
        BarcodeReader.IsVisible = true;
        BarcodeReader.IsDetecting = true;
    }

    private async Task<QrVerifyResult> VerifyQrSignature(string qrContent)
    {
        try
        {
            // Uses a shorter 15-second timeout than the completion calls.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { qrData = qrContent }),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync(
                $"{ApiConfig.ApiUrl}/Qr/verify",
                content);

            // The body is parsed before the status check, so a body that isn't JSON throws even on
            // success and ends as an invalid result in the catch below.
            var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

            if (response.IsSuccessStatusCode)
            {
                return new QrVerifyResult { IsValid = true };
            }
            else
            {
                // Falls back to a generic localized message when the error body has no "error"
                // field.
                var error = json.TryGetProperty("error", out var errEl) ? errEl.GetString() : Tr.L("فشل التحقق", "پشتڕاستکردنەوە سەرکەوتوو نەبوو", "Verification failed");
                return new QrVerifyResult { IsValid = false, Error = error };
            }
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and parse failures all become an invalid result instead of
            // an exception, so callers only need to check IsValid.
            return new QrVerifyResult { IsValid = false, Error = Tr.L("خطأ في الاتصال", "هەڵە لە پەیوەندیکردن", "Connection error") + ": " + ex.Message };
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Turns detection back on and clears the scan flag whenever the page appears. This is how
        // the partner and add-passport paths get scanning back, though the ID and panels are left
        // as they were.
        BarcodeReader.IsDetecting = true;
        _isProcessingScan = false;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops detection while the page is hidden so the camera raises no events.
        BarcodeReader.IsDetecting = false;
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Calls Dispose on the ApiService made in the constructor every time navigation leaves
        // this page.
        _apiService?.Dispose();
    }

    /// <summary>
    /// Result of the server signature check; Error is set only when IsValid is false.
    /// </summary>
    private class QrVerifyResult
    {
        public bool IsValid { get; set; }
        public string? Error { get; set; }
    }
}
