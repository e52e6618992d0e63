using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using NortaVan.Services;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;

namespace NortaVan.Pages
{
    public partial class LuckWheelPage : ContentPage
    {
        private int _userId;
        private string _userName;
        private int _userPoints;
        /// <summary>
        /// Stays DateTime.MinValue when nothing stored parses, and the fallback check treats that
        /// value as "never spun".
        /// </summary>
        private DateTime _lastSpinTime;
        private readonly PointsAnimationService _pointsAnimationService;
        /// <summary>
        /// Set only after the server accepts a positive spin; zero makes the claim button skip the
        /// animation.
        /// </summary>
        private int _earnedPoints = 0;

        public LuckWheelPage()
        {
            InitializeComponent();
            // Null if no platform app or registered service exists, which is why the animation
            // call later uses a null-conditional.
            _pointsAnimationService = IPlatformApplication.Current?.Services.GetService<PointsAnimationService>();
            LoadUserData();
        }

        private void LoadUserData()
        {
            // A user id of 0 makes HandleSpinResult skip the server call, but the spin time is
            // still recorded under a key ending in 0.
            _userId = Preferences.Get("user_id", 0);
            _userName = Preferences.Get("user_name", "صديق البيئة");
            _userPoints = Preferences.Get("user_points", 0);

            // تحميل آخر وقت تم فيه دوران العجلة
            var lastSpinString = Preferences.Get($"last_luck_spin_{_userId}", "");
            if (!string.IsNullOrEmpty(lastSpinString))
            {
                // On failure TryParse sets the field to DateTime.MinValue.
                DateTime.TryParse(lastSpinString, out _lastSpinTime);
            }
        }

        private async void LoadLuckWheel()
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("luck_wheel.html");
                using var reader = new StreamReader(stream);
                var html = await reader.ReadToEndAsync();

