/*
 * Posts the app's notifications about incoming location requests, location replies, refusals and
 * acknowledged SOS alarms. Construction registers the two channels these notifications use on
 * Android 8.0 and later, and each Notify method builds and posts one notification on one of them.
 * Three of the methods attach a tap action that relaunches the app with a deep-link extra naming
 * which list to show. Every method swallows all exceptions, so a failure to post is silent to the
 * caller.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using JallaTec.Services;

namespace JallaTec.Platforms.Android.Services;

public class AndroidNotificationService : INotificationService
{
    /// <summary>
    /// Static, so it is shared across instances. Each post uses the current value as the
    /// notification id, and as the PendingIntent request code where a tap action exists, then
    /// increments it. Notifications therefore stack rather than replace each other, and no
    /// PendingIntent overwrites an earlier one's extras.
    /// </summary>
    private static int _nextId = 1000;
    private const string ChannelIncoming = "klocator_incoming";
    private const string ChannelResponse = "klocator_response";

    public AndroidNotificationService()
    {
        EnsureChannels();
    }

    private static void EnsureChannels()
    {
        try
        {
            // Channels exist only from API 26; on earlier versions notifications are posted
            // without them and this returns early.
            if ((int)Build.VERSION.SdkInt < Build.VersionCodes.O) return;
            var mgr = (NotificationManager?)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.NotificationService);
            if (mgr == null) return;
            // Existing channels are left untouched. Android keeps a channel's importance as first
            // created, so changing these settings takes a new channel id.
            if (mgr.GetNotificationChannel(ChannelIncoming) == null)
            {
                var chan = new NotificationChannel(ChannelIncoming, "Incoming pings", NotificationImportance.High)
                {
                    Description = "When someone asks for your location"
                };
                chan.EnableVibration(true);
                mgr.CreateNotificationChannel(chan);
            }
            if (mgr.GetNotificationChannel(ChannelResponse) == null)
            {
                var chan = new NotificationChannel(ChannelResponse, "Ping replies", NotificationImportance.Default)
                {
                    Description = "When someone replies to your ping"
                };
                mgr.CreateNotificationChannel(chan);
            }
        }
        catch { }
    }

    public void NotifyIncomingRequest(string fromName, string fromNumber, string correlationId)
    {
        try
        {
            var ctx = global::Android.App.Application.Context;
            // Launch intent for this app; when it is null, the empty Intent fallback below still
            // lets the PendingIntent be built.
            var intent = ctx.PackageManager?.GetLaunchIntentForPackage(ctx.PackageName!);
            // SingleTop lets an activity already on top receive the extra through OnNewIntent
            // instead of a new instance being stacked.
            intent?.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
            // Hint to OnNewIntent that this is a deep-link into the
            // receive panel; the activity switches to the received
            // bucket so the pending request is front-and-centre.
            intent?.PutExtra("klocator.deeplink", "received");
            // The request code equals the id passed to Notify below, because the counter is only
            // advanced by that later post-increment.
            var pi = PendingIntent.GetActivity(ctx, _nextId, intent ?? new Intent(), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

            var builder = new NotificationCompat.Builder(ctx, ChannelIncoming)
                .SetSmallIcon(global::Android.Resource.Drawable.IcMenuCompass)
                .SetContentTitle($"{fromName} is asking your location")
                .SetContentText("Tap to approve, deny, or block")
                .SetStyle(new NotificationCompat.BigTextStyle().BigText($"{fromName} ({fromNumber}) wants to know where you are. Tap to choose: Allow once, Always allow, Deny, or Block."))
                .SetPriority(NotificationCompat.PriorityHigh)
                .SetAutoCancel(true)
                .SetContentIntent(pi);

            using var nm = NotificationManagerCompat.From(ctx);
            // Post-increment gives this notification the id already used as the request code, then
            // advances the counter.
            nm.Notify(_nextId++, builder.Build());
        }
        catch { }
    }

    public void NotifyLocationReceived(string fromName, double lat, double lng)
    {
        try
        {
            var ctx = global::Android.App.Application.Context;
            var intent = ctx.PackageManager?.GetLaunchIntentForPackage(ctx.PackageName!);
            intent?.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
            // Tap on the response notification opens the sent bucket
            // so the user lands on the ping they just got the location
            // back for rather than staring at an empty received list.
            intent?.PutExtra("klocator.deeplink", "sent");
            var pi = PendingIntent.GetActivity(ctx, _nextId, intent ?? new Intent(), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

            // Coordinates show to four decimals, so 51.507351 and -0.127758 display as "51.5074,
            // -0.1278".
            var builder = new NotificationCompat.Builder(ctx, ChannelResponse)
                .SetSmallIcon(global::Android.Resource.Drawable.IcMenuCompass)
                .SetContentTitle($"{fromName} replied with location")
                .SetContentText($"{lat:F4}, {lng:F4}")
                .SetPriority(NotificationCompat.PriorityDefault)
                .SetAutoCancel(true)
                .SetContentIntent(pi);

            using var nm = NotificationManagerCompat.From(ctx);
            nm.Notify(_nextId++, builder.Build());
        }
        catch { }
    }

    /// <summary>
    /// Sets no content intent, unlike the other three methods; this notification only informs.
    /// </summary>
    public void NotifyDenied(string fromName)
    {
        try
        {
            var ctx = global::Android.App.Application.Context;
            var builder = new NotificationCompat.Builder(ctx, ChannelResponse)
                .SetSmallIcon(global::Android.Resource.Drawable.IcMenuCloseClearCancel)
                .SetContentTitle($"{fromName} declined to share")
                .SetContentText("They sent a 'unable to share' reply")
                .SetPriority(NotificationCompat.PriorityDefault)
                .SetAutoCancel(true);
            using var nm = NotificationManagerCompat.From(ctx);
            nm.Notify(_nextId++, builder.Build());
        }
        catch { }
    }

    public void NotifySosAcknowledged(string fromName, int alarmDurationSeconds)
    {
        try
        {
            var ctx = global::Android.App.Application.Context;
            var intent = ctx.PackageManager?.GetLaunchIntentForPackage(ctx.PackageName!);
            intent?.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
            intent?.PutExtra("klocator.deeplink", "sent");
            var pi = PendingIntent.GetActivity(ctx, _nextId, intent ?? new Intent(), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

            // Negative durations clamp to zero, and zero drops the clause: 0 or -3 give an empty
            // clause, while 12 gives " — alarm rang for 12s" in both the short and the expanded
            // text.
            var seconds = Math.Max(0, alarmDurationSeconds);
            var rangClause = seconds < 1 ? "" : $" — alarm rang for {seconds}s";

            var builder = new NotificationCompat.Builder(ctx, ChannelResponse)
                .SetSmallIcon(global::Android.Resource.Drawable.IcDialogAlert)
                .SetContentTitle($"🚨 {fromName} heard your SOS")
                .SetContentText($"They stopped the alarm{rangClause}.")
                .SetStyle(new NotificationCompat.BigTextStyle().BigText(
                    $"{fromName} silenced the SOS alarm on their phone{rangClause}. " +
                    "The emergency alert was acknowledged."))
                .SetPriority(NotificationCompat.PriorityHigh)
                .SetAutoCancel(true)
                .SetContentIntent(pi);

            using var nm = NotificationManagerCompat.From(ctx);
            nm.Notify(_nextId++, builder.Build());
        }
        catch { }
    }
}
