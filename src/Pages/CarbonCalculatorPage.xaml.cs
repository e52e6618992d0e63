/*
 * Runs an eight-question carbon quiz and shows a score with tips. Each option button's handler
 * writes a number into `_answers` under its question's key and highlights the chosen button.
 * Calculate sums those numbers, picks a result tier and builds the tips. It then switches to the
 * results view and adds points both to local preferences and to the server. Back clears the
 * answers and button colours so the quiz can be taken again.
 */
using NortaVan.Services;
using Microsoft.Maui.Controls;

namespace NortaVan.Pages;

public partial class CarbonCalculatorPage : ContentPage
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Read once at construction; it falls back to 0 when no "user_id" preference is stored, and
    /// that value is sent with every points update.
    /// </summary>
    private int _userId;
    /// <summary>
    /// Holds one entry per answered question. Choosing another option in the same question
    /// overwrites its entry, so the sum never counts a question twice. Unanswered questions are
    /// simply absent.
    /// </summary>
    private Dictionary<string, int> _answers = new();

    public CarbonCalculatorPage()
    {
        InitializeComponent();
        _apiService = new ApiService();
        _userId = Preferences.Get("user_id", 0);
    }

    private void OnQuestion1Changed(object sender, EventArgs e)
    {
        // All buttons of the question go back to the plain look before the sender is highlighted,
        // so only one option per question appears selected.
        ResetButtons(Q1Walk, Q1Bike, Q1Car, Q1Public);
        if (sender is Button btn)
        {
            // The match is on the option's Arabic text (ClassId, set for the translated options;
            // else the displayed numeric text), so the answer is recorded whatever language is
            // shown, and each label here must equal it exactly. Any other text maps to 0, which
            // counts the same as an unanswered question. Each question handler works the same way.
            _answers["transport"] = (btn.ClassId ?? btn.Text) switch
            {
                "مشياً" => 0,
                "دراجة" => 0,
                "سيارة خاصة" => 130,
                "مواصلات عامة" => 24,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion2Changed(object sender, EventArgs e)
    {
        ResetButtons(Q2AC1, Q2AC2, Q2AC3, Q2AC4);
        if (sender is Button btn)
        {
            _answers["ac"] = (btn.ClassId ?? btn.Text) switch
            {
                "0-3" => 50,
                "4-6" => 100,
                "7-12" => 200,
                "+12" => 300,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion3Changed(object sender, EventArgs e)
    {
        ResetButtons(Q3S1, Q3S2, Q3S3, Q3S4);
        if (sender is Button btn)
        {
            _answers["shower"] = (btn.ClassId ?? btn.Text) switch
            {
                "أقل من 5" => 365,
                "5-10" => 730,
                "10-15" => 1095,
                "+15" => 1460,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion4Changed(object sender, EventArgs e)
    {
        ResetButtons(Q4Meat1, Q4Meat2, Q4Meat3);
        if (sender is Button btn)
        {
            _answers["meat"] = (btn.ClassId ?? btn.Text) switch
            {
                "0-1 مرات" => 300,
                "2-4 مرات" => 600,
                "يومياً" => 1000,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion5Changed(object sender, EventArgs e)
    {
        ResetButtons(Q5Recycle1, Q5Recycle2, Q5Recycle3);
        if (sender is Button btn)
        {
            _answers["recycle"] = (btn.ClassId ?? btn.Text) switch
            {
                "دائماً" => 100,
                "أحياناً" => 200,
                "نادراً" => 300,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion6Changed(object sender, EventArgs e)
    {
        ResetButtons(Q6Light1, Q6Light2, Q6Light3);
        if (sender is Button btn)
        {
            _answers["lights"] = (btn.ClassId ?? btn.Text) switch
            {
                "دائماً" => 50,
                "أحياناً" => 100,
                "نادراً" => 150,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion7Changed(object sender, EventArgs e)
    {
        ResetButtons(Q7Screen1, Q7Screen2, Q7Screen3, Q7Screen4);
        if (sender is Button btn)
        {
            _answers["screen"] = (btn.ClassId ?? btn.Text) switch
            {
                "أقل من 2" => 30,
                "2-4" => 60,
                "4-8" => 120,
                "+8" => 200,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    private void OnQuestion8Changed(object sender, EventArgs e)
    {
        ResetButtons(Q8Local1, Q8Local2, Q8Local3);
        if (sender is Button btn)
        {
            _answers["local"] = (btn.ClassId ?? btn.Text) switch
            {
                "دائماً" => 200,
                "أحياناً" => 400,
                "مستوردة" => 600,
                _ => 0
            };
            HighlightButton(btn);
        }
    }

    /// <summary>
    /// Only sets the selected look; clearing the previous selection is left to ResetButtons, which
    /// each handler calls first.
    /// </summary>
    private void HighlightButton(Button btn)
    {
        btn.BackgroundColor = AccentGreen;
        btn.TextColor = Colors.White;
    }

    private void ResetButtons(params Button[] buttons)
    {
        foreach (var btn in buttons)
        {
            btn.BackgroundColor = OptionBackground;
            btn.TextColor = DarkText;
        }
    }

    private void OnCalculateClicked(object sender, EventArgs e)
    {
        // Divides by 1000.0, not 1000, so the result keeps its fraction. Example: car 130, AC 200,
        // shower 1095, meat 600, recycle 200, lights 100, screen 120, local 400 sum to 2845,
        // giving 2.845. With no answers the sum is 0, which lands in the top tier.
        double dailyKg = _answers.Values.Sum() / 1000.0;

        // Arms are tested top to bottom, so each bound is the exclusive upper limit of its tier.
        // 2.845 fails < 2 and matches < 3, the second tier; 4.0 and above fall to the last arm.
        var (level, icon, message) = dailyKg switch
        {
            < 2 => ("بطل البيئة 🏆", "🏆", "ممتاز جداً! أنت من أفضل المدافعين عن البيئة!"),
            < 3 => ("صديق البيئة 🌟", "🌟", "جيد جداً! استمر في جهودك الرائعة"),
            < 4 => ("مبتدئ بيئي 🌱", "🌱", "يمكنك تحسين أكثر - اتبع النصائح أدناه"),
            _ => ("تحتاج تعلم أكثر 📚", "📚", "هناك الكثير لتفعله - البيئة تحتاج مساعدتك!")
        };

        ResultLevel.Text = level;
        ResultIcon.Text = icon;
        ResultMessageLabel.Text = message;
        ResultValueLabel.Text = $"{dailyKg:F2} طن CO₂";

        // Runs after the tier is chosen but reads `_answers` directly; it does not use the total.
        CreateTips(dailyKg);

        QuestionsSection.IsVisible = false;
        ResultsSection.IsVisible = true;

        // Not awaited, so the results view appears without waiting for the server. Each Calculate
        // press adds another 20 points.
        SavePointsAsync();
    }

    private void CreateTips(double footprint)
    {
        // Cleared first so pressing Calculate again does not stack old tips under new ones.
        TipsContainer.Children.Clear();

        var allTips = new List<string>();

        // Each threshold picks the higher-cost options only. Transport above 0 means car or public
        // transport, AC above 100 means the top two ranges, and shower above 730 means 10 minutes
        // or more. Meat above 600 means daily only. Missing answers add no tip.
        if (_answers.TryGetValue("transport", out int trans) && trans > 0)
            allTips.Add("✓ استخدم الدراجة أو امشِ بدلاً من السيارة");

        if (_answers.TryGetValue("ac", out int ac) && ac > 100)
            allTips.Add("✓ استخدم المكيف بحكمة وفقط عند الحاجة");

        if (_answers.TryGetValue("shower", out int shower) && shower > 730)
            allTips.Add("✓ اختصر وقت الاستحمام - كل دقيقة توفر الطاقة!");

        if (_answers.TryGetValue("meat", out int meat) && meat > 600)
            allTips.Add("✓ تناول المزيد من الخضروات والبروتينات النباتية");

        if (_answers.TryGetValue("recycle", out int recycle) && recycle > 150)
            allTips.Add("✓ افصل النفايات وأعد تدويرها - هذا ينقذ الموارد!");

        if (_answers.TryGetValue("lights", out int lights) && lights > 75)
            allTips.Add("✓ تذكر إطفاء الأنوار عند مغادرة الغرفة");

        if (_answers.TryGetValue("screen", out int screen) && screen > 90)
            allTips.Add("✓ قلل من وقت استخدام الشاشات - هذا يوفر الطاقة والصحة");

        if (_answers.TryGetValue("local", out int local) && local > 300)
            allTips.Add("✓ اشترِ المنتجات المحلية - تقليل النقل = تقليل الكربون");

        // The praise line appears only when no habit tip was added. The two closing lines below
        // are always appended.
        if (allTips.Count == 0)
            allTips.Add("✓ أنت تقوم بعمل رائع! استمر على نفس النهج 🌍");

        allTips.Add("✓ شارك معرفتك البيئية مع أصدقائك!");
        allTips.Add("✓ كل تغيير صغير يساهم في إنقاذ الكوكب!");

        foreach (var tip in allTips)
        {
            var label = new Label
            {
                Text = tip,
                TextColor = AccentTeal,
                FontSize = 13,
                Margin = new Thickness(10, 5),
                LineBreakMode = LineBreakMode.WordWrap
            };
            TipsContainer.Children.Add(label);
        }
    }

    private async Task SavePointsAsync()
    {
        try
        {
            // The local total is stored before the server call, so it remains raised even if that
            // call fails. The server receives the new total, not the 20-point increment.
            int pointsEarned = 20;
            int currentPoints = Preferences.Get("user_points", 0);
            int newPoints = currentPoints + pointsEarned;
            Preferences.Set("user_points", newPoints);
            await _apiService.UpdateUserPointsAsync(_userId, newPoints);
        }
        catch { }
    }

    /// <summary>
    /// Only navigates; points were already stored when Calculate ran.
    /// </summary>
    private async void OnClaimPointsClicked(object sender, EventArgs e)
    {
        // تم حفظ النقاط مسبقاً في SavePointsAsync
        await Shell.Current.GoToAsync("//home");
    }

    private void OnBackClicked(object sender, EventArgs e)
    {
        // Clearing the answers matters because otherwise the next Calculate would still count
        // every earlier choice. Old tips stay in the container until the next Calculate clears
        // them.
        _answers.Clear();
        ResetButtons(Q1Walk, Q1Bike, Q1Car, Q1Public);
        ResetButtons(Q2AC1, Q2AC2, Q2AC3, Q2AC4);
        ResetButtons(Q3S1, Q3S2, Q3S3, Q3S4);
        ResetButtons(Q4Meat1, Q4Meat2, Q4Meat3);
        ResetButtons(Q5Recycle1, Q5Recycle2, Q5Recycle3);
        ResetButtons(Q6Light1, Q6Light2, Q6Light3);
        ResetButtons(Q7Screen1, Q7Screen2, Q7Screen3, Q7Screen4);
        ResetButtons(Q8Local1, Q8Local2, Q8Local3);

        QuestionsSection.IsVisible = true;
        ResultsSection.IsVisible = false;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The service is released whenever the page leaves the screen, including after the Claim
        // navigation.
        _apiService?.Dispose();
    }
}
