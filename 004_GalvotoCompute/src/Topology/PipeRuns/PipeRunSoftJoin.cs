/*
 * Pairs one element's connector with a connector on another element, each side given by element
 * key and connector id.
 */
using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Topology.PipeRuns;

public sealed record PipeRunSoftJoin
{
    public required Elements.ElementKey ElementId { get; init; }

    public required int ConnectorId { get; init; }

    public required Elements.ElementKey OtherElementId { get; init; }

    public required int OtherConnectorId { get; init; }
}
