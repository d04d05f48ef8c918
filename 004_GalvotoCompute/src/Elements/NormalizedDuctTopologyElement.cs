/*
 * An input record for duct topology work that stands apart from the NormalizedElement hierarchy.
 * It keeps raw connectors and raw points instead of derived geometry. Identity, source kind,
 * group, names and classification signals are required.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology;

namespace Galvoto.Compute.Elements;

public sealed class NormalizedDuctTopologyElement
{
    public required ElementKey ElementId { get; init; }

    public required DuctSourceKind SourceKind { get; init; }

    public required ElementGroup ElementGroup { get; init; }

    public required string FamilyName { get; init; }

    public required string TypeName { get; init; }

    public string? TaggingInstanceName { get; init; }

    public required IReadOnlyList<RawConnector> Connectors { get; init; }

    /// <summary>
    /// Start and end points are nullable and set independently, so consumers must handle either one
    /// being absent.
    /// </summary>
    public RawPoint? StartPoint { get; init; }

    public RawPoint? EndPoint { get; init; }

    public required DuctTopologyClassificationSignals ClassificationSignals { get; init; }
}
