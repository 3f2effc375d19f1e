// Stand-in for the AndroidX.Core bindings that the app calls: NotificationCompat builds a
// plain Notification, NotificationManagerCompat posts it to StandIn.Host.Notifications,
// ContextCompat answers permissions from Host.Granted and starts services in-process.
using Android.App;
using Android.Content;
using StandIn;

namespace AndroidX.Core.App
{
    public sealed class NotificationCompat
    {
        public const int PriorityDefault = 0;
        public const int PriorityHigh = 1;
        public const int PriorityLow = -1;

        public abstract class Style : Java.Lang.Object { }

        public sealed class BigTextStyle : Style
        {
            internal string? Text { get; private set; }
            public BigTextStyle BigText(string? cs) { Text = cs; return this; }
        }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly string _channelId;
            private string? _title, _text;
            private Style? _style;
            private PendingIntent? _intent;

            public Builder(Context context, string channelId) => _channelId = channelId;

            /// <summary>
            /// This stub drops the icon, priority, auto-cancel and ongoing settings, whereas
            /// AndroidX keeps them on the built notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            public Builder SetStyle(Style? style) { _style = style; return this; }
            public Builder SetPriority(int pri) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetContentIntent(PendingIntent? intent) { _intent = intent; return this; }

            public Notification Build() => new()
            {
                ChannelId = _channelId, Title = _title, Text = _text,
                BigText = (_style as BigTextStyle)?.Text, ContentIntent = _intent,
            };
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new();

        /// <summary>
        /// The id is ignored here, so repeated posts accumulate in Host.Notifications. Android
        /// replaces the notification already posted under the same id.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            lock (Host.Notifications) Host.Notifications.Add(notification);
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission)
            => Host.Granted.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;

        public static void StartForegroundService(Context context, Intent intent) => Service.Start(intent);
    }

    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Parse($"content://{authority}/cache/{file.Name}");
    }
}
