/*
 * Models for articles, videos and their quiz questions as the server sends them, plus quiz state
 * and results kept on the phone. Each text exists in Arabic with optional Kurdish and English
 * variants, and the Localized properties pick the current language through Tr.L, falling back to
 * Arabic when a translation is null.
 */
using NortaVan.Helpers;
using NortaVan.Services;

namespace NortaVan.Models
{
    // مقال أو فيديو (Articles و Articles/{id})
    public class Article
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string? TitleKu { get; set; }
        public string? TitleEn { get; set; }
        // نص المقال بصيغة markdown
        public string? Content { get; set; }
        public string? ContentKu { get; set; }
        public string? ContentEn { get; set; }
        // "text" أو "video"
        public string ContentType { get; set; }
        // للفيديو: JSON بحقول VideoData
        public string? ContentData { get; set; }
        public int Points { get; set; }

        // بلغة التطبيق، والعربي حين لا توجد ترجمة
        public string LocalizedTitle => Tr.L(Title, TitleKu ?? Title, TitleEn ?? Title);
        /// <summary>
        /// Unlike the title, this can be null when Content is null; with Content "x" and no
        /// ContentEn, English returns "x".
        /// </summary>
        public string? LocalizedContent => Tr.L(Content, ContentKu ?? Content, ContentEn ?? Content);
    }

    public class ArticleWithQuestions
    {
        public Article Article { get; set; }
        /// <summary>
        /// Nullable, so check for null as well as for an empty list before starting a quiz.
        /// </summary>
        public List<Question>? Questions { get; set; }
    }

    public class Question
    {
        public int Id { get; set; }
        public string QuestionText { get; set; }
        public string? QuestionTextKu { get; set; }
        public string? QuestionTextEn { get; set; }
        // "TrueFalse" أو "MultipleChoice"
        public string QuestionType { get; set; }
        public List<string>? Options { get; set; }
        public List<string>? OptionsKu { get; set; }
        public List<string>? OptionsEn { get; set; }
        // صح/خطأ: "صحيح" أو "خطأ" دائماً
        public string CorrectAnswer { get; set; }
        public string? CorrectAnswerKu { get; set; }
        public string? CorrectAnswerEn { get; set; }
        public string? Explanation { get; set; }

        /// <summary>
        /// Exact, case-sensitive comparison: a type of "truefalse" leaves both flags false.
        /// </summary>
        public bool IsTrueFalse => QuestionType == "TrueFalse";
        public bool IsMultipleChoice => QuestionType == "MultipleChoice";

        public string LocalizedQuestionText => Tr.L(QuestionText, QuestionTextKu ?? QuestionText, QuestionTextEn ?? QuestionText);
        /// <summary>
        /// Falls back per list, not per option, so a Kurdish list of a different length from
        /// Options is shown as it is.
        /// </summary>
        public List<string>? LocalizedOptions => LocalizationService.Instance.CurrentLanguage switch
        {
            "ku" => OptionsKu ?? Options,
            "en" => OptionsEn ?? Options,
            _ => Options
        };
        public string LocalizedCorrectAnswer => Tr.L(CorrectAnswer, CorrectAnswerKu ?? CorrectAnswer, CorrectAnswerEn ?? CorrectAnswer);
    }

    public class AnswerRequest
    {
        public int QuestionId { get; set; }
        public string SelectedAnswer { get; set; }
    }

    public class QuizProgress
    {
        public int CurrentQuestionIndex { get; set; }
        public int TotalQuestions { get; set; }
        public int CorrectAnswers { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Starts as an empty list so answers can be added without a null check.
        /// </summary>
        public List<AnswerRequest> UserAnswers { get; set; } = new();
    }

    // تقييم الإجابات على الهاتف
    public class QuizEvaluation
    {
        public string PerformanceLevel { get; set; }
        public string EncouragementMessage { get; set; }
        public List<QuestionResult>? Results { get; set; }
    }

    public class QuestionResult
    {
        public int QuestionId { get; set; }
        public string QuestionText { get; set; }
        public string UserAnswer { get; set; }
        public string CorrectAnswer { get; set; }
        public bool IsCorrect { get; set; }
    }
}
