/*
 * Upgrade opens the license page. Restore asks the license service to refresh and shows the
 * message it returns in an alert. GoBack returns to the previous page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>The app sells licenses, not store purchases: upgrading opens the license page.</summary>
public partial class UpgradeViewModel : ObservableObject
{
    private readonly ILicenseService _license;

    public UpgradeViewModel(ILicenseService license) => _license = license;

    [RelayCommand] private Task Upgrade() => Shell.Current.GoToAsync("LicensePage");

    [RelayCommand]
    private async Task Restore()
    {
        var result = await _license.RefreshAsync();
        await Shell.Current.DisplayAlert("Restore license", result.Message, "OK");
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
