// The stand-in device and user: what the host (Android and its owner) holds and answers.
// The stand-ins read it and record into it; only tests and the example touch it.
using Microsoft.Maui.Devices.Sensors;

namespace StandIn;

public sealed record HostContact(string Id, string Name, string Number, byte[]? Photo = null);

public static class Host
{
    /// <summary>The device's current fix; null when it has none.</summary>
    public static Location? Fix { get; set; }
    /// <summary>Android permission names the owner granted.</summary>
    public static HashSet<string> Granted { get; } = new();
    /// <summary>The phone's address book.</summary>
    public static List<HostContact> Contacts { get; } = new();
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

    public static void Reset()
    {
        Microsoft.Maui.Storage.Preferences.Clear();
        Fix = null;
        Granted.Clear();
        Contacts.Clear();
        Answers.Clear();
        Prompts.Clear();
        SentSms.Clear();
        lock (Notifications) Notifications.Clear();
        Opened.Clear();
        PermissionRequests.Clear();
        ClipboardText = null;
        lock (Alarms) Alarms.Clear();
    }

    /// <summary>Fires every pending alarm: its intent is delivered to its receiver.</summary>
    public static async Task FireAlarmsAsync()
    {
        List<(long, Android.App.PendingIntent Intent)> due;
        lock (Alarms) { due = Alarms.ToList(); Alarms.Clear(); }
        foreach (var alarm in due) await alarm.Intent.DeliverAsync();
    }
}
