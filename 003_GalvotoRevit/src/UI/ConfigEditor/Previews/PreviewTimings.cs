using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>Counts and timings of local row-preview reads, grouped by the kind of read.
/// Not thread-safe: every writer is expected on the same thread.</summary>
internal sealed class PreviewTimings
{
    private const int RecentReads = 256;
    private readonly Dictionary<PreviewReadKind, Totals> _byKind = new();

    public bool HasReads => _byKind.Count > 0;

    public void Add(PreviewReadKind kind, long startedTimestamp, int items = 1)
    {
        // Stopwatch ticks are converted to milliseconds: 25,000 ticks at a frequency of 10,000,000
        // give 2.5 ms.
        var ms = (Stopwatch.GetTimestamp() - startedTimestamp) * 1000.0 / Stopwatch.Frequency;
        if (!_byKind.TryGetValue(kind, out var totals)) _byKind[kind] = totals = new Totals();
        totals.Add(ms, items);
    }

    public string Summary()
    {
        if (_byKind.Count == 0) return "no reads";

        return string.Join(
            "; ",
            _byKind.OrderBy(pair => pair.Key)
                .Select(pair =>
                    FormattableString.Invariant(
                        $"{pair.Key} reads={pair.Value.Reads} items={pair.Value.Items} p50={pair.Value.RecentMedian():0.0}ms max={pair.Value.Max:0.0}ms total={pair.Value.Total:0}ms")));
    }

    private sealed class Totals
    {
        // The NEWEST reads, for the median: over every read since the session began the median is dominated
        // by the first (cold) navigation and says nothing about the now.
        private readonly double[] _recent = new double[RecentReads];

        public int Reads { get; private set; }
        public int Items { get; private set; }
        public double Total { get; private set; }
        public double Max { get; private set; }

        public void Add(double milliseconds, int items)
        {
            // This is a ring buffer. The 257th read (Reads = 256) overwrites slot 0, so the median
            // covers only the latest 256 reads.
            _recent[Reads % RecentReads] = milliseconds;
            Reads++;
            Items += items;
            Total += milliseconds;
            Max = Math.Max(Max, milliseconds);
        }

        public double RecentMedian()
        {
            // Until the buffer wraps, only the first Reads slots hold data, and slot order stops
            // mattering once they are sorted. With an even count the upper middle wins: four reads
            // give index 2.
            var sorted = _recent.Take(Math.Min(Reads, RecentReads)).OrderBy(ms => ms).ToArray();
            return sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
        }
    }
}
