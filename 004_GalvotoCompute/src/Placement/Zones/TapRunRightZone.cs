/*
 * Builds the right-hand run-side zone of a tee. The public constructor passes the candidate, zone
 * params and offsets to TapAlignedZoneBuilder.BuildRunSide with sideSign +1. The private
 * constructor hands the resulting Geometry to the base class and keeps the debug boundary and
 * run-side edge values from the same result.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Zone hop qua goc '+' cua chu T tren RUN side (nhanh ngang ben phai RunHost).
/// Trien khai theo <see cref="TapAlignedZoneBuilder.BuildRunSide"/>.
/// </summary>
public sealed class TapRunRightZone : RectZoneBase, IZoneDebugBoundary, ITapRunSideZone
{
    public TapRunRightZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm)
        : this(TapAlignedZoneBuilder.BuildRunSide(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, sideSign: +1))
    {
    }

    private TapRunRightZone(PolygonZoneBuilder.PolygonZoneGeometry zoneGeometry)
        : base(ZoneTypeName.TapRunRightZone, zoneGeometry.Geometry)
    {
        DebugBoundary = zoneGeometry.DebugBoundary;
        RunSideEdgeAlignment = zoneGeometry.RunSideEdgeAlignment;
        RunSideEdgeLength = zoneGeometry.RunSideEdgeLength;
    }

    public IReadOnlyList<Point2D> DebugBoundary { get; }

    public double? RunSideEdgeAlignment { get; }

    public double? RunSideEdgeLength { get; }

    /// <summary>
    /// Direction is fixed as Right, paired with the sideSign of +1 passed to the builder.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Right;
}
