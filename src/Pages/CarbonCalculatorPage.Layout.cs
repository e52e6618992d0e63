/*
 * Builds the carbon calculator page in code: eight question cards of option buttons, a calculate
 * button, and a hidden results card with tips and buttons to claim points and go back. Labels bind
 * through TranslateExtension so they follow language changes, while range options show fixed
 * numeric text. Translated options also store their Arabic wording in ClassId, so each question's
 * click handler can match one answer text whatever the display language.
 */
namespace NortaVan.Pages;

public partial class CarbonCalculatorPage : ContentPage
{
    /// <summary>
    /// Shared colours for option buttons and result text, created once for the page type.
    /// </summary>
    static readonly Color OptionBackground = Color.FromArgb("#ECF0F1");
    static readonly Color DarkText = Color.FromArgb("#2C3E50");
    static readonly Color AccentGreen = Color.FromArgb("#27AE60");
    static readonly Color AccentTeal = Color.FromArgb("#16A085");

    /// <summary>
    /// These controls are assigned only in InitializeComponent, so they are null until it has run.
    /// </summary>
    StackLayout QuestionsSection;
    Button Q1Walk;
    Button Q1Bike;
    Button Q1Car;
    Button Q1Public;
    Button Q2AC1;
    Button Q2AC2;
    Button Q2AC3;
    Button Q2AC4;
    Button Q3S1;
    Button Q3S2;
    Button Q3S3;
    Button Q3S4;
    Button Q4Meat1;
    Button Q4Meat2;
    Button Q4Meat3;
    Button Q5Recycle1;
    Button Q5Recycle2;
    Button Q5Recycle3;
    Button Q6Light1;
    Button Q6Light2;
    Button Q6Light3;
    Button Q7Screen1;
    Button Q7Screen2;
    Button Q7Screen3;
    Button Q7Screen4;
    Button Q8Local1;
    Button Q8Local2;
    Button Q8Local3;
    StackLayout ResultsSection;
    Label ResultIcon;
    Label ResultLevel;
    Label ResultValueLabel;
    Label ResultMessageLabel;
    VerticalStackLayout TipsContainer;

    /// <summary>
    /// Must run before any question or result field is used; the main heading is fixed Arabic text
    /// rather than a binding.
    /// </summary>
    void InitializeComponent()
    {
        SetBinding(TitleProperty, Translate("Carbon_Title"));
        BackgroundColor = Color.FromArgb("#F5F9F0");

        var root = new VerticalStackLayout { Spacing = 15, Padding = new Thickness(20) };

        root.Children.Add(new Label
        {
            Text = "حاسبة البصمة الكربونية",
            TextColor = Color.FromArgb("#1E8449"),
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        });

        var subtitle = new Label
        {
            TextColor = Color.FromArgb("#5D6D7E"),
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 15)
        };
        subtitle.SetBinding(Label.TextProperty, Translate("Carbon_Subtitle"));
        root.Children.Add(subtitle);

        QuestionsSection = new StackLayout { Spacing = 20 };

