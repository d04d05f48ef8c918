using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Sweep-elbow outer zone. Each instance owns one debug boundary polygon
/// and a normalised arc position along the elbow.
/// <para>
/// For a fan zone the per-band center ranges intersect the zone's
/// [T_min, T_max] range with a fan envelope of half-width
/// <c>(supportRadius + d) * tan(halfAngle)</c>.
/// </para>
/// </summary>
public sealed class SweepElbowOuterZone
    : RectZoneBase, IVariableBandZone, IZoneDebugBoundary, IOutsideBandCountOverride, IOutsideCenterSpanZone, IApexCenteredZone
{
    private readonly double _supportRadius;
    private readonly double _halfAngleTan;

    internal SweepElbowOuterZone(
        CardinalRectZoneBuilder.ZoneGeometry geometry,
        IReadOnlyList<Point2D> debugBoundary,
        int zoneIndex,
        double normalizedArcPosition,
        bool isFan,
        bool isApex,
        double halfAngleRadians,
        double supportRadius)
        : base(ZoneTypeName.SweepElbowOuterZone, geometry)
    {
        DebugBoundary = debugBoundary;
        ZoneIndex = zoneIndex;
        NormalizedArcPosition = normalizedArcPosition;
        IsFan = isFan;
        IsApex = isApex;
        HalfAngleRadians = halfAngleRadians;
        // The tangent is computed once here. Near π/2 it grows very large, and the T range then
        // governs the fan.
        _halfAngleTan = System.Math.Tan(halfAngleRadians);
        _supportRadius = supportRadius;
    }

    public int ZoneIndex { get; }

    public double NormalizedArcPosition { get; }

    public bool IsFan { get; }

    public bool IsApex { get; }

    public double HalfAngleRadians { get; }

    /// <summary>
    /// Support radius used to derive the fan envelope.
    /// </summary>
    public double SupportRadius => _supportRadius;

    /// <summary>
    /// Every instance reports eight outside bands.
    /// </summary>
    public int OutsideBandCount => 8;

    /// <summary>
    /// Unnarrowed range; per-band fan narrowing is applied in ResolveCenterRangesAtBand.
    /// </summary>
    public double CenterTMin => T_min;

    public double CenterTMax => T_max;

    /// <summary>
    /// Apex position in zone-local <c>t</c>; always 0.
    /// </summary>
    public double ApexCenterT => 0;

    public IReadOnlyList<Point2D> DebugBoundary { get; }

    /// <summary>
    /// Per-band legal center ranges.
    /// <para>
    /// For a fan zone (<see cref="IsFan"/> = true) the range
    /// [T_min, T_max] is intersected with the fan envelope at radius
    /// <c>supportRadius + d</c>:
    /// <code>
    ///   band_reach(d) = max(0, supportRadius + d) * Tan(halfAngle)
    ///   range         = [max(T_min, -band_reach(d)),
    ///                    min(T_max,  band_reach(d))]
    /// </code>
    /// </para>
    /// <para>
    /// For a non-fan zone the range is [T_min, T_max] unchanged.
    /// </para>
    /// </summary>
    /// <inheritdoc />
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(
        double d,
        double tagExtentInT,
        double tagExtentInD)
    {
        if (!IsFan)
        {
            return new[] { (T_min, T_max) };
        }

        // Flooring at 0 means bands with d below -supportRadius get zero reach. Their range then
        // shrinks to at most t = 0. For example, supportRadius 400 and d 100 at a half-angle of
        // π/6 give a reach of about 289, so T range [-300, 300] becomes [-289, 289].
        var radius = System.Math.Max(0, _supportRadius + d);
        var bandReach = radius * _halfAngleTan;
        var minT = System.Math.Max(T_min, -bandReach);
        var maxT = System.Math.Min(T_max, bandReach);
        return new[] { (minT, maxT) };
    }

    public override bool ContainsRect(Rect2D rect)
    {
        // Only the rectangle's center is tested, against the same fan
        // envelope used by ResolveCenterRangesAtBand.
        var center = new Point2D((rect.MinX + rect.MaxX) / 2, (rect.MinY + rect.MaxY) / 2);
        return ContainsCenter(center);
    }

    public override bool ContainsTag(TagFootprint2D footprint)
    {
        double sumX = 0, sumY = 0;
        foreach (var corner in footprint.Corners)
        {
            sumX += corner.X;
            sumY += corner.Y;
        }

        // With no corners this divides by zero, giving NaN. Every comparison in ContainsCenter
        // then fails, so the tag is reported outside.
        var count = footprint.Corners.Count;
        return ContainsCenter(new Point2D(sumX / count, sumY / count));
    }

    private bool ContainsCenter(Point2D center)
    {
        var (u, v) = ZoneCoordinateProjection.ToLocalCoordinates(this, center);
        // The d bounds apply to fan and non-fan zones alike.
        if (v < D_min - 0.1 || v > D_max + 0.1)
        {
            return false;
        }

        if (!IsFan)
        {
            return u >= T_min - 0.1 && u <= T_max + 0.1;
        }

        // Same fan envelope as ResolveCenterRangesAtBand.
        var radius = System.Math.Max(0, _supportRadius + v);
        var fanHalfAtHere = radius * _halfAngleTan;
        // In the fan case only the envelope bounds u; T_min and T_max are not applied here.
        return u >= -fanHalfAtHere - 0.1 && u <= fanHalfAtHere + 0.1;
    }
}
