/*
 * Keeps two persisted contact lists keyed by phone number: trusted contacts, which carry a policy
 * plus auto-ping and SOS bookkeeping, and blocked contacts. Each list is stored as JSON under its
 * own preferences key. The constructor loads both lists, sweeps expired time-limited allows and
 * arms a timer for the next expiry. Every mutating method edits the in-memory list and then calls
 * Persist, which rewrites both keys and raises Changed. Lookups compare numbers through
 * NormaliseNumber, and expiry is enforced both by the timer chain and by sweeps on reads of
 * TrustedContacts and PolicyFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JallaTec.Models;

namespace JallaTec.Services;

public class PolicyStore : IPolicyStore
{
    private const string KeyTrust = "klocator.trust.v1";
    private const string KeyBlock = "klocator.block.v1";
    /// <summary>
    /// Read only in PolicyFor, for the fallback policy of numbers with no trust row.
    /// </summary>
    private readonly ISettingsStore _settings;

    private List<TrustedContact> _trust = new();
    private List<BlockedContact> _block = new();

    public event EventHandler? Changed;

    public PolicyStore(ISettingsStore settings)
    {
        _settings = settings;
        // Load has to run first because the sweep and the scheduler both read _trust; a sweep that
        // persists here raises Changed before any handler can be attached.
        Load();
        SweepExpiredAllows();
        ScheduleNextExpiry();
    }

    // Self-healing pass: convert any AlwaysAllow row whose expiry has
    // already passed into AskEachTime in-place. Cheap (O(n) over a
    // typically-tiny list) and a backstop: even if the timer fails to
    // fire, the next read of the store state self-corrects.
    private void SweepExpiredAllows()
    {
        var now = DateTime.UtcNow;
        bool dirty = false;
        foreach (var t in _trust)
        {
            // The boundary is inclusive, so an allow ending exactly now counts as expired; a null
            // AllowUntilUtc is a permanent allow and is never swept.
            if (t.Policy == ContactPolicy.AlwaysAllow &&
                t.AllowUntilUtc is DateTime until && until <= now)
            {
                t.Policy = ContactPolicy.AskEachTime;
                t.AllowUntilUtc = null;
                dirty = true;
            }
        }
        // Writes only when a row changed, so the frequent read-time sweeps don't rewrite
        // preferences.
        if (dirty) Persist();
    }

    // Schedule a one-shot timer for the soonest future expiry.
    // Re-armed after each fire so multiple expiries chain naturally.
    // Best-effort — if the OS suspends the app the timer doesn't fire
    // on schedule, but the next store read runs SweepExpiredAllows()
    // and self-heals.
    private System.Threading.CancellationTokenSource? _expiryCts;

    private void ScheduleNextExpiry()
    {
        // Cancelling the previous timer keeps at most one pending chain; each call replaces it
        // with one aimed at the current soonest expiry.
        _expiryCts?.Cancel();
        var now = DateTime.UtcNow;
        // The Cast to DateTime? makes FirstOrDefault return null when no future expiry exists,
        // instead of DateTime.MinValue.
        var nextUtc = _trust
            .Where(t => t.Policy == ContactPolicy.AlwaysAllow && t.AllowUntilUtc is DateTime u && u > now)
            .Select(t => t.AllowUntilUtc!.Value)
            .OrderBy(d => d)
            .Cast<DateTime?>()
            .FirstOrDefault();
        if (nextUtc is null) return;
        // The two-second margin makes until <= now hold when the sweep runs. For example, an
        // expiry at 10:00:00 seen at 09:59:00 gives a 62-second delay, firing at 10:00:02.
        var delay = nextUtc.Value - now + TimeSpan.FromSeconds(2);
        if (delay <= TimeSpan.Zero) return;
        _expiryCts = new System.Threading.CancellationTokenSource();
        var token = _expiryCts.Token;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await System.Threading.Tasks.Task.Delay(delay, token); }
            catch (System.Threading.Tasks.TaskCanceledException) { return; }
            // Covers a cancel that lands after the delay completed but before the sweep is
            // dispatched.
            if (token.IsCancellationRequested) return;
            // The sweep changes the list the screens read, so it runs on the main thread.
            MainThread.BeginInvokeOnMainThread(() => { try { SweepExpiredAllows(); ScheduleNextExpiry(); } catch { } });
        }, token);
    }

    public IReadOnlyList<TrustedContact> TrustedContacts
    {
        // Returns the live list rather than a copy, swept first so expired allows never show.
        get { SweepExpiredAllows(); return _trust; }
    }
    public IReadOnlyList<BlockedContact> BlockedContacts => _block;

    public ContactPolicy PolicyFor(string number)
    {
        SweepExpiredAllows();
        var key = NormaliseNumber(number);
        // A matching trust row wins; with no row, the settings default applies.
        return _trust.FirstOrDefault(t => NormaliseNumber(t.Number) == key)?.Policy
               ?? _settings.DefaultIncomingPolicy;
    }

    public bool IsBlocked(string number)
    {
        var key = NormaliseNumber(number);
        return _block.Any(b => NormaliseNumber(b.Number) == key);
    }

    public bool IsTrusted(string number)
    {
        var key = NormaliseNumber(number);
        return _trust.Any(t => NormaliseNumber(t.Number) == key);
    }

    public void SetTrust(string number, string? name, ContactPolicy policy, bool notifyOnAutoSend = true)
        => SetTrustWithDuration(number, name, policy, allowUntilUtc: null, notifyOnAutoSend);

    public void SetTrustWithDuration(
        string number, string? name, ContactPolicy policy,
        DateTime? allowUntilUtc, bool notifyOnAutoSend = true)
    {
        var key = NormaliseNumber(number);
        var existing = _trust.FirstOrDefault(t => NormaliseNumber(t.Number) == key);
        // On a match, the stored Number is kept and a null or empty name leaves the existing Name
        // unchanged.
        if (existing is null)
        {
            // The number is stored as given; later matches normalise both sides.
            existing = new TrustedContact { Number = number, Name = name };
            _trust.Add(existing);
        }
        else if (!string.IsNullOrEmpty(name))
            existing.Name = name;
        existing.Policy = policy;
        existing.NotifyOnAutoSend = notifyOnAutoSend;
        // AllowUntilUtc only meaningful when AlwaysAllow; clear otherwise
        // so old expiry values don't linger after the policy is changed
        // back to Block / AskEachTime.
        existing.AllowUntilUtc = policy == ContactPolicy.AlwaysAllow ? allowUntilUtc : null;
        Persist();
        // The changed expiry may be sooner than the one currently armed, so the timer is re-aimed.
        ScheduleNextExpiry();
    }

    public void RemoveTrust(string number)
    {
        var key = NormaliseNumber(number);
        _trust.RemoveAll(t => NormaliseNumber(t.Number) == key);
        Persist();
    }

    public void Block(string number, string? name)
    {
        var key = NormaliseNumber(number);
        // A duplicate block is a no-op and is not persisted.
        if (_block.Any(b => NormaliseNumber(b.Number) == key)) return;
        _block.Add(new BlockedContact { Number = number, Name = name });
        Persist();
    }

    public void Unblock(string number)
    {
        var key = NormaliseNumber(number);
        _block.RemoveAll(b => NormaliseNumber(b.Number) == key);
        Persist();
    }

    public void IncrementSilentDrop(string number)
    {
        var key = NormaliseNumber(number);
        var b = _block.FirstOrDefault(x => NormaliseNumber(x.Number) == key);
        // Numbers that aren't blocked are ignored without a write.
        if (b is not null)
        {
            b.SilentDropCount++;
            Persist();
        }
    }

    public void RecordIncomingRequest(string number)
    {
        var key = NormaliseNumber(number);
        var t = _trust.FirstOrDefault(x => NormaliseNumber(x.Number) == key);
        // Only trusted rows keep request stats; other numbers are ignored.
        if (t is not null)
        {
            t.LastRequestAt = DateTime.UtcNow;
            t.RequestCount++;
            Persist();
        }
    }

    public void SetAutoPingInterval(string number, int minutes)
    {
        var key = NormaliseNumber(number);
        var t = _trust.FirstOrDefault(x => NormaliseNumber(x.Number) == key);
        // Unknown numbers are ignored. The snap maps ranges to steps, for example 7 to 10, 90 to
        // 60, 600 to 240, 3000 to 1440, and 17280 or more to 21600; zero or negative turns
        // auto-ping off.
        if (t is null) return;
        // Snap to one of the allowed steps so a stale slider value
        // doesn't persist a 7-minute schedule the UI can't display.
        t.AutoPingIntervalMinutes = minutes switch
        {
            <= 0   => 0,
            < 35   => 10,
            < 150  => 60,
            < 720  => 240,
            < 5040 => 1440,
            < 17280 => 10080,
            _      => 21600,
        };
        // Reset the consecutive-failure counter on any change — the
        // previous streak is no longer the right gate.
        t.ConsecutiveAutoPingFails = 0;
        Persist();
    }

    public void RecordAutoPingResult(string number, bool success)
    {
        var key = NormaliseNumber(number);
        var t = _trust.FirstOrDefault(x => NormaliseNumber(x.Number) == key);
        if (t is null) return;
        // Stamped on failures as well as successes.
        t.LastAutoPingAtUtc = DateTime.UtcNow;
        if (success)
            t.ConsecutiveAutoPingFails = 0;
        else
        {
            t.ConsecutiveAutoPingFails++;
            // After success, fail, fail, fail the count reaches 3 and the interval drops to 0. The
            // counter stays at 3 until SetAutoPingInterval or a success resets it.
            if (t.ConsecutiveAutoPingFails >= 3)
            {
                // Streak hit the cap — disable so we don't keep retrying
                // a permanently dead contact.
                t.AutoPingIntervalMinutes = 0;
            }
        }
        Persist();
    }

    public void RecordSosSent(string number)
    {
        var key = NormaliseNumber(number);
        var t = _trust.FirstOrDefault(x => NormaliseNumber(x.Number) == key);
        // Untrusted numbers get no timestamp, so IsSosThrottled never throttles them.
        if (t is null) return;
        t.LastSosSentAtUtc = DateTime.UtcNow;
        Persist();
    }

    public bool IsSosThrottled(string number)
    {
        var key = NormaliseNumber(number);
        var last = _trust.FirstOrDefault(t => NormaliseNumber(t.Number) == key)?.LastSosSentAtUtc;
        if (last is null) return false;
        // Strict five-minute window: after a send at 12:00:00, a check at 12:04:59 is throttled
        // and one at 12:05:00 is not.
        return (DateTime.UtcNow - last.Value) < TimeSpan.FromMinutes(5);
    }

    private void Load()
    {
        // Separate try blocks mean corrupt trust JSON empties only the trust list, and the block
        // list still loads.
        try
        {
            var t = Microsoft.Maui.Storage.Preferences.Get(KeyTrust, "");
            _trust = string.IsNullOrEmpty(t) ? new() : JsonSerializer.Deserialize<List<TrustedContact>>(t) ?? new();
        }
        catch { _trust = new(); }
        try
        {
            var b = Microsoft.Maui.Storage.Preferences.Get(KeyBlock, "");
            _block = string.IsNullOrEmpty(b) ? new() : JsonSerializer.Deserialize<List<BlockedContact>>(b) ?? new();
        }
        catch { _block = new(); }
    }

    private void Persist()
    {
        try
        {
            // Both keys are rewritten on every change, and Changed fires only if both writes
            // complete; a swallowed failure leaves the in-memory edit in place with no
            // notification.
            Microsoft.Maui.Storage.Preferences.Set(KeyTrust, JsonSerializer.Serialize(_trust));
            Microsoft.Maui.Storage.Preferences.Set(KeyBlock, JsonSerializer.Serialize(_block));
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch { }
    }

    public static string NormaliseNumber(string number)
    {
        if (string.IsNullOrEmpty(number)) return "";
        var digits = new string(number.Where(char.IsDigit).ToArray());
        // Keeps digits only, then the last ten. For example, "+1 (555) 010-2030" gives
        // "15550102030", which becomes "5550102030", so local and prefixed forms match. A null or
        // empty number yields "".
        return digits.Length > 10 ? digits[^10..] : digits;
    }
}
