/*
 * Defines zones that lie inside the candidate's own body. DuctLikeInsideZoneBase builds a frame
 * centered on the candidate whose t and d ranges are the body half-extents shrunk by the host
 * offset. It lets tags overlap the element's own body and accepts a rectangle only when its
 * corners are inside. DuctInsideZone and ObliqueElbowInsideZone differ only in the type name they
 * pass.
 */
using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

public abstract class DuctLikeInsideZoneBase : RectZoneBase
{
    protected DuctLikeInsideZoneBase(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : base(typeName, Build(candidate, zoneParams, hostOffsetMm))
    {
    }

    /// <summary>
    /// Inside zones sit on the host by design, so overlap with the candidate's own body must not
    /// disqualify a tag.
    /// </summary>
    public override bool AllowOwnBodyOverlap => true;

    public override bool ContainsRect(Rect2D rect) => ContainsRectCorners(rect);

    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
    {
        var primaryAxis = candidate.Geometry.PrimaryAxis;
        var secondaryAxis = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);

        // The inset is clamped at zero, e.g. PrimaryExtent 300 with offset 50 gives tHalf 250,
        // while an offset of 400 gives 0, a zero-width range.
        var tHalf = System.Math.Max(0.0, candidate.Geometry.PrimaryExtent - hostOffsetMm);
        var dHalf = System.Math.Max(0.0, candidate.Geometry.SecondaryExtent - hostOffsetMm);

        // The corners use the full, unshrunk extents, so the bounding region covers the whole body
        // even though the t and d ranges are inset.
        var topRight = candidate.Geometry.Center
            + primaryAxis * candidate.Geometry.PrimaryExtent
            + secondaryAxis * candidate.Geometry.SecondaryExtent;
        var topLeft = candidate.Geometry.Center
            + primaryAxis * (-candidate.Geometry.PrimaryExtent)
            + secondaryAxis * candidate.Geometry.SecondaryExtent;
        var bottomLeft = candidate.Geometry.Center
            + primaryAxis * (-candidate.Geometry.PrimaryExtent)
            + secondaryAxis * (-candidate.Geometry.SecondaryExtent);
        var bottomRight = candidate.Geometry.Center
            + primaryAxis * candidate.Geometry.PrimaryExtent
            + secondaryAxis * (-candidate.Geometry.SecondaryExtent);
        var aabb = AabbOf(topRight, topLeft, bottomLeft, bottomRight);

        // The frame is anchored at the body center, so the ranges are symmetric about zero.
        return new CardinalRectZoneBuilder.ZoneGeometry(
            candidate.Geometry.Center,
            primaryAxis,
            secondaryAxis,
            -tHalf,
            tHalf,
            -dHalf,
            dHalf,
            aabb);
    }

    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        var maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        var minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        var maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }
}

/// <summary>
/// Plain inside zone, using DuctInsideZone as its type name.
/// </summary>
public sealed class DuctInsideZone : DuctLikeInsideZoneBase
{
    public DuctInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : base(ZoneTypeName.DuctInsideZone, candidate, zoneParams, hostOffsetMm)
    {
    }
}

/// <summary>
/// Same geometry as DuctInsideZone, under the ObliqueElbowInsideZone type name.
/// </summary>
public sealed class ObliqueElbowInsideZone : DuctLikeInsideZoneBase
{
    public ObliqueElbowInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : base(ZoneTypeName.ObliqueElbowInsideZone, candidate, zoneParams, hostOffsetMm)
    {
    }
}
