using System.Net.Http.Json;
using System.Text.Json;
using NortaVan.Helpers;
using NortaVan.Models;

namespace NortaVan.Services;

/// <summary>
/// المقالات والفيديوهات وأسئلتها، وإرسال الإجابات (ApiConfig.ApiUrl + "/Articles").
/// The pages dispose the service in OnDisappearing and use the same instance again when they come
/// back, so it holds no per-instance resource: the HttpClient is shared.
/// </summary>
public class ArticleService : IDisposable
{
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string BaseUrl => ApiConfig.ApiUrl + "/Articles";

    /// <summary>
    /// المقالات والفيديوهات النشطة. A failure throws, and the list shows its error section.
    /// </summary>
    public async Task<List<Article>> GetActiveArticles()
    {
        var response = await _httpClient.GetAsync(BaseUrl);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<Article>>(_jsonOptions) ?? new List<Article>();
    }

    /// <summary>
    /// المقال مع أسئلته؛ null حين لا يوجد. Other failures throw.
    /// </summary>
    public async Task<ArticleWithQuestions?> GetArticleWithQuestions(int id)
    {
        var response = await _httpClient.GetAsync($"{BaseUrl}/{id}");
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ArticleWithQuestions>(_jsonOptions);
    }

    /// <summary>
    /// يرسل الإجابات؛ السيرفر يصححها ويضيف النقاط مرة واحدة لكل مستخدم ومقال.
    /// </summary>
    public async Task<ArticleCompletionResult> CompleteArticle(int articleId, int userId, List<AnswerRequest> answers)
    {
        var response = await _httpClient.PostAsJsonAsync($"{BaseUrl}/{articleId}/complete", new { userId, answers });
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new Exception($"{(int)response.StatusCode}: {error}");
        }
        return (await response.Content.ReadFromJsonAsync<ArticleCompletionResult>(_jsonOptions))!;
    }

    /// <summary>
    /// تقييم الإجابات على الهاتف، بالمقارنة نفسها التي تجريها صفحة الأسئلة: صح/خطأ مع
    /// CorrectAnswer، والاختيار من متعدد مع LocalizedCorrectAnswer.
    /// </summary>
    public QuizEvaluation EvaluateQuizPerformance(List<AnswerRequest> answers, List<Question> questions)
    {
        var results = questions.Select(q =>
        {
            var answer = answers.FirstOrDefault(a => a.QuestionId == q.Id)?.SelectedAnswer ?? "";
            var correct = q.IsTrueFalse ? q.CorrectAnswer : q.LocalizedCorrectAnswer;
            return new QuestionResult
            {
                QuestionId = q.Id,
                QuestionText = q.LocalizedQuestionText,
                UserAnswer = q.IsTrueFalse ? TrueFalseText(answer) : answer,
                CorrectAnswer = q.IsTrueFalse ? TrueFalseText(q.CorrectAnswer) : q.LocalizedCorrectAnswer,
                IsCorrect = correct?.Equals(answer, StringComparison.OrdinalIgnoreCase) == true
            };
        }).ToList();

        var percentage = questions.Count > 0 ? results.Count(r => r.IsCorrect) * 100.0 / questions.Count : 0;
        var (level, message) = percentage switch
        {
            >= 90 => (Tr.L("ممتاز", "نایاب", "Excellent"), Tr.L("رائع! أنت بطل البيئة!", "نایابە! تۆ پاڵەوانی ژینگەیت!", "Amazing! You are an eco hero!")),
            >= 80 => (Tr.L("جيد جداً", "زۆر باش", "Very good"), Tr.L("أحسنت! استمر في التعلم", "دەستخۆش! بەردەوام بە لە فێربوون", "Well done! Keep learning")),
            >= 70 => (Tr.L("جيد", "باش", "Good"), Tr.L("عمل جيد! يمكنك الأفضل", "کارێکی باشە! دەتوانیت باشتر بیت", "Good job! You can do even better")),
            >= 60 => (Tr.L("مقبول", "پەسەند", "Fair"), Tr.L("اقتربت! اقرأ المقالة مرة أخرى", "نزیک بوویتەوە! وتارەکە دووبارە بخوێنەوە", "Almost! Read the article again")),
            _ => (Tr.L("يحتاج إلى تحسين", "پێویستی بە باشترکردنە", "Needs improvement"), Tr.L("لا تستسلم! اقرأ المقالة وحاول مجدداً", "واز مەهێنە! وتارەکە بخوێنەوە و دووبارە هەوڵ بدەرەوە", "Don't give up! Read the article and try again"))
        };

        return new QuizEvaluation { PerformanceLevel = level, EncouragementMessage = message, Results = results };
    }

    // إجابة صح/خطأ محفوظة بالرمز العربي، تُعرض بلغة التطبيق
    private static string TrueFalseText(string token) => token switch
    {
        "صحيح" => Tr.L("صحيح", "ڕاستە", "True"),
        "خطأ" => Tr.L("خطأ", "هەڵەیە", "False"),
        _ => token
    };

    public void Dispose()
    {
    }
}
