using Android.Content;
using Android.Media;
using CommunityToolkit.Mvvm.Messaging;
using JallaTec.Messages;
using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec.Platforms.Android;

/// <summary>
/// The SOS alarm: a looping alarm ringtone that sounds until the owner stops it from the home
/// screen; the stop answers the sender with how many seconds it sounded.
/// </summary>
public static class SosAlarm
{
    private static readonly object Gate = new();
    private static Ringtone? _ringtone;
    private static DateTime _startedUtc;

    /// <summary>The alarm that sounds now, if any: a home screen that opens later offers its stop.</summary>
    public static SosAlarmMessage? Sounding { get; private set; }

    public static void Start(Context context, string fromName, string fromNumber, string correlationId)
    {
        lock (Gate)
        {
            _ringtone?.Stop();
            _ringtone = RingtoneManager.GetRingtone(context, RingtoneManager.GetDefaultUri(RingtoneType.Alarm));
            if (_ringtone is null) return;
            if (OperatingSystem.IsAndroidVersionAtLeast(28)) _ringtone.Looping = true;
            _ringtone.Play();
            (_startedUtc, Sounding) = (DateTime.UtcNow, new SosAlarmMessage(fromName, fromNumber, correlationId));
        }
        WeakReferenceMessenger.Default.Send(Sounding);
    }

    public static async Task StopAsync()
    {
        SosAlarmMessage alarm;
        int seconds;
        lock (Gate)
        {
            if (_ringtone is null) return;
            _ringtone.Stop();
            (_ringtone, alarm, Sounding) = (null, Sounding!, null);
            seconds = (int)(DateTime.UtcNow - _startedUtc).TotalSeconds;
        }
        if (IPlatformApplication.Current?.Services.GetService<ISmsService>() is { } sms)
            await sms.SendAsync(alarm.FromNumber, SmsProtocol.BuildSosAck(alarm.CorrelationId, seconds));
    }
}
