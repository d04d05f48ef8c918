using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Identifies which main-anchor host and detail view created a leader curve.
/// </summary>
/// <param name="HostElementId">Main anchor host id.</param>
/// <param name="ViewId">View where the host and leader live.</param>
/// <param name="Marker">Ownership marker stored on the curve.</param>
public sealed record SecondaryLeaderOwnershipMetadata(ElementKey HostElementId, long ViewId, ulong Marker);
