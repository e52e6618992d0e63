using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.Maui.Pedometer;
using NortaVan.Models;
using NortaVan.Helpers;
using NortaVan.Services;

namespace NortaVan.Pages
{
    public partial class HomePage : ContentPage
    {
        private async Task HandleProfileAction(string action)
        {
            // The chosen action is matched by its translated text, so each string here must equal
            // the one shown in the action sheet, in the same language.
            if (action == Tr.L("تعديل الأفاتار", "دەستکاریکردنی ئاڤاتار", "Edit Avatar"))
                await EditAvatar();
            else if (action == Tr.L("تعديل المعلومات", "دەستکاریکردنی زانیاری", "Edit Information"))
                await EditProfile();
            else if (action == Tr.L("عرض الإحصائيات التفصيلية", "پیشاندانی وردەکاری ئامار", "View Detailed Stats"))
                await ShowDetailedStats();
            else if (action == Tr.L("تحديث البيانات", "نوێکردنەوەی زانیاری", "Refresh Data"))
            {
                // The refresh is awaited first, so the success alert only appears once the points
                // were read from the server; a failed refresh says so instead.
                if (await RefreshUserPointsAsync())
                    await DisplayAlert(Tr.L("تم التحديث", "نوێکراوەتەوە", "Updated"), Tr.L("تم تحديث بياناتك بنجاح!", "زانیارییەکانت بە سەرکەوتوویی نوێکراونەتەوە!", "Your data updated successfully!"), Tr.L("ممتاز", "نایابە", "Excellent"));
                else
                    await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("تعذر تحديث بياناتك. تحقق من الاتصال بالإنترنت.", "نەتوانرا زانیارییەکانت نوێ بکرێنەوە. لە پەیوەندی ئینتەرنێت دڵنیابە.", "Couldn't update your data. Check your internet connection."), Tr.L("موافق", "باشە", "OK"));
            }
            else if (action == Tr.L("تسجيل الخروج", "چوونەدەرەوە", "Log Out"))
                await LogOut();
        }