                // The HTML is supplied as inline source, so any failure to read the package file
                // only produces an alert.
                LuckWheelWebView.Source = new HtmlWebViewSource
                {
                    Html = html
                };
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "حسناً");
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadLuckWheel();
            // Each appearance adds one handler, and OnDisappearing removes it, so repeated visits
            // do not stack handlers.
            LuckWheelWebView.Navigating += OnWebViewNavigating;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            LuckWheelWebView.Navigating -= OnWebViewNavigating;
        }

        private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url.StartsWith("eco://"))
            {
                // Cancelling keeps the WebView on the wheel; the URL is used only as a message
                // from the page.
                e.Cancel = true;
                await HandleEcoCommand(e.Url);
            }
        }

        private async Task HandleEcoCommand(string url)
        {
            try
            {
                if (url == "eco://check_can_spin")
                {
                    // فحص إذا كان بإمكان المستخدم تدوير العجلة
                    try
                    {
                        using var http = new HttpClient(new HttpClientHandler());
                        
                        // The response is expected to carry canSpin and, when that is false,
                        // remainingHours and remainingMinutes; a failed status or any exception
                        // falls through to the local check below.
                        var response = await http.GetAsync($"{ApiConfig.ApiUrl}/Users/{_userId}/luck-wheel-status");
                        if (response.IsSuccessStatusCode)
                        {
                            var result = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());
                            var canSpin = result.GetProperty("canSpin").GetBoolean();
                            if (canSpin)
                            {
                                await LuckWheelWebView.EvaluateJavaScriptAsync("handleCanSpin('true')");
                            }
                            else
                            {
                                var remainingHours = result.GetProperty("remainingHours").GetInt32();
                                var remainingMinutes = result.GetProperty("remainingMinutes").GetInt32();
                                await LuckWheelWebView.EvaluateJavaScriptAsync($"handleCanSpin('false', '{remainingHours} ساعة و {remainingMinutes} دقيقة')");
                            }
                            // Returning here skips the local fallback once the server has
                            // answered.
                            return;
                        }
                    }
                    catch { }

                    // Fallback: local check
                    var hoursSinceLastSpin = (DateTime.Now - _lastSpinTime).TotalHours;
                    if (_lastSpinTime == DateTime.MinValue || hoursSinceLastSpin >= 24)
                    {
                        await LuckWheelWebView.EvaluateJavaScriptAsync("handleCanSpin('true')");
                    }
                    else
                    {
                        // Example: a last spin 20.5 hours ago leaves 3.5 hours, so (int)TotalHours
                        // gives 3 and Minutes gives 30 in the text sent to the page.
                        var timeRemaining = TimeSpan.FromHours(24) - (DateTime.Now - _lastSpinTime);
                        await LuckWheelWebView.EvaluateJavaScriptAsync($"handleCanSpin('false', '{(int)timeRemaining.TotalHours} ساعة و {timeRemaining.Minutes} دقيقة')");
                    }
                }
                else if (url.StartsWith("eco://spin_result/"))
                {
                    var parts = url.Replace("eco://spin_result/", "").Split('/');
                    if (parts.Length >= 2)
                    {
                        bool isPositive = parts[0] == "positive";
                        if (int.TryParse(parts[1], out int points))
                        {
                            await HandleSpinResult(isPositive, points);
                        }
                    }
                }
                else if (url == "eco://vibration/50")
                {
                    // Only the exact 50 ms command is recognised, and vibration errors are
                    // ignored.
                    try { Microsoft.Maui.Devices.Vibration.Vibrate(TimeSpan.FromMilliseconds(50)); } catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        private async void OnClaimPointsClicked(object sender, EventArgs e)
        {
            // الذهاب للصفحة الرئيسة
            await Shell.Current.GoToAsync("//home");
            
            // تشغيل انيميشن النقاط
            if (_earnedPoints > 0)
            {
                // Waits half a second after the navigation finishes, then triggers the animation
                // with the "LuckWheel" source tag.
                await Task.Delay(500);
                _pointsAnimationService?.TriggerPointsAnimation(_earnedPoints, "LuckWheel");
            }
        }

        private async Task HandleSpinResult(bool isPositive, int points)
        {
            try
            {
                // The button is disabled before the server call, so the page cannot send a second
                // result while this one is pending.
                await LuckWheelWebView.EvaluateJavaScriptAsync("disableSpinButton()");

                if (_userId > 0)
                {
                    using var httpClient = new HttpClient(new HttpClientHandler());
                    
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("NortaVan/1.0");

                    // A negative result sends zero points, so the server still records the spin.
                    var json = JsonSerializer.Serialize(new { Points = isPositive ? points : 0 });
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync($"{ApiConfig.ApiUrl}/Users/{_userId}/luck-wheel-spin", content);

                    // Local points change only when the server accepts the spin, the result is
                    // positive and the points are above zero.
                    if (response.IsSuccessStatusCode && isPositive)
                    {
                        if (points > 0)
                        {
                            _userPoints += points;
                            _earnedPoints = points;
                            Preferences.Set("user_points", _userPoints);
                            // إرسال رسالة لتحديث نقاط الصفحة الرئيسية
                            MessagingCenter.Send(PointsNotificationService.Instance, "PointsUpdated", _userPoints);
                            
                            // إظهار زر المطالبة بالنقاط
                            await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                ClaimPointsButton.IsVisible = true;
                            });
                        }
                    }
                }
                
                // تسجيل وقت الدوران
                _lastSpinTime = DateTime.Now;
                // Saved even when the user id is 0 or the server call failed, so the local
                // fallback blocks spinning for 24 hours; LoadUserData reads this string back with
                // TryParse.
                Preferences.Set($"last_luck_spin_{_userId}", _lastSpinTime.ToString());
            }
            catch (Exception ex)
            {
                // If an exception is thrown before the spin time is set, the spin is not recorded
                // locally.
                await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "حسناً");
            }
        }
    }
}
