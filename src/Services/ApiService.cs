/*
 * Wraps the app's REST calls: NFC login and account activation, NFC card checks, user lookup,
 * active locations, points updates, and activity and progress feeds. Every instance reads the base
 * URL from ApiConfig when it is constructed, but all instances share one static HttpClient, so its
 * timeout, user agent and Authorization header apply to requests from any instance. Request bodies
 * are serialized with default System.Text.Json settings, and responses are read with the
 * case-insensitive options from GetJsonOptions. Some methods report failure by throwing an
 * Exception with a user-facing message: LoginWithNfc, ActivateAccount, GetUser and GetLocations
 * throw, and GetLocation throws on transport and JSON errors. NFC validation, points, activity and
 * progress calls instead log through LoggingService and return false, null or an empty list.
 * GetRecentActivitiesAsync merges two private feeds and uses four switch helpers to give each
 * entry its icon, title and colors.
 */
using System.Text.Json;
using NortaVan.Models;

namespace NortaVan.Services
{
    public class ApiService : IDisposable
    {
        /// <summary>
        /// One client for the whole process, created by the static constructor and never replaced,
        /// so connections are reused across all ApiService instances.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private bool _disposed = false;

        /// <summary>
        /// Runs once, before the type is first used, so the timeout and user agent are in place
        /// before any request is sent; HttpClient rejects changes to properties such as Timeout
        /// after it has started sending requests.
        /// </summary>
        static ApiService()
        {
            _httpClient = new HttpClient();
            // A request that takes longer than 30 seconds is cancelled and surfaces as
            // TaskCanceledException, which several methods below turn into a timeout message.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (PrileLin)");
        }

        public ApiService()
        {
            // The URL is copied into the field once, so an instance keeps the value it was built
            // with even if ApiConfig.ApiUrl later changes.
            _baseUrl = ApiConfig.ApiUrl;
        }

        #region Authorization Headers

