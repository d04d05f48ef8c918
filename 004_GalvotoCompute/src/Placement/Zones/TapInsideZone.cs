/*
 * Inside zone for a tap, with geometry from TapAlignedZoneBuilder.BuildInside. When that result
 * carries an interior polygon, tag containment and centre ranges are tested against it; otherwise
 * the rectangular frame from RectZoneBase is used. Tags may overlap the host's own body here.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Zona interna del tap.
/// </summary>
public sealed class TapInsideZone : RectZoneBase, IZoneDebugBoundary, IVariableBandZone
{
    /// <summary>
    /// Null when the built geometry carried no interior polygon, which switches the methods below
    /// to rectangle behaviour.
    /// </summary>
    private readonly Point2D[]? _interiorPolygon;

    public TapInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : this(TapAlignedZoneBuilder.BuildInside(candidate, zoneParams, hostOffsetMm))
    {
    }

    private TapInsideZone(PolygonZoneBuilder.PolygonZoneGeometry zoneGeometry)
        : base(ZoneTypeName.TapInsideZone, zoneGeometry.Geometry)
    {
        DebugBoundary = zoneGeometry.DebugBoundary;
        _interiorPolygon = zoneGeometry.InteriorPolygon;
    }

    /// <summary>
    /// Boundary of the tap body inset by the host offset.
    /// </summary>
    public IReadOnlyList<Point2D> DebugBoundary { get; }

    /// <summary>
    /// Host's own body overlap is intentional for this zone.
    /// </summary>
    public override bool AllowOwnBodyOverlap => true;

    public override bool ContainsRect(Rect2D rect)
        => ContainsRectCorners(rect);

    public override bool ContainsTag(TagFootprint2D footprint)
    {
        if (_interiorPolygon is null)
            return base.ContainsTag(footprint);
        return PolygonZoneBuilder.ContainsPolygonCorners(_interiorPolygon, footprint.Corners);
    }

    /// <summary>
    /// The fallback range keeps the tag's whole T extent inside the frame and does not depend on d.
    /// Example: T from −350 to 350 and a tag 200 wide give centres from −250 to 250; a tag wider
    /// than 700 gives an empty list.
    /// </summary>
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(
        double d, double tagExtentInT, double tagExtentInD)
    {
        if (_interiorPolygon is null)
        {
            var rtMin = T_min + tagExtentInT / 2.0;
            var rtMax = T_max - tagExtentInT / 2.0;
            return rtMin <= rtMax
                ? [(rtMin, rtMax)]
                : [];
        }

        // The polygon path passes this zone's anchor and both axis directions to the shared
        // helper.
        return PolygonZoneBuilder.ResolvePolygonCenterRangesAtBand(
            _interiorPolygon, Anchor, PrimaryAxisDirection, SecondaryAxisDirection,
            d, tagExtentInT, tagExtentInD);
    }
}
