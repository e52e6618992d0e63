/*
 * Loads a list of locations through ApiService and shows each one as a tappable card, switching
 * among loading, list, empty and error panels as the fetch goes on. OnAppearing and the refresh
 * handlers call LoadLocations. It uses the _isLoading flag to drop overlapping calls, stores the
 * result in _locations, and has DisplayLocations rebuild one card per entry with
 * CreateLocationCard. Tapping a card opens an action sheet that leads to the map link, a details
 * alert or a clipboard copy, while the card's own map button opens the map link directly. The
 * remaining handlers navigate through Shell, and OnDisappearing disposes the service.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using NortaVan.Services;
using NortaVan.Models;

namespace NortaVan.Pages
{
    public partial class LocationsListPage : ContentPage
    {
        /// <summary>
        /// Created once in the constructor and disposed in OnDisappearing; every fetch on this page
        /// goes through it.
        /// </summary>
        private readonly ApiService _apiService;
        /// <summary>
        /// Starts empty and is replaced only when a fetch returns at least one item, so a null or
        /// empty result leaves the previous list here while the empty panel is shown.
        /// </summary>
        private List<Location> _locations = new List<Location>();
        /// <summary>
        /// Re-entrancy guard set at the start of LoadLocations and cleared in its finally block, so
        /// a call that arrives while a fetch is still awaited returns at once instead of starting a
        /// second fetch.
        /// </summary>
        private bool _isLoading;

        public LocationsListPage()
        {
            // Must run before anything else, because the state helpers and LoadLocations write to
            // named elements such as LoadingView and LocationsCountLabel that it creates.
            InitializeComponent();
            _apiService = new ApiService();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so coming back to the page fetches the list again;
            // LoadLocations catches its own exceptions, so this await does not throw from a failed
            // fetch.
            await LoadLocations();
        }

        private async Task LoadLocations()
        {
            // A second caller gets a completed task with no UI change, for example
            // OnRefreshClicked pressed while the first load from OnAppearing is still waiting on
            // the service.
            if (_isLoading) return;

            try
            {
                _isLoading = true;
                // The loading panel is switched on before the await so the spinner stays visible
                // for the whole fetch.
                ShowLoadingState();

                LoggingService.LogInfo("بدء تحميل المواقع الجغرافية");

                var locations = await _apiService.GetLocations();
                
                // A null result and an empty list are handled the same way: both lead to the empty
                // state.
                if (locations != null && locations.Any())
                {
                    _locations = locations;
                    // Cards are built before ShowLocationsView, so the scroll view becomes visible
                    // already filled.
                    await DisplayLocations();
                    ShowLocationsView();
                    LocationsCountLabel.Text = $"تم العثور على {_locations.Count} موقع بيئي";
                    LoggingService.LogInfo($"تم تحميل {_locations.Count} موقع بنجاح");
                }
                else
                {
                    ShowEmptyState();
                    LoggingService.LogWarning("لم يتم العثور على مواقع");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في تحميل المواقع", ex);
                // Only the exception message reaches the screen; the full exception goes to the
                // log above.
                ShowErrorState(ex.Message);
            }
            finally
            {
                // Clearing the flag in finally means a failed fetch still lets later refreshes
                // run; without it the early return at the top would block every later load.
                _isLoading = false;
            }
        }

        private async Task DisplayLocations()
        {
            try
            {
                // Clearing first makes each call a full rebuild, so repeated refreshes replace the
                // cards instead of adding duplicates.
                LocationsContainer.Children.Clear();

                foreach (var location in _locations)
                {
                    LocationsContainer.Children.Add(CreateLocationCard(location));
                }

                LoggingService.LogInfo($"تم عرض {_locations.Count} موقع في الواجهة");
            }
            catch (Exception ex)
            {
                // Because the exception is caught here, LoadLocations does not see it and still
                // goes on to show the list view with whatever cards were added before the failure.
                LoggingService.LogError("خطأ في عرض المواقع", ex);
                await DisplayAlert("خطأ", "حدث خطأ في عرض المواقع", "موافق");
            }
        }

        /// <summary>
        /// Builds one card as a three-column grid of icon, text stack and map button. A tap on the
        /// card opens the action sheet, and a tap on the map button opens the map link directly.
        /// </summary>
        private Border CreateLocationCard(Location location)
        {
            var card = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 20 },
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 15),
                Shadow = new Shadow
                {
                    Brush = Color.FromArgb("#E0E0E0"),
                    Offset = new Point(0, 2),
                    Radius = 8,
                    Opacity = 0.3f
                }
            };

            // إضافة تأثير النقر
            var tapGesture = new TapGestureRecognizer();
            // The lambda captures this card's location, so each card's tap acts on its own item.
            tapGesture.Tapped += async (s, e) => await OnLocationTapped(location);
            card.GestureRecognizers.Add(tapGesture);

            var content = new Grid
            {
                ColumnSpacing = 15,
                RowSpacing = 15
            };

            // تحديد أعمدة البطاقة
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }); // أيقونة
            // The star column takes whatever width the two auto columns leave, so long names and
            // addresses are cut by tail truncation rather than pushing the map button out of the
            // card.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // معلومات
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }); // أزرار

            // أيقونة الموقع
            var iconContainer = new Border
            {
                BackgroundColor = Color.FromArgb("#E8F5E8"),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 25 },
                WidthRequest = 50,
                HeightRequest = 50
            };

            var iconLabel = new Label
            {
                Text = location.LocationIcon,
                FontSize = 24,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            iconContainer.Content = iconLabel;
            Grid.SetColumn(iconContainer, 0);
            content.Children.Add(iconContainer);

            // معلومات الموقع
            var infoStack = new StackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };

            var nameLabel = new Label
            {
                Text = location.DisplayName,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#1B5E20"),
                LineBreakMode = LineBreakMode.TailTruncation
            };

            infoStack.Children.Add(nameLabel);

            // The optional lines test the raw field but display the Display variant, so the text
            // stack holds from one label, the name only, up to four.
            if (!string.IsNullOrEmpty(location.Address))
            {
                var addressLabel = new Label
                {
                    Text = $"📍 {location.DisplayAddress}",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#43A047"),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                infoStack.Children.Add(addressLabel);
            }

            if (!string.IsNullOrEmpty(location.WorkingHours))
            {
                var hoursLabel = new Label
                {
                    Text = $"🕒 {location.DisplayWorkingHours}",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#66BB6A"),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                infoStack.Children.Add(hoursLabel);
            }

            // معلومات الموقع الجغرافي
            if (location.HasCoordinates)
            {
                var coordsLabel = new Label
                {
                    Text = "🎯 يمكن تحديد الموقع بدقة",
                    FontSize = 10,
                    TextColor = Color.FromArgb("#4CAF50"),
                    FontAttributes = FontAttributes.Italic
                };
                infoStack.Children.Add(coordsLabel);
            }

            Grid.SetColumn(infoStack, 1);
            content.Children.Add(infoStack);

            // زر العرض في الخريطة
            var mapButton = new Border
            {
                BackgroundColor = Color.FromArgb("#4CAF50"),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 20 },
                WidthRequest = 60,
                HeightRequest = 40
            };

            var mapContent = new StackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            var mapIcon = new Label
            {
                Text = "🗺️",
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center
            };

            var mapText = new Label
            {
                Text = "خريطة",
                FontSize = 8,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center
            };

            mapContent.Children.Add(mapIcon);
            mapContent.Children.Add(mapText);
            mapButton.Content = mapContent;

            // إضافة تأثير النقر لزر الخريطة
            var mapTapGesture = new TapGestureRecognizer();
            mapTapGesture.Tapped += async (s, e) => await OpenLocationInMaps(location);
            mapButton.GestureRecognizers.Add(mapTapGesture);

            Grid.SetColumn(mapButton, 2);
            content.Children.Add(mapButton);

            card.Content = content;
            return card;
        }

        private async Task OnLocationTapped(Location location)
        {
            try
            {
                // These strings are matched by exact text in the switch below, so changing one
                // here without changing its case makes that choice do nothing.
                var options = new string[] 
                { 
                    "🗺️ فتح في الخرائط", 
                    "ℹ️ عرض التفاصيل", 
                    "📋 نسخ العنوان" 
                };

                // Cancel or dismissing the sheet returns a value that matches no case, so the
                // switch falls through and nothing happens.
                var result = await DisplayActionSheet(location.DisplayName, "إلغاء", null, options);

                switch (result)
                {
                    case "🗺️ فتح في الخرائط":
                        await OpenLocationInMaps(location);
                        break;
                    case "ℹ️ عرض التفاصيل":
                        await ShowLocationDetails(location);
                        break;
                    case "📋 نسخ العنوان":
                        await CopyLocationAddress(location);
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في التعامل مع نقر الموقع", ex);
                await DisplayAlert("خطأ", "حدث خطأ غير متوقع", "موافق");
            }
        }

        private async Task OpenLocationInMaps(Location location)
        {
            try
            {
                // Shows a message and stops when there is no link, instead of passing an empty
                // value to the launcher.
                if (string.IsNullOrEmpty(location.GoogleMapsUrl))
                {
                    await DisplayAlert("عذراً", "لا يمكن فتح هذا الموقع في الخرائط", "موافق");
                    return;
                }

                LoggingService.LogInfo($"فتح الموقع في الخرائط: {location.Name}");

                // A false result, meaning no app opened the link, gives the first error alert; a
                // thrown exception gives the second one in the catch block.
                var success = await Launcher.TryOpenAsync(location.GoogleMapsUrl);
                if (!success)
                {
                    await DisplayAlert("خطأ", "لا يمكن فتح تطبيق الخرائط", "موافق");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"خطأ في فتح الخريطة للموقع {location.Name}", ex);
                await DisplayAlert("خطأ", "فشل في فتح تطبيق الخرائط", "موافق");
            }
        }

        private async Task ShowLocationDetails(Location location)
        {
            try
            {
                // Builds the text section by section, adding each part only when its raw field is
                // non-empty; for example, a location with only a name and coordinates yields the
                // name line followed by the coordinates line.
                string details = $"📍 {location.DisplayName}\n\n";
                
                if (!string.IsNullOrEmpty(location.Address))
                    details += $"🏠 العنوان:\n{location.DisplayAddress}\n\n";
                
                if (!string.IsNullOrEmpty(location.WorkingHours))
                    details += $"🕒 ساعات العمل:\n{location.DisplayWorkingHours}\n\n";
                
                if (!string.IsNullOrEmpty(location.Description))
                    details += $"📋 الوصف:\n{location.DisplayDescription}\n\n";

                if (location.HasCoordinates)
                    details += $"🎯 الإحداثيات:\n{location.Latitude}, {location.Longitude}";

                await DisplayAlert("تفاصيل الموقع", details, "موافق");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في عرض تفاصيل الموقع", ex);
                await DisplayAlert("خطأ", "فشل في عرض التفاصيل", "موافق");
            }
        }

        private async Task CopyLocationAddress(Location location)
        {
            try
            {
                // The name and address lines are always included, even when Address is empty, and
                // a third line with latitude and longitude is added only when HasCoordinates is
                // true.
                var textToCopy = location.HasCoordinates 
                    ? $"{location.DisplayName}\n{location.DisplayAddress}\n{location.Latitude}, {location.Longitude}"
                    : $"{location.DisplayName}\n{location.DisplayAddress}";

                await Clipboard.SetTextAsync(textToCopy);
                await DisplayAlert("تم!", "تم نسخ عنوان الموقع إلى الحافظة", "رائع");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في نسخ عنوان الموقع", ex);
                await DisplayAlert("خطأ", "فشل في نسخ العنوان", "موافق");
            }
        }

        /// <summary>
        /// Each of the four state helpers sets all four panels and the indicator, so exactly one
        /// panel is visible after any call, whatever the state was before.
        /// </summary>
        private void ShowLoadingState()
        {
            LoadingView.IsVisible = true;
            LocationsScrollView.IsVisible = false;
            EmptyView.IsVisible = false;
            ErrorView.IsVisible = false;
            LoadingIndicator.IsRunning = true;
        }

        private void ShowLocationsView()
        {
            LoadingView.IsVisible = false;
            LocationsScrollView.IsVisible = true;
            EmptyView.IsVisible = false;
            ErrorView.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }

        private void ShowEmptyState()
        {
            LoadingView.IsVisible = false;
            LocationsScrollView.IsVisible = false;
            EmptyView.IsVisible = true;
            ErrorView.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            // Overwriting the count label keeps an earlier count from staying on screen once the
            // list is empty.
            LocationsCountLabel.Text = "لا توجد مواقع متاحة حالياً";
        }

        private void ShowErrorState(string errorMessage)
        {
            LoadingView.IsVisible = false;
            LocationsScrollView.IsVisible = false;
            EmptyView.IsVisible = false;
            ErrorView.IsVisible = true;
            LoadingIndicator.IsRunning = false;
            // The error panel shows the raw exception message passed in by LoadLocations.
            ErrorMessageLabel.Text = errorMessage;
            LocationsCountLabel.Text = "فشل في تحميل المواقع";
        }

        private async void OnBackTapped(object sender, TappedEventArgs e)
        {
            try
            {
                // Shell's ".." route goes back one level; a failure is only logged and the page
                // stays where it is.
                await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في العودة للصفحة السابقة", ex);
            }
        }

        private async void OnRefreshTapped(object sender, TappedEventArgs e)
        {
            try
            {
                // The icon is swapped and held for 200 ms so the change can be seen, then restored
                // before the load starts rather than after it ends.
                RefreshIcon.Text = "⟳"; // تغيير شكل الأيقونة مؤقتاً

                await Task.Delay(200); // تأخير قصير لتأثير مرئي
                
                // تغيير الأيقونة للحالة الطبيعية
                RefreshIcon.Text = "🔄";
                
                // If a load is already running, this returns at once, though the icon change above
                // has still played.
                await LoadLocations();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في تحديث المواقع", ex);
                await DisplayAlert("خطأ", "فشل في تحديث المواقع", "موافق");
            }
        }

        // إضافة event handler للزر المرجعي
        private async void OnRefreshClicked(object sender, EventArgs e)
        {
            // No try block is needed for the fetch itself, since LoadLocations catches its own
            // exceptions.
            await LoadLocations();
        }

        private async void OnArticlesClicked(object sender, TappedEventArgs e)
        {
            try
            {
                // A relative route, pushed onto the current navigation stack, unlike the "//home"
                // absolute route below, which resets the stack to that route.
                await Shell.Current.GoToAsync("articles");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في الانتقال للمقالات", ex);
            }
        }

        private async void OnTasksClicked(object sender, TappedEventArgs e)
        {
            await Shell.Current.GoToAsync("tasks");
        }

        private async void OnHomeClicked(object sender, TappedEventArgs e)
        {
            try
            {
                await Shell.Current.GoToAsync("//home");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("خطأ في الانتقال للرئيسية", ex);
            }
        }

        private async void OnStoreClicked(object sender, TappedEventArgs e)
        {
            // Only shows an alert; no navigation or data change happens here.
            await DisplayAlert("متجر المكافآت 🏪", "استبدل إيكوزاتك بجوائز رائعة قريباً!", "موافق");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Runs on every disappearance; the null-conditional call skips disposal when the field
            // is null.
            _apiService?.Dispose();
        }
    }
}
