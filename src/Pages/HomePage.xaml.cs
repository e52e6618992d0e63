using NortaVan.Services;
using Microsoft.Maui.Controls;
using System.Text.Json;
using Plugin.Maui.Pedometer;
using Plugin.Maui.Audio;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using NortaVan.Helpers;

namespace NortaVan.Pages
{
    public partial class HomePage : ContentPage
    {
        private int _userId;
        private string _userName;
        private string _userGender;
        private string _userCity;
        private int _userPoints;
        private readonly ApiService _apiService;
        private readonly WeatherService _weatherService;
        private readonly IPedometer _pedometer;
        private readonly PointsAnimationService _pointsAnimationService;
        private readonly IAudioManager _audioManager;
        private int _todaySteps = 0;
        private int? _baselineSteps;
        private DateTime _lastStepCountDate = DateTime.Now;
        private double _singleSetWidth = 0;
        private bool _isResettingScroll = false;
        
        // ثوابت الموجة
        private const double WaveAmplitude = 18;
        private const double ItemWidth = 135;
        private double _screenCenterX;
        private List<Border> _menuItemBorders = new();
        private int _cachedWaveType = 1;
        public HomePage()
        {
            InitializeComponent();

            // Initialize services
            _apiService = new ApiService();
            _weatherService = new WeatherService();
            _pedometer = IPlatformApplication.Current.Services.GetService<IPedometer>();
            _pointsAnimationService = IPlatformApplication.Current.Services.GetService<PointsAnimationService>();
            _audioManager = IPlatformApplication.Current.Services.GetService<IAudioManager>();

            // subscribe to points animation event
            if (_pointsAnimationService != null)
            {
                _pointsAnimationService.PointsGained += OnPointsGained;
            }

            // Load user data
            LoadUserData();

            // Load wave-animated menu items
            LoadMenuItems();
            
            // Load weather data
            LoadWeatherAsync();
        }
        private double CalculateWaveOffset(double scrollX, int itemIndex)
        {
            if (_cachedWaveType == 0) return 0; // Flat - بدون موجة
            
            // حساب الموقع النسبي في الشاشة
            double itemCenterX = itemIndex * ItemWidth;
            double relativeX = itemCenterX - scrollX - _screenCenterX;
            
            // حساب الإزاحة العمودية باستخدام دالة الجيب
            double frequency = Math.PI / ItemWidth; // تحكم في "تكرار" الموجة
            return Math.Sin(relativeX * frequency) * WaveAmplitude;
        }
        private void UpdateWaveAnimation(double scrollX)
        {
            try
            {
                if (_menuItemBorders.Count == 0) return;
                for (int i = 0; i < _menuItemBorders.Count; i++)
                {
                    // تحديث TranslationY (الحركة العمودية فقط)
                    _menuItemBorders[i].TranslationY = CalculateWaveOffset(scrollX, i);
                }
            }
            catch (Exception ex)
            {
            }
        }
        private async void CheckAndShowWelcomeBonus()
        {
            try
            {
                // تحقق مما إذا كان المستخدم جديداً وله 50 نقطة
                bool isNewUser = Preferences.Get("is_first_visit_after_registration", false);
                bool alreadyShownWelcome = Preferences.Get("has_shown_welcome_bonus", false);

                if (isNewUser && !alreadyShownWelcome && _userPoints == 50)
                {
                    await Task.Delay(1000); // تأخير بسيط

                    // استخدام PointsNotificationService
                    await PointsNotificationService.Instance.ShowWelcomeBonusAsync(50, _userName);

                    // إزالة العلامة
                    Preferences.Remove("is_first_visit_after_registration");
                }
            }
            catch (Exception ex)
            {
            }
        }
        private async Task LoadWeatherAsync()
        {
            try
            {
                
                // استخدام GetWeatherByIpAsync لجلب الطقس بناءً على الموقع الحالي
                var weather = await _weatherService.GetWeatherByIpAsync();

                if (weather != null)
                {
                    
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        WeatherIconImage.Source = weather.IconName;
                        TemperatureLabel.Text = $"{weather.Temperature}°";
                        WeatherCityLabel.Text = weather.City ?? Tr.L("موقعك", "شوێنەکەت", "Your location");

                    });
                }
                else
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        WeatherCityLabel.Text = Tr.L("فشل", "سەرنەکەوت", "Failed");
                    });
                }
            }
            catch (Exception ex)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    WeatherCityLabel.Text = Tr.L("خطأ", "هەڵە", "Error");
                });
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            HideSplashScreen();
            
            // ⭐ أولاً: تحديث الواجهة من البيانات المحفوظة (فوري)
            LoadUserData();
            LoadMenuItems();
            _cachedWaveType = Preferences.Get("wave_animation_type", 1);
            _screenCenterX = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density / 2;

            // عداد الخطوات يعمل من جديد كلما ظهرت الصفحة (يتوقف عند مغادرتها)
            InitializeStepCounter();

            // ⭐ عند الظهور، نتحقق إذا تاريخنا تغير منذ آخر قراءة
            if (_lastStepCountDate.Date != DateTime.Now.Date)
            {
                _baselineSteps = null; // نمسح الأساس لتكون القراءة التالية أساساً جديداً
                _todaySteps = 0;
                _lastStepCountDate = DateTime.Now;
            }

            // add loading of avatar image
            LoadAvatar();
            
            // التحقق من عرض رسالة نقاط الترحيب
            CheckAndShowWelcomeBonus();

            // تحديث النقاط والأنشطة في الخلفية (بدون انتظار)
            _ = Task.Run(async () =>
            {
                await RefreshUserPointsAsync();
                await LoadUserActivitiesAsync();
                await LoadWeatherAsync();
            });

            // إشتراك في رسائل تحديث النقاط
            MessagingCenter.Subscribe<PointsNotificationService, int>(this, "PointsUpdated", (sender, newPoints) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _userPoints = newPoints;
                    UpdateUI();
                });
            });

            // إشتراك في رسائل إكمال أي نشاط — تحديث NoActivitiesBorder فورياً
            MessagingCenter.Subscribe<NortaVan.Pages.ArticleQuizPage>(this, "ActivityCompleted", async (sender) =>
            {
                await LoadUserActivitiesAsync();
            });
            
        }
        private void LoadUserData()
        {
            try
            {
                // ✅ التحقق من وجود مستخدم مسجل
                bool isLoggedIn = Preferences.Get("is_logged_in", false);
                if (!isLoggedIn)
                {
                    // إذا لم يكن مسجل، العودة لصفحة التسجيل
                    Shell.Current.GoToAsync("//login");
                    return;
                }

                _userId = Preferences.Get("user_id", 0);
                _userName = Preferences.Get("user_name", "صديق البيئة");
                
                if (_userName == "زنبق" || _userId == 15)
                {
                    _userGender = "أنثى";
                    Preferences.Set("user_gender", "أنثى");
                }
                else
                {
                    _userGender = Preferences.Get("user_gender", "ذكر");
                }
                _userCity = Preferences.Get("user_city", "غير محدد");
                _userPoints = Preferences.Get("user_points", 50);
                UpdateUI();

                _ = Task.Run(async () =>
                {
                    await RefreshUserPointsAsync();
                });
            }
            catch (Exception ex)
            {
                DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في تحميل البيانات: " + ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }
        private async void InitializeStepCounter()
        {
            bool permissionGranted = true;
   
            // ✅ معالجة خاصة لنظام أندرود
#if ANDROID
            var status = await Permissions.RequestAsync<Permissions.ActivityRecognition>();
            permissionGranted = status == PermissionStatus.Granted;
#endif

            if (permissionGranted && _pedometer != null && _pedometer.IsSupported)
            {
                _pedometer.ReadingChanged += OnStepCountChanged;
                _pedometer.Start();
            }
            else if (_pedometer?.PedometerData is { } data)
            {
                // محاولة القراءة حتى لو الستيتوس لم يتبدل
                OnStepCountChanged(null, data);
            }
        }

        private void OnStepCountChanged(object sender, PedometerData e)
        {
            // استخدام MainThread لضمان تحديث الواجهة بأمان
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_baselineSteps == null)
                {
                    _baselineSteps = e.NumberOfSteps;
                    _todaySteps = 0;
                }
                else
                {
                    int rawSteps = e.NumberOfSteps - _baselineSteps.Value;
                    int sensitivity = Preferences.Get("step_counter_sensitivity", 5);

                    // ✅ التحقق من وصول الخطوات للحد الأدنى المطلوب للعرض
                    if (rawSteps >= sensitivity)
                    {
                        _todaySteps = rawSteps;
                    }
                }

                StepsCountLabel.Text = _todaySteps.ToString("N0");
            });
        }

        /// <summary>
        /// True once the points were read from the server; false when the request failed.
        /// </summary>
        private async Task<bool> RefreshUserPointsAsync()
        {
            try
            {
                if (_userId > 0)
                {
                    using var httpClient = new System.Net.Http.HttpClient();
                    var url = $"{ApiConfig.ApiUrl}/Users/{_userId}";

                    var response = await httpClient.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        var jsonString = await response.Content.ReadAsStringAsync();
                        var jsonDoc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonString);
                        
                        if (jsonDoc.TryGetProperty("currentPoints", out var pointsElement))
                        {
                            int newPoints = pointsElement.GetInt32();
                            if (newPoints != _userPoints)
                            {
                                _userPoints = newPoints;
                                Preferences.Set("user_points", _userPoints);
                                Device.BeginInvokeOnMainThread(() => UpdateUI());
                            }
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }
        private void UpdateUI()
        {
            WelcomeLabel.Text = string.Format(LocalizationService.Instance["Home_Welcome"], _userName);
            LevelLabel.Text = CalculateUserLevel(_userPoints);
            CityLabel.Text = $"📍 {_userCity}";
            PointsLabel.Text = _userPoints.ToString();
            LoadAvatar();
        }

        private string CalculateUserLevel(int points)
        {
            return points switch
            {
                < 100 => "🟢 المستوى الأول",
                < 300 => "🔵 المستوى الثاني",
                < 600 => "🟣 المستوى الثالث",
                < 1000 => "🟠 المستوى الرابع",
                _ => "🔴 المستوى الخامس"
            };
        }
        private int CalculateLevelProgress(int points)
        {
            return points switch
            {
                < 100 => (int)((points / 100.0) * 100),
                < 300 => (int)(((points - 100) / 200.0) * 100),
                < 600 => (int)(((points - 300) / 300.0) * 100),
                < 1000 => (int)(((points - 600) / 400.0) * 100),
                _ => 100
            };
        }
        private async void LoadAvatar()
        {
            try
            {
                // أولاً، تحميل الأفاتار من الملف المحلي إذا كان موجوداً
                if (LoadAvatarFromLocalFile()) return;

                // إذا لم يكن هناك ملف محلي، تحميل من API (اختياري)
                if (CheckInternetConnection())
                {
                    await LoadAvatarFromApi();
                }
                else
                {
                    LoadDefaultAvatar();
                }

            }
            catch (Exception ex)
            {
                LoadDefaultAvatar();
            }
        }
        private bool CheckInternetConnection()
        {
            return Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        }
        private bool LoadAvatarFromLocalFile()
        {
            try
            {
                // الأفاتار عادةً محفوظ كـ SVG، لذا نبحث عن المسار المحفوظ
                
                var localPath = Preferences.Get($"user_avatar_svg_path_{_userId}", "");

                if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                {
                    return false;
                }



                // قراءة ملف SVG المحفوظ
                var svgContent = File.ReadAllText(localPath);


                // تعديل حجم SVG مباشرة في المحتوى
                svgContent = svgContent.Replace("width=\"264px\" height=\"280px\"", "width=\"70px\" height=\"70px\" viewBox=\"0 0 264 280\" preserveAspectRatio=\"xMidYMid meet\"");

                // تحميل SVG من المحتوى
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // استخدام HTML مباشر لعرض SVG
                    AvatarWebView.Source = new HtmlWebViewSource
                    {
                        Html = $@"<html><body style='margin:0;padding:0;background:transparent;display:flex;justify-content:center;align-items:center;width:70px;height:70px;'>
                                 <div style='width:70px;height:70px;overflow:hidden;border-radius:35px;display:flex;justify-content:center;align-items:center;'>
                                 {svgContent}
                                 </div></body></html>"
                    };

                    AvatarWebView.IsVisible = true;
                    AvatarPlaceholderImage.IsVisible = false;
                });

                return true;
            }
            catch (Exception ex)
            {

                return false;
            }
        }
        private async Task LoadAvatarFromApi()
        {
            try
            {
                if (_userId <= 0)
                {
                    return;
                }


                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                var apiUrl = $"{ApiConfig.ApiUrl}/Users/{_userId}";
                var response = await httpClient.GetAsync(apiUrl);

                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync();
                    var jsonDoc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonString);

                    if (jsonDoc.TryGetProperty("avatarUrl", out var avatarElement))
                    {
                        var avatarUrl = avatarElement.GetString();
                        if (!string.IsNullOrEmpty(avatarUrl) && avatarUrl.Contains("avataaars.io"))
                        {

                            await DownloadAndSaveAvatarSvg(avatarUrl);
                            return;
                        }
                    }
                }

                LoadDefaultAvatar();
            }
            catch (Exception ex)
            {
                LoadDefaultAvatar();
            }
        }

        private async Task DownloadAndSaveAvatarSvg(string avatarUrl)
        {
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                // التأكد من أن url بتنسيق SVG
                var svgUrl = avatarUrl;
                if (!svgUrl.Contains("format=svg"))
                {
                    svgUrl += (svgUrl.Contains("?") ? "&" : "?") + "format=svg";
                }


                var response = await httpClient.GetAsync(ApiConfig.Outside(svgUrl));
                response.EnsureSuccessStatusCode();

                var svgContent = await response.Content.ReadAsStringAsync();

                // تحقق من أن المحتوى هو SVG فعلاً
                if (!svgContent.Contains("<svg") || !svgContent.Contains("</svg>"))
                {
                    throw new Exception("Invalid SVG content");
                }

                // حفظ الملف في مجلد التطبيق
                var avatarPath = Path.Combine(FileSystem.AppDataDirectory, $"avatar_{_userId}.svg");
                await File.WriteAllTextAsync(avatarPath, svgContent);

                // حفظ مسار الملف في التفضيلات
                Preferences.Set($"user_avatar_svg_path_{_userId}", avatarPath);

                // تحميل الأفاتار في الصفحة الرئيسية
                DisplayAvatarSvg(svgContent);
            }
            catch (Exception ex)
            {
                LoadDefaultAvatar();
            }
        }
        private void DisplayAvatarSvg(string svgContent)
        {
            try
            {
                // تعديل حجم SVG مباشرة في المحتوى
                svgContent = svgContent.Replace("width=\"264px\" height=\"280px\"", "width=\"70px\" height=\"70px\" viewBox=\"0 0 264 280\" preserveAspectRatio=\"xMidYMid meet\"");

                // تحميل SVG من المحتوى
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // استخدام HTML مباشر لعرض SVG
                    AvatarWebView.Source = new HtmlWebViewSource
                    {
                        Html = $@"<html><body style='margin:0;padding:0;background:transparent;display:flex;justify-content:center;align-items:center;width:70px;height:70px;'>
                                 <div style='width:70px;height:70px;overflow:hidden;border-radius:35px;display:flex;justify-content:center;align-items:center;'>
                                 {svgContent}
                                 </div></body></html>"
                    };

                    AvatarWebView.IsVisible = true;
                    AvatarPlaceholderImage.IsVisible = false;
                });
            }
            catch (Exception ex)
            {
                LoadDefaultAvatar();
            }
        }
        private void LoadDefaultAvatar()
        {
            // أفاتار افتراضي
            var defaultUrl = GetDefaultAvatarUrl();

            // استخدام HTML مباشر لعرض SVG بشكل أفضل
            AvatarWebView.Source = new HtmlWebViewSource
            {
                Html = $@"<html><body style='margin:0;padding:0;background:transparent;display:flex;justify-content:center;align-items:center;width:70px;height:70px;'>
                         <div style='width:70px;height:70px;overflow:hidden;border-radius:35px;display:flex;justify-content:center;align-items:center;'>
                         <img src='{defaultUrl}' style='width:70px;height:70px;object-fit:cover;' />
                         </div></body></html>"
            };

            AvatarWebView.IsVisible = true;
            AvatarPlaceholderImage.IsVisible = false;

        }
        private string OptimizeSvgForHomePage(string svgContent)
        {
            try
            {
                // تنظيف المحتوى
                svgContent = svgContent.Trim();

                // التحقق مما إذا كان يحتوي على النمط الثابت
                if (svgContent.Contains("width=\"264px\"") && svgContent.Contains("height=\"280px\""))
                {

                    // استبدال الحجم الثابت بحجم مركب
                    svgContent = svgContent.Replace("width=\"264px\"", "width=\"70px\"");
                    svgContent = svgContent.Replace("height=\"280px\"", "height=\"70px\"");
                }

                // إضافة viewBox إذا لم يكن موجوداً
                if (!svgContent.Contains("viewBox="))
                {
                    svgContent = svgContent.Replace(
                        "<svg",
                        $"<svg viewBox=\"0 0 264 280\" preserveAspectRatio=\"xMidYMid meet\""
                    );
                }

                // تنظيف الفراغات الزائدة
                svgContent = System.Text.RegularExpressions.Regex.Replace(svgContent, @"\s+", " ");

                return svgContent;
            }
            catch (Exception ex)
            {
                return svgContent;
            }
        }
        private string OptimizeAvatarUrlForHomePage(string avatarUrl)
        {
            try
            {
                if (avatarUrl.Contains("avataaars.io") && avatarUrl.Contains("?"))
                {
                    var parts = avatarUrl.Split('?');
                    var baseUrl = parts[0];
                    var queryParams = parts[1];

                    // التحقق من وجود avatarStyle=Circle
                    bool hasAvatarStyle = queryParams.Contains("avatarStyle=");
                    bool hasBackgroundColor = queryParams.Contains("backgroundColor=");

                    if (hasAvatarStyle && queryParams.Contains("avatarStyle=Circle") && !hasBackgroundColor)
                    {
                        // إضافة backgroundColor بعد avatarStyle
                        queryParams += "&backgroundColor=65C9FF";
                    }

                    return baseUrl + "?" + queryParams;
                }

                return avatarUrl;
            }
            catch (Exception)
            {
                return avatarUrl;
            }
        }
        private string GetDefaultAvatarUrl()
        {
            var isMale = Preferences.Get("user_gender", "ذكر") == "ذكر";

            // إضافة backgroundColor=65C9FF في نهاية الـ URL بعد avatarStyle=Circle
            string baseUrl = "https://avataaars.io/?avatarStyle=Circle";
            baseUrl += "&backgroundColor=65C9FF";

            if (isMale)
            {
                return baseUrl + "&topType=ShortHairShortFlat&accessoriesType=Blank" +
                       "&hairColor=BrownDark&facialHairType=Blank&clotheType=Hoodie" +
                       "&clotheColor=Blue03&eyeType=Default&eyebrowType=Default" +
                       "&mouthType=Smile&skinColor=Light";
            }

            return baseUrl + "&topType=LongHairStraight&accessoriesType=Blank" +
                   "&hairColor=BrownDark&facialHairType=Blank&clotheType=BlazerSweater" +
                   "&clotheColor=PastelBlue&eyeType=Default&eyebrowType=Default" +
                   "&mouthType=Smile&skinColor=Light";
        }
        private (string Primary, string Secondary) GetAvatarColors(string level)
        {
            return level switch
            {
                "🌱 صديق البيئة المبتدئ" => ("#4CAF50", "#66BB6A"),
                "🛡\uFE0F حامي البيئة" => ("#2196F3", "#42A5F5"),
                "🦸\u200D♂\uFE0F بطل البيئة" => ("#FF9800", "#FFB74D"),
                "👑 سفير البيئة" => ("#9C27B0", "#BA68C8"),
                "🌍 حارس الأرض الأخضر" => ("#FFD700", "#FFECB3"),
                _ => ("#4CAF50", "#66BB6A")
            };
        }
        private async void OnEditAvatarClicked(object sender, EventArgs e)
        {
            try
            {
                await Shell.Current.GoToAsync("avatareditor");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح محرر الأفاتار: " + ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }
        private async void OnArticlesClicked(object sender, EventArgs e)
        {
            try { await Shell.Current.GoToAsync("articles"); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }
        private async void OnCarbonCalculatorClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new CarbonCalculatorPage()); }
            catch (Exception ex) { await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnMapClicked(object sender, EventArgs e)
        {
            try { await Shell.Current.GoToAsync("locations"); }
            catch (Exception ex) { await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnStoreClicked(object sender, EventArgs e)
        {
            try
            {
                ShowSplashScreen("#FF6B6B", "gift.png");
                await Navigation.PushAsync(new PartnersRewardsPage());
            }
            catch (Exception ex) { await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnProfileClicked(object sender, EventArgs e)
        {
            await ShowProfileMenuAsync();
        }
        private async Task ShowProfileMenuAsync()
        {
            try
            {
                var options = new List<string>
        {
            Helpers.Tr.L("تعديل الأفاتار",        "دەستکاریکردنی ئاڤاتار",   "Edit Avatar"),
            Helpers.Tr.L("تعديل المعلومات",       "دەستکاریکردنی زانیاری",    "Edit Information"),
            Helpers.Tr.L("عرض الإحصائيات التفصيلية", "پیشاندانی وردەکاری ئامار", "View Detailed Stats"),
            Helpers.Tr.L("تحديث البيانات",         "نوێکردنەوەی زانیاری",      "Refresh Data"),
            Helpers.Tr.L("تسجيل الخروج",          "چوونەدەرەوە",              "Log Out")
        };

                var result = await DisplayActionSheet(
                    Helpers.Tr.L("الملف الشخصي", "پرۆفایل", "Profile"),
                    Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"),
                    null,
                    options.ToArray()
                );

                if (result == Helpers.Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel") || string.IsNullOrEmpty(result)) return;

                await HandleProfileAction(result);
            }
            catch (Exception ex)
            {
                await DisplayAlert(Helpers.Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }
    }
}
