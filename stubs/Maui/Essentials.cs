// Stand-in for the MAUI Essentials members that the app calls. They answer from, and record
// into, StandIn.Host: the device's fix, the granted permissions, what was opened, shared and copied.
using StandIn;

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>Runs the action at once, one at a time, as the one main thread would.</summary>
    public static class MainThread
    {
        /// <summary>
        /// Imitates the Essentials APIs the app calls with immediate answers drawn from or recorded
        /// into StandIn.Host, so no dialog, sensor or other app is involved.
        /// </summary>
        private static readonly object Gate = new();

        public static void BeginInvokeOnMainThread(Action action)
        {
            // Runs the action synchronously on the calling thread, where MAUI posts it to the UI
            // thread and returns at once.
            lock (Gate) action();
        }
    }

    public interface IAppInfo
    {
        string PackageName { get; }
        string VersionString { get; }
        string BuildString { get; }
    }

    public static class AppInfo
    {
        private sealed class Implementation : IAppInfo
        {
            /// <summary>
            /// Fixed values, not read from an installed package.
            /// </summary>
            public string PackageName => "com.kaizenapps.locator";
            public string VersionString => "1.0";
            public string BuildString => "1";
        }

        public static IAppInfo Current { get; } = new Implementation();
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
    }

    public static class Launcher
    {
        private sealed class Implementation : ILauncher
        {
            public Task<bool> OpenAsync(Uri uri)
            {
                Host.Opened.Add(uri.ToString());
                return Task.FromResult(true);
            }
        }

        public static ILauncher Default { get; } = new Implementation();
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            internal abstract string[] AndroidPermissions { get; }
        }

        public sealed class LocationWhenInUse : BasePermission
        {
            internal override string[] AndroidPermissions => new[] { "android.permission.ACCESS_FINE_LOCATION" };
        }

        public sealed class Sms : BasePermission
        {
            internal override string[] AndroidPermissions => new[] { "android.permission.SEND_SMS", "android.permission.RECEIVE_SMS", "android.permission.READ_SMS" };
        }

        public sealed class ContactsRead : BasePermission
        {
            internal override string[] AndroidPermissions => new[] { "android.permission.READ_CONTACTS" };
        }

        public sealed class PostNotifications : BasePermission
        {
            internal override string[] AndroidPermissions => new[] { "android.permission.POST_NOTIFICATIONS" };
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(new TPermission().AndroidPermissions.All(Host.Granted.Contains) ? PermissionStatus.Granted : PermissionStatus.Denied);

        /// <summary>
        /// Records the request and returns the current status; no system dialog is shown, so
        /// nothing gets granted.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            Host.PermissionRequests.Add(typeof(TPermission).Name);
            return CheckStatusAsync<TPermission>();
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public interface IClipboard
    {
        Task SetTextAsync(string? text);
    }

    public static class Clipboard
    {
        private sealed class Implementation : IClipboard
        {
            public Task SetTextAsync(string? text)
            {
                Host.ClipboardText = text;
                return Task.CompletedTask;
            }
        }

        public static IClipboard Default { get; } = new Implementation();
    }

    public class ShareTextRequest
    {
        public string? Title { get; set; }
        public string? Text { get; set; }
    }

    public interface IShare
    {
        Task RequestAsync(ShareTextRequest request);
    }

    public static class Share
    {
        private sealed class Implementation : IShare
        {
            public Task RequestAsync(ShareTextRequest request)
            {
                Host.Opened.Add($"share: {request.Text}");
                return Task.CompletedTask;
            }
        }

        public static IShare Default { get; } = new Implementation();
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string CacheDirectory { get; } = Directory.CreateTempSubdirectory("zalrevio-cache").FullName;

        /// <summary>Reads the app's packaged assets (src/Resources/Raw, copied beside the build as Raw/).</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Raw", filename)));
    }
}

namespace Microsoft.Maui.Devices.Sensors
{
    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy; Timeout = timeout;
        }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    }

    public interface IGeolocation
    {
        Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken);
    }

    public static class GeolocationExtensions
    {
        public static Task<Location?> GetLocationAsync(this IGeolocation geolocation, GeolocationRequest request)
            => geolocation.GetLocationAsync(request, default);
    }

    public static class Geolocation
    {
        private sealed class Implementation : IGeolocation
        {
            /// <summary>
            /// Ignores the accuracy, timeout and token and returns Host.Fix at once, null included.
            /// </summary>
            public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
                => Task.FromResult(Host.Fix);
        }

        public static IGeolocation Default { get; } = new Implementation();
    }
}
