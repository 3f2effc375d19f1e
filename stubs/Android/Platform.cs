// Stand-in for Android.OS, Android.Telephony, Android.Locations, Android.Manifest and
// Android.Resource (.NET for Android): SmsManager records each SMS in StandIn.Host.SentSms,
// the last-known location is the host's fix, and the geocoder answers from the host's places.
using StandIn;

namespace Android.OS
{
    public interface IBinder { }

    public interface IParcelable { }

    public enum BuildVersionCodes { O = 26, UpsideDownCake = 34 }

    public sealed class Build : Java.Lang.Object
    {
        public sealed class VERSION
        {
            /// <summary>
            /// Always reports API 34 here, where Android reports the device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }

        public sealed class VersionCodes
        {
            public const int O = 26;
        }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1 }

    public sealed class PowerManager : Java.Lang.Object
    {
        public sealed class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            /// <summary>
            /// The timeout is ignored, so the lock stays held until Release is called. Android
            /// releases it once the timeout ends.
            /// </summary>
            public void Acquire(long timeout) => IsHeld = true;
            public void Release() => IsHeld = false;
        }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string? tag) => new();
    }
}

namespace Android.Telephony
{
    public sealed class SmsManager : Java.Lang.Object
    {
        public static SmsManager Default { get; } = new();

        public IList<string>? DivideMessage(string? text)
        {
            if (text is null) return null;
            // Splits by character count, using only the 160 and 153 limits. Android uses 70 and 67
            // when the text needs UCS-2.
            if (text.Length <= 160) return new List<string> { text };
            return Enumerable.Range(0, (text.Length + 152) / 153)
                .Select(i => text.Substring(i * 153, Math.Min(153, text.Length - i * 153))).ToList();
        }

        /// <summary>
        /// The sent and delivery intents are never fired here, while Android sends them once the
        /// message is sent or delivered.
        /// </summary>
        public void SendTextMessage(string? destinationAddress, string? scAddress, string? text,
            Android.App.PendingIntent? sentIntent, Android.App.PendingIntent? deliveryIntent)
            => Send(destinationAddress, text);

        public void SendMultipartTextMessage(string? destinationAddress, string? scAddress, IList<string>? parts,
            IList<Android.App.PendingIntent>? sentIntents, IList<Android.App.PendingIntent>? deliveryIntents)
            => Send(destinationAddress, string.Concat(parts ?? new List<string>()));

        private static void Send(string? to, string? text)
        {
            if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(text)) throw new ArgumentException("Invalid destinationAddress or text");
            if (!Host.Granted.Contains("android.permission.SEND_SMS")) throw new UnauthorizedAccessException("Sending SMS message: uid does not have android.permission.SEND_SMS.");
            lock (Host.SentSms) Host.SentSms.Add((to, text));
        }
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public long Time { get; set; }
        public bool HasAccuracy { get; set; }
        public float Accuracy { get; set; }
    }

    public sealed class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public const string PassiveProvider = "passive";

        /// <summary>
        /// The provider is ignored, so every provider returns the same host fix.
        /// </summary>
        public Location? GetLastKnownLocation(string provider) => Host.Fix is { } fix
            ? new Location
            {
                Latitude = fix.Latitude,
                Longitude = fix.Longitude,
                Time = fix.Timestamp.ToUnixTimeMilliseconds(),
                HasAccuracy = fix.Accuracy.HasValue,
                Accuracy = (float)(fix.Accuracy ?? 0),
            }
            : null;
    }

    public sealed class Address : Java.Lang.Object
    {
        private string? _line;
        public string? Locality { get; set; }
        public string? SubLocality { get; set; }
        public string? SubAdminArea { get; set; }
        public string? AdminArea { get; set; }
        public string? CountryName { get; set; }
        public string? GetAddressLine(int index) => index == 0 ? _line : null;
        public void SetAddressLine(int index, string? line) { if (index == 0) _line = line; }
    }

    /// <summary>The OS geocoder over Host.Places: the nearest place within 5 km, or none.</summary>
    public sealed class Geocoder : Java.Lang.Object
    {
        public Geocoder(Android.Content.Context context) { }
        public static bool IsPresent => true;

        public IList<Address>? GetFromLocation(double latitude, double longitude, int maxResults)
            => Host.Places
                .Select(p => (Place: p, Km: 111.2 * Math.Sqrt(Math.Pow(p.Latitude - latitude, 2)
                    + Math.Pow((p.Longitude - longitude) * Math.Cos(latitude * Math.PI / 180), 2))))
                .Where(p => p.Km <= 5).OrderBy(p => p.Km).Take(maxResults)
                .Select(p =>
                {
                    var address = new Address { Locality = p.Place.Locality, AdminArea = p.Place.AdminArea, CountryName = p.Place.CountryName };
                    address.SetAddressLine(0, p.Place.AddressLine);
                    return address;
                }).ToList();
    }
}

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReadContacts = "android.permission.READ_CONTACTS";
        }
    }

    public sealed class Resource
    {
        public sealed class Drawable
        {
            public const int IcDialogAlert = 17301543;
            public const int IcMenuCloseClearCancel = 17301560;
            public const int IcMenuCompass = 17301561;
        }
    }
}
