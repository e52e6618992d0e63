/*
 * Runs the tasks list, the activity history, the carbon calculator and the avatar editor against a
 * seeded server. Start adds two children (Ali, a boy, and Lana, a girl), logs one in through
 * preferences and waits for the first page. Go and Calculator then open the page under test.
 * Labels come from LocalizationService, so taps work in any language. Answer and TapTile press
 * controls directly on the UI thread. Avatar previews are compared with the SVG the server draws
 * for the same query.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using NortaVan.Pages;
using NortaVan.Services;

namespace NortaVan.Tests;

/// <summary>Eco tasks, activity history, the carbon calculator and the avatar editor.</summary>
public class TaskTests
{
    /// <summary>
    /// User ids of the two children Start adds; their nfc ids and tokens are built from these
    /// numbers.
    /// </summary>
    const int Ali = 501, Lana = 502;

    // ---------- eco tasks ----------

    [Fact]
    public void TheTasksListShowsTheChildsTasksOpensTheMapAndSaysWhenTheServerIsDown()
    {
        using var t = Start(Ali, "en");
        Go<TasksPage>(t, "tasks");
        Assert.True(Shows(t, "Recycle plastic bottles", "Recycling - People's Park", "📷 Scan QR code", "30",
            "Visit the nature reserve", "📶 Scan NFC card", "Plant a seedling at home", "📱 In the app", "Variable"));
        Assert.DoesNotContain("Daily login bonus", t.App.Screen()); // not user-facing
        Assert.DoesNotContain("Beach clean-up", t.App.Screen());     // not active

        // Queued before the tap, because the tap opens a choice that takes its answer from the
        // queue.
        t.App.Answers.Enqueue("Show location on map");
        t.App.Tap("Recycle plastic bottles");
        // The task's location name is URL-escaped into a map search.
        Assert.True(t.App.WaitFor(() => t.App.Launched.Contains(
            "https://www.google.com/maps/search/" + Uri.EscapeDataString("People's Park")), TestApp.Wait));

        // Added to the running server's store, so only a refresh can show it.
        t.Store.Tasks.Add(JsonNode.Parse("""{"id":9,"nameEn":"Collect batteries","nameAr":"اجمع البطاريات","nameKu":"پاتری کۆبکەرەوە","taskType":"recycling","taskMethod":"qr","points":15,"isUserFacing":true}""")!);
        t.App.Tap(Text(t, "Tasks_Refresh"));
        Assert.True(Shows(t, "Collect batteries"));

        // With the server stopped, the same refresh shows the connection error instead of a list.
        t.Server!.StopAsync().Wait();
        t.App.Tap(Text(t, "Tasks_Refresh"));
        Assert.True(Shows(t, "Couldn't load tasks. Check your internet connection."));
    }

    // ---------- activity history ----------

    [Fact]
    public void TheHistoryListsWhatTheChildDidAndOpensAnArticleForReview()
    {
        // User 0 makes SignIn clear the logged-in flag. The seeded activities belong to Ali, 30
        // minutes and 2 days old.
        using var t = Start(0, "en", s => s["activities"] = new JsonArray(
            Activity("article", 1, "Saving water", 20, 90, TimeSpan.FromMinutes(30)),
            Activity("video", 2, "The water cycle", 10, 0, TimeSpan.FromDays(2))));
        Go<ActivitiesPage>(t, "activities");
        Assert.True(Shows(t, "You must log in first"));

        // Setting the id in preferences and retrying reloads the list as Ali.
        t.App.Preferences["user_id"] = Ali;
        t.App.Tap(Text(t, "Nfc_Retry"));
        Assert.True(Shows(t, "Saving water", "📖", "20", "📅 30 minutes ago", "✅ 90%", "The water cycle", "🎥", "📅 2 days ago"));
        var screen = t.App.Screen();
        Assert.True(screen.IndexOf("Saving water") < screen.IndexOf("The water cycle")); // newest first

        t.App.Tap("Saving water");
        var reader = t.Page<ArticleReaderPage>();
        // The article opens by its content id, with review mode passed as the string "true".
        Assert.Equal(1, reader.ArticleId);
        Assert.Equal("true", reader.ReviewMode);
    }

    // ---------- carbon calculator ----------

    [Fact]
    public void TheCalculatorShowsTheResultAddsThePointsAndReturnsHome()
    {
        using var t = Start(Ali);
        var page = Calculator(t);
        Answer(t, page, 2, 3, 3, 2, 2, 2, 3, 2);
        Assert.True(Shows(t, "تحتاج تعلم أكثر 📚", "📚", "4.14 طن CO₂", "هناك الكثير لتفعله - البيئة تحتاج مساعدتك!",
            "✓ استخدم الدراجة أو امشِ بدلاً من السيارة", "✓ اشترِ المنتجات المحلية - تقليل النقل = تقليل الكربون"));
        // Each calculation adds 20 points: Ali goes from 100 to 120 here, and to 140 after the
        // next one.
        Assert.True(t.App.WaitFor(() => t.Store.FindUser(Ali)!.CurrentPoints == 120, TestApp.Wait));

        // Back returns to the questions with the earlier result cleared.
        t.App.Tap(Text(t, "Carbon_Back"));
        Assert.True(Shows(t, Text(t, "Carbon_Q1"), Text(t, "Carbon_Q8")));
        Assert.DoesNotContain("تحتاج تعلم أكثر", t.App.Screen());

        Answer(t, page, 0, 0, 0, 0, 0, 0, 0, 0);
        Assert.True(Shows(t, "بطل البيئة 🏆", "✓ أنت تقوم بعمل رائع! استمر على نفس النهج 🌍"));
        Assert.True(t.App.WaitFor(() => t.Store.FindUser(Ali)!.CurrentPoints == 140, TestApp.Wait));
        // The phone's stored points follow the server's.
        Assert.Equal(140, t.App.Preferences["user_points"]);

        t.App.Tap(Text(t, "Carbon_GetPoints"));
        Assert.True(t.App.WaitFor(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//home"), TestApp.Wait));
    }

    /// <summary>
    /// The assertions expect the same level text whatever the language.
    /// </summary>
    [Theory]
    [InlineData("en")]
    [InlineData("ku")]
    public void EachLevelComesFromTheAnswersInAnyLanguage(string lang)
    {
        using var t = Start(Ali, lang);
        var page = Calculator(t);
        foreach (var (answers, level) in new[]
        {
            (new[] { 0, 0, 0, 0, 0, 0, 0, 0 }, "بطل البيئة 🏆"),    // 1.095
            (new[] { 2, 2, 1, 1, 0, 0, 2, 1 }, "صديق البيئة 🌟"),   // 2.33
            (new[] { 2, 3, 2, 2, 2, 2, 3, 1 }, "مبتدئ بيئي 🌱"),    // 3.575
            (new[] { 2, 3, 3, 2, 2, 2, 3, 2 }, "تحتاج تعلم أكثر 📚") // 4.14
        })
        {
            // Back is tapped after each level, so the next answers start from an empty form on the
            // same page.
            Answer(t, page, answers);
            Assert.True(Shows(t, level));
            t.App.Tap(Text(t, "Carbon_Back"));
        }
    }

    [Fact]
    public void APointsUpdateCarriesTheTokenOfTheChildNowLoggedIn()
    {
        using var t = Start(Ali);
        // All zero answers. Ali's 20 points prove the first update went through before the user
        // changes.
        Answer(t, Calculator(t), 0, 0, 0, 0, 0, 0, 0, 0);
        Assert.True(t.App.WaitFor(() => t.Store.FindUser(Ali)!.CurrentPoints == 120, TestApp.Wait));

        t.App.Run(() => Shell.Current.Navigation.PopAsync());
        // Preferences are switched to Lana while the app keeps running. Lana gets 40 to 60 and Ali
        // stays at 120, so the second update used the token stored at that moment.
        SignIn(t.App.Preferences, Lana); // logged out, and Lana logged in
        Answer(t, Calculator(t), 0, 0, 0, 0, 0, 0, 0, 0);
        Assert.True(t.App.WaitFor(() => t.Store.FindUser(Lana)!.CurrentPoints == 60, TestApp.Wait));
        Assert.Equal(120, t.Store.FindUser(Ali)!.CurrentPoints);
    }

    // ---------- avatar editor ----------

    const string MaleDefault = "avatarStyle=Circle&backgroundColor=65C9FF&topType=ShortHairShortFlat&accessoriesType=Blank&hairColor=BrownDark&facialHairType=Blank&clotheType=Hoodie&clotheColor=Blue03&eyeType=Default&eyebrowType=Default&mouthType=Smile&skinColor=Light";

    /// <summary>
    /// Ali has no saved avatar, so the editor starts from MaleDefault. Each tile tap moves one part
    /// to its next option.
    /// </summary>
    [Fact]
    public void TheAvatarEditorChangesPartsAndSavesToTheServerAndThePhone()
    {
        using var t = Start(Ali);
        var page = Go<AvatarEditorPage>(t, "avatareditor");
        Assert.True(Previews(t, page, MaleDefault)); // nothing saved yet: the boys' default

        TapTile(t, page, "avatar_hairstyle.png");
        var shortRound = MaleDefault.Replace("ShortHairShortFlat", "ShortHairShortRound");
        Assert.True(Previews(t, page, shortRound));
        TapTile(t, page, "avatar_mouth.png");
        Assert.True(Previews(t, page, shortRound.Replace("Smile", "Tongue")));
        // All taps run in one UI-thread call. The cycle of mouths must bring the 49th tap back to
        // Tongue.
        t.App.Run(() => { for (var i = 0; i < 48; i++) TapTile(t, page, "avatar_mouth.png"); }); // quick taps, round to Tongue again
        Assert.True(Previews(t, page, shortRound.Replace("Smile", "Tongue")));
        var tongue = Svg(t, shortRound.Replace("Smile", "Tongue"));
        // WaitFor must not succeed for a full second: the Tongue picture stays and no slower,
        // older preview replaces it.
        Assert.False(t.App.WaitFor(() => Preview(page)?.Contains(tongue) != true, TimeSpan.FromSeconds(1))); // no older preview comes after it

        t.App.Tap(Text(t, "Avatar_Random"));
        // Random must give a picture different from the last one that is still an SVG.
        Assert.True(t.App.WaitFor(() => Preview(page) is { } p && !p.Contains(Svg(t, shortRound.Replace("Smile", "Tongue"))) && p.Contains("<svg"), TestApp.Wait));
        t.App.Tap(Text(t, "Avatar_Reset"));
        Assert.True(Previews(t, page, MaleDefault));

        TapTile(t, page, "avatar_hairstyle.png");
        Assert.True(Previews(t, page, shortRound));
        t.App.Answers.Enqueue("no"); // unsaved changes: stay
        t.App.Tap(Text(t, "Avatar_Cancel"));
        Assert.True(t.App.WaitFor(() => t.App.Dialogs.Any(d => d.Title == "إلغاء التعديل" && d.Answer == "no"), TestApp.Wait));
        Assert.IsType<AvatarEditorPage>(t.App.CurrentPage);

        t.App.Answers.Enqueue("ممتاز");
        t.App.Tap(Text(t, "Avatar_Save"));
        // Saving returns to the page shown before Go, the language page where Start stopped.
        t.Page<LanguageSelectionPage>();
        // The saved URL is the avatar service address followed by the chosen query.
        Assert.Equal("https://avataaars.io/?" + shortRound, t.Store.FindUser(Ali)!.AvatarUrl);
        Assert.Contains(t.App.Dialogs, d => d.Title == "تم الحفظ");
        // The drawn SVG is also written to a file whose path is stored under a key with the user's
        // id.
        var file = (string)t.App.Preferences[$"user_avatar_svg_path_{Ali}"];
        Assert.Equal(Svg(t, shortRound), File.ReadAllText(file));
    }

    [Fact]
    public void ASavedAvatarLoadsBackAsItWasBuilt()
    {
        using var t = Start(Lana);
        var page = Go<AvatarEditorPage>(t, "avatareditor");
        Assert.True(t.App.WaitFor(() => Preview(page)?.Contains("<svg") == true, TestApp.Wait));
        // Lana's tiles step through other lists. The clothing tile is tapped twice, and the tests
        // after it check the result.
        foreach (var tile in new[] { "avatar_background.png", "avatar_hairstyle.png", "avatar_glasses.png", "avatar_clothing.png", "avatar_clothing.png", "avatar_skincolor.png" })
            TapTile(t, page, tile);
        t.App.Answers.Enqueue("ok");
        t.App.Tap(Text(t, "Avatar_Save"));
        t.Page<LanguageSelectionPage>();
        var saved = t.Store.FindUser(Lana)!.AvatarUrl!;
        Assert.Contains("avatarStyle=Transparent&topType=ShortHairShortCurly&accessoriesType=Kurt", saved); // the girls' lists
        Assert.Contains("clotheType=GraphicShirt&clotheColor=Blue03&graphicType=Blank", saved);
        Assert.EndsWith("skinColor=Brown", saved);

        page = Go<AvatarEditorPage>(t, "avatareditor");
        // The editor rebuilds the preview from the saved query, in the same order.
        Assert.True(Previews(t, page, saved.Split('?')[1]));
        t.App.Tap(Text(t, "Avatar_Cancel")); // loaded as saved: nothing to confirm
        t.Page<LanguageSelectionPage>();
        Assert.DoesNotContain(t.App.Dialogs, d => d.Title == "إلغاء التعديل");

        page = Go<AvatarEditorPage>(t, "avatareditor");
        Assert.True(Previews(t, page, saved.Split('?')[1]));
        TapTile(t, page, "avatar_mouth.png");
        t.Server!.StopAsync().Wait(); // the save can't reach the server: it says so and stays
        t.App.Answers.Enqueue("موافق");
        t.App.Tap(Text(t, "Avatar_Save"));
        Assert.True(t.App.WaitFor(() => t.App.Dialogs.Any(d => d.Title == "خطأ" && d.Answer != null), TestApp.Wait));
        Assert.IsType<AvatarEditorPage>(t.App.CurrentPage);
        // Only the earlier save's success dialog exists; the failed save added none.
        Assert.Single(t.App.Dialogs, d => d.Title == "تم الحفظ");
    }

    // ---------- helpers ----------

    /// <summary>The app with Ali (a boy) and Lana (a girl) on the server; the child given logged in; the Shell shown.</summary>
    static TestApp Start(int user, string lang = "ar", Action<JsonObject>? seed = null)
    {
        // The server seed gets both children; the preferences get the chosen child and language.
        var t = TestApp.Start(s =>
        {
            s["users"]!.AsArray().Add(JsonNode.Parse($$"""{"id":{{Ali}},"name":"Ali","nfcId":"T-{{Ali}}","currentPoints":100,"sessionToken":"tok-{{Ali}}","gender":"ذكر"}"""));
            s["users"]!.AsArray().Add(JsonNode.Parse($$"""{"id":{{Lana}},"name":"Lana","nfcId":"T-{{Lana}}","currentPoints":40,"sessionToken":"tok-{{Lana}}","gender":"أنثى"}"""));
            seed?.Invoke(s);
        }, p =>
        {
            SignIn(p, user);
            p["app_language"] = lang;
        });
        // No language_selected is stored, so the app stops at the language page, and tests
        // navigate over it.
        t.Page<LanguageSelectionPage>();
        return t;
    }

    static void SignIn(IDictionary<string, object> p, int user)
    {
        p["user_id"] = user;
        p["user_name"] = user == Lana ? "Lana" : "Ali";
        p["user_points"] = user == Lana ? 40 : 100;
        p["session_token"] = $"tok-{user}";
        // User 0 is logged out; the other keys are still filled, with Ali's values.
        p["is_logged_in"] = user != 0;
        p["user_gender"] = user == Lana ? "أنثى" : "ذكر";
    }

    /// <summary>
    /// completedAt is relative to now, which makes relative texts such as "30 minutes ago" stable.
    /// </summary>
    static JsonNode Activity(string type, int id, string title, int points, int score, TimeSpan ago) => new JsonObject
    {
        ["userId"] = Ali, ["activityType"] = type, ["contentId"] = id, ["activityTitle"] = title,
        ["description"] = title, ["points"] = points, ["score"] = score, ["completedAt"] = DateTime.Now - ago
    };

    static T Go<T>(TestApp t, string route) where T : Page
    {
        // Waits for the navigation task itself, then for the page to appear.
        t.App.RunAsync(() => Shell.Current.GoToAsync(route)).Wait();
        return t.Page<T>();
    }

    static CarbonCalculatorPage Calculator(TestApp t)
    {
        t.App.RunAsync(() => Shell.Current.Navigation.PushAsync(new CarbonCalculatorPage())).Wait();
        return t.Page<CarbonCalculatorPage>();
    }

    /// <summary>Taps, for each of the 8 questions, the option at the given place (the same place in every language), then Calculate.</summary>
    static void Answer(TestApp t, CarbonCalculatorPage page, params int[] answers)
    {
        // Option counts per question, 28 in all. They must match the page, because the first 28
        // buttons are taken to be the options in question order.
        int[] sizes = [4, 4, 4, 3, 3, 3, 4, 3];
        var options = t.App.Run(() => page.GetVisualTreeDescendants().OfType<Button>().Take(28).ToList());
        // first is the index of question q's first option; for example, q = 3 starts at 4+4+4 =
        // 12, so answer 2 taps button 14.
        for (int q = 0, first = 0; q < 8; first += sizes[q++])
            t.App.Run(() => ((IButton)options[first + answers[q]]).Clicked());
        t.App.Tap(Text(t, "Carbon_Calculate"));
    }

    /// <summary>
    /// Labels are looked up by key, so a test can tap them in any language.
    /// </summary>
    static string Text(TestApp t, string key) => t.App.Run(() => LocalizationService.Instance[key]);

    static bool Shows(TestApp t, params string[] texts) =>
        t.App.WaitFor(() => texts.All(x => t.App.Screen().Contains(x)), TestApp.Wait);


    /// <summary>Taps the avatar part's tile (its picture).</summary>
    static void TapTile(TestApp t, AvatarEditorPage page, string image) => t.App.Run(() =>
    {
        // Single throws when no tile, or more than one, uses that picture.
        var tile = page.GetVisualTreeDescendants().OfType<Image>().Single(i => (i.Source as FileImageSource)?.File == image);
        // The non-public method is called through reflection, so the tile's own tap handlers run.
        foreach (var g in tile.GestureRecognizers.OfType<TapGestureRecognizer>())
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(g, [tile, null]);
    });

    /// <summary>
    /// Null until the preview is set from HTML.
    /// </summary>
    static string? Preview(AvatarEditorPage page) =>
        (page.FindByName<WebView>("AvatarPreviewWebView").Source as HtmlWebViewSource)?.Html;

    /// <summary>
    /// Asks the server for the SVG of the same query with format=svg added, so the expected picture
    /// comes from the same drawing the app receives.
    /// </summary>
    static string Svg(TestApp t, string query) => t.Http.GetStringAsync("/?" + query + "&format=svg").Result;

    /// <summary>The preview shows the picture the avatar service draws for these parts.</summary>
    static bool Previews(TestApp t, AvatarEditorPage page, string query)
    {
        var svg = Svg(t, query);
        return t.App.WaitFor(() => Preview(page)?.Contains(svg) == true, TestApp.Wait);
    }
}
