using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Builds a detail-scale plan silhouette from an element's geometry.
/// </summary>
/// <remarks>
/// The placed <see cref="Element"/>'s fine model geometry (solids and meshes by face
/// triangulation, tessellated curves, and nested instance geometry) and, in the host document,
/// the view's symbolic geometry are taken into the instance's plan frame, rasterised, filled,
/// closed, traced into loops and partitioned into rectangles.
/// </remarks>
internal static class PlanSilhouetteBuilder
{
    /// <summary>
    /// Reference detail-level scale, in millimetres.
    /// </summary>
    public const double DefaultDetailScaleMm = 60.0;

    /// <summary>The finest cell size, in millimetres.</summary>
    private const double TargetCellMm = 6.0;

    /// <summary>
    /// The most cells the grid's longer side may span before the cell is coarsened.
    /// </summary>
    private const int MaxGridSide = 700;

    /// <summary>
    /// Level of detail passed to Face.Triangulate, on Revit's 0 to 1 scale; lower values give
    /// fewer, coarser triangles.
    /// </summary>
    private const double FaceTessellationLod = 0.6;

    /// <summary>Extra cells around the grid beyond the detail scale, so the outer brim is traceable.</summary>
    private const int JitterCells = 2;

    /// <summary>
    /// The ceiling on short-direction boxing passes.
    /// </summary>
    private const int MaxBoxingPasses = 40;

    /// <summary>Revit geometry nests symbols in symbols; this bounds the recursion.</summary>
    private const int MaxGeometryDepth = 8;

    /// <summary>
    /// Squared magnitude below which a projected axis is treated as degenerate.
    /// </summary>
    private const double PlanAxisEpsilonSq = 1e-12;

    /// <summary>
    /// Revit geometry is in decimal feet.
    /// </summary>
    public const double MmPerFoot = 304.8;

    /// <summary>
    /// Silhouettes <paramref name="element"/> as seen in <paramref name="planView"/>, scaled so
    /// details show through.
    /// </summary>
    /// <param name="element">The placed element whose real geometry is drawn.</param>
    /// <param name="planView">The view supplying the detail-level symbolic geometry Revit
    /// draws in plan.</param>
    /// <param name="detailScaleMm">How far visible geometry may be enlarged, in millimetres,
    /// both as the grid resolution and as the closing radius.</param>
    /// <returns>The silhouette, or <c>null</c> when the element has no plan geometry at all.</returns>
    public static PlanSilhouette? Build(Element element, View planView, double detailScaleMm)
    {
        // Only a family instance with a point location supplies an origin; every other element is
        // framed at the document origin.
        var located = (element as FamilyInstance)?.Location as LocationPoint;
        var origin = located?.Point ?? XYZ.Zero;
        var axes = ResolveInstancePlanAxes(element);
        var frame = new PlanFrame(origin, axes.AxisX, axes.AxisY);
        var geometry = CollectPlanGeometry(element, planView, frame);
        // Neither model nor symbolic geometry produced a point, so there is nothing to rasterise.
        if (!geometry.HasBounds)
        {
            return null;
        }

        var cellSize = ChooseCellSize(geometry, detailScaleMm, out var detailCells);
        // The margin of detailCells plus JitterCells gives the closing room past the geometry and
        // still leaves background around the edge for the trace.
        var raster = PlanRaster.Create(geometry, cellSize, detailCells + JitterCells);
        foreach (var triangle in geometry.Triangles)
        {
            raster.FillTriangle(triangle);
        }

        foreach (var stroke in geometry.Strokes)
        {
            raster.StrokeSegment(stroke);
        }

        // These counts are recorded between steps only for the stats.
        var tracedCells = raster.OnCount;
        raster.FillEnclosedBackground();
        var filledCells = raster.OnCount;

        // Captured between the fill and the close, so it keeps the model's own holes.
        var pureMask = raster.SnapshotMask();

        // Traced before the narrow gaps are closed, so these loops follow the unclosed shape; they
        // are returned separately from the final loops.
        var innerLoops = raster.TraceLoops();
        // The closing radius is the detail scale in cells, which gives the detail scale its role
        // as closing radius.
        raster.CloseNarrowBackground(detailCells);
        // Closing can seal off new pockets of background, so they are filled again.
        raster.FillEnclosedBackground();
        var closedCells = raster.OnCount;
        var boxingSteps = raster.BoxShortSteps(detailCells, JitterCells, MaxBoxingPasses);

        // Boxing can enclose more background, which is filled before the final trace so that the
        // loops and rectangles agree.
        raster.FillEnclosedBackground();
        var finalCells = raster.OnCount;
        var loops = raster.TraceLoops();

        var rectangles = raster.PartitionIntoRectangles();

        var summary = new PlanSilhouetteStats(
            axes.Source, geometry.SolidCount, geometry.FaceCount, geometry.Triangles.Count,
            geometry.Strokes.Count, geometry.FormatModelSpan(), geometry.FormatSymbolicGrowth(),
            cellSize, detailCells, raster.Width, raster.Height,
            tracedCells, filledCells, closedCells, finalCells, boxingSteps,
            outerLoops: loops.Count(static l => l.IsOuter),
            innerLoops: loops.Count(static l => !l.IsOuter),
            outerLoopCorners: loops.Sum(static l => l.Corners.Count),
            innerLoopCorners: innerLoops.Sum(static l => l.Corners.Count),
            rectangles: rectangles.Count);

        return new PlanSilhouette(
            frame,
            summary,
            ToUvLoops(loops, raster),
            ToUvLoops(innerLoops, raster),
            rectangles,
            pureMask);
    }

