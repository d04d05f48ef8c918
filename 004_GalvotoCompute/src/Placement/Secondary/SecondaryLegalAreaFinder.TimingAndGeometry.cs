/*
 * Gathers the shared helpers of the secondary legal-area search: two timing accumulators that
 * total Stopwatch ticks and counters per search phase and then report them to the diagnostics
 * logger, a grid-bucketed near-duplicate check for accepted candidate points, and small 2D
 * geometry routines. The geometry routines cover polygon bounds, containment, closest points,
 * segment intersection and bounds overlap. Almost every comparison goes through the shared
 * tolerance Tol, so points within Tol of each other or of a boundary are treated as coincident or
 * on it. The helpers keep no state of their own; only the two static weak tables hold anything
 * beyond a single call.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Placement.Secondary;

public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// ConditionalWeakTable keys by reference identity and holds keys weakly, so a cached entry
    /// lives only as long as its key object is reachable elsewhere and needs no explicit eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PreparedSourceEdges> SourceEdgeCache = new();
    private static readonly ConditionalWeakTable<object, CandidateSegment[]> CandidateSegmentCache = new();

    /// <summary>
    /// Per-search mutable totals in Stopwatch ticks; callers add elapsed ticks to each property,
    /// then call Flush once to hand every total to the diagnostics logger under its own metric
    /// name.
    /// </summary>
    private sealed class SearchTimingAccumulator
    {
        public long ActiveCrossingTicks { get; set; }
        public long SlabIntervalTicks { get; set; }
        public long SliceFreeIntervalTicks { get; set; }
        public long RouteAwareBoundTicks { get; set; }
        public long AreaRouteBoundTicks { get; set; }
        public long RouteDirectReachTicks { get; set; }
        public long RouteDirectDistanceTicks { get; set; }
        public long RouteShoulderDistanceTicks { get; set; }
        public long StraightAreaBoundTicks { get; set; }
        public long RegionPreparationTicks { get; set; }
        public long SlabCoordinateTicks { get; set; }
        public long SlabEmissionTicks { get; set; }
        public int SlabEmissionDepth { get; set; }
        public long AreaConstructionTicks { get; set; }
        public long AreaDispatchTicks { get; set; }

        /// <summary>
        /// Records each tick total, even zero ones, under a fixed "placement.secondary.search.*"
        /// key; the accumulator is not reset afterwards, so flushing twice reports the same totals
        /// again.
        /// </summary>
        public void Flush()
        {
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.active-crossings",
                ActiveCrossingTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.slab-intervals",
                SlabIntervalTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.slice-free-intervals",
                SliceFreeIntervalTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.route-aware-area-bound",
                RouteAwareBoundTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.area-route-bound",
                AreaRouteBoundTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.route-bound.direct-reach",
                RouteDirectReachTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.route-bound.direct-distance",
                RouteDirectDistanceTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.route-bound.shoulder-distance",
                RouteShoulderDistanceTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.straight-area-bound",
                StraightAreaBoundTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.region-preparation",
                RegionPreparationTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.slab-coordinates",
                SlabCoordinateTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.slab-emission",
                SlabEmissionTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.area-construction",
                AreaConstructionTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.search.area-dispatch",
                AreaDispatchTicks);
        }
    }

    /// <summary>
    /// Candidate-generation counterpart holding both phase tick totals and sample counters; the
    /// counters reach the log only through the detail line written by Flush.
    /// </summary>
    private sealed class CandidateGenerationTimingAccumulator
    {
        public long SampleSeedTicks { get; set; }
        public long ExactCriticalPointTicks { get; set; }
        public long SafeInteriorTicks { get; set; }
        public long FinalizationTicks { get; set; }
        public long ValidationTicks { get; set; }
        public long InitialAreaCheckTicks { get; set; }
        public long InitialForbiddenCheckTicks { get; set; }
        public long NudgeTicks { get; set; }
        public long NudgeAreaCheckTicks { get; set; }
        public long NudgeForbiddenCheckTicks { get; set; }
        public long DeduplicationTicks { get; set; }
        public long PointLeaderBoundTicks { get; set; }
        public long EmissionTicks { get; set; }
        public int AreasVisited { get; set; }
        public long SeedSamples { get; set; }
        public long ExactSamples { get; set; }
        public long InteriorSamples { get; set; }
        public long SamplesGenerated { get; set; }
        public long InvalidSamples { get; set; }
        public long OutsideAreaSamples { get; set; }
        public long ForbiddenSamples { get; set; }
        public long NudgeAttempts { get; set; }
        public long NudgeProbes { get; set; }
        public long NudgedSamples { get; set; }
        public long DuplicateSamples { get; set; }
        public long RepeatedSamples { get; set; }
        public long EmittedCandidates { get; set; }
        /// <summary>
        /// Private setter, so the only way to change this count is IncrementBoundSkip, one step at
        /// a time.
        /// </summary>
        public int BoundSkipCount { get; private set; }

        public void IncrementBoundSkip() => BoundSkipCount++;

        /// <summary>
        /// Timings go to RecordTiming under "placement.secondary.solver.*" keys; counts and
        /// millisecond figures are combined into a single SECONDARY_CANDIDATE_DETAIL line tagged
        /// with the host element.
        /// </summary>
        public void Flush(ElementKey hostElementId)
        {
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.candidate-sample-seeding",
                SampleSeedTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.candidate-exact-critical-points",
                ExactCriticalPointTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.candidate-safe-interior",
                SafeInteriorTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.candidate-finalization",
                FinalizationTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.finalization.validation-and-nudging",
                ValidationTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.validation.initial-area-check",
                InitialAreaCheckTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.validation.initial-forbidden-check",
                InitialForbiddenCheckTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.validation.nudge",
                NudgeTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.validation.nudge-area-check",
                NudgeAreaCheckTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.validation.nudge-forbidden-check",
                NudgeForbiddenCheckTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.finalization.deduplication",
                DeduplicationTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.finalization.point-leader-bound",
                PointLeaderBoundTicks);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "placement.secondary.solver.finalization.emission",
                EmissionTicks);
            // The message is built inside the lambda, so the string formatting only runs if the
            // logger invokes it.
            AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
                "SECONDARY_CANDIDATE_DETAIL " +
                $"host={hostElementId} areas={AreasVisited} " +
                $"samples={SamplesGenerated} seed={SeedSamples} exact={ExactSamples} interior={InteriorSamples} " +
                $"invalid={InvalidSamples} outside={OutsideAreaSamples} forbidden={ForbiddenSamples} " +
                $"nudgeAttempts={NudgeAttempts} nudgeProbes={NudgeProbes} nudged={NudgedSamples} " +
                $"duplicates={DuplicateSamples} repeated={RepeatedSamples} " +
                $"boundSkips={BoundSkipCount} emitted={EmittedCandidates} " +
                $"validationMs={ToMilliseconds(ValidationTicks):F1} " +
                $"areaCheckMs={ToMilliseconds(InitialAreaCheckTicks):F1} " +
                $"forbiddenCheckMs={ToMilliseconds(InitialForbiddenCheckTicks):F1} " +
                $"nudgeMs={ToMilliseconds(NudgeTicks):F1} " +
                $"nudgeAreaMs={ToMilliseconds(NudgeAreaCheckTicks):F1} " +
                $"nudgeForbiddenMs={ToMilliseconds(NudgeForbiddenCheckTicks):F1} " +
                $"dedupeMs={ToMilliseconds(DeduplicationTicks):F1} " +
                $"leaderBoundMs={ToMilliseconds(PointLeaderBoundTicks):F1} " +
                $"emissionMs={ToMilliseconds(EmissionTicks):F1}");
        }

        /// <summary>
        /// Converts Stopwatch ticks, not TimeSpan ticks, by dividing by Stopwatch.Frequency; e.g.
        /// 25,000,000 ticks at a frequency of 10,000,000 per second gives 2500 ms.
        /// </summary>
        private static double ToMilliseconds(long ticks) =>
            ticks * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Looks for an accepted point within Tol of the given point. Because cells are Tol wide, any
    /// such point must sit in the point's own cell or one of its eight neighbours, so only those
    /// nine buckets are scanned.
    /// </summary>
    private static bool HasAcceptedCandidateWithinTolerance(
        IReadOnlyDictionary<(long X, long Y), List<Point2D>> acceptedByCell,
        Point2D point)
    {
        var cell = CandidateDedupeCell(point);
        for (var x = cell.X - 1; x <= cell.X + 1; x++)
        {
            for (var y = cell.Y - 1; y <= cell.Y + 1; y++)
            {
                if (!acceptedByCell.TryGetValue((x, y), out var candidates))
                {
                    continue;
                }

                foreach (var candidate in candidates)
                {
                    // Inclusive comparison: a point exactly Tol away still counts as a duplicate.
                    if (Distance(candidate, point) <= Tol)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Buckets a point under its Tol-sized grid cell, creating the list on first use; callers check
    /// HasAcceptedCandidateWithinTolerance first, so the earliest accepted point of a close cluster
    /// is the one kept.
    /// </summary>
    private static void AddAcceptedCandidateToCell(
        Dictionary<(long X, long Y), List<Point2D>> acceptedByCell,
        Point2D point)
    {
        var cell = CandidateDedupeCell(point);
        if (!acceptedByCell.TryGetValue(cell, out var candidates))
        {
            candidates = new List<Point2D>();
            acceptedByCell.Add(cell, candidates);
        }

        candidates.Add(point);
    }

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the correct cell: a value of -0.5·Tol
    /// maps to cell -1, whereas truncation would put it in cell 0 with positive neighbours.
    /// </summary>
    private static (long X, long Y) CandidateDedupeCell(Point2D point) =>
        ((long)System.Math.Floor(point.X / Tol), (long)System.Math.Floor(point.Y / Tol));

    /// <summary>
    /// Set of exit offsets with a flag that defaults to false when omitted.
    /// </summary>
    private readonly record struct ExitOffsets(
        IReadOnlyList<ExitOffset> Exits,
        bool IsModelSpace = false);

    private readonly record struct ExitOffset(
        SecondaryLeaderExitSide Side,
        Point2D OffsetHost,
        Point2D OutwardHost);

    private sealed partial class SearchSink(
        List<SecondarySweepEvent> events,
        List<SecondarySweepSlab> slabs,
        List<SecondaryLegalArea> legalAreas,
        List<SecondaryCandidateCenter> candidates,
        Func<SecondaryLegalArea, bool>? visitArea = null)
    {
        public List<SecondarySweepEvent> Events { get; } = events;
        public List<SecondarySweepSlab> Slabs { get; } = slabs;
        public List<SecondaryLegalArea> LegalAreas { get; } = legalAreas;
        public List<SecondaryCandidateCenter> Candidates { get; } = candidates;
        public Func<SecondaryLegalArea, bool>? VisitArea { get; } = visitArea;
        public int RegionsVisited { get; set; }
        public int EventCount { get; private set; }
        public int SlabCount { get; private set; }
        public int AreaCount { get; private set; }
    }

    /// <summary>
    /// Axis-aligned box over all vertices. An empty polygon leaves min at +∞ and max at −∞, an
    /// inverted box that fails every padded containment or overlap test.
    /// </summary>
    private static PolygonBounds GetPolygonBounds(IReadOnlyList<Point2D> polygon)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var point in polygon)
        {
            minX = System.Math.Min(minX, point.X);
            minY = System.Math.Min(minY, point.Y);
            maxX = System.Math.Max(maxX, point.X);
            maxY = System.Math.Max(maxY, point.Y);
        }

        return new PolygonBounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Returns the point unchanged when it lies in the polygon, boundary included; otherwise
    /// returns the nearest point on its edges. The padded box check runs first as a cheap rejection
    /// so that far-away points skip the per-edge containment loop.
    /// </summary>
    private static Point2D ProjectToLegalBoundary(
        IReadOnlyList<Point2D> polygon,
        Point2D point,
        PolygonBounds bounds)
    {
        if (point.X >= bounds.MinX - Tol &&
            point.X <= bounds.MaxX + Tol &&
            point.Y >= bounds.MinY - Tol &&
            point.Y <= bounds.MaxY + Tol &&
            ContainsSimplePolygon(polygon, point))
        {
            return point;
        }

        return ClosestPointOnPolygonEdges(polygon, point);
    }

    /// <summary>
    /// Same result as ProjectToLegalBoundary but without the bounding-box prefilter, so every call
    /// pays the full containment test.
    /// </summary>
    private static Point2D ClosestPointOnPolygon(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        if (ContainsSimplePolygon(polygon, point))
        {
            return point;
        }

        return ClosestPointOnPolygonEdges(polygon, point);
    }

    /// <summary>
    /// Scans every edge, wrapping the last vertex back to the first via modulo, and keeps the
    /// nearest projection. A strict &lt; means the earliest edge wins ties, e.g. at a shared
    /// vertex. Reads polygon[0] up front, so the polygon needs at least one vertex.
    /// </summary>
    private static Point2D ClosestPointOnPolygonEdges(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        var best = double.PositiveInfinity;
        var result = polygon[0];
        for (var index = 0; index < polygon.Count; index++)
        {
            var start = polygon[index];
            var end = polygon[(index + 1) % polygon.Count];
            var projection = ClosestPointOnSegment(start, end, point);
            var distance = Distance(projection, point);
            if (distance < best)
            {
                best = distance;
                result = projection;
            }
        }

        return result;
    }

    /// <summary>
    /// Even-odd ray cast toward +X. Any point within Tol of an edge returns true immediately, so
    /// the boundary counts as inside; fewer than three vertices always returns false.
    /// </summary>
    private static bool ContainsSimplePolygon(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        if (polygon.Count < 3)
        {
            return false;
        }

        var inside = false;
        for (int index = 0, previous = polygon.Count - 1; index < polygon.Count; previous = index++)
        {
            var current = polygon[index];
            var prior = polygon[previous];
            if (PointOnSegment(prior, current, point))
            {
                return true;
            }

            // The edge is counted only when its endpoints lie strictly on opposite sides of
            // point.Y, which also keeps current.Y − prior.Y non-zero in the division below; a
            // vertex exactly at point.Y is counted for only one of its two edges.
            if ((current.Y > point.Y) != (prior.Y > point.Y))
            {
                var intersectionX = prior.X +
                    ((current.X - prior.X) * (point.Y - prior.Y) / (current.Y - prior.Y));
                if (point.X < intersectionX)
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }

    /// <summary>
    /// The cross product divided by the segment length is the perpendicular distance, so for
    /// segments longer than 1 this asks for a distance of at most Tol; shorter segments compare the
    /// raw cross product to Tol. The padded box then rejects collinear points beyond either end.
    /// </summary>
    private static bool PointOnSegment(Point2D start, Point2D end, Point2D point)
    {
        var segment = end - start;
        var offset = point - start;
        var cross = segment.X * offset.Y - segment.Y * offset.X;
        if (System.Math.Abs(cross) > Tol * System.Math.Max(1.0, segment.Length))
        {
            return false;
        }

        return point.X >= System.Math.Min(start.X, end.X) - Tol &&
            point.X <= System.Math.Max(start.X, end.X) + Tol &&
            point.Y >= System.Math.Min(start.Y, end.Y) - Tol &&
            point.Y <= System.Math.Max(start.Y, end.Y) + Tol;
    }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the parameter to [0,1]. Example:
    /// a=(0,0), b=(10,0), p=(3,4) gives t=0.3 and (3,0); p=(−5,2) clamps to t=0 and returns a.
    /// Squared lengths of 1e-4 or less (length ≤ 0.01) are treated as a point.
    /// </summary>
    private static Point2D ClosestPointOnSegment(Point2D a, Point2D b, Point2D p)
    {
        var ab = b - a;
        var denom = ab.X * ab.X + ab.Y * ab.Y;
        if (denom <= 1e-4)
        {
            return a;
        }

        var ap = p - a;
        var t = FrameworkCompatibility.Clamp((ap.X * ab.X + ap.Y * ab.Y) / denom, 0, 1);
        return a + ab * t;
    }

    /// <summary>
    /// Same clamped projection using the segment's precomputed Direction and LengthSquared;
    /// Direction is used as the full start-to-end vector, so t in [0,1] spans the whole segment.
    /// </summary>
    private static Point2D ClosestPointOnSegment(CandidateSegment segment, Point2D point)
    {
        if (segment.LengthSquared <= 1e-4)
        {
            return segment.Start;
        }

        var offset = point - segment.Start;
        var projection = (offset.X * segment.Direction.X + offset.Y * segment.Direction.Y) /
            segment.LengthSquared;
        var t = FrameworkCompatibility.Clamp(projection, 0, 1);
        return segment.Start + segment.Direction * t;
    }

    /// <summary>
    /// Finds parameters s on the first segment and t on the second for the nearest pair of points,
    /// handling the cases where one or both segments degenerate to a point (squared length ≤ 1e-4).
    /// Every path returns true.
    /// </summary>
    private static bool TryClosestPointsBetweenSegments(
        CandidateSegment first,
        CandidateSegment second,
        out Point2D onA,
        out Point2D onB)
    {
        var d1 = first.Direction;
        var d2 = second.Direction;
        var r = first.Start - second.Start;
        var a = first.LengthSquared;
        var e = second.LengthSquared;
        var b = d1.X * d2.X + d1.Y * d2.Y;
        var c = d1.X * r.X + d1.Y * r.Y;
        var f = d2.X * r.X + d2.Y * r.Y;

        if (a <= 1e-4 && e <= 1e-4)
        {
            onA = first.Start;
            onB = second.Start;
            return true;
        }

        double s;
        double t;
        if (a <= 1e-4)
        {
            s = 0;
            t = FrameworkCompatibility.Clamp(f / e, 0, 1);
        }
        else if (e <= 1e-4)
        {
            t = 0;
            s = FrameworkCompatibility.Clamp(-c / a, 0, 1);
        }
        else
        {
            // With denom near zero the segments are parallel and any s gives the same distance, so
            // s starts at 0. t is derived from s and clamped, and s is then recomputed from the
            // clamped t so that both ends of the pair respect the segment limits.
            var denom = a * e - b * b;
            s = System.Math.Abs(denom) <= ParallelDenomEpsilon
                ? 0
                : FrameworkCompatibility.Clamp((b * f - e * c) / denom, 0, 1);
            t = FrameworkCompatibility.Clamp((b * s + f) / e, 0, 1);
            s = FrameworkCompatibility.Clamp((b * t - c) / a, 0, 1);
        }

        onA = first.Start + d1 * s;
        onB = second.Start + d2 * t;
        return true;
    }

    /// <summary>
    /// Convenience overload that wraps raw endpoints in CandidateSegment values before delegating.
    /// </summary>
    private static bool TryClosestPointsBetweenSegments(
        Point2D a0,
        Point2D a1,
        Point2D b0,
        Point2D b1,
        out Point2D onA,
        out Point2D onB) =>
        TryClosestPointsBetweenSegments(
            new CandidateSegment(a0, a1),
            new CandidateSegment(b0, b1),
            out onA,
            out onB);

    /// <summary>
    /// Reports only proper interior crossings. Parallel or near-zero-length segments return false,
    /// and so does a hit within Tol (measured along each segment) of any endpoint, so segments that
    /// merely touch at an end do not intersect here.
    /// </summary>
    private static bool TrySegmentIntersection(
        Point2D a0,
        Point2D a1,
        Point2D b0,
        Point2D b1,
        out Point2D intersection)
    {
        intersection = default;
        var r = a1 - a0;
        var s = b1 - b0;
        var denominator = r.X * s.Y - r.Y * s.X;
        if (System.Math.Abs(denominator) <= ParallelDenomEpsilon)
        {
            return false;
        }

        var first = r.Length;
        var second = s.Length;
        if (first <= Tol || second <= Tol)
        {
            return false;
        }

        var firstTolerance = Tol / first;
        var secondTolerance = Tol / second;
        var delta = b0 - a0;
        // Parameters come from 2D cross products. Example: a from (0,0) to (10,0) and b from
        // (5,−5) to (5,5) give denominator 100, firstT=0.5 and secondT=0.5, so the intersection is
        // (5,0).
        var firstT = (delta.X * s.Y - delta.Y * s.X) / denominator;
        var secondT = (delta.X * r.Y - delta.Y * r.X) / denominator;
        if (firstT < firstTolerance || firstT > 1.0 - firstTolerance ||
            secondT < secondTolerance || secondT > 1.0 - secondTolerance)
        {
            return false;
        }

        intersection = a0 + r * firstT;
        return true;
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) EdgeBounds(HostFrameEdge edge) =>
        (System.Math.Min(edge.Start.X, edge.End.X),
            System.Math.Min(edge.Start.Y, edge.End.Y),
            System.Math.Max(edge.Start.X, edge.End.X),
            System.Math.Max(edge.Start.Y, edge.End.Y));

    /// <summary>
    /// Returns the sorted range of the edge's Y coordinates when outwardAlongT is set, otherwise of
    /// its X coordinates, whichever way the edge runs.
    /// </summary>
    private static void GetCrossBounds(
        HostFrameEdge edge,
        bool outwardAlongT,
        out double min,
        out double max)
    {
        var start = outwardAlongT ? edge.Start.Y : edge.Start.X;
        var end = outwardAlongT ? edge.End.Y : edge.End.X;
        min = System.Math.Min(start, end);
        max = System.Math.Max(start, end);
    }

    /// <summary>
    /// Closed-interval box overlap widened by pad on every side; e.g. boxes [0,1] and [1.05,2] on X
    /// overlap with pad 0.1 but not with pad 0. A negative pad requires a real overlap deeper than
    /// |pad|.
    /// </summary>
    private static bool BoundsOverlap(
        (double MinX, double MinY, double MaxX, double MaxY) a,
        (double MinX, double MinY, double MaxX, double MaxY) b,
        double pad) =>
        a.MinX <= b.MaxX + pad &&
        a.MaxX >= b.MinX - pad &&
        a.MinY <= b.MaxY + pad &&
        a.MaxY >= b.MinY - pad;

    private static double Distance(Point2D a, Point2D b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Absolute rather than relative tolerance, so the same Tol applies at any coordinate
    /// magnitude.
    /// </summary>
    private static bool AlmostEqual(double a, double b) =>
        System.Math.Abs(a - b) <= Tol;
}
