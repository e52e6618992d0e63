/*
 * Keeps the current language, read once from Preferences (Arabic when none is saved) and then
 * cached, and fetches AppResources strings in that culture. SetLanguage replaces the cached
 * language and the resource culture, sets the flow direction of each open window's page, and
 * notifies bindings.
 */
using System.ComponentModel;
using System.Globalization;
using NortaVan.Resources.Strings;

namespace NortaVan.Services;

/// <summary>
/// اللغة الحالية (ar / ku / en) ونصوص AppResources بها. العربية هي اللغة الأساسية.
/// </summary>
public class LocalizationService : INotifyPropertyChanged
{
    private const string LanguageKey = "app_language";
    private string? _currentLanguage;

    public static LocalizationService Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage => _currentLanguage ??= Preferences.Get(LanguageKey, "ar");

    // العربية والكردية (السورانية) تُكتبان من اليمين إلى اليسار
    public bool IsRtl => CurrentLanguage != "en";

    /// <summary>
    /// A key that is missing from the resources comes back as the key itself.
    /// </summary>
    public string this[string key] =>
        AppResources.ResourceManager.GetString(key, CultureInfo.GetCultureInfo(CurrentLanguage)) ?? key;

    public void SetLanguage(string lang, bool persist)
    {
        _currentLanguage = lang;
        AppResources.Culture = CultureInfo.GetCultureInfo(lang);
        if (persist)
            Preferences.Set(LanguageKey, lang);

        var direction = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (var window in Application.Current?.Windows ?? [])
            if (window.Page is { } page)
                page.FlowDirection = direction;

        // A null property name tells listeners that every property has changed, including this
        // indexer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
