/*
 * Defines zones that keep the tag centre inside the host's own rectangle in view axes. Build makes
 * a single calculation. Its grown rectangle becomes the zone geometry, which is wide enough to
 * cover a whole tag whose centre sits on the host edge. Its ungrown half sizes are kept for the
 * containment test and for the centre ranges. Containment allows a 0.1 slack on each axis. The
 * centre ranges ignore band depth and tag size.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// A rectangular zone centred on a host footprint: tag centres are confined to the host's viewing rectangle,
/// and the zone geometry is grown by half the tag extent along both axes.
/// </summary>
public abstract class HostRectInsideZoneBase : RectZoneBase, IVariableBandZone, IInsideCenterDepthZone
{
    private const double ContainmentEpsilonMm = 0.1;

    private readonly double _halfAlongFace;
    private readonly double _halfOutward;

    /// <summary>
    /// Builds once and then chains to the private constructor. This lets the base geometry and the
    /// two half-size fields come from the same result.
    /// </summary>
    protected HostRectInsideZoneBase(
        ZoneTypeName typeName, PlacementCandidate candidate, SimpleZoneParams zoneParams, OverflowVisualFrame visualFrame)
        : this(typeName, Build(typeName, candidate, zoneParams, visualFrame))
    {
    }

    private HostRectInsideZoneBase(ZoneTypeName typeName, Built built)
        : base(typeName, built.Geometry)
    {
        _halfAlongFace = built.HalfAlongFace;
        _halfOutward = built.HalfOutward;
    }

    public override bool AllowOwnBodyOverlap => true;

    /// <summary>
    /// The footprint centre is projected into the zone's (t, d) frame and compared against the
    /// ungrown host halves, not against the grown zone limits.
    /// </summary>
    public override bool ContainsTag(TagFootprint2D footprint)
    {
        (double t, double d) = ZoneCoordinateProjection.ToLocalCoordinates(
            footprint.ExactBox.Center, Anchor, PrimaryAxisDirection, SecondaryAxisDirection);
        return System.Math.Abs(t) <= _halfAlongFace + ContainmentEpsilonMm
            && System.Math.Abs(d) <= _halfOutward + ContainmentEpsilonMm;
    }

    /// <summary>
    /// Always returns the one interval spanning the host's A half-size, whatever d and the tag
    /// extents are.
    /// </summary>
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(double d, double tagExtentInT, double tagExtentInD)
        => [(-_halfAlongFace, _halfAlongFace)];

    public (double Min, double Max) ResolveInsideCenterDRange(double tagExtentInD)
        => (-_halfOutward, _halfOutward);

    // Rect centred on the host rectangle, each half-size grown by half the first-frame tag extent along that axis.
    private static Built Build(ZoneTypeName typeName, PlacementCandidate candidate, SimpleZoneParams zoneParams, OverflowVisualFrame visualFrame)
    {
        WorldZoneAxisResolution worldAxes = PlacementSemanticFrameResolver.ResolveWorldZoneAxes(
            CardinalDirection.Above, visualFrame.ScreenRightAxis, visualFrame.ScreenUpAxis);
        Vector2D aAxis = worldAxes.AlongFaceModelAxis;
        Vector2D bAxis = worldAxes.OutwardModelAxis;

        HostRect host = HostRect.Resolve(candidate.Geometry, aAxis, bAxis);
        (double tagExtentInA, double tagExtentInB) = TagOrientationPlanner.FirstFrameExtentsForZoneType(
            typeName, candidate, aAxis, bAxis, visualFrame);

        // Example: HalfA 500 and a tag A extent of 200 give a geometry half of 600. Centres are
        // still limited to ±500.
        double halfAlongFace = host.HalfA + tagExtentInA / 2.0;
        double halfOutwardDepth = host.HalfB + tagExtentInB / 2.0;

        Point2D corner00 = host.Center + aAxis * -halfAlongFace + bAxis * -halfOutwardDepth;
        Point2D corner10 = host.Center + aAxis * halfAlongFace + bAxis * -halfOutwardDepth;
        Point2D corner11 = host.Center + aAxis * halfAlongFace + bAxis * halfOutwardDepth;
        Point2D corner01 = host.Center + aAxis * -halfAlongFace + bAxis * halfOutwardDepth;

        var geometry = new CardinalRectZoneBuilder.ZoneGeometry(
            Anchor: host.Center,
            PrimaryAxis: aAxis,
            SecondaryAxis: bAxis,
            TMin: -halfAlongFace,
            TMax: halfAlongFace,
            DMin: -halfOutwardDepth,
            DMax: halfOutwardDepth,
            Region: AabbOf(corner00, corner10, corner11, corner01));

        // The stored halves are the host's own and do not include the tag growth that the geometry
        // gets.
        return new Built(
            Geometry: geometry,
            HalfAlongFace: host.HalfA,
            HalfOutward: host.HalfB);
    }

    private static Rect2D AabbOf(params Point2D[] corners)
    {
        double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X);
        double minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
        return new Rect2D(minX, minY, maxX, maxY);
    }

    private readonly record struct Built(
        CardinalRectZoneBuilder.ZoneGeometry Geometry,
        double HalfAlongFace,
        double HalfOutward);
}
