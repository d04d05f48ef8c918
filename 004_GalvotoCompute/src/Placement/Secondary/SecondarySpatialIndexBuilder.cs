using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Rebuilds blocking environment geometry with catalog-resolved insulation. Host thickness
/// remains verified external data, while this index must reflect the tag-local thickness selected
/// by the user catalog.
/// </summary>
public static class SecondarySpatialIndexBuilder
{
    public static SpatialIndex Build(
        IReadOnlyList<ElementPlacementGeometry> elements)
    {
        var index = new SpatialIndex(cellSize: 300.0);
        foreach (var element in elements)
        {
            // A non-blocking element adds nothing: no body, no lines and no graphics.
            if (element.IsNonBlocking)
            {
                continue;
            }

            // The outer envelope is used only when an element has neither footprint OBBs nor
            // polygons.
            if (!InsertPreciseFootprints(index, element))
            {
                InsertOuterEnvelope(index, element);
            }
            // Raw orthogonal centerlines must be checked independently of the
            // duct envelope. Checking only the envelope would let a strong
            // alignment signal or measurement bonus "see through" a selected
            // conveyor by pulling a tag toward the body's true centerline.
            InsertVisibleLines(index, element);
            // Symbolic graphics are indexed whichever body path was taken.
            var symbolicGraphics = element.VisibleGraphics;
            if (symbolicGraphics is not null)
            {
                index.InsertSymbolicGraphics(symbolicGraphics, element.ElementId);
            }
        }
        return index;
    }

    /// <summary>
    /// Uses the exact visible 2D geometry extracted from the real Revit family. The outer bounding
    /// rectangle of a non-rectangular plan can be many millimeters larger than the element itself
    /// and is therefore reserved only as a fallback when no valid polygon is available.
    /// </summary>
    private static bool InsertPreciseFootprints(
        SpatialIndex index, ElementPlacementGeometry element)
    {
        var inserted = false;

        if (element.FootprintOBBs is { Count: > 0 })
        {
            foreach (var obb in element.FootprintOBBs)
            {
                var expanded = ExpandInsulation(obb, element);
                index.Insert(expanded, element.ElementId,
                    SpatialEntryKind.HostBody);
            }
            inserted = true;
        }

        if (element.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in element.FootprintPolygons)
            {
                index.Insert(
                    CollisionMath.InflateConvexPolygon(polygon, ResolveInsulationThickness(element)), element.ElementId,
                    SpatialEntryKind.HostBody);
            }
            inserted = true;
        }

        return inserted;
    }

    private static void InsertOuterEnvelope(
        SpatialIndex index, ElementPlacementGeometry element)
    {
        // An oriented box is preferred over the world-aligned bounding box.
        if (element.OrientedBox is { } obb)
        {
            index.Insert(
                ExpandInsulation(obb, element),
                element.ElementId,
                SpatialEntryKind.HostBody);
            return;
        }

        var insulation = ResolveInsulationThickness(element);
        var boundingBox = insulation > 0
            ? element.BoundingBox.Inflate(insulation)
            : element.BoundingBox;
        index.Insert(
            boundingBox,
            element.ElementId,
            SpatialEntryKind.HostBody);
    }

    private static OBB ExpandInsulation(OBB obb, ElementPlacementGeometry element)
    {
        var insulation = ResolveInsulationThickness(element);
        if (insulation <= 0)
        {
            return obb;
        }

        // 世界四角是缓存，原地修改会让 OBB 的代码定义和缓存形状互相撕裂
        var expanded = obb;
        // Only ExtentY grows, so insulation thickens the box across its local Y axis and leaves
        // its length alone. ExtentY 150 plus 25 gives 175, so the full width goes from 300 to 350.
        expanded.ExtentY = obb.ExtentY + insulation;
        return expanded;
    }

    private static double ResolveInsulationThickness(
        ElementPlacementGeometry element)
    {
        // Only duct groups carry insulation. A missing thickness counts as 0.
        var chargesInsulation = element.ElementGroup
            is ElementGroup.Duct
            or ElementGroup.FabricationDuct
            or ElementGroup.FlexDuct;
        return chargesInsulation
            ? element.InsulationThicknessMm ?? 0d
            : 0d;
    }

    private static void InsertVisibleLines(
        SpatialIndex index, ElementPlacementGeometry element)
    {
        // Centerlines are indexed for Duct and FabricationDuct only; FlexDuct is charged insulation but
        // gets no line entries.
        if (element.ElementGroup is not (ElementGroup.Duct or ElementGroup.FabricationDuct) ||
            element.VisibleLines is not { Count: > 0 })
        {
            return;
        }

        foreach (var collisionLine in element.VisibleLines)
        {
            var line = collisionLine.Geometry;
            // Each line becomes a rectangle as wide as its drawn thickness.
            var rectangle = OBB.FromLineAndWidth(
                line.Start, line.End, line.ThicknessMm);
            index.Insert(
                rectangle,
                element.ElementId,
                SpatialEntryKind.HostBody);
        }
    }
}
