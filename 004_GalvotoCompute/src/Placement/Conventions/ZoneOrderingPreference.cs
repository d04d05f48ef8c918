namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// Convention-level preference for how a convention's zones should be ranked.
/// </summary>
/// <param name="Mode">The ordering mode the walker should apply.</param>
/// <param name="FlexPathAnchor">
/// For <see cref="ZoneOrderingMode.FlexPath"/>: which end of the main-frame axis the
/// fitting is anchored to. Ignored for other modes.
/// </param>
public sealed record ZoneOrderingPreference(
    ZoneOrderingMode Mode,
    FlexPathAnchorPreference FlexPathAnchor = FlexPathAnchorPreference.None)
{
    /// <summary>Constructs a FlexPath ordering preference with an explicit anchor end.</summary>
    public static ZoneOrderingPreference FlexPath(FlexPathAnchorPreference flexPathAnchor) =>
        new(ZoneOrderingMode.FlexPath, flexPathAnchor);

    /// <summary>Orders candidates by density.</summary>
    public static ZoneOrderingPreference DefaultDensity { get; } = new(
        Mode: ZoneOrderingMode.DefaultDensity,
        FlexPathAnchor: FlexPathAnchorPreference.None);

    /// <summary>Preserves the order in which the convention declares its zones.</summary>
    public static ZoneOrderingPreference ConventionOrder { get; } = new(
        Mode: ZoneOrderingMode.ConventionOrder,
        FlexPathAnchor: FlexPathAnchorPreference.None);

    /// <summary>Inside zones first, then density.</summary>
    public static ZoneOrderingPreference InsideFirstThenDensity { get; } = new(
        Mode: ZoneOrderingMode.InsideFirstThenDensity,
        FlexPathAnchor: FlexPathAnchorPreference.None);

    /// <summary>Orders by the penetration run axis.</summary>
    public static ZoneOrderingPreference PenetrationRunAxis { get; } = new(
        Mode: ZoneOrderingMode.PenetrationRunAxis,
        FlexPathAnchor: FlexPathAnchorPreference.None);
}
