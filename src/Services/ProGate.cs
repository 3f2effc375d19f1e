using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using JallaTec.Pages;

namespace JallaTec.Services;

/// <summary>
/// Reusable "requires Pro" guard. Returns true if the owner may
/// proceed, false if they've declined to see the upgrade page
/// (or we navigated them there).
/// </summary>
public static class ProGate
{
    // Prompt strings are localized at prompt time via the static
    // LocStatic.Current accessor, so the static helper needs no
    // constructor injection; falls back to the key when unavailable.
    private static string Loc(string key) =>
        LocStatic.Current?[key] ?? key;

    /// <summary>
    /// Returns true only when licensed. Every other path returns false, including after opening
    /// LicensePage.
    /// </summary>
    public static async Task<bool> CheckOrPromptAsync(
        ILicenseService license,
        string featureName,
        string description)
    {
        if (license.IsLicensed) return true;

        var page = Microsoft.Maui.Controls.Application.Current
                       ?.Windows.FirstOrDefault()?.Page;
        // With no window page, no prompt can be shown, so this declines.
        if (page is null) return false;

        var yes = Loc("ProGateUpgrade");
        var no  = Loc("ProGateLater");

        // Localized title strings take featureName as {0}. Body strings take description as {0}
        // and featureName as {1}.
        var title = string.Format(Loc("ProGateTitle"), featureName);
        var body  = string.Format(Loc("ProGateBody"), description, featureName);
        bool pick = await page.DisplayAlert(title, body, yes, no);
        if (!pick) return false;

        try
        {
            await Shell.Current.GoToAsync(nameof(LicensePage));
        }
        catch { /* Shell not yet ready — caller can retry */ }
        // Reaching the upgrade page still means "don't proceed now".
        return false;
    }
}
