/*
 * Immutable records that describe the input to duct topology classification. A DuctTopologyInput
 * holds one view context and a list of nodes. Each node carries its identity, source kind, group,
 * names and raw connectors, plus optional endpoints. It also holds a signals record of loose
 * hints, including part-type values, fabrication flags and connector counts.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

public sealed record DuctTopologyClassificationSignals
{
    public string? RevitPartType { get; init; }

    public int? RevitPartTypeValue { get; init; }

    /// <summary>
    /// Nullable flags keep an unknown value distinct from an explicit false.
    /// </summary>
    public bool? IsFabricationStraight { get; init; }

    public bool? IsFabricationTap { get; init; }

    public bool? IsFabricationBoughtOut { get; init; }

    public bool? HasConnectorManager { get; init; }

    /// <summary>
    /// Each total count is paired with a connected count for the same connector category.
    /// </summary>
    public int PhysicalConnectorCount { get; init; }

    public int ConnectedPhysicalConnectorCount { get; init; }

    public int EndConnectorCount { get; init; }

    public int ConnectedEndConnectorCount { get; init; }

    public int CurveConnectorCount { get; init; }

    public int ConnectedCurveConnectorCount { get; init; }

    public int PhysicalConnectorTypeCount { get; init; }

    public int ConnectedPhysicalConnectorTypeCount { get; init; }

    /// <summary>
    /// Both lists default to empty, so a node built without them has no null collection.
    /// </summary>
    public IReadOnlyList<string> ConnectorTypes { get; init; } = [];

    public IReadOnlyList<string> ConnectorShapes { get; init; } = [];

    public string? DiagnosticItemCustomId { get; init; }

    public string? DiagnosticAlias { get; init; }
}

public sealed record DuctTopologyInputNode
{
    public required ElementKey ElementId { get; init; }

    public required DuctSourceKind SourceKind { get; init; }

    public required ElementGroup ElementGroup { get; init; }

    public required string FamilyName { get; init; }

    public required string TypeName { get; init; }

    public string? TaggingInstanceName { get; init; }

    public required IReadOnlyList<RawConnector> Connectors { get; init; }

    /// <summary>
    /// Optional endpoints, left null when the source element supplies none.
    /// </summary>
    public RawPoint? StartPoint { get; init; }

    public RawPoint? EndPoint { get; init; }

    public required DuctTopologyClassificationSignals ClassificationSignals { get; init; }
}

public sealed record DuctTopologyInput
{
    public required RawViewContext ViewContext { get; init; }

    public required IReadOnlyList<DuctTopologyInputNode> Nodes { get; init; }
}
