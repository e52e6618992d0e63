/*
 * Maps route names to page types so that relative Shell.GoToAsync calls can push those pages onto
 * the navigation stack. The constructor registers them right after InitializeComponent has loaded
 * the shell, so every instance has the full route table before it navigates.
 */
using NortaVan.Pages;

namespace NortaVan;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // relative routes (GoToAsync("route"))

        // smart passport
        Routing.RegisterRoute("qrdisplay", typeof(QrDisplayPage));

        // articles and videos
        Routing.RegisterRoute("articles", typeof(ArticlesListPage));
        Routing.RegisterRoute("articlereader", typeof(ArticleReaderPage));
        Routing.RegisterRoute("articlequiz", typeof(ArticleQuizPage));
        Routing.RegisterRoute("quizresult", typeof(QuizResultPage));
        Routing.RegisterRoute("videoplayer", typeof(VideoPlayerPage));

        // tasks, activities, avatar
        Routing.RegisterRoute("tasks", typeof(TasksPage));
        Routing.RegisterRoute("activities", typeof(ActivitiesPage));
        Routing.RegisterRoute("avatareditor", typeof(AvatarEditorPage));

        // QR scanner and partners
        Routing.RegisterRoute("qrscanner", typeof(QRScannerPage));
        Routing.RegisterRoute("redeemScanner", typeof(RedeemScannerPage));

        // games and places
        Routing.RegisterRoute("games", typeof(GamesPage));
        // These are relative routes pushed on top of the current location, unlike the absolute
        // "//language" route that App navigates to.
        Routing.RegisterRoute("locations", typeof(LocationsListPage));

    }
}
