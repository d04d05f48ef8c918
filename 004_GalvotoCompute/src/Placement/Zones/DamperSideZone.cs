/*
 * Builds rectangular side zones for an element. BuildZones first resolves one or two oriented
 * bodies from the placement geometry, then adds a pair of DamperSideZone strips for each body, one
 * on each side. Body resolution tries an explicit oriented box first, then a run axis taken from
 * the connectors, then the element's own axes. A swapped alternate body is added when the primary
 * axis came from an explicit axis or a displayed body. Strip length and depth come from the tag
 * extents reported by TagOrientationPlanner plus fixed margins, and each zone keeps its side sign
 * and a fixed outside band count.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class DamperSideZone : RectZoneBase, IOutsideBandCountOverride
{
    public const int DefaultOutsideBandCount = 8;
    public const double DefaultTagSlideRangeMm = 150.0;

    public int SideSign { get; }

    /// <summary>
    /// Fixed at 8 for every damper side zone, whichever side or body it was built for.
    /// </summary>
    public int OutsideBandCount => DefaultOutsideBandCount;

    public DamperSideZone(CardinalRectZoneBuilder.ZoneGeometry geometry, int sideSign)
        : base(ZoneTypeName.DamperSideZone, geometry)
    {
        // +1 or -1, matching the side that LateralSideZoneGeometry.Build was given for this zone's
        // geometry.
        SideSign = sideSign;
    }

    public override bool ContainsRect(Rect2D rect) => ContainsRectCorners(rect);
}

public static class DamperSideZoneBuilder
{
    /// <summary>
    /// Connector positions this close or closer are treated as coincident, so they cannot define a
    /// run direction.
    /// </summary>
    private const double MinConnectorSeparationMm = 1.0;

    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        var bodies = ResolveBodies(candidate.Geometry);
        // With no usable body there is nothing to attach a strip to, so the result is an empty
        // list, not an error.
        if (bodies.Count == 0)
        {
            return System.Array.Empty<IZone>();
        }

        var zones = new List<IZone>(bodies.Count * 2);
        foreach (var body in bodies)
        {
            var (tBand, dBand) = TagOrientationPlanner.MaxExtentsForZoneType(
                ZoneTypeName.DamperSideZone,
                candidate,
                body.AxisX,
                body.AxisY,
                visualFrame);
            // Half-length of the strip along the body: the slide range plus half the tag band,
            // e.g. tBand 200 gives 150 + 100 = 250, so t runs from -250 to 250.
            var tagSpanAlongBody = DamperSideZone.DefaultTagSlideRangeMm + tBand / 2.0;
            // Depth away from the body, e.g. host offset 50 and dBand 100 give 50 + 100 + 350 =
            // 500.
            var perpExtent = hostOffsetMm + dBand + 350.0;

            zones.Add(new DamperSideZone(
                LateralSideZoneGeometry.Build(
                    body,
                    sideSign: +1,
                    tMin: -tagSpanAlongBody,
                    tMax: tagSpanAlongBody,
                    dMax: perpExtent),
                sideSign: +1));
            zones.Add(new DamperSideZone(
                LateralSideZoneGeometry.Build(
                    body,
                    sideSign: -1,
                    tMin: -tagSpanAlongBody,
                    tMax: tagSpanAlongBody,
                    dMax: perpExtent),
                sideSign: -1));
        }

        return zones;
    }

    /// <summary>
    /// Returns the bodies that strips are built around; an empty result makes BuildZones produce no
    /// zones.
    /// </summary>
    private static IReadOnlyList<OBB> ResolveBodies(ElementPlacementGeometry geometry)
    {
        if (geometry.OrientedBox is { } box)
        {
            return new[] { box };
        }

        if (geometry.PrimaryExtent <= 0 || geometry.SecondaryExtent <= 0)
        {
            return System.Array.Empty<OBB>();
        }

        var (primaryAxis, secondaryAxis) = TagPlacementGeometryFactory.ResolveElementAxes(geometry);
        // A connector run overrides the element axes, and the extents are re-projected onto the
        // run axis and its perpendicular so the box still covers the element.
        if (TryResolveConnectorRun(geometry.Connectors, out var runAxis))
        {
            var orthogonal = runAxis.Rotate90CCW();
            return new[]
            {
                new OBB(
                    geometry.Center,
                    runAxis,
                    orthogonal,
                    ExtentAlong(runAxis, primaryAxis, secondaryAxis, geometry),
                    ExtentAlong(orthogonal, primaryAxis, secondaryAxis, geometry))
            };
        }

        var preferred = new OBB(
            geometry.Center, primaryAxis, secondaryAxis,
            geometry.PrimaryExtent, geometry.SecondaryExtent);

        // Only axes from an explicit axis or a displayed body also get the swapped alternate,
        // which doubles the zones to four.
        if (geometry.PrimaryAxisSource != PlacementAxisSource.ExplicitAxis &&
            geometry.PrimaryAxisSource != PlacementAxisSource.DisplayedBody)
        {
            return new[] { preferred };
        }

        var alternate = new OBB(
            geometry.Center, secondaryAxis, primaryAxis,
            geometry.SecondaryExtent, geometry.PrimaryExtent);
        return new[] { preferred, alternate };
    }

    /// <summary>
    /// Uses only the first two connectors. If they are more than 1 mm apart, the run is the
    /// direction from the first to the second. Otherwise it falls back to the first connector's
    /// Direction, and fails when that vector is near zero.
    /// </summary>
    private static bool TryResolveConnectorRun(
        IReadOnlyList<ConnectorInfo>? connectors,
        out Vector2D runAxis)
    {
        runAxis = default;
        if (connectors is null || connectors.Count == 0)
        {
            return false;
        }

        if (connectors.Count >= 2)
        {
            var delta = connectors[1].Position - connectors[0].Position;
            if (delta.Length > MinConnectorSeparationMm)
            {
                runAxis = delta.Normalize();
                return true;
            }
        }

        var first = connectors[0].Direction;
        if (first.Length <= 1e-9)
        {
            return false;
        }

        runAxis = first.Normalize();
        return true;
    }

    /// <summary>
    /// Half-extent of the element box projected onto a unit axis, e.g. an axis at 45° to the
    /// primary axis with extents 100 and 50 gives 0.707·100 + 0.707·50 ≈ 106.1.
    /// </summary>
    private static double ExtentAlong(
        Vector2D axis,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        ElementPlacementGeometry geometry)
    {
        return System.Math.Abs(axis.DotProduct(primaryAxis)) * geometry.PrimaryExtent
             + System.Math.Abs(axis.DotProduct(secondaryAxis)) * geometry.SecondaryExtent;
    }
}
