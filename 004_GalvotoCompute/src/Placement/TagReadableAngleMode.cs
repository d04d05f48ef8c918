namespace Galvoto.Compute.Placement;

public enum TagReadableAngleMode
{
    QuarterTurnReadableAxis,
    UndirectedLineReadableAxis,
}