    /// <summary>
    /// Example: a 3000 x 1000 mm span at a 60 mm detail scale is 3150 mm long; 3150 / 700 = 4.5,
    /// under 6, so the cell stays 6 mm and detailCells = 10. A 6000 mm span gives 6150 / 700 ≈ 8.79
    /// mm cells and detailCells = 7.
    /// </summary>
    private static double ChooseCellSize(PlanGeometry geometry, double detailScaleMm, out int detailCells)
    {
        // The cell is coarsened only as far as keeps the longer side within MaxGridSide.
        var cellSize = TargetCellMm;
        var width = geometry.MaxU - geometry.MinU + (detailScaleMm * 2.5);
        var height = geometry.MaxV - geometry.MinV + (detailScaleMm * 2.5);
        var longside = Math.Max(width, height);
        var requiredCell = longside / MaxGridSide;
        if (requiredCell > cellSize)
        {
            cellSize = requiredCell;
        }

        // At least one cell, even when the detail scale is zero or much smaller than the cell.
        detailCells = Math.Max(1, (int)Math.Round(detailScaleMm / cellSize));
        return cellSize;
    }

    /// <summary>
    /// Converts loop corners from grid coordinates back to plan U/V, keeping both the loop order
    /// and the corner order.
    /// </summary>
    private static List<UvPoint[]> ToUvLoops(IReadOnlyList<GridLoop> loops, PlanRaster raster)
    {
        var result = new List<UvPoint[]>(loops.Count);
        foreach (var loop in loops)
        {
            var corners = new UvPoint[loop.Corners.Count];
            for (var i = 0; i < loop.Corners.Count; i++)
            {
                corners[i] = raster.CornerToUv(loop.Corners[i].PortX, loop.Corners[i].PortY);
            }

            result.Add(corners);
        }

        return result;
    }

    private static PlanGeometry CollectPlanGeometry(Element element, View planView, PlanFrame frame)
    {
        var collected = new PlanGeometry();

        // The element's real model geometry, read at the fine detail level whatever the
        // user's current level is.
        var options = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false,
        };
        var geometry = element.get_Geometry(options);
        if (geometry is not null)
        {
            CollectModelGeometry(geometry, frame, collected, 0);
        }

