using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NortaVan.Host;
using NortaVan.Pages;
using NortaVan.Services;

using static NortaVan.Tests.TestApp;

namespace NortaVan.Tests;

/// <summary>Games, dice, the luck wheel, the emotion wheel, the eco chat and the eco places.</summary>
public class GameTests
{
    /// <summary>
    /// Totals trace from this 100: 115 after the 15-point dice game, 110 after a 10-point spin, and
    /// 130 after a further 20.
    /// </summary>
    private const int UserId = 7001; // seeded with 100 points

    // ---------- games ----------

    [Fact]
    public void TheGamesListShowsTheGamesWithTheirPoints()
    {
        using var t = Start();
        Go(t, "games");
        Shows(t, "نرد الشجرة", "⭐ 15 نقطة", "إكس أو الأخضر", "⭐ 25 نقطة");
    }

    [Fact]
    public void AWonGameAddsItsPointsAndHomeAnimatesThem()
    {
        using var t = Start();
        var animated = new List<(int, string)>();
        // The handler is added on the UI thread through the app's service container. Each gain is
        // kept with its source, so the Home animation can be checked after navigation.
        t.App.Run(() => IPlatformApplication.Current!.Services.GetService<PointsAnimationService>()!
            .PointsGained += (_, e) => animated.Add((e.Points, e.Source)));
        Play(t, "نرد الشجرة");

        // The game reports a win. The reply is both the shown +15 and updatePoints(115) run back
        // into the game page.
        t.App.Web("eco://points");
        Shows(t, "+15 نقطة");
        Assert.Equal(115, t.Store.FindUser(UserId)!.CurrentPoints);
        Assert.Equal(115, t.App.Preferences["user_points"]);
        Assert.Contains(t.App.Scripts, s => s.Contains("updatePoints(115)"));

        t.App.Tap("العودة للرئيسية");
        // Home, not the game page, raises the animation, tagged "Game", once the user returns
        // there.
        Until(t, () => animated.Contains((15, "Game")));
    }

    [Fact]
    public void AGameThatAsksForDiceGetsTheRollBack()
    {
        using var t = Start();
        Play(t, "نرد الشجرة");

        // The number is how many dice: two here, with two values in the result, and one for dice/1
        // later.
        t.App.Web("eco://dice/2");
        t.Page<DicePage>();
        // Shaking starts a roll only as the page script rollDice(); the roll itself comes back as
        // the diceroll message.
        t.App.Run(() => t.App.Accelerometer.Shake());
        Until(t, () => t.App.Scripts.Contains("rollDice()"));
        t.App.Web("eco://diceroll"); // the roll the shake started, as the dice page's script sends it
        Until(t, () => t.App.Vibrations.Contains(TimeSpan.FromMilliseconds(200)));

        // The result closes the dice and is passed to the game as an array.
        t.App.Web("eco://diceresult/3,5");
        t.Page<GamePlayerPage>();
        Until(t, () => t.App.Scripts.Contains("onDiceResult([3,5])"));

        // the phone's back button closes the dice as the close button does
        t.App.Web("eco://dice/2");
        t.Page<DicePage>();
        // Closing with the back button still answers the game, with [0] as the result.
        t.App.Back().Wait();
        t.Page<GamePlayerPage>();
        Until(t, () => t.App.Scripts.Contains("onDiceResult([0])"));
    }

