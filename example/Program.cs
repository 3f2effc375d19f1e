// The host's part for the stand-in build, and no more: Android creates MainApplication and
// MainActivity, so the app starts with its window, shell and home screen; the device's fix
// and granted permissions come from the arguments; each line of standard input is an
// incoming SMS ("+4712345678 <text>") delivered to the app's SMS receiver, and the line
// "alarms" fires the pending alarms. Every SMS the app sends and every notification it posts
// is printed.
//
//   dotnet run --project example -- [--fix LAT,LNG] [--grant all|PERMISSION,...]
using System.Globalization;
using JallaTec;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using StandIn;

Host.Reset();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--fix")
    {
        var latLng = args[i + 1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        Host.Fix = new Location(latLng[0], latLng[1]) { Accuracy = 10 };
    }
    else if (args[i] == "--grant")
    {
        Host.Granted.UnionWith(args[i + 1] == "all"
            ? new[] { "SEND_SMS", "RECEIVE_SMS", "READ_SMS", "READ_CONTACTS", "ACCESS_FINE_LOCATION", "POST_NOTIFICATIONS" }.Select(p => "android.permission." + p)
            : args[i + 1].Split(',').Select(p => p.Contains('.') ? p : "android.permission." + p));
    }
}

Host.StartProcess<MainApplication>();
Host.Open<MainActivity>();
Console.WriteLine($"Started: {Shell.Current.CurrentPage?.GetType().Name}");

int printedSms = 0, printedNotifications = 0;
string? line;
while ((line = Console.ReadLine()) is not null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line == "alarms") await Host.FireAlarmsAsync();
    else if (line.IndexOf(' ') is > 0 and var space) await Host.DeliverSmsAsync(line[..space], line[(space + 1)..]);
    else { Console.WriteLine("? expected \"+NUMBER TEXT\" or \"alarms\""); continue; }

    await Task.Delay(800); // the app's background work: the reply service, a retried send
    for (; printedSms < Host.SentSms.Count; printedSms++)
        Console.WriteLine($"SMS to {Host.SentSms[printedSms].To}: {Host.SentSms[printedSms].Text}");
    for (; printedNotifications < Host.Notifications.Count; printedNotifications++)
        Console.WriteLine($"Notification: {Host.Notifications[printedNotifications].Title} — {Host.Notifications[printedNotifications].Text}");
}
