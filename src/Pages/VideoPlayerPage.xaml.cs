using NortaVan.Models;
using NortaVan.Services;
using System.Text.Json;

namespace NortaVan.Pages;

[QueryProperty(nameof(VideoId), "videoId")]
public partial class VideoPlayerPage : ContentPage
{
    private readonly ArticleService _articleService;
    private ArticleWithQuestions? _currentVideo;
    private DateTime _startWatchingTime;
    private Timer? _progressTimer;
    private bool _videoCompleted = false;

    public int VideoId { get; set; }

    public VideoPlayerPage()
    {
        InitializeComponent();
        _articleService = new ArticleService();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadVideo();
    }

    private async Task LoadVideo()
    {
        try
        {
            ShowLoading();

            if (VideoId <= 0)
            {
                ShowError("معرف الفيديو غير صحيح");
                return;
            }

            _currentVideo = await _articleService.GetArticleWithQuestions(VideoId);

            if (_currentVideo?.Article == null)
            {
                ShowError("لم يتم العثور على الفيديو");
                return;
            }

            if (_currentVideo.Article.ContentType != "video")
            {
                ShowError("هذا المحتوى ليس فيديو");
                return;
            }

            DisplayVideo();
            LoadVideoPlayer();
            StartWatchingProgress();
        }
        catch (Exception ex)
        {
            ShowError($"خطأ في تحميل الفيديو: {ex.Message}");
        }
    }

    private void DisplayVideo()
    {
        VideoTitleLabel.Text = _currentVideo.Article.Title;
        VideoPointsLabel.Text = $"{_currentVideo.Article.Points}";

        var questionsCount = _currentVideo.Questions?.Count ?? 0;
        QuestionsCountLabel.Text = questionsCount > 0 ? $"{questionsCount} أسئلة" : "لا توجد أسئلة";

        if (questionsCount > 0)
        {
            StartQuizButton.Text = $"ابدأ الأسئلة ({questionsCount} أسئلة)";
            // A video already watched (back from its quiz) keeps its quiz open.
            StartQuizButton.IsEnabled = _videoCompleted;
        }
        else
        {
            StartQuizButton.Text = "لا توجد أسئلة متاحة";
            StartQuizButton.IsEnabled = false;
        }

        ShowContent();
    }

