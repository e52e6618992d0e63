/*
 * Builds the home page in code as a three-row grid: a header with avatar, greeting and points, a
 * scrolling body with steps, weather and recent activities, and a horizontal menu bar. A splash
 * overlay and a coin overlay span all three rows. Controls are kept in fields so other parts of
 * the page can fill them in later, and caption labels bind to translation keys so they follow
 * language changes.
 */
using NortaVan.Services;
using NortaVan.Models;
using System.Net.Http.Json;
using System.Timers; // تحديد النوع الافتراضي لـ Timer
using Timer = System.Timers.Timer; // دائماً استخدم هذا في بداية الملف
using NortaVan.Helpers;
using Microsoft.Maui.Controls.Xaml;

namespace NortaVan.Pages
{
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// Null until a timer is created; the alias makes this System.Timers.Timer, whose Elapsed
        /// event runs off the UI thread.
        /// </summary>
        private Timer? _refreshTimer;
        private HttpClient _httpClient;
        private bool _isLoadingData = false;
        private readonly IFileSaverService _fileSaverService;

        // عناصر الواجهة
        private Grid SplashScreenOverlay;
        private Image SplashBotImage;
        /// <summary>
        /// The coin overlay is input-transparent, so taps reach the page underneath while the coins
        /// animate.
        /// </summary>
        private Grid PointsAnimationOverlay;
        private Image Coin1;
        private Image Coin2;
        private Image Coin3;
        private Image Coin4;
        private Image Coin5;
        private Image FlyingEcoIcon;
        private Label FlyingPointsLabel;
        private Border AvatarBorder;
        /// <summary>
        /// The avatar is shown in a WebView that ignores input, so taps fall to the border's
        /// gesture and open the profile; the placeholder image starts hidden.
        /// </summary>
        private WebView AvatarWebView;
        private Image AvatarPlaceholderImage;
        private Label WelcomeLabel;
        private Label LevelLabel;
        private Label CityLabel;
        private Label PointsLabel;
        private Label StepsCountLabel;
        private Image WeatherIconImage;
        private Label TemperatureLabel;
        private Label WeatherCityLabel;
        private StackLayout ActivitiesContainer;
        private Border LoadingBorder;
        private Border NoActivitiesBorder;
        /// <summary>
        /// Starts hidden, like NoActivitiesBorder, until there are activities to show.
        /// </summary>
        private Button ViewAllActivitiesButton;
        /// <summary>
        /// A horizontal menu scroller with its scroll bar hidden; scrolling raises OnMenuScrolled.
        /// </summary>
        private ScrollView MenuScrollView;
        private HorizontalStackLayout MenuItemsContainer;

