using Galvoto.Compute.Placement.PipeLeaders;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// One tag in a batch placement plan: its request, the placement the planner settled on, what the
/// tag would have gotten alone, and the gap between the two.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="AloneCost"/> is the standalone baseline — the cost this tag got with the whole
/// canvas to itself — and <see cref="Regret"/> is the amount by which the planned placement
/// exceeds that baseline. The repair pass uses regret to find the tags a batch failed the worst.
/// </para>
/// <para>
/// Mutable record: the planner assigns <see cref="Placement"/> and the later passes update it in
/// place, which is simpler than rebuilding the whole plan after every repair.
/// </para>
/// </remarks>
public sealed record PipeLeaderPlanEntry(int Key, PipeLeaderRequest Request)
{
    /// <summary>The settled placement; starts as a failure until the planner assigns one.</summary>
    public PipeLeaderPlacement Placement { get; set; } =
        new(Succeeded: false, FailureReason: "not placed", Layout: null!, Crossings: []);

    /// <summary>
    /// The cost of this tag placed alone on a clean canvas, or <c>+Infinity</c> when it cannot be
    /// placed even then.
    /// </summary>
    public double AloneCost { get; set; } = double.PositiveInfinity;

    /// <summary>
    /// <c>Placement.Cost - AloneCost</c> when the placement succeeded and <c>AloneCost</c> is
    /// finite, otherwise <c>0</c>. The repair pass targets the tags with the highest regret.
    /// </summary>
    public double Regret { get; set; }
}
