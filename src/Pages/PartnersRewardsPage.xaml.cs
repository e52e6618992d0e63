/*
 * Shows partner rewards that the signed-in user can redeem with loyalty points. On construction it
 * reads the stored user id and points, and sends the user to login if there is no id. Otherwise it
 * fetches all rewards, sorts them and switches between the loading, list, empty and error
 * sections. Tapping a reward either shows a shortfall alert or, after the user confirms, opens the
 * redeem scanner with the reward's details in the query string.
 */
using NortaVan.Services;
using NortaVan.Helpers;
using Microsoft.Maui.Storage;

namespace NortaVan.Pages
{
    public partial class PartnersRewardsPage : ContentPage
    {
        private readonly PartnersService _partnersService;
        private int _currentUserId;
        /// <summary>
        /// Starts from the stored preference and is replaced by the server's figure once rewards
        /// load; the shortfall alert shows this value.
        /// </summary>
        private int _currentUserPoints;

        public PartnersRewardsPage()
        {
            InitializeComponent();
            _partnersService = new PartnersService();
            // LoadData is async void, so the constructor returns before any data arrives.
            LoadData();
        }

        private async void LoadData()
        {
            try
            {
                // A missing key yields 0, which is treated as not signed in.
                var userId = Preferences.Get("user_id", 0);
                var userPoints = Preferences.Get("user_points", 0);

                if (userId == 0)
                {
                    await Shell.Current.GoToAsync("//login");
                    return;
                }

                _currentUserId = userId;
                _currentUserPoints = userPoints;

                CurrentPointsLabel.Text = userPoints.ToString();

                // ✅ جلب كل الهبات من كل الشركاء
                var data = await _partnersService.GetAllRewardsWithPointsAsync(_currentUserId);

                // A null result, a null list or an empty list all lead to the empty state, and the
                // label keeps the stored points.
                if (data != null && data.AllRewards != null && data.AllRewards.Any())
                {
                    _currentUserPoints = data.UserPoints;
                    CurrentPointsLabel.Text = data.UserPoints.ToString();

                    // ترتيب: المتاحة أولاً، ثم حسب النقاط
                    var sorted = data.AllRewards
                        .OrderByDescending(r => r.CanAfford)
                        .ThenBy(r => r.Points)
                        .ToList();

                    // Affordable rewards come first, then cheaper ones, so rewards costing 50 and
                    // 200 that the user can afford are listed before an unaffordable one costing
                    // 30.
                    RewardsListView.ItemsSource = sorted;

                    LoadingSection.IsVisible = false;
                    RewardsListView.IsVisible = true;
                }
                else
                {
                    LoadingSection.IsVisible = false;
                    EmptySection.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                LoadingSection.IsVisible = false;
                ErrorSection.IsVisible = true;
                // The raw exception message is shown to the user.
                ErrorLabel.Text = ex.Message;
            }
        }

        // ✅ عند الضغط على الهدية → مباشرة بدون "إستبدال"
        private async void OnRewardTapped(object sender, ItemTappedEventArgs e)
        {
            var reward = e.Item as Models.PartnerReward;
            if (reward == null) return;

            ((ListView)sender).SelectedItem = null;

            // CanAfford comes with the reward from the service and is not compared here against
            // _currentUserPoints.
            if (!reward.CanAfford)
            {
                // نقاط غير كافية → رسالة فقط
                await DisplayAlert(Tr.L("نقاط غير كافية", "خاڵی نەگونجاو", "Not enough points"), Tr.L($"تحتاج {reward.Points} نقطة.\nعندك {_currentUserPoints} نقطة.", $"پێویستت بە {reward.Points} خاڵە.\n{_currentUserPoints} خاڵت هەیە.", $"You need {reward.Points} points.\nYou have {_currentUserPoints} points."), Tr.L("موافق", "باشە", "OK"));
                return;
            }

            // ✅ نقاط كافية → فتح الماسح مباشرة
            bool confirm = await DisplayAlert(
                $"🎁 {reward.LocalizedName}",
                Tr.L($"من: {reward.PartnerName}\nالتكلفة: {reward.Points} نقطة\n\nتأكد من الموظف أن الهدية متوفرة، ثم امسح الرمز.", $"لە: {reward.PartnerName}\nنرخ: {reward.Points} خاڵ\n\nلە کارمەند دڵنیابە دیارییەکە بەردەستە، پاشان کۆدەکە سکان بکە.", $"From: {reward.PartnerName}\nCost: {reward.Points} points\n\nConfirm with staff that the reward is available, then scan the code."),
                Tr.L("مسح QR", "سکانی QR", "Scan QR"),
                Tr.L("إلغاء", "هەڵوەشاندنەوە", "Cancel")
            );

            if (confirm)
            {
                // Only the name is escaped, since it may hold spaces, ampersands or non-Latin
                // text; the numeric values are inserted as they are.
                await Shell.Current.GoToAsync(
                    $"redeemScanner?rewardId={reward.Id}&partnerId={reward.PartnerId}&rewardName={Uri.EscapeDataString(reward.LocalizedName)}&points={reward.Points}");
            }
        }
    }
}
