/*
 * Holds a build's raw results: tagging data, collision elements and view obstacles, plus optional
 * stacked copies and view-placement geometry.
 */
using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Pipeline;

public sealed class RawBuildResult
{
    /// <summary>
    /// Defaults to an empty array, so initializers may omit it.
    /// </summary>
    public IReadOnlyList<StackedCopy> StackedCopies { get; set; }
        = Array.Empty<StackedCopy>();
    public required RawPipelineData TaggingData { get; init; }
    public required IReadOnlyList<RawCollisionElement> CollisionElements { get; init; }
    public required IReadOnlyList<RawViewObstacle> ViewObstacles { get; set; }
    public ViewPlacementGeometryInput? ViewPlacementGeometry { get; set; }
}
