/*
 * Supplies do-nothing versions of the geocoding, SMS, scheduling, location, notification and
 * contacts services, so code written against those interfaces still runs where the platform
 * features are absent. Each query finishes at once with null, false or an empty list, and each
 * command returns without effect. The classes share no state and need no call order.
 */
namespace JallaTec.Services;

/// <summary>Stub geocoding service — returns null (no network).</summary>
public class StubGeocodingService : IGeocodingService
{
    /// <summary>
    /// The task is already completed, so awaiting it continues synchronously; the coordinates and
    /// token are ignored, so cancellation never surfaces.
    /// </summary>
    public System.Threading.Tasks.Task<GeocodedAddress?> ReverseAsync(double latitude, double longitude, System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<GeocodedAddress?>(null);
}

/// <summary>Stub SMS service — returns false / IsSupported=false (no Android SmsManager).</summary>
public class StubSmsService : ISmsService
{
    public bool IsSupported => false;
    /// <summary>
    /// Even if called despite IsSupported being false, it ignores the number and message and
    /// reports failure.
    /// </summary>
    public System.Threading.Tasks.Task<bool> SendAsync(string number, string message)
        => System.Threading.Tasks.Task.FromResult(false);
}

/// <summary>Stub auto-ping scheduler — no-op (no Android AlarmManager).</summary>
public class StubAutoPingScheduler : IAutoPingScheduler
{
    /// <summary>
    /// Nothing is recorded, so a later Cancel or RescheduleAll has nothing to act on.
    /// </summary>
    public void Schedule(string number, int minutes) { }
    public void Cancel(string number) { }
    /// <summary>
    /// The sequence is never enumerated, so a lazy or null argument causes no error here.
    /// </summary>
    public void RescheduleAll(System.Collections.Generic.IEnumerable<JallaTec.Models.TrustedContact> trusted) { }

    /// <summary>
    /// One-shot events are not stored; CancelOneShot accepts any eventId, known or not, silently.
    /// </summary>
    public void ScheduleOneShot(string number, int minutesFromNow, string eventId) { }
    public void CancelOneShot(string eventId) { }
}

/// <summary>Stub location service — returns null / HasLocationPermission=false (no Android).</summary>
public class StubLocationService : ILocationService
{
    public bool HasLocationPermission => false;
    /// <summary>
    /// Null comes back for every accuracy level.
    /// </summary>
    public System.Threading.Tasks.Task<DeviceLocation?> GetCurrentAsync(LocationAccuracy accuracy, System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<DeviceLocation?>(null);
}

/// <summary>Stub notification service — no-op (no Android notification channels).</summary>
public class StubNotificationService : INotificationService
{
    /// <summary>
    /// All four methods discard their arguments; no notification is shown and no correlation id is
    /// kept.
    /// </summary>
    public void NotifyIncomingRequest(string fromName, string fromNumber, string correlationId) { }
    public void NotifyLocationReceived(string fromName, double lat, double lng) { }
    public void NotifyDenied(string fromName) { }
    public void NotifySosAcknowledged(string fromName, int alarmDurationSeconds) { }
}

/// <summary>Stub contacts service — no-op (no Android ContactsContract).</summary>
public class StubContactsService : IContactsService
{
    public bool HasContactsPermission => false;
    /// <summary>
    /// Callers get a shared zero-length array rather than null, so they can enumerate the result
    /// without a null check.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<JallaTec.Services.PhoneContact>> LoadAllAsync()
        => System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<JallaTec.Services.PhoneContact>>(System.Array.Empty<JallaTec.Services.PhoneContact>());
    /// <summary>
    /// Name and photo lookups return null for every number, including empty input.
    /// </summary>
    public System.Threading.Tasks.Task<string?> ResolveNameAsync(string number) => System.Threading.Tasks.Task.FromResult<string?>(null);
    public System.Threading.Tasks.Task<byte[]?> GetPhotoBytesAsync(string number) => System.Threading.Tasks.Task.FromResult<byte[]?>(null);
}
