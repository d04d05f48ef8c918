using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Bridges model-space obstacle geometry into the drawing millimetre plane so it can be
/// compared against a tag's already-computed drawing-space footprint.
/// <para>
/// This class is pure geometry: it projects world endpoints through
/// <see cref="ViewCoordinateFrame"/> and builds an axis-aligned bound.
/// </para>
/// </summary>
internal static class DrawingSpaceObstacleProjection
{
    /// <summary>
    /// Projects one model-space point (Revit internal feet) into drawing millimetres:
    /// feet -> mm, then the view frame's model-to-view projection, so the result is on the
    /// same plane as the tag footprint.
    /// </summary>
    internal static Point2D ProjectModelFeet(XYZ modelFeet, ViewCoordinateFrame frame)
    {
        // The frame projects millimetre coordinates, so feet are converted first.
        var mm = RevitUnitConverter.ToMmPoint(modelFeet);
        return frame.ProjectModelPointToViewMm(new Galvoto.Compute.Elements.Point3D(mm.X, mm.Y, mm.Z));
    }

    /// <summary>
    /// Builds an axis-aligned bound from a set of projected drawing-space points. Returns
    /// <c>false</c> when there are no usable points or the bound has no area.
    /// </summary>
    internal static bool TryBuildAxisAlignedFootprint(IEnumerable<Point2D> drawingPoints, out TagFootprint2D footprint)
    {
        footprint = default;
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var any = false;
        foreach (var p in drawingPoints)
        {
            // NaN or infinite coordinates are dropped here, because a single NaN passed through
            // Math.Min or Math.Max would make the bound NaN.
            if (!IsFinite(p.X) || !IsFinite(p.Y))
            {
                continue;
            }

            any = true;
            minX = System.Math.Min(minX, p.X);
            minY = System.Math.Min(minY, p.Y);
            maxX = System.Math.Max(maxX, p.X);
            maxY = System.Math.Max(maxY, p.Y);
        }

        // A zero-area bound is rejected. For example, points (0,0) and (10,0) give a height of 0
        // and return false. Input with no finite points also returns false.
        if (!any || maxX <= minX || maxY <= minY)
        {
            return false;
        }

        footprint = TagFootprint2D.AxisAligned(new Rect2D(minX, minY, maxX, maxY));
        return true;
    }

    /// <summary>
    /// Projects many model-space world segments into drawing-space leader segments in order,
    /// skipping degenerate spans.
    /// </summary>
    internal static IReadOnlyList<LeaderSegment2D> ProjectLeaderSegments(
        IReadOnlyList<(XYZ Start, XYZ End)> modelSegments,
        ViewCoordinateFrame frame)
    {
        if (modelSegments.Count == 0)
        {
            return Array.Empty<LeaderSegment2D>();
        }

        var result = new List<LeaderSegment2D>(modelSegments.Count);
        foreach (var (start, end) in modelSegments)
        {
            var startProjected = ProjectModelFeet(start, frame);
            var endProjected = ProjectModelFeet(end, frame);
            var dx = endProjected.X - startProjected.X;
            var dy = endProjected.Y - startProjected.Y;
            // The squared length is compared, so the cutoff is about 1e-6 mm. Dropped spans make
            // the result shorter than the input, so output indexes need not match input indexes.
            if (dx * dx + dy * dy <= 1e-12)
            {
                continue;
            }

            result.Add(new LeaderSegment2D(startProjected, endProjected));
        }

        return result;
    }

    /// <summary>
    /// Converts a drawing-space millimetre marker point into a RawPoint with Z set to 0.
    /// </summary>
    internal static Galvoto.Compute.Pipeline.RawPoint ToDrawingRawPoint(MarkerPoint2D drawingMillimetres) =>
        new(drawingMillimetres.X, drawingMillimetres.Y, 0d);

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
