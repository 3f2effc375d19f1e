/*
 * Lists the languages offered by the localization service and marks the current one with a check.
 * Choose switches the language, updates the marks and goes back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class LanguageRow : ObservableObject
{
    public LanguageRow(LanguageInfo language) => Language = language;

    public LanguageInfo Language { get; }
    public string NativeName => Language.NativeName;
    public string EnglishName => Language.EnglishName;

    [ObservableProperty]
    private string _checkMark = "";
}

public partial class LanguagePickerViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;

    public LanguagePickerViewModel(ILocalizationService localization)
    {
        _localization = localization;
        // The rows are built once from the service's language list.
        Languages = localization.Languages.Select(l => new LanguageRow(l)).ToList();
        MarkCurrent();
    }

    public IReadOnlyList<LanguageRow> Languages { get; }

    private void MarkCurrent()
    {
        // The mark goes on the row whose code equals the current language. If no code matches, no
        // row is marked.
        foreach (var row in Languages)
            row.CheckMark = row.Language.Code == _localization.CurrentLanguage ? "✓" : "";
    }

    [RelayCommand]
    private async Task Choose(LanguageRow row)
    {
        await _localization.SetLanguageAsync(row.Language.Code);
        // The marks are set again after the switch so that they match the new current language.
        MarkCurrent();
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
