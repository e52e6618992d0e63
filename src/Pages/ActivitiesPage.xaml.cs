/*
 * Loads the signed-in user's recent activities from ApiService each time the page appears and
 * turns each one into an ActivityViewModel with an icon, a colour, relative date text and score
 * text. It then shows exactly one of four sections: loading, empty, error or the list. The bound
 * collection is created once and refilled on each load, so the view updates in place. Tapping an
 * item routes through Shell according to its type string, and the retry button runs the same load
 * again.
 */
using System.Collections.ObjectModel;
using NortaVan.Models;
using NortaVan.Services;

namespace NortaVan.Pages;

public partial class ActivitiesPage : ContentPage
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Bound as ItemsSource in the constructor and never replaced; LoadActivities clears and
    /// refills it so the binding stays valid.
    /// </summary>
    private ObservableCollection<ActivityViewModel> _activities;

    public ActivitiesPage()
    {
        InitializeComponent();
        _apiService = new ApiService();
        _activities = new ObservableCollection<ActivityViewModel>();
        ActivitiesCollectionView.ItemsSource = _activities;
    }

    /// <summary>
    /// Runs on every appearance, so returning to the page refetches the list; LoadActivities
    /// catches its own exceptions, so nothing escapes this async void override from there.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadActivities();
    }

    private async Task LoadActivities()
    {
        try
        {
            ShowLoading();

            // A missing "user_id" preference yields the default 0, which counts as not logged in;
            // the old items are not cleared here, but the error section hides the list.
            int userId = Preferences.Get("user_id", 0);
            if (userId == 0)
            {
                ShowError(NortaVan.Helpers.Tr.L("يجب تسجيل الدخول أولاً", "سەرەتا پێویستە بچیتە ژوورەوە", "You must log in first"));
                return;
            }

            // The collection is cleared only after this call returns, so a failed request leaves
            // the previous items in place behind the error section.
            var activities = await _apiService.GetUserActivities(userId, 50);

            _activities.Clear();
            foreach (var activity in activities)
            {
                // ScoreText is empty when Score is 0 or less; DateText comes from FormatDate
                // relative to the current time.
                _activities.Add(new ActivityViewModel
                {
                    ContentType = activity.ActivityType,
                    ContentId = activity.ContentId,
                    Title = activity.ActivityTitle,
                    Description = activity.Description,
                    Points = activity.Points,
                    Score = activity.Score,
                    CompletedAt = activity.CompletedAt,
                    Icon = GetIcon(activity.ActivityType),
                    IconBackgroundColor = GetIconBackgroundColor(activity.ActivityType),
                    DateText = $"📅 {FormatDate(activity.CompletedAt)}",
                    ScoreText = activity.Score > 0 ? $"✅ {activity.Score}%" : ""
                });
            }

            if (_activities.Count == 0)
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
            ShowError($"{NortaVan.Helpers.Tr.L("خطأ في تحميل النشاطات", "بارکردنی چالاکییەکان سەرکەوتوو نەبوو", "Failed to load activities")}: {ex.Message}");
        }
    }

    private string GetIcon(string contentType)
    {
        // Matching ignores case. Articles come as "article" (or "text"). A null or unrecognised
        // type falls through to the default icon; GetIconBackgroundColor and OnActivityTapped use
        // the same type strings.
        return contentType?.ToLower() switch
        {
            "text" or "article" => "📖",
            "video" => "🎥",
            "game" => "🎮",
            _ => "✅"
        };
    }

    /// <summary>
    /// Uses the same case-insensitive type strings as GetIcon, so keep both switches in step when
    /// adding a type.
    /// </summary>
    private string GetIconBackgroundColor(string contentType)
    {
        return contentType?.ToLower() switch
        {
            "text" or "article" => "#E8F5E8",
            "video" => "#FFEBEE",
            "game" => "#FFF3E0",
            _ => "#F5F5F5"
        };
    }

    /// <summary>
    /// Compares against DateTime.Now, so the date is treated as local time. For example, 45 minutes
    /// ago gives the 45-minutes text, 30 hours gives days = 1 (yesterday), and 8 days falls through
    /// to the dd/MM/yyyy form.
    /// </summary>
    private string FormatDate(DateTime date)
    {
        var diff = DateTime.Now - date;

        if (diff.TotalMinutes < 60)
        {
            int minutes = (int)diff.TotalMinutes;
            // Zero, one or a negative count (a date in the future) all take the single-minute
            // text.
            return minutes > 1 ? NortaVan.Helpers.Tr.L($"منذ {minutes} دقيقة", $"{minutes} خولەک لەمەوبەر", $"{minutes} minutes ago") : NortaVan.Helpers.Tr.L("منذ دقيقة", "یەک خولەک لەمەوبەر", "a minute ago");
        }

        if (diff.TotalHours < 24)
        {
            int hours = (int)diff.TotalHours;
            // hours is at least 1 here because TotalMinutes is 60 or more, so the plural text
            // covers 2 to 23.
            return hours != 1 ? NortaVan.Helpers.Tr.L($"منذ {hours} ساعة", $"{hours} کاتژمێر لەمەوبەر", $"{hours} hours ago") : NortaVan.Helpers.Tr.L("منذ ساعة", "یەک کاتژمێر لەمەوبەر", "an hour ago");
        }

        if (diff.TotalDays < 7)
        {
            int days = (int)diff.TotalDays;
            // days is at least 1 here, so exactly one day maps to the yesterday text and 2 to 6 to
            // the plural.
            return days != 1 ? NortaVan.Helpers.Tr.L($"منذ {days} أيام", $"{days} ڕۆژ لەمەوبەر", $"{days} days ago") : NortaVan.Helpers.Tr.L("أمس", "دوێنێ", "yesterday");
        }

        // In .NET the "/" in a custom format is the current culture's date separator, so the
        // output can differ by culture.
        return date.ToString("dd/MM/yyyy");
    }

    private async void OnActivityTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Taps on anything other than a Frame bound to an ActivityViewModel are ignored
            // without feedback.
            if (sender is Frame frame && frame.BindingContext is ActivityViewModel activity)
            {
                switch (activity.ContentType?.ToLower())
                {
                    case "text":
                    case "article":
                        // Articles open with reviewMode=true; games go to the games route without
                        // passing ContentId.
                        await Shell.Current.GoToAsync($"articlereader?articleId={activity.ContentId}&reviewMode=true");
                        break;
                    case "video":
                        await Shell.Current.GoToAsync($"videoplayer?videoId={activity.ContentId}");
                        break;
                    case "game":
                        await Shell.Current.GoToAsync("games");
                        break;
                    default:
                        await DisplayAlert(NortaVan.Helpers.Tr.L("تنبيه", "ئاگاداری", "Notice"),
                            NortaVan.Helpers.Tr.L("نوع محتوى غير معروف", "جۆری ناوەرۆک نادیارە", "Unknown content type"), NortaVan.Helpers.Tr.L("موافق", "باشە", "OK"));
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert(NortaVan.Helpers.Tr.L("خطأ", "هەڵە", "Error"), $"{NortaVan.Helpers.Tr.L("فشل في فتح النشاط", "کردنەوەی چالاکی سەرکەوتوو نەبوو", "Failed to open activity")}: {ex.Message}", NortaVan.Helpers.Tr.L("موافق", "باشە", "OK"));
        }
    }

    private async void OnRetryClicked(object sender, EventArgs e)
    {
        // Runs the whole load again, including the loading state and the login check.
        await LoadActivities();
    }

    // ========== State Management ==========

    private void ShowLoading()
    {
        // Each Show method sets all four sections, so exactly one is visible after any call.
        LoadingSection.IsVisible = true;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = false;
        ActivitiesCollectionView.IsVisible = false;
    }

    private void ShowContent()
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = false;
        ActivitiesCollectionView.IsVisible = true;
    }

    private void ShowEmptyState()
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = true;
        ErrorSection.IsVisible = false;
        ActivitiesCollectionView.IsVisible = false;
    }

    private void ShowError(string message)
    {
        LoadingSection.IsVisible = false;
        EmptySection.IsVisible = false;
        ErrorSection.IsVisible = true;
        ActivitiesCollectionView.IsVisible = false;
        // The message is set on the label inside the error section that has just been made
        // visible.
        ErrorLabel.Text = message;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _apiService?.Dispose();
    }
}
