using JallaTec.Services;
using Microsoft.Maui.Controls.Xaml;

namespace JallaTec.Localization;

/// <summary>
/// {i18n:Translate Key}: a binding to the localization service's indexer, so text shown
/// before the translations load, or before a language switch, updates when they do.
/// </summary>
[ContentProperty(nameof(Key))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = "";

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]", BindingMode.OneWay, source: LocStatic.Current);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
