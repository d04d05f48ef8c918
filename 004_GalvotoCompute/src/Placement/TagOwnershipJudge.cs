using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Judges whether a tag belongs to its host element. Samples along the tag's outline are
/// credited to the nearest body, weighted by how close they lie, and the host owns the tag
/// when its share outweighs every other element's share by the dominance ratio. Bodies of
/// other elements in the host's reader group that lie within reach are weighed as well.
/// </summary>
internal sealed class TagOwnershipJudge
{
    /// <summary>
    /// The host owns the tag only when its weighted outline length is at least 1.2 times the
    /// strongest rival's. For example, a rival with 10 needs the host at 12 or more. With no rival
    /// the best share is 0, so the host owns the tag even when its own share is 0.
    /// </summary>
    internal const double DominanceRatio = 1.2;

    private readonly SpatialIndex _spatialIndex;
    private readonly IReadOnlyDictionary<ElementKey, ElementGroup> _groupsByElementId;
    private readonly double _marginMm;
    /// <summary>
    /// These two lists are reused by every call to Judge and are returned as they are, so one
    /// instance serves one call at a time.
    /// </summary>
    private readonly List<(Point2D Sample, double Area)> _samplesScratch = new();
    private readonly List<SpatialEntry> _bodiesScratch = new();
    /// <summary>
    /// The outline is sampled at margin / 8. For example, a 4 mm margin gives a 0.5 mm spacing.
    /// </summary>
    private const int SamplesPerMargin = 8;

    internal TagOwnershipJudge(
        SpatialIndex spatialIndex,
        IReadOnlyDictionary<ElementKey, ElementGroup> groupsByElementId,
        double marginMm)
    {
        _spatialIndex = spatialIndex;
        _groupsByElementId = groupsByElementId;
        _marginMm = marginMm;
    }

    internal OwnershipVerdict Judge(TagFootprint2D footprint, ElementPlacementGeometry host)
    {
        var hostId = host.ElementId;
        var corners = footprint.Corners;
        var samples = SampleOutline(corners);
        var bodies = HostBodies(host);

        // HostBodies always yields at least one body, so nearestBody ends finite.
        var nearestBody = double.MaxValue;
        foreach (var body in bodies)
            nearestBody = System.Math.Min(nearestBody, Gap(corners, Corners(body)));

        // Rivals count only inside the host's own gap plus the margin. For example, a 3 mm gap
        // with a 2 mm margin gives a 5 mm window.
        var window = nearestBody + _marginMm;
        var readerGroup = ReaderGroups.Of(host.ElementGroup);
        // Without a reader group only host bodies are weighed, and the verdict is always true.
        if (readerGroup != ReaderGroup.None)
        {
            foreach (var entry in _spatialIndex.Query(footprint.Envelope.Inflate(window)))
            {
                if (entry.Kind != SpatialEntryKind.HostBody
                    || entry.ElementId == hostId
                    || ReaderGroupOf(entry.ElementId) != readerGroup)
                    continue;
                // This extends the scratch list from HostBodies, so host bodies come first and
                // rivals follow.
                bodies.Add(entry);
            }
        }

        var bodyCorners = new IReadOnlyList<Point2D>[bodies.Count];
        for (int i = 0; i < bodies.Count; i++) bodyCorners[i] = Corners(bodies[i]);

        var areaByElementId = new Dictionary<ElementKey, double>();
        foreach (var (point, area) in samples)
        {
            var (nearestId, distance) = Nearest(point, bodies, bodyCorners, hostId);
            // Samples at or past the window add nothing, which keeps every added weight positive.
            if (distance >= window) continue;
            areaByElementId.TryGetValue(nearestId, out var existing);
            // A sample's weight fades linearly with its distance to the nearest body and
            // reaches zero at the window's edge.
            areaByElementId[nearestId] = existing + area * (1.0 - distance / window);
        }

        areaByElementId.TryGetValue(hostId, out var hostArea);
        ElementKey? best = null;
        double bestArea = 0.0;
        foreach (var (id, area) in areaByElementId)
        {
            // The comparison is strict, so among rivals with equal shares the first one enumerated
            // is kept.
            if (id == hostId || area <= bestArea) continue;
            bestArea = area; best = id;
        }
        return new OwnershipVerdict(hostArea >= DominanceRatio * bestArea, nearestBody, hostArea, bestArea, best);
    }

