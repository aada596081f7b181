/*
 * Provides newer .NET static and instance members as C# extension members on the original types,
 * so call sites keep the newer names. Most are rebuilt from older calls: comparisons, loops, casts
 * of untyped Enum results, and a delete before a move. No state is shared between them.
 */
using System.Diagnostics;
using System.Text;

namespace Lorledor.Ico;

/// <summary>
/// The .NET APIs that the code calls and .NET Framework 4.8 lacks, filled in as extension members
/// so that the call sites stay as written.
/// </summary>
static class Compat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        // A NaN value fails both comparisons and comes back unchanged.
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }

        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
        public static T Parse<T>(string value) where T : struct, Enum => (T)Enum.Parse(typeof(T), value);
    }

    extension(File)
    {
        // Deleting the target first lets File.Move work where the target exists. The two steps are
        // separate, so if the move fails, the old target is already gone.
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
    }

    extension(Environment)
    {
        public static string ProcessPath => Process.GetCurrentProcess().MainModule.FileName;
    }

    extension(Application)
    {
        // Nothing is set; every mode gets false.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Stream stream)
    {
        public void Write(ReadOnlySpan<byte> data)
        {
            // Copies the span into a new array because the older Stream.Write takes only an array,
            // offset and count.
            var bytes = data.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options) => text.Split([separator], options);
        public string[] Split(string separator, StringSplitOptions options) => text.Split([separator], options);
        // An empty string gives false instead of reading index 0.
        public bool StartsWith(char c) => text.Length > 0 && text[0] == c;
    }

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    /// <summary>
    /// A missing key returns fallback, which is the type's default (0 for int) unless given.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, TValue fallback = default!) =>
        map.TryGetValue(key, out var value) ? value : fallback;

    public static IEnumerable<(TFirst First, TSecond Second)> Zip<TFirst, TSecond>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second) =>
        first.Zip(second, (a, b) => (a, b));
}

/// <summary>The DPI modes of newer Windows Forms; under .NET Framework the app manifest sets DPI awareness.</summary>
enum HighDpiMode { SystemAware, PerMonitorV2 }
