using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Carries the optional, explicitly assigned grid direction used when ordering zones.
/// </summary>
internal readonly record struct ZoneOrderingContext(CardinalDirection? AssignedGridDirection);
