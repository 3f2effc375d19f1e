// Stand-in for Android.App (.NET for Android): the application context, services, alarms,
// pending intents and notifications. AlarmManager keeps its alarms in StandIn.Host.Alarms,
// which the host fires; NotificationManager records what is posted in Host.Notifications.
using System.Reflection;
using Android.Content;
using StandIn;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        private static Context? s_context;

        public Application() => s_context = this;

        public static Context Context => s_context ??= new Application();

        public virtual void OnCreate() { }
    }

    public partial class Activity : ContextWrapper
    {
        /// <summary>The activity marked MainLauncher, which the launch intent opens.</summary>
        internal static Type? Launcher => typeof(Activity).Assembly.GetTypes()
            .FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string? Theme { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public Android.Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { None = 0, Redelivery = 1, Retry = 2 }

    public enum StopForegroundFlags { Remove = 1, Detach = 2 }

    public abstract class Service : ContextWrapper
    {
        private int _started;

        public abstract Android.OS.IBinder? OnBind(Intent? intent);

        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
            => StartCommandResult.Sticky;

        /// <summary>
        /// StartForeground and StopForeground do nothing here, while on Android StartForeground
        /// shows the given notification for the service.
        /// </summary>
        public void StartForeground(int id, Notification notification) { }

        public void StartForeground(int id, Notification notification, Android.Content.PM.ForegroundService foregroundServiceType) { }

        public void StopForeground(StopForegroundFlags flags) { }

        /// <summary>
        /// Always returns true here. Android returns false when startId is not the latest start.
        /// </summary>
        public bool StopSelfResult(int startId) => true;

        /// <summary>Stand-in for the system starting the service.</summary>
        internal static void Start(Intent intent)
        {
            // Each start creates a new instance, so the start id is always 1. Android reuses a
            // running service and raises the id.
            if (intent.Component is null || Activator.CreateInstance(intent.Component) is not Service service) return;
            service.OnStartCommand(intent, StartCommandFlags.None, ++service._started);
        }
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

    public sealed class AlarmManager : Java.Lang.Object
    {
        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            lock (Host.Alarms)
            {
                Host.Alarms.RemoveAll(a => ReferenceEquals(a.Intent, operation));
                Host.Alarms.Add((triggerAtMillis, operation));
            }
        }

        public void Cancel(PendingIntent? operation)
        {
            lock (Host.Alarms) Host.Alarms.RemoveAll(a => ReferenceEquals(a.Intent, operation));
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        NoCreate = 0x20000000,
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x08000000,
        Immutable = 0x04000000,
        Mutable = 0x02000000,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private static readonly List<PendingIntent> Existing = new();
        private readonly bool _broadcast;
        private readonly int _requestCode;

        private PendingIntent(bool broadcast, int requestCode, Intent intent)
        {
            _broadcast = broadcast; _requestCode = requestCode; Intent = intent;
        }

        internal Intent Intent { get; private set; }

        public static PendingIntent? GetBroadcast(Context? context, int requestCode, Intent intent, PendingIntentFlags flags)
            => Get(true, requestCode, intent, flags);

        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags)
            => Get(false, requestCode, intent, flags);

        // Android matches a pending intent by its request code and the intent's action and target, not its extras.
        private static PendingIntent? Get(bool broadcast, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (Existing)
            {
                var found = Existing.FirstOrDefault(p => p._broadcast == broadcast && p._requestCode == requestCode
                    && p.Intent.Action == intent.Action && p.Intent.Component == intent.Component);
                if (found is not null)
                {
                    // CancelCurrent and OneShot are ignored here. On Android, CancelCurrent drops
                    // the existing pending intent and creates a new one.
                    if (flags.HasFlag(PendingIntentFlags.UpdateCurrent)) found.Intent = intent;
                    return found;
                }
                if (flags.HasFlag(PendingIntentFlags.NoCreate)) return null;
                var created = new PendingIntent(broadcast, requestCode, intent);
                Existing.Add(created);
                return created;
            }
        }

        /// <summary>Stand-in for the system sending the pending intent.</summary>
        internal Task DeliverAsync() => _broadcast ? BroadcastReceiver.DeliverAsync(Intent) : Task.CompletedTask;
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id; Name = name; Importance = importance;
        }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string? Description { get; set; }
        public void EnableVibration(bool vibration) { }
    }

    /// <summary>A posted notification: what the owner sees and what a tap opens.</summary>
    public sealed class Notification : Java.Lang.Object
    {
        public string? ChannelId { get; init; }
        public string? Title { get; init; }
        public string? Text { get; init; }
        public string? BigText { get; init; }
        public PendingIntent? ContentIntent { get; init; }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> _channels = new();

        public NotificationChannel? GetNotificationChannel(string channelId) => _channels.GetValueOrDefault(channelId);

        public void CreateNotificationChannel(NotificationChannel channel) => _channels[channel.Id] = channel;

        public void Notify(int id, Notification notification)
        {
            lock (Host.Notifications) Host.Notifications.Add(notification);
        }
    }
}