    [Fact]
    public async Task TwoPlayersInOneRoomSeeEachOthersMoves()
    {
        using var t = Start();
        Play(t, "إكس أو الأخضر");
        t.App.Web("eco://multiplayer/create");
        // Answer closes the dialog and gives back its text; the room number is the first run of
        // digits in it.
        var roomId = Regex.Match(Answer(t, "رقم الغرفة", "موافق"), @"\d+").Value;

        // A second client in the same process plays the friend. Its moves arrive on another
        // thread, hence the lock around friendSaw.
        var friend = new SignalRService(); // the friend's phone
        var friendSaw = new List<string>();
        friend.OnMoveReceived += (_, e) => { lock (friendSaw) friendSaw.Add(JsonSerializer.Serialize(e.Data)); };
        Assert.True(await friend.ConnectAsync($"{t.Url}/gameHub"));
        Assert.True(await friend.JoinRoomAsync(roomId, 2, "كريم"));
        // The game starts once the second player joins, and the phone that made the room plays X.
        Until(t, () => t.App.Scripts.Any(s => s.Contains("onGameStarted(") && s.Contains("\"symbol\":\"X\"")));

        t.App.Web("eco://dice/1"); // the dice cover the game, which stays in the room
        t.Page<DicePage>();
        t.App.Web("eco://diceresult/6");
        t.Page<GamePlayerPage>();
        // Moves go to the friend as strings, whatever their form: a cell index here and a board
        // label next.
        t.App.Web("eco://multiplayer/move/4");
        Until(t, () => { lock (friendSaw) return friendSaw.Any(m => m.Contains("\"move\":\"4\"")); });
        t.App.Web("eco://multiplayer/move/B2"); // another game's move, as it sends it
        Until(t, () => { lock (friendSaw) return friendSaw.Any(m => m.Contains("\"move\":\"B2\"")); });
        // A move from the friend reaches the game through onMoveReceived; leaving the room then
        // reports a disconnect.
        await friend.SendMoveAsync("move", "0");
        Until(t, () => t.App.Scripts.Any(s => s.Contains("onMoveReceived({\"move\":\"0\"")));
        await friend.DisconnectAsync();
        Until(t, () => t.App.Scripts.Any(s => s.Contains("onPlayerDisconnected(")));
    }

    [Fact]
    public void GamePointsAreGivenOncePerGame()
    {
        using var t = Start();
        Play(t, "نرد الشجرة");
        t.App.Web("eco://points");
        Shows(t, "+15 نقطة");

        // A second win of the same game shows +0 and leaves both the total and the single game
        // activity unchanged.
        t.App.Web("eco://points");
        Shows(t, "+0 نقطة");
        Assert.Equal(115, t.Store.FindUser(UserId)!.CurrentPoints);
        Assert.Single(t.Store.Activities, a => a.ActivityType == "game");
        // an id that is no game (an article's, say) earns nothing on this route
        var other = t.Http.PostAsJsonAsync("/api/Articles/1/complete-game", new { userId = UserId }).Result;
        Assert.Equal(System.Net.HttpStatusCode.NotFound, other.StatusCode);
    }

    // ---------- luck wheel ----------

    [Fact]
    public void AFirstSpinAddsItsPointsAndASecondIsRefusedWithTheTimeLeft()
    {
        using var t = Start();
        Open(t, () => new LuckWheelPage());

        // With no spin yet, the server allows one.
        t.App.Web("eco://check_can_spin");
        Until(t, () => t.App.Scripts.Contains("handleCanSpin('true')"));
        t.App.Web("eco://spin_result/positive/10");
        Shows(t, "[احصل على النقاط]");
        Assert.Equal(110, t.Store.FindUser(UserId)!.CurrentPoints);
        Assert.Equal(110, t.App.Preferences["user_points"]);

        t.App.Web("eco://check_can_spin");
        // Just after a spin, the time left shows as 23 hours and 59 minutes.
        Until(t, () => t.App.Scripts.Contains("handleCanSpin('false', '23 ساعة و 59 دقيقة')"));

        // the server answers with an error (the account is gone): the phone's last spin decides
        lock (t.Store.Lock) t.Store.Users.Remove(t.Store.FindUser(UserId)!);
        t.App.Web("eco://check_can_spin");
        Until(t, () => t.App.Scripts.Count(s => s == "handleCanSpin('false', '23 ساعة و 59 دقيقة')") == 2);
    }

