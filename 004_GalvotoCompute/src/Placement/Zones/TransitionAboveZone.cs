using System.Collections.Generic;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Dải ngoài của reducer phía trục phụ dương. Dựng từ hull polygon của reducer;
/// nếu không có polygon thì dùng profile chuyển tiếp của reducer.
/// </summary>
public sealed class TransitionAboveZone : RectZoneBase, IZoneDebugBoundary, ITapRunSideZone
{
    /// <summary>
    /// sideSign +1 makes the outward axis +secondary. The polygon band is tried first, with the
    /// profile rectangle as the fallback.
    /// </summary>
    public TransitionAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm)
        : this(TransitionOutsideZoneBuilder.Build(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, sideSign: +1))
    {
    }

    /// <summary>
    /// The geometry is built once and then split between the base frame and the run-side
    /// properties, so they always describe the same zone.
    /// </summary>
    private TransitionAboveZone(PolygonZoneBuilder.PolygonZoneGeometry zoneGeometry)
        : base(ZoneTypeName.TransitionAboveZone, zoneGeometry.Geometry)
    {
        DebugBoundary = zoneGeometry.DebugBoundary;
        RunSideEdgeAlignment = zoneGeometry.RunSideEdgeAlignment;
        RunSideEdgeLength = zoneGeometry.RunSideEdgeLength;
    }

    public IReadOnlyList<Point2D> DebugBoundary { get; }

    public double? RunSideEdgeAlignment { get; }

    public double? RunSideEdgeLength { get; }

    public override CardinalDirection? Direction => CardinalDirection.Above;
}
