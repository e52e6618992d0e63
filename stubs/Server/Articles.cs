/*
 * Serves the seeded articles and videos and grades quiz completions against them. A completion is
 * handled wholly under store.Lock: each question is matched to its answer by id, the share right
 * is compared with PassMark, and only the first passing completion per user, content type and
 * article earns points and adds an activity, a ProgressRecord and an ArticleCompletion. That
 * ProgressRecord is what later requests find, so a repeat pass is graded but earns nothing. The
 * article list is read lazily from the seed and then kept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>
/// Articles and videos with their questions (seed key "articles"), the completion graded here with
/// the article's points earned once per user and article, and each user's progress.
/// </summary>
public static class ArticleEndpoints
{
    /// <summary>The share of right answers a completion needs, as the quiz page asks.</summary>
    public const double PassMark = 70;

    public static void MapArticles(this WebApplication app, Store store)
    {
        // the active articles and videos, without their questions
        app.MapGet("/api/Articles", () =>
            Results.Json(store.Articles.Where(a => a.IsActive).Select(a => a.ToApp()).ToList()));

        // Unlike the list, this sends the questions whole as QuestionRecord objects; an inactive
        // id is 404 because FindArticle skips inactive articles.
        app.MapGet("/api/Articles/{id:int}", (int id) =>
            store.FindArticle(id) is { } a
                ? Results.Json(new { article = a.ToApp(), questions = a.Questions })
                : Results.NotFound(new { message = "المقال غير موجود" }));

        app.MapPost("/api/Articles/{id:int}/complete", (int id, CompleteRequest body) =>
        {
            // The check for an earlier completion and the three adds must happen together, or two
            // passing requests at once could both earn the points.
            lock (store.Lock)
            {
                if (store.FindArticle(id) is not { } article) return Results.NotFound(new { message = "المقال غير موجود" });
                if (store.FindUser(body.UserId) is not { } user) return Results.NotFound(new { message = "المستخدم غير موجود" });

                // Only the first answer carrying a question's id counts; a question with no
                // answer, or a null Answers list, gives null, which IsRight counts as wrong, and
                // answers for unknown ids are ignored.
                var correct = article.Questions.Count(q => q.IsRight(
                    body.Answers?.FirstOrDefault(a => a.QuestionId == q.Id)?.SelectedAnswer));
                var total = article.Questions.Count;
                // For example, 7 right of 10 gives 70.0, which meets PassMark, while 2 of 3 gives
                // about 66.67 and fails; an article with no questions scores 0 and so can never
                // pass.
                var percentage = total > 0 ? correct * 100.0 / total : 0;

                var pointsEarned = 0;
                var passed = percentage >= PassMark;
                // Looked up by the article's own ContentType, so the same id under another type
                // counts as a separate content.
                var done = store.FindProgress(user.Id, article.ContentType, id) is { Status: "Completed" };
                if (passed && !done)
                {
                    pointsEarned = article.Points;
                    // One timestamp is shared by the activity, the progress and the completion so
                    // they agree.
                    var now = DateTime.Now;
                    // Score is the rounded percentage, so 7 of 8 (87.5) is stored as 88;
                    // currentPoints in the reply is read after this call.
                    store.Earn(user, new ActivityRecord
                    {
                        ActivityType = article.ContentType, ContentId = id, ActivityTitle = article.Title,
                        Description = article.ContentType == "video" ? "شاهد فيديو وأجاب عن أسئلته" : "قرأ مقالاً وأجاب عن أسئلته",
                        Points = pointsEarned, Score = (int)Math.Round(percentage), CompletedAt = now
                    });
                    store.Progress.Add(new ProgressRecord
                    {
                        UserId = user.Id, ContentType = article.ContentType, ContentId = id, Status = "Completed",
                        Score = (int)Math.Round(percentage), CreatedAt = now, CompletedAt = now
                    });
                    // Here the percentage is kept unrounded, as a decimal, unlike the int Score.
                    store.ArticleCompletions.Add(new ArticleCompletion(user.Id, id, article.Title, now, pointsEarned, (decimal)percentage));
                }

                // A failing attempt always reports the fail message, even when the content was
                // completed before.
                return Results.Json(new
                {
                    pointsEarned, currentPoints = user.CurrentPoints, scorePercentage = percentage,
                    correctAnswers = correct, totalQuestions = total,
                    message = !passed ? "لم تحقق الحد الأدنى للنجاح" : done ? "أكملت هذا المحتوى من قبل" : "أحسنت!"
                });
            }
        });

        // what the user completed here, newest first (ArticleCompletionDto)
        app.MapGet("/api/Articles/user-completions/{userId:int}", (int userId, int? limit) =>
        {
            // Defaults to 50 entries; a limit of zero or less gives an empty list.
            lock (store.Lock)
                return Results.Json(store.ArticleCompletions.Where(c => c.UserId == userId)
                    .OrderByDescending(c => c.CompletedAt).Take(limit ?? 50).ToList());
        });

        // one progress per user and content; 404 until there is one
        app.MapGet("/api/Users/{id:int}/progress/{type}/{contentId:int}", (int id, string type, int contentId) =>
        {
            // The type must equal the stored ContentType exactly, case included, as FindProgress
            // compares with ==.
            lock (store.Lock)
                return store.FindProgress(id, type, contentId) is { } p ? Results.Json(p) : Results.NotFound();
        });

        app.MapGet("/api/Users/{id:int}/recent-progress", (int id, int? limit) =>
        {
            // Entries with no CompletedAt are ordered by CreatedAt instead; defaults to 10
            // entries.
            lock (store.Lock)
                return Results.Json(store.Progress.Where(p => p.UserId == id)
                    .OrderByDescending(p => p.CompletedAt ?? p.CreatedAt).Take(limit ?? 10).ToList());
        });
    }

    public record CompleteRequest(int UserId, List<AnswerItem>? Answers);
    public record AnswerItem(int QuestionId, string? SelectedAnswer);
}

public partial class Store
{
    private List<ArticleRecord>? _articles;

    /// <summary>
    /// A seed without "articles" gives an empty list; either way the result is cached, so every
    /// later read shares this one list.
    /// </summary>
    public List<ArticleRecord> Articles =>
        _articles ??= Seed["articles"]?.Deserialize<List<ArticleRecord>>(Json.Options) ?? [];

    public List<ProgressRecord> Progress { get; } = [];
    public List<ArticleCompletion> ArticleCompletions { get; } = [];

    /// <summary>
    /// Inactive articles are treated as absent by every caller that uses this.
    /// </summary>
    public ArticleRecord? FindArticle(int id) => Articles.FirstOrDefault(a => a.Id == id && a.IsActive);

    public ProgressRecord? FindProgress(int userId, string type, int contentId) =>
        Progress.FirstOrDefault(p => p.UserId == userId && p.ContentType == type && p.ContentId == contentId);
}

public class ArticleRecord
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string? TitleKu { get; set; }
    public string? TitleEn { get; set; }
    public string? Content { get; set; }
    public string? ContentKu { get; set; }
    public string? ContentEn { get; set; }
    /// <summary>
    /// Only "video" changes behaviour here: it picks the activity description when a completion
    /// earns points.
    /// </summary>
    public string ContentType { get; set; } = "text";
    // a video's details (VideoData), sent to the app as a JSON string
    public JsonObject? ContentData { get; set; }
    public int Points { get; set; }
    public bool IsActive { get; set; } = true;
    public List<QuestionRecord> Questions { get; set; } = [];

    /// <summary>
    /// Leaves out Questions and IsActive, and turns ContentData into a JSON string rather than a
    /// nested object.
    /// </summary>
    public object ToApp() => new
    {
        id = Id, title = Title, titleKu = TitleKu, titleEn = TitleEn, content = Content, contentKu = ContentKu,
        contentEn = ContentEn, contentType = ContentType, contentData = ContentData?.ToJsonString(), points = Points
    };
}

public class QuestionRecord
{
    public int Id { get; set; }
    public string QuestionText { get; set; } = "";
    public string? QuestionTextKu { get; set; }
    public string? QuestionTextEn { get; set; }
    public string QuestionType { get; set; } = "TrueFalse";
    public List<string>? Options { get; set; }
    public List<string>? OptionsKu { get; set; }
    public List<string>? OptionsEn { get; set; }
    // true/false: always "صحيح" or "خطأ", whatever the app's language
    public string CorrectAnswer { get; set; } = "";
    public string? CorrectAnswerKu { get; set; }
    public string? CorrectAnswerEn { get; set; }
    public string? Explanation { get; set; }

    /// <summary>
    /// The app sends a multiple-choice answer as the option's text in its own language, so the
    /// right answer in any of the three matches.
    /// </summary>
    public bool IsRight(string? answer) =>
        !string.IsNullOrWhiteSpace(answer) &&
        new[] { CorrectAnswer, CorrectAnswerKu, CorrectAnswerEn }
            .Any(c => c != null && c.Trim().Equals(answer.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Status "Completed" is the value the completion endpoint looks for to refuse a second award.
/// </summary>
public class ProgressRecord
{
    public int UserId { get; set; }
    public string ContentType { get; set; } = "";
    public int ContentId { get; set; }
    public string Status { get; set; } = "";
    public int? Score { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public record ArticleCompletion(int UserId, int ArticleId, string ArticleTitle, DateTime CompletedAt, int PointsEarned, decimal ScorePercentage);