        /// <summary>
        /// Reads the token from MAUI Preferences with an empty default; when no token is stored,
        /// the Authorization header already on the shared client is left as it is.
        /// </summary>
        private void AddAuthorizationHeader()
        {
            var token = Microsoft.Maui.Storage.Preferences.Get("session_token", string.Empty);
            if (!string.IsNullOrEmpty(token))
            {
                // The header lives on the static client, so it is shared by every ApiService
                // instance. It is replaced on each call, so after logging out and in as another
                // child the update carries the current child's token.
                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        #endregion

        #region Authentication Methods
        /// <summary>
        /// Posts the card id as JSON to /Users/login-nfc and returns the deserialized AuthResponse
        /// on any 2xx status. Any other status throws with the server's Message, or with the
        /// fallback text.
        /// </summary>
        public async Task<AuthResponse> LoginWithNfc(string nfcId)
        {
            try
            {
                var loginRequest = new NfcLoginRequest
                {
                    NfcId = nfcId
                };

                // Default serializer options keep C# property casing, so the body carries a
                // property named NfcId.
                var jsonRequest = JsonSerializer.Serialize(loginRequest);
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/Users/login-nfc", content);
                // The body is read before the status check because the success branch and the
                // error branch both parse it.
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<AuthResponse>(jsonResponse, GetJsonOptions());
                }
                else
                {
                    // An error body that is not JSON gives the fallback message.
                    ErrorResponse? errorResponse = null;
                    try { errorResponse = JsonSerializer.Deserialize<ErrorResponse>(jsonResponse, GetJsonOptions()); } catch (JsonException) { }
                    // This Exception is not an HttpRequestException or a TaskCanceledException, so
                    // it passes the catch clauses below and reaches the caller unchanged.
                    throw new Exception(errorResponse?.Message ?? "فشل في تسجيل الدخول");
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Only connection failures are logged here; timeouts and server errors reach the
                // caller without a log entry.
                LoggingService.LogError("خطأ في الاتصال بالخادم في LoginWithNfc", httpEx);
                throw new Exception("تعذر الاتصال بالخادم. تحقق من اتصال الإنترنت.");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("انتهت مهلة الاتصال. حاول مرة أخرى.");
            }
        }

        /// <summary>
        /// Same request shape and error mapping as LoginWithNfc, posting the whole request object
        /// to /Users/activate-account, but connection failures are not logged.
        /// </summary>
        public async Task<AuthResponse> ActivateAccount(ActivateAccountRequest request)
        {
            try
            {
                var jsonRequest = JsonSerializer.Serialize(request);
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/Users/activate-account", content);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<AuthResponse>(jsonResponse, GetJsonOptions());
                }
                else
                {
                    ErrorResponse? errorResponse = null;
                    try { errorResponse = JsonSerializer.Deserialize<ErrorResponse>(jsonResponse, GetJsonOptions()); } catch (JsonException) { }
                    throw new Exception(errorResponse?.Message ?? "فشل في تفعيل الحساب");
                }
            }
            catch (HttpRequestException)
            {
                throw new Exception("تعذر الاتصال بالخادم. تحقق من اتصال الإنترنت.");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("انتهت مهلة الاتصال. حاول مرة أخرى.");
            }
        }

        /// <summary>
        /// Returns true only when the GET succeeds and the body deserializes to an Nfc whose
        /// IsRegistered is true. A non-success status, a JSON null body or any exception all give
        /// false.
        /// </summary>
        public async Task<bool> ValidateNfc(string nfcId)
        {
            try
            {
                LoggingService.LogInfo($"جاري فحص NFC: {nfcId}");
                var response = await _httpClient.GetAsync($"{_baseUrl}/Nfcs/{nfcId}");

                // The status is logged before it is checked, so the log shows the outcome even
                // when the method returns false.
                LoggingService.LogInfo($"نتيجة فحص NFC {nfcId}: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    LoggingService.LogInfo($"محتوى الاستجابة: {jsonContent}");

                    var nfc = JsonSerializer.Deserialize<Nfc>(jsonContent, GetJsonOptions());
                    // A body of literal JSON null deserializes to null, and the null-coalescing
                    // operator then turns it into false.
                    return nfc?.IsRegistered ?? false;
                }
                else
                {
                    // This warning is written for every non-success status, not only for 404.
                    LoggingService.LogWarning($"NFC {nfcId} غير موجود في قاعدة البيانات");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في فحص NFC {nfcId}", ex);
                return false;
            }
        }
        #endregion

        #region User Methods
        /// <summary>
        /// Throws for a non-success status and maps connection failures to a plain message. A
        /// timeout's TaskCanceledException and a JsonException are not caught here and reach the
        /// caller as they are.
        /// </summary>
        public async Task<User> GetUser(int userId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/Users/{userId}");
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<User>(jsonResponse, GetJsonOptions());
                }
                else
                {
                    throw new Exception("فشل في جلب بيانات المستخدم");
                }
            }
            catch (HttpRequestException)
            {
                throw new Exception("تعذر الاتصال بالخادم");
            }
        }
        #endregion

