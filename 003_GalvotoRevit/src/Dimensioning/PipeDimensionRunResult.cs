using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Dimensioning;

namespace Galvoto.Revit.Dimensioning;

/// <summary>Pipe run outcome: the compute plan + the layout decision + per-leg write outcome.</summary>
public sealed record PipeDimensionRunResult(PipeDimensionPlan Plan,
                                            PipeDimensionLayoutInput? LayoutInput,
                                            PipeDimensionLayoutResult? Layout,
                                            IReadOnlyList<PipeDimensionWriteOutcome> Outcomes)
{
    /// <summary>Counts outcomes with status <see cref="DimensionWriteStatus.Created"/> whose placement
    /// matches the given predicate, joining the layout's placements to outcomes by <c>{LegId, GridId}</c>.</summary>
    public int Added(Func<PipeDimensionPlacement, bool> where)
    {
        // A null layout yields an empty set and a zero result. Placements sharing a {LegId,
        // GridId} pair collapse into one key.
        var matching = new HashSet<(string LegId, long GridId)>(
            (Layout?.Stacks ?? System.Array.Empty<PipeDimensionStack>())
                .SelectMany(stack => stack.Placements)
                .Where(where)
                .Select(placement => (placement.LegId, placement.GridId)));
        // Only Written outcomes count, each on its own: two Written outcomes for one matching pair
        // count as two.
        return Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created
                                         && matching.Contains((outcome.LegId, outcome.GridId)));
    }

    /// <summary>Written pipe dimensions placed past the grid's model end.</summary>
    public int AddedPastEnd => Added(static p => p.TextPastGrid);
}
