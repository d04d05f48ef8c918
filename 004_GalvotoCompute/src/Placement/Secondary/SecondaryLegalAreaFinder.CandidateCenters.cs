/*
 * Generates candidate centers for one secondary legal area in the host frame, then checks,
 * deduplicates, bounds and emits them. EmitCandidatesForArea first fills a reused scratch list
 * with seeds: boundary vertices, face corner and face-mid points, exact closest-point witnesses
 * for each exit offset and for each offset advanced by the minimum first leg, and copies of the
 * vertices nudged inward. It then walks that list in order. Repeats are dropped, points outside
 * the area or inside a forbidden original polygon are nudged, and points within tolerance of an
 * accepted one are rejected. Each survivor gets a leader lower bound and an outward distance
 * estimate, and the caller's pruning callback may skip it. The optional timing accumulator only
 * counts samples and stopwatch ticks per phase; it never changes which candidates are produced.
 */
using System.Diagnostics;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// Seed order matters because deduplication keeps the first occurrence, so a boundary vertex
    /// wins over an identical later event or witness sample and keeps its kind. The ref stableOrder
    /// carries across calls and is bumped for both emitted and bound-skipped candidates. The local
    /// order only counts candidates emitted from this area.
    /// </summary>
    private static void EmitCandidatesForArea(
        SecondaryLegalArea area,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        OBB host,
        HostOriginalPolygonIndex originalsHost,
        double minimumFirstLegMm,
        List<SecondaryCandidateCenter> candidates,
        ref int stableOrder,
        Func<double, bool>? shouldStopCandidate = null,
        CandidateGenerationTimingAccumulator? timing = null,
        Func<bool>? isSearchExpired = null)
    {
        using var candidateGenerationScope = SecondaryPlacementDiagnosticsLogger.BeginTiming(
            "secondary.search.candidate-generation");

        if (timing != null) {
            timing.AreasVisited++;
        }

        // The scratch list, dictionary and set are shared fields reused between calls. Each is
        // cleared first so samples from an earlier area cannot leak into this one.
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples = CandidateSampleScratch ??= new List<(Point2D, SecondaryCandidateCenterKind)>();
        samples.Clear();
        var polygon = area.BoundaryPolygonHostFrame;
        var boundaryBounds = GetPolygonBounds(polygon);
        // The outward axis is X when the side points outward along T, otherwise Y. The min, max
        // and span taken here on that axis are passed to EstimateOutwardDistance for every emitted
        // candidate.
        bool outwardAlongT = IsOutwardAlongT(area.Side);
        int outwardSign = OutwardSign(area.Side);
        double outwardMin = outwardAlongT ? boundaryBounds.MinX : boundaryBounds.MinY;
        double outwardMax = outwardAlongT ? boundaryBounds.MaxX : boundaryBounds.MaxY;
        double outwardSpan = outwardMax - outwardMin;
        var safeEdges = GetPreparedCandidateSegments(safeEdgesHost);
        // Stopwatch timestamps are only read when timing is requested; otherwise the start values
        // are 0 and never used.
        long seedStart = timing == null ? 0 : Stopwatch.GetTimestamp();

        foreach (var point in polygon)
            samples.Add((point, SecondaryCandidateCenterKind.Boundary));

        AddFaceSamples(samples, area, nearFace: true, SecondaryCandidateCenterKind.Event);
        AddFaceSamples(samples, area, nearFace: false, SecondaryCandidateCenterKind.Event);
        AddFaceMidSamples(samples, area, SecondaryCandidateCenterKind.Event);
        if (timing != null)
        {
            timing.SeedSamples += samples.Count;
            timing.SampleSeedTicks += Stopwatch.GetTimestamp() - seedStart;
        }

        // The list length is recorded before the exact solvers run, so the difference afterwards
        // is the number of witness samples they added.
        int exactSamplesStart = timing == null ? 0 : samples.Count;
        long exactCriticalPointStart = timing == null ? 0 : Stopwatch.GetTimestamp();
        AddExactClosestLeaderCenters(samples, area, exitOffsets, safeEdges, boundaryBounds);
        AddExactClosestElbowCenters(samples, area, exitOffsets, safeEdges, minimumFirstLegMm, boundaryBounds);
        if (timing != null) {
            timing.ExactSamples += samples.Count - exactSamplesStart;
            timing.ExactCriticalPointTicks += Stopwatch.GetTimestamp() - exactCriticalPointStart;
        }

        int interiorSamplesStart = timing == null ? 0 : samples.Count;
        long safeInteriorStart = timing == null ? 0 : Stopwatch.GetTimestamp();
        // A boundary vertex may fail the containment tests, so a copy moved toward the centroid is
        // also seeded as SafeInterior. Vertices that cannot be nudged validly add nothing here.
        foreach (var point in polygon) {
            if (TryNudgeByTolerance(area, originalsHost, boundaryBounds, point, out var nudged))
                samples.Add((nudged, SecondaryCandidateCenterKind.SafeInterior));
        }
        if (timing != null) {
            timing.InteriorSamples += samples.Count - interiorSamplesStart;
            timing.SafeInteriorTicks += Stopwatch.GetTimestamp() - safeInteriorStart;
            timing.SamplesGenerated += samples.Count;
        }
        long finalizationStart = timing == null ? 0 : Stopwatch.GetTimestamp();
        int emittedCount = 0;
        var acceptedByCell = AcceptedByCellScratch
            ??= new Dictionary<(long, long), List<Point2D>>();
        acceptedByCell.Clear();
        var seenSamples = SeenSampleScratch ??= new HashSet<Point2D>();
        seenSamples.Clear();
        foreach (var sample in samples)
        {
            var point = sample.Point;
            var kind = sample.Kind;
            // Expiry is checked before any work on a sample. Breaking leaves candidates already
            // appended in the caller's list, so a timed-out search yields a partial set rather
            // than none.
            if (isSearchExpired != null && isSearchExpired())
                break;

            // This first, cheap filter drops samples equal to a raw point already seen. It runs
            // before any nudging, so two different raw points that nudge to nearby spots are
            // caught later by the tolerance check.
            if (!seenSamples.Add(point)) {
                if (timing != null)
                    timing.RepeatedSamples++;
                continue;
            }

            long validationStart = timing == null ? 0 : Stopwatch.GetTimestamp();
            var candidatePoint = point;
            long areaCheckStart = timing == null ? 0 : Stopwatch.GetTimestamp();
            // The bounding-box test inside IsInsideLegalArea rejects far points before the polygon
            // test. The forbidden test below only runs for points inside the area.
            bool insideArea = IsInsideLegalArea(area, boundaryBounds, candidatePoint);
            if (timing != null) {
                timing.InitialAreaCheckTicks += Stopwatch.GetTimestamp() - areaCheckStart;
                if (!insideArea)
                    timing.OutsideAreaSamples++;
            }
            bool forbidden = false;
            if (insideArea) {
                long forbiddenCheckStart = timing == null ? 0 : Stopwatch.GetTimestamp();
                forbidden = IsForbiddenHost(originalsHost, candidatePoint);
                if (timing != null) {
                    timing.InitialForbiddenCheckTicks += Stopwatch.GetTimestamp() - forbiddenCheckStart;
                    if (forbidden)
                        timing.ForbiddenSamples++;
                }
            }
            // A point that is outside or forbidden gets one nudge attempt, and candidatePoint is
            // replaced by the nudged position. If no nudge is valid, the sample is counted invalid
            // and dropped, and its kind is never emitted.
            if (!insideArea || forbidden) {
                if (timing != null)
                    timing.NudgeAttempts++;
                long nudgeStart = timing == null ? 0 : Stopwatch.GetTimestamp();
                bool nudgeSucceeded = TryNudgeByTolerance(area, originalsHost, boundaryBounds, candidatePoint, out candidatePoint, timing);
                if (timing != null)
                    timing.NudgeTicks += Stopwatch.GetTimestamp() - nudgeStart;
                if (!nudgeSucceeded) {
                    if (timing != null) {
                        timing.InvalidSamples++;
                        timing.ValidationTicks += Stopwatch.GetTimestamp() - validationStart;
                    }
                    continue;
                }
                if (timing != null)
                    timing.NudgedSamples++;
            }

            // The end of validation becomes the start of deduplication. From here each phase's end
            // timestamp is reused as the next phase's start, so the tick buckets do not overlap.
            if (timing != null) {
                long validationEnd = Stopwatch.GetTimestamp();
                timing.ValidationTicks += validationEnd - validationStart;
                validationStart = validationEnd;
            }

            long deduplicationStart = validationStart;
            // Tolerance-based deduplication runs on the final, possibly nudged, point through a
            // grid of cells. It rejects near-duplicates that the exact seenSamples check cannot
            // catch.
            if (HasAcceptedCandidateWithinTolerance(acceptedByCell, candidatePoint)) {
                if (timing != null) {
                    timing.DuplicateSamples++;
                    timing.DeduplicationTicks += Stopwatch.GetTimestamp() - deduplicationStart;
                }
                continue;
            }
            // The point is registered in the grid before pruning, so a candidate skipped by the
            // bound still blocks later near-duplicates of itself.
            int order = emittedCount++;
            AddAcceptedCandidateToCell(acceptedByCell, candidatePoint);
            if (timing != null) {
                long deduplicationEnd = Stopwatch.GetTimestamp();
                timing.DeduplicationTicks += deduplicationEnd - deduplicationStart;
                deduplicationStart = deduplicationEnd;
            }

            // This lower bound on leader length from this point, given the exit offsets and safe
            // edges, is both the pruning input and a stored field of the candidate.
            double leaderBound = ComputePointLeaderLowerBound(
                candidatePoint,
                exitOffsets,
                safeEdges);
            if (timing != null) {
                long leaderBoundEnd = Stopwatch.GetTimestamp();
                timing.PointLeaderBoundTicks += leaderBoundEnd - deduplicationStart;
                deduplicationStart = leaderBoundEnd;
            }
            // When the caller's predicate says the bound cannot beat what it already has, the
            // candidate is skipped. stableOrder still advances, so later candidates get the same
            // stable order whether or not earlier ones were pruned.
            if (shouldStopCandidate != null && shouldStopCandidate(leaderBound))
            {
                stableOrder++;
                timing?.IncrementBoundSkip();
                if (timing != null)
                    timing.EmissionTicks += Stopwatch.GetTimestamp() - deduplicationStart;
                continue;
            }

            // The candidate keeps both the world position from ToWorld and the host-frame point,
            // along with side, area index, stable and local order, outward estimate, bound and
            // seed kind.
            candidates.Add(new SecondaryCandidateCenter(
                ToWorld(host, candidatePoint), candidatePoint,
                area.Side, area.AreaIndex, stableOrder++,
                order,
                EstimateOutwardDistance(
                    area, candidatePoint, outwardAlongT, outwardSign,
                    outwardMin, outwardMax, outwardSpan),
                leaderBound,
                kind));
            if (timing != null) {
                long end = Stopwatch.GetTimestamp();
                timing.EmittedCandidates++;
                timing.EmissionTicks += end - deduplicationStart;
            }
        }
        if (timing != null)
            timing.FinalizationTicks += Stopwatch.GetTimestamp() - finalizationStart;
    }

    /// <summary>
    /// Runs the offset solver once per exit. An area boundary with fewer than two vertices has no
    /// segments, so no witnesses are added.
    /// </summary>
    private static void AddExactClosestLeaderCenters(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        SecondaryLegalArea area,
        ExitOffsets exits,
        IReadOnlyList<CandidateSegment> safeEdges,
        PolygonBounds boundaryBounds)
    {
        var boundary = area.BoundaryPolygonHostFrame;
        if (boundary.Count < 2)
            return;

        foreach (var exit in exits.Exits)
            AddExactClosestLeaderCentersForOffset(
                samples, boundary, exit.OffsetHost, safeEdges, boundaryBounds);
    }

    /// <summary>
    /// A center c with exit offset e places its exit at c + e, so the reachable exit points form
    /// the legal boundary shifted by e. Closest points between that shifted boundary and each safe
    /// edge are the critical exits. Subtracting e maps each one back to a candidate center.
    /// </summary>
    private static void AddExactClosestLeaderCentersForOffset(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        IReadOnlyList<Point2D> boundary,
        Point2D exit,
        IReadOnlyList<CandidateSegment> safeEdges,
        PolygonBounds boundaryBounds)
    {
        // Segment i joins vertex i to vertex i+1, with the modulo adding the closing edge from the
        // last vertex back to the first.
        var legalBoundarySegments = new CandidateSegment[boundary.Count];
        for (int i = 0; i < boundary.Count; i++)
        {
            var segStart = new Point2D(boundary[i].X + exit.X, boundary[i].Y + exit.Y);
            var segEnd = new Point2D(
                boundary[(i + 1) % boundary.Count].X + exit.X,
                boundary[(i + 1) % boundary.Count].Y + exit.Y);
            legalBoundarySegments[i] = new CandidateSegment(segStart, segEnd);
        }

        // With no safe edges, the sample is the boundary point nearest to -e, which is the center
        // whose exit c + e lies closest to the host origin. For example, e = (2, 0) projects the
        // target (-2, 0) onto the boundary.
        if (safeEdges.Count == 0)
        {
            var projectionTarget = new Point2D(-exit.X, -exit.Y);
            samples.Add((
                ClosestPointOnPolygon(boundary, projectionTarget),
                SecondaryCandidateCenterKind.HostEdgeProjection));
            return;
        }

        foreach (var edge in safeEdges)
        {
            for (int boundaryIndex = 0; boundaryIndex < legalBoundarySegments.Length; boundaryIndex++)
            {
                var boundarySegment = legalBoundarySegments[boundaryIndex];
                var boundaryStart = boundarySegment.Start;
                var boundaryEnd = boundarySegment.End;
                // Closest points that land exactly on a shifted segment endpoint are skipped,
                // because shifting them back gives a boundary vertex that was already seeded.
                var boundaryToEdgeStart = ClosestPointOnSegment(boundarySegment, edge.Start);
                var boundaryToEdgeEnd = ClosestPointOnSegment(boundarySegment, edge.End);
                if (!IsSegmentEndpoint(boundaryToEdgeStart, boundaryStart, boundaryEnd))
                    AddInvertedBoundaryCenter(samples, boundaryToEdgeStart, exit);
                if (!IsSegmentEndpoint(boundaryToEdgeEnd, boundaryStart, boundaryEnd))
                    AddInvertedBoundaryCenter(samples, boundaryToEdgeEnd, exit);

                // Closest points on the safe edge to the shifted segment ends are exit positions
                // that need not lie on the shifted boundary. AddInvertedExitCenter therefore
                // projects the recovered center back onto the legal boundary.
                var edgeToBoundaryStart = ClosestPointOnSegment(edge, boundaryStart);
                var edgeToBoundaryEnd = ClosestPointOnSegment(edge, boundaryEnd);
                AddInvertedExitCenter(samples, edgeToBoundaryStart, exit, boundary, boundaryBounds);
                AddInvertedExitCenter(samples, edgeToBoundaryEnd, exit, boundary, boundaryBounds);

                // The mutual closest pair between the two segments is only used when the solver
                // reports one and the boundary side of the pair is not a segment endpoint.
                if (TryClosestPointsBetweenSegments(
                        boundarySegment, edge, out var boundaryPoint, out var edgePoint) &&
                    !IsSegmentEndpoint(boundaryPoint, boundaryStart, boundaryEnd))
                {
                    AddInvertedBoundaryCenter(samples, boundaryPoint, exit);
                }
            }

            // The safe edge's own endpoints are also tried as exit positions, once per edge rather
            // than once per boundary segment.
            AddInvertedExitCenter(samples, edge.Start, exit, boundary, boundaryBounds);
            AddInvertedExitCenter(samples, edge.End, exit, boundary, boundaryBounds);
        }
    }

    private static void AddExactClosestElbowCenters(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        SecondaryLegalArea area,
        ExitOffsets exitOffsets,
        IReadOnlyList<CandidateSegment> safeEdges,
        double minimumFirstLegMm,
        PolygonBounds boundaryBounds)
    {
        var boundary = area.BoundaryPolygonHostFrame;
        if (boundary.Count < 2)
            return;

        // The elbow point is where the first leg ends and the second leg begins.
        // It lives at exit + outward * minimumFirstLeg. Advancing each exit
        // offset by the minimum first leg reuses the leader solver for the
        // elbow point without needing another coordinate system.
        foreach (var exit in exitOffsets.Exits)
        {
            // For example, offset (1, 0), outward (0, 1) and a minimum first leg of 5 give an
            // advanced exit of (1, 5).
            var advancedExit = new Point2D(
                exit.OffsetHost.X + exit.OutwardHost.X * minimumFirstLegMm,
                exit.OffsetHost.Y + exit.OutwardHost.Y * minimumFirstLegMm);
            AddExactClosestLeaderCentersForOffset(
                samples, boundary, advancedExit, safeEdges, boundaryBounds);
        }
    }

    private static void AddInvertedBoundaryCenter(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        Point2D exitPointHost,
        Point2D exitOffsetHost)
    {
        // Closest witness pairs are solved in the offset/legal-boundary frame.
        // The returned boundary point is a projected witness, not a direct
        // candidate center. Recover the candidate center by subtracting the
        // chosen exit offset.
        samples.Add((
            new Point2D(exitPointHost.X - exitOffsetHost.X, exitPointHost.Y - exitOffsetHost.Y),
            SecondaryCandidateCenterKind.HostEdgeProjection));
    }

    /// <summary>
    /// Uses exact equality, which fits closest-point results clamped onto a segment end, where the
    /// returned point equals that end.
    /// </summary>
    private static bool IsSegmentEndpoint(Point2D point, Point2D start, Point2D end)
    {
        return point == start || point == end;
    }

    /// <summary>
    /// Unlike AddInvertedBoundaryCenter, the center recovered from an arbitrary exit position can
    /// fall off the area. It is projected onto the legal boundary before being seeded.
    /// </summary>
    private static void AddInvertedExitCenter(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        Point2D exitPointHost,
        Point2D exitOffsetHost,
        IReadOnlyList<Point2D> legalBoundary,
        PolygonBounds boundaryBounds)
    {
        var centerHost = new Point2D(
            exitPointHost.X - exitOffsetHost.X,
            exitPointHost.Y - exitOffsetHost.Y);
        centerHost = ProjectToLegalBoundary(legalBoundary, centerHost, boundaryBounds);
        samples.Add((centerHost, SecondaryCandidateCenterKind.HostEdgeProjection));
    }

    /// <summary>
    /// Adds the two corners of one face: the near face or the far face along the outward axis. For
    /// a positive outward sign the near face is the smallest outward coordinate; for a negative
    /// sign it is the largest. For example, with outward along X and positive, and vertex X
    /// spanning 10 to 30, the near face is 10 and the far face is 30. Cross limits come from the
    /// near or far part of the area's cross interval.
    /// </summary>
    private static void AddFaceSamples(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        SecondaryLegalArea area,
        bool nearFace,
        SecondaryCandidateCenterKind kind)
    {
        bool outwardAlongT = IsOutwardAlongT(area.Side);
        int outwardSign = OutwardSign(area.Side);
        var polygon = area.BoundaryPolygonHostFrame;
        double fixedOutward = nearFace
            ? (outwardAlongT
                ? (outwardSign > 0 ? polygon.Min(p => p.X) : polygon.Max(p => p.X))
                : (outwardSign > 0 ? polygon.Min(p => p.Y) : polygon.Max(p => p.Y)))
            : (outwardAlongT
                ? (outwardSign > 0 ? polygon.Max(p => p.X) : polygon.Min(p => p.X))
                : (outwardSign > 0 ? polygon.Max(p => p.Y) : polygon.Min(p => p.Y)));
        var crossInterval = area.CrossInterval;
        double crossLo = nearFace ? crossInterval.CrossLoNear : crossInterval.CrossLoFar;
        double crossHi = nearFace ? crossInterval.CrossHiNear : crossInterval.CrossHiFar;

        samples.Add((Pack(outwardAlongT, fixedOutward, crossLo), kind));
        samples.Add((Pack(outwardAlongT, fixedOutward, crossHi), kind));
    }

    /// <summary>
    /// Adds three points: the near face at the middle of its cross interval, the far face at the
    /// middle of its interval, and a central point halfway between both in outward and cross terms.
    /// </summary>
    private static void AddFaceMidSamples(
        List<(Point2D Point, SecondaryCandidateCenterKind Kind)> samples,
        SecondaryLegalArea area,
        SecondaryCandidateCenterKind kind)
    {
        bool outwardAlongT = IsOutwardAlongT(area.Side);
        int outwardSign = OutwardSign(area.Side);
        var polygon = area.BoundaryPolygonHostFrame;
        // Here outwardMin and outwardMax mean the near and far faces, not the numeric minimum and
        // maximum. With a negative sign, outwardMin is the largest coordinate.
        var outwardMin = outwardAlongT
            ? (outwardSign > 0 ? polygon.Min(p => p.X) : polygon.Max(p => p.X))
            : (outwardSign > 0 ? polygon.Min(p => p.Y) : polygon.Max(p => p.Y));
        var outwardMax = outwardAlongT
            ? (outwardSign > 0 ? polygon.Max(p => p.X) : polygon.Min(p => p.X))
            : (outwardSign > 0 ? polygon.Max(p => p.Y) : polygon.Min(p => p.Y));
        var outwardMid = 0.5 * (outwardMin + outwardMax);
        var crossInterval = area.CrossInterval;
        var crossLoMid = 0.5 * (crossInterval.CrossLoNear + crossInterval.CrossHiNear);
        var crossHiMid = 0.5 * (crossInterval.CrossLoFar + crossInterval.CrossHiFar);
        var crossMid = 0.5 * (crossLoMid + crossHiMid);

        samples.Add((Pack(outwardAlongT, outwardMin, crossLoMid), kind));
        samples.Add((Pack(outwardAlongT, outwardMax, crossHiMid), kind));
        samples.Add((Pack(outwardAlongT, outwardMid, crossMid), kind));
    }

    /// <summary>
    /// Nudges a point slightly toward the centroid of the legal area (first by
    /// the tolerance, then by twice that). When the point already sits on the
    /// centroid, the four axis directions are tried instead. A nudge is only
    /// accepted if it lands inside the legal area and outside every forbidden
    /// region; otherwise the candidate is dropped.
    /// </summary>
    private static bool TryNudgeByTolerance(
        SecondaryLegalArea area,
        HostOriginalPolygonIndex originalsHost,
        PolygonBounds boundaryBounds,
        Point2D point,
        out Point2D nudged,
        CandidateGenerationTimingAccumulator? timing = null)
    {
        var centroid = Centroid(area.BoundaryPolygonHostFrame);
        var toCentroid = new Vector2D(centroid.X - point.X, centroid.Y - point.Y);
        double centroidLength = toCentroid.Length;
        Vector2D direction;
        // Within 0.0025 of the centroid the direction toward it is not used. The four unit axis
        // directions are probed instead, each by Tol, in the order +X, -X, +Y, -Y, stopping at the
        // first valid one.
        if (centroidLength <= 0.0025)
        {
            var axisOptions = new[]
            {
                new Vector2D(1, 0), new Vector2D(-1, 0),
                new Vector2D(0, 1), new Vector2D(0, -1)
            };
            foreach (var axis in axisOptions)
            {
                nudged = new Point2D(point.X + axis.X * Tol, point.Y + axis.Y * Tol);
                if (IsValidNudge(area, originalsHost, boundaryBounds, nudged, timing))
                    return true;
            }
            nudged = default;
            return false;
        }
        // Normalising toCentroid makes the step length exactly Tol, whatever the point's distance
        // from the centroid.
        direction = toCentroid / centroidLength;
        nudged = new Point2D(point.X + direction.X * Tol, point.Y + direction.Y * Tol);
        if (IsValidNudge(area, originalsHost, boundaryBounds, nudged, timing))
            return true;
        // The second probe moves a fixed 0.02 along the same direction. If it also fails, nudged
        // is reset to default and false is returned.
        nudged = new Point2D(point.X + direction.X * 0.02, point.Y + direction.Y * 0.02);
        if (IsValidNudge(area, originalsHost, boundaryBounds, nudged, timing))
            return true;
        nudged = default;
        return false;
    }

    /// <summary>
    /// The area check runs first and the forbidden-region check only when the point is inside.
    /// Every call counts as one probe in timing, whatever the result.
    /// </summary>
    private static bool IsValidNudge(
        SecondaryLegalArea area,
        HostOriginalPolygonIndex originalsHost,
        PolygonBounds boundaryBounds,
        Point2D point,
        CandidateGenerationTimingAccumulator? timing)
    {
        long start = timing == null ? 0 : Stopwatch.GetTimestamp();
        bool insideArea = IsInsideLegalArea(area, boundaryBounds, point);
        if (timing != null) {
            timing.NudgeProbes++;
            timing.NudgeAreaCheckTicks += Stopwatch.GetTimestamp() - start;
        }
        if (!insideArea)
            return false;
        start = timing == null ? 0 : Stopwatch.GetTimestamp();
        bool forbidden = IsForbiddenHost(originalsHost, point);
        if (timing != null)
            timing.NudgeForbiddenCheckTicks += Stopwatch.GetTimestamp() - start;
        return !forbidden;
    }

    /// <summary>
    /// A host point is forbidden when the index of original polygons reports containing it.
    /// </summary>
    private static bool IsForbiddenHost(HostOriginalPolygonIndex originalsHost, Point2D hostPoint)
    {
        return originalsHost.Contains(hostPoint);
    }

    /// <summary>
    /// Points more than Tol outside the area's bounding box are rejected before the full polygon
    /// test. The box is widened by Tol so near-boundary points still reach that test.
    /// </summary>
    private static bool IsInsideLegalArea(
        SecondaryLegalArea area,
        PolygonBounds boundaryBounds,
        Point2D hostPoint)
    {
        if (hostPoint.X < boundaryBounds.MinX - Tol || hostPoint.X > boundaryBounds.MaxX + Tol ||
            hostPoint.Y < boundaryBounds.MinY - Tol || hostPoint.Y > boundaryBounds.MaxY + Tol)
            return false;
        return ContainsSimplePolygon(area.BoundaryPolygonHostFrame, hostPoint);
    }

    /// <summary>
    /// Checks the turn sign at each vertex. Cross products within 0.0001 of zero are treated as
    /// straight and ignored. Mixed signs return false, and so does a polygon with no clear turn,
    /// including an empty list.
    /// </summary>
    private static bool IsConvexPolygon(IReadOnlyList<Point2D> polygon)
    {
        bool hasPositive = false;
        bool hasNegative = false;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[(i + polygon.Count - 1) % polygon.Count];
            var b = polygon[i];
            var c = polygon[(i + 1) % polygon.Count];
            double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            if (cross > 0.0001)
                hasPositive = true;
            else if (cross < -0.0001)
                hasNegative = true;
            if (hasPositive && hasNegative)
                return false;
        }
        return hasPositive || hasNegative;
    }

    /// <summary>
    /// Tests which side of each edge the point lies on, with a tolerance scaled by the edge's L1
    /// length plus one. Near-edge points are ignored, so boundary points count as inside. Either
    /// winding works, but fewer than three vertices returns false. For example, the unit square
    /// (0,0), (1,0), (1,1), (0,1) with point (0.5, 0.5) gives 0.5 on the first edge and positive
    /// values on all others, so the result is true.
    /// </summary>
    private static bool ContainsConvexPolygon(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        if (polygon.Count < 3)
            return false;

        bool hasPositive = false;
        bool hasNegative = false;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            double cross = (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
            double scale = Tol * (System.Math.Abs(b.X - a.X) + System.Math.Abs(b.Y - a.Y) + 1.0);
            if (cross > scale)
                hasPositive = true;
            else if (cross < -scale)
                hasNegative = true;

            if (hasPositive && hasNegative)
                return false;
        }
        return hasPositive || hasNegative;
    }

    /// <summary>
    /// Maps the point's position on the outward axis linearly onto the area's outward distance
    /// range. For example, outward along X and positive, min 10, max 30, point X 15 gives t = 0.25;
    /// with Lo 2 and Hi 10 the result is 2 + 0.25 * 8 = 4.
    /// </summary>
    private static double EstimateOutwardDistance(
        SecondaryLegalArea area,
        Point2D hostPoint,
        bool outwardAlongT,
        int outwardSign,
        double outwardMin,
        double outwardMax,
        double outwardSpan)
    {
        // A zero or sub-tolerance span would divide by almost nothing, so the low distance is
        // returned instead.
        if (outwardSpan <= Tol)
            return area.OutwardDistanceLoMm;
        double outwardValue = outwardAlongT ? hostPoint.X : hostPoint.Y;
        // With a negative outward sign, t is measured from the maximum, so the near face still
        // maps to t = 0.
        double t = outwardSign > 0
            ? (outwardValue - outwardMin) / outwardSpan
            : (outwardMax - outwardValue) / outwardSpan;
        // Clamping keeps points nudged slightly past a face within the Lo to Hi range.
        t = FrameworkCompatibility.Clamp(t, 0, 1);
        return area.OutwardDistanceLoMm + t *
            (area.OutwardDistanceHiMm - area.OutwardDistanceLoMm);
    }
}
