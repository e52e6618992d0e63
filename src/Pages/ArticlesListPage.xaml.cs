/*
 * Loads the active articles from ArticleService each time the page appears or refresh is pressed,
 * keeps only text and video items, and for a signed-in user asks ApiService about each item's
 * progress so that completed items are left out. Remaining items become ArticleViewModel rows in
 * one ObservableCollection, which is bound to the collection view once in the constructor, so
 * reloads only clear and refill it. Four Show methods switch which of the loading, empty, error
 * and list sections is visible. Tapping a row navigates through Shell to a video or reader route
 * carrying the item's id.
 */
using System.Collections.ObjectModel;
using NortaVan.Helpers;
using NortaVan.Models;
using NortaVan.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace NortaVan.Pages;

public partial class ArticlesListPage : ContentPage
{
    // Services
    private readonly ArticleService _articleService;
    private readonly ApiService _apiService;

    // Data
    private ObservableCollection<ArticleViewModel> _articles;

    public ArticlesListPage()
    {
        InitializeComponent();

        _articleService = new ArticleService();
        _apiService = new ApiService();
        _articles = new ObservableCollection<ArticleViewModel>();
        // Because binding happens once here, LoadArticles must change _articles in place rather
        // than replace it, or the view would keep showing the old collection.
        ArticlesCollectionView.ItemsSource = _articles;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so coming back from a reader or video page reloads the list
        // and checks completion again.
        await LoadArticles();
    }

    private async Task LoadArticles()
    {
        try
        {
            ShowLoading();

            var articles = await _articleService.GetActiveArticles();
            // Preferences returns 0 when no user_id is stored; the userId > 0 test below then
            // skips every completion check and lists all text and video items.
            var userId = Preferences.Get("user_id", 0);

            // Clearing happens only after the fetch succeeds; if GetActiveArticles throws, the
            // previous rows stay in the collection while the error section hides them.
            _articles.Clear();

            // Completion is awaited one article at a time, so load time grows with the number of
            // text and video items.
            foreach (var article in articles)
            {
                // فلترة المحتوى: المقالات النصية والفيديوهات فقط (بدون اختبارات)
                if (article.ContentType == "text" || article.ContentType == "video")
                {
                    // Check if article is already completed
                    var (isCompleted, userScore) = userId > 0
                        ? await CheckArticleCompletion(userId, article.Id, article.ContentType)
                        : (false, 0);

                    // Only show if not completed
                    if (!isCompleted)
                    {
                        _articles.Add(new ArticleViewModel
                        {
                            Id = article.Id,
                            Title = article.LocalizedTitle,
                            Points = article.Points,
                            ContentType = article.ContentType,
                            ShortContent = GetShortContent(article.LocalizedContent, 100),
                            ContentTypeIcon = GetContentTypeIcon(article.ContentType),
                            BackgroundColor = GetContentTypeBackground(article.ContentType, isCompleted),
                            IsCompleted = isCompleted,
                            UserScore = userScore,
                            CompletionIcon = isCompleted ? "check_circle_24_white.png" : "",
                            CompletionText = isCompleted ? Tr.L("مكتملة ✓", "تەواوبووە ✓", "Completed ✓") : $"{article.Points} {Tr.L("نقطة", "خاڵ", "points")}",
                            CompletionBadgeColor = isCompleted ? "#4CAF50" : "#FFB000"
                        });
                    }
                }
            }

            // The list can be empty because there are no active items, or because every item was
            // neither text nor video or was already completed.
            if (_articles.Count == 0)
            {
                ShowEmptyState();
            }
            else
            {
                ShowContent();
            }
        }
        catch (Exception ex)
        {
            // The exception message appears both in the error section and in the alert.
            ShowError($"{Tr.L("خطأ في تحميل المحتوى", "بارکردنی ناوەرۆک سەرکەوتوو نەبوو", "Failed to load content")}: {ex.Message}");
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), $"{Tr.L("فشل في تحميل المحتوى", "بارکردنی ناوەرۆک سەرکەوتوو نەبوو", "Failed to load content")}:\n{ex.Message}", Tr.L("موافق", "باشە", "OK"));
        }
    }

    private string GetShortContent(string content, int maxLength)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        // For example, with maxLength 100 a 250-character text becomes its first 100 characters
        // plus "...", 103 in all, while a 100-character text is returned unchanged.
        if (content.Length <= maxLength)
            return content;

        return content.Substring(0, maxLength) + "...";
    }

    private string GetContentTypeIcon(string contentType)
    {
        // Any unknown type falls back to the text icon.
        return contentType switch
        {
            "text" => "book_24_white.png",
            "video" => "play_circle_24_white.png",
            _ => "book_24_white.png"
        };
    }

    /// <summary>
    /// The completed check comes first, so a completed item gets grey whatever its type.
    /// </summary>
    private string GetContentTypeBackground(string contentType, bool isCompleted = false)
    {
        // إذا كان مكتمل، استخدم لون رمادي
        if (isCompleted)
        {
            return "#757575"; // رمادي للمكتملة
        }

        return contentType switch
        {
            "text" => "#2E7D32", // أخضر داكن للمقالات النصية
            "video" => "#E53935", // أحمر للفيديوهات
            _ => "#2E7D32"
        };
    }

    private async void OnArticleTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Navigation happens only for a Frame whose BindingContext is an ArticleViewModel; any
            // other sender is ignored without a message.
            if (sender is Frame frame && frame.BindingContext is ArticleViewModel article)
            {
                // التوجيه حسب نوع المحتوى
                if (article.ContentType == "video")
                {
                    // فتح صفحة الفيديو
                    await Shell.Current.GoToAsync($"videoplayer?videoId={article.Id}");
                }
                else
                {
                    // فتح المقال النصي
                    await Shell.Current.GoToAsync($"articlereader?articleId={article.Id}");
                }
            }
        }
        catch (Exception ex)
        {
            // Navigation exceptions become an alert instead of escaping this async void handler.
            await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
        }
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await LoadArticles();
    }

    /// <summary>
    /// Each Show method sets all four sections, so exactly one of them is visible at a time.
    /// </summary>
    private void ShowLoading()
    {
        LoadingSection.IsVisible = true;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = false;
        ArticlesCollectionView.IsVisible = false;
    }

    private void ShowContent()
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = false;
        ArticlesCollectionView.IsVisible = true;
    }

    private void ShowEmptyState()
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = true;
        ErrorSection.IsVisible = false;
        ArticlesCollectionView.IsVisible = false;
    }

    private void ShowError(string message)
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = true;
        ArticlesCollectionView.IsVisible = false;
        ErrorLabel.Text = message;
    }

    // Helper method to check if article is completed
    private async Task<(bool isCompleted, int score)> CheckArticleCompletion(int userId, int articleId, string contentType)
    {
        // Any failure, including a null Status throwing on Equals, returns (false, 0), so a failed
        // lookup shows the article instead of aborting the whole list.
        try
        {
            var progress = await _apiService.CheckUserProgress(userId, contentType, articleId);

            // The status check ignores case, so "completed" also counts, and a null Score becomes
            // 0.
            if (progress != null && progress.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                return (true, progress.Score ?? 0);
            }

            return (false, 0);
        }
        catch (Exception)
        {
            // If error, assume not completed (show article)
            return (false, 0);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _articleService?.Dispose();
    }
}
