// Stand-in for Android.Content, Android.Content.PM, Android.Net and Android.Database (.NET for
// Android): intents carry their action, target and extras; the content resolver reads the
// host's address book (StandIn.Host.Contacts); activities started are recorded in Host.Opened.
using System.Text;
using StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        private static readonly Dictionary<string, Java.Lang.Object> SystemServices = new()
        {
            [AlarmService] = new Android.App.AlarmManager(),
            [LocationService] = new Android.Locations.LocationManager(),
            [NotificationService] = new Android.App.NotificationManager(),
            [PowerService] = new Android.OS.PowerManager(),
        };

        /// <summary>
        /// A fixed string in this stub, not the running app's own package name.
        /// </summary>
        public string? PackageName => "com.kaizenapps.locator";
        public PM.PackageManager? PackageManager { get; } = new();
        public ContentResolver? ContentResolver { get; } = new();

        public Java.Lang.Object? GetSystemService(string name) => SystemServices.GetValueOrDefault(name);

        /// <summary>
        /// Only records the intent's text in Host.Opened and launches nothing.
        /// </summary>
        public virtual void StartActivity(Intent? intent) => Host.Opened.Add(intent?.ToString() ?? "");
    }

    public class ContextWrapper : Context { }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, SingleTop = 0x20000000, GrantReadUriPermission = 0x1 }

    public class Intent : Java.Lang.Object, Android.OS.IParcelable
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        internal readonly Dictionary<string, object?> Extras = new();

        public Intent() { }
        public Intent(string? action) => Action = action;
        public Intent(Context? packageContext, Type? type) => Component = type;

        public string? Action { get; set; }
        public string? Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        internal Type? Component { get; set; }

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent SetType(string? type) { Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string? name, string? value) { Extras[name!] = value; return this; }
        public Intent PutExtra(string? name, Android.OS.IParcelable? value) { Extras[name!] = value; return this; }
        public string? GetStringExtra(string? name) => Extras.GetValueOrDefault(name!) as string;

        public static Intent CreateChooser(Intent? target, string? title)
            => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString()
        {
            var sb = new StringBuilder("Intent { act=").Append(Action);
            if (Type is not null) sb.Append(" typ=").Append(Type);
            // Extras are printed as key=value here, so Host.Opened shows them. Android's ToString
            // only notes that extras are present.
            foreach (var kv in Extras) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
            return sb.Append(" }").ToString();
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        private PendingResult? _pending;

        public sealed class PendingResult : Java.Lang.Object
        {
            internal readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public void Finish() => Done.TrySetResult();
        }

        public abstract void OnReceive(Context? context, Intent? intent);

        public PendingResult GoAsync() => _pending = new PendingResult();

        /// <summary>Stand-in for the system delivering a broadcast: runs OnReceive and waits for GoAsync's Finish.</summary>
        internal static async Task DeliverAsync(Intent intent)
        {
            if (intent.Component is null || Activator.CreateInstance(intent.Component) is not BroadcastReceiver receiver) return;
            receiver.OnReceive(Android.App.Application.Context, intent);
            if (receiver._pending is { } pending) await pending.Done.Task;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string? Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public int Priority { get; set; }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Projection, selection, selection arguments and sort order are ignored. The phones URI
        /// always returns every contact with the three columns, sorted by name. Any other URI gives
        /// null, while the real resolver applies these arguments.
        /// </summary>
        public Android.Database.ICursor? Query(Android.Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
        {
            var contacts = Host.Contacts.ToList();
            var text = uri.ToString();
            if (text == Android.Provider.ContactsContract.CommonDataKinds.Phone.ContentUri.ToString())
                return new Android.Database.ListCursor(
                    new[] { "contact_id", "display_name", "data1" },
                    contacts.OrderBy(c => c.Name).Select(c => new object?[] { c.Id, c.Name, c.Number }));
            if (text.StartsWith(Android.Provider.ContactsContract.PhoneLookup.ContentFilterUri + "/"))
            {
                var digits = new string(System.Uri.UnescapeDataString(text.Substring(text.LastIndexOf('/') + 1)).Where(char.IsDigit).ToArray());
                return new Android.Database.ListCursor(new[] { "_id" },
                    contacts.Where(c => digits.Length > 0 && new string(c.Number.Where(char.IsDigit).ToArray()).EndsWith(digits[^Math.Min(10, digits.Length)..]))
                            .Select(c => new object?[] { long.Parse(c.Id) }));
            }
            return null;
        }
    }

    public static class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id)
            => Android.Net.Uri.Parse($"{contentUri}/{id}");
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ForegroundService { None = 0, TypeLocation = 8 }

    public sealed class PackageManager : Java.Lang.Object
    {
        public Intent? GetLaunchIntentForPackage(string packageName)
            => new Intent(Intent.ActionMain) { Component = Android.App.Activity.Launcher };
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly string _text;
        private Uri(string text) => _text = text;
        public static Uri Parse(string uriString) => new(uriString);
        public static Uri WithAppendedPath(Uri baseUri, string pathSegment) => new($"{baseUri}/{pathSegment}");
        /// <summary>
        /// EscapeDataString also escapes ! ' ( ) *, which Android's Uri.encode leaves as they are.
        /// </summary>
        public static string? Encode(string? s) => s is null ? null : System.Uri.EscapeDataString(s);
        public string? LastPathSegment => _text[(_text.LastIndexOf('/') + 1)..];
        public override string ToString() => _text;
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToNext();
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string? GetString(int columnIndex);
        long GetLong(int columnIndex);
    }

    internal sealed class ListCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] _columns;
        private readonly List<object?[]> _rows;
        private int _position = -1;

        public ListCursor(string[] columns, IEnumerable<object?[]> rows) { _columns = columns; _rows = rows.ToList(); }

        public bool MoveToNext() => ++_position < _rows.Count;
        public bool MoveToFirst() => (_position = 0) < _rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);
        public string? GetString(int columnIndex) => _rows[_position][columnIndex]?.ToString();
        public long GetLong(int columnIndex) => Convert.ToInt64(_rows[_position][columnIndex]);
    }
}

namespace Android.Provider
{
    public static class BaseColumns
    {
        public const string Id = "_id";
    }

    public static class ContactsContract
    {
        public static class CommonDataKinds
        {
            public static class Phone
            {
                public const string Number = "data1";
                public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.contacts/data/phones");

                public static class InterfaceConsts
                {
                    public const string ContactId = "contact_id";
                    public const string DisplayName = "display_name";
                }
            }
        }

        public static class PhoneLookup
        {
            public static Android.Net.Uri ContentFilterUri { get; } = Android.Net.Uri.Parse("content://com.android.contacts/phone_lookup");
        }

        public static class Contacts
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.contacts/contacts");

            public static Stream? OpenContactPhotoInputStream(Android.Content.ContentResolver? cr, Android.Net.Uri? contactUri, bool preferHighres)
                => Host.Contacts.FirstOrDefault(c => c.Id == contactUri?.LastPathSegment)?.Photo is { } photo
                    ? new MemoryStream(photo) : null;
        }
    }
}
