namespace Galvoto.Compute.Emz;

/// <summary>
/// Ready-to-go obstacle geometry for the EMZ router: the model polygons, the model segments grouped
/// by trade, and the pre-existing tags. Plain geometry only.
/// </summary>
public sealed record EmzStaticObstacles(
    IReadOnlyList<EmzObstaclePolygon> ModelPolygons,
    IReadOnlyList<EmzSegmentGroup> ModelSegments,
    IReadOnlyList<EmzPreExistingTagObstacle> PreExistingTags);
