/*
 * Searches for a leader route that avoids tags that are already placed, for a case where a
 * baseline leader route runs into them. While it searches, it also collects candidate group
 * centers where the group could be moved when a route is blocked. Find and FindForNativeTag each
 * turn their subject into exit candidates, and both then call FindCore. FindCore queries the tags
 * near the exits and safe edges, caches their corners, and finds which tags block the baseline. It
 * first tries routes that keep the baseline's start and end and only change the first-leg length.
 * It then tries straight and elbow routes from starts slid along every exit to every safe edge.
 * Blocked candidates add relocation centers from their blockers' corners, and clear candidates
 * compete through TryImprove. The search deadline is checked throughout, and two thread-static
 * scratch lists are shared by the tag queries.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Secondary;

using Math = System.Math;

/// <summary>
/// Secondary-only leader adaptation for the complete leader erase window of another
/// already-placed tag. This lives on the leader side: tags remain rigid, and the
/// surviving tail may relocate when the leader has no legal route.
/// </summary>
internal static class SecondaryLeaderTagClearanceRouter
{
    /// <summary>
    /// Distance tolerance used for deduplicating points, scalars and routes, for the minimum tag
    /// padding, and for ignoring near-zero relocation offsets.
    /// </summary>
    private const double Tol = 0.01;
    /// <summary>
    /// Per-thread scratch list that QueryAnnotationsInto refills on every segment or route query.
    /// Callers must finish using its contents before the next query on the same thread.
    /// </summary>
    [ThreadStatic]
    private static List<SpatialEntry>? NearbyAnnotationsScratch;
    /// <summary>
    /// Per-thread list holding the tags that block the minimal route's second segment inside
    /// BuildElbowRouteCandidates. It is cleared at the start of each call.
    /// </summary>
    [ThreadStatic]
    private static List<PreparedTag>? SecondBlockersScratch;

    /// <summary>
    /// Builds exits from the rigid layout's oriented group bounds, so each exit has a real tangent
    /// span for sliding starts. It then runs the full search with no deadline or length bounds.
    /// </summary>
    internal static SecondaryLeaderTagClearanceResult Find(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        SecondaryCustomLeaderRoute baselineRoute,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides,
        double leaderTagClearanceMm = 0d)
    {
        Guard.ThrowIfNull(layout);
        var exits = BuildExitCandidates(layout, groupCenter, visualFrame, attachmentSides);
        return FindCore(exits, groupCenter, safeEdges, spatialIndex, baselineRoute, minimumFirstLegMm, leaderTagClearanceMm, TagClearanceSearchBounds.Unbounded);
    }

    /// <summary>
    /// Variant for a single tag: each exit gets a tangent equal to its outward direction rotated 90
    /// degrees counter-clockwise and a tangent span of zero. As a result, BuildStartCandidates only
    /// ever tries the exit midpoint. Bounds default to unbounded when null.
    /// </summary>
    internal static SecondaryLeaderTagClearanceResult FindForNativeTag(
        LeaderExitSubject subject,
        Point2D center,
        IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        SecondaryCustomLeaderRoute baselineRoute,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides,
        double leaderTagClearanceMm = 0d,
        TagClearanceSearchBounds? bounds = null)
    {
        var exits = SecondaryLeaderExitGeometry.Resolve(subject, visualFrame, attachmentSides)
            .Select(exit => new ExitCandidate(exit.Side, center + exit.Offset, exit.Outward, exit.Outward.Rotate90CCW(), 0d)).ToList();
        return FindCore(exits, center, safeEdges, spatialIndex, baselineRoute, minimumFirstLegMm, leaderTagClearanceMm, bounds ?? TagClearanceSearchBounds.Unbounded);
    }

    /// <summary>
    /// Returns a result holding a route (or null), the relocation centers, and whether the deadline
    /// stopped the search. The route is the baseline itself when nothing blocks it, the best clear
    /// alternative otherwise, and null when none is found.
    /// </summary>
    private static SecondaryLeaderTagClearanceResult FindCore(
        List<ExitCandidate> exits,
        Point2D groupCenter,
        IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        SecondaryCustomLeaderRoute baselineRoute,
        double minimumFirstLegMm,
        double leaderTagClearanceMm,
        TagClearanceSearchBounds bounds)
    {
        Guard.ThrowIfNull(safeEdges);
        Guard.ThrowIfNull(spatialIndex);
        Guard.ThrowIfNull(baselineRoute);
        ValidateTagClearance(leaderTagClearanceMm);
        // An already expired deadline returns no route at all, not the baseline, with the flag
        // set.
        if (bounds.Deadline.IsExpired) return new SecondaryLeaderTagClearanceResult(null, Array.Empty<Point2D>(), true);

        // Padding never drops below Tol. A clearance of 0 gives 0.01 mm, and a clearance of 0.5
        // gives 0.5 mm.
        var tagPaddingMm = Math.Max(Tol, leaderTagClearanceMm);
        // Margin used to place sample values just past tag corners. A clearance of 0.5 gives 0.52,
        // while a clearance of 0 or exactly 0.01 gives 0.02.
        var witnessMarginMm = leaderTagClearanceMm > Tol ? leaderTagClearanceMm + 0.02 : 0.02;
        var relocationCenters = new List<Point2D>();
        // With no safe edges there is nothing to route to, so the result has no route rather than
        // the baseline.
        if (safeEdges.Count == 0)
        {
            return new SecondaryLeaderTagClearanceResult(null, relocationCenters, false);
        }

        // A single window query up front gathers the tags near every exit and edge. These become
        // the pool for baseline blockers and for the prepared-corner cache.
        IReadOnlyList<SpatialEntry> allCandidates = SelectRelevantTags(exits, safeEdges, spatialIndex, tagPaddingMm);
        if (bounds.Deadline.IsExpired) return new SecondaryLeaderTagClearanceResult(null, relocationCenters, true);
        if (allCandidates.Count == 0)
        {
            // No tags near the search area means the baseline cannot be blocked, so it is returned
            // unchanged.
            return new SecondaryLeaderTagClearanceResult(baselineRoute, relocationCenters, false);
        }

        var preparedCandidates = PrepareTagGeometry(allCandidates, tagPaddingMm);
        if (bounds.Deadline.IsExpired) return new SecondaryLeaderTagClearanceResult(null, relocationCenters, true);
        // Cache from entry to prepared corners. GetOrPrepareTag later adds to it any tag that a
        // route query finds outside the initial window.
        var preparedByEntry = new Dictionary<SpatialEntry, PreparedTag>(preparedCandidates.Count);
        foreach (var prepared in preparedCandidates)
        {
            preparedByEntry[prepared.Entry] = prepared;
        }

        // Tags hit by the baseline route drive both sampling functions: their corner projections
        // become the candidate start offsets and first-leg lengths.
        var baselineBlockers = new List<PreparedTag>();
        foreach (var tag in preparedCandidates)
        {
            if (bounds.Deadline.IsExpired) return new SecondaryLeaderTagClearanceResult(null, relocationCenters, true);
            if (LeaderRouter.RouteIntersectsFixedTag(baselineRoute, tag.Entry, tagPaddingMm))
                baselineBlockers.Add(tag);
        }
        if (baselineBlockers.Count == 0)
        {
            // The baseline already clears every nearby tag, so it wins and no alternative search
            // is run.
            return new SecondaryLeaderTagClearanceResult(baselineRoute, relocationCenters, false);
        }

        // Best clear candidate found so far. It is returned even when the deadline stops the
        // search partway.
        SecondaryCustomLeaderRoute? bestClearRoute = null;
        SecondaryLeaderTagClearanceResult StoppedAtDeadline() =>
            new(bestClearRoute, relocationCenters, true);

        // Reused by every route check. It is cleared inside CollectIntersectingTags, and
        // AddRelocationCenters reads it right after being filled.
        var secondBlockers = new List<PreparedTag>();
        // First pass: keep the baseline start point and its exit side, vary only the first-leg
        // length, and aim back at the baseline end point.
        foreach (var exit in exits)
        {
            if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
            if (exit.Side != baselineRoute.ExitSide) continue;
            // A zero-length edge at the baseline end, so every elbow route in this pass must end
            // at the same point as the baseline.
            var baselineEndEdge = new SafeEdge(baselineRoute.EndPoint, baselineRoute.EndPoint);
            var firstLegCandidates = BuildFirstLegCandidates(
                baselineRoute.StartPoint,
                exit.Outward,
                safeEdges,
                baselineBlockers,
                minimumFirstLegMm,
                witnessMarginMm,
                bounds.Deadline);
            // Tracks which tags have already emitted relocation centers for this exit, so a tag
            // that blocks many candidates contributes its corners once.
            var emittedWitnesses = new HashSet<SpatialEntry>();
            var firstLegBlockers = new List<PreparedTag>();
            foreach (var firstLegMm in firstLegCandidates)
            {
                if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                // When the first leg itself hits a tag, no elbow from that leg length can help:
                // witnesses are recorded and the leg length is skipped.
                if (CollectIntersectingSegmentTags(
                        baselineRoute.StartPoint,
                        baselineRoute.StartPoint + exit.Outward * firstLegMm,
                        spatialIndex,
                        preparedByEntry,
                        firstLegBlockers,
                        tagPaddingMm))
                {
                    AddRelocationCenters(relocationCenters, groupCenter, exit, firstLegBlockers, emittedWitnesses, witnessMarginMm);
                    continue;
                }

                foreach (var candidateRoute in BuildElbowRouteCandidates(
                             exit.Side,
                             baselineRoute.StartPoint,
                             exit.Outward,
                             baselineEndEdge,
                             firstLegMm,
                             spatialIndex,
                             preparedByEntry,
                             tagPaddingMm,
                             bounds.Deadline))
                {
                    if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                    if (CollectIntersectingTags(candidateRoute, spatialIndex, preparedByEntry, secondBlockers, tagPaddingMm))
                    {
                        AddRelocationCenters(relocationCenters, groupCenter, exit, secondBlockers, emittedWitnesses, witnessMarginMm);
                        continue;
                    }

                    // A clear route that is no longer than the allowed maximum competes on
                    // priority first and length second.
                    TryImprove(ref bestClearRoute, candidateRoute, baselineRoute, bounds.MaxRouteLengthMm);
                }
            }
        }

        // Second pass: every exit, starts slid along the exit tangent, and every safe edge as a
        // target, with straight routes as well as elbow routes.
        foreach (var exit in exits)
        {
            if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
            var startCandidates = BuildStartCandidates(exit, baselineBlockers, witnessMarginMm, bounds.Deadline);
            // Leg lengths are projected from the exit midpoint, not from each slid start. Since
            // starts only move along the tangent, each corner's outward projection is the same for
            // every start on that exit.
            var firstLegCandidates = BuildFirstLegCandidates(
                exit.Midpoint,
                exit.Outward,
                safeEdges,
                baselineBlockers,
                minimumFirstLegMm,
                witnessMarginMm,
                bounds.Deadline);
            foreach (var start in startCandidates)
            {
                if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                var emittedWitnesses = new HashSet<SpatialEntry>();
                // One slot per first-leg length, filled before the edge loop so that each leg
                // segment is queried once per start rather than once per edge. A null slot means
                // the leg is clear.
                var firstLegBlockers = new List<IReadOnlyList<PreparedTag>?>(firstLegCandidates.Count);
                var firstLegBuffer = new List<PreparedTag>();
                foreach (var firstLegMm in firstLegCandidates)
                {
                    if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                    var end = start + exit.Outward * firstLegMm;
                    // The buffer is reused across leg lengths, so a blocked leg stores a copy of
                    // its blockers; without the copy, every slot would alias the last query's
                    // results.
                    firstLegBlockers.Add(CollectIntersectingSegmentTags(
                        start,
                        end,
                        spatialIndex,
                        preparedByEntry,
                        firstLegBuffer,
                        tagPaddingMm)
                        ? firstLegBuffer.ToArray()
                        : null);
                }

                foreach (var edge in safeEdges)
                {
                    if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                    // A straight route from this start to the edge is tried before the elbows
                    // whenever LeaderRouter offers one. Blocked and clear straight routes are
                    // handled the same way as elbows.
                    var straight = LeaderRouter.FindStraightOnEdgeForTagAvoidance(exit.Side, start, exit.Outward, edge);
                    if (straight is not null)
                    {
                        if (CollectIntersectingTags(straight, spatialIndex, preparedByEntry, secondBlockers, tagPaddingMm))
                        {
                            AddRelocationCenters(relocationCenters, groupCenter, exit, secondBlockers, emittedWitnesses, witnessMarginMm);
                        }
                        else
                        {
                            TryImprove(ref bestClearRoute, straight, baselineRoute, bounds.MaxRouteLengthMm);
                        }
                    }

                    for (var firstLegIndex = 0; firstLegIndex < firstLegCandidates.Count; firstLegIndex++)
                    {
                        if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                        var sharedBlockers = firstLegBlockers[firstLegIndex];
                        if (sharedBlockers is not null)
                        {
                            // A blocked first leg rules out every elbow at that length for this
                            // edge, so only its witnesses are recorded.
                            AddRelocationCenters(relocationCenters, groupCenter, exit, sharedBlockers, emittedWitnesses, witnessMarginMm);
                            continue;
                        }

                        foreach (var candidateRoute in BuildElbowRouteCandidates(
                                     exit.Side,
                                     start,
                                     exit.Outward,
                                     edge,
                                     firstLegCandidates[firstLegIndex],
                                     spatialIndex,
                                     preparedByEntry,
                                     tagPaddingMm,
                                     bounds.Deadline))
                        {
                            if (bounds.Deadline.IsExpired) return StoppedAtDeadline();
                            if (CollectIntersectingTags(candidateRoute, spatialIndex, preparedByEntry, secondBlockers, tagPaddingMm))
                            {
                                AddRelocationCenters(relocationCenters, groupCenter, exit, secondBlockers, emittedWitnesses, witnessMarginMm);
                                continue;
                            }

                            TryImprove(ref bestClearRoute, candidateRoute, baselineRoute, bounds.MaxRouteLengthMm);
                        }
                    }
                }
            }
        }

        // Normal completion still reports whether the deadline had passed by the end.
        return new SecondaryLeaderTagClearanceResult(
            bestClearRoute,
            relocationCenters,
            bounds.Deadline.IsExpired);
    }

    /// <summary>
    /// Uses the layout's exact oriented box to give each logical exit a tangent axis and a half
    /// span. Degenerate box axes fall back to the world X axis and its perpendicular.
    /// </summary>
    private static List<ExitCandidate> BuildExitCandidates(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        var bounds = layout.RelativeGroupBounds.ExactBox;
        var logicalExits = SecondaryLeaderExitGeometry.Resolve(layout, visualFrame, attachmentSides);
        var axisX = NormalizeOrFallback(bounds.AxisX, new Vector2D(1, 0));
        var axisY = NormalizeOrFallback(bounds.AxisY, axisX.Rotate90CCW());
        var exits = new List<ExitCandidate>(logicalExits.Count);
        foreach (var logicalExit in logicalExits)
        {
            AddExit(exits, logicalExit.Side, groupCenter, bounds, logicalExit.Offset, logicalExit.Outward, axisX, axisY);
        }

        return exits;
    }

    /// <summary>
    /// Picks the tangent as the box axis that the outward direction is not aligned with. For
    /// example, outward (1,0) with axisX (1,0) has dot products 1 against 0, so the tangent is
    /// axisY and the span is ExtentY; at 45 degrees the tie also picks Y.
    /// </summary>
    private static void AddExit(
        List<ExitCandidate> output,
        SecondaryLeaderExitSide side,
        Point2D groupCenter,
        OBB groupBounds,
        Vector2D offset,
        Vector2D outward,
        Vector2D axisX,
        Vector2D axisY)
    {
        outward = NormalizeOrFallback(outward, axisX);
        var useY = Math.Abs(outward.DotProduct(axisX)) >= Math.Abs(outward.DotProduct(axisY));
        var alongAxis = useY ? axisY : axisX;
        var halfTangentSpan = useY ? groupBounds.ExtentY : groupBounds.ExtentX;
        var midpoint = groupCenter + offset;
        output.Add(new ExitCandidate(
            side,
            midpoint,
            outward,
            NormalizeOrFallback(alongAxis, outward.Rotate90CCW()),
            halfTangentSpan));
    }

    /// <summary>
    /// Builds one axis-aligned window covering each exit's sliding range (the midpoint plus or
    /// minus half of HalfTangentSpan along the tangent) and every safe edge endpoint. It grows the
    /// window by the padding plus Tol and queries the index once.
    /// </summary>
    private static IReadOnlyList<SpatialEntry> SelectRelevantTags(
        IReadOnlyList<ExitCandidate> exits,
        IReadOnlyList<SafeEdge> safeEdges,
        SpatialIndex spatialIndex,
        double tagPaddingMm)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        void Include(Point2D point)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        foreach (var exit in exits)
        {
            Include(exit.Midpoint + exit.Tangent * (exit.HalfTangentSpan * 0.5));
            Include(exit.Midpoint - exit.Tangent * (exit.HalfTangentSpan * 0.5));
        }

        foreach (var edge in safeEdges)
        {
            Include(edge.Start);
            Include(edge.End);
        }

        // Still infinite only when neither exits nor edges added a point, in which case no query
        // is made.
        if (double.IsPositiveInfinity(minX))
        {
            return Array.Empty<SpatialEntry>();
        }

        var window = new Rect2D(minX, minY, maxX, maxY).Inflate(tagPaddingMm + Tol);
        return spatialIndex.QueryAnnotations(window).ToList();
    }

    private static List<PreparedTag> PrepareTagGeometry(
        IReadOnlyList<SpatialEntry> entries,
        double tagPaddingMm)
    {
        var prepared = new List<PreparedTag>(entries.Count);
        foreach (var entry in entries)
        {
            prepared.Add(new PreparedTag(
                entry,
                GetTagCorners(entry).ToArray(),
                GetExpandedTagCorners(entry, tagPaddingMm).ToArray()));
        }

        return prepared;
    }

    /// <summary>
    /// Returns sorted offsets along the tangent, limited to plus or minus half of HalfTangentSpan.
    /// They include 0, both limits, and a value just before and just after each blocker corner. For
    /// example, a span of 10 gives the range [-5, 5]; a corner projecting to 3.2 with a 0.02 margin
    /// adds 3.18 and 3.22, while a corner at 7 clamps to 5, which is already present.
    /// </summary>
    private static List<Point2D> BuildStartCandidates(
        ExitCandidate exit,
        IReadOnlyList<PreparedTag> fixedTags,
        double witnessMarginMm,
        SecondarySearchDeadline deadline)
    {
        // A zero span, as for native-tag exits, allows only the midpoint.
        if (exit.HalfTangentSpan == 0d)
        {
            return new List<Point2D> { exit.Midpoint };
        }

        var minimum = -exit.HalfTangentSpan * 0.5;
        var maximum = exit.HalfTangentSpan * 0.5;
        var distances = new List<double> { 0d, minimum, maximum };
        foreach (var tag in fixedTags)
        {
            if (deadline.IsExpired) break;
            foreach (var corner in tag.Corners)
            {
                var projection = (corner - exit.Midpoint).DotProduct(exit.Tangent);
                // AddScalar drops values within Tol of an existing one, so the clamped limits and
                // near-equal corner offsets do not repeat starts.
                AddScalar(distances, Clamp(projection - witnessMarginMm, minimum, maximum));
                AddScalar(distances, Clamp(projection + witnessMarginMm, minimum, maximum));
            }
        }

        distances.Sort();
        var starts = new List<Point2D>(distances.Count);
        foreach (var distance in distances)
        {
            starts.Add(exit.Midpoint + exit.Tangent * distance);
        }

        return starts;
    }

    /// <summary>
    /// Returns sorted first-leg lengths, starting from the minimum and adding the lengths that
    /// reach just before or just past each blocker corner and exactly to each edge endpoint. Values
    /// below the minimum are raised to it. For example, with a minimum of 2 and a 0.02 margin, a
    /// corner at 5 adds 4.98 and 5.02, and a corner at 2.005 adds only 2.025.
    /// </summary>
    private static List<double> BuildFirstLegCandidates(
        Point2D start,
        Vector2D outward,
        IReadOnlyList<SafeEdge> safeEdges,
        IReadOnlyList<PreparedTag> fixedTags,
        double minimumFirstLegMm,
        double witnessMarginMm,
        SecondarySearchDeadline deadline)
    {
        var distances = new List<double> { minimumFirstLegMm };
        foreach (var tag in fixedTags)
        {
            if (deadline.IsExpired) break;
            foreach (var corner in tag.Corners)
            {
                var projection = (corner - start).DotProduct(outward);
                // Corners behind the minimum leg, with Tol of slack, cannot be passed by
                // lengthening the leg and are skipped.
                if (projection >= minimumFirstLegMm - Tol)
                {
                    AddScalar(distances, Math.Max(minimumFirstLegMm, projection - witnessMarginMm));
                    AddScalar(distances, Math.Max(minimumFirstLegMm, projection + witnessMarginMm));
                }
            }
        }

        foreach (var edge in safeEdges)
        {
            if (deadline.IsExpired) break;
            var startProjection = (edge.Start - start).DotProduct(outward);
            var endProjection = (edge.End - start).DotProduct(outward);
            if (startProjection >= minimumFirstLegMm - Tol)
            {
                AddScalar(distances, Math.Max(minimumFirstLegMm, startProjection));
            }

            if (endProjection >= minimumFirstLegMm - Tol)
            {
                AddScalar(distances, Math.Max(minimumFirstLegMm, endProjection));
            }
        }

        distances.Sort();
        return distances;
    }

    /// <summary>
    /// Returns the minimal elbow route alone when it has no elbow or when its second segment is
    /// clear. Otherwise it adds touches at both edge endpoints, plus, for each second-segment
    /// blocker's expanded corners, the nearest edge point and the point where the ray from the
    /// elbow through that corner meets the edge. Without a minimal route, only the endpoint touches
    /// are tried.
    /// </summary>
    private static IReadOnlyList<SecondaryCustomLeaderRoute> BuildElbowRouteCandidates(
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        SafeEdge edge,
        double firstLegMm,
        SpatialIndex spatialIndex,
        Dictionary<SpatialEntry, PreparedTag> preparedTags,
        double tagPaddingMm,
        SecondarySearchDeadline deadline)
    {
        var elbow = start + outward * firstLegMm;
        var routes = new List<SecondaryCustomLeaderRoute>();
        var minimalRoute = LeaderRouter.FindElbowOnEdgeForTagAvoidance(side, start, outward, edge, firstLegMm);
        var secondBlockers = SecondBlockersScratch ??= new List<PreparedTag>();
        secondBlockers.Clear();
        if (minimalRoute is not null)
        {
            AddDistinctRoute(routes, minimalRoute);
            if (minimalRoute.ElbowPoint is not Point2D firstElbow)
                return routes;

            // The second segment is checked from the minimal route's own elbow point to its end,
            // and its blockers are left in the scratch list for the corner loop below.
            CollectIntersectingSegmentTags(
                firstElbow,
                minimalRoute.EndPoint,
                spatialIndex,
                preparedTags,
                secondBlockers,
                tagPaddingMm);

            // No second tag is visible on the only route segment: keep this minimal
            // solution.
            if (secondBlockers.Count == 0)
                return routes;
        }

        AddElbowTouch(routes, side, start, outward, elbow, edge, edge.Start);
        AddElbowTouch(routes, side, start, outward, elbow, edge, edge.End);

        if (minimalRoute is null) return routes;

        foreach (var blocker in secondBlockers)
        {
            if (deadline.IsExpired) break;
            foreach (var corner in blocker.ExpandedCorners)
            {
                AddElbowTouch(routes, side, start, outward, elbow, edge, edge.ClosestPointTo(corner));

                if (TryIntersectLineThroughPoint(elbow, corner, edge, out var pivotTouch))
                {
                    AddElbowTouch(routes, side, start, outward, elbow, edge, pivotTouch);
                }
            }
        }

        return routes;
    }

    /// <summary>
    /// Adds a start-elbow-touch route unless one of these holds: the touch lies within Tol of the
    /// elbow, it lies behind the elbow along the outward direction, it falls outside the edge, or
    /// the same route is already listed.
    /// </summary>
    private static void AddElbowTouch(
        List<SecondaryCustomLeaderRoute> routes,
        SecondaryLeaderExitSide side,
        Point2D start,
        Vector2D outward,
        Point2D elbow,
        SafeEdge edge,
        Point2D touch)
    {
        var elbowToTouch = touch - elbow;
        if (elbowToTouch.Length <= Tol || elbowToTouch.DotProduct(outward) < -1e-9)
        {
            return;
        }

        var edgeVector = edge.End - edge.Start;
        var denominator = edgeVector.DotProduct(edgeVector);
        // Edges of length 0.01 mm or less skip the range test, so degenerate edges such as the
        // baseline end point accept their own point. For example, an edge from (0,0) to (10,0)
        // gives the touch (12,0) a parameter of 1.2, which is rejected.
        if (denominator > 1e-4)
        {
            var parameter = (touch - edge.Start).DotProduct(edgeVector) / denominator;
            if (parameter < -1e-12 || parameter > 1.0 + 1e-12) return;
        }

        if (!ContainsRoute(routes, start, elbow, touch))
        {
            routes.Add(new SecondaryCustomLeaderRoute(side, start, elbow, touch));
        }
    }

    private static void AddDistinctRoute(List<SecondaryCustomLeaderRoute> routes, SecondaryCustomLeaderRoute route)
    {
        if (!ContainsRoute(routes, route.StartPoint, route.ElbowPoint.GetValueOrDefault(), route.EndPoint))
        {
            routes.Add(route);
        }
    }

    /// <summary>
    /// Routes match when start, elbow and end are each within Tol. A missing elbow compares as the
    /// default point.
    /// </summary>
    private static bool ContainsRoute(List<SecondaryCustomLeaderRoute> routes, Point2D start, Point2D elbow, Point2D end)
    {
        for (var i = 0; i < routes.Count; i++)
        {
            var candidate = routes[i];
            if ((candidate.StartPoint - start).Length <= Tol &&
                (candidate.ElbowPoint.GetValueOrDefault() - elbow).Length <= Tol &&
                (candidate.EndPoint - end).Length <= Tol)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Solves lineOrigin + t·line = edge.Start + s·edgeVector with 2D cross products, accepting t ≥
    /// 0 (forward along the ray) and s in [0, 1]. For example, origin (0,0) through (1,1) against
    /// an edge from (0,4) to (10,4) gives a denominator of -10, t = 4 and s = 0.4, so the touch is
    /// (4,4). Parallel lines return false.
    /// </summary>
    private static bool TryIntersectLineThroughPoint(
        Point2D lineOrigin,
        Point2D linePoint,
        SafeEdge edge,
        out Point2D touch)
    {
        touch = default;
        var line = linePoint - lineOrigin;
        var edgeVector = edge.End - edge.Start;
        var denominator = Cross(line, edgeVector);
        if (Math.Abs(denominator) <= 1e-12) return false;

        var origin = edge.Start - lineOrigin;
        var lineParameter = Cross(origin, edgeVector) / denominator;
        var edgeParameter = Cross(origin, line) / denominator;
        if (lineParameter < -1e-12 || edgeParameter < -1e-12 || edgeParameter > 1.0 + 1e-12)
            return false;

        touch = edge.Start + edgeVector * Clamp(edgeParameter, 0d, 1d);
        return true;
    }

    private static double Cross(Vector2D left, Vector2D right) =>
        left.X * right.Y - left.Y * right.X;

    /// <summary>
    /// Queries the route's envelope, grown by the padding plus 0.02, and keeps each tag for which
    /// the full route test reports a hit. It returns whether any tag was kept and fills a list that
    /// the caller supplies and that is cleared first.
    /// </summary>
    private static bool CollectIntersectingTags(
        SecondaryCustomLeaderRoute route,
        SpatialIndex spatialIndex,
        Dictionary<SpatialEntry, PreparedTag> preparedTags,
        List<PreparedTag> intersectingTags,
        double tagPaddingMm)
    {
        intersectingTags.Clear();
        var queryBounds = LeaderRouter.GetRouteEnvelope(route).Inflate(tagPaddingMm + 0.02);
        var nearby = NearbyAnnotationsScratch ??= new List<SpatialEntry>();
        spatialIndex.QueryAnnotationsInto(queryBounds, nearby);
        foreach (var entry in nearby)
        {
            var tag = GetOrPrepareTag(entry, preparedTags, tagPaddingMm);
            if (LeaderRouter.RouteIntersectsFixedTag(route, tag.Entry, tagPaddingMm))
            {
                intersectingTags.Add(tag);
            }
        }

        return intersectingTags.Count > 0;
    }

    /// <summary>
    /// Same as CollectIntersectingTags but for one segment, using the segment's bounding rectangle
    /// as the query window.
    /// </summary>
    private static bool CollectIntersectingSegmentTags(
        Point2D start,
        Point2D end,
        SpatialIndex spatialIndex,
        Dictionary<SpatialEntry, PreparedTag> preparedTags,
        List<PreparedTag> intersectingTags,
        double tagPaddingMm)
    {
        intersectingTags.Clear();
        var queryBounds = Rect2D.FromPoints(start, end).Inflate(tagPaddingMm + 0.02);
        var nearby = NearbyAnnotationsScratch ??= new List<SpatialEntry>();
        spatialIndex.QueryAnnotationsInto(queryBounds, nearby);
        foreach (var entry in nearby)
        {
            var tag = GetOrPrepareTag(entry, preparedTags, tagPaddingMm);
            if (LeaderRouter.SegmentIntersectsFixedTag(start, end, tag.Entry, tagPaddingMm))
            {
                intersectingTags.Add(tag);
            }
        }

        return intersectingTags.Count > 0;
    }

    /// <summary>
    /// Returns the cached corners when present. Otherwise it computes and stores them, so the
    /// shared dictionary grows during the search.
    /// </summary>
    private static PreparedTag GetOrPrepareTag(
        SpatialEntry entry,
        Dictionary<SpatialEntry, PreparedTag> preparedTags,
        double tagPaddingMm)
    {
        if (preparedTags.TryGetValue(entry, out var existing))
        {
            return existing;
        }

        var prepared = new PreparedTag(
            entry,
            GetTagCorners(entry).ToArray(),
            GetExpandedTagCorners(entry, tagPaddingMm).ToArray());
        preparedTags.Add(entry, prepared);
        return prepared;
    }

    /// <summary>
    /// For each blocked tag not yet seen in this scope, it projects every raw corner onto the exit
    /// tangent and outward direction and proposes moving the group center by that projection plus
    /// or minus the margin. For example, a tangent projection of 3 with a 0.02 margin yields
    /// centers at groupCenter + tangent·2.98 and groupCenter + tangent·3.02.
    /// </summary>
    private static void AddRelocationCenters(
        List<Point2D> relocationCenters,
        Point2D groupCenter,
        ExitCandidate exit,
        IReadOnlyList<PreparedTag> blockedTags,
        HashSet<SpatialEntry> emittedWitnesses,
        double witnessMarginMm)
    {
        for (var i = 0; i < blockedTags.Count; i++)
        {
            var blockedTag = blockedTags[i];
            if (!emittedWitnesses.Add(blockedTag.Entry))
            {
                continue;
            }

            foreach (var corner in blockedTag.Corners)
            {
                var fromMidpoint = corner - exit.Midpoint;
                var alongTangent = fromMidpoint.DotProduct(exit.Tangent);
                AddRelocation(relocationCenters, groupCenter, exit.Tangent, alongTangent - witnessMarginMm);
                AddRelocation(relocationCenters, groupCenter, exit.Tangent, alongTangent + witnessMarginMm);

                var alongOutward = fromMidpoint.DotProduct(exit.Outward);
                AddRelocation(relocationCenters, groupCenter, exit.Outward, alongOutward - witnessMarginMm);
                AddRelocation(relocationCenters, groupCenter, exit.Outward, alongOutward + witnessMarginMm);
            }
        }
    }

    /// <summary>
    /// Offsets within Tol of zero would leave the center in place and are dropped; the remaining
    /// points are deduplicated within Tol.
    /// </summary>
    private static void AddRelocation(
        List<Point2D> relocationCenters,
        Point2D groupCenter,
        Vector2D direction,
        double distance)
    {
        if (Math.Abs(distance) <= Tol) return;
        AddDistinctPoint(relocationCenters, groupCenter + direction * distance);
    }

    private static void AddDistinctPoint(List<Point2D> points, Point2D point)
    {
        foreach (var existing in points)
        {
            if ((existing - point).Length <= Tol) return;
        }
        points.Add(point);
    }

    /// <summary>
    /// Corner source in priority order: the oriented box, then a non-empty convex polygon, then the
    /// axis-aligned bounding box in the order min-min, max-min, max-max, min-max.
    /// </summary>
    private static IEnumerable<Point2D> GetTagCorners(SpatialEntry entry)
    {
        if (entry.OrientedBox is OBB orientedBox)
        {
            foreach (var corner in orientedBox.GetCorners())
            {
                yield return corner;
            }

            yield break;
        }

        var polygon = entry.ConvexPolygon;
        if (polygon is not null && polygon.Length > 0)
        {
            foreach (var point in polygon)
                yield return point;

            yield break;
        }

        var box = entry.BoundingBox;
        yield return new Point2D(box.MinX, box.MinY);
        yield return new Point2D(box.MaxX, box.MinY);
        yield return new Point2D(box.MaxX, box.MaxY);
        yield return new Point2D(box.MinX, box.MaxY);
    }

    /// <summary>
    /// Same fallback order as GetTagCorners, but each shape is grown by the padding. The padding is
    /// raised to at least Tol, so the expanded shape is always strictly larger.
    /// </summary>
    private static IEnumerable<Point2D> GetExpandedTagCorners(SpatialEntry entry, double tagPaddingMm)
    {
        var padding = Math.Max(Tol, tagPaddingMm);
        if (entry.OrientedBox is OBB orientedBox)
        {
            var expanded = orientedBox with
            {
                ExtentX = orientedBox.ExtentX + padding,
                ExtentY = orientedBox.ExtentY + padding,
            };
            foreach (var corner in expanded.GetCorners())
            {
                yield return corner;
            }

            yield break;
        }

        var polygon = entry.ConvexPolygon;
        if (polygon is not null && polygon.Length > 0)
        {
            foreach (var point in CollisionMath.InflateConvexPolygon(polygon, padding))
                yield return point;

            yield break;
        }

        var box = entry.BoundingBox.Inflate(padding);
        yield return new Point2D(box.MinX, box.MinY);
        yield return new Point2D(box.MaxX, box.MinY);
        yield return new Point2D(box.MaxX, box.MaxY);
        yield return new Point2D(box.MinX, box.MaxY);
    }

    /// <summary>
    /// Linear scan that keeps the first value in any cluster within Tol, so the insertion order
    /// decides which representative survives before sorting.
    /// </summary>
    private static void AddScalar(List<double> values, double value)
    {
        foreach (var existing in values)
        {
            if (Math.Abs(existing - value) <= Tol) return;
        }
        values.Add(value);
    }

    private static double Clamp(double value, double lower, double upper) =>
        Math.Max(lower, Math.Min(upper, value));

    private static Vector2D NormalizeOrFallback(Vector2D value, Vector2D fallback) =>
        value.Length <= 1e-9 ? fallback.Normalize() : value.Normalize();

    /// <summary>
    /// Ranks how far a route departs from the baseline: 0 when start and end both match within Tol,
    /// 1 when only the start matches, and 2 otherwise, including when only the end matches.
    /// </summary>
    internal static int RouteAdjustmentPriority(
        SecondaryCustomLeaderRoute route,
        SecondaryCustomLeaderRoute baselineRoute)
    {
        var sameStart = (route.StartPoint - baselineRoute.StartPoint).Length <= Tol;
        var sameEnd = (route.EndPoint - baselineRoute.EndPoint).Length <= Tol;
        if (sameStart && sameEnd) return 0;
        if (sameStart) return 1;
        return 2;
    }

    /// <summary>
    /// Rejects candidates longer than the maximum, and otherwise takes the first candidate as best.
    /// After that, a candidate wins with a lower priority, or with equal priority and a shorter
    /// length. On equal lengths the earlier route is kept.
    /// </summary>
    internal static void TryImprove(
        ref SecondaryCustomLeaderRoute? best,
        SecondaryCustomLeaderRoute candidate,
        SecondaryCustomLeaderRoute baselineRoute,
        double maxRouteLengthMm)
    {
        if (candidate.TotalLengthMm > maxRouteLengthMm) return;
        if (best is null)
        {
            best = candidate;
            return;
        }

        var candidatePriority = RouteAdjustmentPriority(candidate, baselineRoute);
        var bestPriority = RouteAdjustmentPriority(best, baselineRoute);
        if (candidatePriority < bestPriority ||
            (candidatePriority == bestPriority && candidate.TotalLengthMm + 1e-12 < best.TotalLengthMm))
        {
            best = candidate;
        }
    }

    /// <summary>
    /// Zero is accepted, while NaN, either infinity, or a negative value throws before any search
    /// work.
    /// </summary>
    private static void ValidateTagClearance(double clearanceMm)
    {
        if (double.IsNaN(clearanceMm) || double.IsInfinity(clearanceMm) || clearanceMm < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(clearanceMm),
                clearanceMm,
                "Leader tag clearance must be finite and non-negative.");
        }
    }

    /// <summary>
    /// Tag entry with its raw corners, used for sampling and witnesses, and its padded corners,
    /// used for elbow touch targets.
    /// </summary>
    private readonly record struct PreparedTag(
        SpatialEntry Entry,
        Point2D[] Corners,
        Point2D[] ExpandedCorners);

    /// <summary>
    /// Exit with a unit tangent along which starts slide. HalfTangentSpan bounds the slide to plus
    /// or minus half of its value, and zero means the midpoint only.
    /// </summary>
    private readonly record struct ExitCandidate(
        SecondaryLeaderExitSide Side,
        Point2D Midpoint,
        Vector2D Outward,
        Vector2D Tangent,
        double HalfTangentSpan);
}
