using System.Text.Json;
using Microsoft.Maui.Storage;

namespace NortaVan.Pages;

public partial class EmotionWheelPage : ContentPage
{
    public EmotionWheelPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Declared async void, so it catches its own exceptions and reports them in an alert, because
    /// OnAppearing cannot await it.
    /// </summary>
    private async void LoadEmotionWheel()
    {
        try
        {
            // قراءة ملف HTML من الموارد
            using var stream = await FileSystem.OpenAppPackageFileAsync("emotion_wheel.html");
            using var reader = new StreamReader(stream);
            var htmlContent = await reader.ReadToEndAsync();
            
            // تحميل المحتوى في WebView
            EmotionWebView.Source = new HtmlWebViewSource { Html = htmlContent };
        }
        catch (Exception ex)
        {
            await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "حسناً");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited, so the source is set only after the file read finishes, and the wheel is
        // reloaded and reset on every appearance.
        LoadEmotionWheel();
        
        // إضافة مستمع للرسائل من WebView
        EmotionWebView.Navigating += OnWebViewNavigating;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        EmotionWebView.Navigating -= OnWebViewNavigating;
    }

    private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
    {
        if (e.Url.StartsWith("eco://"))
        {
            e.Cancel = true;

            try
            {
                if (e.Url.StartsWith("eco://emotion_selected/"))
                {
                    // استخراج البيانات
                    var dataJson = Uri.UnescapeDataString(e.Url.Replace("eco://emotion_selected/", ""));
                    
                    using var jsonDoc = JsonDocument.Parse(dataJson);
                    var root = jsonDoc.RootElement;

                    // Missing properties fall back to defaults: empty levels, a smiley emoji and
                    // the "finish" action.
                    string level1 = root.TryGetProperty("level1", out var l1) ? l1.GetString() : "";
                    string level2 = root.TryGetProperty("level2", out var l2) ? l2.GetString() : "";
                    string level3 = root.TryGetProperty("level3", out var l3) ? l3.GetString() : "";
                    string emoji = root.TryGetProperty("emoji", out var em) ? em.GetString() : "😊";
                    string action = root.TryGetProperty("action", out var act) ? act.GetString() : "finish";
                    
                    // حفظ في الـ Log
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string logEntry = $"\n[{timestamp}] {dataJson}";
                    
                    // The log is one growing string that is read, extended and written back, with
                    // one newline-prefixed entry per selection.
                    string existingLog = Preferences.Get("emotion_log", "");
                    existingLog += logEntry;
                    Preferences.Set("emotion_log", existingLog);

                    // حفظ آخر عاطفة
                    Preferences.Set("last_emotion_level1", level1);
                    Preferences.Set("last_emotion_level2", level2);
                    Preferences.Set("last_emotion_level3", level3);
                    Preferences.Set("last_emotion_emoji", emoji);
                    Preferences.Set("last_emotion_timestamp", timestamp);

                    // إذا كان العمل هو الانتقال للشات
                    if (action == "go_to_chat")
                    {
                        // Any action other than "go_to_chat" takes the confirm-and-pop path.
                        await GoToChatWithEmotion(level1, level2, level3, emoji);
                    }
                    else
                    {
                        // العودة للصفحة الرئيسية
                        await DisplayAlert("تم", $"تم حفظ مشاعرك: {level1} 🎉", "حسناً");
                        await Navigation.PopAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "حسناً");
            }
        }
    }

    /// <summary>
    /// Builds a path such as "Joy &gt; Optimism &gt; Hopeful" and skips empty levels, so level1
    /// "Joy" with an empty level2 and level3 "Calm" gives "Joy &gt; Calm".
    /// </summary>
    private async Task GoToChatWithEmotion(string level1, string level2, string level3, string emoji)
    {
        try
        {
            string emotionText = level1;
            if (!string.IsNullOrEmpty(level2))
                emotionText += $" > {level2}";
            if (!string.IsNullOrEmpty(level3))
                emotionText += $" > {level3}";

            // حفظ البيانات في Preferences
            Preferences.Set("emotion_from_wheel", emotionText);
            Preferences.Set("emotion_emoji", emoji);
            Preferences.Set("emotion_context", "emotion_wheel");
            
            // الانتقال إلى EcoAiChatPage
            var chatPage = new EcoAiChatPage(emotionText, emoji);
            // The chat page is pushed before this page is removed, so going back from the chat
            // skips the wheel.
            await Navigation.PushAsync(chatPage);
            
            // إزالة عجلة المشاعر من الـ Stack
            Navigation.RemovePage(this);
        }
        catch (Exception ex)
        {
            await DisplayAlert("خطأ", $"حدث خطأ: {ex.Message}", "حسناً");
        }
    }
}
