/*
 * Turns incoming SMS into app actions. OnReceive joins each sender's message parts and hands every
 * message to HandleAsync on a background task. HandleAsync parses the text and chooses a handler:
 * requests and SOS are answered by the rules in the policy store, and location and denial answers
 * update the matching Sent ping. All services come from the app's service provider, looked up on
 * each message. Each handler records the outcome as a PingEvent in the ping store and may raise a
 * notification.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using JallaTec.Models;
using JallaTec.Platforms.Android;
using JallaTec.Platforms.Android.Services;
using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec;

/// <summary>Reads each incoming SMS and acts on its KLocator token.</summary>
[BroadcastReceiver(Enabled = true, Exported = true, Permission = "android.permission.BROADCAST_SMS")]
[IntentFilter(new[] { Telephony.Sms.Intents.SmsReceivedAction }, Priority = 999)]
public class SmsReceiver : BroadcastReceiver
{
    // Runs on the main thread, so it only collects the messages here and leaves the slow work to a
    // background task.
    public override void OnReceive(Context context, Intent intent)
    {
        // Any other broadcast that reaches this receiver is ignored.
        if (intent?.Action != Telephony.Sms.Intents.SmsReceivedAction) return;
        // Each tuple is one sender and the full text of their message.
        List<(string From, string Body)> messages;
        // If reading the PDUs throws, the whole broadcast is dropped and nothing is handled.
        try
        {
            // A long SMS arrives in parts: join each sender's parts.
            messages = (Telephony.Sms.Intents.GetMessagesFromIntent(intent) ?? Array.Empty<Android.Telephony.SmsMessage>())
                .Where(m => !string.IsNullOrEmpty(m?.OriginatingAddress))
                .GroupBy(m => m.OriginatingAddress!)
                .Select(g => (g.Key, string.Concat(g.Select(m => m.MessageBody))))
                .ToList();
        }
        catch { return; }
        // Parts without a sender address were filtered out above, so a broadcast made only of such
        // parts ends here.
        if (messages.Count == 0) return;

        // GoAsync keeps the broadcast alive after OnReceive returns, until Finish is called in the
        // finally below.
        var pending = base.GoAsync();
        // The task is not awaited, so OnReceive returns at once while the messages are handled.
        _ = Task.Run(async () =>
        {
            try
            {
                // Messages are handled one at a time in group order. An exception in one message
                // stops the messages after it.
                foreach (var (from, body) in messages) await HandleAsync(context, from, body);
            }
            catch { /* never crash the receiver */ }
            finally
            {
                // Finish runs whether handling succeeded or failed, so the broadcast is always
                // released.
                try { pending?.Finish(); } catch { }
            }
        });
    }

    // Text that parses to a kind with no case here is ignored.
    private static async Task HandleAsync(Context context, string from, string body)
    {
        // Without a running MAUI application there are no services, and the message is dropped.
        var services = IPlatformApplication.Current?.Services;
        if (services is null) return;
        var parsed = SmsProtocol.Parse(body);
        switch (parsed.Kind)
        {
            // Request and SilentRequest share one path, and the silent flag only suppresses the
            // incoming-request notification.
            case SmsProtocol.MessageKind.Request:
                await OnRequestAsync(context, services, from, parsed.CorrelationId, silent: false);
                break;
            case SmsProtocol.MessageKind.SilentRequest:
                await OnRequestAsync(context, services, from, parsed.CorrelationId, silent: true);
                break;
            case SmsProtocol.MessageKind.Sos:
                await OnSosAsync(context, services, from, parsed.CorrelationId);
                break;
            case SmsProtocol.MessageKind.Location:
                await OnLocationAsync(services, from, parsed);
                break;
            // A denial marks the matching Sent ping Denied and tells the user who refused.
            case SmsProtocol.MessageKind.Denial:
                await OnAnswerAsync(services, from, parsed.CorrelationId,
                    evt => { evt.Status = PingStatus.Denied; return Task.CompletedTask; },
                    (n, name) => n.NotifyDenied(name));
                break;
            // An SOS acknowledgement has no ping to update. It only notifies, and a missing alarm
            // duration is passed as 0 seconds.
            case SmsProtocol.MessageKind.SosAck:
                services.GetService<INotificationService>()?.NotifySosAcknowledged(
                    await NameOfAsync(services, from), parsed.AlarmDurationSeconds ?? 0);
                break;
        }
    }

    // Looks up a name in three places, in order: the trusted contact whose normalised number
    // matches, then the phone's contacts, and finally the number itself. It never returns null.
    private static async Task<string> NameOfAsync(IServiceProvider services, string number)
    {
        // Both sides are normalised, so the same number written in two formats still matches a
        // trusted contact.
        var key = PolicyStore.NormaliseNumber(number);
        return services.GetService<IPolicyStore>()?.TrustedContacts.FirstOrDefault(t => PolicyStore.NormaliseNumber(t.Number) == key)?.Name
               ?? await (services.GetService<IContactsService>()?.ResolveNameAsync(number) ?? Task.FromResult<string?>(null))
               ?? number;
    }

    // Builds a Received ping event. IsContactSaved is false when NameOfAsync fell back to the raw
    // number.
    private static PingEvent Received(string from, string name, string correlationId) => new()
    {
        CorrelationId = correlationId,
        Direction = PingDirection.Received,
        PeerNumber = from,
        PeerName = name,
        IsContactSaved = name != from,
    };

    // The order of checks decides the outcome. A blocked sender is dropped silently and gets no
    // reply. Mute then drops everything else. Only after that does the contact's policy choose
    // between an automatic reply, asking the user, or a deny reply.
    private static async Task OnRequestAsync(Context context, IServiceProvider services, string from, string correlationId, bool silent)
    {
        var policy = services.GetRequiredService<IPolicyStore>();
        var pings = services.GetRequiredService<IPingStore>();
        if (policy.IsBlocked(from))
        {
            // A blocked sender gets no SMS back and no ping record; only the drop count grows.
            policy.IncrementSilentDrop(from);
            return;
        }
        // Mute is checked after the block check, so a blocked sender's drops are still counted
        // while muted.
        if (services.GetRequiredService<ISettingsStore>().IsCurrentlyMuted) return;

        string name = await NameOfAsync(services, from);
        var evt = Received(from, name, correlationId);
        evt.IsSilent = silent;
        // A policy value with no case here leaves the request unanswered and unrecorded.
        switch (policy.PolicyFor(from))
        {
            case ContactPolicy.AlwaysAllow:
            case ContactPolicy.Family:
                // The reply with the location is sent by the foreground service; nothing is saved
                // here.
                LocationReplyForegroundService.Launch(context, from, correlationId);
                break;
            case ContactPolicy.AskEachTime:
                // The request is recorded even when silent, so it can still be answered from the
                // Incoming ping.
                policy.RecordIncomingRequest(from);
                evt.Status = PingStatus.Incoming;
                pings.Save(evt);
                if (!silent) services.GetService<INotificationService>()?.NotifyIncomingRequest(name, from, correlationId);
                break;
            case ContactPolicy.Block:
                // Unlike the blocklist, the Block policy sends an explicit deny reply and records
                // the request as Declined.
                await services.GetRequiredService<ISmsService>().SendAsync(from, SmsProtocol.BuildDenyReply(correlationId));
                evt.Status = PingStatus.Declined;
                evt.ResultReceivedAt = DateTime.UtcNow;
                pings.Save(evt);
                break;
        }
    }

    // SOS from a saved contact that isn't denied or blocked bypasses mute and ask-each-time,
    // at most once in five minutes; from anyone else it is an ordinary request.
    private static async Task OnSosAsync(Context context, IServiceProvider services, string from, string correlationId)
    {
        var policy = services.GetRequiredService<IPolicyStore>();
        // Any sender who fails these checks is handed to OnRequestAsync as a non-silent request,
        // so the usual block, mute and policy rules apply.
        if (!policy.IsTrusted(from) || policy.IsBlocked(from) || policy.PolicyFor(from) == ContactPolicy.Block)
        {
            await OnRequestAsync(context, services, from, correlationId, silent: false);
            return;
        }
        // A throttled SOS is dropped without a reply, a record or an alarm.
        if (policy.IsSosThrottled(from)) return;
        // The time is recorded before the slow location lookup below.
        policy.RecordSosSent(from);

        string name = await NameOfAsync(services, from);
        var evt = Received(from, name, correlationId);
        // The event starts as Failed and becomes AutoApproved only when both a fix was obtained
        // and the reply SMS was sent.
        evt.Status = PingStatus.Failed;
        var settings = services.GetRequiredService<ISettingsStore>();
        var fix = await services.GetRequiredService<ILocationService>().GetCurrentAsync(settings.Accuracy);
        if (fix is not null && await services.GetRequiredService<ISmsService>()
                .SendAsync(from, SmsProtocol.BuildLocationReply(fix.Latitude, fix.Longitude, correlationId, fix.When)))
        {
            evt.Status = PingStatus.AutoApproved;
            (evt.Latitude, evt.Longitude, evt.AccuracyMeters, evt.GpsFixTakenAtUtc) = (fix.Latitude, fix.Longitude, fix.AccuracyMeters, fix.When);
            evt.ResultReceivedAt = DateTime.UtcNow;
        }
        // The ping is saved whatever happened to the location reply.
        services.GetRequiredService<IPingStore>().Save(evt);
        // The alarm sounds even when no location could be sent.
        SosAlarm.Start(context, name, from, correlationId);
    }

    private static async Task OnLocationAsync(IServiceProvider services, string from, SmsProtocol.ParseResult parsed)
    {
        // A Location reply without both coordinates is ignored, so no ping is marked Located
        // without a position.
        if (parsed.Latitude is not double lat || parsed.Longitude is not double lng) return;
        await OnAnswerAsync(services, from, parsed.CorrelationId, async evt =>
        {
            // Marks the ping Located and keeps the fix time sent by the other phone.
            evt.Status = PingStatus.Located;
            (evt.Latitude, evt.Longitude, evt.GpsFixTakenAtUtc) = (lat, lng, parsed.GpsFixUtc);
            // Reverse geocoding is optional. Without the service, or without a result, the address
            // fields stay unchanged.
            if (await (services.GetService<IGeocodingService>()?.ReverseAsync(lat, lng) ?? Task.FromResult<GeocodedAddress?>(null)) is { } address)
                (evt.City, evt.State, evt.Country, evt.Address) = (address.City, address.Region, address.Country, address.Line);
            var settings = services.GetRequiredService<ISettingsStore>();
            // Distance and bearing are filled in only when this phone can get its own fix,
            // measured from here to the reported position.
            if (await services.GetRequiredService<ILocationService>().GetCurrentAsync(settings.Accuracy) is { } me)
            {
                evt.DistanceMeters = DistanceMeters(me.Latitude, me.Longitude, lat, lng);
                evt.BearingDegrees = BearingDegrees(me.Latitude, me.Longitude, lat, lng);
            }
        }, (n, name) => n.NotifyLocationReceived(name, lat, lng));
    }

    // The Sent ping with that correlation id gets the answer; an unknown id changes nothing.
    private static async Task OnAnswerAsync(IServiceProvider services, string from, string correlationId,
        Func<PingEvent, Task> apply, Action<INotificationService, string> notify)
    {
        var pings = services.GetRequiredService<IPingStore>();
        var evt = pings.FindByCorrelationId(correlationId);
        // A Received ping with the same id is left alone, so only answers to this phone's own
        // requests are applied.
        if (evt is null || evt.Direction != PingDirection.Sent) return;
        await apply(evt);
        // The answer time is stamped after apply, so it includes the time spent on geocoding and
        // the local fix.
        evt.ResultReceivedAt = DateTime.UtcNow;
        pings.Update(evt);
        // The name stored on the ping is preferred; a fresh lookup is made only when it is empty.
        if (services.GetService<INotificationService>() is { } n)
            notify(n, string.IsNullOrEmpty(evt.PeerName) ? await NameOfAsync(services, from) : evt.PeerName);
    }

    // Haversine great-circle distance on a sphere of radius 6,371,000 m. For example, 0°,0° to
    // 1°,0° gives dLat 0.017453 rad, a = 7.615e-5, and about 111,195 m.
    private static double DistanceMeters(double lat1, double lng1, double lat2, double lng2)
    {
        double dLat = Radians(lat2 - lat1), dLng = Radians(lng2 - lng1);
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Pow(Math.Sin(dLng / 2), 2);
        // The atan2 form of the central angle stays accurate for very small and very large
        // separations.
        return 6_371_000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    // Initial compass bearing from point 1 to point 2, where 0 is north and 90 is east. For
    // example, 0°,0° to 0°,1° gives y = 0.01745 and x = 0, so the bearing is 90.
    private static double BearingDegrees(double lat1, double lng1, double lat2, double lng2)
    {
        double dLng = Radians(lng2 - lng1);
        double y = Math.Sin(dLng) * Math.Cos(Radians(lat2));
        double x = Math.Cos(Radians(lat1)) * Math.Sin(Radians(lat2)) - Math.Sin(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Cos(dLng);
        // atan2 returns -180 to 180, so adding 360 and taking % 360 maps it to 0 up to but not
        // including 360. Due west gives -90, which becomes 270.
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    private static double Radians(double degrees) => degrees * Math.PI / 180;
}
