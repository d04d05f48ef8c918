/*
 * Works out how far a dimension corridor may run past one end of a straight run. Find takes the
 * outward direction from the other end and casts a ray of at most maximumMm. The first blocking
 * obstacle that is not behind the end cuts the ray short. The stretch is then trimmed by station,
 * offset and crop clipping. The result gives plan points, their feet on the grid line and run
 * parameters, which grow when endParameter is above 0.5 and shrink otherwise.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public sealed record DimensionBeyondEndStretch(
    Point2D EndMm,
    DimensionCorridorSpan Span);

// A run end stretches its corridor past the connection. The stretch ends at the
// outward entry of whatever would refuse the corridor.
public static class DimensionBeyondEnd
{
    private const double Epsilon = 1.0e-6;

    public static DimensionBeyondEndStretch? Find(
        Point2D endMm,
        Point2D otherMm,
        double endParameter,
        DimensionGridFrame grid,
        Rect2D? cropMm,
        double maximumMm,
        DimensionSearchProfile profile,
        Func<Rect2D, IEnumerable<DimensionAvoidanceObstacle>> obstaclesIn)
    {
        if (obstaclesIn is null)
            throw new ArgumentNullException(nameof(obstaclesIn));
        var outwardVector = endMm - otherMm;
        var length = outwardVector.Length;
        // A maximum that is zero, negative or NaN fails the positive test, and a run shorter than
        // Epsilon has no outward direction.
        if (!(maximumMm > 0.0) || length <= Epsilon)
            return null;
        if (cropMm is { } crop
            && (endMm.X < crop.MinX || endMm.X > crop.MaxX || endMm.Y < crop.MinY || endMm.Y > crop.MaxY))
            return null;
        var outward = outwardVector.Normalize();
        var subjectStart = grid.Project(endMm);
        var subjectEnd = grid.Project(endMm + outward);
        // If one millimetre outward leaves the station unchanged, the run is square to the grid
        // and a stretch would have no length along it.
        if (Math.Abs(subjectEnd.StationMm - subjectStart.StationMm) <= Epsilon)
            return null;

        var clearanceMm = profile.ClearanceMm;
        var far = maximumMm;
        // Obstacle boxes are grown by half the line width, the clearance and another half
        // millimetre, so the ray stops where the dimension line would come too close.
        var inflation = profile.LineHalfWidthMm + profile.ClearanceMm + 0.5;
        var readObstacles = obstaclesIn;
        var ray = Rect2D.FromPoints(endMm, endMm + outward * far);
        // A hit only ever shortens far, and later obstacles are tested against the shortened
        // reach; an end already inside a grown box gives entry 0 and ends up rejected below.
        foreach (var obstacle in readObstacles(ray.Inflate(inflation)))
            if (DimensionFreeSpace.BlocksLines(obstacle.Kind)
                && !IsBehind(obstacle.Bounds, endMm, outward)
                && EntryDistance(endMm, outward, far, obstacle.Bounds.Inflate(inflation)) is { } entry)
                far = entry;
        if (far - clearanceMm <= Epsilon)
            return null;

        // The stretch starts one clearance past the end, so with far 500 and clearance 20, t0 is
        // 0.04.
        var direction = subjectStart.SignedOffsetMm < 0.0 ? -1 : 1;
        var t0 = clearanceMm / far;
        var t1 = 1.0;
        var cutMm = endMm + outward * far;
        var cut = grid.Project(cutMm);
        if (!grid.ClipStations(subjectStart.StationMm, cut.StationMm, ref t0, ref t1))
            return null;
        var cutOffsetMm = cut.SignedOffsetMm;
        // Offsets are multiplied by the side the end lies on, so a corridor on the negative side
        // of the grid line is clipped like one on the positive side.
        if (!DimensionCorridorBuilder.ClipMinimum(
                direction * subjectStart.SignedOffsetMm, direction * cutOffsetMm, 0.001, ref t0, ref t1))
            return null;
        if (cropMm is { } field)
        {
            if (!DimensionCorridorBuilder.ClipToCrop(endMm, cutMm, field, ref t0, ref t1))
                return null;
            // The ray and its foot on the grid line must both stay inside the crop.
            if (!DimensionCorridorBuilder.ClipToCrop(
                    grid.ToPlan(new DimensionGridPoint(subjectStart.StationMm, 0.0)),
                    grid.ToPlan(new DimensionGridPoint(grid.Project(cutMm).StationMm, 0.0)),
                    field, ref t0, ref t1))
                return null;
        }
        var direction2 = endParameter > 0.5 ? 1.0 : -1.0;
        // Parameters count whole run lengths. With endParameter 1, run length 2000 and far 500,
        // the cut point gives 1.25, and with endParameter 0 it gives -0.25.
        double ParameterAt(double fraction) => endParameter + direction2 * fraction * far / length;
        Point2D At(double fraction) => endMm + outward * (fraction * far);
        Point2D OnGrid(Point2D reference) => grid.ToPlan(new DimensionGridPoint(grid.Project(reference).StationMm, 0.0));
        // At the low end first and second are swapped, so the span's parameters always ascend.
        var first = direction2 > 0.0 ? t0 : t1;
        var second = direction2 > 0.0 ? t1 : t0;
        // Rejects a span whose length along the grid, in station millimetres, is within Epsilon.
        if ((t1 - t0) * far * Math.Abs(subjectEnd.StationMm - subjectStart.StationMm) <= Epsilon)
            return null;
        return new DimensionBeyondEndStretch(endMm,
            new DimensionCorridorSpan(ParameterAt(first), ParameterAt(second),
                At(first), At(second), OnGrid(At(first)), OnGrid(At(second))));
    }

    /// <summary>
    /// True when the box's farthest point along outward is no further out than the end, so the box
    /// lies wholly behind it.
    /// </summary>
    private static bool IsBehind(Rect2D box, Point2D endMm, Vector2D outward)
        => Math.Max(box.MinX * outward.X, box.MaxX * outward.X)
           + Math.Max(box.MinY * outward.Y, box.MaxY * outward.Y)
           <= endMm.X * outward.X + endMm.Y * outward.Y;

    /// <summary>
    /// Slab test of the ray against the box, limited to reach. It returns the entry distance, or 0
    /// when from is already inside; from (0,0) along (1,0) into X 100..200, Y -10..10 gives 100.
    /// </summary>
    private static double? EntryDistance(Point2D from, Vector2D unit, double reach, Rect2D box)
    {
        var enter = 0.0;
        var leave = reach;
        bool Cut(double start, double step, double min, double max)
        {
            // An axis the ray runs parallel to passes only if start lies strictly between the box
            // edges.
            if (Math.Abs(step) <= Epsilon) return start > min && start < max;
            var a = (min - start) / step;
            var b = (max - start) / step;
            enter = Math.Max(enter, Math.Min(a, b));
            leave = Math.Min(leave, Math.Max(a, b));
            return leave > enter;
        }
        return Cut(from.X, unit.X, box.MinX, box.MaxX) && Cut(from.Y, unit.Y, box.MinY, box.MaxY)
            ? enter
            : null;
    }
}
