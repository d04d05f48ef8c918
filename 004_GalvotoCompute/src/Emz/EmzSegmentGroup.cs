namespace Galvoto.Compute.Emz;

/// <summary>
/// A set of model segments sharing one effective trade.
/// </summary>
public sealed record EmzSegmentGroup(EmzTrade Trade, IReadOnlyList<EmzObstacleSegment> Segments);

/// <summary>A closed model polygon obstacle with its source element, category and trade.</summary>
public sealed record EmzObstaclePolygon(
    string ElementId,
    string Category,
    EmzTrade Trade,
    bool IsSelectedHost,
    IReadOnlyList<EmzPoint> Points);

/// <summary>
/// A pre-existing tag: its bbox corners and every leader segment.
/// </summary>
public sealed record EmzPreExistingTagObstacle(
    string TagId,
    IReadOnlyList<EmzPoint> Corners,
    IReadOnlyList<EmzLeaderSegment> LeaderSegments);
