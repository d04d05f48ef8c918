using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

/// <summary>A previously accepted tag expressed as an obstacle for the next candidate.</summary>
public sealed record PreExistingTagObstacle(
    ElementKey TagElementId,
    ElementKey HostElementId,
    TagFootprint2D Footprint)
{
    public Rect2D TagRect => Footprint.Envelope;

    /// <summary>
    /// Defaults to tagger millimetres. An obstacle built in any other space must set this
    /// explicitly.
    /// </summary>
    public PlacementObstacleCoordinateSpace CoordinateSpace { get; init; } =
        PlacementObstacleCoordinateSpace.TaggerMillimeters;

    /// <summary>
    /// Empty by default, so only the footprint blocks later candidates.
    /// </summary>
    public IReadOnlyList<LeaderSegment2D> LeaderSegments { get; init; } = [];
}
