/*
 * Before drawing-space placement runs, it checks that every view obstacle and every pre-existing
 * tag obstacle is in DrawingXy coordinates, and throws InvalidOperationException naming the first
 * one that is not. A null viewInput skips all checks, and a null obstacle list counts as having no
 * offenders.
 */
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

internal static class PlacementObstacleCoordinateGuard
{
    internal static void Validate(
        ViewPlacementGeometryInput? viewInput,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles)
    {
        if (viewInput is null)
        {
            return;
        }

        var invalidElement = viewObstacles?.FirstOrDefault(obstacle =>
            obstacle.CoordinateSpace != PlacementObstacleCoordinateSpace.DrawingXy);
        if (invalidElement is not null)
        {
            throw new InvalidOperationException(
                $"Drawing-space placement received view obstacle {invalidElement.ElementId} " +
                $"in {invalidElement.CoordinateSpace} coordinates.");
        }

        // Tags are checked only after all view obstacles pass, so a view obstacle error is
        // reported first.
        var invalidTag = preExistingTagObstacles?.FirstOrDefault(obstacle =>
            obstacle.CoordinateSpace != PlacementObstacleCoordinateSpace.DrawingXy);
        if (invalidTag is not null)
        {
            throw new InvalidOperationException(
                $"Drawing-space placement received pre-existing tag {invalidTag.TagElementId} " +
                $"in {invalidTag.CoordinateSpace} coordinates.");
        }
    }
}