        // السؤال الأول: وسيلة التنقل
        Q1Walk = TranslatedOption("Carbon_Q1_Walk", 0, OnQuestion1Changed, 0);
        Q1Bike = TranslatedOption("Carbon_Q1_Bike", 1, OnQuestion1Changed, 0);
        Q1Car = TranslatedOption("Carbon_Q1_Car", 0, OnQuestion1Changed, 1);
        Q1Public = TranslatedOption("Carbon_Q1_Bus", 1, OnQuestion1Changed, 1);
        var q1Grid = OptionsGrid(2, Q1Walk, Q1Bike, Q1Car, Q1Public);
        q1Grid.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto));
        q1Grid.RowSpacing = 8;
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q1", q1Grid));

        Q2AC1 = TextOption("0-3", 0, OnQuestion2Changed);
        Q2AC2 = TextOption("4-6", 1, OnQuestion2Changed);
        Q2AC3 = TextOption("7-12", 2, OnQuestion2Changed);
        Q2AC4 = TextOption("+12", 3, OnQuestion2Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q2", OptionsGrid(4, Q2AC1, Q2AC2, Q2AC3, Q2AC4)));

        Q3S1 = TranslatedOption("Carbon_Q3_Short", 0, OnQuestion3Changed);
        Q3S2 = TextOption("5-10", 1, OnQuestion3Changed);
        Q3S3 = TextOption("10-15", 2, OnQuestion3Changed);
        Q3S4 = TextOption("+15", 3, OnQuestion3Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q3", OptionsGrid(4, Q3S1, Q3S2, Q3S3, Q3S4)));

        Q4Meat1 = TranslatedOption("Carbon_Q4_A", 0, OnQuestion4Changed);
        Q4Meat2 = TranslatedOption("Carbon_Q4_B", 1, OnQuestion4Changed);
        Q4Meat3 = TranslatedOption("Carbon_Q4_C", 2, OnQuestion4Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q4", OptionsGrid(3, Q4Meat1, Q4Meat2, Q4Meat3)));

        Q5Recycle1 = TranslatedOption("Carbon_Q5_Always", 0, OnQuestion5Changed);
        Q5Recycle2 = TranslatedOption("Carbon_Q5_Sometimes", 1, OnQuestion5Changed);
        Q5Recycle3 = TranslatedOption("Carbon_Q5_Rarely", 2, OnQuestion5Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q5", OptionsGrid(3, Q5Recycle1, Q5Recycle2, Q5Recycle3)));

        Q6Light1 = TranslatedOption("Carbon_Q5_Always", 0, OnQuestion6Changed);
        Q6Light2 = TranslatedOption("Carbon_Q5_Sometimes", 1, OnQuestion6Changed);
        Q6Light3 = TranslatedOption("Carbon_Q5_Rarely", 2, OnQuestion6Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q6", OptionsGrid(3, Q6Light1, Q6Light2, Q6Light3)));

        Q7Screen1 = TranslatedOption("Carbon_Q7_Short", 0, OnQuestion7Changed);
        Q7Screen2 = TextOption("2-4", 1, OnQuestion7Changed);
        Q7Screen3 = TextOption("4-8", 2, OnQuestion7Changed);
        Q7Screen4 = TextOption("+8", 3, OnQuestion7Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q7", OptionsGrid(4, Q7Screen1, Q7Screen2, Q7Screen3, Q7Screen4)));

        Q8Local1 = TranslatedOption("Carbon_Q5_Always", 0, OnQuestion8Changed);
        Q8Local2 = TranslatedOption("Carbon_Q5_Sometimes", 1, OnQuestion8Changed);
        Q8Local3 = TranslatedOption("Carbon_Q8_Imported", 2, OnQuestion8Changed);
        QuestionsSection.Children.Add(QuestionCard("Carbon_Q8", OptionsGrid(3, Q8Local1, Q8Local2, Q8Local3)));

        root.Children.Add(QuestionsSection);

        var calculateButton = new Button
        {
            BackgroundColor = AccentGreen,
            TextColor = Colors.White,
            FontSize = 16,
            HeightRequest = 50,
            CornerRadius = 25,
            Margin = new Thickness(0, 20, 0, 15)
        };
        calculateButton.SetBinding(Button.TextProperty, Translate("Carbon_Calculate"));
        calculateButton.Clicked += OnCalculateClicked;
        root.Children.Add(calculateButton);

        // قسم النتائج
        ResultsSection = new StackLayout { IsVisible = false, Spacing = 15 };

        ResultIcon = new Label
        {
            Text = "🌟",
            FontSize = 60,
            HorizontalOptions = LayoutOptions.Center
        };

        ResultLevel = new Label
        {
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = AccentTeal,
            HorizontalOptions = LayoutOptions.Center
        };
        ResultLevel.SetBinding(Label.TextProperty, Translate("Carbon_Result"));

        ResultValueLabel = new Label
        {
            FontSize = 28,
            FontAttributes = FontAttributes.Bold,
            TextColor = AccentGreen,
            HorizontalOptions = LayoutOptions.Center
        };
        ResultValueLabel.SetBinding(Label.TextProperty, Translate("Carbon_CO2"));

        ResultMessageLabel = new Label
        {
            TextColor = DarkText,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        ResultMessageLabel.SetBinding(Label.TextProperty, Translate("Carbon_Message"));

        var divider = new BoxView
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#A3E4D7"),
            HorizontalOptions = LayoutOptions.Fill
        };

        var tipsTitle = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = AccentTeal
        };
        tipsTitle.SetBinding(Label.TextProperty, Translate("Carbon_Tips"));

        TipsContainer = new VerticalStackLayout { Spacing = 8 };

        var claimButton = new Button
        {
            BackgroundColor = AccentGreen,
            TextColor = Colors.White,
            FontSize = 16,
            CornerRadius = 25,
            HeightRequest = 50,
            Margin = new Thickness(0, 10, 0, 0)
        };
        claimButton.SetBinding(Button.TextProperty, Translate("Carbon_GetPoints"));
        claimButton.Clicked += OnClaimPointsClicked;

        var backButton = new Button
        {
            BackgroundColor = Color.FromArgb("#2980B9"),
            TextColor = Colors.White,
            FontSize = 14,
            CornerRadius = 20,
            Margin = new Thickness(0, 5, 0, 0)
        };
        backButton.SetBinding(Button.TextProperty, Translate("Carbon_Back"));
        backButton.Clicked += OnBackClicked;

        var resultsContent = new VerticalStackLayout
        {
            Spacing = 15,
            Children =
            {
                ResultIcon,
                ResultLevel,
                ResultValueLabel,
                ResultMessageLabel,
                divider,
                tipsTitle,
                TipsContainer,
                claimButton,
                backButton
            }
        };

        ResultsSection.Children.Add(new Frame
        {
            BackgroundColor = Color.FromArgb("#E8F8F5"),
            CornerRadius = 15,
            HasShadow = true,
            Padding = new Thickness(15),
            Content = resultsContent
        });

        root.Children.Add(ResultsSection);

        Content = new ScrollView { Content = root };
    }

    static BindingBase Translate(string key)
    {
        // The markup extension is called with a null service provider, so this only works while
        // TranslateExtension ignores its provider.
        return new NortaVan.Helpers.TranslateExtension { Key = key }.ProvideValue(null!);
    }

    /// <summary>
    /// Binds the question text to its resource key and stacks it above its options grid inside a
    /// white, shadowed card.
    /// </summary>
    static Frame QuestionCard(string key, Grid options)
    {
        var question = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = DarkText
        };
        question.SetBinding(Label.TextProperty, Translate(key));

        return new Frame
        {
            BackgroundColor = Colors.White,
            CornerRadius = 10,
            Padding = new Thickness(15),
            HasShadow = true,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { question, options }
            }
        };
    }

    /// <summary>
    /// Buttons must already carry their Grid row and column. Only the columns are created here, so
    /// callers whose buttons use row 1 must add their own row definitions, as question one does.
    /// </summary>
    static Grid OptionsGrid(int columns, params Button[] buttons)
    {
        // Example: columns 4 with four buttons in row 0 gives four equal columns, while question
        // one passes 2 and adds two rows for its 2×2 layout.
        var definitions = new ColumnDefinition[columns];
        // Star widths split the row evenly, so `columns` should equal the number of options in a
        // row.
        for (int i = 0; i < columns; i++)
            definitions[i] = new ColumnDefinition(GridLength.Star);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(definitions),
            ColumnSpacing = 8
        };

        // Buttons are added in argument order, but their positions come from their attached Grid
        // values.
        foreach (var button in buttons)
            grid.Children.Add(button);

        return grid;
    }

    static Button OptionButton(int column, EventHandler clicked, int row)
    {
        var button = new Button
        {
            BackgroundColor = OptionBackground,
            TextColor = DarkText,
            CornerRadius = 8,
            FontSize = 12
        };
        // Row and column are attached properties, so they stay on the button until OptionsGrid
        // adds it to a grid.
        Grid.SetColumn(button, column);
        Grid.SetRow(button, row);
        // All options of one question share a single handler, so the sending button is what tells
        // the answers apart.
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// The literal text shown is a numeric range and is not translated.
    /// </summary>
    static Button TextOption(string text, int column, EventHandler clicked)
    {
        // Range options always sit in row 0 and get no ClassId, so their answer is their Text.
        var button = OptionButton(column, clicked, 0);
        button.Text = text;
        return button;
    }

    // النص العربي لكل خيار مترجم، كما في معالجات الأسئلة
    static readonly Dictionary<string, string> ArabicAnswers = new()
    {
        ["Carbon_Q1_Walk"] = "مشياً", ["Carbon_Q1_Bike"] = "دراجة", ["Carbon_Q1_Car"] = "سيارة خاصة", ["Carbon_Q1_Bus"] = "مواصلات عامة",
        ["Carbon_Q3_Short"] = "أقل من 5", ["Carbon_Q7_Short"] = "أقل من 2",
        ["Carbon_Q4_A"] = "0-1 مرات", ["Carbon_Q4_B"] = "2-4 مرات", ["Carbon_Q4_C"] = "يومياً",
        ["Carbon_Q5_Always"] = "دائماً", ["Carbon_Q5_Sometimes"] = "أحياناً", ["Carbon_Q5_Rarely"] = "نادراً",
        ["Carbon_Q8_Imported"] = "مستوردة"
    };

    /// <summary>
    /// Row defaults to 0. Only the 2×2 transport question places buttons in row 1.
    /// </summary>
    static Button TranslatedOption(string key, int column, EventHandler clicked, int row = 0)
    {
        var button = OptionButton(column, clicked, row);
        button.SetBinding(Button.TextProperty, Translate(key));
        // معالجات الأسئلة تطابق النص العربي للخيار، فتُسجَّل الإجابة أياً كانت لغة العرض
        button.ClassId = ArabicAnswers[key];
        return button;
    }

}
