using NortaVan.Services;
using Microsoft.Maui.Controls;
using System;
using Microsoft.Maui.Devices;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;

namespace NortaVan.Pages
{
    public partial class GamePlayerPage : ContentPage
    {
        private readonly GamesService _gamesService;
        private readonly ApiService _apiService;
        private readonly SignalRService _signalRService;
        /// <summary>
        /// Resolved from the app's service container rather than constructed here; GetService
        /// returns null when the type is not registered, which is why OnGoHomeClicked calls it with
        /// ?.
        /// </summary>
        private readonly PointsAnimationService _pointsAnimationService;
        private GameItem _currentGame;
        /// <summary>
        /// Set to true only after a room is created, a room is joined or a match is found; quit
        /// sets it back to false.
        /// </summary>
        private bool _isMultiplayer = false;
        /// <summary>
        /// True from just before the dice modal is pushed until its result arrives, so the
        /// OnDisappearing that the modal push raises does not drop the connection.
        /// </summary>
        private bool _isRollingDice = false;
        /// <summary>
        /// Holds PointsEarned from the last successful award until the user leaves the overlay,
        /// when it is passed to the points animation.
        /// </summary>
        private int _pendingPoints = 0;

        public GamePlayerPage(GameItem game)
        {
            InitializeComponent();

            _gamesService = new GamesService();
            _apiService = new ApiService();
            // Each page gets its own SignalRService instance, so the connection and the event
            // subscriptions below belong to this page alone.
            _signalRService = new SignalRService();
            _pointsAnimationService = IPlatformApplication.Current.Services.GetService<PointsAnimationService>();

            _currentGame = game;

            // ربط الأحداث
            gameWebView.Navigating += OnWebViewNavigating;
            gameWebView.Navigated += OnWebViewNavigated;

            // تسجيل معالجات SignalR
            RegisterSignalRHandlers();

            // Runs last, after the SignalR handlers exist, so server events that arrive once the
            // game is loaded have somewhere to go.
            LoadGame();
        }

        // ═══════════════════════════════════════════════════════════
        // Game Loading
        // ═══════════════════════════════════════════════════════════
        private void LoadGame()
        {
            try
            {
                // A missing game shows the error page instead of throwing on the Title access
                // below.
                if (_currentGame == null)
                {
                    ShowError("لم يتم تحديد اللعبة");
                    return;
                }

                // عرض العنوان
                titleLabel.Text = _currentGame.Title;

                // التحقق من وجود محتوى HTML صالح
                if (!string.IsNullOrWhiteSpace(_currentGame.HtmlContent) &&
                    _currentGame.HtmlContent.Contains("<!DOCTYPE html>", StringComparison.OrdinalIgnoreCase))
                {
                    // Content is accepted only if it contains the DOCTYPE marker, compared
                    // case-insensitively; for example a bare "<div>…</div>" fragment goes to the
                    // error page instead.
                    gameWebView.Source = new HtmlWebViewSource { Html = _currentGame.HtmlContent };
                }
                else
                {
                    ShowError("محتوى اللعبة غير صالح");
                }
            }
            catch (Exception ex)
            {
                // Any exception while loading is turned into the error page, with the exception
                // message shown to the user.
                ShowError($"حدث خطأ في تحميل اللعبة: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════════════════
        // SignalR Handlers
        // ═══════════════════════════════════════════════════════════
        private void RegisterSignalRHandlers()
        {
            // Every server event is forwarded the same way: its Data is serialized to JSON and
            // inlined as a JavaScript literal into a call guarded by typeof, so games that do not
            // define the function ignore the event. The work is marshalled to the main thread
            // because the WebView is touched there.
            _signalRService.OnPlayerJoined += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onPlayerJoined === 'function') onPlayerJoined({json});");
                });
            };

