/*
 * Shows the license state from ILicenseService and runs activation and refresh. RefreshStatus
 * copies the service's state into bindable properties. Show puts a result's message into the
 * success or error field and then reads the state again. The remaining commands copy the ids to
 * the clipboard or open external links.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private const string BuyPage = "https://locator-app.example/buy.html";
    private const string SupportAddress = "mailto:support@locator-app.example";
    private readonly ILicenseService _license;

    public LicenseViewModel(ILicenseService license)
    {
        _license = license;
        // The state is read once here. Later changes appear only through RefreshStatus.
        RefreshStatus();
    }

    public string HeaderTitle => "License";
    public string DeviceId => _license.DeviceId;

    /// <summary>
    /// Setting IsPro also updates IsFree, StatusText and StatusColor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFree), nameof(StatusText), nameof(StatusColor))]
    private bool _isPro;

    public bool IsFree => !IsPro;
    /// <summary>
    /// A licensed state without a type is shown as Pro.
    /// </summary>
    public string StatusText => IsPro ? $"Licensed ({_license.LicenseType ?? "Pro"})" : "Free version";
    public Color StatusColor => IsPro ? Colors.Green : Colors.Gray;

    [ObservableProperty]
    private string _activeLicenseKey = "";

    [ObservableProperty]
    private bool _showValidity;

    [ObservableProperty]
    private string _validityText = "";

    [ObservableProperty]
    private string _licenseKey = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private string _successMessage = "";

    [ObservableProperty]
    private bool _isActivating;

    public void RefreshStatus()
    {
        IsPro = _license.IsLicensed;
        ActiveLicenseKey = _license.LicenseKey ?? "";
        // A validity date is shown only for a licensed device that has one.
        ShowValidity = IsPro && _license.ValidUntil is not null;
        // The date is converted to local time and printed as day, short month name and year.
        ValidityText = _license.ValidUntil is DateTime until ? $"Valid until {until.ToLocalTime():d MMM yyyy}" : "";
    }

    [RelayCommand]
    private async Task Activate()
    {
        // The service refuses an empty key before any call.
        ErrorMessage = SuccessMessage = "";
        IsActivating = true;
        // IsActivating is reset in finally, even if activation throws.
        try { Show(await _license.ActivateAsync(LicenseKey)); }
        finally { IsActivating = false; }
    }

    [RelayCommand]
    private async Task RefreshFromServer()
    {
        ErrorMessage = SuccessMessage = "";
        // Refresh sets no busy flag, and both messages were cleared just before.
        Show(await _license.RefreshAsync());
    }

    private void Show(LicenseResult result)
    {
        // Only one of the two messages is set, and then the displayed state is read again.
        if (result.Success) SuccessMessage = result.Message; else ErrorMessage = result.Message;
        RefreshStatus();
    }

    [RelayCommand] private Task CopyDeviceId() => Clipboard.Default.SetTextAsync(DeviceId);
    [RelayCommand] private Task CopyLicenseKey() => Clipboard.Default.SetTextAsync(ActiveLicenseKey);
    [RelayCommand] private Task BuyLicense() => Launcher.Default.OpenAsync(new Uri(BuyPage));
    [RelayCommand] private Task ContactSupport() => Launcher.Default.OpenAsync(new Uri(SupportAddress));
    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
