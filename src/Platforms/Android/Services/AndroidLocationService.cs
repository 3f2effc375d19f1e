using Android.Locations;
using Microsoft.Maui.Devices.Sensors;
using JallaTec.Services;
using AndroidX.Core.Content;
using ContentPermission = Android.Content.PM.Permission;

namespace JallaTec.Platforms.Android.Services;

public class AndroidLocationService : ILocationService
{
    /// <summary>Anything older than this can't safely stand in for "current" —
    /// a stale fix could be hours old and wildly wrong.</summary>
    private static readonly TimeSpan MaxStaleness = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Only a fine-location grant counts. A coarse-only grant reports false.
    /// </summary>
    public bool HasLocationPermission
    {
        get
        {
            try
            {
                var fine = ContextCompat.CheckSelfPermission(
                    global::Android.App.Application.Context,
                    global::Android.Manifest.Permission.AccessFineLocation) == ContentPermission.Granted;
                return fine;
            }
            catch { return false; }
        }
    }

    public async Task<DeviceLocation?> GetCurrentAsync(LocationAccuracy accuracy, CancellationToken ct = default)
    {
        // Always attempt a fresh GPS fix first. Only when that fails do we
        // fall back to the last known fix, and then only if it is younger
        // than MaxStaleness.
        DeviceLocation? fresh = null;
        try
        {
            // Any unrecognised accuracy value falls back to Best.
            var accuracyValue = accuracy switch
            {
                LocationAccuracy.Best => GeolocationAccuracy.Best,
                LocationAccuracy.Balanced => GeolocationAccuracy.Medium,
                LocationAccuracy.BatterySaver => GeolocationAccuracy.Low,
                _ => GeolocationAccuracy.Best
            };

            // A cold GPS start can take well over ten seconds, so give the
            // OS up to 25 s to return the best fix it can.
            var request = new GeolocationRequest(accuracyValue, TimeSpan.FromSeconds(25));
            // Cancelling through ct throws into the catch below. A cancelled call can therefore
            // still return a recent last-known fix.
            var result = await Geolocation.Default.GetLocationAsync(request, ct).ConfigureAwait(false);
            if (result != null)
            {
                fresh = new DeviceLocation(
                    result.Latitude,
                    result.Longitude,
                    result.Accuracy ?? -1,
                    result.Timestamp.UtcDateTime);
            }
        }
        catch
        {
            // Timed out / GPS off / permission revoked / radio fault.
            // Fall through to LastKnown with the staleness guard.
        }

        if (fresh != null) return fresh;

        // Fresh-fix attempt failed — fall back to GetLastKnownLocation but
        // only when the fix is still "fresh enough" to be a defensible
        // answer. Anything older than MaxStaleness returns null and the
        // caller decides what to do.
        return TryFreshLastKnown();
    }

    /// <summary>
    /// Returns the newest cached fix across all providers, or null when there is none or it is too
    /// old.
    /// </summary>
    private static DeviceLocation? TryFreshLastKnown()
    {
        try
        {
            var manager = (LocationManager?)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.LocationService);
            if (manager == null) return null;

            global::Android.Locations.Location? best = null;
            // The newest fix wins whatever its accuracy. A provider that throws, for example
            // because it is disabled or absent, is skipped.
            foreach (var provider in new[] { LocationManager.GpsProvider, LocationManager.NetworkProvider, LocationManager.PassiveProvider })
            {
                global::Android.Locations.Location? loc;
                try { loc = manager.GetLastKnownLocation(provider); }
                catch { continue; }
                if (loc != null)
                {
                    if (best == null || loc.Time > best.Time) best = loc;
                }
            }
            if (best == null) return null;

            // Staleness guard: if the newest cached fix is older than
            // MaxStaleness, refuse to hand it back.
            var fixTime = DateTimeOffset.FromUnixTimeMilliseconds(best.Time).UtcDateTime;
            var age = DateTime.UtcNow - fixTime;
            // A fix 61 s old is refused and one 59 s old is returned. A fix stamped in the future
            // gives a negative age and passes.
            if (age > MaxStaleness)
            {
                return null;
            }

            return new DeviceLocation(best.Latitude, best.Longitude, best.HasAccuracy ? best.Accuracy : -1, fixTime);
        }
        catch { return null; }
    }
}
