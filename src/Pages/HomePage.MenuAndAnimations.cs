/*
 * Builds the home page's circular menu tiles, sends taps to navigation handlers, keeps the
 * horizontal menu scrolling endlessly, and plays the splash and points-earned animations. Each
 * tile's tap plays a press effect and then passes the item's ActionName to OnMenuItemTapped, which
 * usually shows a timed splash overlay without awaiting it and starts navigation at once.
 * OnMenuScrolled drives the wave animation and shifts the scroll offset by one set width near
 * either end. A points-gained event runs a coin and icon sequence on the main thread, which ends
 * with a counter that climbs up to _userPoints.
 */
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using NortaVan.Services;
using NortaVan.Models;
using Plugin.Maui.Audio;

namespace NortaVan.Pages;

public partial class HomePage : ContentPage
{
    /// <summary>
    /// Builds one menu slot: a 90×90 coloured circle holding an icon or a fallback emoji, with the
    /// title below it, inside a fixed 110×145 transparent border so every slot takes the same space
    /// in the row.
    /// </summary>
    private Border CreateMenuItemBorder(MenuItemModel item)
    {
        var circleBorder = new Border
        {
            BackgroundColor = Color.FromArgb(item.BackgroundColor),
            StrokeThickness = 0,
            WidthRequest = 90,
            HeightRequest = 90,
            StrokeShape = new Ellipse()
        };

        var tapGesture = new TapGestureRecognizer();
        // The press effect shrinks the circle to 0.9 and restores it over 100 ms each, so the
        // action starts about 200 ms after the tap.
        tapGesture.Tapped += async (s, e) =>
        {
            await circleBorder.ScaleTo(0.9, 100);
            await circleBorder.ScaleTo(1.0, 100);
            OnMenuItemTapped(item.ActionName);
        };
        circleBorder.GestureRecognizers.Add(tapGesture);

        var innerStack = new VerticalStackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // A null or empty IconSource shows the robot emoji at 48 pt instead of a 50×50 image.
        if (string.IsNullOrEmpty(item.IconSource))
        {
            innerStack.Children.Add(new Label
            {
                Text = "🤖",
                FontSize = 48,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0)
            });
        }
        else
        {
            innerStack.Children.Add(new Image
            {
                Source = item.IconSource,
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0)
            });
        }

        circleBorder.Content = innerStack;

        var menuItemStack = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 110 // Increased width to prevent text wrapping/stretching circles
        };

        menuItemStack.Children.Add(circleBorder);
        // Tail truncation keeps a long title on one line inside the 110-wide slot, so it doesn't
        // push the row wider.
        menuItemStack.Children.Add(new Label
        {
            Text = item.Title,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Black,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        });

        return new Border
        {
            BackgroundColor = Colors.Transparent,
            StrokeThickness = 0,
            WidthRequest = 110, // Allocate standard width for each item slot
            HeightRequest = 145,
            Content = menuItemStack
        };
    }