        /// <summary>
        /// The file saver is optional and may be null, so code that uses _fileSaverService must
        /// handle that case. The page always starts through HomePage(), which builds the page and
        /// loads the user, the steps, the menu and the weather; the app's services pick this
        /// longer constructor.
        /// </summary>
        public HomePage(IFileSaverService fileSaverService = null) : this()
        {
            // Each page instance creates its own HttpClient and sets the 30-second timeout before
            // making any request.
            _httpClient = new HttpClient();
            _fileSaverService = fileSaverService;

            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Builds the whole page in code: the splash overlay (ZIndex 999) and coin overlay (ZIndex
        /// 998) span all three rows so they draw above the header, content and menu.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "إيكو باسبورت";
            BackgroundColor = Color.FromArgb("#F8F9FA");

            var rootGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            // شاشة البداية
            SplashBotImage = new Image
            {
                Source = ImageSource.FromFile("ecobot.png"),
                WidthRequest = 200,
                HeightRequest = 200,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            SplashScreenOverlay = new Grid
            {
                BackgroundColor = Color.FromArgb("#4A90E2"),
                Padding = new Thickness(0),
                ZIndex = 999,
                IsVisible = false,
                Children = { SplashBotImage }
            };
            Grid.SetRow(SplashScreenOverlay, 0);
            Grid.SetRowSpan(SplashScreenOverlay, 3);
            rootGrid.Children.Add(SplashScreenOverlay);

            // طبقة حركة النقاط
            Coin1 = CreateCoin(55, LayoutOptions.Start, new Thickness(60, 0, 0, 200));
            Coin2 = CreateCoin(45, LayoutOptions.Center, new Thickness(0, 0, 0, 180));
            Coin3 = CreateCoin(50, LayoutOptions.End, new Thickness(0, 0, 60, 220));
            Coin4 = CreateCoin(40, LayoutOptions.Start, new Thickness(130, 0, 0, 160));
            Coin5 = CreateCoin(48, LayoutOptions.End, new Thickness(0, 0, 120, 190));
            FlyingEcoIcon = new Image
            {
                Source = ImageSource.FromFile("eco_coin.png"),
                WidthRequest = 80,
                HeightRequest = 80,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Opacity = 0
            };
            FlyingPointsLabel = new Label
            {
                FontSize = 32,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#4CAF50"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Opacity = 0,
                Margin = new Thickness(0, 100, 0, 0)
            };
            PointsAnimationOverlay = new Grid
            {
                BackgroundColor = Colors.Transparent,
                ZIndex = 998,
                IsVisible = false,
                InputTransparent = true,
                Children = { Coin1, Coin2, Coin3, Coin4, Coin5, FlyingEcoIcon, FlyingPointsLabel }
            };
            Grid.SetRow(PointsAnimationOverlay, 0);
            Grid.SetRowSpan(PointsAnimationOverlay, 3);
            rootGrid.Children.Add(PointsAnimationOverlay);

            // رأس الصفحة: الصورة والترحيب والنقاط
            AvatarWebView = new WebView
            {
                HeightRequest = 70,
                WidthRequest = 70,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                IsVisible = true,
                InputTransparent = true
            };
            AvatarPlaceholderImage = new Image
            {
                Source = ImageSource.FromFile("eco_symbol.png"),
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            AvatarBorder = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 2,
                Stroke = new SolidColorBrush(Color.FromArgb("#4CAF50")),
                WidthRequest = 80,
                HeightRequest = 80,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(40) },
                Content = new Grid { Children = { AvatarWebView, AvatarPlaceholderImage } }
            };
            var profileTap = new TapGestureRecognizer();
            profileTap.Tapped += OnProfileClicked;
            AvatarBorder.GestureRecognizers.Add(profileTap);
            Grid.SetColumn(AvatarBorder, 0);

            WelcomeLabel = new Label
            {
                Text = string.Empty,
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#2E7D32")
            };
            LevelLabel = new Label
            {
                Text = string.Empty,
                FontSize = 14,
                TextColor = Color.FromArgb("#666666")
            };
            CityLabel = new Label
            {
                Text = string.Empty,
                FontSize = 12,
                TextColor = Color.FromArgb("#999999")
            };
            var userInfoStack = new StackLayout
            {
                Spacing = 5,
                VerticalOptions = LayoutOptions.Center,
                Children = { WelcomeLabel, LevelLabel, CityLabel }
            };
            Grid.SetColumn(userInfoStack, 1);

            PointsLabel = new Label
            {
                Text = "0",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center
            };
            var pointsBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#4CAF50"),
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(15) },
                Padding = new Thickness(14, 14),
                Content = new StackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Image
                        {
                            Source = ImageSource.FromFile("eco_symbol.png"),
                            WidthRequest = 50,
                            HeightRequest = 50,
                            HorizontalOptions = LayoutOptions.Center
                        },
                        PointsLabel
                    }
                }
            };
            Grid.SetColumn(pointsBorder, 2);

            var headerGrid = new Grid
            {
                ColumnSpacing = 15,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children = { AvatarBorder, userInfoStack, pointsBorder }
            };
            var headerBorder = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = new Thickness(20),
                Margin = new Thickness(10, 10, 10, 0),
                MaximumWidthRequest = 600,
                HorizontalOptions = LayoutOptions.Center,
                Shadow = CreateCardShadow(),
                Content = headerGrid
            };
            Grid.SetRow(headerBorder, 0);
            rootGrid.Children.Add(headerBorder);

            // الخطوات والطقس
            StepsCountLabel = new Label
            {
                Text = "0",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#2196F3"),
                HorizontalOptions = LayoutOptions.Center
            };
            var stepsCaption = new Label
            {
                FontSize = 12,
                TextColor = Color.FromArgb("#666666"),
                HorizontalOptions = LayoutOptions.Center
            };
            stepsCaption.SetBinding(Label.TextProperty, Translate("Home_Steps"));
            var stepsStack = new StackLayout
            {
                Spacing = 5,
                Children =
                {
                    CreateStatIconBorder("#2196F3", new Image
                    {
                        Source = ImageSource.FromFile("step.png"),
                        WidthRequest = 35,
                        HeightRequest = 35,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }),
                    StepsCountLabel,
                    stepsCaption
                }
            };
            Grid.SetColumn(stepsStack, 0);

            WeatherIconImage = new Image
            {
                Source = ImageSource.FromFile("partly_cloudy.png"),
                WidthRequest = 35,
                HeightRequest = 35,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            TemperatureLabel = new Label
            {
                Text = "--°",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#FF9800"),
                HorizontalOptions = LayoutOptions.Center
            };
            WeatherCityLabel = new Label
            {
                Text = "الطقس",
                FontSize = 12,
                TextColor = Color.FromArgb("#666666"),
                HorizontalOptions = LayoutOptions.Center
            };
            var weatherStack = new StackLayout
            {
                Spacing = 5,
                Children =
                {
                    CreateStatIconBorder("#FF9800", WeatherIconImage),
                    TemperatureLabel,
                    WeatherCityLabel
                }
            };
            Grid.SetColumn(weatherStack, 1);

            var statsBorder = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = new Thickness(20),
                Shadow = CreateCardShadow(),
                Content = new StackLayout
                {
                    Spacing = 15,
                    Children =
                    {
                        new Grid
                        {
                            ColumnSpacing = 15,
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = GridLength.Star },
                                new ColumnDefinition { Width = GridLength.Star }
                            },
                            Children = { stepsStack, weatherStack }
                        }
                    }
                }
            };

            // آخر الأنشطة
            var recentActivitiesTitle = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#333333")
            };
            recentActivitiesTitle.SetBinding(Label.TextProperty, Translate("Home_RecentActivities"));

            var loadingIcon = new Label
            {
                Text = "⏳",
                FontSize = 24,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(loadingIcon, 0);
            var loadingText = new Label
            {
                FontSize = 14,
                TextColor = Color.FromArgb("#666666"),
                VerticalOptions = LayoutOptions.Center
            };
            loadingText.SetBinding(Label.TextProperty, Translate("Home_LoadingActivities"));
            Grid.SetColumn(loadingText, 1);
            LoadingBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#F5F5F5"),
                StrokeThickness = 0,
                Padding = new Thickness(15),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
                Content = new Grid
                {
                    ColumnSpacing = 10,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Star }
                    },
                    Children = { loadingIcon, loadingText }
                }
            };

            var noActivitiesIcon = new Label
            {
                Text = "📝",
                FontSize = 24,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(noActivitiesIcon, 0);
            var startJourneyLabel = new Label
            {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#000000")
            };
            startJourneyLabel.SetBinding(Label.TextProperty, Translate("Home_StartJourney"));
            var startJourneyDescLabel = new Label
            {
                FontSize = 12,
                TextColor = Color.FromArgb("#666666")
            };
            startJourneyDescLabel.SetBinding(Label.TextProperty, Translate("Home_StartJourneyDesc"));
            var startJourneyStack = new StackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center,
                Children = { startJourneyLabel, startJourneyDescLabel }
            };
            Grid.SetColumn(startJourneyStack, 1);
            NoActivitiesBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#F0F4FF"),
                StrokeThickness = 0,
                Padding = new Thickness(15),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
                IsVisible = false,
                Content = new Grid
                {
                    ColumnSpacing = 10,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Star }
                    },
                    Children = { noActivitiesIcon, startJourneyStack }
                }
            };

            ActivitiesContainer = new StackLayout
            {
                Spacing = 10,
                Children = { LoadingBorder, NoActivitiesBorder }
            };

            ViewAllActivitiesButton = new Button
            {
                IsVisible = false,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#000000"),
                BackgroundColor = Colors.Transparent,
                BorderWidth = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };
            ViewAllActivitiesButton.SetBinding(Button.TextProperty, Translate("Home_ViewAll"));
            ViewAllActivitiesButton.Clicked += OnViewAllActivitiesClicked;

            var activitiesBorder = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = new Thickness(20),
                Shadow = CreateCardShadow(),
                Content = new StackLayout
                {
                    Spacing = 15,
                    Children = { recentActivitiesTitle, ActivitiesContainer, ViewAllActivitiesButton }
                }
            };

            var contentScrollView = new ScrollView
            {
                Padding = new Thickness(10, 10, 10, 0),
                Content = new StackLayout
                {
                    Spacing = 20,
                    MaximumWidthRequest = 600,
                    HorizontalOptions = LayoutOptions.Fill,
                    Children = { statsBorder, activitiesBorder }
                }
            };
            Grid.SetRow(contentScrollView, 1);
            rootGrid.Children.Add(contentScrollView);

            // القائمة السفلية
            MenuItemsContainer = new HorizontalStackLayout
            {
                HeightRequest = 150,
                Spacing = 25,
                VerticalOptions = LayoutOptions.Center
            };
            MenuScrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Content = MenuItemsContainer
            };
            MenuScrollView.Scrolled += OnMenuScrolled;

            var menuBorder = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 1,
                Stroke = new SolidColorBrush(Color.FromArgb("#E0E0E0")),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(20, 20, 0, 0) },
                Padding = new Thickness(15, 20),
                Margin = new Thickness(0),
                MaximumWidthRequest = 600,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 180,
                Content = MenuScrollView
            };
            Grid.SetRow(menuBorder, 2);
            rootGrid.Children.Add(menuBorder);

            Content = rootGrid;
        }

        /// <summary>
        /// Coins start fully transparent and are anchored to the bottom; the bottom margin sets how
        /// high each one sits before animating.
        /// </summary>
        private static Image CreateCoin(double size, LayoutOptions horizontalOptions, Thickness margin)
        {
            return new Image
            {
                Source = ImageSource.FromFile("eco_coin.png"),
                WidthRequest = size,
                HeightRequest = size,
                Opacity = 0,
                HorizontalOptions = horizontalOptions,
                VerticalOptions = LayoutOptions.End,
                Margin = margin
            };
        }

        private static Border CreateStatIconBorder(string colorHex, View content)
        {
            // Makes a 60×60 coloured, rounded tile that holds a stat icon; colorHex must be a hex
            // string that Color.FromArgb accepts.
            return new Border
            {
                BackgroundColor = Color.FromArgb(colorHex),
                WidthRequest = 60,
                HeightRequest = 60,
                StrokeThickness = 0,
                HorizontalOptions = LayoutOptions.Center,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
                Content = content
            };
        }

        /// <summary>
        /// Each card gets its own Shadow instance rather than sharing one object.
        /// </summary>
        private static Shadow CreateCardShadow()
        {
            return new Shadow
            {
                Brush = Brush.LightGray,
                Offset = new Point(0, 2),
                Radius = 4,
                Opacity = 0.2f
            };
        }

        private static BindingBase Translate(string key)
        {
            // ProvideValue is called with a null service provider, so TranslateExtension must not
            // use it; the returned binding is applied with SetBinding on each label.
            return new TranslateExtension { Key = key }.ProvideValue(null!);
        }
    }
}
