using System.Collections.Generic;
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// A convention entry: which band zones to consider, the orientation
/// preference, and the zone-ordering preference
/// (<see cref="ZoneOrderingPreference"/>) for tags in this slot.
///
/// <para><see cref="ContentTypePriority"/> and <see cref="ContentTypeBias"/>
/// are optional per-<see cref="ContentType"/> overrides, unset by
/// default. Lower priority number means an earlier placement wave; missing
/// entries fall back to the built-in order and no extra bias.</para>
/// </summary>
public sealed record ConventionEntry(
    IReadOnlyList<ZoneReference> Zones,
    OrientationPreference Orientation = OrientationPreference.PreferHorizontal)
{
    /// <summary>
    /// Per-content-type placement priority. Lower wins: a tag of a lower
    /// priority number is considered for placement before a tag of a higher
    /// priority number. Types absent from this dictionary use the built-in
    /// order. Not set by default.
    /// </summary>
    public IReadOnlyDictionary<ContentType, int> ContentTypePriority { get; init; }

    /// <summary>
    /// The zone-ordering preference. Defaults to
    /// <see cref="ZoneOrderingPreference.DefaultDensity"/>, so existing
    /// conventions are unchanged unless a slot opts into
    /// <see cref="ZoneOrderingPreference.LeftToRight"/> or
    /// <see cref="ZoneOrderingPreference.Radial"/>.
    /// </summary>
    public ZoneOrderingPreference ZoneOrdering { get; init; } = ZoneOrderingPreference.DefaultDensity;

    /// <summary>
    /// Optional per-content-type placement bias, applied by the consumer to the
    /// composed center before compilation — it layers on top of any explicit
    /// coordinate, never replaces one. Not set by default.
    /// </summary>
    public IReadOnlyDictionary<ContentType, PlacementBias> ContentTypeBias { get; init; }
}
