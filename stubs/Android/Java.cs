// Stand-in for the Java.Lang and Java.IO bindings of .NET for Android that the app calls.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() { }
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) => Path = pathname;
        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
    }
}
