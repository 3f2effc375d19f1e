/*
 * Keeps the license state in Preferences and checks keys against a remote license server over
 * HTTP. ActivateAsync and RefreshAsync both go through AskServerAsync, which posts the key with
 * this phone's device id. A success answer stores the key, type and expiry and sets the settings'
 * IsPro flag. IsLicensed needs that flag, a stored key and an unexpired date together, so losing
 * any one of them ends the license.
 */
using System.Net.Http.Json;
using JallaTec.Models;

namespace JallaTec.Services;

public record LicenseResult(bool Success, string Message);

public interface ILicenseService
{
    bool IsLicensed { get; }
    string? LicenseKey { get; }
    string? LicenseType { get; }
    DateTime? ValidUntil { get; }
    /// <summary>The id that identifies this phone to the license server.</summary>
    string DeviceId { get; }
    Task<LicenseResult> ActivateAsync(string licenseKey);
    Task<LicenseResult> RefreshAsync();
}

/// <summary>
/// Activates and refreshes a license key against the license server. Only the server's
/// success answer stores the key and sets <see cref="ISettingsStore.IsPro"/>; any other
/// answer, or none, leaves the app unlicensed and hands back the server's message.
/// </summary>
public class LicenseService : ILicenseService
{
    public const string DefaultServer = "https://locator-app.example/api/license";
    /// <summary>Preferences key that points the service at another license server.</summary>
    public const string KeyServer = "klocator.license.server";
    private const string KeyLicense = "klocator.license.key";
    private const string KeyType = "klocator.license.type";
    private const string KeyValidUntil = "klocator.license.validuntil";
    private const string KeyDeviceId = "klocator.deviceid";

    /// <summary>
    /// One client shared by all instances; a request taking over 20 seconds throws and is reported
    /// as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ISettingsStore _settings;

    public LicenseService(ISettingsStore settings) => _settings = settings;

    /// <summary>
    /// Example: IsPro true with a stored key and ValidUntil yesterday gives false; no stored expiry
    /// means the license never lapses.
    /// </summary>
    public bool IsLicensed => _settings.IsPro && !string.IsNullOrEmpty(LicenseKey)
                              && (ValidUntil is null || ValidUntil > DateTime.UtcNow);

    public string? LicenseKey => NullIfEmpty(Preferences.Get(KeyLicense, ""));

    public string? LicenseType => NullIfEmpty(Preferences.Get(KeyType, ""));

    public DateTime? ValidUntil
    {
        get
        {
            // Zero marks no expiry; any other value is the DateTime.ToBinary form that
            // AskServerAsync writes.
            long raw = Preferences.Get(KeyValidUntil, 0L);
            return raw == 0L ? null : DateTime.FromBinary(raw);
        }
    }

    public string DeviceId
    {
        get
        {
            // Generated on first read and kept in Preferences, so later reads return the same id.
            var id = Preferences.Get(KeyDeviceId, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                Preferences.Set(KeyDeviceId, id);
            }
            return id;
        }
    }

    public async Task<LicenseResult> ActivateAsync(string licenseKey)
    {
        // A blank key is rejected before any network call; any other key is trimmed.
        if (string.IsNullOrWhiteSpace(licenseKey)) return new(false, "Enter a license key.");
        return await AskServerAsync(licenseKey.Trim(), "activate");
    }

    public async Task<LicenseResult> RefreshAsync()
    {
        var key = LicenseKey;
        // Refresh only re-checks a key that an earlier successful activation stored.
        if (key is null) return new(false, "No license key has been activated on this phone.");
        return await AskServerAsync(key, "refresh");
    }

    private async Task<LicenseResult> AskServerAsync(string key, string remark)
    {
        var payload = new LicensePayload
        {
            LicenseKey = key,
            EmailId = "",
            UniqueId = DeviceId,
            UniqueIdUninc = DeviceId,
            ProductName = "Zalrevio Locator",
            ProductInstalledVersion = AppInfo.Current.VersionString,
            MachineInfo = "Android",
            IpAddress = "",
            ClientEmail = "",
            UserNameOnDevice = _settings.MyDisplayName ?? "",
            Remark = remark,
        };
        LicenseResponse? answer;
        bool ok;
        try
        {
            // The server URL can be redirected through the KeyServer preference.
            using var response = await Http.PostAsJsonAsync(Preferences.Get(KeyServer, DefaultServer), payload);
            // The status is kept before the body is read, because an error response may still
            // carry a JSON message worth showing.
            ok = response.IsSuccessStatusCode;
            try { answer = await response.Content.ReadFromJsonAsync<LicenseResponse>(); }
            catch { answer = null; }
            // A body that doesn't parse as the expected JSON counts as no answer and is reported
            // by status code, e.g. "The license server answered 502."
            if (answer is null) return new(false, $"The license server answered {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            // Network failures and timeouts end here and change no stored state.
            return new(false, $"The license server could not be reached: {ex.Message}");
        }

        // A non-success status code or any result other than "Success", compared ignoring case,
        // counts as a refusal.
        if (!ok || !string.Equals(answer.ResponseResult, "Success", StringComparison.OrdinalIgnoreCase))
        {
            // A refusal of the key already on this phone ends its license.
            if (remark == "refresh") _settings.IsPro = false;
            return new(false, answer.Message ?? "The license server refused this key.");
        }

        // Written only after success, so a refused activation never replaces a key already stored.
        Preferences.Set(KeyLicense, key);
        Preferences.Set(KeyType, answer.LicenseType ?? "");
        // A missing expiry stores 0, which ValidUntil reads as none; a given date is converted to
        // UTC before encoding.
        Preferences.Set(KeyValidUntil, answer.LicenseValidUpto?.ToUniversalTime().ToBinary() ?? 0L);
        _settings.IsPro = true;
        return new(true, answer.Message ?? "License activated.");
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