    private List<(Point2D Sample, double Area)> SampleOutline(IReadOnlyList<Point2D> corners)
    {
        var samples = _samplesScratch;
        samples.Clear();
        // Each sample sits in the middle of an equal share of its edge and carries that
        // share's length.
        var spacing = _marginMm / SamplesPerMargin;
        for (int i = 0; i < corners.Count; i++)
        {
            var start = corners[i];
            var edge = corners[(i + 1) % corners.Count] - start;
            // Every edge gets at least one sample. A zero-length edge still yields one sample,
            // which carries zero weight. For example, a 10 mm edge at 0.5 mm spacing gives 20
            // samples of 0.5 mm, at 0.25, 0.75, … mm.
            int steps = System.Math.Max(1, (int)System.Math.Ceiling(edge.Length / spacing));
            for (int step = 0; step < steps; step++)
                samples.Add((start + edge * ((step + 0.5) / steps), edge.Length / steps));
        }
        return samples;
    }

    private List<SpatialEntry> HostBodies(ElementPlacementGeometry host)
    {
        var bodies = _bodiesScratch;
        bodies.Clear();
        // The host's footprint boxes and polygons are its bodies; only when it has neither
        // does its oriented box stand in for them.
        foreach (var obb in host.FootprintOBBs ?? Array.Empty<OBB>())
            bodies.Add(new SpatialEntry(obb.ToAABB(), host.ElementId, OrientedBox: obb, Kind: SpatialEntryKind.HostBody));
        foreach (var polygon in host.FootprintPolygons ?? Array.Empty<Point2D[]>())
            bodies.Add(new SpatialEntry(host.BoundingBox, host.ElementId, null, ConvexPolygon: polygon, Kind: SpatialEntryKind.HostBody));
        if (bodies.Count == 0)
            bodies.Add(new SpatialEntry(host.BoundingBox, host.ElementId, OrientedBox: host.OrientedBox, Kind: SpatialEntryKind.HostBody));
        return bodies;
    }

    // An element without a known group is no reader.
    private ReaderGroup ReaderGroupOf(ElementKey elementId)
        => _groupsByElementId.TryGetValue(elementId, out var group)
            ? ReaderGroups.Of(group)
            : ReaderGroup.None;

    // Smallest distance between two convex polygons, taken from each one's vertices to the
    // other polygon, and zero when their edges cross.
    private static double Gap(IReadOnlyList<Point2D> a, IReadOnlyList<Point2D> b)
    {
        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
                if (PipeLeaderArranger.SegmentsCross(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return 0.0;
        var best = double.MaxValue;
        foreach (var p in a) best = System.Math.Min(best, DistanceToConvexPolygon(p, b));
        foreach (var p in b) best = System.Math.Min(best, DistanceToConvexPolygon(p, a));
        return best;
    }


    private static (ElementKey ElementId, double Distance) Nearest(
        Point2D sample, List<SpatialEntry> bodies, IReadOnlyList<Point2D>[] bodyCorners, ElementKey hostElementId)
    {
        var nearestId = ElementKey.None;
        var nearest = double.MaxValue;
        // A tie goes to the host's own body.
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            var distance = DistanceToConvexPolygon(sample, bodyCorners[i]);
            if (distance < nearest ||
                (body.ElementId == hostElementId && distance == nearest))
            {
                nearest = distance;
                nearestId = body.ElementId;
            }
        }
        return (nearestId, nearest);
    }

    /// <summary>
    /// Shape precedence is polygon first, then oriented box, then the axis-aligned box.
    /// </summary>
    private static IReadOnlyList<Point2D> Corners(SpatialEntry body)
    {
        if (body.ConvexPolygon != null) return body.ConvexPolygon;
        if (body.OrientedBox is OBB obb) return obb.GetCorners();
        var rect = body.BoundingBox;
        return new[]
        {
            new Point2D(rect.MinX, rect.MinY),
            new Point2D(rect.MaxX, rect.MinY),
            new Point2D(rect.MaxX, rect.MaxY),
            new Point2D(rect.MinX, rect.MaxY),
        };
    }

    private static double DistanceToConvexPolygon(Point2D point, IReadOnlyList<Point2D> polygon)
    {
        var shortest = double.MaxValue;
        var inward = 0;
        var outward = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var edge = polygon[(i + 1) % polygon.Count] - a;
            // A point that lies on the same side of every edge, or on an edge, is inside and
            // at distance zero.
            var cross = edge.X * (point - a).Y - edge.Y * (point - a).X;
            // Points with cross == 0 count to neither side, so either winding order works.
            if (cross > 0) inward++; else if (cross < 0) outward++;

            var lengthSquared = edge.DotProduct(edge);
            // A zero-length edge measures to its start vertex.
            var t = lengthSquared > 0 ? System.Math.Max(0.0, System.Math.Min(1.0, (point - a).DotProduct(edge) / lengthSquared)) : 0.0;
            shortest = System.Math.Min(shortest, (point - (a + edge * t)).Length);
        }
        return inward != 0 && outward != 0 ? shortest : 0.0;
    }
}
