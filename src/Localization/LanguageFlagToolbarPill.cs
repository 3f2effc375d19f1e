/*
 * A toolbar button shows the current language code in upper case, such as "🌐 EN", and opens the
 * language picker route when tapped. It relabels itself on any property change the shared
 * localization service raises.
 */
using JallaTec.Services;

namespace JallaTec.Localization;

/// <summary>A small pill showing the current language; a tap opens the language picker.</summary>
public class LanguageFlagToolbarPill : ContentView
{
    private readonly Button _button = new() { Padding = new Thickness(10, 2) };

    public LanguageFlagToolbarPill()
    {
        _button.Clicked += async (_, _) =>
        {
            // A failed navigation is swallowed so it cannot escape the async event handler.
            try { await Shell.Current.GoToAsync("LanguagePickerPage"); } catch { }
        };
        if (LocStatic.Current is { } loc)
            loc.PropertyChanged += (_, _) => UpdateText();
        UpdateText();
        Content = _button;
    }

    public Thickness ButtonMargin
    {
        get => _button.Margin;
        set => _button.Margin = value;
    }

    private void UpdateText() => _button.Text = $"🌐 {(LocStatic.Current?.CurrentLanguage ?? "en").ToUpperInvariant()}";
}
