/*
 * Keeps app settings as separate key/value entries in MAUI Preferences; each property reads with a
 * fallback default and writes straight through, so this class caches nothing. Enum settings are
 * stored as their names and parsed ignoring case. The mute state is split across an enabled flag
 * and a UTC expiry stored as a binary long. EnableMute and DisableMute set both together, and
 * IsCurrentlyMuted reads both and clears them once the expiry has passed.
 */
using JallaTec.Models;

namespace JallaTec.Services;

/// <summary>
/// Preferences-backed <see cref="ISettingsStore"/>. Uses MAUI
/// <see cref="Preferences"/> (Android SharedPreferences under the hood).
/// Not encrypted — only non-sensitive app settings go here.
/// </summary>
public class SettingsStore : ISettingsStore
{
    private const string KeyOnboarding = "klocator.onboarded";
    private const string KeyTheme = "klocator.theme";
    private const string KeyDefaultPolicy = "klocator.defaultpolicy";
    private const string KeyAccuracy = "klocator.accuracy";
    private const string KeyHistoryLimit = "klocator.historylimit";
    private const string KeyDailyLimit = "klocator.dailylimit";
    private const string KeyIsPro = "klocator.ispro";
    private const string KeyMyName = "klocator.myname";
    private const string KeyTestPro = "klocator.testpro";
    private const string KeyMute = "klocator.privacy.mute";
    private const string KeyMuteUntil = "klocator.privacy.muteuntil";

    public bool OnboardingCompleted
    {
        get => Preferences.Get(KeyOnboarding, false);
        set => Preferences.Set(KeyOnboarding, value);
    }

    public AppThemePreference Theme
    {
        // If the stored text doesn't parse as a member name, the getter returns System instead of
        // throwing.
        get => Enum.TryParse(Preferences.Get(KeyTheme, nameof(AppThemePreference.System)), true, out AppThemePreference t)
            ? t : AppThemePreference.System;
        set => Preferences.Set(KeyTheme, value.ToString());
    }

    public ContactPolicy DefaultIncomingPolicy
    {
        get => Enum.TryParse(Preferences.Get(KeyDefaultPolicy, nameof(ContactPolicy.AskEachTime)), true, out ContactPolicy p)
            ? p : ContactPolicy.AskEachTime;
        set => Preferences.Set(KeyDefaultPolicy, value.ToString());
    }

    public LocationAccuracy Accuracy
    {
        // Default is Best; Preferences.Get falls back to Best when nothing is stored yet.
        get => Enum.TryParse(Preferences.Get(KeyAccuracy, nameof(LocationAccuracy.Best)), true, out LocationAccuracy a)
            ? a : LocationAccuracy.Best;
        set => Preferences.Set(KeyAccuracy, value.ToString());
    }

    public int HistoryLimit
    {
        // The Pro-based default applies only while nothing is stored: with no stored value, a
        // non-Pro user gets 20 and a Pro user gets 1000. Once a value is set, the stored number is
        // used whatever IsPro says.
        get => Preferences.Get(KeyHistoryLimit, IsPro ? 1000 : 20);
        set => Preferences.Set(KeyHistoryLimit, value);
    }

    public int FreeDailyPingLimit
    {
        get => Preferences.Get(KeyDailyLimit, 5);
        set => Preferences.Set(KeyDailyLimit, value);
    }

    public bool IsPro
    {
        get => Preferences.Get(KeyIsPro, false);
        set => Preferences.Set(KeyIsPro, value);
    }

    public bool IsTestProEnabled
    {
        get => Preferences.Get(KeyTestPro, false);
        set => Preferences.Set(KeyTestPro, value);
    }

    public string? MyDisplayName
    {
        get => Preferences.Get(KeyMyName, string.Empty);
        // This setter never stores null, and an empty string stands for no name.
        set => Preferences.Set(KeyMyName, value ?? string.Empty);
    }

    public bool PrivacyMuteEnabled
    {
        get => Preferences.Get(KeyMute, false);
        set => Preferences.Set(KeyMute, value);
    }

    public DateTime? PrivacyMuteUntil
    {
        get
        {
            // 0 is the no-expiry marker the setter writes for null. Any other value is decoded
            // with FromBinary, which keeps the DateTimeKind, so a UTC value comes back as UTC.
            long raw = Preferences.Get(KeyMuteUntil, 0L);
            return raw == 0L ? null : DateTime.FromBinary(raw);
        }
        set => Preferences.Set(KeyMuteUntil, value is null ? 0L : value.Value.ToBinary());
    }

    /// <summary>
    /// True when mute is enabled and either there's no expiry or the expiry hasn't passed.
    /// Self-clears the expired state so a stale <c>PrivacyMuteUntil</c> can't silently
    /// re-engage the gate.
    /// </summary>
    public bool IsCurrentlyMuted
    {
        get
        {
            if (!PrivacyMuteEnabled) return false;
            DateTime? until = PrivacyMuteUntil;
            // The check uses DateTime.UtcNow, so the expiry must be UTC, as EnableMute writes it.
            // An enabled mute with a null expiry stays on until DisableMute is called.
            if (until is not null && until.Value <= DateTime.UtcNow)
            {
                // Expired — clean up so subsequent reads are fast-path false.
                PrivacyMuteEnabled = false;
                PrivacyMuteUntil = null;
                return false;
            }
            return true;
        }
    }

    public void EnableMute(TimeSpan? duration)
    {
        PrivacyMuteEnabled = true;
        // A null duration means mute with no expiry. A 2-hour duration set at 10:00 UTC stores
        // 12:00 UTC, and IsCurrentlyMuted returns false from 12:00 on.
        PrivacyMuteUntil = duration is null ? null : DateTime.UtcNow.Add(duration.Value);
    }

    public void DisableMute()
    {
        PrivacyMuteEnabled = false;
        PrivacyMuteUntil = null;
    }
}
