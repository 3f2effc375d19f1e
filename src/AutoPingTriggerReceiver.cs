/*
 * Reacts to an alarm intent that carries a phone number and an optional event id, holding a
 * partial wake lock for up to 30 seconds and using GoAsync so the work can finish off the main
 * thread. With an event id, it sends the request SMS for a stored scheduled ping. Without one, it
 * runs a recurring tick: it records a new sent ping, sends it, reports the result to the policy
 * store and schedules the next alarm. Services come from the app's container, and if any is
 * missing the work ends silently.
 */
using Android.App;
using Android.Content;
using Android.OS;
using JallaTec.Models;
using JallaTec.Platforms.Android.Services;
using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec;

/// <summary>Driven by the system alarm: fire an auto-ping then reschedule the peer.</summary>
[BroadcastReceiver(Enabled = true, Exported = false)]
[IntentFilter(new[] { AndroidAutoPingScheduler.TriggerAction })]
public class AutoPingTriggerReceiver : BroadcastReceiver
{
    public override void OnReceive(Context context, Intent intent)
    {
        // Other actions are ignored, and an intent without a number does nothing.
        if (intent?.Action != AndroidAutoPingScheduler.TriggerAction) return;
        string? number = intent.GetStringExtra(AndroidAutoPingScheduler.ExtraNumber);
        string? eventId = intent.GetStringExtra(AndroidAutoPingScheduler.ExtraEventId);
        if (string.IsNullOrEmpty(number)) return;

        PowerManager.WakeLock? wakeLock = null;
        try
        {
            var pm = (PowerManager?)context?.GetSystemService(Context.PowerService);
            wakeLock = pm?.NewWakeLock(WakeLockFlags.Partial, "kaizenlocator:autoping");
            // The 30000 ms timeout frees the lock on its own if the finally block never runs; if
            // acquiring fails, the work still goes ahead without a lock.
            wakeLock?.Acquire(30_000);
        }
        catch { }

        // The broadcast stays alive after OnReceive returns, until Finish is called in the finally
        // block below.
        var pending = base.GoAsync();

        _ = Task.Run(async () =>
        {
            try
            {
                // Whether an event id is present decides between the one-shot send and the
                // recurring tick.
                if (!string.IsNullOrEmpty(eventId))
                {
                    await DoOneShotAsync(number, eventId);
                }
                else
                {
                    await DoTickAsync(number);
                }
            }
            catch { /* never crash the receiver */ }
            finally
            {
                // Each call has its own try, so if Finish throws, the wake lock is still released.
                try { pending?.Finish(); } catch { }
                try { if (wakeLock?.IsHeld ?? false) wakeLock.Release(); } catch { }
            }
        });
    }

    private static async Task DoOneShotAsync(string number, string eventId)
    {
        var services = IPlatformApplication.Current?.Services;
        if (services is null) return;
        var pingStore = services.GetService<IPingStore>();
        var sms = services.GetService<ISmsService>();
        var settings = services.GetService<ISettingsStore>();
        if (pingStore is null || sms is null || settings is null) return;

        var evt = pingStore.All().FirstOrDefault(e => e.Id == eventId);
        // Only an event still marked Scheduled is sent, so a repeated alarm for the same id after
        // its status has changed does nothing.
        if (evt is null || evt.Status != PingStatus.Scheduled) return;

        string msg = SmsProtocol.BuildRequest(
            string.IsNullOrEmpty(settings.MyDisplayName) ? "Someone" : settings.MyDisplayName,
            evt.CorrelationId);
        bool ok = await sms.SendAsync(number, msg);
        evt.Status = ok ? PingStatus.Pending : PingStatus.Failed;
        // Clearing the scheduled time takes the event out of the scheduled state for good,
        // whatever the send result.
        evt.ScheduledForUtc = null;
        pingStore.Update(evt);
    }

    private static async Task DoTickAsync(string number)
    {
        var services = IPlatformApplication.Current?.Services;
        if (services is null) return;
        var policy = services.GetService<IPolicyStore>();
        var pingStore = services.GetService<IPingStore>();
        var sms = services.GetService<ISmsService>();
        var settings = services.GetService<ISettingsStore>();
        var scheduler = services.GetService<IAutoPingScheduler>();
        if (policy is null || pingStore is null || sms is null ||
            settings is null || scheduler is null) return;

        var trusted = policy.TrustedContacts
            .FirstOrDefault(t => PolicyStore.NormaliseNumber(t.Number) ==
                                  PolicyStore.NormaliseNumber(number));
        // A zero or negative interval ends the chain here, since nothing reschedules.
        if (trusted is null || trusted.AutoPingIntervalMinutes <= 0) return;

        string correlationId = SmsProtocol.NewCorrelationId();
        string message = SmsProtocol.BuildRequest(
            string.IsNullOrEmpty(settings.MyDisplayName) ? "Someone" : settings.MyDisplayName,
            correlationId);

        var evt = new PingEvent
        {
            CorrelationId = correlationId,
            Direction = PingDirection.Sent,
            PeerNumber = trusted.Number,
            PeerName = trusted.Name,
            Status = PingStatus.Pending
        };
        // The event is saved before sending, then updated with the outcome.
        pingStore.Save(evt);

        bool ok = await sms.SendAsync(trusted.Number, message);
        evt.Status = ok ? PingStatus.Pending : PingStatus.Failed;
        pingStore.Update(evt);
        policy.RecordAutoPingResult(trusted.Number, ok);

        // Reschedule if still enabled.
        var contact = policy.TrustedContacts
            .FirstOrDefault(t => PolicyStore.NormaliseNumber(t.Number) ==
                                  PolicyStore.NormaliseNumber(number));
        if (contact is not null && contact.AutoPingIntervalMinutes > 0)
            scheduler.Schedule(contact.Number, contact.AutoPingIntervalMinutes);
    }
}
