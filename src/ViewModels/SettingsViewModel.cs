/*
 * Backs the settings page. The constructor loads the display name, the language and two enum
 * choices into bindable labels. Each policy or accuracy command writes its value to the settings
 * store and then calls ApplyAll, so the labels follow the stored values. The other commands
 * navigate to the language picker, the blocklist or back, or clear all ping history after a
 * confirmation alert.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly IPingStore _pings;
    private readonly ILocalizationService _localization;

    public SettingsViewModel(ISettingsStore settings, IPingStore pings, ILocalizationService localization)
    {
        _settings = settings;
        _pings = pings;
        _localization = localization;
        ApplyAll();
    }

    [ObservableProperty]
    private string _myDisplayName = "";

    [ObservableProperty]
    private string _languageDisplay = "";

    [ObservableProperty]
    private string _defaultPolicyLabel = "";

    [ObservableProperty]
    private string _accuracyLabel = "";

    /// <summary>
    /// Runs on every change, including the assignment in ApplyAll. The store therefore keeps the
    /// trimmed name, while the field keeps what was typed.
    /// </summary>
    partial void OnMyDisplayNameChanged(string value) => _settings.MyDisplayName = value.Trim();

    /// <summary>Reloads every value from the stores, e.g. on returning from the language picker.</summary>
    public void ApplyAll()
    {
        MyDisplayName = _settings.MyDisplayName ?? "";
        // Shows the native name of the current language. It falls back to the raw code when no
        // listed language has that code.
        LanguageDisplay = _localization.Languages.FirstOrDefault(l => l.Code == _localization.CurrentLanguage)?.NativeName
                          ?? _localization.CurrentLanguage;
        // Any policy other than AlwaysAllow or Block shows as "Ask each time". Likewise, any
        // accuracy other than Balanced or BatterySaver shows as Best.
        DefaultPolicyLabel = _settings.DefaultIncomingPolicy switch
        {
            ContactPolicy.AlwaysAllow => "⭐ Always allow",
            ContactPolicy.Block => "🔕 Always deny",
            _ => "⌛ Ask each time",
        };
        AccuracyLabel = _settings.Accuracy switch
        {
            LocationAccuracy.Balanced => "⚖ Balanced",
            LocationAccuracy.BatterySaver => "🔋 Battery saver",
            _ => "🎯 Best (GPS)",
        };
    }

    private void SetPolicy(ContactPolicy policy) { _settings.DefaultIncomingPolicy = policy; ApplyAll(); }
    private void SetAccuracy(LocationAccuracy accuracy) { _settings.Accuracy = accuracy; ApplyAll(); }

    [RelayCommand] private void SetPolicyAllow() => SetPolicy(ContactPolicy.AlwaysAllow);
    [RelayCommand] private void SetPolicyAsk() => SetPolicy(ContactPolicy.AskEachTime);
    [RelayCommand] private void SetPolicyDeny() => SetPolicy(ContactPolicy.Block);
    [RelayCommand] private void SetAccuracyBest() => SetAccuracy(LocationAccuracy.Best);
    [RelayCommand] private void SetAccuracyBalanced() => SetAccuracy(LocationAccuracy.Balanced);
    [RelayCommand] private void SetAccuracySaver() => SetAccuracy(LocationAccuracy.BatterySaver);

    [RelayCommand] private Task ChooseLanguage() => Shell.Current.GoToAsync("LanguagePickerPage");
    [RelayCommand] private Task OpenBlocklist() => Shell.Current.GoToAsync("BlocklistPage");
    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");

    [RelayCommand]
    private async Task ClearHistory()
    {
        // DeleteAll runs only when the user picks "Delete" in the alert.
        if (await Shell.Current.DisplayAlert("Clear history", "Delete every sent and received ping?", "Delete", "Cancel"))
            _pings.DeleteAll();
    }
}