        private async Task EditAvatar()
        {
            try
            {
                await Shell.Current.GoToAsync("avatareditor");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح محرر الأفاتار: " + ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async Task EditProfile()
        {
            try
            {
                string newName = await DisplayPromptAsync(Tr.L("تعديل الاسم ✏️", "دەستکاریکردنی ناو ✏️", "Edit Name ✏️"), Tr.L("اسمك الحالي:", "ناوی ئێستات:", "Your current name:"), Tr.L("حفظ", "پاشەکەوتکردن", "Save"), Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"), initialValue: _userName);
                // A cancelled prompt returns null. Null, blank and unchanged names are ignored, so
                // nothing is saved or announced.
                if (!string.IsNullOrWhiteSpace(newName) && newName != _userName)
                {
                    // The field and the stored preference are set before UpdateUI, so the
                    // refreshed UI shows the new name and it persists across restarts.
                    _userName = newName;
                    Preferences.Set("user_name", newName);
                    UpdateUI();
                    await DisplayAlert(Tr.L("تم التحديث", "نوێکراوەتەوە", "Updated"), Tr.L("تم تحديث اسمك بنجاح! 🎉", "ناوت بە سەرکەوتوویی نوێکراوەتەوە! 🎉", "Your name updated successfully! 🎉"), Tr.L("ممتاز", "نایابە", "Excellent"));
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async Task AddNewNfc()
        {
            try
            {
#if ANDROID
                var nfcAdapter = Android.Nfc.NfcAdapter.GetDefaultAdapter(Android.App.Application.Context);
                // A device without NFC has no default adapter, so this is null. An adapter that
                // exists but is turned off also falls back to the QR flow.
                var isNfcAvailable = nfcAdapter != null && nfcAdapter.IsEnabled;
#else
                var nfcService = new NfcService();
                var isNfcAvailable = nfcService.IsNfcSupported() && nfcService.IsNfcEnabled();
#endif
                if (isNfcAvailable)
                    await Shell.Current.GoToAsync($"///nfcscanner?mode=addnfc&userId={_userId}");
                else
                    await ShowAddNfcQrCode();
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async Task ShowAddNfcQrCode()
        {
            try
            {
                // The new Guid makes each generated payload different even for the same user and
                // name.
                string qrData = $"PRILELIN_ADD_NFC:{_userId}:{_userName}:{Guid.NewGuid()}";
                await Navigation.PushAsync(new AddNfcQrDisplayPage(_userId, _userName, qrData));
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async Task ShowDetailedStats()
        {
            string level = CalculateUserLevel(_userPoints);
            int progress = CalculateLevelProgress(_userPoints);
            // Both counts are estimated from points with integer division and a cap. For example,
            // 300 points give 20 articles and 15 tasks, while 1000 points give min(66, 50) = 50
            // and min(50, 30) = 30.
            int articlesRead = Math.Min(_userPoints / 15, 50);
            int tasksCompleted = Math.Min(_userPoints / 20, 30);
            await DisplayAlert(Tr.L("إحصائياتك التفصيلية 📊", "ئاماری وردت 📊", "Your Detailed Stats 📊"),
                $"👤 {Tr.L("الاسم", "ناو", "Name")}: {_userName}\n" +
                $"🏙️ {Tr.L("المدينة", "شار", "City")}: {_userCity}\n" +
                $"🌱 {Tr.L("النقاط الكلية", "کۆی خاڵەکان", "Total points")}: {_userPoints} {Tr.L("إيكوز", "ئیکۆ", "Ecos")}\n" +
                $"🏆 {Tr.L("المستوى", "ئاست", "Level")}: {level}\n" +
                $"📈 {Tr.L("تقدم المستوى", "پێشکەوتنی ئاست", "Level progress")}: {progress}%\n" +
                $"📚 {Tr.L("المقالات المقروءة", "وتارەکانی خوێندراوە", "Articles read")}: {articlesRead}\n" +
                $"✅ {Tr.L("المهام المكتملة", "ئەرکەکانی تەواوبووە", "Tasks completed")}: {tasksCompleted}",
                Tr.L("رائع!", "نایاب!", "Great!"));
        }

        private async Task LogOut()
        {
            try
            {
                bool confirmLogout = await DisplayAlert(Tr.L("تسجيل الخروج 🚪", "چوونەدەرەوە 🚪", "Log Out 🚪"),
                    Tr.L("هل أنت متأكد من تسجيل الخروج؟\nستحتاج لإعادة تسجيل الدخول مرة أخرى.", "دڵنیایت لە چوونەدەرەوە؟\nپێویستە دووبارە بچیتە ژوورەوە.", "Are you sure you want to log out?\nYou'll need to log in again."),
                    Tr.L("نعم، سجل خروجي", "بەڵێ، بمچوونە دەرەوە", "Yes, log me out"), Tr.L("لا، البقاء", "نا، بمێنمەوە", "No, stay"));
                if (confirmLogout)
                {
                    // This clears every stored preference, not only the session, so the saved user
                    // name goes too.
                    Preferences.Clear();
                    await Shell.Current.GoToAsync("//login");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async Task LoadUserActivitiesAsync()
        {
            try
            {
                // Without a positive user id nothing is fetched and the activity area is left
                // untouched.
                if (_userId <= 0) return;
                var activities = await _apiService.GetUserActivities(_userId, 10);
                // The await may resume off the UI thread, so the view changes are posted to the
                // main thread.
                MainThread.BeginInvokeOnMainThread(() => UpdateActivitiesUI(activities));
            }
            catch (Exception)
            {
            }
        }

        private void UpdateActivitiesUI(List<UserActivityDto> activities)
        {
            try
            {
                LoadingBorder.IsVisible = false;

                // Remove previously added activity items (keep loading & no-activities borders)
                foreach (var child in ActivitiesContainer.Children.Where(child => child != LoadingBorder && child != NoActivitiesBorder).ToList())
                {
                    ActivitiesContainer.Children.Remove(child);
                }

                if (activities == null || !activities.Any())
                {
                    NoActivitiesBorder.IsVisible = true;
                    ViewAllActivitiesButton.IsVisible = false;
                    return;
                }

                NoActivitiesBorder.IsVisible = false;
                // Up to 10 activities are fetched, but at most 5 are drawn here. The rest are
                // reachable through the view-all button.
                var displayCount = Math.Min(activities.Count, 5);
                for (int i = 0; i < displayCount; i++)
                {
                    ActivitiesContainer.Children.Add(CreateActivityBorder(activities[i]));
                }

                ViewAllActivitiesButton.IsVisible = activities.Count > 0;
            }
            catch (Exception)
            {
                // Any failure while building the list falls back to the empty state.
                LoadingBorder.IsVisible = false;
                NoActivitiesBorder.IsVisible = true;
                ViewAllActivitiesButton.IsVisible = false;
            }
        }

        private Border CreateActivityBorder(UserActivityDto activity)
        {
            var activityBorder = new Border
            {
                BackgroundColor = Color.FromArgb(activity.GetActivityBackgroundColor()),
                StrokeThickness = 0,
                Padding = new Thickness(15),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 }
            };

            // The type match ignores case. A null type matches neither value, so the row gets no
            // tap action.
            if (activity.ActivityType?.ToLower() == "article" || activity.ActivityType?.ToLower() == "text")
            {
                // Only rows with a positive content id can be opened. Their background is replaced
                // with a fixed light green, overriding the activity's own color.
                if (activity.ContentId > 0)
                {
                    var tapGesture = new TapGestureRecognizer();
                    tapGesture.Tapped += async (sender, e) =>
                    {
                        // The lambda captures the activity, so ContentId is read when the row is
                        // tapped.
                        await OnArticleActivityTapped(activity.ContentId);
                    };
                    activityBorder.GestureRecognizers.Add(tapGesture);
                    activityBorder.BackgroundColor = Color.FromArgb("#E8F5E8");
                }
            }

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 10
            };

            var iconLabel = new Label
            {
                Text = activity.GetActivityIcon(),
                FontSize = 24,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(iconLabel, 0);

            var textStack = new StackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };

            var titleLabel = new Label
            {
                Text = activity.ActivityTitle ?? Tr.L("نشاط غير محدد", "چالاکی نادیار", "Unknown activity"),
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb(activity.GetActivityColor())
            };

            var timeLabel = new Label
            {
                Text = activity.TimeAgo ?? Tr.L("الآن", "ئێستا", "Now"),
                FontSize = 12,
                TextColor = Color.FromArgb("#666")
            };

            textStack.Children.Add(titleLabel);
            textStack.Children.Add(timeLabel);
            Grid.SetColumn(textStack, 1);

            var pointsLabel = new Label
            {
                Text = $"+{activity.Points} 🌱",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#4CAF50"),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(pointsLabel, 2);

            grid.Children.Add(iconLabel);
            grid.Children.Add(textStack);
            grid.Children.Add(pointsLabel);

            activityBorder.Content = grid;

            return activityBorder;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The handler is detached before stopping. Errors are swallowed so that the messaging
            // unsubscribes below still run.
            try { if (_pedometer != null && _pedometer.IsSupported) { _pedometer.ReadingChanged -= OnStepCountChanged; _pedometer.Stop(); } } catch { }
            // The page stops receiving points and activity-completed messages while it is hidden.
            MessagingCenter.Unsubscribe<PointsNotificationService, int>(this, "PointsUpdated");
            MessagingCenter.Unsubscribe<ArticleQuizPage>(this, "ActivityCompleted");
        }

        private async void OnGamesPageClicked(object sender, EventArgs e) => await Navigation.PushAsync(new GamesPage());

        private async Task OnArticleActivityTapped(int articleId)
        {
            try { await Shell.Current.GoToAsync($"articlereader?articleId={articleId}&reviewMode=true"); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح المقالة: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnViewAllActivitiesClicked(object sender, EventArgs e)
        {
            try { await Shell.Current.GoToAsync("activities"); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح صفحة النشاطات: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnQrScanClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new QRScannerPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح ماسح QR: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnNfcOptionsClicked(object sender, EventArgs e)
        {
            try
            {
                string[] smartPassportOptions = { Tr.L("تسجيل دخول لطفل آخر 👶", "چوونەژوورەوە بۆ منداڵێکی تر 👶", "Login for another child 👶"),
                                                  Tr.L("ربط جواز جديد 📿", "بەستنەوەی پاسپۆرتێکی نوێ 📿", "Link a new passport 📿") };
                string action = await DisplayActionSheet(Tr.L("الجواز الذكي", "پاسپۆرتی زیرەک", "Smart Passport"), Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"), null, smartPassportOptions);
                // Dismissing the sheet without a choice can yield null or empty, which is treated
                // the same as Cancel.
                if (action == Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel") || string.IsNullOrEmpty(action)) return;
                // Contains is used because the displayed option ends with an emoji that this text
                // leaves out.
                if (action.Contains(Tr.L("تسجيل دخول لطفل آخر", "چوونەژوورەوە بۆ منداڵێکی تر", "Login for another child")))
                    await LoginForAnotherChild();
                else if (action.Contains(Tr.L("ربط جواز جديد", "بەستنەوەی پاسپۆرتێکی نوێ", "Link a new passport")))
                    await AddNewNfc();
            }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnEcoAiChatClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new EcoAiChatPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح الشات: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnLuckWheelClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new LuckWheelPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح عجلة الحظ: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnEmotionExplorerClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new EmotionWheelPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح مستكشف المشاعر: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async Task LoginForAnotherChild()
        {
            try
            {
                bool confirmNewQr = await DisplayAlert(Tr.L("إنشاء QR للطفل الآخر", "دروستکردنی QR بۆ منداڵی تر", "Create QR for another child"),
                    Tr.L("ستحتاج الآن لمسح الجواز الذكي للطفل باستخدام NFC لإنشاء رمز QR آمن له.\n\nتأكد أن لديك جواز الطفل معك!", "ئێستا پێویستت بە سکانکردنی پاسپۆرتی زیرەکی منداڵەکە بە NFC هەیە بۆ دروستکردنی کۆدی QR ئارامی بۆ ئەو.\n\nدڵنیابە پاسپۆرتی منداڵەکە لەگەڵتدایە!", "You'll now need to scan the child's smart passport using NFC to create a secure QR code for them.\n\nMake sure you have the child's passport with you!"),
                    Tr.L("متابعة", "بەردەوامبوون", "Continue"), Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel"));
                if (!confirmNewQr) return;
                // The three slashes make this an absolute route, replacing the current navigation
                // stack instead of pushing onto it.
                await Shell.Current.GoToAsync("///nfcscanner?mode=createqr");
            }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnSettingsClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new SettingsPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح الإعدادات: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private async void OnQrClicked(object sender, EventArgs e)
        {
            try { await Navigation.PushAsync(new QRScannerPage()); }
            catch (Exception ex) { await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), "فشل في فتح قارئ QR: " + ex.Message, Tr.L("موافق", "باشە", "OK")); }
        }

        private void LoadMenuItems()
        {
            var items = new List<MenuItemModel>
            {
                new MenuItemModel { Title = Tr.L("المقالات", "وتارەکان", "Articles"), IconSource = "article_48_white_fill.png", BackgroundColor = "#FF6B6B", ActionName = "Articles" },
                new MenuItemModel { Title = "QR", IconSource = "qr_48_white.png", BackgroundColor = "#008800", ActionName = "Qr" },
                new MenuItemModel { Title = Tr.L("ملفي", "پرۆفایلم", "My Profile"), IconSource = "person_48_white_fill.png", BackgroundColor = "#FFC107", ActionName = "Profile" },
                new MenuItemModel { Title = Tr.L("المتجر", "فرۆشگا", "Store"), IconSource = "gift.png", BackgroundColor = "#26A69A", ActionName = "Store" },
                new MenuItemModel { Title = Tr.L("المهام البيئية", "ئەرکە ژینگەییەکان", "Eco Tasks"), IconSource = "map_48_white_fill.png", BackgroundColor = "#FF9800", ActionName = "EcoTasks" },
                new MenuItemModel { Title = Tr.L("الهدايا", "دیارییەکان", "Rewards"), IconSource = "gift.png", BackgroundColor = "#E91E63", ActionName = "Partners" },
                new MenuItemModel { Title = Tr.L("إعدادات", "ڕێکخستنەکان", "Settings"), IconSource = "settings.png", BackgroundColor = "#888888", ActionName = "Settings" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_Carbon"], IconSource = "carboon_calc_48_white.png", BackgroundColor = "#2C3E50", ActionName = "Tasks" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_Map"], IconSource = "map_48_white_fill.png", BackgroundColor = "#4ECDC4", ActionName = "Map" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_Games"], IconSource = "sports_esports_48_white_fill.png", BackgroundColor = "#6BCF7F", ActionName = "Games" },
                new MenuItemModel { Title = Tr.L("الجواز الذكي", "پاسپۆرتی زیرەک", "Smart Passport"), IconSource = "nfc_48_white.png", BackgroundColor = "#3F51B5", ActionName = "Nfc" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_EcoAi"], IconSource = "ecobot.png", BackgroundColor = "#F38181", ActionName = "EcoAi" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_LuckWheel"], IconSource = "luck_wheel.png", BackgroundColor = "#9C27B0", ActionName = "LuckWheel" },
                new MenuItemModel { Title = LocalizationService.Instance["Menu_EmotionExplorer"], IconSource = "emotion_wheel_icon.png", BackgroundColor = "#EC407A", ActionName = "EmotionExplorer" }
            };
            var infiniteItems = new List<MenuItemModel>();
            // Three copies of the menu are laid end to end so that the scroll view can start on
            // the middle copy and be scrolled either way before reaching an end.
            for (int i = 0; i < 3; i++) infiniteItems.AddRange(items);
            _menuItemBorders.Clear();
            MenuItemsContainer.Children.Clear();
            foreach (var item in infiniteItems)
            {
                var border = CreateMenuItemBorder(item);
                MenuItemsContainer.Children.Add(border);
                _menuItemBorders.Add(border);
            }
            // Width of one copy, used as the start offset. For example, 7 items with an ItemWidth
            // of 100 give 700, the left edge of the second copy.
            _singleSetWidth = items.Count * ItemWidth;
            // The short delay lets the newly added borders be laid out before the scroll. The jump
            // is not animated, so the user never sees the first copy.
            MainThread.BeginInvokeOnMainThread(async () => { await Task.Delay(100); await MenuScrollView.ScrollToAsync(_singleSetWidth, 0, false); });
        }
    }
}
