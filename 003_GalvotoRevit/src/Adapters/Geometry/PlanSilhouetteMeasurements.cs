/*
 * Declares immutable data types for plan geometry in UV coordinates (segments, min/max rectangles,
 * loops of integer corner pairs), plus a record of counts and sizes.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Adapters.Geometry;

internal readonly record struct UvSegment(UvPoint A, UvPoint B);

/// <summary>
/// Nothing checks that each Min is at most its Max.
/// </summary>
internal readonly record struct UvRect(double MinU, double MinV, double MaxU, double MaxV);

/// <summary>
/// Record equality compares Corners with the list's own Equals, so loops with equal corners in
/// separate lists may still differ.
/// </summary>
internal sealed record GridLoop(IReadOnlyList<global::System.ValueTuple<int, int>> Corners, bool IsOuter);

internal sealed record PlanSilhouetteStats(
    string AxisSource,
    int SolidCount,
    int FaceCount,
    int TriangleCount,
    int StrokeCount,
    string ModelSpan,
    string SymbolicGrowth,
    double CellMm,
    int DetailCells,
    int GridWidth,
    int GridHeight,
    int CellsAfterRaster,
    int CellsAfterHoles,
    int CellsAfterClose,
    int CellsAfterBoxing,
    int BoxingPasses,
    int OuterLoopCount,
    int HoleLoopCount,
    int VertexCount,
    int ExactVertexCount,
    int RectangleCount);
