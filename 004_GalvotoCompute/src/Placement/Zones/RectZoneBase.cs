/*
 * Holds a zone's local frame (anchor, primary and secondary axis vectors, t and d bounds) plus a
 * world-space bounding rectangle, all copied once from the geometry at construction. A local point
 * (t, d) maps to world as anchor + primary*t + secondary*d. Containment runs the other way:
 * corners are projected back into (t, d) through ZoneCoordinateProjection and accepted within 0.1
 * of each bound. ComputeIdealT uses ContainsTag to pick the sibling tags in this zone and places
 * the next tag just past the furthest one.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

public abstract class RectZoneBase : IZone
{
    protected RectZoneBase(ZoneTypeName typeName, CardinalRectZoneBuilder.ZoneGeometry geometry)
    {
        TypeName = typeName;
        Anchor = geometry.Anchor;
        PrimaryAxisDirection = geometry.PrimaryAxis;
        SecondaryAxisDirection = geometry.SecondaryAxis;
        T_min = geometry.TMin;
        T_max = geometry.TMax;
        D_min = geometry.DMin;
        D_max = geometry.DMax;
        Region = geometry.Region;
    }

    public ZoneTypeName TypeName { get; }
    public Point2D Anchor { get; }
    public Vector2D PrimaryAxisDirection { get; }
    public Vector2D SecondaryAxisDirection { get; }
    public double T_min { get; }
    public double T_max { get; }
    public double D_min { get; }
    public double D_max { get; }
    public Rect2D Region { get; }
    public virtual bool AllowOwnBodyOverlap => false;
    public virtual CardinalDirection? Direction => null;

    public virtual Point2D ToWorldPosition(double t, double d) =>
        Anchor + PrimaryAxisDirection * t + SecondaryAxisDirection * d;

    public virtual bool ContainsRect(Rect2D rect)
    {
        // Cheap world-aligned rejection against Region, with the same 0.1 tolerance, before the
        // per-corner projection.
        if (rect.MinX < Region.MinX - 0.1 || rect.MaxX > Region.MaxX + 0.1 ||
            rect.MinY < Region.MinY - 0.1 || rect.MaxY > Region.MaxY + 0.1)
        {
            return false;
        }

        return ContainsRectCorners(rect);
    }

    public virtual bool ContainsTag(TagFootprint2D footprint) =>
        ContainsCorners(footprint.Corners);

    /// <summary>
    /// The result is the largest projected t of any sibling inside this zone plus the padding,
    /// clamped to [T_min, T_max]. For example, siblings reaching t=40 and t=55 with padding 5 give
    /// 60, which becomes 50 if T_max is 50.
    /// </summary>
    public double ComputeIdealT(IReadOnlyList<PlacedTag> siblingTags, double intraTagPadding)
    {
        var maxTr = double.NegativeInfinity;
        foreach (var sibling in siblingTags)
        {
            if (!ContainsTag(sibling.Footprint))
            {
                continue;
            }

            var siblingR = ProjectMaxT(sibling);
            if (siblingR > maxTr) maxTr = siblingR;
        }

        // When no sibling lies in the zone, 0 is returned without clamping, so the result can sit
        // outside [T_min, T_max] if that range excludes 0.
        if (double.IsNegativeInfinity(maxTr))
        {
            return 0;
        }

        return FrameworkCompatibility.Clamp(maxTr + intraTagPadding, T_min, T_max);
    }

    protected bool ContainsCorners(IReadOnlyList<Point2D> corners)
    {
        foreach (var corner in corners)
        {
            if (!ContainsCorner(corner))
            {
                return false;
            }
        }

        return true;
    }

    protected bool ContainsRectCorners(Rect2D rect)
    {
        var corners = new[]
        {
            new Point2D(rect.MinX, rect.MinY),
            new Point2D(rect.MaxX, rect.MinY),
            new Point2D(rect.MaxX, rect.MaxY),
            new Point2D(rect.MinX, rect.MaxY)
        };

        return ContainsCorners(corners);
    }

    private bool ContainsCorner(Point2D corner)
    {
        // Each bound is widened by 0.1, so corners lying on an edge still count despite rounding
        // in the projection.
        var (u, v) = ZoneCoordinateProjection.ToLocalCoordinates(
            corner, Anchor, PrimaryAxisDirection, SecondaryAxisDirection);
        return u >= T_min - 0.1 &&
               u <= T_max + 0.1 &&
               v >= D_min - 0.1 &&
               v <= D_max + 0.1;
    }

    private double ProjectMaxT(PlacedTag tag)
    {
        return ProjectMaxT(tag.Footprint.Corners);
    }

    private double ProjectMaxT(IReadOnlyList<Point2D> corners)
    {
        // An empty corner list leaves negative infinity, which never wins the caller's maximum.
        var maxT = double.NegativeInfinity;
        foreach (var corner in corners)
        {
            var (t, _) = ZoneCoordinateProjection.ToLocalCoordinates(
                this, corner);
            if (t > maxT) maxT = t;
        }

        return maxT;
    }
}
