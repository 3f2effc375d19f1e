/*
 * Runs the first-launch steps 0 to 3, shown one at a time by the IsStep flags. Leaving step 1 asks
 * for the app's permissions. Finish saves the user's name, and both Finish and Skip mark
 * onboarding done before going back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class OnboardingViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;

    public OnboardingViewModel(ISettingsStore settings)
    {
        _settings = settings;
        // The backing field is set directly, so a saved name is shown prefilled without raising a
        // change event.
        _myName = settings.MyDisplayName ?? "";
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep0), nameof(IsStep1), nameof(IsStep2), nameof(IsStep3))]
    private int _step;

    [ObservableProperty]
    private string _myName;

    public bool IsStep0 => Step == 0;
    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;

    [RelayCommand]
    private async Task Next()
    {
        // The permissions are requested one after another and their results are not checked, so
        // the flow moves on even when one is refused.
        if (IsStep1)
        {
            // The permissions the app uses: location, SMS, contacts and notifications.
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            await Permissions.RequestAsync<Permissions.Sms>();
            await Permissions.RequestAsync<Permissions.ContactsRead>();
            await Permissions.RequestAsync<Permissions.PostNotifications>();
        }
        // Next never goes past the last step.
        Step = Math.Min(Step + 1, 3);
    }

    [RelayCommand]
    private async Task Finish()
    {
        // A blank name keeps the saved name. Otherwise it is stored trimmed.
        if (!string.IsNullOrWhiteSpace(MyName)) _settings.MyDisplayName = MyName.Trim();
        await Skip();
    }

    [RelayCommand]
    private async Task Skip()
    {
        // The flag is set before going back.
        _settings.OnboardingCompleted = true;
        await Shell.Current.GoToAsync("..");
    }
}
