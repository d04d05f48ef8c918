/*
 * An air terminal element whose connectors must be supplied when it is constructed.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedAirTerminal : NormalizedElement
{
    public required IReadOnlyList<NormalizedConnector> Connectors { get; init; }

    public override GeometryFacts Geometry { get; init; }
}
