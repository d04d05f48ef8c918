using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// A reference to a draft zone, by type and (where the type needs it) params.
/// Resolved against the room's draft zones by <see cref="ZoneResolver"/>.
/// </summary>
/// <param name="Type">The zone type.</param>
/// <param name="Params">
/// The zone params for parameterized types (e.g. <see cref="ZoneTypeName.Band"/>,
/// <see cref="ZoneTypeName.CornerWedge"/>); <see langword="null"/> for
/// parameterless types and for zone types this slice cannot resolve.
/// </param>
/// <remarks>
/// A record rather than a tuple so the convention map serializes cleanly.
/// </remarks>
public sealed record ZoneReference(
    ZoneTypeName Type,
    ZoneParams? Params = null);
