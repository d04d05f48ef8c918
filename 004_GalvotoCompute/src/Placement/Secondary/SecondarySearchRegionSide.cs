namespace Galvoto.Compute.Placement.Secondary;

public enum SecondarySearchRegionSide
{
    Left,
    Right,
    Top,
    Bottom,
}