    [Fact]
    public void TheWheelTurnsOnceIn24Hours()
    {
        using var t = Start();
        Open(t, () => new LuckWheelPage());
        t.App.Web("eco://spin_result/positive/10");
        Until(t, () => t.Store.FindUser(UserId)!.CurrentPoints == 110);

        // This is sent straight to the app, as the script would not; neither the server total nor
        // the stored points move.
        t.App.Web("eco://spin_result/positive/20"); // the page's script would not allow it; the server refuses it
        t.App.Settle();
        Assert.Equal(110, t.Store.FindUser(UserId)!.CurrentPoints);
        Assert.Equal(110, t.App.Preferences["user_points"]);

        // Moving the last spin a full day back opens the wheel again. The count is one because no
        // earlier check in this test was allowed.
        lock (t.Store.Lock) t.Store.LastSpins[UserId] = DateTime.Now.AddHours(-24);
        t.App.Web("eco://check_can_spin");
        Until(t, () => t.App.Scripts.Count(s => s == "handleCanSpin('true')") == 1);
        t.App.Web("eco://spin_result/positive/20");
        // 110 + 20.
        Until(t, () => t.Store.FindUser(UserId)!.CurrentPoints == 130);
    }

    [Fact]
    public void WithTheServerDownTheWheelChecksTheLastSpinOnThePhone()
    {
        // The phone keeps the last spin per user as a date string; one hour ago leaves 22 hours
        // and 59 minutes.
        using var t = Start(serverDown: true, preferences: p =>
            p[$"last_luck_spin_{UserId}"] = DateTime.Now.AddHours(-1).ToString());
        Open(t, () => new LuckWheelPage());
        t.App.Web("eco://check_can_spin");
        Until(t, () => t.App.Scripts.Contains("handleCanSpin('false', '22 ساعة و 59 دقيقة')"));
    }

    // ---------- emotion wheel and chat ----------

    [Fact]
    public void AChosenEmotionIsStored()
    {
        using var t = Start();
        Open(t, () => new EmotionWheelPage());
        // Finish stores the choice, confirms it in a dialog and leaves the wheel, so the first
        // screen shows again.
        t.App.Web(Emotion("سعيد", "finish"));
        Answer(t, "تم حفظ مشاعرك: سعيد 🎉", "حسناً");
        t.Page<LanguageSelectionPage>();
        // The stored level 2 is the one Emotion fills in for every choice.
        Assert.Equal("مبتهج", t.App.Preferences["last_emotion_level2"]);
    }

    [Fact]
    public void ChoosingToTalkOpensTheChatOnThatEmotion()
    {
        using var t = Start(chatKey: "sk-test");
        Open(t, () => new EmotionWheelPage());
        // go_to_chat replaces the wheel with the chat, which opens on the chosen path of three
        // levels and the model's answer with a choice.
        t.App.Web(Emotion("خائف", "go_to_chat"));
        t.Page<EcoAiChatPage>();
        Shows(t, "خائف > مبتهج > متحمس", "[أعطني نصيحة]");   // the emotion prompt, answered
        Assert.DoesNotContain(t.App.Run(() => Shell.Current.Navigation.NavigationStack), p => p is EmotionWheelPage);
    }

