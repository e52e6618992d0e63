using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using NortaVan.Pages;
using NortaVan.Server;
using NortaVan.Services;

using static NortaVan.Tests.TestApp;

namespace NortaVan.Tests;

/// <summary>Articles and videos: browse, read, quiz, result, video; the server's grading and points.</summary>
public class ArticleTests
{
    /// <summary>
    /// Totals below are these 50 plus one article's reward: 60 after article 1 (10 points) and 65
    /// after article 2 (15 points).
    /// </summary>
    private const int UserId = 41; // ريم in seed.json, 50 points

    /// <summary>ريم logged in; the app opens on its first screen and goes to <paramref name="route"/>, as Home would.</summary>
    private static TestApp StartAt(string? route, bool serverDown = false)
    {
        // LoggedIn gives an action on the same preferences dictionary; it runs first so that the
        // removal after it has the last word on language_selected.
        var t = TestApp.Start(preferences: p =>
        {
            TestApp.LoggedIn(UserId, "ريم", 50, "reader41token")(p);
            p.Remove("language_selected"); // the shortest start: straight into the Shell
        }, serverDown: serverDown);
        // Waiting for the first screen before any navigation makes every test begin from the same
        // settled page, whatever route follows.
        t.Page<LanguageSelectionPage>();
        if (route != null) Go(t, route);
        return t;
    }


    /// <summary>The page shown, checked, then held weakly (in its own method, so that no local of the test keeps it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference Held<T>(TestApp t, Action<T> check) where T : Page
    {
        var page = t.Page<T>();
        check(page);
        // Only the weak reference leaves this frame, so once the test leaves the page, whether it
        // stays alive depends on the app alone.
        return new(page);
    }

    /// <summary>
    /// The direct cast throws if the named element is of another type, so a mismatch fails at the
    /// lookup rather than later.
    /// </summary>
    private static T Get<T>(Page page, string name) where T : Element => (T)page.FindByName(name);

    /// <summary>Waits until the page's section <paramref name="name"/> shows (its load is done).</summary>
    private static void Shown(TestApp t, Page page, string name) =>
        Assert.True(t.App.WaitFor(() => Get<View>(page, name).IsVisible, TestApp.Wait), t.App.Screen());

    private static string Text(TestApp t, Page page, string name) => t.App.Run(() => Get<Label>(page, name).Text);

    /// <summary>
    /// Answers go as questionId/selectedAnswer pairs for the fixed UserId; a question left out of
    /// the array is simply unanswered, which the grading test relies on.
    /// </summary>
    private static JsonObject Complete(TestApp t, int articleId, params (int q, string a)[] answers)
    {
        var response = t.Http.PostAsJsonAsync($"/api/Articles/{articleId}/complete",
            new { userId = UserId, answers = answers.Select(x => new { questionId = x.q, selectedAnswer = x.a }) }).Result;
        // A non-success status throws here, so a setup completion that the server rejects stops
        // the test at once instead of surfacing later as a wrong count.
        response.EnsureSuccessStatusCode();
        // The returned object carries correctAnswers, scorePercentage, pointsEarned and
        // currentPoints, which the grading tests read.
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!.AsObject();
    }

    /// <summary>Reads article 1 to its end and answers its four questions (true/false, true/false, choice, choice).</summary>
    private static ArticleQuizPage AnswerArticle1(TestApp t, bool first, bool second, string third, string fourth)
    {
        Shown(t, t.Page<ArticleReaderPage>(), "ArticleContentFrame");
        // Reporting 100% scroll and then quiz-ready mimics the page script reaching the end; the
        // reader test shows that quiz-ready is what enables StartQuizButton.
        t.App.Web("eco://scroll/100");
        t.App.Web("eco://quiz-ready");
        t.App.Tap("StartQuizButton");
        var quiz = t.Page<ArticleQuizPage>();
        // Yes/no questions are answered by the TrueButton or FalseButton name, and choice
        // questions by the option's visible text. Next follows each answer, and after the fourth
        // the app moves on to QuizResultPage, which callers then wait for.
        foreach (var answer in new[] { first ? "TrueButton" : "FalseButton", second ? "TrueButton" : "FalseButton", third, fourth })
        {
            t.App.Tap(answer);
            t.App.Tap("NextButton");
        }
        return quiz;
    }

