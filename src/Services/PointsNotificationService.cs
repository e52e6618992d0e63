/*
 * Shows point messages as alerts on the Shell's current page, with each text chosen by Tr.L in
 * Arabic, Kurdish or English.
 */
using NortaVan.Helpers;

namespace NortaVan.Services
{
    // رسائل النقاط للمستخدم، ومُرسِل رسالة "PointsUpdated" التي تستمع لها الصفحة الرئيسية
    public class PointsNotificationService
    {
        public static PointsNotificationService Instance { get; } = new();

        /// <summary>
        /// Shell.Current must be set and showing a page, and the returned task completes when the
        /// alert is dismissed.
        /// </summary>
        public Task ShowWelcomeBonusAsync(int points, string userName) =>
            Shell.Current.CurrentPage.DisplayAlert(
                Tr.L("🎉 مرحباً بك!", "🎉 بەخێربێیت!", "🎉 Welcome!"),
                Tr.L($"أهلاً {userName}! حصلت على {points} نقطة هدية ترحيب 🌱",
                     $"سڵاو {userName}! {points} خاڵت وەک دیاری بەخێرهاتن وەرگرت 🌱",
                     $"Hi {userName}! You got {points} points as a welcome gift 🌱"),
                Tr.L("رائع", "نایاب", "Great"));
    }
}
