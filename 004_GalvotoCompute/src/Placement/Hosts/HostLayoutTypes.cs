namespace Galvoto.Compute.Placement.Hosts;

// The shapes the host-occupancy builder interfaces (OccupancyBuilders.Shared.cs) pass around; no member is read yet.
public sealed class HostLayoutRequest { }
public sealed class OccupiedRectSnapshot { }
public sealed class OccupiedZoneSnapshot { }
public sealed class PlacementAxisFrame { }
public sealed class PlacementPoint { }
public sealed class RunHypothesis { }
public sealed class SideRunScore { }