    [Fact]
    public void BrowseListsTheUnfinishedArticlesAndVideosAndOpensThem()
    {
        using var t = StartAt(null);
        // Finishing article 3 through the server before the list loads is what keeps its title off
        // the screen below.
        Complete(t, 3, (301, "صحيح"), (302, "الطيور"));
        Go(t, "articles");
        Shown(t, t.Page<ArticlesListPage>(), "ArticlesCollectionView");

        var screen = t.App.Screen();
        Assert.Contains("إعادة التدوير في البيت", screen);
        Assert.Contains("15 نقطة", screen);
        Assert.Contains("رحلة علبة بلاستيك", screen); // the video
        Assert.DoesNotContain("الأشجار أصدقاؤنا", screen); // completed
        Assert.DoesNotContain("مقال قديم", screen); // not active

        // Tapping a title opens the reader on that article's id. This is checked inside Held so
        // that the page can later be tested for collection.
        t.App.Tap("إعادة التدوير في البيت");
        var reader = Held<ArticleReaderPage>(t, r => Assert.Equal(1, r.ArticleId));
        t.App.Tap("رجوع"); // the reader's Back button
        Shown(t, t.Page<ArticlesListPage>(), "ArticlesCollectionView");
        Until(t, () => { GC.Collect(); GC.WaitForPendingFinalizers(); return !reader.IsAlive; }); // no timer of its own keeps it running
        // The video entry opens the video player instead, with the video's own id.
        t.App.Tap("رحلة علبة بلاستيك");
        Assert.Equal(4, t.Page<VideoPlayerPage>().VideoId);
    }

    [Fact]
    public void BrowseWithTheServerDownShowsTheErrorThenRetryLoads()
    {
        using var t = StartAt(null, serverDown: true);
        // The reply to the load-failure alert is queued ahead, so the dialog closes on its own and
        // Dialogs then holds exactly that one alert.
        t.App.Answers.Enqueue("موافق");
        Go(t, "articles");
        var list = t.Page<ArticlesListPage>();
        Shown(t, list, "ErrorSection");
        Assert.Contains("فشل في تحميل المحتوى", t.App.Dialogs.Single().Message);

        // A real server is started only now, on the URL the app was already given, so the retry
        // tap is the first request that can succeed; the same list page instance then shows its
        // content.
        using var server = ServerApp.Build(["--urls", t.Url]);
        server.StartAsync().Wait();
        t.App.Tap(LocalizationService.Instance["Nfc_Retry"]);
        Shown(t, list, "ArticlesCollectionView");
        Assert.Contains("إعادة التدوير في البيت", t.App.Screen());
        server.StopAsync().Wait();
    }

    [Fact]
    public void ReadRendersTheArticleAndItsScrollUnlocksTheQuiz()
    {
        using var t = StartAt("articlereader?articleId=1");
        var reader = t.Page<ArticleReaderPage>();
        Shown(t, reader, "ArticleContentFrame");

        Assert.Equal("إعادة التدوير في البيت", Text(t, reader, "ArticleTitleLabel"));
        var html = t.App.Run(() => ((HtmlWebViewSource)Get<WebView>(reader, "ArticleContentWebView").Source).Html);
        Assert.Contains("<strong>الورق</strong>", html); // markdown made HTML
        Assert.Contains("'eco://scroll/' + finalPercent", html); // the script reports its scroll
        var start = Get<Button>(reader, "StartQuizButton");
        // Before any scroll report, the quiz cannot be started.
        Assert.False(t.App.Run(() => start.IsEnabled));

        // A 40% report drives both the label and the bar: 40 becomes "40%" in the label and 0.4 in
        // the bar, compared to three decimal places.
        t.App.Web("eco://scroll/40");
        Assert.True(t.App.WaitFor(() => Text(t, reader, "ReadingProgressLabel") == "40%", TestApp.Wait));
        Assert.Equal(0.4, t.App.Run(() => Get<ProgressBar>(reader, "ReadingProgressBar").Progress), 3);
        t.App.Web("eco://quiz-ready");
        Assert.True(t.App.WaitFor(() => start.IsEnabled, TestApp.Wait));
    }

