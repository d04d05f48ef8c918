/*
 * Measures how much free area remains inside a duct's inset rectangle once every overlapping
 * blocker is subtracted. Construction stores the tagged geometries in a lookup keyed by element
 * id. It also builds one spatial index from all geometries, then seeds it with view obstacles and
 * pre-existing tags; only the constructor inserts into that index. GetEmptyPixelArea builds the
 * duct's local zone, queries the index, moves each hit into the zone's frame and clips it there,
 * then subtracts the union area of the clipped pieces. The union comes from a slab sweep with
 * trapezoid integration, which reuses thread-static scratch buffers.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement;

public sealed class DuctHostSpaceScorer : IDuctHostSpaceScorer
{
    /// <summary>
    /// Shared tolerance for zero areas, parallel edges, segment parameter ranges, slab-coordinate
    /// deduplication and the nudge that samples just inside each slab.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Holds only the tagged geometries, so only those elements can be scored; collision geometries
    /// exist solely as blockers inside the index.
    /// </summary>
    private readonly Dictionary<ElementKey, ElementPlacementGeometry> geometriesByElementId;
    /// <summary>
    /// Caching is sound because the blocker index is filled only during construction, so a duct's
    /// score cannot change later.
    /// </summary>
    private readonly Dictionary<ElementKey, double> scoreCache = new();
    private readonly SpatialIndex stableBlockerIndex;
    /// <summary>
    /// Subtracted from each half extent of the duct before the inside zone is built.
    /// </summary>
    private readonly double insideHostInsetMm;

    /// <summary>
    /// The scratch fields are null on each thread until first use; the union helpers allocate or
    /// grow them lazily, so every thread sweeps with its own buffers.
    /// </summary>
    [ThreadStatic] private static Rect2D[]? PolygonBoundsScratch;
    [ThreadStatic] private static List<(double Start, double End)>? IntervalScratch;
    [ThreadStatic] private static List<double>? CrossingScratch;

    /// <summary>
    /// Derives the geometries and inset from the pipeline model through PrepareInputs, then chains
    /// to the private constructor.
    /// </summary>
    public DuctHostSpaceScorer(
        PipelineModel model,
        IReadOnlyList<RawCollisionElement> viewCollisionElements,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles,
        RuntimeGalvotoSettings config,
        double viewScale)
        : this(PrepareInputs(
            model,
            viewCollisionElements,
            viewObstacles,
            preExistingTagObstacles,
            config,
            viewScale))
    {
    }

    /// <summary>
    /// Accepts prepared geometries directly; the null checks and coordinate validation in
    /// PrepareInputs are not applied on this path.
    /// </summary>
    internal DuctHostSpaceScorer(
        IReadOnlyList<ElementPlacementGeometry> taggedGeometries,
        IReadOnlyList<ElementPlacementGeometry> allGeometries,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles,
        double insideHostInsetMm)
        : this(new ScorerInputs(
            taggedGeometries,
            allGeometries,
            viewObstacles,
            preExistingTagObstacles,
            insideHostInsetMm))
    {
    }

    /// <summary>
    /// The order matters: the index must exist before view obstacles and pre-existing tags can be
    /// inserted into it.
    /// </summary>
    private DuctHostSpaceScorer(ScorerInputs inputs)
    {
        insideHostInsetMm = inputs.InsideHostInsetMm;
        // ToDictionary throws if two tagged geometries share an ElementId.
        geometriesByElementId = inputs.TaggedGeometries.ToDictionary(geometry => geometry.ElementId);
        stableBlockerIndex = PlacementOrchestrator.BuildSpatialIndex(inputs.AllGeometries);
        ViewObstacleIndexSeeder.SeedAll(stableBlockerIndex, inputs.ViewObstacles);
        SeedPreExistingTags(inputs.PreExistingTagObstacles);
    }

    private static ScorerInputs PrepareInputs(
        PipelineModel model,
        IReadOnlyList<RawCollisionElement> viewCollisionElements,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles,
        RuntimeGalvotoSettings config,
        double viewScale)
    {
        Guard.ThrowIfNull(model, nameof(model));
        Guard.ThrowIfNull(viewCollisionElements, nameof(viewCollisionElements));
        Guard.ThrowIfNull(viewObstacles, nameof(viewObstacles));
        // preExistingTagObstacles has no null check here; SeedPreExistingTags returns early on
        // null.
        Guard.ThrowIfNull(config, nameof(config));
        // One cell-frame probe for every producer, so a future unit-drifted obstacle fails at
        // this attach point instead of surfacing as a subtle mis-score.
        PlacementObstacleCoordinateGuard.Validate(model.ViewPlacementGeometry, viewObstacles, preExistingTagObstacles);

        // Of these settings, only InsideHostInsetMm is passed on to the scorer.
        var globalSettings = GlobalPlacementSettings.FromConfig(
            config.AutoTagMapping?.GlobalPlacementSettings,
            viewScale,
            LeaderAttachmentSides.LeftRightOnly);
        var taggedGeometries = PlacementEngine.BuildElementGeometries(model);
        var collisionGeometries = PlacementEngine.BuildCollisionGeometries(
            viewCollisionElements,
            model.ViewContext.NonBlockingElementIds,
            model.ViewPlacementGeometry);
        // Tagged geometries go both into the lookup and into the blocker set, so every duct's own
        // body sits in the index and must be skipped when that duct is scored.
        return new ScorerInputs(
            taggedGeometries,
            taggedGeometries.Concat(collisionGeometries).ToArray(),
            viewObstacles,
            preExistingTagObstacles,
            globalSettings.InsideHostInsetMm);
    }

    /// <summary>
    /// Callers should check this first, because GetEmptyPixelArea throws for an id that has no
    /// tagged geometry.
    /// </summary>
    public bool HasPlacementGeometry(ElementKey elementId)
    {
        return geometriesByElementId.ContainsKey(elementId);
    }

    /// <summary>
    /// The first call computes and stores the area; later calls return the stored value. A call
    /// that throws caches nothing, so a repeat call throws again.
    /// </summary>
    public double GetEmptyPixelArea(ElementKey elementId)
    {
        if (scoreCache.TryGetValue(elementId, out var cached))
        {
            return cached;
        }

        var area = ComputeEmptyInsideZoneArea(elementId);
        scoreCache[elementId] = area;
        return area;
    }

    /// <summary>
    /// Tags with a non-positive width or height are ignored. Valid ones are inserted by their
    /// footprint box under their host's id with the Tag kind.
    /// </summary>
    private void SeedPreExistingTags(IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles)
    {
        if (preExistingTagObstacles is null)
        {
            return;
        }

        foreach (var preExisting in preExistingTagObstacles)
        {
            if (preExisting.TagRect.Width <= 0
                || preExisting.TagRect.Height <= 0)
            {
                continue;
            }

            stableBlockerIndex.Insert(preExisting.Footprint.ExactBox, preExisting.HostElementId, SpatialEntryKind.Tag);
        }
    }

    /// <summary>
    /// Throws for unknown or non-duct elements. Returns 0 when the inset swallows the zone;
    /// otherwise returns zone area minus the union of clipped blockers, floored at 0.
    /// </summary>
    private double ComputeEmptyInsideZoneArea(ElementKey elementId)
    {
        if (!geometriesByElementId.TryGetValue(elementId, out var geometry))
        {
            throw new InvalidOperationException(
                $"DuctHostSpaceScorer: missing placement geometry for duct '{elementId}'. Ducts without placement geometry must never be chosen as hosts (see HasPlacementGeometry).");
        }

        if (geometry.ElementGroup != ElementGroup.Duct)
        {
            throw new InvalidOperationException(
                $"DuctHostSpaceScorer: element '{elementId}' is '{geometry.ElementGroup}', expected '{ElementGroup.Duct}'.");
        }

        var zone = BuildLocalInsideZone(geometry);
        var zoneArea = zone.Area;
        // Example: SecondaryExtent 5 and inset 8 give a half extent of max(0, -3) = 0, so the area
        // is 0 and no query runs.
        if (zoneArea <= Epsilon)
        {
            return 0;
        }

        var blockers = new List<IReadOnlyList<Point2D>>();
        // The query box is the axis-aligned hull of the rotated zone, so it can return entries
        // that lie wholly outside the zone; clipping reduces those to nothing.
        foreach (var entry in stableBlockerIndex.Query(zone.WorldBounds))
        {
            if (ShouldSkipEntryForDuctInside(elementId, entry))
            {
                continue;
            }

            var clipped = ClipEntryToLocalZone(entry, zone);
            // Pieces that only touch the zone boundary clip to slivers of near-zero area and are
            // dropped, which keeps them out of the sweep.
            if (PolygonArea(clipped) <= Epsilon)
            {
                continue;
            }

            blockers.Add(clipped);
        }

        var occupiedArea = ComputeUnionArea(blockers);
        // The floor absorbs small floating-point excess of the union over the zone area.
        return System.Math.Max(0, zoneArea - occupiedArea);
    }

    /// <summary>
    /// Only the duct's own body is excluded; tags hosted on this duct carry the Tag kind and still
    /// count as occupying space.
    /// </summary>
    private static bool ShouldSkipEntryForDuctInside(ElementKey elementId, SpatialEntry entry)
    {
        return entry.ElementId == elementId
            && entry.Kind == SpatialEntryKind.HostBody;
    }

    /// <summary>
    /// Extents are used as half extents. Example: PrimaryExtent 100, SecondaryExtent 20 and inset 5
    /// give t in [-95, 95] and d in [-15, 15], an area of 190 × 30 = 5700.
    /// </summary>
    private LocalInsideZone BuildLocalInsideZone(ElementPlacementGeometry geometry)
    {
        var primaryAxis = geometry.PrimaryAxis.Normalize();
        // A zero axis would collapse both local coordinates to 0, so the duct is rejected instead
        // of being scored.
        if (primaryAxis.Length <= Epsilon)
        {
            throw new InvalidOperationException($"DuctHostSpaceScorer: duct '{geometry.ElementId}' has a zero primary axis.");
        }

        // The perpendicular axis defines d, so the zone becomes an axis-aligned rectangle in (t,
        // d) coordinates.
        var secondaryAxis = primaryAxis.Rotate90CCW();
        var primaryHalfExtent = System.Math.Max(0, geometry.PrimaryExtent - insideHostInsetMm);
        var secondaryHalfExtent = System.Math.Max(0, geometry.SecondaryExtent - insideHostInsetMm);

        return new LocalInsideZone(
            geometry.Center,
            primaryAxis,
            secondaryAxis,
            TMin: -primaryHalfExtent,
            TMax: primaryHalfExtent,
            DMin: -secondaryHalfExtent,
            DMax: secondaryHalfExtent);
    }

    /// <summary>
    /// Every vertex is projected into the zone's (t, d) frame so clipping can use plain
    /// axis-aligned bounds.
    /// </summary>
    private IReadOnlyList<Point2D> ClipEntryToLocalZone(SpatialEntry entry, LocalInsideZone zone)
    {
        var polygon = GetEntryPolygon(entry)
            .Select(zone.ToLocal)
            .ToList();
        return ClipToRect(
            polygon,
            zone.TMin,
            zone.TMax,
            zone.DMin,
            zone.DMax);
    }

    /// <summary>
    /// Prefers the exact convex polygon, then the oriented box corners, and finally the four
    /// corners of the axis-aligned bounding box.
    /// </summary>
    private static IReadOnlyList<Point2D> GetEntryPolygon(SpatialEntry entry)
    {
        if (entry.ConvexPolygon is { Length: > 0 })
        {
            return entry.ConvexPolygon;
        }

        if (entry.OrientedBox.HasValue)
        {
            return entry.OrientedBox.Value.GetCorners();
        }

        var bounds = entry.BoundingBox;
        return new[]
        {
            new Point2D(bounds.MinX, bounds.MinY),
            new Point2D(bounds.MaxX, bounds.MinY),
            new Point2D(bounds.MaxX, bounds.MaxY),
            new Point2D(bounds.MinX, bounds.MaxY),
        };
    }

    /// <summary>
    /// Clips against the four half-planes t ≥ minT, t ≤ maxT, d ≥ minD and d ≤ maxD in turn, one
    /// edge-by-edge pass each. A convex input therefore stays convex.
    /// </summary>
    private static List<Point2D> ClipToRect(
        List<Point2D> polygon,
        double minT,
        double maxT,
        double minD,
        double maxD)
    {
        return ClipPolygon(
            ClipPolygon(
                ClipPolygon(
                    ClipPolygon(
                        polygon,
                        point => point.X >= minT,
                        (a, b) => IntersectAtX(a, b, minT)),
                    point => point.X <= maxT,
                    (a, b) => IntersectAtX(a, b, maxT)),
                point => point.Y >= minD,
                (a, b) => IntersectAtY(a, b, minD)),
            point => point.Y <= maxD,
            (a, b) => IntersectAtY(a, b, maxD));
    }

    /// <summary>
    /// Starting with previous set to the last vertex closes the ring, so the edge from the last
    /// vertex back to the first is also clipped.
    /// </summary>
    private static List<Point2D> ClipPolygon(
        List<Point2D> polygon,
        Func<Point2D, bool> isInside,
        Func<Point2D, Point2D, Point2D> intersect)
    {
        if (polygon.Count == 0)
        {
            return new List<Point2D>();
        }

        var output = new List<Point2D>();
        var previous = polygon[^1];
        var previousInside = isInside(previous);

        foreach (var current in polygon)
        {
            var currentInside = isInside(current);
            // Entering adds the boundary crossing and then the vertex, staying inside adds only
            // the vertex, leaving adds only the crossing, and staying outside adds nothing.
            if (currentInside)
            {
                if (!previousInside)
                {
                    output.Add(intersect(previous, current));
                }

                output.Add(current);
            }
            else if (previousInside)
            {
                output.Add(intersect(previous, current));
            }

            previous = current;
            previousInside = currentInside;
        }

        return output;
    }

    /// <summary>
    /// Interpolates along the edge to where it meets the line X = x. Example: a (0, 0), b (10, 4),
    /// x 5 gives t 0.5 and (5, 2).
    /// </summary>
    private static Point2D IntersectAtX(Point2D a, Point2D b, double x)
    {
        var deltaX = b.X - a.X;
        // A near-vertical edge is only reached with both ends within Epsilon of x, so a's Y is
        // returned instead of dividing by a tiny delta.
        if (System.Math.Abs(deltaX) <= Epsilon)
        {
            return new Point2D(x, a.Y);
        }

        var t = (x - a.X) / deltaX;
        return new Point2D(x, a.Y + ((b.Y - a.Y) * t));
    }

    /// <summary>
    /// Works like IntersectAtX with the axes swapped, meeting the line Y = y.
    /// </summary>
    private static Point2D IntersectAtY(Point2D a, Point2D b, double y)
    {
        var deltaY = b.Y - a.Y;
        if (System.Math.Abs(deltaY) <= Epsilon)
        {
            return new Point2D(a.X, y);
        }

        var t = (y - a.Y) / deltaY;
        return new Point2D(a.X + ((b.X - a.X) * t), y);
    }

    /// <summary>
    /// Between consecutive event x values, the union's vertical cross-section length changes
    /// linearly, so the trapezoid rule is exact per slab. Example: squares [0,2]² and [1,3]² give
    /// slabs at 0, 1, 2 and 3, with lengths 2, 3 and 2, for a total of 7 = 4 + 4 − 1.
    /// </summary>
    private static double ComputeUnionArea(IReadOnlyList<IReadOnlyList<Point2D>> polygons)
    {
        if (polygons.Count == 0) return 0;

        // Reuse one bounds scratch for the whole union plus every vertical sweep below — both
        // helpers consume it fully before returning, and this method is the sole caller of both.
        var bounds = PolygonBoundsScratch;
        if (bounds is null || bounds.Length < polygons.Count)
            PolygonBoundsScratch = bounds = new Rect2D[System.Math.Max(polygons.Count, 2 * (bounds?.Length ?? 0))];
        for (var i = 0; i < polygons.Count; i++)
            bounds[i] = BoundsOf(polygons[i]);

        var slabCoordinates = BuildSlabCoordinates(polygons, bounds);
        // Fewer than two distinct x values leaves no slab with any width.
        if (slabCoordinates.Count < 2) return 0;

        var unionArea = 0.0;
        for (var i = 0; i < slabCoordinates.Count - 1; i++)
        {
            var start = slabCoordinates[i];
            var end = slabCoordinates[i + 1];
            if (end - start <= Epsilon)
                continue;

            // Sampling Epsilon inside each slab edge keeps the vertical line off vertices and
            // crossing points, where edge counting would be ambiguous.
            var leftLength = ComputeUnionVerticalLengthAt(polygons, bounds, start + Epsilon);
            var rightLength = ComputeUnionVerticalLengthAt(polygons, bounds, end - Epsilon);
            unionArea += ((leftLength + rightLength) * 0.5) * (end - start);
        }

        return unionArea;
    }

    /// <summary>
    /// Returns inverted infinite bounds for an empty list. The polygons passed here all have area
    /// above Epsilon, so each has at least three vertices.
    /// </summary>
    private static Rect2D BoundsOf(IReadOnlyList<Point2D> polygon)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var point = polygon[i];
            minX = System.Math.Min(minX, point.X);
            minY = System.Math.Min(minY, point.Y);
            maxX = System.Math.Max(maxX, point.X);
            maxY = System.Math.Max(maxY, point.Y);
        }

        return new Rect2D(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Inflation margin used to widen bounds for the pair test. Example: bounds of 100 × 20 give
    /// 1e-6 × 120 + 1 = 1.00012.
    /// </summary>
    private static double CrossingReach(Rect2D bounds)
        => Epsilon * ((bounds.MaxX - bounds.MinX) + (bounds.MaxY - bounds.MinY)) + 1.0;

    /// <summary>
    /// Slab boundaries are every vertex x plus the x of every crossing between edges of different
    /// polygons, because the union outline can only bend at those x values.
    /// </summary>
    private static List<double> BuildSlabCoordinates(
        IReadOnlyList<IReadOnlyList<Point2D>> polygons,
        Rect2D[] bounds)
    {
        var coordinates = new List<double>();

        // Own vertices only — segment crossings are swept below, pair-gated by the same envelope
        // test that guards them, so the sweep cost scales with genuinely overlapping polygon
        // pairs rather than every polygon surviving the spatial query.
        foreach (var polygon in polygons)
            foreach (var point in polygon)
                coordinates.Add(point.X);

        for (var polygonIndex = 0; polygonIndex < polygons.Count; polygonIndex++)
        {
            var polygon = polygons[polygonIndex];
            // One reach per polygon — it is a pure function of the polygon, so it is hoisted out
            // of the two nested loops below like the envelope it feeds; the candidate's reach is
            // still computed per pair (its own bounds).
            var envelope = bounds[polygonIndex].Inflate(CrossingReach(bounds[polygonIndex]));
            for (var leftIndex = 0; leftIndex < polygon.Count; leftIndex++)
            {
                var leftStart = polygon[leftIndex];
                var leftEnd = polygon[(leftIndex + 1) % polygon.Count];

                // Starting at polygonIndex + 1 tests each unordered pair of polygons once. Edges
                // of the same polygon are never tested against each other.
                for (var rightIndex = polygonIndex + 1; rightIndex < polygons.Count; rightIndex++)
                {
                    // Pairs whose inflated bounds are disjoint cannot have crossing edges, so
                    // their edges are skipped.
                    if (!envelope.Intersects(bounds[rightIndex].Inflate(CrossingReach(bounds[rightIndex]))))
                        continue;

                    var other = polygons[rightIndex];
                    for (var rightEdgeIndex = 0; rightEdgeIndex < other.Count; rightEdgeIndex++)
                    {
                        if (TryIntersectSegments(
                                leftStart,
                                leftEnd,
                                other[rightEdgeIndex],
                                other[(rightEdgeIndex + 1) % other.Count],
                                out var intersection))
                        {
                            coordinates.Add(intersection.X);
                        }
                    }
                }
            }
        }

        // Sorts, then compacts in place, keeping a value only when it lies more than Epsilon from
        // the last kept one. Example: 1.0, 1.0000004 and 1.5 become 1.0 and 1.5.
        coordinates.Sort();
        var write = 0;
        for (var scan = 0; scan < coordinates.Count; scan++)
        {
            if (write == 0 || System.Math.Abs(coordinates[write - 1] - coordinates[scan]) > Epsilon)
                coordinates[write++] = coordinates[scan];
        }

        coordinates.RemoveRange(write, coordinates.Count - write);
        return coordinates;
    }

    /// <summary>
    /// For each polygon whose x-range covers x, collects the y values where its edges cross the
    /// vertical line and pairs them into covered intervals. It then merges intervals across
    /// polygons and returns the covered length.
    /// </summary>
    private static double ComputeUnionVerticalLengthAt(
        IReadOnlyList<IReadOnlyList<Point2D>> polygons,
        Rect2D[] bounds,
        double x)
    {
        var intervals = IntervalScratch ??= new List<(double Start, double End)>();
        var crossings = CrossingScratch ??= new List<double>();
        intervals.Clear();

        for (var polygonIndex = 0; polygonIndex < polygons.Count; polygonIndex++)
        {
            if (x < bounds[polygonIndex].MinX - Epsilon || x > bounds[polygonIndex].MaxX + Epsilon)
                continue;

            var polygon = polygons[polygonIndex];
            crossings.Clear();
            for (var edgeIndex = 0; edgeIndex < polygon.Count; edgeIndex++)
            {
                var edge = new Segment2D(polygon[edgeIndex], polygon[(edgeIndex + 1) % polygon.Count]);
                var minX = System.Math.Min(edge.Start.X, edge.End.X);
                var maxX = System.Math.Max(edge.Start.X, edge.End.X);
                // The half-open test [minX, maxX) counts a vertex shared by two edges only once,
                // so crossings still pair up correctly.
                if (x < minX || x >= maxX)
                    continue;

                var deltaX = edge.End.X - edge.Start.X;
                // Vertical edges lie along the sweep line and are skipped here; the non-vertical
                // edges on either side still supply the crossings.
                if (System.Math.Abs(deltaX) <= Epsilon)
                    continue;

                var t = (x - edge.Start.X) / deltaX;
                if (t < -Epsilon || t > 1 + Epsilon)
                    continue;

                crossings.Add(edge.Start.Y + ((edge.End.Y - edge.Start.Y) * t));
            }

            if (crossings.Count < 2)
                continue;

            crossings.Sort();
            // Sorted crossings are paired as enter/exit in order. An odd leftover crossing is
            // dropped.
            for (var crossingIndex = 0; crossingIndex + 1 < crossings.Count; crossingIndex += 2)
            {
                var start = crossings[crossingIndex];
                var end = crossings[crossingIndex + 1];
                if (end - start > Epsilon)
                    intervals.Add((start, end));
            }
        }

        if (intervals.Count == 0)
            return 0;

        // Sorted by start, overlapping or touching intervals (within Epsilon) merge. Example:
        // [0,2], [1,3] and [5,6] merge to lengths 3 + 1 = 4.
        intervals.Sort(static (left, right) => left.Start.CompareTo(right.Start));
        var totalLength = 0.0;
        var currentStart = intervals[0].Start;
        var currentEnd = intervals[0].End;

        for (var i = 1; i < intervals.Count; i++)
        {
            var interval = intervals[i];
            if (interval.Start <= currentEnd + Epsilon)
            {
                currentEnd = System.Math.Max(currentEnd, interval.End);
                continue;
            }

            totalLength += currentEnd - currentStart;
            currentStart = interval.Start;
            currentEnd = interval.End;
        }

        totalLength += currentEnd - currentStart;
        return totalLength;
    }

    /// <summary>
    /// Solves a + t·r = c + u·s with cross products. Parallel or collinear edges return false, and
    /// endpoint hits are accepted within Epsilon on either parameter.
    /// </summary>
    private static bool TryIntersectSegments(
        Point2D a,
        Point2D b,
        Point2D c,
        Point2D d,
        out Point2D intersection)
    {
        intersection = default;

        var r = b - a;
        var s = d - c;
        var denominator = Cross(r, s);
        // The threshold is absolute, so very short edges can also be treated as parallel.
        if (System.Math.Abs(denominator) <= Epsilon)
        {
            return false;
        }

        var q = c - a;
        var t = Cross(q, s) / denominator;
        var u = Cross(q, r) / denominator;
        if (t < -Epsilon || t > 1 + Epsilon || u < -Epsilon || u > 1 + Epsilon)
        {
            return false;
        }

        intersection = a + (r * t);
        return true;
    }

    /// <summary>
    /// Shoelace formula. The absolute value makes the result independent of vertex order, and fewer
    /// than three points give 0.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<Point2D> polygon)
    {
        if (polygon.Count < 3) return 0;
        var area = 0.0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            area += (current.X * next.Y) - (next.X * current.Y);
        }
        return System.Math.Abs(area) * 0.5;
    }

    /// <summary>
    /// z-component of the 2D cross product; its sign gives orientation and its magnitude gives the
    /// parallelogram area.
    /// </summary>
    private static double Cross(Vector2D left, Vector2D right)
    {
        return (left.X * right.Y) - (left.Y * right.X);
    }

    /// <summary>
    /// Bundles the prepared values so the public constructor can chain through a single
    /// PrepareInputs call.
    /// </summary>
    private sealed record ScorerInputs(
        IReadOnlyList<ElementPlacementGeometry> TaggedGeometries,
        IReadOnlyList<ElementPlacementGeometry> AllGeometries,
        IReadOnlyList<RawViewObstacle> ViewObstacles,
        IReadOnlyList<PreExistingTagObstacle> PreExistingTagObstacles,
        double InsideHostInsetMm);

    private readonly record struct Segment2D(Point2D Start, Point2D End);

    /// <summary>
    /// Rectangle [TMin, TMax] × [DMin, DMax] in a frame centered on the duct, with t along the
    /// primary axis and d along the secondary axis.
    /// </summary>
    private readonly record struct LocalInsideZone(
        Point2D Origin,
        Vector2D PrimaryAxis,
        Vector2D SecondaryAxis,
        double TMin,
        double TMax,
        double DMin,
        double DMax)
    {
        public double Area => System.Math.Max(0, TMax - TMin) * System.Math.Max(0, DMax - DMin);

        /// <summary>
        /// Axis-aligned hull of the four rotated corners; for a zone turned 45° this box is larger
        /// than the zone itself.
        /// </summary>
        public Rect2D WorldBounds
        {
            get
            {
                var corners = new[]
                {
                    ToWorld(TMin, DMin),
                    ToWorld(TMax, DMin),
                    ToWorld(TMax, DMax),
                    ToWorld(TMin, DMax),
                };

                return new Rect2D(
                    corners.Min(point => point.X),
                    corners.Min(point => point.Y),
                    corners.Max(point => point.X),
                    corners.Max(point => point.Y));
            }
        }

        /// <summary>
        /// Projects the offset onto each axis. Example: origin (10, 0), primary axis (1, 0) and
        /// point (13, 2) give t = 3.
        /// </summary>
        public Point2D ToLocal(Point2D point)
        {
            var delta = point - Origin;
            return new Point2D(
                delta.DotProduct(PrimaryAxis),
                delta.DotProduct(SecondaryAxis));
        }

        /// <summary>
        /// Inverse of ToLocal while the two axes stay unit-length and perpendicular; used only to
        /// build WorldBounds.
        /// </summary>
        private Point2D ToWorld(double t, double d)
        {
            return Origin + (PrimaryAxis * t) + (SecondaryAxis * d);
        }
    }
}
