using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec.Pages;

public partial class DiagnosticsPage : ContentPage
{
    private readonly ISettingsStore? _settings;
    public DiagnosticsPage()
    {
        // If this throws, the named elements stay unset and the first label access in Refresh
        // lands in its catch, so the page still constructs.
        try { InitializeComponent(); } catch { }
        // The settings store may be null here; every later use goes through ?. so the page shows
        // "?" or "no" instead of failing.
        try { _settings = IPlatformApplication.Current?.Services?.GetService<ISettingsStore>(); }
        catch { _settings = null; }
        Refresh();
    }

    private void Refresh()
    {
        try
        {
            VersionLabel.Text = $"Version {AppInfo.Current.VersionString} (build {AppInfo.Current.BuildString})";
            DiagVersion.Text = $"{AppInfo.Current.VersionString} (build {AppInfo.Current.BuildString})";
            DiagPackage.Text = AppInfo.Current.PackageName;
            DiagTheme.Text = $"{Application.Current?.RequestedTheme.ToString() ?? "?"} · pref={_settings?.Theme.ToString() ?? "?"}";
            DiagOnboarded.Text = (_settings?.OnboardingCompleted ?? false) ? "yes" : "no";

            PermSendSms.Text = $"SEND_SMS         {IconFor("android.permission.SEND_SMS")}";
            PermRecvSms.Text = $"RECEIVE_SMS    {IconFor("android.permission.RECEIVE_SMS")}";
            PermReadSms.Text = $"READ_SMS         {IconFor("android.permission.READ_SMS")}";
            PermContacts.Text = $"READ_CONTACTS    {IconFor("android.permission.READ_CONTACTS")}";
            PermLocation.Text = $"FINE_LOCATION    {IconFor("android.permission.ACCESS_FINE_LOCATION")}";
            PermNotif.Text = $"POST_NOTIFICATIONS {IconFor("android.permission.POST_NOTIFICATIONS")}";

            // The empty default means a missing key hides the error card.
            var err = Preferences.Get("klocator.lastError", string.Empty);
            ErrorCard.IsVisible = !string.IsNullOrEmpty(err);
            if (!string.IsNullOrEmpty(err)) ErrorText.Text = err;
        }
        catch (Exception ex)
        {
            // Wrapped again because the same labels may be what threw.
            try { ErrorText.Text = $"Diagnostics refresh threw: {ex.Message}"; ErrorCard.IsVisible = true; } catch { }
        }
    }

    /// <summary>
    /// Returns "?" when the permission check throws, so one bad lookup doesn't abort the whole
    /// refresh.
    /// </summary>
    private static string IconFor(string androidPermission)
    {
        try
        {
            var granted = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                Android.App.Application.Context, androidPermission) ==
                Android.Content.PM.Permission.Granted;
            return granted ? "✓ granted" : "✕ not granted";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// The catch keeps a failed navigation from escaping this async void handler.
    /// </summary>
    private async void OnContinue(object sender, EventArgs e)
    {
        try { await Shell.Current.GoToAsync("OnboardingPage"); }
        catch (Exception ex) { await DisplayAlert("Navigation failed", ex.Message, "OK"); }
    }

    private async void OnGoHome(object sender, EventArgs e)
    {
        // The "//" prefix makes this an absolute route, replacing the current navigation stack.
        try { await Shell.Current.GoToAsync("//HomePage"); }
        catch (Exception ex) { await DisplayAlert("Navigation failed", ex.Message, "OK"); }
    }

    private void OnResetOnboarding(object sender, EventArgs e)
    {
        if (_settings is { } s) s.OnboardingCompleted = false;
        // Also clear the last-error trail so the user gets a clean restart.
        Preferences.Remove("klocator.lastError");
        // Re-read so the onboarded flag and error card show the reset immediately.
        Refresh();
    }

    private void OnRefresh(object sender, EventArgs e) => Refresh();
}