    [Fact]
    public void AFinishedArticleOpensForReview()
    {
        using var t = StartAt(null);
        // These four answers are all correct (the grading test scores the same set at 100%), so
        // the article is Completed on the server before the reader opens.
        Complete(t, 1, (101, "صحيح"), (102, "خطأ"), (103, "نغسلها"), (104, "نطويه"));

        Go(t, "articlereader?articleId=1"); // the reader finds the same progress the list does
        var reader = t.Page<ArticleReaderPage>();
        Assert.True(t.App.WaitFor(() => Text(t, reader, "QuestionsCountLabel") == "تم إنجازها", TestApp.Wait));
        Assert.Equal("مراجعة مقالات أخرى", t.App.Run(() => Get<Button>(reader, "StartQuizButton").Text));

        // Article 2 is not finished; reviewMode in the query alone switches the reader to review
        // and hides the reading progress.
        Go(t, "articlereader?articleId=2&reviewMode=true");
        reader = t.Page<ArticleReaderPage>();
        Assert.True(t.App.WaitFor(() => Text(t, reader, "QuestionsCountLabel") == "مراجعة", TestApp.Wait));
        Assert.False(t.App.Run(() => Get<View>(reader, "ReadingProgressSection").IsVisible));
    }

    [Fact]
    public void QuizPassedSendsTheAnswersAndTheServerAddsThePoints()
    {
        using var t = StartAt("articlereader?articleId=1");
        var completed = 0;
        // The handler is subscribed on the app's UI thread, with this test instance as the
        // subscriber. It is removed right after the result appears, so no later message counts.
        t.App.Run(() => MessagingCenter.Subscribe<ArticleQuizPage>(this, "ActivityCompleted", _ => completed++));

        // the second answer is wrong: 3 of 4 is 75%, over the 70% pass mark
        AnswerArticle1(t, true, true, "نغسلها", "نطويه");
        var result = t.Page<QuizResultPage>();
        MessagingCenter.Unsubscribe<ArticleQuizPage>(this, "ActivityCompleted");

        Assert.Equal(1, completed);
        // 50 + 10 for article 1; the server's total and the phone's stored points must agree.
        Assert.Equal(60, t.Store.FindUser(UserId)!.CurrentPoints);
        Assert.Equal(60, t.App.Preferences["user_points"]);
        Assert.Equal("Completed", t.Store.FindProgress(UserId, "text", 1)!.Status);
        // Single also proves that the pass recorded exactly one activity for this user.
        Assert.Equal(1, t.Store.Activities.Single(a => a.UserId == UserId).ContentId);
        Assert.Equal("75%", Text(t, result, "ScorePercentageLabel"));
        Assert.Equal("10", Text(t, result, "PointsEarnedLabel"));

        // the phone's back button leaves the result for Home, navigating on the UI thread as a phone requires
        bool? onUiThread = null;
        // The ??= operator keeps only the first Navigating event; if no navigation happens, the
        // value stays null and Assert.True fails.
        t.App.Run(() => Shell.Current.Navigating += (_, _) => onUiThread ??= t.App.Ui.IsCurrent);
        t.App.Back().Wait();
        t.Page<HomePage>();
        Assert.True(onUiThread);
    }

    [Fact]
    public void ResultBelowThePassMarkIsBuiltOnThePhoneAndReviewsTheWrongAnswers()
    {
        using var t = StartAt("articlereader?articleId=1");
        // The third answer is wrong, and so is the second (صحيح where خطأ is right): 2 of 4 is
        // 50%, under the pass mark.
        AnswerArticle1(t, true, true, "نكسرها", "نطويه"); // 2 of 4
        var result = t.Page<QuizResultPage>();
        // Settle lets pending work finish, so the checks that nothing reached the server are not
        // made too early.
        t.App.Settle();

        Assert.Equal("50%", Text(t, result, "ScorePercentageLabel"));
        Assert.Equal("2", Text(t, result, "CorrectAnswersLabel"));
        Assert.Equal("4", Text(t, result, "TotalQuestionsLabel"));
        Assert.Equal("0", Text(t, result, "PointsEarnedLabel"));
        Assert.Equal("يحتاج إلى تحسين", Text(t, result, "PerformanceLevelLabel"));
        Assert.True(t.App.Run(() => Get<View>(result, "RetryButton").IsVisible));
        var screen = t.App.Screen();
        Assert.Contains("إجابتك: نكسرها", screen);
        Assert.Contains("الإجابة الصحيحة: نغسلها", screen);
        Assert.Contains("إجابتك: صحيح", screen); // the second question
        // A failed quiz changes neither the points nor the progress on the server, so the whole
        // result, wrong answers included, comes from the phone.
        Assert.Equal(50, t.Store.FindUser(UserId)!.CurrentPoints); // nothing sent
        Assert.Null(t.Store.FindProgress(UserId, "text", 1));

        // The localized label is used as the tap target, so the test follows the current
        // language's text.
        t.App.Tap(LocalizationService.Instance["QuizResult_More"]);
        Shown(t, t.Page<ArticlesListPage>(), "ArticlesCollectionView");
        Assert.Contains("إعادة التدوير في البيت", t.App.Screen()); // still to do
    }