    private void LoadVideoPlayer()
    {
        try
        {
            if (string.IsNullOrEmpty(_currentVideo.Article.ContentData))
            {
                ShowError("بيانات الفيديو غير متوفرة");
                return;
            }

            System.Console.WriteLine($"ContentData: {_currentVideo.Article.ContentData}");
            
            var videoData = JsonSerializer.Deserialize<VideoData>(_currentVideo.Article.ContentData);
            System.Console.WriteLine($"videoId: {videoData?.videoId}");
            System.Console.WriteLine($"videoUrl: {videoData?.videoUrl}");
            
            // التحقق من النوع: رابط مباشر أو يوتوب
            string? videoUrl = null;
            
            if (!string.IsNullOrEmpty(videoData?.videoUrl) && !videoData.videoUrl.Contains("youtube") && !videoData.videoUrl.Contains("youtu.be"))
            {
                // رابط مباشر (cloudinary وغيره)
                videoUrl = videoData.videoUrl;
                System.Console.WriteLine($"Direct Video URL: {videoUrl}");
                
                // تشغيل الفيديو المباشر
                var htmlContent = $@"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta name='viewport' content='width=device-width, initial-scale=1.0'>
                        <style>
                            body {{ margin: 0; padding: 0; background-color: #000; }}
                            video {{ width: 100%; height: 100%; }}
                        </style>
                    </head>
                    <body>
                        <video controls autoplay playsinline>
                            <source src='{System.Net.WebUtility.HtmlEncode(videoUrl)}' type='video/mp4'>
                            متصفحك لا يدعم تشغيل الفيديو
                        </video>
                    </body>
                    </html>";
                
                VideoWebView.Source = new HtmlWebViewSource
                {
                    Html = htmlContent
                };
            }
            else if (!string.IsNullOrEmpty(videoData?.videoId))
            {
                // يوتوب
                videoUrl = $"https://www.youtube.com/embed/{videoData.videoId}?enablejsapi=1&rel=0&modestbranding=1";
                System.Console.WriteLine($"YouTube Embed URL: {videoUrl}");
                VideoWebView.Source = videoUrl;
            }
            else
            {
                ShowError("رابط الفيديو غير صحيح");
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"LoadVideoPlayer Error: {ex.Message}");
            ShowError($"خطأ في تحميل مشغل الفيديو: {ex.Message}");
        }
    }

    private void StartWatchingProgress()
    {
        _startWatchingTime = DateTime.Now;

        _progressTimer?.Dispose();
        _progressTimer = new Timer(UpdateWatchingProgress, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
    }

    private void UpdateWatchingProgress(object state)
    {
        try
        {
            if (_videoCompleted) return;

            var watchTime = DateTime.Now - _startWatchingTime;
            var estimatedVideoLength = TimeSpan.FromMinutes(1);
            var progress = Math.Min(1.0, watchTime.TotalSeconds / estimatedVideoLength.TotalSeconds);

            Device.BeginInvokeOnMainThread(() =>
            {
                WatchProgressBar.Progress = progress;
                WatchProgressLabel.Text = $"{Math.Round(progress * 100)}%";

                if (progress >= 0.9 && !_videoCompleted)
                {
                    _videoCompleted = true;
                    EnableQuizButton();
                }
            });
        }
        catch
        {
        }
    }

    private void EnableQuizButton()
    {
        StartQuizButton.BackgroundColor = Color.FromArgb("#43A047");
        StartQuizButton.TextColor = Color.FromArgb("#FFFFFF");
        StartQuizButton.IsEnabled = true;
    }

    protected override bool OnBackButtonPressed()
    {
        // Fullscreen (Landscape) -> Back works as a toggle button too
        if (_isFullscreen)
        {
            OnFullscreenClicked(null, null);
            return true; // منع الرجوع
        }
        
        // في الوضع العمودي يسمح بالرجوع الطبيعي
        return base.OnBackButtonPressed();
    }
    bool _isFullscreen = false;
    private void OnFullscreenClicked(object sender, EventArgs e)
    {
        _isFullscreen = !_isFullscreen;
        
        if (_isFullscreen)
        {
            // الانتقال إلى وضع ملء الشاشة (Landscape)
            Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = true;
            
            Shell.SetNavBarIsVisible(this, false);
            
            // إخفاء كل شيء
            foreach (var child in ((Grid)Content).Children)
            {
                if (child is View view)
                    view.IsVisible = false;
            }
            
            // عرض الفيديو في ملء الشاشة فقط
            VideoWebView.IsVisible = true;
            VideoWebView.HeightRequest = -1;
            VideoWebView.VerticalOptions = LayoutOptions.Fill;
            VideoWebView.HorizontalOptions = LayoutOptions.Fill;
            
            // خلفية سوداء
            BackgroundColor = Colors.Black;
            
            #if ANDROID
            // طلب الدوران الأفقي من النظام
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
            #endif
        }
        else
        {
            Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = false;
            
            Shell.SetNavBarIsVisible(this, true);
            
            // عرض كل شيء
            foreach (var child in ((Grid)Content).Children)
            {
                if (child is View view)
                    view.IsVisible = true;
            }
            
            // إرجاع حجم الفيديو
            VideoWebView.HeightRequest = 250;
            VideoWebView.VerticalOptions = LayoutOptions.Fill;
            
            // خلفية عادية
            BackgroundColor = Color.FromArgb("#F0F8F0");
            
            // تحديث العناصر
            LoadingSection.IsVisible = false;
            ErrorSection.IsVisible = false;
            MainScrollView.IsVisible = true;
            
            #if ANDROID
            // طلب الدوران العمودي من النظام
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            #endif
        }
    }

    private void OnVideoNavigating(object sender, WebNavigatingEventArgs e)
    {
        // No-op: letting any web URL inside the embed load without blocking.
        // Video completion is tracked by the local timer, not by URL matching.
    }

    private void OnVideoNavigated(object sender, WebNavigatedEventArgs e)
    {
        if (e.Result == WebNavigationResult.Success)
        {
            System.Console.WriteLine("Video loaded successfully");
        }
    }

    private async void OnStartQuizClicked(object sender, EventArgs e)
    {
        try
        {
            if (_currentVideo?.Questions == null || _currentVideo.Questions.Count == 0)
            {
                await DisplayAlert("تنبيه", "لا توجد أسئلة متاحة لهذا الفيديو", "موافق");
                return;
            }

            _progressTimer?.Dispose();

            var questionsJson = JsonSerializer.Serialize(_currentVideo.Questions);
            var articleJson = JsonSerializer.Serialize(_currentVideo.Article);

            await Shell.Current.GoToAsync($"articlequiz?articleInfo={Uri.EscapeDataString(articleJson)}&questions={Uri.EscapeDataString(questionsJson)}");
        }
        catch (Exception ex)
        {
            await DisplayAlert("خطأ", ex.Message, "موافق");
        }
    }

    private async void OnRetryClicked(object sender, EventArgs e)
    {
        await LoadVideo();
    }

    private void ShowLoading()
    {
        LoadingSection.IsVisible = true;
        ErrorSection.IsVisible = false;
        MainScrollView.IsVisible = false;
    }

    private void ShowContent()
    {
        LoadingSection.IsVisible = false;
        ErrorSection.IsVisible = false;
        MainScrollView.IsVisible = true;
    }

    private void ShowError(string message)
    {
        LoadingSection.IsVisible = false;
        ErrorSection.IsVisible = true;
        MainScrollView.IsVisible = false;
        ErrorLabel.Text = message;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _progressTimer?.Dispose();
        _articleService?.Dispose();
    }
}
