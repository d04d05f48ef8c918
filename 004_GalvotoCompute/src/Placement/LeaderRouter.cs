/*
 * Finds the shortest leader line from a rigid layout's exit points to any of a set of safe edges,
 * and tests leader segments against spatial-index entries and fixed tags. Each routing entry point
 * resolves exits through the exit geometry helpers and offsets them from the group center. For
 * every exit it compares a straight ray hit with an elbow route, which runs a fixed first leg
 * outward and then turns to the edge. Candidates are compared by total length and the first
 * strictly shorter one wins, so ties are settled by exit order, then straight before elbow, then
 * edge order. A chosen route's polyline segments can then be checked against the spatial index and
 * deduplicated into intersection marks, using tolerance-aware 2D tests for segments against
 * axis-aligned boxes, oriented boxes and convex polygons.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Stateless: all members are static and share only the Tol constant.
/// </summary>
public static class LeaderRouter
{
    /// <summary>
    /// Shared tolerance in millimetres: the shortest usable direction or leg, the least forward
    /// distance of a ray hit, the smallest allowed first leg, the floor for tag clearance and the
    /// slack of degenerate-axis and collinear checks.
    /// </summary>
    private const double Tol = 0.01;

    /// <summary>
    /// Uses the globally configured minimum first leg, no visual frame and left/right attachment
    /// only, and collects intersections on success.
    /// </summary>
    public static bool TryRoute(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        out System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> intersections)
        => TryRoute(layout, groupCenter, safeEdges, spatialIndex, out route, out intersections, GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm);

    /// <summary>
    /// Same as the full overload with no visual frame and left/right attachment only;
    /// minimumFirstLegMm throws when it is NaN, infinite or below Tol.
    /// </summary>
    public static bool TryRoute(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        out System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> intersections,
        double minimumFirstLegMm)
        => TryRoute(layout, groupCenter, safeEdges, spatialIndex, out route, out intersections, minimumFirstLegMm, null, LeaderAttachmentSides.LeftRightOnly);

    /// <summary>
    /// Returns false with a null route and empty intersections when no exit reaches any safe edge;
    /// on success intersections lists each distinct spatial entry crossed by the route.
    /// </summary>
    public static bool TryRoute(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        out System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> intersections,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
        => TryRouteCore(
            SecondaryLeaderExitSubjectAdapters.ToExitSubject(layout),
            groupCenter,
            safeEdges,
            spatialIndex,
            out route,
            out intersections,
            minimumFirstLegMm,
            visualFrame,
            attachmentSides,
            collectIntersections: true);

    /// <summary>
    /// Routing without the intersection pass; spatialIndex must still be non-null because the core
    /// guards it.
    /// </summary>
    internal static bool TryRouteWithoutIntersections(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        double minimumFirstLegMm)
        => TryRouteWithoutIntersections(layout, groupCenter, safeEdges, spatialIndex, out route, minimumFirstLegMm, null, LeaderAttachmentSides.LeftRightOnly);

    internal static bool TryRouteWithoutIntersections(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
        => TryRouteCore(
            SecondaryLeaderExitSubjectAdapters.ToExitSubject(layout),
            groupCenter,
            safeEdges,
            spatialIndex,
            out route,
            out _,
            minimumFirstLegMm,
            visualFrame,
            attachmentSides,
            collectIntersections: false);

    /// <summary>
    /// Runs the intersection pass for an already chosen route under its own timing scope, so
    /// routing and mark collection can happen at different times.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> CollectRouteIntersections(
        SecondaryCustomLeaderRoute route,
        SpatialIndex spatialIndex)
    {
        using SecondaryPlacementDiagnosticsLogger.TimingScope timing =
            SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.solver.route-intersections");
        Guard.ThrowIfNull(route, nameof(route));
        Guard.ThrowIfNull(spatialIndex, nameof(spatialIndex));
        return CollectIntersections(route, spatialIndex);
    }

    /// <summary>
    /// Shared pipeline: validate inputs, resolve the subject's exits, keep the shortest route over
    /// all exits and edges, then optionally collect intersections.
    /// </summary>
    private static bool TryRouteCore(
        LeaderExitSubject subject,
        Point2D subjectCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        out SecondaryCustomLeaderRoute? route,
        out System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> intersections,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides,
        bool collectIntersections)
    {
        Guard.ThrowIfNull(subject, nameof(subject));
        Guard.ThrowIfNull(safeEdges, nameof(safeEdges));
        Guard.ThrowIfNull(spatialIndex, nameof(spatialIndex));
        ValidateMinimumFirstLeg(minimumFirstLegMm);
        // Outputs are set before any early return, so a false result leaves route null and
        // intersections empty.
        route = null;
        intersections = Array.Empty<SecondaryLeaderIntersectionMark>();
        if (safeEdges.Count == 0)
            return false;

        // The exit geometry supplies exits for the chosen sides and frame; null here means no exit
        // reached any edge.
        SecondaryCustomLeaderRoute? best = BestRouteFromExits(
            SecondaryLeaderExitGeometry.Resolve(subject, visualFrame, attachmentSides),
            subjectCenter,
            safeEdges,
            minimumFirstLegMm);
        if (best is null)
            return false;

        route = best;
        if (collectIntersections)
            intersections = CollectIntersections(route, spatialIndex);
        return true;
    }

    internal static SecondaryCustomLeaderRoute? FindBestElbowFromExit(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges)
        => FindBestElbowFromExit(
            side,
            start,
            outward,
            safeEdges,
            GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm);

    /// <summary>
    /// Unlike RouteFromExit, this normalizes outward first, so the first leg is exactly
    /// minimumFirstLegMm long.
    /// </summary>
    internal static SecondaryCustomLeaderRoute? FindBestElbowFromExit(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        double minimumFirstLegMm)
    {
        Guard.ThrowIfNull(safeEdges, nameof(safeEdges));
        ValidateMinimumFirstLeg(minimumFirstLegMm);
        // A near-zero direction gives no usable ray, so there is no route.
        if (outward.Length <= Tol)
            return null;

        outward = outward.Normalize();
        return BestElbowFromExit(side, start, outward, safeEdges, minimumFirstLegMm);
    }

    /// <summary>
    /// Routes from the exits of a single layout member instead of the whole layout;
    /// ownerMemberIndex must be a valid index into layout.Members. Returns null when nothing
    /// reaches an edge and never collects intersections.
    /// </summary>
    internal static SecondaryCustomLeaderRoute? TryRouteFromMember(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        int ownerMemberIndex,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        Guard.ThrowIfNull(layout, nameof(layout));
        Guard.ThrowIfNull(safeEdges, nameof(safeEdges));
        ValidateMinimumFirstLeg(minimumFirstLegMm);
        if (safeEdges.Count == 0)
            return null;

        return BestRouteFromExits(
            SecondaryLeaderExitGeometry.ResolveForMember(
                layout.Members[ownerMemberIndex],
                visualFrame,
                attachmentSides),
            groupCenter,
            safeEdges,
            minimumFirstLegMm);
    }

    /// <summary>
    /// Each exit starts at the group center shifted by the exit offset; the shortest route over all
    /// exits is kept.
    /// </summary>
    private static SecondaryCustomLeaderRoute? BestRouteFromExits(
        System.Collections.Generic.IReadOnlyList<SecondaryLeaderExit> exits,
        Point2D groupCenter,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        double minimumFirstLegMm)
    {
        SecondaryCustomLeaderRoute? best = null;
        foreach (SecondaryLeaderExit exit in exits)
        {
            TryImprove(ref best, RouteFromExit(
                exit.Side,
                groupCenter + exit.Offset,
                exit.Outward,
                safeEdges,
                minimumFirstLegMm));
        }

        return best;
    }

    /// <summary>
    /// Keeps the current best unless the candidate is shorter by more than 1e-12, so among
    /// equal-length routes the one seen first stays.
    /// </summary>
    private static void TryImprove(ref SecondaryCustomLeaderRoute? best, SecondaryCustomLeaderRoute? candidate)
    {
        if (candidate is null)
            return;

        if (best is null || candidate.TotalLengthMm + 1e-12 < best.TotalLengthMm)
            best = candidate;
    }

    /// <summary>
    /// Per exit the straight route is tried before the elbow, so a straight route wins an exact
    /// tie.
    /// </summary>
    private static SecondaryCustomLeaderRoute? RouteFromExit(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        double minimumFirstLegMm)
    {
        if (outward.Length <= Tol)
            return null;

        SecondaryCustomLeaderRoute? best = null;
        TryImprove(ref best, BestStraightFromExit(side, start, outward, safeEdges));
        TryImprove(ref best, BestElbowFromExit(side, start, outward, safeEdges, minimumFirstLegMm));
        return best;
    }

    /// <summary>
    /// One straight candidate per safe edge; edges the outward ray misses yield null and TryImprove
    /// ignores them.
    /// </summary>
    private static SecondaryCustomLeaderRoute? BestStraightFromExit(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges)
    {
        SecondaryCustomLeaderRoute? best = null;
        foreach (SafeEdge edge in safeEdges)
            TryImprove(ref best, BestStraightOnEdge(side, start, outward, edge));

        return best;
    }

    /// <summary>
    /// Tracks only touch, elbow and length across edges and builds a single route at the end
    /// instead of one per edge.
    /// </summary>
    private static SecondaryCustomLeaderRoute? BestElbowFromExit(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        System.Collections.Generic.IReadOnlyList<SafeEdge> safeEdges,
        double minimumFirstLegMm)
    {
        Point2D? bestTouch = null;
        var bestElbow = default(Point2D);
        var bestLength = double.PositiveInfinity;

        for (var index = 0; index < safeEdges.Count; index++)
        {
            if (!TryBestElbowTouchAtFirstLeg(
                    start,
                    outward,
                    safeEdges[index],
                    minimumFirstLegMm,
                    out Point2D elbow,
                    out Point2D touch,
                    out double totalLength))
                continue;

            // Same tie rule as TryImprove: an earlier edge keeps its place unless a later one is
            // shorter by more than 1e-12.
            if (bestTouch is null || totalLength + 1e-12 < bestLength)
            {
                bestTouch = touch;
                bestElbow = elbow;
                bestLength = totalLength;
            }
        }

        return bestTouch is null
            ? null
            : new SecondaryCustomLeaderRoute(side, start, bestElbow, bestTouch.Value);
    }

    /// <summary>
    /// A straight route has no elbow: it runs from start along outward to the point where the ray
    /// meets the edge.
    /// </summary>
    private static SecondaryCustomLeaderRoute? BestStraightOnEdge(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        SafeEdge edge)
    {
        if (!TryGetEdgeParametrics(edge, out Point2D start0, out Vector2D edgeDir, out double lenSq))
            return null;

        if (!TryFindOutwardRayTouch(start, outward, start0, edgeDir, lenSq, out Point2D touch))
            return null;

        return new SecondaryCustomLeaderRoute(side, start, null, touch);
    }

    /// <summary>
    /// Single-edge elbow route at an explicit first-leg length, used by the tag-avoidance helper;
    /// null when the turn cannot reach the edge ahead of the elbow.
    /// </summary>
    private static SecondaryCustomLeaderRoute? BestElbowOnEdgeAtFirstLeg(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        SafeEdge edge,
        double firstLegMm)
    {
        if (!TryBestElbowTouchAtFirstLeg(start, outward, edge, firstLegMm, out Point2D elbow, out Point2D touch, out _))
            return null;

        return new SecondaryCustomLeaderRoute(side, start, elbow, touch);
    }

    /// <summary>
    /// The elbow sits firstLegMm along outward from start, exactly that far when outward is unit
    /// length. The first leg is fixed, so minimising total length means minimising the
    /// elbow-to-touch distance over the allowed part of the edge, whose minimum is at an interval
    /// end or at the projection of the elbow.
    /// </summary>
    private static bool TryBestElbowTouchAtFirstLeg(
        Point2D start,
        Vector2D outward,
        SafeEdge edge,
        double firstLegMm,
        out Point2D elbow,
        out Point2D touch,
        out double totalLengthMm)
    {
        elbow = default;
        touch = default;
        totalLengthMm = double.PositiveInfinity;

        if (!TryGetEdgeParametrics(edge, out Point2D a, out Vector2D d, out double lenSq))
            return false;

        var firstLeg = firstLegMm;

        elbow = start + outward * firstLeg;
        // With touch = a + u*d, the touch's signed forward distance past the elbow is c0 + u*c1.
        // Example: elbow (10,0), outward (1,0), edge (8,5) to (12,5) gives c0 = -2 and c1 = 4, so
        // u runs from 0.5 to 1 and the touch x from 10 to 12.
        double c0 = Dot(a - elbow, outward);
        double c1 = Dot(d, outward);
        if (!TryHalfPlaneParamInterval(c0, c1, out double uLo, out double uHi))
            return false;

        Point2D? best = null;
        var bestLen = double.PositiveInfinity;
        // Both interval ends are always tried; for a point-like edge both give the single point a.
        ConsiderElbowParam(ref best, ref bestLen, start, elbow, a, d, uLo);
        ConsiderElbowParam(ref best, ref bestLen, start, elbow, a, d, uHi);

        // Closest-point projection of the elbow onto the edge, but only when it lies inside
        // the outward half-plane (otherwise the leg would start on the wrong side).
        if (lenSq > 1e-4)
        {
            // Unclamped projection parameter; in the example above it is 0.5, giving touch (10,5)
            // and a second leg of 5.
            double u = Dot(elbow - a, d) / lenSq;
            if (u >= uLo - 1e-15 && u <= uHi + 1e-15)
                ConsiderElbowParam(ref best, ref bestLen, start, elbow, a, d, Clamp01(u));
        }

        if (best is null)
            return false;

        touch = best.Value;
        totalLengthMm = bestLen;
        return true;
    }

    /// <summary>
    /// Clamps u onto the edge, scores start-to-elbow plus elbow-to-touch, and replaces the best
    /// only on a total shorter by more than 1e-12.
    /// </summary>
    private static void ConsiderElbowParam(
        ref Point2D? bestTouch,
        ref double bestLength,
        Point2D start,
        Point2D elbow,
        Point2D a,
        Vector2D d,
        double u)
    {
        u = Clamp01(u);
        var touch = a + d * u;
        double elbowLeg = (touch - elbow).Length;
        // A touch at the elbow itself would leave a zero-length second leg, so that parameter is
        // rejected.
        if (elbowLeg <= Tol)
            return;

        double total = (elbow - start).Length + elbowLeg;
        if (bestTouch is null || total + 1e-12 < bestLength)
        {
            bestTouch = touch;
            bestLength = total;
        }
    }

    /// <summary>
    /// Forward hit along the outward ray start + t*outward (t>0) against a segment (infinite ray).
    /// </summary>
    private static bool TryFindOutwardRayTouch(
        Point2D start,
        Vector2D outward,
        Point2D edgeStart,
        Vector2D edgeDirection,
        double edgeLengthSquared,
        out Point2D touch)
    {
        touch = default;
        if (outward.Length <= Tol)
            return false;

        // Works on a normalized copy, so t and s below are millimetres along the ray and
        // comparable with Tol.
        outward = outward.Normalize();
        Vector2D ps = edgeStart - start;

        // Point-like edge, given zero direction by TryGetEdgeParametrics: hit only if it lies on
        // the ray line within a relative 1e-12 and more than Tol ahead of start.
        if (edgeLengthSquared <= 1e-4)
        {
            double t = Dot(ps, outward);
            double perpAbs = System.Math.Abs(Cross(ps, outward));
            double scale = System.Math.Max(1.0, ps.Length);
            if (t <= Tol || perpAbs > 1e-12 * scale)
                return false;

            touch = edgeStart;
            return true;
        }

        // Non-parallel case: solves start + s*outward = edgeStart + u*edgeDirection with cross
        // products. Example: start (0,0), outward (1,0), edge (5,-1) to (5,1) gives denom 2, s =
        // 5, u = 0.5 and touch (5,0).
        double denom = Cross(outward, edgeDirection);
        double denomTol = 1e-12 * System.Math.Max(1.0, edgeDirection.Length);
        if (System.Math.Abs(denom) > denomTol)
        {
            double s = Cross(ps, edgeDirection) / denom;
            double u = Cross(ps, outward) / denom;
            // Hits no more than Tol ahead of start, or off the segment beyond a 1e-12 slack, are
            // rejected; u is clamped to absorb that slack.
            if (s <= Tol || u < -1e-12 || u > 1.0 + 1e-12)
                return false;

            touch = edgeStart + edgeDirection * Clamp01(u);
            return true;
        }

        // Parallel case: the edge must lie on the ray line, otherwise the ray never meets it.
        double psCross = System.Math.Abs(Cross(ps, outward));
        double collinearScale = System.Math.Max(1.0, System.Math.Max(ps.Length, edgeDirection.Length));
        if (psCross > 1e-12 * collinearScale)
            return false;

        // Both edge ends are projected onto the ray; the touch is the nearest overlapping point,
        // lifted just past Tol so it is strictly ahead of start, matching the s > Tol rule above.
        double t0 = Dot(ps, outward);
        double t1 = Dot(ps + edgeDirection, outward);
        double sLo = System.Math.Max(0.010000001, System.Math.Min(t0, t1));
        double sHi = System.Math.Max(t0, t1);
        // No overlap when the whole edge lies behind that forward limit.
        if (sLo > sHi + 1e-12 * System.Math.Max(1.0, sHi))
            return false;

        touch = start + outward * sLo;
        return true;
    }

    /// <summary>
    /// Shared first-leg validation: NaN, infinity or anything below Tol throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateMinimumFirstLeg(double minimumFirstLegMm)
    {
        if (double.IsNaN(minimumFirstLegMm) || double.IsInfinity(minimumFirstLegMm) || minimumFirstLegMm < Tol)
            throw new ArgumentOutOfRangeException(
                nameof(minimumFirstLegMm),
                minimumFirstLegMm,
                $"Minimum first leg must be finite and at least {Tol} mm.");
    }

    /// <summary>
    /// Interval of u ∈ [0,1] where c0 + u*c1 ≥ 0 (c is a signed value; inside half-plane).
    /// </summary>
    private static bool TryHalfPlaneParamInterval(double c0, double c1, out double uLo, out double uHi)
    {
        uLo = 0.0;
        uHi = 1.0;
        // The tolerance scales with the coefficients, so large coordinates are not judged by an
        // absolute 1e-12.
        double scale = System.Math.Max(1.0, System.Math.Abs(c0) + System.Math.Abs(c1));
        double eps = 1e-12 * scale;

        // Edge parallel to the half-plane boundary: either all of it is ahead, keeping [0,1], or
        // none of it is.
        if (System.Math.Abs(c1) <= eps)
            return c0 >= -eps;

        // b is where c0 + u*c1 crosses zero; a positive c1 raises the lower bound, a negative one
        // lowers the upper bound. Example: c0 = 3, c1 = -6 gives b = 0.5 and the interval [0,
        // 0.5].
        double b = -c0 / c1;
        if (c1 > 0.0)
            uLo = System.Math.Max(uLo, b);
        else
            uHi = System.Math.Min(uHi, b);

        // Empty when the crossing lies beyond [0,1] on the closed side, e.g. c1 > 0 with b = 1.5
        // gives uLo 1.5 above uHi 1.
        if (uHi - uLo < -eps)
            return false;

        // Clamping handles a crossing below 0 or above 1 on the side that leaves the whole edge
        // open.
        uLo = Clamp01(uLo);
        uHi = Clamp01(uHi);
        return uLo <= uHi + eps;
    }

    /// <summary>
    /// Always returns true; edges of length 0.01 or less (squared length up to 1e-4) collapse to
    /// the point Start with zero direction, which callers treat as a point target.
    /// </summary>
    private static bool TryGetEdgeParametrics(SafeEdge edge, out Point2D a, out Vector2D d, out double lenSq)
    {
        a = edge.Start;
        d = edge.End - edge.Start;
        lenSq = Dot(d, d);
        if (lenSq <= 1e-4)
        {
            d = new Vector2D(0.0, 0.0);
            lenSq = 0.0;
            return true;
        }

        return true;
    }

    /// <summary>
    /// Walks each consecutive pair of polyline points; the seen set is shared across segments, so
    /// an entry crossed by both legs is reported once.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<SecondaryLeaderIntersectionMark> CollectIntersections(
        SecondaryCustomLeaderRoute route,
        SpatialIndex spatialIndex)
    {
        var marks = new System.Collections.Generic.List<SecondaryLeaderIntersectionMark>();
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        System.Collections.Generic.IReadOnlyList<Point2D> points = route.PolylinePoints;
        for (var i = 0; i + 1 < points.Count; i++)
            CollectSegmentIntersections(points[i], points[i + 1], spatialIndex, marks, seen);

        return marks;
    }

    private static void CollectSegmentIntersections(
        Point2D a,
        Point2D b,
        SpatialIndex spatialIndex,
        System.Collections.Generic.List<SecondaryLeaderIntersectionMark> marks,
        System.Collections.Generic.HashSet<string> seen)
    {
        // Segments shorter than Tol are skipped.
        if ((b - a).Length <= Tol)
            return;

        // Broad phase with the segment's bounding box grown by Tol, then each candidate is
        // confirmed with the exact shape test.
        Rect2D querySpan = Rect2D.FromPoints(a, b).Inflate(Tol);
        System.Collections.Generic.IEnumerable<SpatialEntry> candidates = spatialIndex.Query(querySpan);
        foreach (SpatialEntry entry in candidates)
        {
            if (!SegmentIntersectsEntry(a, b, entry))
                continue;

            // Annotations are keyed by tag candidate id, tag element id and element id, other
            // entries by element id and kind; null ids become empty text in the key.
            string key = entry.IsAnnotation
                ? $"t:{entry.TagCandidateId ?? ""}:{entry.TagElementId?.ToString() ?? ""}:{entry.ElementId}"
                : $"e:{entry.ElementId}:{entry.Kind}";
            // HashSet.Add returns false for a key already present, so repeats are dropped.
            if (!seen.Add(key))
                continue;

            // Annotation marks carry the tag ids without an element id; other marks carry only the
            // element id.
            marks.Add(entry.IsAnnotation
                ? new SecondaryLeaderIntersectionMark(entry.TagCandidateId, entry.TagElementId, null)
                : new SecondaryLeaderIntersectionMark(null, null, entry.ElementId));
        }
    }

    /// <summary>
    /// Exposes the single-edge straight route to tag-avoidance callers; null when the ray misses
    /// the edge.
    /// </summary>
    internal static SecondaryCustomLeaderRoute? FindStraightOnEdgeForTagAvoidance(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        SafeEdge edge)
        => BestStraightOnEdge(side, start, outward, edge);

    internal static SecondaryCustomLeaderRoute? FindElbowOnEdgeForTagAvoidance(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        SafeEdge edge,
        double firstLegMm)
        => BestElbowOnEdgeAtFirstLeg(side, start, outward, edge, firstLegMm);

    /// <summary>
    /// Tests each leg, start to elbow and elbow to end, or the single straight segment, against one
    /// tag with clearance.
    /// </summary>
    internal static bool RouteIntersectsFixedTag(
        SecondaryCustomLeaderRoute route,
        SpatialEntry tagEntry,
        double clearanceMm = Tol)
    {
        double clearance = ResolveTagClearance(clearanceMm);
        if (route.ElbowPoint is not null)
        {
            return SegmentIntersectsFixedTag(route.StartPoint, route.ElbowPoint.Value, tagEntry, clearance)
                || SegmentIntersectsFixedTag(route.ElbowPoint.Value, route.EndPoint, tagEntry, clearance);
        }

        return SegmentIntersectsFixedTag(route.StartPoint, route.EndPoint, tagEntry, clearance);
    }

    /// <summary>
    /// Axis-aligned box of start, end and any elbow; the legs are straight, so this bounds the
    /// whole route.
    /// </summary>
    internal static Rect2D GetRouteEnvelope(SecondaryCustomLeaderRoute route)
    {
        Rect2D envelope = Rect2D.FromPoints(route.StartPoint, route.EndPoint);
        if (route.ElbowPoint is Point2D elbow)
        {
            envelope = new Rect2D(
                System.Math.Min(envelope.MinX, elbow.X),
                System.Math.Min(envelope.MinY, elbow.Y),
                System.Math.Max(envelope.MaxX, elbow.X),
                System.Math.Max(envelope.MaxY, elbow.Y));
        }

        return envelope;
    }

    /// <summary>
    /// Clearance-aware test against one tag entry, using its oriented box when present, else its
    /// convex polygon, else its bounding box.
    /// </summary>
    internal static bool SegmentIntersectsFixedTag(
        Point2D a,
        Point2D b,
        SpatialEntry entry,
        double clearanceMm = Tol)
    {
        double clearance = ResolveTagClearance(clearanceMm);
        if (entry.OrientedBox is OBB obb)
        {
            // Each half-extent grows by the clearance; e.g. extents 5 by 2 with clearance 1 become
            // 6 by 3.
            OBB clearancedObb = obb with
            {
                ExtentX = obb.ExtentX + clearance,
                ExtentY = obb.ExtentY + clearance
            };
            // Cheap axis-aligned rejection first; the box around the grown OBB is inflated once
            // more, keeping it a loose filter ahead of the exact OBB test.
            Rect2D clearanceBox = clearancedObb.ToAABB().Inflate(clearance);
            return SegmentIntersectsAabb(a, b, clearanceBox)
                && SegmentIntersectsObb(a, b, clearancedObb);
        }

        // Polygon case: clearance enters through the inflated bounding-box filter and the
        // edge-distance check in SegmentIntersectsConvexPolygon.
        Point2D[] polygon = entry.ConvexPolygon;
        if (polygon is { Length: > 0 })
        {
            return SegmentIntersectsAabb(a, b, entry.BoundingBox.Inflate(clearance))
                && SegmentIntersectsConvexPolygon(a, b, polygon, clearance);
        }

        // Entries with no shape fall back to their bounding box grown by clearance.
        return SegmentIntersectsAabb(a, b, entry.BoundingBox.Inflate(clearance));
    }

    /// <summary>
    /// Rejects NaN, infinite or negative clearance, then raises anything smaller than Tol to Tol,
    /// so a clearance of 0 acts as 0.01.
    /// </summary>
    private static double ResolveTagClearance(double clearanceMm)
    {
        if (double.IsNaN(clearanceMm) || double.IsInfinity(clearanceMm) || clearanceMm < 0.0)
            throw new ArgumentOutOfRangeException(
                nameof(clearanceMm),
                clearanceMm,
                "Tag clearance must be finite and non-negative.");

        return System.Math.Max(Tol, clearanceMm);
    }

    /// <summary>
    /// Exact hit test without clearance, used for intersection marks, with the same shape priority
    /// as the fixed-tag test; polygons get clearance 0, which skips their distance check.
    /// </summary>
    internal static bool SegmentIntersectsEntry(Point2D a, Point2D b, SpatialEntry entry)
    {
        if (entry.OrientedBox is OBB obb)
            return SegmentIntersectsObb(a, b, obb);
        Point2D[] polygon = entry.ConvexPolygon;
        if (polygon is { Length: > 0 })
            return SegmentIntersectsConvexPolygon(a, b, polygon);

        return SegmentIntersectsAabb(a, b, entry.BoundingBox);
    }

    /// <summary>
    /// Slab clipping of the parameter range [0,1] against the x and then the y extents; the segment
    /// hits when some parameter survives both.
    /// </summary>
    private static bool SegmentIntersectsAabb(Point2D a, Point2D b, Rect2D box)
    {
        double tEnter = 0.0;
        double tExit = 1.0;
        if (!ClipSlab(a.X, b.X, box.MinX, box.MaxX, ref tEnter, ref tExit))
            return false;
        if (!ClipSlab(a.Y, b.Y, box.MinY, box.MaxY, ref tEnter, ref tExit))
            return false;
        return tEnter <= tExit + 1e-12;
    }

    /// <summary>
    /// Narrows [tEnter, tExit] to parameters whose coordinate lies between min and max. Example:
    /// start 0, end 10, slab 4 to 6 gives t from 0.4 to 0.6.
    /// </summary>
    private static bool ClipSlab(double start, double end, double min, double max, ref double tEnter, ref double tExit)
    {
        double delta = end - start;
        // A segment constant on this axis has nothing to solve; it passes only if its coordinate
        // is inside the slab widened by Tol.
        if (System.Math.Abs(delta) <= 1e-15)
            return start >= min - Tol && start <= max + Tol;

        double inv = 1.0 / delta;
        double t0 = (min - start) * inv;
        double t1 = (max - start) * inv;
        // A segment running toward smaller values gives t0 > t1, so they are swapped.
        if (t0 > t1)
            (t0, t1) = (t1, t0);

        tEnter = System.Math.Max(tEnter, t0);
        tExit = System.Math.Min(tExit, t1);
        return tEnter <= tExit + 1e-12;
    }

    /// <summary>
    /// Moves both endpoints into the box's frame by projecting their offsets from the center onto
    /// AxisX and AxisY, then reuses the axis-aligned test against the half-extents.
    /// </summary>
    private static bool SegmentIntersectsObb(Point2D a, Point2D b, OBB obb)
    {
        Vector2D startOffset = a - obb.Center;
        Vector2D endOffset = b - obb.Center;
        var localStart = new Point2D(startOffset.DotProduct(obb.AxisX), startOffset.DotProduct(obb.AxisY));
        var localEnd = new Point2D(endOffset.DotProduct(obb.AxisX), endOffset.DotProduct(obb.AxisY));
        var localBox = new Rect2D(-obb.ExtentX, -obb.ExtentY, obb.ExtentX, obb.ExtentY);
        return SegmentIntersectsAabb(localStart, localEnd, localBox);
    }

    /// <summary>
    /// Hit when the segment crosses or touches a polygon edge, has an endpoint or its midpoint
    /// inside, or, with clearance above Tol, passes within clearance of any edge.
    /// </summary>
    private static bool SegmentIntersectsConvexPolygon(
        Point2D a,
        Point2D b,
        Point2D[] polygon,
        double clearanceMm = 0.0)
    {
        for (var i = 0; i < polygon.Length; i++)
        {
            Point2D c = polygon[i];
            Point2D d = polygon[(i + 1) % polygon.Length];
            if (SegmentsIntersectInclusive(a, b, c, d))
                return true;
        }

        if (PointInConvexPolygon(a, polygon) || PointInConvexPolygon(b, polygon))
            return true;

        var mid = new Point2D((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        if (PointInConvexPolygon(mid, polygon))
            return true;

        // Clearance at or below Tol ends the test here, as SegmentIntersectsEntry relies on.
        if (clearanceMm <= Tol)
            return false;

        // Distances are compared squared to avoid square roots, with a small relative slack.
        double thresholdSquared = clearanceMm * clearanceMm;
        for (var i = 0; i < polygon.Length; i++)
        {
            Point2D polygonA = polygon[i];
            Point2D polygonB = polygon[(i + 1) % polygon.Length];
            if (SegmentSegmentDistanceSquared(a, b, polygonA, polygonB)
                <= thresholdSquared + 1e-12 * System.Math.Max(1.0, thresholdSquared))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Two non-crossing segments are closest at an endpoint of one of them, so the least of the
    /// four endpoint-to-segment distances is exact.
    /// </summary>
    private static double SegmentSegmentDistanceSquared(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        if (SegmentsIntersectInclusive(a, b, c, d))
            return 0.0;

        return System.Math.Min(
            System.Math.Min(
                PointSegmentDistanceSquared(a, c, d),
                PointSegmentDistanceSquared(b, c, d)),
            System.Math.Min(
                PointSegmentDistanceSquared(c, a, b),
                PointSegmentDistanceSquared(d, a, b)));
    }

    /// <summary>
    /// Squared distance to the nearest point of the segment, found by projecting and clamping the
    /// parameter to [0,1].
    /// </summary>
    private static double PointSegmentDistanceSquared(Point2D point, Point2D a, Point2D b)
    {
        Vector2D direction = b - a;
        double lengthSquared = direction.DotProduct(direction);
        // Zero-length segment: distance to its single point.
        if (lengthSquared <= 1e-24)
        {
            Vector2D delta = point - a;
            return delta.DotProduct(delta);
        }

        double parameter = (point - a).DotProduct(direction) / lengthSquared;
        parameter = Clamp01(parameter);
        Vector2D distance = point - (a + direction * parameter);
        return distance.DotProduct(distance);
    }

    /// <summary>
    /// Inclusive test: touching endpoints and collinear overlap both count, with 1e-12 slack on the
    /// parameters.
    /// </summary>
    private static bool SegmentsIntersectInclusive(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        Vector2D r = b - a;
        Vector2D s = d - c;
        double denom = Cross(r, s);
        Vector2D ac = c - a;
        if (System.Math.Abs(denom) <= 1e-15)
        {
            // Collinear overlap counts as intersection.
            if (System.Math.Abs(Cross(ac, r)) > Tol)
                return false;
            // A zero-length first segment has no direction to project onto, so it reports no hit.
            double rr = Dot(r, r);
            if (rr <= 1e-15)
                return false;
            // Parameters of c and d along a to b; the segments overlap where that range meets
            // [0,1].
            double t0 = Dot(ac, r) / rr;
            double t1 = (d - a).DotProduct(r) / rr;
            double lo = System.Math.Max(0.0, System.Math.Min(t0, t1));
            double hi = System.Math.Min(1.0, System.Math.Max(t0, t1));
            return lo <= hi + 1e-12;
        }

        // u and v are the fractions along a to b and along c to d where the lines cross; both must
        // lie in [0,1].
        double u = Cross(ac, s) / denom;
        double v = Cross(ac, r) / denom;
        return u >= -1e-12 && u <= 1.0 + 1e-12 && v >= -1e-12 && v <= 1.0 + 1e-12;
    }

    /// <summary>
    /// Inside when every clearly non-zero edge cross product has the same sign, which works for
    /// either winding. Crosses within Tol are ignored, so a point on an edge line does not decide
    /// the result; if all are ignored the result is false.
    /// </summary>
    private static bool PointInConvexPolygon(Point2D point, Point2D[] polygon)
    {
        int? sign = null;
        for (var i = 0; i < polygon.Length; i++)
        {
            Point2D a = polygon[i];
            Point2D b = polygon[(i + 1) % polygon.Length];
            double cross = Cross(b - a, point - a);
            if (System.Math.Abs(cross) <= Tol)
                continue;

            int current = cross > 0.0 ? 1 : -1;
            if (sign is null)
                sign = current;
            else if (sign.Value != current)
                return false;
        }

        return sign is not null;
    }

    private static double Dot(Vector2D a, Vector2D b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Z part of the 3D cross product: positive when b turns counter-clockwise from a.
    /// </summary>
    private static double Cross(Vector2D a, Vector2D b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Clamps a segment parameter to [0,1].
    /// </summary>
    private static double Clamp01(double u) => FrameworkCompatibility.Clamp(u, 0.0, 1.0);
}
