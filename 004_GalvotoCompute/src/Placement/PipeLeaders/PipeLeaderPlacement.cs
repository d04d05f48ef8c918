namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// The outcome of placing the tag for one pipe bundle.
/// </summary>
/// <remarks>
/// Mutable record: <see cref="Cost"/> and <see cref="LegalSpotCount"/> are measured by the
/// caller after the layout is built, not passed in with it. <see cref="Crossings"/> lists the
/// pipe elements the layout's runs cross.
/// </remarks>
public sealed record PipeLeaderPlacement(
    bool Succeeded,
    string FailureReason,
    PipeLeaderLayout Layout,
    IReadOnlyList<PipeLeaderCrossing> Crossings)
{
    /// <summary>
    /// Positive infinity until the caller measures a cost, so an unmeasured placement scores as the
    /// worst possible cost.
    /// </summary>
    public double Cost { get; set; } = double.PositiveInfinity;
    /// <summary>
    /// Stays 0 until measured. The planner's ordering treats 0 as most constrained.
    /// </summary>
    public int LegalSpotCount { get; set; }
}
