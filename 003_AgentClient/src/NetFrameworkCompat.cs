// Framework members that net48 lacks and that the client's files call, added once so the calls
// stay as written.
using System.Text;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

namespace Agent.Client
{
    internal static class NetFrameworkCompat
    {
        extension(System.Windows.Forms.Application)
        {
            /// <summary>net48 reads the DPI mode from the app manifest; nothing is set here.</summary>
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

        public static string[] Split(this string text, string separator, StringSplitOptions options = StringSplitOptions.None)
            => text.Split(new[] { separator }, options);

        public static string[] Split(this string text, char separator, StringSplitOptions options)
            => text.Split(new[] { separator }, options);

        /// <summary>
        /// Found before MemoryExtensions.Reverse (in place, void), so DevicePoller's
        /// <c>[.. bytes.Reverse()]</c> gets the reversed copy it expects.
        /// </summary>
        public static IEnumerable<T> Reverse<T>(this T[] array) => Enumerable.Reverse(array);
    }
}

internal static class NetFrameworkEncodingCompat
{
    extension(Encoding)
    {
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }
}