            _signalRService.OnGameStarted += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onGameStarted === 'function') onGameStarted({json});");
                });
            };

            _signalRService.OnMoveReceived += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onMoveReceived === 'function') onMoveReceived({json});");
                });
            };

            _signalRService.OnPlayerQuit += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onPlayerQuit === 'function') onPlayerQuit({json});");
                });
            };

            _signalRService.OnGameRestarted += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onGameRestarted === 'function') onGameRestarted({json});");
                });
            };

            _signalRService.OnPlayerDisconnected += async (s, data) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(data.Data);
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onPlayerDisconnected === 'function') onPlayerDisconnected({json});");
                });
            };

            // Errors are shown as a native alert and are not passed to the game script.
            _signalRService.OnError += async (s, message) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlert("خطأ", message, "موافق");
                });
            };
        }

        private void ShowError(string message)
        {
            // Replaces both the title and the WebView content, so the game page is gone once this
            // runs.
            titleLabel.Text = "خطأ في التحميل";
            gameWebView.Source = new HtmlWebViewSource { Html = CreateErrorHtml(message) };
        }

        private string CreateErrorHtml(string message)
        {
            // Verbatim interpolated string: CSS braces are doubled so that {{ and }} come out as
            // literal braces, and only {message} is substituted.
            return $@"
<!DOCTYPE html>
<html dir=""rtl"" lang=""ar"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>خطأ</title>
    <style>
        body {{
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            text-align: center;
            padding: 40px 20px;
            background: linear-gradient(135deg, #f5f7fa 0%, #c3cfe2 100%);
            margin: 0;
            min-height: 100vh;
            display: flex;
            align-items: center;
            justify-content: center;
        }}
        .error-container {{
            background: white;
            border-radius: 15px;
            padding: 40px;
            box-shadow: 0 4px 15px rgba(0,0,0,0.1);
            max-width: 400px;
            width: 100%;
        }}
        .error-icon {{
            font-size: 48px;
            color: #e74c3c;
            margin-bottom: 20px;
        }}
        h2 {{
            color: #e74c3c;
            margin-bottom: 15px;
            font-size: 1.5em;
        }}
        p {{
            color: #666;
            line-height: 1.6;
        }}
    </style>
</head>
<body>
    <div class=""error-container"">
        <div class=""error-icon"">⚠️</div>
        <h2>حدث خطأ</h2>
        <p>{message}</p>
    </div>
</body>
</html>";
        }

        // ═══════════════════════════════════════════════════════════
        // WebView Event Handler
        // ═══════════════════════════════════════════════════════════
        private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Lowercased so the scheme match ignores case. The multiplayer branch passes the
            // original e.Url instead, so room ids and move data keep their case.
            var urlString = e.Url?.ToLower();
            // A null or empty URL lets normal navigation continue untouched.
            if (string.IsNullOrEmpty(urlString)) return;

            if (urlString.StartsWith("eco://vibrate"))
            {
                e.Cancel = true;
                await HandleVibration(urlString);
            }
            else if (urlString.StartsWith("eco://points"))
            {
                e.Cancel = true;
                await HandlePoints();
            }
            else if (urlString.StartsWith("eco://multiplayer/"))
            {
                e.Cancel = true;
                // Uses the original URL rather than the lowercased copy so the data segment is not
                // altered.
                await HandleMultiplayerAction(e.Url);
            }
            else if (urlString.StartsWith("eco://dice/"))
            {
                e.Cancel = true;
                await HandleDice(urlString);
            }
        }

        private void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
        {
        }

        // ═══════════════════════════════════════════════════════════
        // Dice
        // ═══════════════════════════════════════════════════════════
        private async Task HandleDice(string url)
        {
            try
            {
                var countStr = url.Replace("eco://dice/", "");
                int count = int.TryParse(countStr, out var c) ? c : 1;
                count = Math.Clamp(count, 1, 6);

                // DicePage receives the TaskCompletionSource, and this method resumes only when
                // DicePage completes its Task with the rolled values.
                TaskCompletionSource<int[]> tcs = new TaskCompletionSource<int[]>();

                var dicePage = new DicePage(count, tcs);
                // Set before the push because pushing a modal page raises OnDisappearing on this
                // page.
                _isRollingDice = true;
                await Navigation.PushModalAsync(dicePage, false);

                var result = await tcs.Task;
                _isRollingDice = false;

                // A null result sends nothing to the game. onDiceResult is called without a typeof
                // guard, so the game must define it.
                if (result != null)
                {
                    // Builds a JSON array by hand; for example the values {4, 2} become "[4,2]".
                    var json = "[" + string.Join(",", result) + "]";
                    await gameWebView.EvaluateJavaScriptAsync($"onDiceResult({json})");
                }
            }
            catch (Exception)
            {
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Point Handling
        // ═══════════════════════════════════════════════════════════
        private async Task HandleVibration(string url)
        {
            try
            {
                // The duration is read from the URL and clamped before use; see
                // ExtractVibrationDuration.
                int duration = ExtractVibrationDuration(url);
                // The IsSupported check keeps Vibrate from being called on devices without a
                // vibrator.
                if (Vibration.Default.IsSupported)
                {
                    Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(duration));
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task HandlePoints()
        {
            try
            {
                if (_currentGame == null)
                {
                    await DisplayAlert("خطأ", "لم يتم تحديد اللعبة", "موافق");
                    return;
                }

                // A stored id of 0, which is also the default when the key is absent, is treated
                // as not logged in.
                int userId = Preferences.Get("user_id", 0);
                if (userId == 0)
                {
                    await DisplayAlert("تسجيل الدخول مطلوب", 
                        "يجب تسجيل الدخول أولاً للحصول على النقاط.", "موافق");
                    return;
                }
                // ✅ استخدام نفس طريقة المقال - completeGame للعبة
                var gameResult = await CompleteGameViaApi(_currentGame.Id, userId);

                if (gameResult != null)
                {
                    // تحديث النقاط في Preferences
                    Preferences.Set("user_points", gameResult.CurrentPoints);

                    // إرسال النقاط إلى اللعبة (JavaScript)
                    await NotifyGameOfPointsUpdate(gameResult.CurrentPoints);

                    // ✅ عرض overlay بدلاً من Alert
                    _pendingPoints = gameResult.PointsEarned;
                    pointsAmountLabel.Text = $"+{gameResult.PointsEarned} نقطة";
                    pointsOverlay.IsVisible = true;
                }
                else
                {
                    await DisplayAlert("خطأ", "لم يتم حفظ نتيجة اللعبة.", "موافق");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "موافق");
            }
        }


        // ═══════════════════════════════════════════════════════════
        // Multiplayer Actions
        // ═══════════════════════════════════════════════════════════
        private async Task HandleMultiplayerAction(string url)
        {
            try
            {
                var parts = url.Substring("eco://multiplayer/".Length).Split('/');
                if (parts.Length < 1) return;

                var action = parts[0].ToLower();
                var data = parts.Length > 1 ? parts[1] : "";

                // Actions that match no case are ignored without any message.
                switch (action)
                {
                    case "create":
                        await HandleCreateRoom();
                        break;

                    case "join":
                        await HandleJoinRoom(data);
                        break;

                    case "move":
                        await HandleMultiplayerMove(data);
                        break;

                    case "quit":
                        await HandleQuitRoom();
                        break;

                    case "restart":
                        await HandleRestartGame();
                        break;
                    case "find":
                        await HandleFindMatch();
                        break;

                    case "cancelmatch":
                            await HandleCancelMatch();
                            break;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task HandleCreateRoom()
        {
            try
            {
                int userId = Preferences.Get("user_id", 0);
                // The Arabic literal is the display name used when none is stored.
                string userName = Preferences.Get("user_name", "لاعب");

                if (userId == 0)
                {
                    await DisplayAlert("خطأ", "يجب تسجيل الدخول أولاً", "موافق");
                    return;
                }

                // Each multiplayer entry point first connects to the hub at BaseUrl/gameHub and
                // stops with an alert if ConnectAsync returns false.
                if (!await _signalRService.ConnectAsync($"{ApiConfig.BaseUrl}/gameHub"))
                {
                    await DisplayAlert("خطأ", "فشل الاتصال بالخادم", "موافق");
                    return;
                }

                // A null room id ends the method silently; the flag stays unchanged.
                var roomId = await _signalRService.CreateRoomAsync(userId, userName);
                if (roomId != null)
                {
                    _isMultiplayer = true;
                    // roomId is inlined inside single quotes as a JavaScript string argument.
                    await gameWebView.EvaluateJavaScriptAsync($"if(typeof onRoomCreated === 'function') onRoomCreated('{roomId}');");
                    await DisplayAlert("تم إنشاء الغرفة", $"رقم الغرفة: {roomId}\nشارك هذا الرقم مع صديقك!", "موافق");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", ex.Message, "موافق");
            }
        }


        /// <summary>
        /// Subscribed only by HandleFindMatch, not in the constructor, so it fires only after a
        /// search has started on this page.
        /// </summary>
        private async void OnMatchFound(object s, MatchFoundEventArgs e)
        {
            // بعد العثور على خصم
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // The flag is set inside the main-thread callback, on the same thread as the
                // WebView call that follows.
                _isMultiplayer = true;
                // إرسال للـ JavaScript
                var json = System.Text.Json.JsonSerializer.Serialize(e.Data);
                await gameWebView.EvaluateJavaScriptAsync($"if(typeof onMatchFound === 'function') onMatchFound({json});");
            });
        }
        private async Task HandleFindMatch()
        {
            try
            {
                int userId = Preferences.Get("user_id", 0);
                string userName = Preferences.Get("user_name", "لاعب");

                if (userId == 0)
                {
                    await DisplayAlert("خطأ", "يجب تسجيل الدخول أولاً", "موافق");
                    return;
                }

                if (!await _signalRService.ConnectAsync($"{ApiConfig.BaseUrl}/gameHub"))
                {
                    await DisplayAlert("خطأ", "فشل الاتصال بالخادم", "موافق");
                    return;
                }

                // تسجيل معالج الـ MatchFound
                _signalRService.OnMatchFound -= OnMatchFound;
                // Unsubscribing first keeps one subscription across repeated searches; two "find"
                // requests still run OnMatchFound once per event.
                _signalRService.OnMatchFound += OnMatchFound;

                // البحث
                var gameId = _currentGame?.Id.ToString() ?? "0";
                await _signalRService.FindMatchAsync(userId, userName, gameId);

                // إخطار الـ JavaScript بأن البحث بدأ
                await gameWebView.EvaluateJavaScriptAsync($"if(typeof onMatchSearching === 'function') onMatchSearching();");
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", ex.Message, "موافق");
            }
        }
        private async Task HandleCancelMatch()
        {
            try
            {
                var gameId = _currentGame?.Id.ToString() ?? "0";
                await _signalRService.CancelMatchAsync(gameId);
                await gameWebView.EvaluateJavaScriptAsync("if(typeof onMatchCancelled === 'function') onMatchCancelled();");
            }
            catch (Exception) { }
        }
        private async Task HandleJoinRoom(string roomId)
        {
            try
            {
                // With no id in the URL the user is prompted; if they cancel or enter nothing, the
                // method returns.
                if (string.IsNullOrEmpty(roomId))
                {
                    roomId = await DisplayPromptAsync("الانضمام لغرفة", "أدخل رقم الغرفة:", "موافق", "إلغاء");
                    if (string.IsNullOrEmpty(roomId)) return;
                }

                int userId = Preferences.Get("user_id", 0);
                string userName = Preferences.Get("user_name", "لاعب");

                if (userId == 0)
                {
                    await DisplayAlert("خطأ", "يجب تسجيل الدخول أولاً", "موافق");
                    return;
                }

                if (!await _signalRService.ConnectAsync($"{ApiConfig.BaseUrl}/gameHub"))
                {
                    await DisplayAlert("خطأ", "فشل الاتصال بالخادم", "موافق");
                    return;
                }

                // Only a true result sets the multiplayer flag; a false one ends without a
                // message.
                if (await _signalRService.JoinRoomAsync(roomId, userId, userName))
                {
                    _isMultiplayer = true;
                    await DisplayAlert("نجح!", "انضممت للغرفة بنجاح", "موافق");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", ex.Message, "موافق");
            }
        }

        private async Task HandleMultiplayerMove(string data)
        {
            try
            {
                // Moves are dropped unless a room or match is active.
                if (!_isMultiplayer) return;
                await _signalRService.SendMoveAsync("move", data);
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", ex.Message, "موافق");
            }
        }

        private async Task HandleQuitRoom()
        {
            try
            {
                if (_isMultiplayer)
                {
                    // Quit is sent as a move before disconnecting, so it goes out while the
                    // connection is still open. The flag is cleared only if both calls succeed.
                    await _signalRService.SendMoveAsync("quit", "");
                    await _signalRService.DisconnectAsync();
                    _isMultiplayer = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task HandleRestartGame()
        {
            try
            {
                if (_isMultiplayer)
                {
                    // Restart is only relayed to the other player; the local game script handles
                    // its own reset.
                    await _signalRService.SendMoveAsync("restart", "");
                }
            }
            catch (Exception)
            {
            }
        }

        // ═══════════════════════════════════════════════════════════
        // API Calls
        // ═══════════════════════════════════════════════════════════
        private async Task<NortaVan.Models.ArticleCompletionResult> CompleteGameViaApi(int gameId, int userId)
        {
            try
            {
                // The request body is the JSON object {"userId":N}.
                var json = System.Text.Json.JsonSerializer.Serialize(new { userId = userId });
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // A new HttpClient is created for each call and disposed when the method returns.
                using var httpClient = new System.Net.Http.HttpClient();
                // The game id is put in the path of the Articles complete-game route, and the
                // reply is read as an ArticleCompletionResult.
                var response = await httpClient.PostAsync($"{ApiConfig.ApiUrl}/Articles/{gameId}/complete-game", content);

                // Any non-success status returns null, the same as a failure.
                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // Case-insensitive matching lets camelCase JSON property names map onto the
                    // model's PascalCase properties.
                    return System.Text.Json.JsonSerializer.Deserialize<NortaVan.Models.ArticleCompletionResult>(
                        responseJson,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // دالة لاستخراج مدة الاهتزاز من URL
        private int ExtractVibrationDuration(string url)
        {
            try
            {
                // مثال: eco://vibrate/1000
                var parts = url.Split('/');
                if (parts.Length >= 4 && int.TryParse(parts[3], out int duration))
                {
                    // For example 5000 becomes 2000, 10 becomes 50 and 700 stays 700.
                    return Math.Max(50, Math.Min(2000, duration)); // بين 50-2000ms
                }
                return 300; // الافتراضي 300ms
            }
            catch
            {
                return 300;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Points Overlay Handlers
        // ═══════════════════════════════════════════════════════════
        private async void OnGoHomeClicked(object sender, EventArgs e)
        {
            // The overlay is hidden first so it is not showing if the user comes back to this
            // page.
            pointsOverlay.IsVisible = false;
            await Shell.Current.GoToAsync("//home");
            // Waits half a second after the navigation finishes before triggering the animation
            // with the stored amount.
            await Task.Delay(500);
            _pointsAnimationService?.TriggerPointsAnimation(_pendingPoints, "Game");
        }

        private async Task NotifyGameOfPointsUpdate(int newPoints)
        {
            try
            {
                // إرسال النقاط إلى JavaScript إذا كانت دالة updatePoints موجودة
                var script = $@"
                    if(typeof updatePoints === 'function') {{
                        updatePoints({newPoints});
                    }}
                ";
                await gameWebView.EvaluateJavaScriptAsync(script);
            }
            catch (Exception)
            {
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Cleanup
        // ═══════════════════════════════════════════════════════════
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            // The dice page covers this one without leaving it; a connection still searching or
            // creating a room is closed too.
            if (!_isRollingDice)
            {
                // This also runs when the page is popped, ending any room or match; _isMultiplayer
                // is not reset here.
                await _signalRService.DisconnectAsync();
            }
        }
    }
}
