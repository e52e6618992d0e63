using NortaVan.Helpers;
using NortaVan.Services;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace NortaVan.Pages
{
    public partial class SettingsPage : ContentPage
    {
        ObservableCollection<string> waveAnimationOptions;
        bool isLoading = true;

        public SettingsPage()
        {
            InitializeComponent();
            
            // ضبط قائمة أنواع التأثيرات
            InitializeWaveAnimationOptions();
            
            // ضبط قائمة اللغات
            InitializeLanguageOptions();
            
            // تحميل الإعدادات المحفوظة
            LoadCurrentSettings();
            
            // ربط الحدث
            WaveAnimationPicker.SelectedIndexChanged += OnWaveAnimationChanged;
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // تحميل الإعدادات كل مرة تدخل الصفحة
            LoadCurrentSettings();
            
            // ✅ التحقق من دعم NFC وإظهار الزر إذا كان متوفراً
            CheckNfcSupport();
            
            // ✅ تحميل واجهة الإصدار
            LoadAppVersion();
        }
        
        // ضبط قائمة أنواع حركة الموجات (بالترجمة)
        void InitializeWaveAnimationOptions()
        {
            // Item order defines the stored wave_animation_type value: index 0 = flat, 1 = sine
            // wave.
            waveAnimationOptions = new ObservableCollection<string>
            {
                Tr.L("بدون تأثير (Flat)", "بێ کاریگەری (Flat)", "No Effect (Flat)"),
                Tr.L("موجة عادية (Sine Wave)", "شەپۆلی ئاسایی (Sine Wave)", "Normal Wave (Sine Wave)")
            };
            
            WaveAnimationPicker.ItemsSource = waveAnimationOptions;
        }
        
        // تحميل الإعدادات الحالية
        void LoadCurrentSettings()
        {
            // isLoading stays true while both pickers are set from saved values, so the
            // SelectedIndexChanged handlers return early and neither re-save a value nor show a
            // "Saved" alert on every page visit. Setting it back to false at the end re-arms them.
            isLoading = true;
            
            // تحميل نوع حركة الموجات
            int savedWaveType = Preferences.Get("wave_animation_type", 1); // the home page's default: a wave
            // A saved value outside 0..1 is passed straight to the picker; UpdateEffectDescription
            // then leaves the description text unchanged for it.
            WaveAnimationPicker.SelectedIndex = savedWaveType;
            
            // تحديث الوصف
            UpdateEffectDescription(savedWaveType);
            
            // تحميل اللغة
            string currentLang = Preferences.Get("app_language", "ar");
            // Picker index order must match the ItemsSource order in InitializeLanguageOptions and
            // the mapping in OnLanguageChanged: 0 = ar, 1 = ku, 2 = en. Any unknown saved code
            // falls back to Arabic.
            LanguagePicker.SelectedIndex = currentLang switch
            {
                "ku" => 1,
                "en" => 2,
                _ => 0
            };
            
            isLoading = false;
        }
        
        // تحديث وصف التأثير (مترجم)
        void UpdateEffectDescription(int waveType)
        {
            // Descriptions are indexed by the saved wave type, so their order must follow
            // waveAnimationOptions: 0 = flat, 1 = sine wave.
            string[] descriptions = 
            {
                Tr.L("بدون تأثير: جميع العناصر على نفس المستوى - قائمة مستقيمة بدون حركة",
                     "بێ کاریگەری: هەموو بەشەکان لە یەک ئاستدان - لیستێکی ڕاست بەبێ جوڵە",
                     "No effect: all items are on the same level - a straight list with no motion"),
                Tr.L("موجة عادية: حركة سلسة وناعمة - العناصر ترتفع وتنزل بشكل متدرج",
                     "شەپۆلی ئاسایی: جوڵەیەکی نەرم و ڕێک - بەشەکان بە شێوەی پلەپلە بەرز و دادەبەزن",
                     "Normal wave: smooth, gentle motion - items rise and fall gradually")
            };
            
            if (waveType >= 0 && waveType < descriptions.Length)
            {
                EffectDescriptionLabel.Text = descriptions[waveType];
            }
        }
        
        // عند تغيير التأثير
        async void OnWaveAnimationChanged(object sender, EventArgs e)
        {
            // Only user selections reach this point; programmatic loads are filtered by isLoading.
            // The handler is attached after the constructor's first LoadCurrentSettings, so that
            // load never raises it.
            if (isLoading) return;
            
            int selectedIndex = WaveAnimationPicker.SelectedIndex;
            
            // SelectedIndex is -1 when nothing is selected; that is never persisted.
            if (selectedIndex >= 0)
            {
                // حفظ التأثير
                Preferences.Set("wave_animation_type", selectedIndex);
                
                // تحديث الوصف
                UpdateEffectDescription(selectedIndex);
                
                // رسالة تأكيد
                await DisplayAlert(Tr.L("تم الحفظ", "پاشەکەوتکرا", "Saved"),
                    Tr.L("تم حفظ التأثير الجديد! سيظهر عند العودة للصفحة الرئيسية.",
                         "کاریگەرییە نوێیە پاشەکەوتکرا! کاتێک بگەڕێیتەوە بۆ پەڕەی سەرەکی دەردەکەوێت.",
                         "The new effect has been saved! It will appear when you return to the home page."),
                    Tr.L("حسناً", "باشە", "OK"));
            }
        }
        
        // ===== اللغة =====
        
        void InitializeLanguageOptions()
        {
            LanguagePicker.ItemsSource = new List<string> { "العربية", "کوردی", "English" };
        }
        
        async void OnLanguageChanged(object sender, EventArgs e)
        {
            if (isLoading) return;
            
            string lang = LanguagePicker.SelectedIndex switch
            {
                1 => "ku",
                2 => "en",
                _ => "ar"
            };
            
            // The language is applied and saved through LocalizationService, unlike the wave type,
            // which is written to Preferences here directly.
            LocalizationService.Instance.SetLanguage(lang, true);
            
            await DisplayAlert(Tr.L("تم الحفظ", "پاشەکەوتکرا", "Saved"),
                Tr.L("تم تغيير اللغة.", "زمان گۆڕدرا.", "Language changed."),
                Tr.L("حسناً", "باشە", "OK"));
        }
        
        // ✅ التحقق من دعم NFC وإظهار الزر
        void CheckNfcSupport()
        {
            try
            {
#if ANDROID
                var adapter = Android.Nfc.NfcAdapter.GetDefaultAdapter(Android.App.Application.Context);
                // Shown only when the device has an NFC adapter and it is switched on; re-checked
                // on every OnAppearing, so toggling NFC in system settings takes effect on return.
                NfcSection.IsVisible = adapter != null && adapter.IsEnabled;
#else
                using var nfc = new NfcService();
                NfcSection.IsVisible = nfc.IsNfcSupported() && nfc.IsNfcEnabled();
#endif
            }
            catch (Exception)
            {
                // Any exception from the Android NFC lookup hides the section instead of failing
                // the page.
                NfcSection.IsVisible = false;
            }
        }
        
        // زر تسجيل الدخول من أجهزة أخرى
        async void OnLoginFromAnotherDeviceClicked(object sender, EventArgs e)
        {
            try
            {
                // توجيه إلى صفحة إنشاء QR
                await Shell.Current.GoToAsync("///nfcscanner?mode=createqr");
            }
            catch (Exception ex)
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }
        
        // ✅ تحميل واجهة الإصدار (مترجمة)
        void LoadAppVersion()
        {
            AppVersionLabel.Text = Tr.L(
                $"الإصدار {AppInfo.VersionString} ({AppInfo.BuildString})",
                $"وەشانی {AppInfo.VersionString} ({AppInfo.BuildString})",
                $"Version {AppInfo.VersionString} ({AppInfo.BuildString})");
        }
        
        // زر تسجيل الخروج
        async void OnLogoutClicked(object sender, EventArgs e)
        {
            bool confirm = await DisplayAlert(Tr.L("تسجيل خروج", "چوونەدەرەوە", "Log Out"), Tr.L("هل تريد تسجيل الخروج؟", "دەتەوێت بچیتە دەرەوە؟", "Do you want to log out?"), Tr.L("نعم", "بەڵێ", "Yes"), Tr.L("لا", "نا", "No"));
            if (!confirm) return;
            
            // حذف بيانات المستخدم
            Preferences.Remove("user_id");
            Preferences.Remove("user_name");
            Preferences.Remove("auth_token");
            
            // العودة لصفحة تسجيل الدخول
            await Shell.Current.GoToAsync("///login");
        }
    }
}
