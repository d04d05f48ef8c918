namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Zone-geometry parameters used by the simple zone builders. The single
/// field is optional and defaults to null, in which case the zone falls
/// back to its own default.
/// </summary>
public sealed record SimpleZoneParams(
    double? CenterSpanFactor = null) : ZoneParams()
{
    /// <summary>Canonical empty parameter record.</summary>
    public static readonly SimpleZoneParams Default = new();
}
