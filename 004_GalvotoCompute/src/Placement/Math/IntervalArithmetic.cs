using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Closed-interval helpers for the placement search.
/// Tolerance is half a millimetre everywhere: intervals that overlap or touch within it merge,
/// while gaps bigger than the tolerance stay split.
/// </summary>
public static class IntervalArithmetic
{
    private const double ContactToleranceMm = 0.5;

    // Reused across many calls. ThreadStatic so parallel callers do not share state.
    [System.ThreadStatic]
    private static List<(double Min, double Max)>? SortedScratch;

    // Sort then fold overlapping or near-touching pairs into a single interval. The returned list
    // owns its inner tuples, callers may iterate it after the scratch buffer is reused.
    public static List<(double Min, double Max)> MergeIntervals(IReadOnlyList<(double Min, double Max)> intervals)
    {
        if (intervals.Count == 0)
        {
            return [];
        }

        List<(double Min, double Max)> sorted = SortedScratch ??= [];
        sorted.Clear();
        for (int i = 0; i < intervals.Count; i++)
        {
            (double Min, double Max) iv = intervals[i];
            if (!(iv.Max < iv.Min)) // Skip inverted, they would corrupt the sweep below.
            {
                sorted.Add(iv);
            }
        }

        if (sorted.Count == 0)
        {
            return [];
        }

        sorted.Sort(static (a, b) => a.Min.CompareTo(b.Min));

        // Result list must not alias the scratch buffer, the caller may hold onto it past the next
        // MergeIntervals call.
        List<(double Min, double Max)> merged = new(sorted.Count) { sorted[0] };
        for (int i = 1; i < sorted.Count; i++)
        {
            (double Min, double Max) cur = sorted[i];
            (double Min, double Max) last = merged[merged.Count - 1];
            // With the 0.5 tolerance, [0, 10] and [10.4, 20] merge into [0, 20], while [10.6, 20]
            // stays separate.
            if (cur.Min <= last.Max + ContactToleranceMm)
            {
                // Max keeps a contained interval from shortening the current one.
                merged[merged.Count - 1] = (last.Min, System.Math.Max(last.Max, cur.Max));
            }
            else
            {
                merged.Add(cur);
            }
        }

        return merged;
    }

    // Sweep an outer interval against merged forbidden ranges and yield free segments. Forbidden
    // ranges that overlap the outer interval by no more than ContactToleranceMm are ignored, and
    // free segments no longer than the tolerance are dropped.
    public static List<(double Min, double Max)> ComplementInRange(
        (double Min, double Max) outer,
        IReadOnlyList<(double Min, double Max)> forbidden)
    {
        if (outer.Min >= outer.Max - ContactToleranceMm)
        {
            // Outer interval no longer than the contact tolerance, treat as a zero-width seam, nothing free.
            return [];
        }

        if (forbidden.Count == 0)
        {
            return [(outer.Min, outer.Max)];
        }

        List<(double A, double B)> ranges = [];
        // The cursor marks the end of the blocked area so far. This relies on forbidden being
        // sorted by Min, as MergeIntervals returns it.
        double cursor = outer.Min;
        foreach ((double Min, double Max) f in forbidden)
        {
            double clampedMin = System.Math.Max(f.Min, outer.Min);
            double clampedMax = System.Math.Min(f.Max, outer.Max);
            if (clampedMin > clampedMax - ContactToleranceMm)
            {
                // Sliver overlap, treat as touching the seam rather than blocking a segment.
                continue;
            }

            // Example: outer [0, 100] with forbidden [20, 30] and [60, 100.2] gives [0, 20] and
            // [30, 60]. The cursor then reaches 100, so no tail is added.
            if (cursor < clampedMin - ContactToleranceMm)
            {
                ranges.Add((cursor, clampedMin));
            }

            cursor = System.Math.Max(cursor, clampedMax);
        }

        if (cursor < outer.Max - ContactToleranceMm)
        {
            ranges.Add((cursor, outer.Max));
        }

        return ranges;
    }

    // Closest point inside any of the ranges to the target. Used to snap a face's center onto the
    // nearest free segment so the recorded SourceInterval still contains the actual placement value.
    public static double? ClosestPointInRanges(
        IReadOnlyList<(double Min, double Max)> ranges,
        double target)
    {
        if (ranges.Count == 0)
        {
            return null;
        }

        // Inverted ranges are skipped, and if every range is inverted the result is null. With >=,
        // a tie keeps the earlier range.
        double? bestPoint = null;
        double bestDistance = double.PositiveInfinity;
        foreach ((double Min, double Max) r in ranges)
        {
            if (r.Max < r.Min)
            {
                continue;
            }

            double clamped = FrameworkCompatibility.Clamp(target, r.Min, r.Max);
            double distance = System.Math.Abs(clamped - target);
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestPoint = clamped;
        }

        return bestPoint;
    }

    // Up to maxCount candidate points drawn from the ranges. Ranks by closeness to the target only.
    public static IReadOnlyList<double> RankCandidatePoints(
        IReadOnlyList<(double Min, double Max)> ranges,
        double target,
        int maxCount)
    {
        if (ranges.Count == 0 || maxCount <= 0)
        {
            return [];
        }

        // Sample each range at three spots: the target projected inside, the low edge, and the
        // high edge. Dedupe keeps ranking honest when the clamp lands on a boundary.
        List<double> pool = new(ranges.Count * 3);
        foreach ((double Min, double Max) r in ranges)
        {
            if (r.Max < r.Min)
            {
                continue;
            }

            pool.Add(FrameworkCompatibility.Clamp(target, r.Min, r.Max));
            pool.Add(r.Min);
            pool.Add(r.Max);
        }

        if (pool.Count == 0)
        {
            return [];
        }

        // Ascending order puts near-equal samples next to each other, so dedupe only has to
        // compare with the last kept value.
        IOrderedEnumerable<double> ordered = pool.OrderBy(sample => sample);
        IEnumerable<double> unique = ordered.Aggregate(
            new List<double>(),
            (unique, sample) =>
            {
                if (unique.Count == 0 || System.Math.Abs(unique[unique.Count - 1] - sample) > 1e-6)
                {
                    unique.Add(sample);
                }

                return unique;
            });
        // OrderBy is stable, so at equal distance the lower value comes first. For example, range
        // [0, 10], target 12 and maxCount 2 give 10 then 0.
        return unique
            .OrderBy(sample => System.Math.Abs(sample - target))
            .Take(maxCount)
            .ToArray();
    }
}
