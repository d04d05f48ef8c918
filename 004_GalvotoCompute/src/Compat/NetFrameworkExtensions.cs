// Stand-in for .NET members that .NET Framework 4.8 lacks and the code calls (written as C# 14 extension
// members, so the calls stay as written). Public, in namespace System, so the pack sees the same ones.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace System;

public static class NetFrameworkExtensions
{
    extension(ArgumentNullException)
    {
        // CallerArgumentExpression fills paramName with the caller's argument text, so
        // ArgumentNullException.ThrowIfNull(options) reports options as the parameter.
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null)
                throw new ArgumentNullException(paramName);
        }
    }

    extension(Enum)
    {
        public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));

        public static string[] GetNames<TEnum>() where TEnum : struct, Enum => Enum.GetNames(typeof(TEnum));

        // IsDefined is true only for a value that has its own name, so a combination of flag
        // values without a member of its own is not defined.
        public static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum => Enum.IsDefined(typeof(TEnum), value);
    }

    extension(Math)
    {
        // Values below min give min and values above max give max; for example, Clamp(12, 0, 10)
        // is 10. A NaN value fails both comparisons and comes back unchanged.
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        // The id is looked up afresh on every read, through the current Process object.
        public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;
    }

    extension(GC)
    {
        /// <summary>.NET Framework keeps no allocation total; the bytes now in the heap are the nearest figure it has.</summary>
        public static long GetTotalAllocatedBytes(bool precise = false) => GC.GetTotalMemory(false);

        /// <summary>.NET Framework does not count GC pause time, so none is reported.</summary>
        public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
    }

    /// <summary>
    /// Lets foreach (var (key, value) in dictionary) and tuple-style assignment take a KeyValuePair
    /// apart.
    /// </summary>
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    /// <summary>
    /// An existing key is left untouched and reported as false. For example, TryAdd(k, 2) after
    /// Add(k, 1) keeps 1.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        if (dictionary.ContainsKey(key))
            return false;
        dictionary.Add(key, value);
        return true;
    }

    /// <summary>
    /// A missing key gives default(TValue): 0 for an int value and null for a reference type.
    /// </summary>
    public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        => dictionary.TryGetValue(key, out var value) ? value : default;

    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

    public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        => dictionary.TryGetValue(key, out var value) ? value : default;

    public static string[] Split(this string text, char separator, StringSplitOptions options = StringSplitOptions.None)
        => text.Split(new[] { separator }, options);

    /// <summary>
    /// At most count parts come back, and the last part holds the rest of the text. For example,
    /// "a=b=c" split on '=' with count 2 gives a and b=c.
    /// </summary>
    public static string[] Split(this string text, char separator, int count, StringSplitOptions options = StringSplitOptions.None)
        => text.Split(new[] { separator }, count, options);

    public static string[] Split(this string text, string separator, StringSplitOptions options = StringSplitOptions.None)
        => text.Split(new[] { separator }, options);

    /// <summary>
    /// Returns default when the source is empty or every key is null.
    /// </summary>
    public static TSource? MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        => ByKey(source, keySelector, preferSmaller: true);

    public static TSource? MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        => ByKey(source, keySelector, preferSmaller: false);

    /// <summary>
    /// Keeps the first item for each key, in source order, lazily as the result is enumerated. Keys
    /// are compared with the default equality comparer.
    /// </summary>
    public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
    {
        var seen = new HashSet<TKey>();
        foreach (var item in source)
        {
            if (seen.Add(keySelector(item)))
                yield return item;
        }
    }

    /// <summary>
    /// Only a Memory backed by a managed array can be handed to the array-based Stream.ReadAsync.
    /// Any other memory throws NotSupportedException.
    /// </summary>
    public static ValueTask<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
            throw new NotSupportedException("Only array-backed buffers can be read into.");
        return new ValueTask<int>(stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken));
    }

    /// <summary>
    /// This overload and the two below forward to the offset and count overloads, covering the
    /// whole array.
    /// </summary>
    public static ValueTask<int> ReadAsync(this Stream stream, byte[] buffer, CancellationToken cancellationToken = default)
        => new(stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken));

    public static ValueTask WriteAsync(this Stream stream, byte[] buffer, CancellationToken cancellationToken = default)
        => new(stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken));

    public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);

    /// <summary>
    /// Null keys are skipped, and the first non-null key seeds the best. Only a strictly smaller
    /// (or larger) key replaces it, so ties keep the earliest item: MinBy over keys 3, 1, 1 returns
    /// the second item.
    /// </summary>
    private static TSource? ByKey<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, bool preferSmaller)
    {
        var comparer = Comparer<TKey>.Default;
        var found = false;
        TSource? best = default;
        TKey bestKey = default!;
        foreach (var item in source)
        {
            var key = keySelector(item);
            if (key is null)
                continue;
            // Compare is only called once a best key exists, because bestKey holds no real key
            // before that.
            var compared = found ? comparer.Compare(key, bestKey) : 0;
            if (!found || (preferSmaller ? compared < 0 : compared > 0))
            {
                found = true;
                best = item;
                bestKey = key;
            }
        }

        return best;
    }
}
