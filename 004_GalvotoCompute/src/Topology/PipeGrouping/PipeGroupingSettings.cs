namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
/// Tuning values for grouping pipes into runs. Distances are in millimetres and angles in degrees,
/// except SidewaysGapDiameterFactor, which is a multiple of pipe diameter. Every property is
/// settable, so an instance can be changed after creation.
/// </summary>
public sealed class PipeGroupingSettings
{
    /// <summary>Maximum allowed angle between two pipes across a gap before the gap splits groups.
    /// Pipes with larger angle disagreement end their groups at the gap.</summary>
    public double DirectionToleranceDegrees { get; set; } = 2.0;

    /// <summary>Window size (in pipes from each side) used for local gap ratio evaluation.
    /// A gap is "too big" when its length exceeds local median gap × ratio threshold.</summary>
    public int LocalGapWindowSize { get; set; } = 3;

    /// <summary>Local gap ratio threshold. Gap is too big when gap_length > local_median_gap × ratio.</summary>
    public double LocalGapRatioThreshold { get; set; } = 2.0;
    
    /// <summary>Absolute minimum distance added to local median gap before a gap is considered too big.
    /// Prevents tiny local medians from splitting ordinary adjacent geometry.</summary>
    public double LocalGapMinDeltaMm { get; set; } = 50.0; // 5 cm

    /// <summary>Maximum sideways distance from the main run line before a pipe is ignored
    /// and must be handled by 3D/Sideways logic later.</summary>
    public double SidewaysGapDiameterFactor { get; set; } = 3.0;

    /// <summary>Maximum centerline elevation mismatch (in mm) between a snapped branch
    /// and its match on the main group. Pipes with larger elevation delta are not snapped.</summary>
    public double MarkSnapToleranceMm { get; set; } = 5.0;

    /// <summary>Angular tolerance between two pipes' slope vectors to remain in the same group.
    /// 0.2° prevents splits at routing bends and joints while half-degree line judgments
    /// don't capture pipes with differing but functionally identical slopes.</summary>
    public double SameSlopeDegrees { get; set; } = 0.2;
    
    /// <summary>
    /// Returns a fresh instance on every read, so changing it never alters the defaults seen by
    /// other callers.
    /// </summary>
    public static PipeGroupingSettings Default => new();
}
