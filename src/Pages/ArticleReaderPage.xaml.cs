using System;
using System.Threading;
using NortaVan.Services;
using NortaVan.Models;
using NortaVan.Helpers;
using Markdig;

namespace NortaVan.Pages;

[QueryProperty(nameof(ArticleId), "articleId")]
[QueryProperty(nameof(ReviewMode), "reviewMode")]
public partial class ArticleReaderPage : ContentPage
{
    /// <summary>
    /// Created once in the constructor and disposed in OnDisappearing.
    /// </summary>
    private readonly ArticleService _articleService;
    private readonly ApiService _apiService;
    /// <summary>
    /// Null until LoadArticle gets a result; DisplayArticle, CheckArticleCompletion and the quiz
    /// navigation all read it after that point.
    /// </summary>
    private ArticleWithQuestions? _currentArticle;
    private DateTime _startReadingTime;
    /// <summary>
    /// Reading timer from StartReadingProgress; disposed when the quiz starts or the page
    /// disappears.
    /// </summary>
    private Timer? _progressTimer;
    /// <summary>
    /// True when the API reports the article as done, or always in review mode; it hides the
    /// reading bar, turns the main button into a navigation button and ends the polling timer.
    /// </summary>
    private bool _isArticleCompleted = false;
    private bool _isReviewMode = false;

    /// <summary>
    /// Highest percentage (0 to 100) seen from either progress channel; lower reports are ignored
    /// so the bar never moves backwards.
    /// </summary>
    private int _maxScrollProgress = 0;
    private int _progressCheckRun = 0;

    /// <summary>
    /// DisableHtml makes Markdig treat raw HTML written inside article Markdown as text rather than
    /// emitting it as tags; the pipeline is static and shared by every page instance.
    /// </summary>
    private static readonly Markdig.MarkdownPipeline ContentPipeline =
        new Markdig.MarkdownPipelineBuilder().DisableHtml().Build();

    /// <summary>
    /// Filled from the "articleId" query attribute; it stays 0 when none is given, which
    /// LoadArticle rejects.
    /// </summary>
    public int ArticleId { get; set; }
    /// <summary>
    /// Only the string "true", in any letter case, turns review mode on; null or any other value
    /// means normal reading.
    /// </summary>
    public string? ReviewMode { get; set; }
    
    /// <summary>
    /// The polling timer started here runs before the query properties are set; OnAppearing starts
    /// a newer one, which retires this one on its next tick.
    /// </summary>
    public ArticleReaderPage()
    {
        InitializeComponent();
        _articleService = new ArticleService();
        _apiService = new ApiService();
        
        // تسجيل حدث navigation للـ WebView
        ArticleContentWebView.Navigating += OnWebViewNavigating;
        
        // بدء مؤقت مراقبة الـ WebView
        StartProgressCheckTimer();
    }
    
