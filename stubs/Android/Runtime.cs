// Stand-in for the .NET for Android application and activity bases that MAUI provides
// (Microsoft.Maui.MauiApplication, MauiAppCompatActivity) and for Android.Runtime, Android.Media
// and the SMS parts of Android.Telephony. The host (StandIn.Host) creates them as Android does.
using Android.Content;
using Android.OS;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using StandIn;

namespace Android.Runtime
{
    /// <summary>
    /// Imitates these Android and MAUI bases just far enough for StandIn.Host to start the app and
    /// deliver ringtones and SMS.
    /// </summary>
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }
}

namespace Android.App
{
    public partial class Activity
    {
        public Intent? Intent { get; set; }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }

        protected virtual void OnNewIntent(Intent? intent) { }

        internal void PerformCreate() => OnCreate(null);

        internal void PerformNewIntent(Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }
    }
}

namespace Android.Media
{
    public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4, All = 7 }

    public sealed class Ringtone : Java.Lang.Object
    {
        public bool Looping { get; set; }
        public void Play() => Host.Ringing = true;
        public void Stop() => Host.Ringing = false;
    }

    public sealed class RingtoneManager : Java.Lang.Object
    {
        public static Android.Net.Uri? GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse($"content://settings/system/{type.ToString().ToLowerInvariant()}");
        /// <summary>
        /// Always returns a new Ringtone whatever the arguments, where Android can return null;
        /// Play and Stop only flip Host.Ringing.
        /// </summary>
        public static Ringtone? GetRingtone(Context? context, Android.Net.Uri? ringtoneUri) => new();
    }
}

namespace Android.Telephony
{
    public sealed class SmsMessage : Java.Lang.Object
    {
        internal SmsMessage(string from, string body) { OriginatingAddress = from; MessageBody = body; }
        public string? OriginatingAddress { get; }
        public string? MessageBody { get; }
    }
}

namespace Android.Provider
{
    public static class Telephony
    {
        public static class Sms
        {
            public static class Intents
            {
                public const string SmsReceivedAction = "android.provider.Telephony.SMS_RECEIVED";

                /// <summary>
                /// Reads ready SmsMessage objects from the pdus extra, where Android decodes raw
                /// PDU byte arrays.
                /// </summary>
                public static Android.Telephony.SmsMessage[]? GetMessagesFromIntent(Intent? intent)
                    => intent?.Extras.GetValueOrDefault("pdus") as Android.Telephony.SmsMessage[];
            }
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        private MauiApp? _app;

        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services => _app!.Services;

        public IApplication Application { get; private set; } = null!;

        public override void OnCreate()
        {
            _app = CreateMauiApp();
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            IPlatformApplication.Current!.Application.CreateWindow(null);
        }
    }
}
