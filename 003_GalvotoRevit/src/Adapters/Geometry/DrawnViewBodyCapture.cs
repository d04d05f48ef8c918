/*
 * Groups 2D points and line segments per long element id, and carries a count of elements that
 * were unreadable.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Adapters.Geometry;

internal readonly record struct DrawnSegment(Point2D Start, Point2D End);

internal sealed record DrawnViewBodyCapture(
    IReadOnlyDictionary<long, List<Point2D>> PointsByElementId,
    IReadOnlyDictionary<long, List<DrawnSegment>> SegmentsByElementId,
    int UnreadableElementCount);