        #region Location Methods
        /// <summary>
        /// Fetches every location and returns only the active ones. The generic catch at the end
        /// also catches the Exception thrown for a non-success status, so that message is logged
        /// twice and wrapped in the unexpected-error text.
        /// </summary>
        public async Task<List<Location>> GetLocations()
        {
            try
            {
                LoggingService.LogInfo("جاري جلب المواقع الجغرافية");
                var response = await _httpClient.GetAsync($"{_baseUrl}/Locations");
                var jsonResponse = await response.Content.ReadAsStringAsync();

                LoggingService.LogInfo($"استجابة المواقع: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx response with a blank body gives an empty list instead of a JSON parse
                    // error.
                    if (string.IsNullOrWhiteSpace(jsonResponse))
                    {
                        LoggingService.LogWarning("استجابة فارغة من خادم المواقع");
                        return new List<Location>();
                    }

                    var locations = JsonSerializer.Deserialize<List<Location>>(jsonResponse, GetJsonOptions());
                    // The comparison keeps entries whose IsActive is exactly true; for example,
                    // three locations flagged true, false and true give a list of two.
                    var activeLocations = locations?.Where(l => l.IsActive == true).ToList() ?? new List<Location>();

                    LoggingService.LogInfo($"تم جلب {activeLocations.Count} موقع نشط");
                    return activeLocations;
                }
                else
                {
                    // No exception exists at this point, so null is passed along with the status
                    // and body text.
                    LoggingService.LogError($"فشل في جلب المواقع: {response.StatusCode} - {jsonResponse}", null);
                    throw new Exception("فشل في جلب المواقع الجغرافية");
                }
            }
            catch (HttpRequestException httpEx)
            {
                LoggingService.LogError("خطأ شبكة في جلب المواقع", httpEx);
                throw new Exception("تعذر الاتصال بالخادم لجلب المواقع");
            }
            catch (TaskCanceledException timeoutEx)
            {
                LoggingService.LogError("انتهت مهلة الاتصال لجلب المواقع", timeoutEx);
                throw new Exception("انتهت مهلة الاتصال أثناء جلب المواقع");
            }
            catch (JsonException jsonEx)
            {
                LoggingService.LogError("خطأ في تحليل JSON للمواقع", jsonEx);
                throw new Exception("خطأ في معالجة بيانات المواقع");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ عام في جلب المواقع", ex);
                // ex.Message is kept inside the new message; for a 500 response the caller
                // receives the unexpected-error prefix followed by the not-found message thrown
                // above.
                throw new Exception($"حدث خطأ غير متوقع: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null for a non-success status or a blank body, and throws for network, timeout
        /// and JSON failures, so callers must handle both a null result and an exception.
        /// </summary>
        public async Task<Location> GetLocation(int locationId)
        {
            try
            {
                LoggingService.LogInfo($"جاري جلب الموقع: {locationId}");
                var response = await _httpClient.GetAsync($"{_baseUrl}/Locations/{locationId}");
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    if (string.IsNullOrWhiteSpace(jsonResponse))
                    {
                        return null;
                    }

                    var location = JsonSerializer.Deserialize<Location>(jsonResponse, GetJsonOptions());
                    LoggingService.LogInfo($"تم جلب الموقع: {location?.Name}");
                    return location;
                }
                else
                {
                    LoggingService.LogWarning($"الموقع {locationId} غير موجود - Status: {response.StatusCode}");
                    return null;
                }
            }
            catch (HttpRequestException httpEx)
            {
                LoggingService.LogError($"خطأ شبكة في جلب الموقع {locationId}", httpEx);
                throw new Exception("تعذر الاتصال بالخادم");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("انتهت مهلة الاتصال");
            }
            catch (JsonException jsonEx)
            {
                LoggingService.LogError($"خطأ في تحليل JSON للموقع {locationId}", jsonEx);
                throw new Exception("خطأ في معالجة بيانات الموقع");
            }
        }
        #endregion


        /// <summary>
        /// Calls the same endpoint as GetUser, but every failure, including exceptions, gives null
        /// instead of a thrown error.
        /// </summary>
        public async Task<User> GetUserByIdAsync(int userId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/Users/{userId}");
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<User>(jsonResponse, GetJsonOptions());
                }
                return null;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في جلب المستخدم {userId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Sends newPoints as the user's new total in a PUT to /Users/{userId}/points and returns
        /// true for a 2xx response. For any other status the response body is logged and false is
        /// returned; exceptions also give false.
        /// </summary>
        public async Task<bool> UpdateUserPointsAsync(int userId, int newPoints)
        {
            try
            {
                // Must run before PutAsync so the request is built with the bearer token; the
                // header stays on the shared client afterwards, so later requests from any
                // instance carry it as well.
                AddAuthorizationHeader();

                // The anonymous object is serialized with default options, giving a body of the
                // form {"Points":n}.
                var jsonRequest = JsonSerializer.Serialize(new { Points = newPoints });
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

                LoggingService.LogInfo($"محاولة تحديث نقاط المستخدم {userId} إلى {newPoints}");

                var response = await _httpClient.PutAsync($"{_baseUrl}/Users/{userId}/points", content);

                if (response.IsSuccessStatusCode)
                {
                    LoggingService.LogInfo($"تم تحديث نقاط المستخدم {userId} إلى {newPoints}");
                    return true;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    LoggingService.LogWarning($"فشل تحديث نقاط المستخدم {userId}: {response.StatusCode} - {errorContent}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في تحديث نقاط المستخدم {userId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Asks each feed for up to limit items, merges them, sorts newest first and keeps limit
        /// entries. For example, with limit 5, four article entries and five progress entries make
        /// nine, of which the five newest are returned.
        /// </summary>
        public async Task<List<RecentActivity>> GetRecentActivitiesAsync(int userId, int limit = 5)
        {
            try
            {
                // جلب آخر الإنجازات (المقالات المقروءة والمحتوى المكتمل)
                var articleActivities = await GetRecentArticleCompletionsAsync(userId, limit);
                // The second request starts only after the first completes. Each helper catches
                // its own errors, so a failing feed adds an empty list and the other feed's
                // entries are still shown.
                var progressActivities = await GetRecentProgressActivitiesAsync(userId, limit);

                // دمج الإنجازات وترتيبها حسب التاريخ
                return articleActivities
                    .Concat(progressActivities)
                    .OrderByDescending(a => a.Date)
                    .Take(limit)
                    .ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في جلب النشاطات الأخيرة للمستخدم {userId}", ex);
                return new List<RecentActivity>();
            }
        }

        /// <summary>
        /// Turns each article completion into a RecentActivity with a fixed book icon and blue
        /// colors, carrying PointsEarned over as Points. A non-success status gives an empty list
        /// without logging; only exceptions are logged.
        /// </summary>
        private async Task<List<RecentActivity>> GetRecentArticleCompletionsAsync(int userId, int limit)
        {
            try
            {
                // جلب المقالات المكتملة حديثاً
                var response = await _httpClient.GetAsync($"{_baseUrl}/Articles/user-completions/{userId}?limit={limit}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var completions = JsonSerializer.Deserialize<List<ArticleCompletionDto>>(jsonResponse, GetJsonOptions());

                    return completions?.Select(c => new RecentActivity
                    {
                        Icon = "📖",
                        Title = $"أكملت قراءة مقال '{c.ArticleTitle}'",
                        Date = c.CompletedAt,
                        Points = c.PointsEarned,
                        BackgroundColor = "#E3F2FD",
                        TextColor = "#1976D2"
                    })?.ToList() ?? new List<RecentActivity>();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في جلب إنجازات المقالات للمستخدم {userId}", ex);
            }

            return new List<RecentActivity>();
        }

        /// <summary>
        /// Turns progress records into RecentActivity entries, styled through the four content-type
        /// helpers. Falls back to an empty list on a non-success status, a null body or an
        /// exception.
        /// </summary>
        private async Task<List<RecentActivity>> GetRecentProgressActivitiesAsync(int userId, int limit)
        {
            try
            {
                // جلب تقدم المستخدم في المحتوى
                var response = await _httpClient.GetAsync($"{_baseUrl}/Users/{userId}/recent-progress?limit={limit}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var progressList = JsonSerializer.Deserialize<List<UserProgressDto>>(jsonResponse, GetJsonOptions());

                    // The date falls back from CompletedAt to CreatedAt to the current local time,
                    // so a record with neither date sorts as the newest entry in the merged list.
                    // A null Score counts as 0 points.
                    return progressList?.Select(p => new RecentActivity
                    {
                        Icon = GetActivityIcon(p.ContentType),
                        Title = GetActivityTitle(p.ContentType, p.Status),
                        Date = p.CompletedAt ?? p.CreatedAt ?? DateTime.Now,
                        Points = p.Score ?? 0,
                        BackgroundColor = GetActivityBackgroundColor(p.ContentType),
                        TextColor = GetActivityTextColor(p.ContentType)
                    })?.ToList() ?? new List<RecentActivity>();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في جلب تقدم المستخدم {userId}", ex);
            }

            return new List<RecentActivity>();
        }

        /// <summary>
        /// Matches exact, case-sensitive strings; a null or unknown contentType falls through to
        /// the discard arm and gets the default icon.
        /// </summary>
        private string GetActivityIcon(string contentType)
        {
            return contentType switch
            {
                "carbon_calculator" => "🧮",
                "location_visit" => "📍",
                "task" => "✅",
                "quiz" => "🧠",
                _ => "🌱"
            };
        }

        /// <summary>
        /// Uses the same four content-type keys as GetActivityIcon, and any other value gets the
        /// generic title.
        /// </summary>
        private string GetActivityTitle(string contentType, string status)
        {
            return contentType switch
            {
                "carbon_calculator" => "أكملت حاسبة البصمة الكربونية",
                "location_visit" => "زرت موقعاً بيئياً",
                "task" => "أكملت مهمة بيئية",
                "quiz" => "أكملت اختبار",
                _ => "نشاط بيئي"
            };
        }

        /// <summary>
        /// Background hex color per content type. The four helpers share their keys, so a new
        /// content type needs an arm in each of them; otherwise it gets the default in every helper
        /// that lacks it.
        /// </summary>
        private string GetActivityBackgroundColor(string contentType)
        {
            return contentType switch
            {
                "carbon_calculator" => "#E8F5E8",
                "location_visit" => "#FFF3E0",
                "task" => "#F3E5F5",
                "quiz" => "#E1F5FE",
                _ => "#F5F5F5"
            };
        }

        /// <summary>
        /// Text hex color for the same keys, paired with the background colors above for each
        /// entry.
        /// </summary>
        private string GetActivityTextColor(string contentType)
        {
            return contentType switch
            {
                "carbon_calculator" => "#2E7D32",
                "location_visit" => "#F57C00",
                "task" => "#7B1FA2",
                "quiz" => "#0277BD",
                _ => "#424242"
            };
        }
        #region User Activities & Progress Methods

        /// <summary>
        /// The server wraps the list in UserActivitiesResponse.Activities. A missing wrapper or
        /// list, a non-success status, or an exception all give an empty list.
        /// </summary>
        public async Task<List<UserActivityDto>> GetUserActivities(int userId, int limit = 50)
        {
            try
            {
                LoggingService.LogInfo($"جلب نشاطات المستخدم {userId} - الحد: {limit}");

                var response = await _httpClient.GetAsync($"{_baseUrl}/Users/{userId}/activities?limit={limit}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<UserActivitiesResponse>(jsonResponse, GetJsonOptions());

                    LoggingService.LogInfo($"تم جلب {result?.Activities?.Count ?? 0} نشاط");
                    return result?.Activities ?? new List<UserActivityDto>();
                }
                else
                {
                    LoggingService.LogWarning($"خطأ في جلب النشاطات: {response.StatusCode}");
                    return new List<UserActivityDto>();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في جلب نشاطات المستخدم {userId}", ex);
                return new List<UserActivityDto>();
            }
        }

        /// <summary>
        /// Asks for the user's progress on one content item; contentType and contentId form two
        /// path segments. A 404 means the item is not done yet and gives null, but other errors and
        /// exceptions also give null, so null alone does not tell these cases apart.
        /// </summary>
        public async Task<UserProgressDto> CheckUserProgress(int userId, string contentType, int contentId)
        {
            try
            {
                LoggingService.LogInfo($"فحص تقدم المستخدم {userId} للمحتوى {contentType}:{contentId}");

                var response = await _httpClient.GetAsync($"{_baseUrl}/Users/{userId}/progress/{contentType}/{contentId}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var progress = JsonSerializer.Deserialize<UserProgressDto>(jsonResponse, GetJsonOptions());

                    LoggingService.LogInfo($"تقدم المستخدم: {progress?.Status} - نقاط: {progress?.Score}");
                    return progress;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    LoggingService.LogInfo($"المستخدم {userId} لم ينجز المحتوى {contentType}:{contentId} بعد");
                    return null; // لم ينجز المحتوى بعد
                }
                else
                {
                    LoggingService.LogWarning($"خطأ في فحص تقدم المستخدم: {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في فحص تقدم المستخدم {userId}", ex);
                return null;
            }
        }
        #endregion
        #region Helper Methods
        /// <summary>
        /// A new options object is built on every call. Case-insensitive matching lets camelCase
        /// JSON fill PascalCase properties; WriteIndented affects only serialization, and these
        /// options are passed only to Deserialize here.
        /// </summary>
        private JsonSerializerOptions GetJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true
            };
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Only marks the instance as disposed; the static HttpClient is left open, so other
        /// instances keep working.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls are harmless because the flag is set only once and nothing else is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        #endregion
    }
}