        // Order matters: everything added after this mark is symbolic geometry from the view.
        collected.MarkModelBoundsComplete();

        // The view's symbolic geometry is read only when the view belongs to the element's
        // own document.
        var inHost = planView.Document.Equals(element.Document);

        // Revit draws detail-level-aware symbolic geometry (lines) in a plan view, so the
        // detail marks are read from the view's own geometry.
        options = new Options { View = planView, IncludeNonVisibleObjects = false };
        // The view's own detail level applies here; DetailLevel is left unset because Revit
        // rejects it together with View.
        geometry = inHost ? element.get_Geometry(options) : null;
        if (geometry is not null)
        {
            CollectSymbolicGeometry(geometry, frame, collected, 0);
        }

        return collected;
    }

    private static void CollectModelGeometry(
        Autodesk.Revit.DB.GeometryElement geometry, PlanFrame frame, PlanGeometry collected, int depth)
    {
        // Nesting deeper than MaxGeometryDepth is dropped silently, with no error.
        if (depth > MaxGeometryDepth)
        {
            return;
        }

        foreach (var geometryObject in geometry)
        {
            switch (geometryObject)
            {
                case Autodesk.Revit.DB.Solid solid:
                    CollectSolid(solid, frame, collected);
                    break;
                case Autodesk.Revit.DB.Mesh mesh:
                    CollectMesh(mesh, frame, collected);
                    break;
                case Autodesk.Revit.DB.Curve curve:
                    CollectCurve(curve, frame, collected);
                    break;
                case Autodesk.Revit.DB.PolyLine polyLine:
                    CollectPoints(polyLine.GetCoordinates(), frame, collected);
                    break;
                case Autodesk.Revit.DB.GeometryInstance instance:
                    var nested = instance.GetInstanceGeometry();
                    if (nested is not null)
                    {
                        CollectModelGeometry(nested, frame, collected, depth + 1);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Only line work is taken from the view; solids and meshes there are ignored, because the
    /// model pass above already supplies them.
    /// </summary>
    private static void CollectSymbolicGeometry(
        Autodesk.Revit.DB.GeometryElement geometry, PlanFrame frame, PlanGeometry collected, int depth)
    {
        if (depth > MaxGeometryDepth)
        {
            return;
        }

        foreach (var geometryObject in geometry)
        {
            switch (geometryObject)
            {
                case Autodesk.Revit.DB.Curve curve:
                    CollectCurve(curve, frame, collected);
                    break;
                case Autodesk.Revit.DB.PolyLine polyLine:
                    CollectPoints(polyLine.GetCoordinates(), frame, collected);
                    break;
                case Autodesk.Revit.DB.GeometryInstance instance:
                    var nested = instance.GetInstanceGeometry();
                    if (nested is not null)
                    {
                        CollectSymbolicGeometry(nested, frame, collected, depth + 1);
                    }

                    break;
            }
        }
    }

    private static void CollectSolid(
        Autodesk.Revit.DB.Solid solid, PlanFrame frame, PlanGeometry collected)
    {
        Autodesk.Revit.DB.FaceArray faces;
        try
        {
            faces = solid.Faces;
            // A solid with no faces is not counted.
            if (faces is null || faces.Size == 0)
            {
                return;
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return;
        }

        // Counted before triangulation, so a solid whose faces all fail to triangulate still
        // counts.
        collected.SolidCount += 1;
        foreach (Autodesk.Revit.DB.Face face in faces)
        {
            Autodesk.Revit.DB.Mesh mesh;
            try
            {
                mesh = face.Triangulate(FaceTessellationLod);
            }
            catch (Exception)
            {
                // A face that cannot be triangulated is skipped.
                continue;
            }

            if (mesh is null)
            {
                continue;
            }

            collected.FaceCount += 1;
            CollectMesh(mesh, frame, collected);
        }
    }

    private static void CollectMesh(
        Autodesk.Revit.DB.Mesh mesh, PlanFrame frame, PlanGeometry collected)
    {
        // Vertices are taken into the plan frame, so the triangles are rasterised flat.
        for (var i = 0; i < mesh.NumTriangles; i++)
        {
            var triangle = mesh.get_Triangle(i);
            collected.AddTriangle(
                frame.ToUv(triangle.get_Vertex(0)),
                frame.ToUv(triangle.get_Vertex(1)),
                frame.ToUv(triangle.get_Vertex(2)));
        }
    }

    private static void CollectCurve(Autodesk.Revit.DB.Curve curve, PlanFrame frame, PlanGeometry collected)
    {
        try
        {
            CollectPoints(curve.Tessellate(), frame, collected);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // A degenerate or zero-length curve reports nothing drawable.
        }
    }

    private static void CollectPoints(
        IList<Autodesk.Revit.DB.XYZ>? points, PlanFrame frame, PlanGeometry collected)
    {
        // A single point draws nothing; N points give N - 1 strokes.
        if (points is null || points.Count < 2)
        {
            return;
        }

        var previous = frame.ToUv(points[0]);
        for (var i = 1; i < points.Count; i++)
        {
            var current = frame.ToUv(points[i]);
            collected.AddStroke(previous, current);
            previous = current;
        }
    }

    /// <summary>
    /// An instance's normalised plan axes, with the source that produced them attached.
    /// </summary>
    private readonly record struct InstancePlanAxes(Autodesk.Revit.DB.XYZ AxisX, Autodesk.Revit.DB.XYZ AxisY, string Source);

    private static InstancePlanAxes ResolveInstancePlanAxes(Element element)
    {
        if (element is not FamilyInstance instance)
        {
            return new InstancePlanAxes(Autodesk.Revit.DB.XYZ.BasisX, Autodesk.Revit.DB.XYZ.BasisY, "World");
        }

        try
        {
            // Only the plan part of the hand is kept; a vertical hand direction fails the
            // usable-axis check and falls through to facing.
            var hand = ToPlan(instance.HandOrientation);
            if (IsUsablePlanAxis(hand))
            {
                // The Y axis is perpendicular to the hand and turned to the facing side.
                var axisX = hand.Normalize();
                // Hand rotated 90 degrees counter-clockwise: a hand of (1, 0) gives Y = (0, 1).
                var axisY = new Autodesk.Revit.DB.XYZ(-axisX.Y, axisX.X, 0.0);
                try
                {
                    var facing = ToPlan(instance.FacingOrientation);
                    // If facing points the other way, Y is flipped, so that a hand of (1, 0) with
                    // facing (0, -1) gives Y = (0, -1) and a mirrored frame.
                    if (IsUsablePlanAxis(facing) && axisY.DotProduct(facing) < 0)
                    {
                        axisY = axisY.Negate();
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // No facing orientation available, so no orientation to preserve.
                }

                return new InstancePlanAxes(axisX, axisY, "Hand");
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // No hand orientation available; continue to the facing fallback.
        }

        try
        {
            var facing = ToPlan(instance.FacingOrientation);
            if (IsUsablePlanAxis(facing))
            {
                var axisY = facing.Normalize();
                return new InstancePlanAxes(
                    new Autodesk.Revit.DB.XYZ(axisY.Y, -axisY.X, 0.0), axisY, "Facing");
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // No facing orientation available; use the document axes.
        }

        return new InstancePlanAxes(Autodesk.Revit.DB.XYZ.BasisX, Autodesk.Revit.DB.XYZ.BasisY, "World");
    }

    private static Autodesk.Revit.DB.XYZ ToPlan(Autodesk.Revit.DB.XYZ direction) =>
        new(direction.X, direction.Y, 0.0);

    /// <summary>
    /// Compared squared: a plan length above 1e-6 feet is usable.
    /// </summary>
    private static bool IsUsablePlanAxis(Autodesk.Revit.DB.XYZ direction) =>
        direction.X * direction.X + direction.Y * direction.Y > PlanAxisEpsilonSq;
}
