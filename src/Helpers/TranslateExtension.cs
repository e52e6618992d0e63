using NortaVan.Services;

namespace NortaVan.Helpers;

/// <summary>
/// {loc:Translate Key=X} أو {loc:Translate X}: ربط بنص المفتاح في AppResources، يتبع تغيير اللغة.
/// </summary>
[ContentProperty(nameof(Key))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = "";

    public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]", BindingMode.OneWay, source: LocalizationService.Instance);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
