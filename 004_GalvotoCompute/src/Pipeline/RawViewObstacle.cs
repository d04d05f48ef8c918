/*
 * Describes a view obstacle by its bounding box, with optional blocking lines or a blocking
 * polygon.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public record RawViewObstacle(
    ElementKey ElementId,
    RawViewObstacleKind Kind,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawLineSegment>? BlockingLines = null,
    IReadOnlyList<RawPoint>? BlockingPolygon = null)
{
    /// <summary>
    /// This property sits outside the primary constructor and keeps its type's default value unless
    /// it is set in an initializer.
    /// </summary>
    public PlacementObstacleCoordinateSpace CoordinateSpace { get; init; }
}
