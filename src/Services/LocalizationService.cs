using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace JallaTec.Services;

public record LanguageInfo(string Code, string NativeName, string EnglishName);

public interface ILocalizationService : INotifyPropertyChanged
{
    IReadOnlyList<LanguageInfo> Languages { get; }
    string CurrentLanguage { get; }
    string this[string key] { get; }
    Task InitializeAsync();
    Task SetLanguageAsync(string code);
}

/// <summary>The localization service for code outside dependency injection (converters, ProGate).</summary>
public static class LocStatic
{
    public static ILocalizationService? Current { get; set; }
}

/// <summary>
/// Translations from Resources/Raw/i18n/{code}.json. A key the chosen language lacks falls
/// back to English, and one English lacks too to the key itself. The choice is kept in
/// Preferences; raising "Item" (the name MAUI gives the indexer) refreshes every text bound through it.
/// </summary>
public class LocalizationService : ILocalizationService
{
    private const string KeyLanguage = "klocator.language";
    private Dictionary<string, string> _english = new();
    private Dictionary<string, string> _current = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LanguageInfo> Languages { get; } = new[]
    {
        new LanguageInfo("en", "English", "English"),
        new LanguageInfo("es", "Español", "Spanish"),
    };

    public string CurrentLanguage => Preferences.Get(KeyLanguage, null)
        ?? Languages.FirstOrDefault(l => l.Code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)?.Code ?? "en";

    public string this[string key]
        => _current.TryGetValue(key, out var text) || _english.TryGetValue(key, out text) ? text : key;

    public async Task InitializeAsync()
    {
        _english = await LoadAsync("en");
        _current = CurrentLanguage == "en" ? _english : await LoadAsync(CurrentLanguage);
        Raise();
    }

    public async Task SetLanguageAsync(string code)
    {
        if (Languages.All(l => l.Code != code)) return;
        Preferences.Set(KeyLanguage, code);
        await InitializeAsync();
    }

    private static async Task<Dictionary<string, string>> LoadAsync(string code)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync($"i18n/{code}.json");
        return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream) ?? new();
    }

    private void Raise()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }
}
