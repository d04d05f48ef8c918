using Galvoto.Compute.Elements;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Combined Phase A topology result.
/// </summary>
public sealed record DuctTopologyResult
{
    /// <summary>
    /// Continuity graph.
    /// </summary>
    public required DuctContinuityGraph Graph { get; init; }

    /// <summary>
    /// Physical run partition.
    /// </summary>
    public required DuctRunPartitionResult Partition { get; init; }

    /// <summary>
    /// Ordered runs in deterministic run order.
    /// </summary>
    public required IReadOnlyList<OrderedDuctRun> OrderedRuns { get; init; }

    /// <summary>
    /// All diagnostics from graph and partitioning.
    /// </summary>
    public required IReadOnlyList<DuctTopologyDiagnostic> Diagnostics { get; init; }
}
