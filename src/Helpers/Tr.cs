using NortaVan.Services;

namespace NortaVan.Helpers;

/// <summary>
/// نص اللغة الحالية من ثلاث ترجمات مكتوبة في الكود.
/// </summary>
public static class Tr
{
    public static string L(string ar, string ku, string en) =>
        LocalizationService.Instance.CurrentLanguage switch
        {
            "ku" => ku,
            "en" => en,
            _ => ar
        };
}
