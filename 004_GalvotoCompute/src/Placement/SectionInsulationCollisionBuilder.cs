using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Derives the INTERIOR collision features of a duct section from its occupied outer CCW ring (the
/// geometric twin of <c>SupportAndCollisionBuilder.CreateInteriorFeatures</c>): for a rectangle,
/// OUTWARD-offset rings sampling the insulation outer boundary and INWARD-offset rings sampling the
/// duct INNER casing, lying parallel to the centerline. Lining-ring callers MUST pass
/// <paramref name="offsetAllEdges"/> true — on a section only the four primary-parallel sides carry
/// lining (never the short end walls), so NO primary-parallel side may be filtered out. Offsetting
/// along each edge's OWN outward 2-D normal yields an inset (per-edge-normal) ring.
/// Returns null when no thickness is positive.
/// </summary>
internal static class SectionInsulationCollisionBuilder
{
    /// <summary>
    /// Edges no longer than this, such as a repeated closing point, are skipped. An axis this short
    /// is rejected.
    /// </summary>
    private const double MinEdgeLengthMm = 0.000_001;

    /// <summary>|cross|-style parallelism threshold: an edge whose unit direction makes an angle less
    /// than 45° with the run axis (|dot| ≥ cos45 = 0.707) is 'primary-parallel'.</summary>
    private const double ParallelDotThreshold = 0.707d;

    internal static IReadOnlyList<ElementCollisionLine>? TryBuild(
        IReadOnlyList<Point2D>? occupiedOuterRing,
        Vector2D primaryAxis,
        double? insulationThicknessMm,
        double? liningThicknessMm,
        bool offsetAllEdges = false)
    {
        // Fewer than three points cannot enclose an area, so no offset ring exists.
        if (occupiedOuterRing is null || occupiedOuterRing.Count < 3)
        {
            return null;
        }
        // Null, zero and negative thicknesses all count as absent.
        bool insulationPositive = insulationThicknessMm.HasValue && insulationThicknessMm.GetValueOrDefault() > 0d;
        bool liningPositive = liningThicknessMm.HasValue && liningThicknessMm.GetValueOrDefault() > 0d;
        if (!insulationPositive && !liningPositive)
        {
            return null;
        }

        // A zero-length axis returns null even when a thickness is positive.
        if (!TryNormalize(primaryAxis, out Vector2D run))
        {
            return null;
        }

        // The outward-offset rule needs a COUNTER-CLOCKWISE ring (for a CCW polygon the right-turn
        // outward normal is (edgeY, -edgeX)/|edge|). If the incoming ring is clockwise, reverse it so
        // the loop is counter-clockwise.
        IReadOnlyList<Point2D> ring = EnsureCounterClockwise(occupiedOuterRing);

        // Half-width is measured across the run axis over the whole ring. For a section 200 mm
        // across, halfWidth is 100, so a lining of 100 mm or more adds no inset lines, while
        // insulation lines are still built.
        double halfWidth = HalfWidthAlongSecondary(ring, run);
        var lines = new List<ElementCollisionLine>();
        if (insulationPositive)
        {
            AddOffsetLines(lines, ring, run, insulationThicknessMm!.Value, outward: true, offsetAllEdges);
        }
        if (liningPositive && liningThicknessMm!.Value < halfWidth)
        {
            // Inset ring only while the lining stays inside the section's half-width.
            AddOffsetLines(lines, ring, run, liningThicknessMm.Value, outward: false, offsetAllEdges);
        }
        // Null is also returned when every edge was filtered out, even if a thickness is positive.
        return lines.Count > 0 ? lines : null;
    }

    private static void AddOffsetLines(List<ElementCollisionLine> lines, IReadOnlyList<Point2D> ring,
        Vector2D runAxis, double thicknessMm, bool outward, bool offsetAllEdges)
    {
        // The modulo closes the ring back to its first point, so callers need not repeat that
        // point.
        for (int index = 0; index < ring.Count; index++)
        {
            Point2D start = ring[index];
            Point2D end = ring[(index + 1) % ring.Count];
            Vector2D edge = end - start;
            double edgeLength = edge.Length;
            if (edgeLength <= MinEdgeLengthMm)
            {
                continue;
            }
            Vector2D edgeUnit = edge / edgeLength;
            // Using |dot| accepts edges running either way along the axis. An edge 30° off the
            // axis (|dot| 0.866) is kept, and one 60° off (0.5) is skipped.
            if (!offsetAllEdges && System.Math.Abs(edgeUnit.DotProduct(runAxis)) < ParallelDotThreshold)
            {
                continue; // only primary-parallel edges are offset unless all edges are requested
            }
            // For a CCW ring this right-hand normal points outside. An edge running +X gets the
            // normal (0,-1).
            Vector2D normal = new Vector2D(edgeUnit.Y, -edgeUnit.X);
            // Each edge is shifted on its own and the segments are not joined. Outward offsets
            // leave gaps at corners, and inward offsets overlap.
            Vector2D offset = (outward ? normal : -normal) * thicknessMm;
            lines.Add(new ElementCollisionLine(
                new PlanLine2D(start + offset, end + offset, 0.0),
                ElementCollisionLineKind.InteriorFeature));
        }
    }

    private static IReadOnlyList<Point2D> EnsureCounterClockwise(IReadOnlyList<Point2D> ring)
    {
        double doubleSignedArea = 0d;
        for (int index = 0; index < ring.Count; index++)
        {
            Point2D a = ring[index];
            Point2D b = ring[(index + 1) % ring.Count];
            doubleSignedArea += a.X * b.Y - b.X * a.Y;
        }
        // A zero-area (collinear) ring is treated as already counter-clockwise.
        if (doubleSignedArea >= 0d)
        {
            return ring; // already counter-clockwise (doubleSignedArea is twice the signed area)
        }
        Point2D[] reversed = new Point2D[ring.Count];
        for (int index = 0; index < ring.Count; index++)
        {
            reversed[index] = ring[ring.Count - 1 - index];
        }
        return reversed;
    }

    private static double HalfWidthAlongSecondary(IReadOnlyList<Point2D> ring, Vector2D runAxis)
    {
        Vector2D across = runAxis.Rotate90CCW();
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (Point2D point in ring)
        {
            double projection = point.X * across.X + point.Y * across.Y;
            min = System.Math.Min(min, projection);
            max = System.Math.Max(max, projection);
        }
        return (max - min) / 2d;
    }

    private static bool TryNormalize(Vector2D vector, out Vector2D normalized)
    {
        double length = vector.Length;
        if (length <= MinEdgeLengthMm)
        {
            normalized = default;
            return false;
        }
        normalized = vector / length;
        return true;
    }
}
