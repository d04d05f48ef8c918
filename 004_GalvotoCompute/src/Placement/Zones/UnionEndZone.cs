using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Outside zone tai dau union pipe. Tag phai nam tron trong zone (ca 4 goc).
/// </summary>
public sealed class UnionEndZone : RectZoneBase, IOutsideBandCountOverride, IOutsideCenterSpanZone
{
    /// <summary>Default outside band count cho union end zone.</summary>
    public const int DefaultOutsideBandCount = 4;

    /// <summary>Tag slide range (mm) quanh T = 0.</summary>
    public const double DefaultTagSlideRangeMm = 150d;

    public int SideSign { get; }

    /// <summary>
    /// This is a fixed override of the outside band count and does not depend on the geometry.
    /// </summary>
    public int OutsideBandCount => DefaultOutsideBandCount;

    /// <summary>
    /// The tag centre may slide only within ±150 mm of T = 0, whatever the zone's own length is.
    /// </summary>
    public double CenterTMin => -DefaultTagSlideRangeMm;

    public double CenterTMax => DefaultTagSlideRangeMm;

    /// <summary>
    /// The caller supplies the geometry already built. sideSign is kept exactly as given.
    /// </summary>
    public UnionEndZone(CardinalRectZoneBuilder.ZoneGeometry geometry, int sideSign)
        : base(ZoneTypeName.UnionEndZone, geometry)
    {
        SideSign = sideSign;
    }

    public override bool ContainsRect(Rect2D rect)
    {
        // Do NOT call MarginBandZoneBase.ContainsRect (edge-clip semantics) - union-end
        // outside zone must hold tag hoan toan tu trong ra, contain check phai bat
        // buoc footprint nam trong zone 4 goc.
        return ContainsRectCorners(rect);
    }
}
