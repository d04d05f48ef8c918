/*
 * A connector record whose origin and shape classification are required, while sizes, direction
 * and shape text may stay null.
 */
namespace Galvoto.Compute.Elements;

public sealed record NormalizedConnector
{
    public required Point3D Origin { get; init; }

    public required ShapeClassification ShapeClassification { get; init; }

    public double? Width { get; init; }

    public double? Height { get; init; }

    public Point3D? Direction { get; init; }

    public double? Diameter { get; init; }

    public string? ConnectorShape { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a connector with no recorded links needs no assignment.
    /// </summary>
    public IReadOnlyList<ElementKey> ConnectedToElementIds { get; init; } = [];
}
