// Stand-in for Microsoft.Maui.Storage.Preferences (MAUI Essentials): the Get, Set, Remove
// and Clear overloads that the app calls, kept in memory for the life of the process.
namespace Microsoft.Maui.Storage;

public static class Preferences
{
    private static readonly Dictionary<string, object?> Values = new();

    private static T Read<T>(string key, T defaultValue)
    {
        lock (Values) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
    }

    private static void Write(string key, object? value)
    {
        lock (Values) Values[key] = value;
    }

    public static string? Get(string key, string? defaultValue) => Read(key, defaultValue);
    public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);
    public static int Get(string key, int defaultValue) => Read(key, defaultValue);
    public static long Get(string key, long defaultValue) => Read(key, defaultValue);

    /// <summary>
    /// A null string is stored as an entry that reads back as the default; MAUI removes the key
    /// instead.
    /// </summary>
    public static void Set(string key, string? value) => Write(key, value);
    public static void Set(string key, bool value) => Write(key, value);
    public static void Set(string key, int value) => Write(key, value);
    public static void Set(string key, long value) => Write(key, value);

    public static void Remove(string key)
    {
        lock (Values) Values.Remove(key);
    }

    public static void Clear()
    {
        lock (Values) Values.Clear();
    }
}
