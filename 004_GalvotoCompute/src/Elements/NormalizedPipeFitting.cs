/*
 * Pipe fitting element that carries only its geometry facts.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedPipeFitting : NormalizedElement
{
    public override GeometryFacts Geometry { get; init; }
}