    [Fact]
    public void VideoLoadsItsPlayerAndOpensItsQuizOnceWatched()
    {
        using var t = StartAt("videoplayer?videoId=4");
        var video = t.Page<VideoPlayerPage>();
        Shown(t, video, "MainScrollView");

        Assert.Equal("رحلة علبة بلاستيك", Text(t, video, "VideoTitleLabel"));
        Assert.Equal("20", Text(t, video, "VideoPointsLabel"));
        Assert.Equal("2 أسئلة", Text(t, video, "QuestionsCountLabel"));
        var html = t.App.Run(() => ((HtmlWebViewSource)Get<WebView>(video, "VideoWebView").Source).Html);
        Assert.Contains("https://media.example/videos/bottle-journey.mp4", html);

        // the page counts a minute of watching: the quiz opens after about 55 s
        var start = Get<Button>(video, "StartQuizButton");
        Assert.False(t.App.Run(() => start.IsEnabled));
        // The long wait covers the page's own timing; the same button instance is checked again
        // after the return.
        Assert.True(t.App.WaitFor(() => start.IsEnabled, TimeSpan.FromSeconds(70)));
        t.App.Tap("StartQuizButton");
        var quiz = t.Page<ArticleQuizPage>();
        Assert.Equal("يمكن أن تصبح علبة البلاستيك شيئاً جديداً.", Text(t, quiz, "QuestionTextLabel"));

        // back from the quiz, the video reloads and its quiz stays open
        t.App.Back().Wait();
        Shown(t, t.Page<VideoPlayerPage>(), "MainScrollView");
        Assert.True(t.App.Run(() => start.IsEnabled));
    }

    [Fact]
    public void TheServerGradesAnswersInAnyLanguageAndHoldsThePassMark()
    {
        using var t = StartAt(null);

        // a wrong answer and an unanswered question: 2 of 4, under the pass mark
        var fail = Complete(t, 1, (101, "صحيح"), (102, "صحيح"), (103, "Rinse them"));
        Assert.Equal(2, (int)fail["correctAnswers"]!);
        Assert.Equal(50, (double)fail["scorePercentage"]!);
        Assert.Equal(0, (int)fail["pointsEarned"]!);
        Assert.Null(t.Store.FindProgress(UserId, "text", 1));

        // options count in Kurdish and English too, case aside
        var pass = Complete(t, 1, (101, "صحيح"), (102, "خطأ"), (103, "دەیانشۆین"), (104, "flatten it"));
        Assert.Equal(100, (double)pass["scorePercentage"]!);
        Assert.Equal(10, (int)pass["pointsEarned"]!);
        Assert.Equal(60, (int)pass["currentPoints"]!);
    }

    [Fact]
    public void AnArticlesPointsAreEarnedOnce()
    {
        using var t = StartAt(null);
        Complete(t, 2, (201, "صحيح"), (202, "استحمام قصير"));
        // The same correct answers are sent again: the server grades them but adds nothing.
        var again = Complete(t, 2, (201, "صحيح"), (202, "استحمام قصير"));

        Assert.Equal(0, (int)again["pointsEarned"]!);
        // 65 = 50 + 15, from the first completion only.
        Assert.Equal(65, (int)again["currentPoints"]!);
        Assert.Single(t.Store.Activities, a => a.UserId == UserId);
        // The completions list and the progress route agree that article 2 is done once, with its
        // first 15 points.
        var completions = t.Http.GetFromJsonAsync<JsonArray>($"/api/Articles/user-completions/{UserId}").Result!;
        Assert.Equal(15, (int)Assert.Single(completions)!["pointsEarned"]!);
        Assert.Equal("Completed", (string)t.Http.GetFromJsonAsync<JsonObject>($"/api/Users/{UserId}/progress/text/2").Result!["status"]!);
    }
}
