/*
 * Pipe accessory element that carries only its geometry facts.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedPipeAccessory : NormalizedElement
{
    public override GeometryFacts Geometry { get; init; }
}
