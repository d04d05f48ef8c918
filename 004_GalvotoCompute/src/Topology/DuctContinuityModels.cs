using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Основной коннектор воздуховода — точка присоединения для
/// построения графа непрерывности.
/// </summary>
public sealed record DuctPrimaryConnector
{
    public required ElementKey ElementId { get; init; }

    public required int ConnectorId { get; init; }

    public required RawPoint Origin { get; init; }

    public required bool IsConnected { get; init; }
}

/// <summary>
/// Набор основных коннекторов одного воздуховода + причина отбора.
/// </summary>
public sealed record DuctPrimaryConnectorSet
{
    public required ElementKey ElementId { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two sets with equal endpoints held in
    /// separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<DuctPrimaryConnector> Endpoints { get; init; }

    public required string PolicyReason { get; init; }
}

/// <summary>
/// Ребро непрерывности воздуховодов — соединение двух концевых коннекторов.
/// </summary>
public sealed record DuctContinuityEdge
{
    /// <summary>
    /// Each side of an edge is an element ID plus connector ID pair, the same pair that identifies
    /// a DuctPrimaryConnector.
    /// </summary>
    public required ElementKey FromElementId { get; init; }

    public required int FromConnectorId { get; init; }

    public required ElementKey ToElementId { get; init; }

    public required int ToConnectorId { get; init; }

    /// <summary>
    /// Defaults to false when the initializer omits it.
    /// </summary>
    public bool IsSoftJoin { get; init; }
}

/// <summary>
/// Граф непрерывности воздуховодов: узлы с классификацией, рёбра между
/// концевыми коннекторами, основные коннекторы по элементам и диагностика.
/// </summary>
public sealed record DuctContinuityGraph
{
    public required IReadOnlyDictionary<ElementKey, DuctTopologyNode> NodesByElementId { get; init; }

    public required IReadOnlyList<DuctContinuityEdge> Edges { get; init; }

    public required IReadOnlyDictionary<ElementKey, DuctPrimaryConnectorSet> PrimaryConnectorsByElementId { get; init; }

    public required IReadOnlyList<DuctTopologyDiagnostic> Diagnostics { get; init; }
}
