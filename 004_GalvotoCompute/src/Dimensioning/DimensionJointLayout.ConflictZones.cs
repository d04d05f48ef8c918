using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static partial class DimensionJointLayout
{
    /// <summary>
    /// For every <paramref name="drawn"/> footprint near <paramref name="within"/> and
    /// every hard conflict test against it, the test's margins as linear functions through
    /// the candidate <paramref name="moving"/> describes at (minX, 0), (maxX, 0) and
    /// (minX, 1), each widened by <see cref="ZoneGuardMm"/>.  Where all margins of one
    /// list are non-negative, the candidate conflicts.
    /// </summary>
    internal static IEnumerable<IReadOnlyList<DimensionLinear>> ConflictZones(
        Func<double, double, DimensionFootprint> moving,
        double minX, double maxX, IReadOnlyList<DimensionFootprint> drawn,
        DimensionSearchProfile profile, Rect2D? within = null)
    {
        // Three samples determine each linear margin: the base at (minX, 0), the candidate moved
        // to maxX, and the candidate moved to 1 on the second parameter.
        var origin = Shape.Of(moving(minX, 0), profile);
        var movedX = Shape.Of(moving(maxX, 0), profile);
        var movedY = Shape.Of(moving(minX, 1), profile);
        var padding = Padding(profile);
        // No view-scale term here, since only hard tests become zones.
        var fence = Math.Max(padding, ParallelGapMm(profile)) + Epsilon;
        var fencedWithin = within?.Inflate(fence);
        foreach (var other in drawn)
        {
            var shape = Shape.Of(other, profile);
            if (fencedWithin is { } w && !w.Intersects(shape.Bounds)) continue;
            // Tests are matched by index across the samples. moving must keep the same parts and
            // direction over the range, or the lists misalign.
            double[][] At(Shape candidate) => HardConflicts(candidate, shape, padding).Select(margins => margins.ToArray()).ToArray();
            var atX = At(movedX);
            var atY = At(movedY);
            var atOrigin = At(origin);
            foreach (int zone in Enumerable.Range(0, atOrigin.Length))
            {
                yield return atOrigin[zone].Select((margin, i) =>
                    DimensionLinear.Through(minX, maxX,
                        margin + ZoneGuardMm, atX[zone][i] + ZoneGuardMm, atY[zone][i] + ZoneGuardMm)).ToArray();
            }
        }
    }
}
