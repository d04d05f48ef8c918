namespace Galvoto.Compute.Placement.Zones;

public enum CardinalDirection
{
    Above,
    Below,
    Left,
    Right,
}
