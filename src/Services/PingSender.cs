using JallaTec.Models;

namespace JallaTec.Services;

public enum PingKind { Request, Silent, Sos }

/// <summary>
/// Sends a location request to a number, for every page that pings: the SMS is built by
/// <see cref="SmsProtocol"/>, the Sent ping is saved as Pending and marked Failed when the SMS
/// can't go, or saved as Scheduled for a one-shot alarm. An unlicensed app stops at the
/// free daily limit behind <see cref="ProGate"/>.
/// </summary>
public class PingSender
{
    private readonly ISettingsStore _settings;
    private readonly IPingStore _pings;
    private readonly ISmsService _sms;
    private readonly ILicenseService _license;
    private readonly IAutoPingScheduler _scheduler;

    public PingSender(ISettingsStore settings, IPingStore pings, ISmsService sms, ILicenseService license, IAutoPingScheduler scheduler)
    {
        _settings = settings;
        _pings = pings;
        _sms = sms;
        _license = license;
        _scheduler = scheduler;
    }

    // False (after ProGate's prompt) when an unlicensed app has used today's free pings.
    private async Task<bool> UnderFreeLimitAsync()
    {
        if (_license.IsLicensed || _pings.CountSentToday() < _settings.FreeDailyPingLimit) return true;
        await ProGate.CheckOrPromptAsync(_license, "Unlimited pings",
            $"The free version sends {_settings.FreeDailyPingLimit} pings a day");
        return false;
    }

    /// <summary>The saved ping, or null when the free limit stopped it.</summary>
    public async Task<PingEvent?> SendAsync(string number, string? name, PingKind kind = PingKind.Request)
    {
        if (!await UnderFreeLimitAsync()) return null;

        string me = string.IsNullOrEmpty(_settings.MyDisplayName) ? "Someone" : _settings.MyDisplayName;
        string correlationId = SmsProtocol.NewCorrelationId();
        string message = kind switch
        {
            PingKind.Silent => SmsProtocol.BuildSilentRequest(me, correlationId),
            PingKind.Sos => SmsProtocol.BuildSosRequest(me, correlationId),
            _ => SmsProtocol.BuildRequest(me, correlationId),
        };
        var evt = new PingEvent
        {
            CorrelationId = correlationId,
            Direction = PingDirection.Sent,
            PeerNumber = number,
            PeerName = name ?? "",
            IsSilent = kind == PingKind.Silent,
            Status = PingStatus.Pending,
        };
        _pings.Save(evt);
        if (!await _sms.SendAsync(number, message))
        {
            evt.Status = PingStatus.Failed;
            _pings.Update(evt);
        }
        return evt;
    }

    /// <summary>Saves a request to send in <paramref name="minutes"/>; null when the free limit stopped it.</summary>
    public async Task<PingEvent?> ScheduleAsync(string number, string? name, int minutes)
    {
        if (!await UnderFreeLimitAsync()) return null;
        var evt = new PingEvent
        {
            CorrelationId = SmsProtocol.NewCorrelationId(),
            Direction = PingDirection.Sent,
            PeerNumber = number,
            PeerName = name ?? "",
            Status = PingStatus.Scheduled,
            ScheduledForUtc = DateTime.UtcNow.AddMinutes(minutes),
        };
        _pings.Save(evt);
        _scheduler.ScheduleOneShot(number, minutes, evt.Id);
        return evt;
    }
}