/// <summary>
/// Maps an ActionName string to a destination; an unknown name does nothing. The splash task is
/// discarded rather than awaited, so navigation starts while the overlay shows for its two seconds.
/// Profile, Nfc, Settings and Qr open without a splash.
/// </summary>
private async void OnMenuItemTapped(string actionName)
    {
        switch (actionName)
        {
            case "Articles":
                _ = ShowSplashScreen("#FF6B6B", "article_48_white_fill.png");
                OnArticlesClicked(null, null);
                break;
            // The "Tasks" name opens the carbon calculator, while "EcoTasks" goes to the Shell
            // route "tasks".
            case "Tasks":
                _ = ShowSplashScreen("#2C3E50", "carboon_calc_48_white.png");
                OnCarbonCalculatorClicked(null, null);
                break;
            case "Map":
                _ = ShowSplashScreen("#4ECDC4", "map_48_white_fill.png");
                OnMapClicked(null, null);
                break;
            case "EcoTasks":
                _ = ShowSplashScreen("#FF9800", "map_48_white_fill.png");
                await Shell.Current.GoToAsync("tasks");
                break;
            case "Store":
                _ = ShowSplashScreen("#26A69A", "gift.png");
                OnStoreClicked(null, null);
                break;
            case "Profile":
                OnProfileClicked(null, null);
                break;
            case "Games":
                _ = ShowSplashScreen("#6BCF7F", "sports_esports_48_white_fill.png");
                OnGamesPageClicked(null, null);
                break;
            case "Nfc":
                OnNfcOptionsClicked(null, null);
                break;
            case "EcoAi":
                _ = ShowSplashScreen("#F38181", "ecobot.png");
                OnEcoAiChatClicked(null, null);
                break;
            case "Partners":
                _ = ShowSplashScreen("#E91E63", "gift.png");
                await Navigation.PushAsync(new PartnersRewardsPage());
                break;
            case "LuckWheel":
                _ = ShowSplashScreen("#9C27B0", "luck_wheel.png");
                OnLuckWheelClicked(null, null);
                break;
            case "EmotionExplorer":
                _ = ShowSplashScreen("#EC407A", "emotion_wheel_icon.png");
                OnEmotionExplorerClicked(null, null);
                break;
            case "Settings":
                OnSettingsClicked(null, null);
                break;
            case "Qr":
                OnQrClicked(null, null);
                break;
        }
    }

    /// <summary>
    /// Keeps the scroll offset between half a set width and two set widths. For example, with
    /// _singleSetWidth 1000, an offset of 2050 jumps to 1050 and an offset of 400 jumps to 1400.
    /// Each jump is exactly one set width, so it looks seamless where the content repeats that set.
    /// Returns early until the set width is known.
    /// </summary>
    private async void OnMenuScrolled(object sender, ScrolledEventArgs e)
    {
        if (_isResettingScroll || _singleSetWidth == 0) return;
        
        double currentScrollX = e.ScrollX;

        if (!_isResettingScroll)
        {
            UpdateWaveAnimation(currentScrollX);
        }

        // Invisible teleport: reset scroll silently before the screen edge is ever reached
        if (currentScrollX >= _singleSetWidth * 2.0)
        {
            // The flag is raised before the non-animated jump, so the Scrolled events caused by
            // that jump return early instead of starting another jump or moving the wave.
            _isResettingScroll = true;
            await MenuScrollView.ScrollToAsync(currentScrollX - _singleSetWidth, 0, false);
            _isResettingScroll = false;
        }
        else if (currentScrollX < _singleSetWidth * 0.5)
        {
            _isResettingScroll = true;
            await MenuScrollView.ScrollToAsync(currentScrollX + _singleSetWidth, 0, false);
            _isResettingScroll = false;
        }
    }

    // ================== BOT SPLASH SCREEN ==================
    
    /// <summary>
    /// Показывает красивый splash screen с ботом при переходах между страницами
    /// </summary>
    /// <param name="backgroundColor">Цвет фона (hex)</param>
    /// <param name="imagePath">Путь к изображению</param>
    public async Task ShowSplashScreen(string backgroundColor = "#4A90E2", string imagePath = "ecobot.png")
    {
        // Shows the overlay in the given colour and image, then hides it after a fixed 2 seconds
        // whether or not navigation has finished. It does nothing if the overlay isn't loaded.
        if (SplashScreenOverlay != null)
        {
            SplashScreenOverlay.BackgroundColor = Color.FromArgb(backgroundColor);
            
            // Устанавливаем изображение, если оно указано
            if (SplashBotImage != null)
            {
                SplashBotImage.Source = imagePath;
            }
            
            SplashScreenOverlay.IsVisible = true;
            await Task.Delay(2000); // Splash screen 2 секунды
            SplashScreenOverlay.IsVisible = false;
        }
    }
    
    /// <summary>
    /// Скрывает splash screen (на случай если нужно скрыть раньше)
    /// </summary>
    public void HideSplashScreen()
    {
        // Hides the overlay at once. A ShowSplashScreen call still waiting on its delay will later
        // set it hidden again, which has no visible effect.
        if (SplashScreenOverlay != null)
        {
            SplashScreenOverlay.IsVisible = false;
        }
    }

    // ============================================

    private async void OnPointsGained(object sender, PointsAnimationService.PointsGainedEventArgs e)
    {
        // Запускаем анимацию начисления баллов
        await PlayPointsAnimation(e.Points);
    }

    /// <summary>
    /// Проигрывает анимацию начисления эко-баллов
    /// </summary>
    private async Task PlayPointsAnimation(int pointsGained)
    {
        // Assumes _userPoints already includes the gain. The whole sequence runs on the main
        // thread because it sets view properties and runs view animations.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Показываем overlay с анимацией
            PointsAnimationOverlay.IsVisible = true;
            FlyingPointsLabel.Text = $"+{pointsGained}";

            // Временно показываем старый баланс
            int oldPoints = _userPoints - pointsGained;
            // The starting balance is clamped to zero if the gain is larger than the stored total.
            if (oldPoints < 0) oldPoints = 0;
            PointsLabel.Text = $"{oldPoints}";

            try
            {
                var sound = await FileSystem.OpenAppPackageFileAsync("points_earned.mp3");
                var player = _audioManager.CreatePlayer(sound);
                // The player and the file stream are disposed only when playback ends. Any failure
                // in opening or playing the sound is ignored, so the animation runs silently.
                player.PlaybackEnded += (_, _) => { player.Dispose(); sound.Dispose(); };
                player.Play();
            }
            catch { }

            // Сбрасываем состояние монеток
            var coins = new[] { Coin1, Coin2, Coin3, Coin4, Coin5 };
            // Coins start hidden, at half size and without offset, so each run begins from the
            // same state.
            foreach (var coin in coins)
            {
                coin.Opacity = 0;
                coin.TranslationY = 0;
                coin.TranslationX = 0;
                coin.Scale = 0.5;
            }

            // Анимация монеток
            var random = new Random();
            // Select is lazy, so the coin animations only start when Task.WhenAll below enumerates
            // them, at the same time as the icon fade-in. Coin i waits i×120 ms, so the fifth coin
            // starts 480 ms after the first. Next(-80, 80) gives a drift from -80 to 79.
            var coinTasks = coins.Select(async (coin, i) =>
            {
                await Task.Delay(i * 120); // Задержка между монетками
                int randomX = random.Next(-80, 80); // Случайное рассеивание по горизонтали

                await Task.WhenAll(
                    coin.FadeTo(1, 200),
                    coin.ScaleTo(1.0, 200, Easing.CubicOut)
                );

                await Task.WhenAll(
                    coin.TranslateTo(randomX, -500, 900, Easing.CubicOut),
                    coin.FadeTo(0, 700)
                );
            });

            // Анимация иконки eco-баллов (появляется из ниже и взлетает)
            await Task.WhenAll(
                FlyingEcoIcon.FadeTo(1, 300),
                FlyingEcoIcon.ScaleTo(1.3, 300, Easing.CubicOut),
                Task.WhenAll(coinTasks)
            );

            // Анимация текста +Баллы (вылетает рядом)
            await Task.WhenAll(
                FlyingPointsLabel.FadeTo(1, 200),
                FlyingPointsLabel.ScaleTo(1.0, 200)
            );

            // Задержка перед обновлением баланса
            await Task.Delay(400);

            // Иконка и текст летят вверх в баланс
            await Task.WhenAll(
                FlyingEcoIcon.TranslateTo(0, -400, 700, Easing.CubicIn),
                FlyingEcoIcon.FadeTo(0, 500),
                FlyingPointsLabel.TranslateTo(0, -450, 700, Easing.CubicIn),
                FlyingPointsLabel.FadeTo(0, 500)
            );

            // Показываем оригинальный баланс и запускаем анимацию счётчика
            await AnimatePointsCounter(pointsGained);

            // Скрываем анимацию
            PointsAnimationOverlay.IsVisible = false;

            // Сбрасываем трансформации
            FlyingEcoIcon.TranslationY = 0;
            // Leaving the icon and label hidden at their starting position and size lets the next
            // run animate from the same state.
            FlyingEcoIcon.Opacity = 0;
            FlyingEcoIcon.Scale = 1;

            FlyingPointsLabel.TranslationY = 0;
            FlyingPointsLabel.Opacity = 0;
            FlyingPointsLabel.Scale = 1;

            foreach (var coin in coins)
            {
                coin.Opacity = 0;
                coin.TranslationY = 0;
                coin.TranslationX = 0;
                coin.Scale = 0.5;
            }
        });
    }

    /// <summary>
    /// Анимирует счётчик баллов в PointsLabel
    /// </summary>
    private async Task AnimatePointsCounter(int pointsGained)
    {
        // Counts from the old balance up to the current one in 31 steps of 50 ms, about 1.55 s in
        // total. Integer division rounds each step down, so with a start of 100 and a gain of 10,
        // step 15 shows 100 + 150/30 = 105.
        int endPoints = _userPoints;
        int startPoints = _userPoints - pointsGained;
        if (startPoints < 0) startPoints = 0;
        
        PointsLabel.Text = $"{startPoints}";

        int totalDuration = 1500; // 1.5 секунды
        int steps = 30;
        int stepDuration = totalDuration / steps;

        for (int i = 0; i <= steps; i++)
        {
            int currentPoints = startPoints + (pointsGained * i) / steps;
            PointsLabel.Text = $"{currentPoints}";
            await Task.Delay(stepDuration);
        }

        // Устанавливаем конечное значение
        _userPoints = endPoints;
        // Writes back the balance read before the loop, so the label always ends on that value
        // even if the clamped start made the count pass it.
        PointsLabel.Text = $"{_userPoints}";
    }


}
