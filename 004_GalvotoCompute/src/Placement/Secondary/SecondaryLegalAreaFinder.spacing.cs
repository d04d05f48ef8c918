/*
 * Geometry helpers for the secondary legal-area search. They work in a host frame: points are
 * rotated into the host box's axes relative to its center, and either host X or host Y serves as
 * the outward axis while the other is the cross axis. The search builds quads from outward and
 * cross bounds, merges blocked cross intervals and takes their complements, and finds outward
 * extents. Candidates are ordered by conservative lower bounds on leader length from a point, a
 * domain or a route-aware model. Two pieces of state are shared across calls: the complement
 * scratch list and a segment cache keyed by the edge list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Secondary;

using Math = System.Math;

public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// Produces a four-point ring in host coordinates, or an empty array when the band has
    /// collapsed in either direction. The outward value goes to X when outwardAlongT is true and to
    /// Y otherwise. The cross bounds may differ between the near and far edges, so the quad can be
    /// a trapezoid.
    /// </summary>
    private static Point2D[] BuildLegalAreaBoundaryHost(
        bool outwardAlongT,
        double outwardNear,
        double outwardFar,
        SecondaryLegalCrossInterval interval)
    {
        // Example with outwardAlongT true, near 5, far 9, near cross [1,3], far cross [0,4]:
        // nn=(5,1), nh=(5,3), fh=(9,4), fn=(9,0).
        var nn = Pack(outwardAlongT, outwardNear, interval.CrossLoNear);
        var nh = Pack(outwardAlongT, outwardNear, interval.CrossHiNear);
        var fh = Pack(outwardAlongT, outwardFar, interval.CrossHiFar);
        var fn = Pack(outwardAlongT, outwardFar, interval.CrossLoFar);

        // Cross-collapsed slice: crossLo == crossHi at both the near and the far bound.
        if (Distance(nn, nh) <= Tol && Distance(fn, fh) <= Tol)
            return Array.Empty<Point2D>();

        // Outward-collapsed band: near edge == far edge.
        if (Distance(nn, fn) <= Tol && Distance(nh, fh) <= Tol)
            return Array.Empty<Point2D>();

        // The ring runs along the near edge from lo to hi, then back along the far edge from hi to
        // lo. It therefore goes around the band instead of crossing itself, as long as each lo is
        // not above its hi.
        return new[] { nn, nh, fh, fn };
    }

    /// <summary>
    /// Example: outward 5, cross 2 gives (5,2) when outwardAlongT is true and (2,5) when it is
    /// false.
    /// </summary>
    private static Point2D Pack(bool outwardAlongT, double outward, double cross)
        => outwardAlongT ? new Point2D(outward, cross) : new Point2D(cross, outward);

    /// <summary>
    /// Sorts by a lexicographic key with the lowest leader lower bound first. Ties fall to the Side
    /// enum value, then outward distance, then the area and candidate indices, then the stable
    /// index. LINQ OrderBy is stable, so complete ties keep input order. The result is a new array
    /// and the input list is left unchanged.
    /// </summary>
    private static IReadOnlyList<SecondaryCandidateCenter> OrderCandidates(IReadOnlyList<SecondaryCandidateCenter> candidates)
        => candidates
            .OrderBy(c => c.ConservativeLeaderLowerBoundMm)
            .ThenBy(c => (int)c.Side)
            .ThenBy(c => c.OutwardDistanceMm)
            .ThenBy(c => c.LegalAreaIndex)
            .ThenBy(c => c.AreaCandidateOrderIndex)
            .ThenBy(c => c.StableOrderIndex)
            .ToArray();

    // Point-leader lower bound: nearest distance from (center + exit offset) to any safe
    // source edge, or to the host origin when there are no safe edges.
    private static double ComputePointLeaderLowerBound(
        Point2D centerHost,
        ExitOffsets exits,
        IReadOnlyList<CandidateSegment> safeEdges)
    {
        // Starting at infinity lets each exit only lower the value. With no exits it stays
        // infinite and becomes 0 below.
        var best = double.PositiveInfinity;
        foreach (var exit in exits.Exits)
            best = MinPointLeaderDistance(centerHost, exit.OffsetHost, safeEdges, best);

        // A bound of 0 is the weakest possible, so a candidate with no exits is never ranked
        // behind others because of this bound.
        return double.IsPositiveInfinity(best) ? 0d : best;
    }

    private static double MinPointLeaderDistance(
        Point2D centerHost,
        Point2D exit,
        IReadOnlyList<CandidateSegment> safeEdges,
        double currentBest)
    {
        // Exit point in the host frame is the candidate center plus the exit offset. With no safe
        // edges, the fallback distance is to the host origin, which is the host box center because
        // ToHost subtracts it. Example: center (3,0), offset (1,0) gives (4,0) and a distance of
        // 4.
        var exitHost = new Point2D(centerHost.X + exit.X, centerHost.Y + exit.Y);
        if (safeEdges.Count == 0)
            return Math.Min(currentBest, Math.Sqrt(exitHost.X * exitHost.X + exitHost.Y * exitHost.Y));

        // Passing currentBest in and out lets the caller fold the minimum across all exits and all
        // edges.
        for (var j = 0; j < safeEdges.Count; j++)
        {
            var closest = ClosestPointOnSegment(safeEdges[j], exitHost);
            currentBest = Math.Min(currentBest, Distance(exitHost, closest));
        }

        return currentBest;
    }

    // Domain-leg reach bound. For each exit, translate the host domain polygon by the exit
    // offset; the minimum distance from that exit-origin domain to any safe source edge is
    // the shortest reach any placement at this candidate site can achieve with this exit.
    private static double ComputeDomainLeaderLowerBound(
        IReadOnlyList<Point2D> domainHost,
        ExitOffsets exits,
        IReadOnlyList<HostFrameEdge> safeEdgesHost)
    {
        var best = double.PositiveInfinity;
        // A single buffer serves every exit, because every element is overwritten before it is
        // read on each pass.
        var translated = new Point2D[domainHost.Count];

        foreach (var exit in exits.Exits)
        {
            var offset = exit.OffsetHost;
            for (var i = 0; i < domainHost.Count; i++)
                translated[i] = new Point2D(domainHost[i].X + offset.X, domainHost[i].Y + offset.Y);

            // No safe edges: measure from the translated domain to the host origin instead. The
            // distance is 0 when the origin lies inside the domain.
            if (safeEdgesHost.Count == 0)
            {
                best = Math.Min(best, MinDistancePolygonToPoint(translated, new Point2D(0d, 0d)));
                continue;
            }

            for (var i = 0; i < safeEdgesHost.Count; i++)
            {
                var edge = safeEdgesHost[i];
                best = Math.Min(
                    best,
                    MinDistancePolygonToSegment(translated, edge.Start, edge.End));
            }
        }

        return double.IsPositiveInfinity(best) ? 0d : best;
    }

    // Route-aware reach bound. Each exit first runs along the outward normal for at least
    // minimumFirstLegMm, then may bend to reach the source object's nearest safe edge.
    // This is still a conservative lower bound: it allows any bend after the required
    // minimum first leg.
    private static double ComputeRouteLeaderLowerBound(
        IReadOnlyList<Point2D> domainHost,
        ExitOffsets exits,
        IReadOnlyList<HostFrameEdge> safeEdges,
        double minimumFirstLegMm,
        SearchTimingAccumulator? timing = null)
    {
        // Timestamps are taken only when a timing accumulator is supplied, so untimed calls pay
        // nothing for profiling.
        var timingStart = timing is null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        // With no safe edges the route bound is 0, and the early return still charges its elapsed
        // ticks.
        if (safeEdges.Count == 0)
        {
            if (timing is not null)
                timing.RouteAwareBoundTicks += System.Diagnostics.Stopwatch.GetTimestamp() - timingStart;
            return 0d;
        }

        var best = double.PositiveInfinity;
        foreach (var exit in exits.Exits)
        {
            best = MinRouteLeaderLowerBoundForExit(
                domainHost,
                exit.OffsetHost,
                exit.OutwardHost,
                safeEdges,
                minimumFirstLegMm,
                best,
                timing);
        }

        // Infinity remains only when every exit was skipped (a zero-length outward vector) or
        // there were no exits; that case maps to 0.
        var result = double.IsPositiveInfinity(best) ? 0d : best;
        if (timing is not null)
            timing.RouteAwareBoundTicks += System.Diagnostics.Stopwatch.GetTimestamp() - timingStart;
        return result;
    }

    private static double MinRouteLeaderLowerBoundForExit(
        IReadOnlyList<Point2D> domainHost,
        Point2D exit,
        Point2D outwardPoint,
        IReadOnlyList<HostFrameEdge> safeEdges,
        double minimumFirstLegMm,
        double currentBest,
        SearchTimingAccumulator? timing)
    {
        // The outward direction comes from the exit's OutwardHost. A near-zero vector has no
        // direction, so that exit adds nothing and the incoming best is returned.
        var outwardVector = new Vector2D(outwardPoint.X, outwardPoint.Y);
        if (outwardVector.Length <= Tol)
            return currentBest;

        outwardVector = outwardVector.Normalize();
        var directStart = timing is null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        // If the domain's across-axis extent overlaps some safe edge, a leader could meet it
        // without bending. In that case the plain domain-to-edge distance, with no first-leg
        // length added, is also a candidate value.
        var canReachDirectly = CanReachSafeEdgeAlongOutwardRay(
            domainHost,
            exit,
            outwardVector,
            safeEdges);
        if (timing is not null)
            timing.RouteDirectReachTicks += System.Diagnostics.Stopwatch.GetTimestamp() - directStart;

        if (canReachDirectly)
        {
            if (timing is not null)
            {
                var directDistanceStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // currentBest is passed as the ceiling so edges whose box gap already cannot beat
                // it are skipped.
                currentBest = Math.Min(
                    currentBest,
                    MinDistanceTranslatedPolygonToSafeEdges(domainHost, exit, safeEdges, currentBest));
                timing.RouteDirectDistanceTicks += System.Diagnostics.Stopwatch.GetTimestamp()
                                                   - directDistanceStart;
            }
            else
            {
                currentBest = Math.Min(
                    currentBest,
                    MinDistanceTranslatedPolygonToSafeEdges(domainHost, exit, safeEdges, currentBest));
            }
        }

        // Shoulder is the point reached after the mandatory first leg. Example: exit (2,0), unit
        // outward (1,0), leg 5 gives shoulder (7,0).
        var shoulder = new Point2D(
            exit.X + outwardVector.X * minimumFirstLegMm,
            exit.Y + outwardVector.Y * minimumFirstLegMm);

        double shoulderDistance;
        if (timing is not null)
        {
            var shoulderDistanceStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // The leg length is added afterwards, so only shoulder distances below currentBest
            // minus the leg can improve the result. An infinite currentBest gives an infinite
            // ceiling.
            shoulderDistance = MinDistanceTranslatedPolygonToSafeEdges(
                domainHost,
                shoulder,
                safeEdges,
                currentBest - minimumFirstLegMm);
            timing.RouteShoulderDistanceTicks += System.Diagnostics.Stopwatch.GetTimestamp()
                                                 - shoulderDistanceStart;
        }
        else
        {
            shoulderDistance = MinDistanceTranslatedPolygonToSafeEdges(
                domainHost,
                shoulder,
                safeEdges,
                currentBest - minimumFirstLegMm);
        }

        // When every edge was pruned, shoulderDistance is infinite and the sum cannot lower
        // currentBest.
        return Math.Min(currentBest, minimumFirstLegMm + shoulderDistance);
    }

    // True when the exit-translated domain's projection across the outward direction
    // overlaps the projection of some safe edge.
    private static bool CanReachSafeEdgeAlongOutwardRay(
        IReadOnlyList<Point2D> domainHost,
        Point2D exit,
        Vector2D outward,
        IReadOnlyList<HostFrameEdge> safeEdges)
    {
        // The perpendicular is the outward vector rotated 90 degrees counter-clockwise. For
        // outward (1,0) it is (0,1), so the test compares Y ranges.
        var perpendicularX = -outward.Y;
        var perpendicularY = outward.X;
        var domainMin = double.PositiveInfinity;
        var domainMax = double.NegativeInfinity;

        for (var i = 0; i < domainHost.Count; i++)
        {
            var point = domainHost[i];
            var movedX = point.X + exit.X;
            var movedY = point.Y + exit.Y;
            var projection = movedX * perpendicularX + movedY * perpendicularY;
            domainMin = Math.Min(domainMin, projection);
            domainMax = Math.Max(domainMax, projection);
        }

        for (var i = 0; i < safeEdges.Count; i++)
        {
            var edge = safeEdges[i];
            var startProjection = edge.Start.X * perpendicularX + edge.Start.Y * perpendicularY;
            var endProjection = edge.End.X * perpendicularX + edge.End.Y * perpendicularY;
            var edgeMin = Math.Min(startProjection, endProjection);
            var edgeMax = Math.Max(startProjection, endProjection);
            // Tol widens the domain range on both sides, so edges that only touch it within
            // tolerance count as reachable.
            if (edgeMax >= domainMin - Tol && edgeMin <= domainMax + Tol)
                return true;
        }

        return false;
    }

    private static double MinDistanceTranslatedPolygonToSafeEdges(
        IReadOnlyList<Point2D> polygon,
        Point2D offset,
        IReadOnlyList<HostFrameEdge> safeEdges,
        double ceiling)
    {
        // The translated domain's bounding box is computed once and reused to prune every edge
        // cheaply.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var point = polygon[i];
            var x = point.X + offset.X;
            var y = point.Y + offset.Y;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        var best = double.PositiveInfinity;
        for (var i = 0; i < safeEdges.Count; i++)
        {
            var edge = safeEdges[i];
            // dx and dy are the gaps between the domain box and the edge box on each axis, and 0
            // where they overlap. Their hypotenuse never exceeds the true distance. Example: box X
            // [0,2] and edge X [5,6] give dx = max(0, max(5-2, 0-6)) = 3.
            var dx = Math.Max(0d, Math.Max(Math.Min(edge.Start.X, edge.End.X) - maxX, minX - Math.Max(edge.Start.X, edge.End.X)));
            var dy = Math.Max(0d, Math.Max(Math.Min(edge.Start.Y, edge.End.Y) - maxY, minY - Math.Max(edge.Start.Y, edge.End.Y)));
            // Skip the exact computation when even the box lower bound, less Tol, cannot beat the
            // smaller of best and ceiling. If every edge is skipped, infinity is returned.
            if (Math.Sqrt(dx * dx + dy * dy) - Tol >= Math.Min(best, ceiling))
                continue;

            best = Math.Min(best, MinDistanceTranslatedPolygonToSegment(polygon, offset, edge.Start, edge.End));
            // Zero cannot be improved, so the remaining edges are not examined.
            if (best == 0d) return 0d;
        }

        return best;
    }

    private static double MinDistanceTranslatedPolygonToSegment(
        IReadOnlyList<Point2D> polygon,
        Point2D offset,
        Point2D segA,
        Point2D segB)
    {
        // The offset is applied on the fly rather than by building a translated copy. A safe-edge
        // endpoint inside the polygon or on its boundary means distance 0.
        if (ContainsTranslatedPolygon(polygon, offset, segA)
            || ContainsTranslatedPolygon(polygon, offset, segB))
        {
            return 0d;
        }

        // The modulo joins the last vertex back to the first, closing the ring.
        var best = double.PositiveInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var edgeStart = polygon[i] + new Vector2D(offset.X, offset.Y);
            var edgeEnd = polygon[(i + 1) % polygon.Count] + new Vector2D(offset.X, offset.Y);

            if (TrySegmentIntersection(edgeStart, edgeEnd, segA, segB, out _))
                return 0d;

            // The closest-pair result is used when the helper reports success. The three endpoint
            // distances below always run, so a finite value is produced even when it does not.
            // Each edge's end is covered as the next edge's start.
            if (TryClosestPointsBetweenSegments(
                    edgeStart,
                    edgeEnd,
                    segA,
                    segB,
                    out var closestOnPolygon,
                    out var closestOnSafeEdge))
            {
                best = Math.Min(best, Distance(closestOnPolygon, closestOnSafeEdge));
            }

            best = Math.Min(best, Distance(edgeStart, ClosestPointOnSegment(segA, segB, edgeStart)));
            best = Math.Min(best, Distance(ClosestPointOnSegment(edgeStart, edgeEnd, segA), segA));
            best = Math.Min(best, Distance(ClosestPointOnSegment(edgeStart, edgeEnd, segB), segB));
        }

        return best;
    }

    private static bool ContainsTranslatedPolygon(IReadOnlyList<Point2D> polygon, Point2D offset, Point2D point)
    {
        // Fewer than three vertices enclose no area, so no point is inside.
        if (polygon.Count < 3)
            return false;

        var inside = false;
        // Even-odd ray casting toward +X, with j trailing i around the ring. A point lying on an
        // edge returns true at once, so the boundary counts as inside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i] + new Vector2D(offset.X, offset.Y);
            var pj = polygon[j] + new Vector2D(offset.X, offset.Y);
            if (PointOnSegment(pj, pi, point))
                return true;

            // The Y-straddle test is false for horizontal edges, so the division below never has a
            // zero denominator.
            var intersects = (pi.Y > point.Y) != (pj.Y > point.Y) &&
                             point.X < pj.X + (pi.X - pj.X) * (point.Y - pj.Y) / (pi.Y - pj.Y);
            if (intersects)
                inside = !inside;
        }

        return inside;
    }

    /// <summary>
    /// Returns 0 for points inside or on the polygon, and otherwise the distance to the nearest
    /// boundary point.
    /// </summary>
    private static double MinDistancePolygonToPoint(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        if (ContainsSimplePolygon(polygon, point))
            return 0d;

        var closest = ClosestPointOnPolygon(polygon, point);
        return Distance(closest, point);
    }

    /// <summary>
    /// Same computation as MinDistanceTranslatedPolygonToSegment, but on an untranslated polygon
    /// using ContainsSimplePolygon for the endpoint test.
    /// </summary>
    private static double MinDistancePolygonToSegment(
        IReadOnlyList<Point2D> polygon,
        Point2D segA,
        Point2D segB)
    {
        var best = double.PositiveInfinity;
        if (ContainsSimplePolygon(polygon, segA) || ContainsSimplePolygon(polygon, segB))
            return 0d;

        for (var i = 0; i < polygon.Count; i++)
        {
            var edgeStart = polygon[i];
            var edgeEnd = polygon[(i + 1) % polygon.Count];

            if (TrySegmentIntersection(edgeStart, edgeEnd, segA, segB, out _))
                return 0d;

            if (TryClosestPointsBetweenSegments(
                    edgeStart,
                    edgeEnd,
                    segA,
                    segB,
                    out var closestOnPolygon,
                    out var closestOnSafeEdge))
            {
                best = Math.Min(best, Distance(closestOnPolygon, closestOnSafeEdge));
            }

            best = Math.Min(best, Distance(edgeStart, ClosestPointOnSegment(segA, segB, edgeStart)));
            best = Math.Min(best, Distance(ClosestPointOnSegment(edgeStart, edgeEnd, segA), segA));
            best = Math.Min(best, Distance(ClosestPointOnSegment(edgeStart, edgeEnd, segB), segB));
        }

        return best;
    }

    /// <summary>
    /// Copies the resolved exits into ExitOffsets and flags them true. ProjectExitsToHost reads
    /// that flag as model space, so these offsets still need rotating into the host frame.
    /// </summary>
    private static ExitOffsets ResolveExitOffsets(
        SecondaryRigidLayout layout,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        var exits = SecondaryLeaderExitGeometry.Resolve(layout, visualFrame, attachmentSides);
        return new ExitOffsets(
            exits.Select(exit => new ExitOffset(
                exit.Side,
                new Point2D(exit.Offset.X, exit.Offset.Y),
                new Point2D(exit.Outward.X, exit.Outward.Y))).ToArray(),
            true);
    }

    /// <summary>
    /// Only rotation is applied, with no center subtraction, because offsets and outward directions
    /// are vectors. The result is flagged false, so a second call returns it unchanged.
    /// </summary>
    private static ExitOffsets ProjectExitsToHost(
        ExitOffsets modelExits,
        OBB host)
    {
        if (!modelExits.IsModelSpace)
            return modelExits;

        return new ExitOffsets(
            modelExits.Exits.Select(exit => new ExitOffset(
                exit.Side,
                ToHostVector(host, exit.OffsetHost),
                ToHostVector(host, exit.OutwardHost))).ToArray(),
            false);
    }

    private static IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> SliceCrossIntervals(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        bool outwardAlongT,
        double outwardCoord)
        => PolygonUnion2D.Slice(rings, outwardAlongT, outwardCoord);

    /// <summary>
    /// Works on a copy, so the caller's list is not modified.
    /// </summary>
    private static IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> MergeIntervals(
        IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> intervals)
    {
        var list = new List<(double MinCrossMm, double MaxCrossMm)>(intervals);
        MergeIntervalsInPlace(list);
        return list;
    }

    // After the call, `intervals` holds the merged set, sorted by start, with inverted
    // intervals dropped and touching ones joined.
    private static void MergeIntervalsInPlace(List<(double MinCrossMm, double MaxCrossMm)> intervals)
    {
        // Only intervals inverted by more than Tol are dropped; slightly inverted ones within Tol
        // are kept.
        intervals.RemoveAll(interval => interval.MaxCrossMm < interval.MinCrossMm - Tol);
        intervals.Sort((left, right) => left.MinCrossMm.CompareTo(right.MinCrossMm));

        var writeIndex = -1;
        for (var i = 0; i < intervals.Count; i++)
        {
            var current = intervals[i];
            // An interval is joined into the last kept one when it starts no later than that one's
            // end plus Tol. Example: [0,2], [2,5], [7,8] become [0,5], [7,8].
            if (writeIndex >= 0 && current.MinCrossMm <= intervals[writeIndex].MaxCrossMm + Tol)
            {
                var prior = intervals[writeIndex];
                intervals[writeIndex] = (
                    prior.MinCrossMm,
                    Math.Max(prior.MaxCrossMm, current.MaxCrossMm));
                continue;
            }

            // Compaction is in place: writeIndex marks the last kept interval and never passes i,
            // so unread entries are never overwritten.
            writeIndex++;
            intervals[writeIndex] = current;
        }

        // Removes the tail left over after compaction.
        if (writeIndex + 1 < intervals.Count)
            intervals.RemoveRange(writeIndex + 1, intervals.Count - writeIndex - 1);
    }

    // Builds the complement in a thread-local scratch buffer, so concurrent searches never
    // share it, and returns a fresh array copy. Does not touch blockedMerged's storage.
    // Returns the singleton empty array on the empty-complement path.
    private static IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> ComplementBlocked(
        IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> regionCross,
        IReadOnlyList<(double MinCrossMm, double MaxCrossMm)> blockedMerged)
    {
        // The scratch list is reused between calls and must be cleared before use, since it holds
        // the previous call's result.
        var result = ComplementScratch ??= new List<(double MinCrossMm, double MaxCrossMm)>();
        result.Clear();

        for (var r = 0; r < regionCross.Count; r++)
        {
            var region = regionCross[r];
            // Regions narrower than Tol are treated as empty and produce no gaps.
            if (region.MaxCrossMm < region.MinCrossMm + Tol)
                continue;

            if (blockedMerged.Count == 0)
            {
                result.Add(region);
                continue;
            }

            // The cursor only moves forward, so blockedMerged must be sorted by start, as
            // MergeIntervalsInPlace leaves it. Example: region [0,10] with blocked [2,3] and
            // [6,12] adds (0,2), then (3,6), and the cursor ends at 10 with no tail.
            var cursor = region.MinCrossMm;
            for (var b = 0; b < blockedMerged.Count; b++)
            {
                var blocked = blockedMerged[b];
                var overlapStart = Math.Max(blocked.MinCrossMm, region.MinCrossMm);
                var overlapEnd = Math.Min(blocked.MaxCrossMm, region.MaxCrossMm);
                if (overlapEnd < overlapStart + Tol)
                    continue;

                if (cursor < overlapStart - Tol)
                    result.Add((cursor, overlapStart));

                cursor = Math.Max(cursor, overlapEnd);
            }

            if (cursor < region.MaxCrossMm - Tol)
                result.Add((cursor, region.MaxCrossMm));
        }

        // Copying to an array keeps the returned value independent of the scratch list, which the
        // next call clears.
        return result.Count == 0 ? Array.Empty<(double, double)>() : result.ToArray();
    }

    /// <summary>
    /// Finds the source's outward extent from every ring vertex, clipped to the band between
    /// innerCoord and outerCoord. It fails when there are no vertices or the extent misses the band
    /// by more than Tol. Example: sign +1, band 0..10, vertices spanning 4..15 give near 4 and far
    /// 10.
    /// </summary>
    private static bool TryGetSourceOutwardExtent(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double outerCoord,
        out double nearCoord,
        out double farCoord)
    {
        nearCoord = 0d;
        farCoord = 0d;
        var found = false;
        var minCoord = double.PositiveInfinity;
        var maxCoord = double.NegativeInfinity;

        foreach (var ring in rings)
        {
            foreach (var v in ring)
            {
                var coord = outwardAlongT ? v.X : v.Y;
                minCoord = Math.Min(minCoord, coord);
                maxCoord = Math.Max(maxCoord, coord);
                found = true;
            }
        }

        if (!found)
            return false;

        var lo = Math.Min(innerCoord, outerCoord);
        var hi = Math.Max(innerCoord, outerCoord);
        if (maxCoord < lo - Tol || minCoord > hi + Tol)
            return false;

        minCoord = FrameworkCompatibility.Clamp(minCoord, lo, hi);
        maxCoord = FrameworkCompatibility.Clamp(maxCoord, lo, hi);

        // Near is the side facing the host; with a negative sign that is the larger coordinate.
        if (outwardSign > 0)
        {
            nearCoord = minCoord;
            farCoord = maxCoord;
        }
        else
        {
            nearCoord = maxCoord;
            farCoord = minCoord;
        }

        return true;
    }

    /// <summary>
    /// Inner is the region's side nearest the host along the outward direction, and outer is the
    /// far side. Example: sign -1 with coordinates -8..-2 gives inner -2, outer -8, span max(0,
    /// -1*(-8+2)) = 6.
    /// </summary>
    private static bool TryGetOutwardRange(
        IReadOnlyList<Point2D> regionHost,
        bool outwardAlongT,
        int outwardSign,
        out double innerCoord,
        out double outerCoord,
        out double outwardSpan)
    {
        innerCoord = 0d;
        outerCoord = 0d;
        outwardSpan = 0d;
        // Fewer than three vertices do not form a region, so the method fails with all outputs
        // left at 0.
        if (regionHost.Count < 3)
            return false;

        var minCoord = double.PositiveInfinity;
        var maxCoord = double.NegativeInfinity;
        foreach (var vertex in regionHost)
        {
            var coord = outwardAlongT ? vertex.X : vertex.Y;
            minCoord = Math.Min(minCoord, coord);
            maxCoord = Math.Max(maxCoord, coord);
        }

        if (outwardSign > 0)
        {
            innerCoord = minCoord;
            outerCoord = maxCoord;
        }
        else
        {
            innerCoord = maxCoord;
            outerCoord = minCoord;
        }

        outwardSpan = OutwardDistance(innerCoord, outerCoord, outwardSign);
        // Regions no deeper than Tol along the outward axis are reported as unusable, though the
        // outputs are still filled in.
        return outwardSpan > Tol;
    }

    /// <summary>
    /// Distance measured in the outward direction from the inner coordinate. Points behind the
    /// inner side clamp to 0.
    /// </summary>
    private static double OutwardDistance(double innerCoord, double coord, int outwardSign)
        => Math.Max(0d, outwardSign * (coord - innerCoord));

    /// <summary>
    /// Sort key for sweep events: outward distance, then the Kind enum value, then source index,
    /// then host outward coordinate. Nullable.Compare orders a null source index before any value.
    /// </summary>
    private static int CompareEvents(SecondarySweepEvent a, SecondarySweepEvent b)
    {
        var byDistance = a.OutwardDistanceMm.CompareTo(b.OutwardDistanceMm);
        if (byDistance != 0)
            return byDistance;

        var byKind = ((int)a.Kind).CompareTo((int)b.Kind);
        if (byKind != 0)
            return byKind;

        var bySource = Nullable.Compare(a.SourceIndex, b.SourceIndex);
        if (bySource != 0)
            return bySource;

        return a.HostFrameOutwardCoord.CompareTo(b.HostFrameOutwardCoord);
    }

    /// <summary>
    /// Right and Left sides put the outward axis on host X, which matches Pack placing the outward
    /// value in X.
    /// </summary>
    private static bool IsOutwardAlongT(SecondarySearchRegionSide side)
        => side is SecondarySearchRegionSide.Right or SecondarySearchRegionSide.Left;

    /// <summary>
    /// Right and Top extend toward positive coordinates, and Left and Bottom toward negative. Any
    /// other value falls back to +1.
    /// </summary>
    private static int OutwardSign(SecondarySearchRegionSide side)
        => side switch
        {
            SecondarySearchRegionSide.Right => 1,
            SecondarySearchRegionSide.Top => 1,
            SecondarySearchRegionSide.Left => -1,
            SecondarySearchRegionSide.Bottom => -1,
            _ => 1,
        };

    private static IReadOnlyList<IReadOnlyList<Point2D>> TransformRings(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        OBB host)
    {
        // Each model-frame ring is transformed exactly once into a single owned host-coordinate
        // ring set.
        var transformed = new Point2D[rings.Count][];
        for (var r = 0; r < rings.Count; r++)
            transformed[r] = TransformRing(rings[r], host);
        return PolygonUnion2D.PrepareOwnedRings(transformed);
    }

    /// <summary>
    /// Returns a new array, leaving the input ring unchanged.
    /// </summary>
    private static Point2D[] TransformRing(IReadOnlyList<Point2D> ring, OBB host)
    {
        var result = new Point2D[ring.Count];
        for (var i = 0; i < ring.Count; i++)
            result[i] = ToHost(host, ring[i]);

        return result;
    }

    /// <summary>
    /// Subtracts the host center, then projects onto each host axis. Example: center (10,0), AxisX
    /// (0,1), AxisY (-1,0), world (10,3) gives delta (0,3) and host (3,0). ToWorld maps (3,0) back
    /// to (10,3).
    /// </summary>
    private static Point2D ToHost(OBB host, Point2D world)
    {
        var delta = world - host.Center;
        return new Point2D(
            delta.X * host.AxisX.X + delta.Y * host.AxisX.Y,
            delta.X * host.AxisY.X + delta.Y * host.AxisY.Y);
    }

    /// <summary>
    /// Vectors are rotated without subtracting the center, so directions and offsets are
    /// independent of where the host box sits.
    /// </summary>
    private static Point2D ToHostVector(OBB host, Point2D modelVector)
        => new(
            modelVector.X * host.AxisX.X + modelVector.Y * host.AxisX.Y,
            modelVector.X * host.AxisY.X + modelVector.Y * host.AxisY.Y);

    /// <summary>
    /// Inverse of ToHost when the host axes are orthonormal.
    /// </summary>
    private static Point2D ToWorld(OBB host, Point2D hostPoint)
        => host.Center + host.AxisX * hostPoint.X + host.AxisY * hostPoint.Y;

    /// <summary>
    /// Plain vertex average, not an area-weighted centroid. An empty polygon yields NaN from 0/0.
    /// </summary>
    private static Point2D Centroid(IReadOnlyList<Point2D> polygon)
    {
        var sumX = 0d;
        var sumY = 0d;
        foreach (var point in polygon)
        {
            sumX += point.X;
            sumY += point.Y;
        }

        return new Point2D(sumX / polygon.Count, sumY / polygon.Count);
    }

    // ---- Candidate-site prepared geometry ---------------------------------

    private static IReadOnlyList<CandidateSegment> GetPreparedCandidateSegments(
        IReadOnlyList<HostFrameEdge> edges)
        => CandidateSegmentCache.GetValue(edges, CreatePreparedCandidateSegments);

    /// <summary>
    /// Factory for the candidate-segment cache. The key arrives as object and is cast back to the
    /// edge list that GetPreparedCandidateSegments passes to GetValue.
    /// </summary>
    private static CandidateSegment[] CreatePreparedCandidateSegments(object key)
        => PrepareCandidateSegments((IReadOnlyList<HostFrameEdge>)key);

    /// <summary>
    /// Builds one CandidateSegment per edge in the same order, so indices match the source edge
    /// list.
    /// </summary>
    private static CandidateSegment[] PrepareCandidateSegments(
        IReadOnlyList<HostFrameEdge> edges)
    {
        var cachedEdges = new CandidateSegment[edges.Count];
        for (var i = 0; i < edges.Count; i++)
            cachedEdges[i] = new CandidateSegment(edges[i].Start, edges[i].End);
        return cachedEdges;
    }

}