    /// <summary>
    /// async void override; LoadArticle catches its own exceptions, so none escape into the
    /// framework.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        StartProgressCheckTimer();
        await LoadArticle();
    }
    
    /// <summary>
    /// Order matters: validate the id, fetch, decide completion, render, then start the reading
    /// timer. Each failure path ends in ShowError, and the Retry button calls this again.
    /// </summary>
    private async Task LoadArticle()
    {
        try
        {
            ShowLoading();
            
            if (ArticleId <= 0)
            {
                ShowError(Tr.L("معرف المقالة غير صحيح", "ناسنامەی وتارەکە هەڵەیە", "Invalid article ID"));
                return;
            }
            
            _isReviewMode = ReviewMode?.ToLower() == "true";
            // Captured before the first await so a disappearance during the fetch can be detected
            // afterwards.
            var run = _progressCheckRun;
            _currentArticle = await _articleService.GetArticleWithQuestions(ArticleId);
            
            // Covers both a null result and a result without an Article.
            if (_currentArticle?.Article == null)
            {
                ShowError(Tr.L("لم يتم العثور على المقالة", "وتارەکە نەدۆزرایەوە", "Article not found"));
                return;
            }
            
            if (!_isReviewMode)
            {
                await CheckArticleCompletion();
            }
            else
            {
                // Review mode skips the API call and treats the article as finished.
                _isArticleCompleted = true;
            }
            
            DisplayArticle();
            
            // A page left while it loaded (the run moved on) starts no reading timer.
            if (!_isReviewMode && run == _progressCheckRun)
            {
                StartReadingProgress();
            }
        }
        catch (Exception ex)
        {
            // The exception message is appended after the localized prefix, separated by a colon.
            ShowError($"{Tr.L("خطأ في تحميل المقالة", "بارکردنی وتار سەرکەوتوو نەبوو", "Failed to load article")}: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Requires _currentArticle and its Article to be non-null, which LoadArticle checks before
    /// calling.
    /// </summary>
    private void DisplayArticle()
    {
        ArticleTitleLabel.Text = _currentArticle!.Article.LocalizedTitle;
        ArticlePointsLabel.Text = $"{_currentArticle.Article.Points} {Tr.L("نقطة", "خاڵ", "points")}";
        
        var htmlContent = $@"
            <!DOCTYPE html>
            <html dir='rtl' lang='ar'>
            <head>
                <meta charset='UTF-8'>
                <meta name='viewport' content='width=device-width, initial-scale=1.0, maximum-scale=5.0, user-scalable=yes'>
                <style>
                    * {{
                        -webkit-tap-highlight-color: transparent;
                        -webkit-touch-callout: none;
                    }}
                    html {{
                        height: 100%;
                        overflow-y: auto;
                        -webkit-overflow-scrolling: touch;
                    }}
                    body {{
                        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Roboto', 'Helvetica', 'Arial', sans-serif;
                        font-size: 16px;
                        line-height: 1.8;
                        color: #212121 !important;
                        background-color: #FFFFFF !important;
                        margin: 0;
                        padding: 15px;
                        direction: rtl;
                        text-align: right;
                        min-height: 100%;
                        overflow-y: auto;
                        -webkit-overflow-scrolling: touch;
                        word-wrap: break-word;
                    }}
                    h1, h2, h3, h4, h5, h6 {{
                        color: #000000 !important;
                        margin-top: 20px;
                        margin-bottom: 10px;
                    }}
                    p {{
                        margin: 10px 0;
                        color: #212121 !important;
                    }}
                    div, span, li, ul, ol, a {{
                        color: #212121 !important;
                    }}
                    img {{
                        max-width: 100%;
                        height: auto;
                    }}
                    #scrollProgress {{
                        position: fixed;
                        top: 10px;
                        right: 10px;
                        background: rgba(25, 118, 210, 0.9);
                        color: white;
                        padding: 5px 10px;
                        border-radius: 15px;
                        font-weight: bold;
                        font-size: 14px;
                        z-index: 1000;
                        box-shadow: 0 2px 4px rgba(0,0,0,0.2);
                    }}
                    /* إضافة مساحة في نهاية المحتوى */
                    .content-padding {{
                        height: 50px;
                    }}
                </style>
            </head>
            <body>
                <div id='scrollProgress'>0%</div>
                <div id='content'>
                    {Markdig.Markdown.ToHtml(_currentArticle.Article.LocalizedContent ?? string.Empty, ContentPipeline)}
                </div>
                <div class='content-padding'></div>
                
                <script>
                    let maxScrollPercent = 0;
                    let isUpdating = false;
                    
                    function getScrollPercent() {{
                        // حساب نسبة التمرير بطريقة متوافقة مع Android و iOS
                        const scrollTop = window.pageYOffset || 
                                        document.documentElement.scrollTop || 
                                        document.body.scrollTop || 0;
                        
                        const scrollHeight = Math.max(
                            document.body.scrollHeight,
                            document.body.offsetHeight,
                            document.documentElement.clientHeight,
                            document.documentElement.scrollHeight,
                            document.documentElement.offsetHeight
                        ) - window.innerHeight;
                        
                        if (scrollHeight <= 0) {{
                            return 100;
                        }}
                        
                        const percent = Math.round((scrollTop / scrollHeight) * 100);
                        return Math.max(0, Math.min(100, percent));
                    }}
                    
                    function updateScrollProgress() {{
                        if (isUpdating) return;
                        isUpdating = true;
                        
                        try {{
                            const finalPercent = getScrollPercent();
                            const progressEl = document.getElementById('scrollProgress');
                            if (progressEl) {{
                                progressEl.textContent = finalPercent + '%';
                            }}
                            
                            // إرسال نسبة التمرير للتطبيق الأصلي
                            if (finalPercent > maxScrollPercent) {{
                                maxScrollPercent = finalPercent;
                                
                                // حفظ قيمة التقدم في متغير عام
                                window.currentScrollProgress = finalPercent;
                                window.isQuizReady = finalPercent >= 95;
                                
                                console.log('ScrollProgress: ' + finalPercent); 
                                window.location.href = 'eco://scroll/' + finalPercent;
                                if (finalPercent >= 95) {{
                                    console.log('QuizReady: true');
                                    setTimeout(function() {{ window.location.href = 'eco://quiz-ready'; }}, 50);
                                }}
                            }}
                        }} catch (e) {{
                            console.error('Error updating scroll:', e);
                        }} finally {{
                            isUpdating = false;
                        }}
                    }}
                    
                    // إضافة معالجات الأحداث
                    window.addEventListener('scroll', updateScrollProgress, {{ passive: true }});
                    window.addEventListener('resize', updateScrollProgress);
                    document.addEventListener('touchmove', updateScrollProgress, {{ passive: true }});
                    
                    // تحديث أولي
                    setTimeout(updateScrollProgress, 100);
                    setTimeout(updateScrollProgress, 500);
                    setTimeout(updateScrollProgress, 1000);
                </script>
            </body>
            </html>";
        
        
        // Assigning a new source reloads the script, whose maxScrollPercent restarts at 0, while
        // the native _maxScrollProgress keeps its value.
        ArticleContentWebView.Source = new HtmlWebViewSource { Html = htmlContent };
        
        // A null question list counts as zero questions.
        var questionsCount = _currentArticle.Questions?.Count ?? 0;
        
        // A finished article needs no reading, so the button is enabled at once and only
        // navigates.
        if (_isArticleCompleted)
        {
            if (_isReviewMode)
            {
                QuestionsCountLabel.Text = Tr.L("مراجعة", "پێداچوونەوە", "Review");
                StartQuizButton.Text = Tr.L("العودة للصفحة الرئيسية", "گەڕانەوە بۆ پەڕەی سەرەکی", "Return to home page");
                StartQuizButton.BackgroundColor = Color.FromArgb("#2196F3");
                StartQuizButton.IsEnabled = true;
            }
            else
            {
                QuestionsCountLabel.Text = Tr.L("تم إنجازها", "تەواوبووە", "Completed");
                StartQuizButton.Text = Tr.L("مراجعة مقالات أخرى", "پێداچوونەوەی وتاری تر", "Review other articles");
                StartQuizButton.BackgroundColor = Color.FromArgb("#4CAF50");
                StartQuizButton.IsEnabled = true;
            }
        }
        else
        {
            QuestionsCountLabel.Text = questionsCount > 0 
                ? Tr.L($"{questionsCount} أسئلة", $"{questionsCount} پرسیار", $"{questionsCount} questions") 
                : Tr.L("لا توجد أسئلة", "هیچ پرسیارێک نییە", "No questions available");
                
            // With questions, the button starts disabled and grey; CheckWebViewProgress or
            // HandleQuizReady enables it after the quiz-ready signal.
            if (questionsCount > 0)
            {
                StartQuizButton.Text = Tr.L($"ابدأ الأسئلة ({questionsCount} أسئلة)", $"دەستپێکردنی پرسیارەکان ({questionsCount} پرسیار)", $"Start questions ({questionsCount} questions)");
                StartQuizButton.IsEnabled = false;
                StartQuizButton.BackgroundColor = Color.FromArgb("#E0E0E0");
            }
            else
            {
                // Background is left unchanged here. The quiz-ready handlers can still enable this
                // button, and OnStartQuizClicked then shows the no-questions alert.
                StartQuizButton.Text = Tr.L("لا توجد أسئلة متاحة", "هیچ پرسیارێک بەردەست نییە", "No questions available");
                StartQuizButton.IsEnabled = false;
            }
        }
        
        ShowContent();
    }
    
    /// <summary>
    /// Does nothing for finished articles. The timer's first tick comes after one second, then
    /// every five seconds, on a thread-pool thread.
    /// </summary>
    private void StartReadingProgress()
    {
        if (_isArticleCompleted)
        {
            return;
        }
        
        _startReadingTime = DateTime.Now;
        
        _progressTimer = new Timer(UpdateReadingTime, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
    }
    
    /// <summary>
    /// Runs on the timer's thread, so work is posted to the main thread; any exception is swallowed
    /// so the timer callback never throws.
    /// </summary>
    private void UpdateReadingTime(object? state)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
            });
        }
        catch
        {
        }
    }
    
    /// <summary>
    /// Pops one level off the Shell navigation stack.
    /// </summary>
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Completed articles use the button for navigation only; otherwise the reader goes to the quiz
    /// with the article and questions passed in the route.
    /// </summary>
    private async void OnStartQuizClicked(object? sender, EventArgs e)
    {
        try
        {
            if (_isArticleCompleted)
            {
                if (_isReviewMode)
                {
                    // The absolute "//home" route replaces the stack instead of popping one page.
                    await Shell.Current.GoToAsync("//home");
                }
                else
                {
                    await Shell.Current.GoToAsync("..");
                }
                return;
            }
            
            if (_currentArticle?.Questions == null || _currentArticle.Questions.Count == 0)
            {
                await DisplayAlert(
                    Tr.L("تنبيه", "ئاگاداری", "Notice"), 
                    Tr.L("لا توجد أسئلة متاحة لهذه المقالة", "هیچ پرسیارێک بۆ ئەم وتارە بەردەست نییە", "No questions available for this article"), 
                    Tr.L("موافق", "باشە", "OK"));
                return;
            }
            
            // The reading timer is stopped before leaving; OnDisappearing disposes it again, which
            // Dispose tolerates.
            _progressTimer?.Dispose();
            
            // Both objects travel as JSON in query values; EscapeDataString encodes characters
            // such as & and = that would otherwise split the query string.
            var questionsJson = System.Text.Json.JsonSerializer.Serialize(_currentArticle.Questions);
            var articleJson = System.Text.Json.JsonSerializer.Serialize(_currentArticle.Article);
            
            await Shell.Current.GoToAsync($"articlequiz?articleInfo={Uri.EscapeDataString(articleJson)}&questions={Uri.EscapeDataString(questionsJson)}");
        }
        catch (Exception ex)
        {
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
        }
    }
    
    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        await LoadArticle();
    }
    
    /// <summary>
    /// Only the loading section is visible while data is fetched.
    /// </summary>
    private void ShowLoading()
    {
        LoadingSection.IsVisible = true;
        ErrorSection.IsVisible = false;
        ArticleHeaderFrame.IsVisible = false;
        ArticleContentFrame.IsVisible = false;
        ActionButtonFrame.IsVisible = false;
    }
    
    /// <summary>
    /// The reading-progress bar appears only for an unfinished article outside review mode.
    /// </summary>
    private void ShowContent()
    {
        LoadingSection.IsVisible = false;
        ErrorSection.IsVisible = false;
        ArticleHeaderFrame.IsVisible = true;
        ArticleContentFrame.IsVisible = true;
        ActionButtonFrame.IsVisible = true;
        
        ReadingProgressSection.IsVisible = !_isArticleCompleted && !_isReviewMode;
    }
    
    /// <summary>
    /// Hides all content frames so only the message and retry option remain.
    /// </summary>
    private void ShowError(string message)
    {
        LoadingSection.IsVisible = false;
        ErrorSection.IsVisible = true;
        ArticleHeaderFrame.IsVisible = false;
        ArticleContentFrame.IsVisible = false;
        ActionButtonFrame.IsVisible = false;
        ErrorLabel.Text = message;
    }
    
    private async Task CheckArticleCompletion()
    {
        try
        {
            // A missing or non-positive stored user id means no signed-in user, so completion
            // cannot be checked.
            var userId = Preferences.Get("user_id", 0);
            if (userId <= 0)
            {
                _isArticleCompleted = false;
                return;
            }
            
            // Progress is looked up by user, the article's content type and its id.
            var progress = await _apiService.CheckUserProgress(userId, _currentArticle!.Article.ContentType, ArticleId);
            
            // The comparison is exact and case-sensitive; a null result or any other status counts
            // as unfinished.
            if (progress != null && progress.Status == "Completed")
            {
                _isArticleCompleted = true;
            }
            else
            {
                _isArticleCompleted = false;
            }
        }
        catch (Exception)
        {
            // A failed check leaves the article unfinished, so the reader can still scroll and
            // take the quiz.
            _isArticleCompleted = false;
        }
    }
    
    private void StartProgressCheckTimer()
    {
        // This runs every second from construction, before the article has loaded, and again from
        // each appearance. It stops once _isArticleCompleted is true (in review mode or for a
        // finished article that happens in LoadArticle, so the first tick after that ends it), when
        // the page disappears, or when a newer start replaces it.
        var run = ++_progressCheckRun;
        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            // Example: the constructor's timer holds run 1; OnAppearing makes the counter 2, so
            // the first timer returns false on its next tick.
            if (run != _progressCheckRun)
                return false;
            if (!_isArticleCompleted && ArticleContentWebView != null)
            {
                CheckWebViewProgress();
            }
            // Returning false cancels the recurring timer. While the article is unfinished it
            // keeps polling for as long as the page shows.
            return !_isArticleCompleted; // توقف عند اكتمال المقالة
        });
    }
    
    /// <summary>
    /// Started from each timer tick without being awaited, so calls may overlap. Before the script
    /// has run, the expression yields 0, and a result that does not parse as an integer is skipped.
    /// A value of 87 sets the bar to 0.87.
    /// </summary>
    private async void CheckWebViewProgress()
    {
        try
        {
            var progressResult = await ArticleContentWebView.EvaluateJavaScriptAsync("window.currentScrollProgress || 0");
            
            if (int.TryParse(progressResult, out int progress))
            {
                if (progress > _maxScrollProgress)
                {
                    _maxScrollProgress = progress;
                    
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ReadingProgressBar.Progress = progress / 100.0;
                        ReadingProgressLabel.Text = $"{progress}%";
                    });
                }
            }
            
            // The result is compared case-insensitively, and the IsEnabled check keeps the button
            // from being restyled on every tick once unlocked.
            var readyResult = await ArticleContentWebView.EvaluateJavaScriptAsync("window.isQuizReady || false");
            
            if (readyResult?.ToLower() == "true" && !StartQuizButton.IsEnabled)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    StartQuizButton.BackgroundColor = Color.FromArgb("#1976D2");
                    StartQuizButton.TextColor = Color.FromArgb("#FFFFFF");
                    StartQuizButton.IsEnabled = true;
                });
            }
        }
        catch (Exception)
        {
            // تجاهل الأخطاء
        }
    }
    
    /// <summary>
    /// Disposes the reading timer, and bumping the generation counter ends the polling timer and
    /// stops a load still in flight from starting a new reading timer.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _progressTimer?.Dispose();
        _progressCheckRun++;
        _articleService?.Dispose();
    }

    private async void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        var url = e.Url?.ToLower();
        if (string.IsNullOrEmpty(url)) return;
        
        if (url.StartsWith("eco://scroll"))
        {
            e.Cancel = true;
            await HandleScrollProgress(url);
        }
        else if (url.StartsWith("eco://quiz-ready"))
        {
            e.Cancel = true;
            await HandleQuizReady();
        }
    }



    private async Task HandleScrollProgress(string url)
    {
        try
        {
            var parts = url.Split('/');
            // "eco://scroll/N" splits into "eco:", "", "scroll", "N", so the number is parts[3]. Any
            // URL that does not parse is ignored without an error.
            if (parts.Length >= 4 && int.TryParse(parts[3], out int scrollPercent))
            {
                // Example: reports of 40 then 35 leave the bar at 40, because only a larger value
                // passes.
                if (scrollPercent > _maxScrollProgress)
                {
                    _maxScrollProgress = scrollPercent;
                    
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ReadingProgressBar.Progress = scrollPercent / 100.0;
                        ReadingProgressLabel.Text = $"{scrollPercent}%";
                    });
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Unlocks the button with the same styling as the polling path; it does not check the question
    /// count, which OnStartQuizClicked handles.
    /// </summary>
    private async Task HandleQuizReady()
    {
        try
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StartQuizButton.BackgroundColor = Color.FromArgb("#1976D2");
                StartQuizButton.TextColor = Color.FromArgb("#FFFFFF");
                StartQuizButton.IsEnabled = true;
            });
        }
        catch (Exception)
        {
        }
    }
}
