using System.Collections.Generic;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Result of partitioning split duct endpoints into physical duct runs.
/// </summary>
public sealed record DuctRunPartitionResult
{
    /// <summary>
    /// Continuity graph retaining physical and synthetic endpoints for diagnostics.
    /// </summary>
    public required DuctContinuityGraph Graph { get; init; }

    /// <summary>
    /// Physical duct components. They contain no matched synthetic endpoints.
    /// </summary>
    public required IReadOnlyList<DuctRunComponent> Runs { get; init; }

    /// <summary>
    /// Diagnostics emitted while evaluating continuity and run boundaries.
    /// </summary>
    public required IReadOnlyList<DuctTopologyDiagnostic> Diagnostics { get; init; }
}
