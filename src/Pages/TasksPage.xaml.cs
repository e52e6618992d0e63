/*
 * Fetches active tasks from TaskService whenever the page appears or a refresh is tapped, keeps
 * only the user-facing ones, and rebuilds TasksContainer with one tappable card per task, or shows
 * a message when there are none or the fetch fails. LoadingIndicator lives inside TasksContainer,
 * so every path that clears the container adds it back first. Tapping a card shows the task's
 * details, and when the task has a location it also offers to open a map search for it.
 */
using NortaVan.Models;
using NortaVan.Services;
using NortaVan.Helpers;

namespace NortaVan.Pages;

public partial class TasksPage : ContentPage
{
    /// <summary>
    /// Created once in the constructor and reused for every load while this page instance lives.
    /// </summary>
    private readonly TaskService _taskService;

    public TasksPage()
    {
        InitializeComponent();
        _taskService = new TaskService();
    }

    /// <summary>
    /// Runs on every appearance, so returning to the page fetches the tasks again; LoadTasks
    /// catches its own exceptions, so none escape this async void override.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadTasks();
    }

    /// <summary>
    /// Shows the indicator, fetches and filters, then rebuilds the container; the finally block
    /// hides the indicator on success, on the empty-list return and after a failure.
    /// </summary>
    private async Task LoadTasks()
    {
        try
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            
            var tasks = await _taskService.GetActiveTasksAsync();
            
            // Filter only user-facing tasks
            var userTasks = tasks.Where(t => t.IsUserFacing).ToList();
            
            // Cleared only after the fetch succeeds, so old cards stay visible during a reload;
            // the ActivityIndicator is put back so later reloads show it.
            TasksContainer.Children.Clear();
            TasksContainer.Children.Add(LoadingIndicator);
            
            // The return below still runs the finally block, so the indicator is hidden here too.
            if (userTasks.Count == 0)
            {
                TasksContainer.Children.Add(new Label
                {
                    Text = Tr.L("لا توجد مهام متاحة حالياً", "هیچ ئەرکێک ئامادە نییە ئێستا", "No tasks available right now"),
                    FontSize = 16,
                    TextColor = Colors.Gray,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 50)
                });
                return;
            }
            
            // Cards are added in the order the service returned the tasks.
            foreach (var task in userTasks)
            {
                TasksContainer.Children.Add(CreateTaskCard(task));
            }
        }
        catch (Exception)
        {
            // Clearing here removes stale cards from an earlier load, and any cards already added
            // if CreateTaskCard threw partway through the loop.
            TasksContainer.Children.Clear();
            TasksContainer.Children.Add(LoadingIndicator);
            TasksContainer.Children.Add(new Label
            {
                Text = Tr.L("تعذر تحميل المهام. تحقق من الاتصال بالإنترنت.", "نەتوانرا ئەرکەکان باربکرێن. لە پەیوەندی ئینتەرنێت دڵنیابە.", "Couldn't load tasks. Check your internet connection."),
                FontSize = 14,
                TextColor = Colors.Red,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 50)
            });
        }
        finally
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }
    }

    /// <summary>
    /// Builds a rounded card on a three-column grid: a fixed 50-unit icon column, a star column for
    /// the text that takes the remaining width, and a fixed 70-unit points column.
    /// </summary>
    private Border CreateTaskCard(EcoTask task)
    {
        var card = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = 15,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Colors.LightGray),
                Offset = new Point(0, 2),
                Radius = 4,
                Opacity = 0.15f
            }
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 50 },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 70 }
            },
            ColumnSpacing = 12
        };

        // Icon
        var iconBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#E8F5E9"),
            StrokeThickness = 0,
            WidthRequest = 50,
            HeightRequest = 50,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 25 },
            Content = new Label
            {
                Text = task.TaskTypeIcon,
                FontSize = 24,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
        Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);

        // Content
        var contentStack = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center
        };

        contentStack.Children.Add(new Label
        {
            Text = task.DisplayName,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#333333")
        });

        // With TaskTypeName "Recycling" and LocalizedLocation "Park", this becomes "Recycling -
        // Park"; a null or empty location leaves only the type name.
        var locText = task.TaskTypeName;
        if (!string.IsNullOrEmpty(task.LocalizedLocation))
        {
            locText += $" - {task.LocalizedLocation}";
        }
        
        contentStack.Children.Add(new Label
        {
            Text = locText,
            FontSize = 12,
            TextColor = Colors.Gray
        });

        // Only the exact lower-case values "qr" and "nfc" get scan text; any other value,
        // including null, falls to the discard arm. The switch binds tighter than +, so it is
        // evaluated before the concatenation.
        contentStack.Children.Add(new Label
        {
            Text = $"{task.MethodIcon} " + task.TaskMethod switch
            {
                "qr" => Tr.L("امسح رمز QR", "کۆدی QR سکان بکە", "Scan QR code"),
                "nfc" => Tr.L("امسح بطاقة NFC", "کارتی NFC سکان بکە", "Scan NFC card"),
                _ => Tr.L("داخل التطبيق", "ناو ئەپەکە", "In the app")
            },
            FontSize = 11,
            TextColor = Color.FromArgb("#888888")
        });

        Grid.SetColumn(contentStack, 1);
        grid.Children.Add(contentStack);

        // Points
        var pointsStack = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        // Zero or negative points show the "Variable" label instead of a number.
        if (task.Points > 0)
        {
            pointsStack.Children.Add(new Label
            {
                Text = $"{task.Points}",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#4CAF50"),
                HorizontalTextAlignment = TextAlignment.Center
            });
            pointsStack.Children.Add(new Label
            {
                Text = Tr.L("نقطة", "خاڵ", "points"),
                FontSize = 10,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center
            });
        }
        else
        {
            pointsStack.Children.Add(new Label
            {
                Text = Tr.L("متغير", "گۆڕاو", "Variable"),
                FontSize = 14,
                TextColor = Color.FromArgb("#FF9800"),
                HorizontalTextAlignment = TextAlignment.Center
            });
        }

        Grid.SetColumn(pointsStack, 2);
        grid.Children.Add(pointsStack);

        card.Content = grid;

        // Tap gesture to show task info
        var tapGesture = new TapGestureRecognizer();
        // The lambda captures this card's task, so each card opens its own details.
        tapGesture.Tapped += async (s, e) => await OnTaskTapped(task);
        card.GestureRecognizers.Add(tapGesture);

        return card;
    }

    private async Task OnTaskTapped(EcoTask task)
    {
        // Each details line ends with a newline, which the action sheet path trims off later.
        var details = $"{Tr.L("النوع", "جۆر", "Type")}: {task.TaskTypeName}\n";
        
        if (!string.IsNullOrEmpty(task.LocalizedLocation))
        {
            details += $"{Tr.L("الموقع", "شوێن", "Location")}: {task.LocalizedLocation}\n";
        }
        
        // With Points 15 this line reads "Points: 15 points"; with 0 or less it shows the
        // activity-dependent text.
        details += $"{Tr.L("النقاط", "خاڵەکان", "Points")}: {(task.Points > 0 ? $"{task.Points} {Tr.L("نقطة", "خاڵ", "points")}" : Tr.L("حسب النشاط", "بەپێی چالاکییەکە", "Depends on activity"))}\n";

        // When a location exists the details are shown in the action sheet's title, above the map
        // option; otherwise in the alert below.
        if (!string.IsNullOrEmpty(task.LocalizedLocation))
        {
            var showMap = Tr.L("عرض الموقع على الخريطة", "پیشاندانی شوێن لەسەر نەخشە", "Show location on map");
            // The returned string is compared with showMap. Choosing Close or dismissing the sheet
            // returns something else, and then nothing happens.
            var action = await DisplayActionSheet($"{task.DisplayName}\n{details.TrimEnd()}", Tr.L("إغلاق", "داخستن", "Close"), null, showMap);
            if (action == showMap)
            {
                // Escaping keeps spaces and reserved characters valid in the URL path, so "City
                // Park" becomes "City%20Park".
                var query = Uri.EscapeDataString(task.LocalizedLocation);
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync($"https://www.google.com/maps/search/{query}");
            }
        }
        else
        {
            // Without a location there is no map option, so a plain alert is enough.
            await DisplayAlert(task.DisplayName, details, Tr.L("حسناً", "باشە", "OK"));
        }
    }

    /// <summary>
    /// Follows the same load path as OnAppearing, so the existing cards stay visible until the new
    /// fetch finishes.
    /// </summary>
    private async void OnRefreshClicked(object? sender, TappedEventArgs e)
    {
        await LoadTasks();
    }
}
