// The stand-in device and user: what the host (Android and its owner) holds and answers.
// The stand-ins read it and record into it; only tests and the example touch it.
using System.Reflection;
using Android.App;
using Android.Content;
using Microsoft.Maui.Devices.Sensors;

namespace StandIn;

public sealed record HostContact(string Id, string Name, string Number, byte[]? Photo = null);

public sealed record HostPlace(double Latitude, double Longitude, string Locality, string AdminArea, string CountryName, string AddressLine);

public static class Host
{
    /// <summary>The device's current fix; null when it has none.</summary>
    public static Location? Fix { get; set; }
    /// <summary>Android permission names the owner granted.</summary>
    public static HashSet<string> Granted { get; } = new();
    /// <summary>The phone's address book.</summary>
    public static List<HostContact> Contacts { get; } = new();
    /// <summary>The places the geocoder knows.</summary>
    public static List<HostPlace> Places { get; } = new();
    /// <summary>Answers for DisplayAlert / DisplayActionSheet, in order; an empty queue cancels.</summary>
    public static Queue<string?> Answers { get; } = new();
    /// <summary>Every alert and action sheet shown: its title and message.</summary>
    public static List<string> Prompts { get; } = new();
    /// <summary>Every SMS sent: recipient and text.</summary>
    public static List<(string To, string Text)> SentSms { get; } = new();
    /// <summary>Every notification posted.</summary>
    public static List<Android.App.Notification> Notifications { get; } = new();
    /// <summary>Every address or URI opened with Launcher or an activity intent.</summary>
    public static List<string> Opened { get; } = new();
    /// <summary>Essentials permissions the app asked for.</summary>
    public static List<string> PermissionRequests { get; } = new();
    /// <summary>Text on the clipboard.</summary>
    public static string? ClipboardText { get; set; }
    /// <summary>Alarms set with AlarmManager: when, and what they deliver.</summary>
    public static List<(long TriggerAtMillis, Android.App.PendingIntent Intent)> Alarms { get; } = new();
    /// <summary>True while a ringtone plays.</summary>
    public static bool Ringing { get; set; }
    /// <summary>How long the owner takes to answer an alert.</summary>
    public static TimeSpan AlertDelay { get; set; }
    /// <summary>The activity on screen.</summary>
    public static Activity? Activity { get; private set; }

    public static void Reset()
    {
        Microsoft.Maui.Storage.Preferences.Clear();
        Fix = null;
        Granted.Clear();
        Contacts.Clear();
        Places.Clear();
        Answers.Clear();
        Prompts.Clear();
        SentSms.Clear();
        lock (Notifications) Notifications.Clear();
        Opened.Clear();
        PermissionRequests.Clear();
        ClipboardText = null;
        lock (Alarms) Alarms.Clear();
        Ringing = false;
        AlertDelay = TimeSpan.Zero;
        Activity = null;
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Reset(); // a new process has no recipients
    }

    /// <summary>Starts the app's process as Android does, also when an SMS or alarm wakes it: the application alone.</summary>
    public static void StartProcess<TApplication>() where TApplication : Microsoft.Maui.MauiApplication
        => ((TApplication)Activator.CreateInstance(typeof(TApplication), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!).OnCreate();

    /// <summary>The owner opens the app from the launcher: its launch activity starts.</summary>
    public static void Open<TActivity>() where TActivity : Activity, new()
    {
        var context = Android.App.Application.Context;
        Activity = new TActivity { Intent = context.PackageManager!.GetLaunchIntentForPackage(context.PackageName!) };
        Activity.PerformCreate();
    }

    /// <summary>The owner taps a notification: its intent reaches the activity on screen.</summary>
    public static void Tap(Notification notification)
    {
        if (notification.ContentIntent?.Intent is { } intent) Activity?.PerformNewIntent(intent);
    }

    /// <summary>An SMS arrives, split into parts as a carrier does, and goes to every SMS_RECEIVED receiver.</summary>
    public static async Task DeliverSmsAsync(string from, string text)
    {
        var parts = Enumerable.Range(0, Math.Max(1, (text.Length + 152) / 153))
            .Select(i => new Android.Telephony.SmsMessage(from, text.Substring(i * 153, Math.Min(153, text.Length - i * 153)))).ToArray();
        var intent = new Intent(Android.Provider.Telephony.Sms.Intents.SmsReceivedAction);
        intent.Extras["pdus"] = parts;
        foreach (var receiver in typeof(Host).Assembly.GetTypes().Where(t => t.GetCustomAttributes<IntentFilterAttribute>()
                     .Any(f => f.Actions.Contains(intent.Action))))
        {
            intent.Component = receiver;
            await BroadcastReceiver.DeliverAsync(intent);
        }
    }

    /// <summary>Fires every pending alarm: its intent is delivered to its receiver.</summary>
    public static async Task FireAlarmsAsync()
    {
        List<(long, Android.App.PendingIntent Intent)> due;
        lock (Alarms) { due = Alarms.ToList(); Alarms.Clear(); }
        foreach (var alarm in due) await alarm.Intent.DeliverAsync();
    }
}
