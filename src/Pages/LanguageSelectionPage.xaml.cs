/*
 * Shows three language cards (Arabic, Kurdish, English) and lets the user preview a choice before
 * confirming it. The constructor starts from the current language, and each tap goes through
 * Select, which applies the language with its second argument false and redraws the cards.
 * Continue applies the same language with that argument true, stores a preference flag, and
 * navigates to login.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NortaVan.Services;

namespace NortaVan.Pages
{
    public partial class LanguageSelectionPage : ContentPage
    {
        private string _selectedLang = "ar";

        public LanguageSelectionPage()
        {
            InitializeComponent();
            _selectedLang = LocalizationService.Instance.CurrentLanguage;
            // Any other language code falls back to Arabic, so exactly one card is highlighted.
            if (_selectedLang != "ar" && _selectedLang != "ku" && _selectedLang != "en")
                _selectedLang = "ar";
            UpdateSelectionUI();
        }

        private void OnArabicTapped(object sender, EventArgs e) => Select("ar");
        private void OnKurdishTapped(object sender, EventArgs e) => Select("ku");
        private void OnEnglishTapped(object sender, EventArgs e) => Select("en");

        private void Select(string lang)
        {
            _selectedLang = lang;
            LocalizationService.Instance.SetLanguage(lang, false);
            UpdateSelectionUI();
        }

        private void UpdateSelectionUI()
        {
            // Reset borders/checkmarks
            ArCard.Stroke = Color.FromArgb("#E0E0E0");
            KuCard.Stroke = Color.FromArgb("#E0E0E0");
            EnCard.Stroke = Color.FromArgb("#E0E0E0");
            // Clearing all three cards first leaves only the selected one highlighted.
            ArCheck.IsVisible = KuCheck.IsVisible = EnCheck.IsVisible = false;

            var greenAccent = Color.FromArgb("#4CAF50");

            switch (_selectedLang)
            {
                case "ku":
                    KuCard.Stroke = greenAccent;
                    KuCheck.IsVisible = true;
                    break;
                case "en":
                    EnCard.Stroke = greenAccent;
                    EnCheck.IsVisible = true;
                    break;
                // Only "ar", "ku" or "en" are ever stored, so this branch means Arabic.
                default:
                    ArCard.Stroke = greenAccent;
                    ArCheck.IsVisible = true;
                    break;
            }
        }

        private async void OnContinueClicked(object sender, EventArgs e)
        {
            LocalizationService.Instance.SetLanguage(_selectedLang, true);
            // The "//" route is absolute, so it replaces the current navigation stack.
            Preferences.Set("language_selected", true);
            await Shell.Current.GoToAsync("//login");
        }
    }
}
