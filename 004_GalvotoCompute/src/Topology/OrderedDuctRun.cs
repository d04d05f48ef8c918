using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using System.Collections.Generic;

namespace Galvoto.Compute.Topology;

/// <summary>
/// A member in an ordered run.
/// </summary>
public sealed record OrderedDuctRunMember
{
    /// <summary>
    /// Element identifier.
    /// </summary>
    public required ElementKey ElementId { get; init; }

    /// <summary>
    /// Zero-based position in the ordered run.
    /// </summary>
    public required int PositionInRun { get; init; }
}

/// <summary>
/// Stable traversal order for a duct run component.
/// </summary>
public sealed record OrderedDuctRun
{
    /// <summary>
    /// Component id from the partition result.
    /// </summary>
    public required string ComponentId { get; init; }

    /// <summary>
    /// Stable ordered members.
    /// </summary>
    public required IReadOnlyList<OrderedDuctRunMember> Members { get; init; }
}
