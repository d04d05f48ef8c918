namespace Galvoto.Compute.Placement;

/// <summary>
/// Outcome of a corridor keep-out check.
/// </summary>
internal readonly record struct OutsideZoneCorridorCheckResult(
    bool IsClear,
    SpatialEntry? Blocker);
