/*
 * Holds one connector's values in an immutable record: its id, whether it is connected, the linked
 * element keys, its flow direction, position and size.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Width, Height and Diameter may be null, and callers can omit the last four parameters, which
/// then default to null.
/// </summary>
public record RawConnector(
    int Id,
    bool IsConnected,
    IReadOnlyList<ElementKey> ConnectedToElementIds,
    string FlowDirection,
    RawPoint Origin,
    double? Width,
    double? Height,
    double? Diameter,
    RawPoint Direction = null,
    IReadOnlyList<ElementGroup> ConnectedElementGroups = null,
    string ConnectorType = null,
    string ConnectorShape = null);
