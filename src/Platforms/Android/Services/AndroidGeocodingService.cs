using Android.Locations;
using JallaTec.Services;

namespace JallaTec.Platforms.Android.Services;

/// <summary>
/// Turns lat/lon into a "where are you" breadcrumb using the OS geocoder.
/// Returns null when no geocoder is present, nothing is found, or the
/// lookup fails.
/// </summary>
public class AndroidGeocodingService : IGeocodingService
{
    /// <summary>
    /// The token only stops the task from starting. It is not checked during the lookup itself,
    /// which still runs to completion.
    /// </summary>
    public Task<GeocodedAddress?> ReverseAsync(double latitude, double longitude, CancellationToken ct = default)
        => Task.Run<GeocodedAddress?>(() =>
        {
            try
            {
                var ctx = global::Android.App.Application.Context;
                // IsPresent is false when the device has no geocoder backend, so skip straight to
                // null.
                if (!Geocoder.IsPresent) return null;

                using var geocoder = new Geocoder(ctx);
                IList<Address>? list = null;
                try
                {
                    // Ask for a single result. A lookup error, such as no network, is swallowed
                    // here and ends in the null return below.
                    list = geocoder.GetFromLocation(latitude, longitude, 1);
                }
                catch { }

                if (list != null && list.Count > 0 && list[0] != null)
                {
                    var a = list[0];
                    // When LOCALITY is empty, fall through to SUB_LOCALITY and
                    // then SUB_ADMIN_AREA before giving up on a city name.
                    string? city = !string.IsNullOrWhiteSpace(a.Locality)
                        ? a.Locality
                        : !string.IsNullOrWhiteSpace(a.SubLocality)
                            ? a.SubLocality
                            : !string.IsNullOrWhiteSpace(a.SubAdminArea)
                                ? a.SubAdminArea
                                : null;

                    string? region = !string.IsNullOrWhiteSpace(a.AdminArea) ? a.AdminArea : null;
                    string? country = !string.IsNullOrWhiteSpace(a.CountryName) ? a.CountryName : null;

                    // Drop the region when it only repeats the city name.
                    if (city != null && region != null && string.Equals(city, region, StringComparison.OrdinalIgnoreCase))
                    {
                        region = null;
                    }

                    // Only the first address line is kept, and an empty line becomes null.
                    var line = a.GetAddressLine(0);
                    return new GeocodedAddress(
                        city,
                        region,
                        country,
                        string.IsNullOrEmpty(line) ? null : line);
                }
                return null;
            }
            catch
            {
                // Swallow rather than rethrow: the reverse-geocode is a
                // low-priority breadcrumb and must never crash the caller.
                return null;
            }
        }, ct);
}
