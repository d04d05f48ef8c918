using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using PlacementMath = Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Shared geometry for the world-anchored rectangular outside zones (World Top/Bottom/Right/Left).
/// AABB-range model. The model axes come from
/// <see cref="PlacementSemanticFrameResolver.ResolveWorldZoneAxes"/>; the zone sits adjacent to the
/// host AABB's face on the requested outward direction, symmetric around the host center on the
/// along axis and starting a fixed <see cref="WorldZoneHostClearanceMm"/> outward.
/// </summary>
public static class WorldAlignedZoneBuilder
{
    /// <summary>
    /// A fixed gap from the host face. hostOffsetMm never moves the zone's start, only its far
    /// edge.
    /// </summary>
    private const double WorldZoneHostClearanceMm = 5.0;

    public static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        CardinalDirection outwardDirection,
        ZoneTypeName zoneTypeName)
    {
        WorldZoneAxisResolution resolution = PlacementSemanticFrameResolver.ResolveWorldZoneAxes(
            outwardDirection, visualFrame.ScreenRightAxis, visualFrame.ScreenUpAxis);
        Vector2D outward = resolution.OutwardModelAxis;
        Vector2D along = resolution.AlongFaceModelAxis;

        // The host rectangle is resolved in view-aligned terms, so its faces line up with the
        // screen-derived outward and along axes.
        HostRect host = HostRect.ResolveViewAligned(candidate.Geometry, visualFrame);
        // Host AABB half-extents along the face axis and the outward axis.
        double hostSpanAlongModel = host.HalfExtentAlong(along);
        // Used to push c0 from the host center onto the face in the outward direction.
        double hostSpanOutwardModel = host.HalfExtentAlong(outward);

        // The along/outward extents are the zone's own text footprint (see
        // TagOrientationPlanner.MaxExtentsForZoneType).
        (double zoneAlongMax, double zoneOutwardMax) = TagOrientationPlanner.MaxExtentsForZoneType(
            zoneTypeName, candidate, along, outward, visualFrame);

        // The zone is wide along the host face so its tag line(s) fit without wrapping. The along
        // half-span is the host half-extent scaled by the zone's span factor plus half a tag width,
        // on each side of the host center.
        double alongHalf = hostSpanAlongModel * OutsideZoneCenterSpanResolver.ResolveFactor(zoneTypeName, zoneParams)
            + (zoneAlongMax / 2.0);

        // Example: hostOffset 20 and outwardMax 30 give an outward range of 5..405 (5 + 20 + 30 +
        // 350).
        double startOutward = WorldZoneHostClearanceMm;
        double endOutward = WorldZoneHostClearanceMm
            + hostOffsetMm
            + zoneOutwardMax
            + 350d;

        // c0 is the midpoint of the host face, and the zone's along range is symmetric about it.
        PlacementMath.Point2D c0 = host.Center + outward * hostSpanOutwardModel;
        PlacementMath.Point2D p0 = c0 + along * -alongHalf + outward * startOutward;
        PlacementMath.Point2D p1 = c0 + along * alongHalf + outward * startOutward;
        PlacementMath.Point2D p2 = c0 + along * alongHalf + outward * endOutward;
        PlacementMath.Point2D p3 = c0 + along * -alongHalf + outward * endOutward;

        return new CardinalRectZoneBuilder.ZoneGeometry(
            c0, along, outward, -alongHalf, alongHalf, startOutward, endOutward, AabbOf(p0, p1, p2, p3));
    }

    /// <summary>
    /// Min/max over every corner, so the result does not depend on corner order or on axis tilt.
    /// </summary>
    private static Rect2D AabbOf(
        PlacementMath.Point2D topLeft,
        PlacementMath.Point2D topRight,
        PlacementMath.Point2D bottomRight,
        PlacementMath.Point2D bottomLeft)
    {
        double minX = System.Math.Min(System.Math.Min(topLeft.X, topRight.X), System.Math.Min(bottomRight.X, bottomLeft.X));
        double maxX = System.Math.Max(System.Math.Max(topLeft.X, topRight.X), System.Math.Max(bottomRight.X, bottomLeft.X));
        double minY = System.Math.Min(System.Math.Min(topLeft.Y, topRight.Y), System.Math.Min(bottomRight.Y, bottomLeft.Y));
        double maxY = System.Math.Max(System.Math.Max(topLeft.Y, topRight.Y), System.Math.Max(bottomRight.Y, bottomLeft.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }
}
