/*
 * Holds one tag's measured footprint in a view: plain, visual and exact visual bounds, exact
 * outline points, the footprint source and counts of exported node kinds. Segments, text values,
 * reading direction and further outline point lists are optional and set through init properties.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;

namespace Galvoto.Revit.Pipeline;

public readonly record struct TagFootprintVisualPoint2D(double X, double Y);

public readonly record struct TagFootprintDirection2D(double X, double Y);

public sealed record TagFootprintMeasurement(
    ElementId TagElementId,
    TagFootprintBounds2D Bounds,
    TagFootprintBounds2D VisualBounds,
    TagFootprintBounds2D ExactVisualBounds,
    IReadOnlyList<TagFootprintVisualPoint2D> ExactVisualPoints,
    TagFootprintSource Source,
    int TextNodeCount,
    int TextBoxCount,
    int CurveNodeCount,
    int PolylineNodeCount,
    int FaceNodeCount,
    int FaceEdgeNodeCount,
    int FaceSilhouetteNodeCount,
    int PolymeshNodeCount)
{
    /// <summary>
    /// These init-only lists default to empty arrays, so a measurement built without them holds no
    /// entries rather than null.
    /// </summary>
    public IReadOnlyList<LeaderSegment2D> ExportedSegments { get; init; } = Array.Empty<LeaderSegment2D>();

    public IReadOnlyList<string> ExportedTextValues { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unlike the lists, this has no default and stays null unless set.
    /// </summary>
    public TagFootprintDirection2D? ReadingDirectionInView { get; init; }

    public IReadOnlyList<TagFootprintVisualPoint2D> StaticTextVisualPoints { get; init; } =
        Array.Empty<TagFootprintVisualPoint2D>();

    public IReadOnlyList<TagFootprintVisualPoint2D> LeaderOutlineVisualPoints { get; init; } =
        Array.Empty<TagFootprintVisualPoint2D>();

    public IReadOnlyList<TagFootprintVisualPoint2D> DrawnLeaderOutlineVisualPoints { get; init; } =
        Array.Empty<TagFootprintVisualPoint2D>();
}