    [Fact]
    public void TheEmotionLogKeepsEveryChoice()
    {
        using var t = Start();
        Open(t, () => new EmotionWheelPage());
        t.App.Web(Emotion("حزين", "finish"));
        Answer(t, "حزين", "حسناً");
        Open(t, () => new EmotionWheelPage());
        // Text that is not JSON brings an error dialog and writes nothing to the log, which is why
        // only two lines remain.
        t.App.Web("eco://emotion_selected/not-json");
        Answer(t, "حدث خطأ", "حسناً");
        t.App.Web(Emotion("واثق", "finish"));
        Answer(t, "واثق", "حسناً");

        // The log has one line per choice: a bracketed local time, then the choice as JSON with
        // its Arabic unescaped.
        var log = ((string)t.App.Preferences["emotion_log"]).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, log.Length);
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \{""level1"":""حزين""", log[0]);
        Assert.Contains("\"level1\":\"واثق\"", log[1]);
    }

    [Fact]
    public void TheChatAnswersWithChoicesAndAChoiceGoesOn()
    {
        using var t = Start(chatKey: "sk-test");
        Open(t, () => new EcoAiChatPage());
        Shows(t, "مَرْحَبًا يَا سارة!", "[تحدي بيئي]");
        // The greeting is also spoken, once.
        Until(t, () => t.App.Spoken.Count == 1);

        t.App.Tap("تحدي بيئي");
        Shows(t, "تَحَدٍّ", "[علبة الألمنيوم]");
        t.App.Tap("علبة الألمنيوم");
        Shows(t, "أَحْسَنْتَ!");

        // a new chat while a choice still waits for its reply: that reply is neither shown nor kept
        using (var thinking = new HeldChatAnswer())
        {
            // With the server holding the model's reply, Back starts a new chat before that reply
            // arrives.
            t.App.Tap("تحدي بيئي");
            Until(t, () => thinking.Holding);
            t.App.Tap("BackButton");
            Shows(t, "مَرْحَبًا يَا سارة!");
        }
        // Looks only at the log after the back tap, for the late challenge reply being spoken.
        bool LateReplyShown() => t.App.Log.SkipWhile(l => l != "tap: BackButton").Any(l => l.StartsWith("speak: تَحَدٍّ"));
        // The result is ignored: the wait only gives the released reply time to arrive, and the
        // assert below checks that it never showed.
        t.App.WaitFor(LateReplyShown, TimeSpan.FromSeconds(2)); // its time to come back
        Assert.False(t.App.Run(LateReplyShown));
        // The new chat goes on normally, with a choice from its greeting.
        t.App.Tap("حقيقة أخرى");
        Shows(t, "اخْتَرْتَ: حقيقة أخرى. إِعَادَةُ تَدْوِيرِ عُلْبَةٍ");   // the new chat's second turn
    }

    [Fact]
    public void WithNoKeyTheChatShowsItsError()
    {
        // With no key, the chat cannot reach the model and shows its error.
        using var t = Start(chatKey: null);
        Open(t, () => new EcoAiChatPage());
        Answer(t, "حدث خطأ", "حسناً");
    }

    // ---------- eco places ----------

    [Fact]
    public void TheActivePlacesOpenInMapsShowDetailsAndCopy()
    {
        using var t = Start();
        Go(t, "locations");
        // Only the active places are counted and listed; the closed one is left out.
        Shows(t, "تم العثور على 2 موقع بيئي", "مركز إعادة التدوير", "حديقة سامي عبد الرحمن");
        Assert.DoesNotContain("نقطة جمع مغلقة", t.App.Screen());

        // The action sheet's answer is queued before the tap that opens the sheet; maps open on
        // the place's coordinates.
        t.App.Answers.Enqueue("🗺️ فتح في الخرائط");
        t.App.Tap("مركز إعادة التدوير");
        Until(t, () => t.App.Launched.Contains("https://maps.google.com/?q=36.19,44.01"));

        t.App.Answers.Enqueue("ℹ️ عرض التفاصيل");
        t.App.Tap("حديقة سامي عبد الرحمن");
        Answer(t, "طريق 100، أربيل", "موافق");

        t.App.Answers.Enqueue("📋 نسخ العنوان");
        t.App.Tap("مركز إعادة التدوير");
        Answer(t, "تم نسخ عنوان الموقع", "رائع");
        // The copied text is the name, the address and the coordinates, one per line.
        Assert.Equal("مركز إعادة التدوير\nشارع 60، أربيل\n36.19, 44.01", t.App.ClipboardText);

        t.App.Tap("🔄");
        Shows(t, "تم العثور على 2 موقع بيئي");
        // The home button leaves for the Shell's home route.
        t.App.Tap("الرئيسية");
        Until(t, () => t.App.Run(() => Shell.Current.CurrentState.Location.OriginalString) == "//home");
    }

    [Fact]
    public void WithTheServerDownThePlacesShowTheError()
    {
        using var t = Start(serverDown: true);
        Go(t, "locations");
        Shows(t, "فشل في تحميل المواقع", "تعذر الاتصال بالخادم لجلب المواقع");
        // A retry while the server is still down gives the same error.
        t.App.Tap("إعادة المحاولة");
        Shows(t, "تعذر الاتصال بالخادم لجلب المواقع");
    }

    // ---------- helpers ----------

    /// <summary>The app with user 7001 logged in, on the shell's first page (the language choice), the
    /// chat's key in the environment (or none), as a new process reads it.</summary>
    private static TestApp Start(bool serverDown = false, string? chatKey = null,
        Action<IDictionary<string, object>>? preferences = null)
    {
        // Setting null removes the variable, so a key left by an earlier test cannot carry into
        // this one.
        Environment.SetEnvironmentVariable("OpenAI__ApiKey", chatKey);
        // Clearing the cached instance makes the next read build the configuration again from the
        // environment just set, instead of reusing an earlier one.
        typeof(ConfigurationService).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var t = TestApp.Start(serverDown: serverDown, preferences: p =>
        {
            TestApp.LoggedIn(UserId, "سارة", 100, "token-7001")(p);
            // The language screen still shows first with this value false.
            p["language_selected"] = false;
            // The caller's changes run last, so they can override the login values.
            preferences?.Invoke(p);
        });
        t.Page<LanguageSelectionPage>();
        return t;
    }

    /// <summary>A page pushed as the home menu pushes it.</summary>
    private static void Open(TestApp t, Func<Page> page) =>
        t.App.RunAsync(() => Shell.Current.Navigation.PushAsync(page())).Wait();

    private static void Play(TestApp t, string game)
    {
        Go(t, "games");
        Shows(t, game);
        t.App.Tap(game);
        // The game page must be on top before the caller sends it messages.
        t.Page<GamePlayerPage>();
    }

    /// <summary>The server stand-in holds its next chat model answer (the model still thinking) until disposed.</summary>
    private sealed class HeldChatAnswer : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        private readonly ManualResetEventSlim _release = new();
        private readonly List<IDisposable> _subscriptions = [];
        /// <summary>
        /// This flag is 0 until the first chat request is caught, then 1; Interlocked.Exchange lets
        /// only one request be held.
        /// </summary>
        private int _held;

        /// <summary>
        /// AllListeners hands over the listeners that already exist as well as later ones, so the
        /// ASP.NET Core listener is found either way.
        /// </summary>
        public HeldChatAnswer() => _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));

        public bool Holding => Volatile.Read(ref _held) == 1;

        public void OnNext(DiagnosticListener listener)
        {
            // Only ASP.NET Core's events are watched; the lock guards the list against a Dispose
            // on another thread.
            if (listener.Name == "Microsoft.AspNetCore") lock (_subscriptions) _subscriptions.Add(listener.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            // An event whose payload is the chat request's HttpContext stops that request's thread
            // here, for at most TestApp.Wait, until Dispose releases it. Later events of the same
            // request pass, since the flag is already 1.
            if (e.Value is HttpContext { Request.Path.Value: "/v1/chat/completions" } && Interlocked.Exchange(ref _held, 1) == 0)
                _release.Wait(TestApp.Wait);
        }

        public void Dispose()
        {
            // Release comes first, so the held request finishes, and only then does listening
            // stop.
            _release.Set();
            lock (_subscriptions) _subscriptions.ForEach(s => s.Dispose());
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    /// <summary>
    /// Builds the URL the wheel's script sends: the JSON choice, escaped into the path. level2,
    /// level3 and the emoji are the same for every choice, and relaxed escaping keeps the Arabic
    /// and the emoji as characters, which the log checks rely on.
    /// </summary>
    private static string Emotion(string level1, string action) => "eco://emotion_selected/" + Uri.EscapeDataString(
        JsonSerializer.Serialize(new { level1, level2 = "مبتهج", level3 = "متحمس", emoji = "😊", action },
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
}
