using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using JallaTec.Models;
using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec.Platforms.Android.Services;

/// <summary>
/// Foreground service that answers a location request from an
/// always-allowed or family contact: it fetches a fresh fix, sends the
/// location reply by SMS and records the ping. Stops itself after each job.
/// </summary>
[Service(
    Enabled = true,
    Exported = false,
    ForegroundServiceType = ForegroundService.TypeLocation)]
public class LocationReplyForegroundService : Service
{
    public const string ExtraSender = "klocator.fg.sender";
    public const string ExtraCorrId = "klocator.fg.corrid";
    private const string ChannelId = "klocator_fg_reply";
    /// <summary>
    /// A fixed id means every job shares one ongoing notification.
    /// </summary>
    private const int NotificationId = 9001;

    public override IBinder? OnBind(Intent? intent) => null;

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        var sender = intent?.GetStringExtra(ExtraSender);
        var corrId = intent?.GetStringExtra(ExtraCorrId);

        // Elevate to foreground IMMEDIATELY. Android requires
        // StartForeground within ~10 seconds of being started. The GPS
        // wait below caps at 25 s, so the ordering matters.
        StartForegroundWithNotification();

        // Bail out only after StartForeground, so the foreground obligation is still met for bad
        // intents.
        if (string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(corrId))
        {
            StopSelfSafe(startId);
            return StartCommandResult.NotSticky;
        }

        // Work runs off the main thread and OnStartCommand returns at once. NotSticky means a job
        // killed mid-way is not restarted and is lost.
        Task.Run(async () =>
        {
            try { await DoWorkAsync(sender, corrId); }
            catch { /* never let an exception kill the platform process */ }
            finally { StopSelfSafe(startId); }
        });
        return StartCommandResult.NotSticky;
    }

    private void StartForegroundWithNotification()
    {
        try
        {
            EnsureChannel();
            var notif = new AndroidX.Core.App.NotificationCompat.Builder(this, ChannelId)
                .SetSmallIcon(global::Android.Resource.Drawable.IcMenuCompass)
                .SetContentTitle("Replying with your location")
                .SetContentText("Getting a fresh GPS fix…")
                .SetPriority(AndroidX.Core.App.NotificationCompat.PriorityLow)
                .SetOngoing(true)
                .Build();
            // From API 29 the foreground type must be passed and must match the Location type
            // declared on the service attribute.
            if (OperatingSystem.IsAndroidVersionAtLeast(29))
            {
                StartForeground(NotificationId, notif, ForegroundService.TypeLocation);
            }
            else
            {
                StartForeground(NotificationId, notif);
            }
        }
        catch
        {
            // Notification permission may be revoked — proceed without
            // elevating.
        }
    }

    private void EnsureChannel()
    {
        // Below API 26 there are no channels, so there is nothing to create.
        if (Build.VersionCodes.O > (int)Build.VERSION.SdkInt) return;
        if (GetSystemService(NotificationService) is not NotificationManager nm) return;
        if (nm.GetNotificationChannel(ChannelId) != null) return;

        var chan = new NotificationChannel(ChannelId, "Replying to ping", NotificationImportance.Low)
        {
            Description = "Brief notification while fetching GPS to reply to a location request"
        };
        nm.CreateNotificationChannel(chan);
    }

    private void StopSelfSafe(int startId)
    {
        // Only the newest job's end stops the service; an earlier one leaves it in the foreground.
        try { if (StopSelfResult(startId)) StopForeground(StopForegroundFlags.Remove); } catch { }
    }

    private static async Task DoWorkAsync(string sender, string corrId)
    {
        // Resolve service handles from the MAUI application's DI provider.
        var services = global::Microsoft.Maui.IPlatformApplication.Current?.Services;
        if (services == null) return;

        var pingStore = services.GetService<IPingStore>();
        var policyStore = services.GetService<IPolicyStore>();
        var contacts = services.GetService<IContactsService>();
        var sms = services.GetService<ISmsService>();
        var location = services.GetService<ILocationService>();
        var settingsStore = services.GetService<ISettingsStore>();
        // Contacts is optional. Without it the peer name falls back to the raw number.
        if (pingStore == null || policyStore == null || sms == null || location == null || settingsStore == null) return;

        // Re-check in case the user blocked the sender after the request
        // was accepted.
        if (policyStore.IsBlocked(sender)) return;

        // Same mute kill-switch check as the receiver path: the user may
        // have muted after this service was started.
        if (settingsStore.IsCurrentlyMuted) return;

        // Only AlwaysAllow and Family are answered. Any other policy sends nothing and saves no
        // ping.
        var policy = policyStore.PolicyFor(sender);
        switch (policy)
        {
            case ContactPolicy.AlwaysAllow:
            case ContactPolicy.Family:
                // Recorded before the fix is attempted, so the request counts even when the reply
                // fails.
                policyStore.RecordIncomingRequest(sender);
                var name = contacts != null ? await contacts.ResolveNameAsync(sender) : null;
                var evt = new PingEvent
                {
                    CorrelationId = corrId,
                    Direction = PingDirection.Received,
                    PeerNumber = sender,
                    PeerName = name ?? sender,
                    IsContactSaved = !string.IsNullOrEmpty(name),
                    Status = PingStatus.Incoming
                };
                var loc = await location.GetCurrentAsync(settingsStore.Accuracy);
                // The SMS goes out only with a fix. A missing fix and a failed send are both saved
                // as Failed, with no further retry.
                if (loc != null && await sms.SendAsync(sender, SmsProtocol.BuildLocationReply(loc.Latitude, loc.Longitude, corrId, loc.When)))
                {
                    evt.Latitude = loc.Latitude;
                    evt.Longitude = loc.Longitude;
                    evt.AccuracyMeters = loc.AccuracyMeters;
                    // This is the fix's own time. It can be up to 60 s old when the last-known
                    // fallback supplied it.
                    evt.GpsFixTakenAtUtc = loc.When;
                    evt.Status = PingStatus.AutoApproved;
                }
                else
                {
                    evt.Status = PingStatus.Failed;
                }
                pingStore.Save(evt);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Errors starting the service are swallowed, so the caller gets no signal that the reply was
    /// not attempted.
    /// </summary>
    public static void Launch(Context ctx, string sender, string corrId)
    {
        try
        {
            var intent = new Intent(ctx, typeof(LocationReplyForegroundService));
            intent.PutExtra(ExtraSender, sender);
            intent.PutExtra(ExtraCorrId, corrId);
            AndroidX.Core.Content.ContextCompat.StartForegroundService(ctx, intent);
        }
        catch { }
    }
}
