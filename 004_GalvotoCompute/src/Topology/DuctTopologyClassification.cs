/*
 * Immutable result for one element, pairing its key with the assigned duct topology role, the
 * basis for that role, and a textual reason.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology;

public sealed record DuctTopologyClassification
{
    public required ElementKey ElementId { get; init; }

    public required DuctTopologyRole Role { get; init; }

    public required DuctTopologyClassificationBasis Basis { get; init; }

    public required string Reason { get; init; }
}
