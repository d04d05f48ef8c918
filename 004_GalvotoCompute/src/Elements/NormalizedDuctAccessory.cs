/*
 * A duct accessory element whose connectors and plan path points default to empty lists, so either
 * can be left out.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedDuctAccessory : NormalizedElement
{
    public double? Width { get; init; }

    public double? Height { get; init; }

    public override GeometryFacts Geometry { get; init; }

    public IReadOnlyList<NormalizedConnector> Connectors { get; init; } = [];

    public IReadOnlyList<Galvoto.Compute.Placement.Math.Point2D> PathPoints { get; init; } = [];
}
