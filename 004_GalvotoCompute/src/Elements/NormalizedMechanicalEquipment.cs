/*
 * A mechanical equipment element whose connectors must be supplied when it is constructed.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedMechanicalEquipment : NormalizedElement
{
    public required IReadOnlyList<NormalizedConnector> Connectors { get; init; }

    public override GeometryFacts Geometry { get; init; }
}
