using Android.App;
using Android.Content;
using AlarmManager = Android.App.AlarmManager;
using APendingIntent = Android.App.PendingIntent;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.Platforms.Android.Services;

/// <summary>
/// Drives auto-ping via Android <see cref="AlarmManager"/>: a broadcast alarm fires
/// after the configured N-minute interval, also while the device is idle.
/// One PendingIntent per trusted number, keyed by a per-number request code so
/// schedule/cancel match exactly.
/// </summary>
public class AndroidAutoPingScheduler : IAutoPingScheduler
{
    public const string TriggerAction = "com.kaizenapps.locator.AUTOPING_TRIGGER";
    public const string ExtraNumber = "klocator.autoping.number";
    public const string ExtraEventId = "klocator.autoping.eventid";

    public void Schedule(string number, int minutes)
    {
        // An empty number or a non-positive interval clears any pending alarm for that number
        // instead of arming one. Cancel itself returns early on an empty number.
        if (string.IsNullOrEmpty(number) || minutes <= 0)
        {
            Cancel(number);
            return;
        }

        Context ctx = global::Android.App.Application.Context;
        AlarmManager? am = (AlarmManager?)ctx.GetSystemService(Context.AlarmService);
        if (am is null) return;

        // With UpdateCurrent, scheduling the same number again reuses its PendingIntent, so the
        // newer trigger time replaces the older alarm.
        APendingIntent? pi = BuildPendingIntent(ctx, number, mutable: false, createIfNeeded: true);
        if (pi is null) return;

        // The long literal widens the product, so a large interval cannot overflow int; 15 minutes
        // adds 900,000 ms to the current wall-clock time.
        long triggerAt = global::Java.Lang.JavaSystem.CurrentTimeMillis() + minutes * 60_000L;

        try
        {
            // RTC_WAKEUP wakes the device if asleep at fire time; allowed to fire while idle.
            am.SetAndAllowWhileIdle(AlarmType.RtcWakeup, triggerAt, pi);
        }
        catch
        {
            // Permission revoked / pi cancelled by user — caller decides.
        }
    }

    public void Cancel(string number)
    {
        if (string.IsNullOrEmpty(number)) return;
        Context ctx = global::Android.App.Application.Context;
        AlarmManager? am = (AlarmManager?)ctx.GetSystemService(Context.AlarmService);
        if (am is null) return;
        // NoCreate makes GetBroadcast return null when no matching PendingIntent exists, so there
        // is nothing to cancel and nothing is allocated.
        APendingIntent? pi = BuildPendingIntent(ctx, number, mutable: false, createIfNeeded: false);
        if (pi is null) return;
        try { am.Cancel(pi); } catch { }
    }

    /// <summary>
    /// Re-arms every trusted number for which auto-ping is configured;
    /// AlarmManager alarms don't survive a reboot.
    /// </summary>
    public void RescheduleAll(IEnumerable<TrustedContact> trusted)
    {
        if (trusted is null) return;
        foreach (TrustedContact c in trusted)
        {
            // Contacts with a zero or negative interval are skipped, not cancelled, so any alarm
            // they still hold is left as is.
            if (c.AutoPingIntervalMinutes > 0)
                Schedule(c.Number, c.AutoPingIntervalMinutes);
        }
    }

    /// <summary>
    /// One-shot alarm fired after <paramref name="minutesFromNow"/>. The PendingIntent
    /// is keyed by <paramref name="eventId"/> so consecutive queued timeouts for the same
    /// friend fire independently. Re-scheduling the same eventId replaces the older one.
    /// </summary>
    public void ScheduleOneShot(string number, int minutesFromNow, string eventId)
    {
        if (string.IsNullOrEmpty(eventId) || string.IsNullOrEmpty(number) || minutesFromNow <= 0) return;

        Context ctx = global::Android.App.Application.Context;
        AlarmManager? am = (AlarmManager?)ctx.GetSystemService(Context.AlarmService);
        if (am is null) return;

        APendingIntent? pi = BuildOneShotPendingIntent(ctx, number, eventId, createIfNeeded: true);
        if (pi is null) return;

        long triggerAt = global::Java.Lang.JavaSystem.CurrentTimeMillis() + minutesFromNow * 60_000L;
        try
        {
            am.SetAndAllowWhileIdle(AlarmType.RtcWakeup, triggerAt, pi);
        }
        catch { }
    }

    public void CancelOneShot(string eventId)
    {
        if (string.IsNullOrEmpty(eventId)) return;
        Context ctx = global::Android.App.Application.Context;
        AlarmManager? am = (AlarmManager?)ctx.GetSystemService(Context.AlarmService);
        if (am is null) return;
        // PendingIntent matching ignores extras and compares only the request code, action and
        // component, so an empty number still finds the alarm armed for this eventId.
        APendingIntent? pi = BuildOneShotPendingIntent(ctx, "", eventId, createIfNeeded: false);
        if (pi is null) return;
        try { am.Cancel(pi); } catch { }
    }

    internal static APendingIntent? BuildPendingIntent(Context ctx, string number, bool mutable, bool createIfNeeded)
    {
        Intent intent = new(ctx, typeof(AutoPingTriggerReceiver));
        intent.SetAction(TriggerAction);
        intent.PutExtra(ExtraNumber, number);

        PendingIntentFlags flags = (mutable ? PendingIntentFlags.Mutable : PendingIntentFlags.Immutable)
                                   | PendingIntentFlags.UpdateCurrent;
        if (!createIfNeeded)
        {
            // NoCreate hint — we're cancelling, don't allocate.
            flags |= PendingIntentFlags.NoCreate;
        }
        try
        {
            // Two requests with the same request code, action and receiver resolve to the same
            // PendingIntent whatever extras they carry.
            return APendingIntent.GetBroadcast(ctx, StableRequestCode(number), intent, flags);
        }
        catch
        {
            return null;
        }
    }

    internal static APendingIntent? BuildOneShotPendingIntent(Context ctx, string number, string eventId, bool createIfNeeded)
    {
        Intent intent = new(ctx, typeof(AutoPingTriggerReceiver));
        intent.SetAction(TriggerAction);
        intent.PutExtra(ExtraNumber, number);
        intent.PutExtra(ExtraEventId, eventId);

        PendingIntentFlags flags = PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent;
        if (!createIfNeeded)
        {
            flags |= PendingIntentFlags.NoCreate;
        }
        try
        {
            return APendingIntent.GetBroadcast(ctx, StableRequestCode(eventId), intent, flags);
        }
        catch
        {
            return null;
        }
    }

    internal static int StableRequestCode(string number)
    {
        // CRC-free string→int; distinct numbers map to distinct request codes in practice.
        unchecked
        {
            // Overflow wraps on purpose; the hash only has to be deterministic across runs. For
            // "1": 17*31 + 49 = 576.
            int h = 17;
            foreach (char c in number)
                h = h * 31 + c;
            // Clearing the sign bit keeps the request code non-negative.
            return h & 0x7FFFFFFF;
        }
    }
}
