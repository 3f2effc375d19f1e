/*
 * Contracts for the device services the app relies on: SMS, location fixes, reverse geocoding,
 * contacts, notifications and auto-ping alarms. Alongside them are the records that carry their
 * results. View models and services depend on these interfaces rather than on platform code.
 */
using JallaTec.Models;

namespace JallaTec.Services;

public enum LocationAccuracy { Best, Balanced, BatterySaver }

public record DeviceLocation(double Latitude, double Longitude, double AccuracyMeters, DateTime When);

public record GeocodedAddress(string? City, string? Region, string? Country, string? Line);

public record PhoneContact(string Id, string DisplayName, string PrimaryNumber);

public interface ISmsService
{
    bool IsSupported { get; }
    /// <summary>
    /// Returns whether the message went out; PingSender marks the saved ping Failed on false.
    /// </summary>
    Task<bool> SendAsync(string number, string message);
}

public interface ILocationService
{
    bool HasLocationPermission { get; }
    Task<DeviceLocation?> GetCurrentAsync(LocationAccuracy accuracy, CancellationToken ct = default);
}

public interface IGeocodingService
{
    Task<GeocodedAddress?> ReverseAsync(double latitude, double longitude, CancellationToken ct = default);
}

public interface IContactsService
{
    bool HasContactsPermission { get; }
    Task<IReadOnlyList<PhoneContact>> LoadAllAsync();
    Task<string?> ResolveNameAsync(string number);
    Task<byte[]?> GetPhotoBytesAsync(string number);
}

public interface INotificationService
{
    void NotifyIncomingRequest(string fromName, string fromNumber, string correlationId);
    void NotifyLocationReceived(string fromName, double lat, double lng);
    void NotifyDenied(string fromName);
    void NotifySosAcknowledged(string fromName, int alarmDurationSeconds);
}

public interface IAutoPingScheduler
{
    void Schedule(string number, int minutes);
    void Cancel(string number);
    void RescheduleAll(IEnumerable<TrustedContact> trusted);
    /// <summary>
    /// Schedule and Cancel are keyed by phone number, while the one-shot pair is keyed by a ping's
    /// event id, which PingSender passes as PingEvent.Id.
    /// </summary>
    void ScheduleOneShot(string number, int minutesFromNow, string eventId);
    void CancelOneShot(string eventId);
}
