using NortaVan.Models;
using System.Net.Http.Json;
using System.Text.Json;

namespace NortaVan.Services;

/// <summary>
/// Owns one HttpClient for the life of the instance; callers must dispose the service to release
/// it.
/// </summary>
public class TaskService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    
    public TaskService()
    {
        _httpClient = new HttpClient();
        
        // الرابط من ApiConfig حسب بيئة التطوير/الإنتاج
        _baseUrl = $"{ApiConfig.ApiUrl}/Tasks";
    }
    
    /// <summary>
    /// إضافة Authorization header
    /// </summary>
    private void AddAuthorizationHeader()
    {
        // An empty or missing token leaves requests unauthenticated rather than sending an empty
        // Bearer value.
        var token = Preferences.Get("session_token", string.Empty);
        // The header is added at most once per instance, so once present it is kept as is even if
        // the stored token later changes.
        if (!string.IsNullOrEmpty(token) && !_httpClient.DefaultRequestHeaders.Contains("Authorization"))
        {
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        }
    }
    /// <summary>
    /// جلب قائمة المهام النشطة (من السيرفر)
    /// </summary>
    public async Task<List<EcoTask>> GetActiveTasksAsync()
    {
        try
        {
            // This request goes out without calling AddAuthorizationHeader, so it carries a token
            // only if a submit on this instance already added one.
            var response = await _httpClient.GetAsync($"{_baseUrl}/active");
            // A non-success status throws here and ends in the catch, which rethrows it so the
            // caller can tell the user.
            response.EnsureSuccessStatusCode();
            
            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON from the server bind to the PascalCase
            // model properties.
            var tasks = JsonSerializer.Deserialize<List<EcoTask>>(json, new JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            });
            
            // A JSON body of "null" deserializes to null, so this keeps the never-null return
            // contract.
            return tasks ?? new List<EcoTask>();
        }
        catch (Exception ex)
        {
            // في حالة فشل الاتصال، يُعاد رمي الخطأ ليعرضه المتصل
            System.Diagnostics.Debug.WriteLine($"خطأ في جلب المهام: {ex.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// جلب مهمة حاسبة البصمة الكربونية
    /// </summary>
    public async Task<List<EcoTask>> GetCarbonCalculatorTasksAsync()
    {
        try
        {
            // GetActiveTasksAsync rethrows its failures; the catch below turns an offline call
            // into an empty list here.
            var allTasks = await GetActiveTasksAsync();
            return allTasks.Where(t => t.IsCarbonCalculator).ToList();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"خطأ في جلب مهام الحاسبة: {ex.Message}");
            return new List<EcoTask>();
        }
    }
    
    /// <summary>
    /// التحقق من إمكانية الإجابة على حاسبة البصمة الكربونية هذا الشهر
    /// </summary>
    public async Task<bool> CanDoCalculatorThisMonthAsync(int userId)
    {
        try
        {
            // في النسخة الحقيقية، سيتم التحقق من السيرفر
            // محاكاة للبساطة
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"خطأ في التحقق من إمكانية الإجابة: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// إرسال إجابات حاسبة البصمة الكربونية
    /// </summary>
    public async Task<CalculatorResult> SubmitCalculatorAnswersAsync(CompleteCalculatorRequest request)
    {
        try
        {
            // إضافة Authorization header قبل الطلب
            AddAuthorizationHeader();
            
            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync($"{_baseUrl}/complete-carbon-calculator", content);
            // The body is read before the status check so it is available whatever the outcome.
            var responseContent = await response.Content.ReadAsStringAsync();
            // A non-success status throws here and ends in the catch, which rethrows it.
            response.EnsureSuccessStatusCode();

            // A null body falls through to the default result below instead of throwing.
            if (response.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<CalculatorResult>(responseContent, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                if (result != null)
                {
                    return result;
                }
            }
            
            // في حالة رد فارغ من السيرفر، إرجاع نتيجة افتراضية
            return new CalculatorResult
            {
                Level = "مبتدئ بيئي",
                LevelIcon = "🌱",
                Message = "رائع! لقد أكملت حاسبة البصمة الكربونية",
                PointsEarned = 10,
                Tips = new List<string> { "شكراً لمشاركتك في حماية البيئة!" },
                NextCalculatorDate = DateTime.Now.AddMonths(1)
            };
        }
        catch (Exception ex)
        {
            // في حالة الخطأ، يُعاد رمي الخطأ ليعرضه المتصل
            System.Diagnostics.Debug.WriteLine($"خطأ في إرسال البيانات: {ex.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// حساب النتيجة محلياً (للاختبار)
    /// </summary>
    public CalculatorResult CalculateResultLocally(List<CalculatorAnswer> answers)
    {
        // An empty list sums to 0, which falls in the top band (<= 20).
        var totalCarbonPoints = answers.Sum(a => a.CarbonPoints);
        // Lower totals are better. For example, answers worth 8, 12 and 10 total 30 and fall in
        // the second band (21 to 35).
        var (level, icon, message, tips) = GetLevelInfo(totalCarbonPoints);
        
        return new CalculatorResult
        {
            TotalCarbonPoints = totalCarbonPoints,
            Level = level,
            LevelIcon = icon,
            Message = message,
            Tips = tips,
            PointsEarned = 15, // نقطة تحفيزية للمهمة البيئية
            NextCalculatorDate = DateTime.Now.AddMonths(1)
        };
    }
    
    /// <summary>
    /// تحديد المستوى البيئي بناءً على النقاط الكربونية (من الأقسام الفعلية)
    /// </summary>
    private (string level, string icon, string message, List<string> tips) GetLevelInfo(int carbonPoints)
    {
        // Arms are checked in order, so each band's lower bound is the previous limit plus one.
        // Reordering them would change which band a total lands in. Negative totals fall in the
        // first band.
        return carbonPoints switch
        {
            <= 20 => (
                "بطل البيئة 🌟",
                "🌟",
                "ممتاز! أنت صديق حقيقي للبيئة!",
                new List<string> 
                { 
                    "استمر في هذا النهج الرائع!",
                    "أنت مثال يُحتذى به للآخرين",
                    "حافظ على عاداتك البيئية الممتازة"
                }
            ),
            <= 35 => (
                "صديق البيئة 🌱",
                "🌱",
                "رائع! أنت تهتم بالبيئة بشكل جيد!",
                new List<string> 
                { 
                    "جرب المشي أكثر بدلاً من السيارة",
                    "تذكر إطفاء الأنوار عند الخروج",
                    "حاول تقليل وقت الاستحمام قليلاً"
                }
            ),
            <= 50 => (
                "مهتم بالبيئة 🌿",
                "🌿",
                "جيد! يمكنك عمل المزيد لحماية البيئة!",
                new List<string> 
                { 
                    "حاول استخدام الحافلة بدلاً من السيارة",
                    "اشرب ماء الصنبور بدلاً من الزجاجات",
                    "تذكر إعادة تدوير الورق والبلاستيك"
                }
            ),
            _ => (
                "مبتدئ بيئي 🌳",
                "🌳",
                "لا بأس! يمكنك تعلم المزيد عن حماية البيئة!",
                new List<string> 
                { 
                    "ابدأ بخطوات صغيرة مثل إطفاء الأنوار",
                    "حاول المشي للأماكن القريبة",
                    "تعلم عن إعادة التدوير",
                    "اشرب أقل من الزجاجات البلاستيكية"
                }
            )
        };
    }
    
    public void Dispose()
    {
        // Any request made after this throws ObjectDisposedException.
        _httpClient?.Dispose();
    }
}
