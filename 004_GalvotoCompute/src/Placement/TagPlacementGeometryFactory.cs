/*
 * Builds the 2D footprint and rotation of a tag centered on a point, its corner polygon around the
 * origin, and the spans it covers along a zone's two axes. Horizontal and Vertical tags stay
 * axis-aligned with zero rotation. Model-direction orientations get a frame from explicit axes or
 * the zone's axes, with the sign normalized so the primary axis points toward positive X, and the
 * tag's width runs along that axis. Any other orientation throws InvalidOperationException.
 * Overloads taking a bare TagOrientation wrap it with ResolvedTagOrientation.ZoneFrame and
 * delegate.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Span of the tag's centered polygon projected on the zone's primary (T) and secondary (D) axes.
/// </summary>
internal readonly record struct ProjectedTagExtents(
    double ExtentInT,
    double ExtentInD);

internal static class TagPlacementGeometryFactory
{
    /// <summary>
    /// A primary axis this short counts as zero length, and an X component within it counts as zero
    /// when choosing the frame's sign.
    /// </summary>
    private const double AxisTolerance = 1e-9;

    internal static TagPlacementGeometry CreateTagPlacement(
        Point2D center,
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        IZone zone)
    {
        if (resolvedOrientation.Orientation == TagOrientation.Horizontal)
        {
            // Width lies along world X and height along world Y, whatever the zone's axes are.
            return new TagPlacementGeometry(
                TagFootprint2D.AxisAligned(Rect2D.Create(center, tagSize.WidthMm, tagSize.HeightMm)),
                0d);
        }

        if (resolvedOrientation.Orientation == TagOrientation.Vertical)
        {
            // The same rectangle turned a quarter turn, with height along world X and width along
            // world Y, still reported with zero rotation.
            return new TagPlacementGeometry(
                TagFootprint2D.AxisAligned(Rect2D.Create(center, tagSize.HeightMm, tagSize.WidthMm)),
                0d);
        }

        if (!resolvedOrientation.Orientation.IsModelDirection())
        {
            throw new InvalidOperationException(
                $"TagPlacementGeometryFactory.CreateTagPlacement: unsupported TagOrientation '{resolvedOrientation.Orientation}'.");
        }

        var frame = BuildFrameForOrientation(zone, resolvedOrientation);
        var halfWidth = tagSize.WidthMm / 2d;
        var halfHeight = tagSize.HeightMm / 2d;
        // halfWidth extends along the frame's primary axis and halfHeight along its secondary
        // axis.
        var footprint = TagFootprint2D.Oriented(new OBB(
            center,
            frame.NormalizedPrimaryAxis,
            frame.NormalizedSecondaryAxis,
            halfWidth,
            halfHeight));

        // The rotation is the angle of the normalized primary axis, so two opposite model
        // directions give the same rotation.
        return new TagPlacementGeometry(footprint, frame.NormalizedRotationRadians);
    }

    internal static TagPlacementGeometry CreateTagPlacement(
        Point2D center,
        TagSize tagSize,
        TagOrientation orientation,
        IZone zone)
    {
        return CreateTagPlacement(
            center,
            tagSize,
            ResolvedTagOrientation.ZoneFrame(orientation),
            zone);
    }

    /// <summary>
    /// Returns corners relative to the tag center, in the local order (-w,-h), (w,-h), (w,h),
    /// (-w,h). The shape matches the footprint that CreateTagPlacement builds, without the center
    /// offset.
    /// </summary>
    internal static IReadOnlyList<Point2D> BuildCenteredTagPolygon(
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        IZone zone)
    {
        var halfWidth = tagSize.WidthMm / 2d;
        var halfHeight = tagSize.HeightMm / 2d;

        if (resolvedOrientation.Orientation == TagOrientation.Horizontal)
        {
            return BuildAxisAlignedPolygon(halfWidth, halfHeight);
        }

        if (resolvedOrientation.Orientation == TagOrientation.Vertical)
        {
            return BuildAxisAlignedPolygon(halfHeight, halfWidth);
        }

        if (!resolvedOrientation.Orientation.IsModelDirection())
        {
            throw new InvalidOperationException(
                $"TagPlacementGeometryFactory.BuildCenteredTagPolygon: unsupported TagOrientation '{resolvedOrientation.Orientation}'.");
        }

        var frame = BuildFrameForOrientation(zone, resolvedOrientation);

        return
        [
            ToWorldOffset(-halfWidth, -halfHeight, frame),
            ToWorldOffset(halfWidth, -halfHeight, frame),
            ToWorldOffset(halfWidth, halfHeight, frame),
            ToWorldOffset(-halfWidth, halfHeight, frame)
        ];
    }

    internal static IReadOnlyList<Point2D> BuildCenteredTagPolygon(TagSize tagSize, TagOrientation orientation, IZone zone)
    {
        return BuildCenteredTagPolygon(tagSize, ResolvedTagOrientation.ZoneFrame(orientation), zone);
    }

    internal static ProjectedTagExtents ResolveProjectedTagExtents(
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        IZone zone)
    {
        // Projection always uses the zone's own axes, even when the tag follows explicit model
        // axes. Example: a Horizontal 40×10 tag in a zone with primary axis (1,0) and secondary
        // axis (0,1) gives T 40 and D 10. If the primary axis is (0,1), T becomes the Y range, 10.
        var polygon = BuildCenteredTagPolygon(tagSize, resolvedOrientation, zone);
        var minT = double.PositiveInfinity;
        var maxT = double.NegativeInfinity;
        var minD = double.PositiveInfinity;
        var maxD = double.NegativeInfinity;

        foreach (var point in polygon)
        {
            var projectedT = point.X * zone.PrimaryAxisDirection.X
                + point.Y * zone.PrimaryAxisDirection.Y;
            var projectedD = point.X * zone.SecondaryAxisDirection.X
                + point.Y * zone.SecondaryAxisDirection.Y;

            minT = System.Math.Min(minT, projectedT);
            maxT = System.Math.Max(maxT, projectedT);
            minD = System.Math.Min(minD, projectedD);
            maxD = System.Math.Max(maxD, projectedD);
        }

        return new ProjectedTagExtents(
            maxT - minT,
            maxD - minD);
    }

    internal static (Vector2D PrimaryAxis, Vector2D SecondaryAxis) ResolveElementAxes(
        ElementPlacementGeometry geometry)
    {
        var primaryAxis = geometry.PrimaryAxis;
        // When the stored axis is effectively zero, the element's Rotation in radians supplies it;
        // for example, Rotation 0 gives (1,0). Otherwise the stored axis is scaled to unit length.
        if (primaryAxis.Length <= AxisTolerance)
        {
            primaryAxis = new Vector2D(
                System.Math.Cos(geometry.Rotation),
                System.Math.Sin(geometry.Rotation));
        }
        else
        {
            primaryAxis = primaryAxis.Normalize();
        }

        // The secondary axis is always the primary axis turned 90° counterclockwise; it is never
        // read from the geometry.
        return (primaryAxis, primaryAxis.Rotate90CCW());
    }

    private static IReadOnlyList<Point2D> BuildAxisAlignedPolygon(double halfWidth, double halfHeight)
    {
        return
        [
            new Point2D(-halfWidth, -halfHeight),
            new Point2D(halfWidth, -halfHeight),
            new Point2D(halfWidth, halfHeight),
            new Point2D(-halfWidth, halfHeight)
        ];
    }

    private static NormalizedModelDirectionFrame BuildFrameForOrientation(
        IZone zone,
        ResolvedTagOrientation resolvedOrientation)
    {
        var (primaryAxis, secondaryAxis) = ResolveReferenceFrame(zone, resolvedOrientation);
        // Perpendicular orientations use the reference secondary axis as the tag's width
        // direction. The frame's second axis is always rebuilt by rotating the first, so the
        // reference secondary axis is ignored in the other case.
        return resolvedOrientation.Orientation == TagOrientation.AnyModelDirectionPerpendicular
            ? NormalizeFrameSign(secondaryAxis, secondaryAxis.Rotate90CCW())
            : NormalizeFrameSign(primaryAxis, primaryAxis.Rotate90CCW());
    }

    private static (Vector2D PrimaryAxis, Vector2D SecondaryAxis) ResolveReferenceFrame(
        IZone zone,
        ResolvedTagOrientation resolvedOrientation)
    {
        // Explicit axes apply only when both are present; if just one is given, the zone's pair is
        // used.
        if (resolvedOrientation.ExplicitModelPrimaryAxis.HasValue
            && resolvedOrientation.ExplicitModelSecondaryAxis.HasValue)
        {
            return (
                resolvedOrientation.ExplicitModelPrimaryAxis.Value,
                resolvedOrientation.ExplicitModelSecondaryAxis.Value);
        }

        return (zone.PrimaryAxisDirection, zone.SecondaryAxisDirection);
    }

    private static NormalizedModelDirectionFrame NormalizeFrameSign(
        Vector2D primaryAxis,
        Vector2D secondaryAxis)
    {
        // Flips when the primary axis points toward negative X, or is vertical within tolerance
        // and points down, so opposite directions share one frame. Example: (-0.6, 0.8) flips to
        // (0.6, -0.8), which gives a rotation of Atan2(-0.8, 0.6) ≈ -0.93 rad.
        var shouldFlip = primaryAxis.X < -AxisTolerance
            || (System.Math.Abs(primaryAxis.X) <= AxisTolerance && primaryAxis.Y < 0d);

        // Both axes are negated together, which keeps their relative orientation.
        var normalizedPrimaryAxis = shouldFlip
            ? new Vector2D(-primaryAxis.X, -primaryAxis.Y)
            : primaryAxis;
        var normalizedSecondaryAxis = shouldFlip
            ? new Vector2D(-secondaryAxis.X, -secondaryAxis.Y)
            : secondaryAxis;

        // After the flip, the angle lies roughly in (-π/2, π/2].
        var normalizedRotationRadians = System.Math.Atan2(
            normalizedPrimaryAxis.Y,
            normalizedPrimaryAxis.X);

        return new NormalizedModelDirectionFrame(
            normalizedPrimaryAxis,
            normalizedSecondaryAxis,
            normalizedRotationRadians);
    }

    private static Point2D ToWorldOffset(
        double localX,
        double localY,
        NormalizedModelDirectionFrame frame)
    {
        // Local X runs along the primary axis and local Y along the secondary axis, with no
        // translation added.
        return new Point2D(
            frame.NormalizedPrimaryAxis.X * localX + frame.NormalizedSecondaryAxis.X * localY,
            frame.NormalizedPrimaryAxis.Y * localX + frame.NormalizedSecondaryAxis.Y * localY);
    }

    private readonly record struct NormalizedModelDirectionFrame(
        Vector2D NormalizedPrimaryAxis,
        Vector2D NormalizedSecondaryAxis,
        double NormalizedRotationRadians);
}
