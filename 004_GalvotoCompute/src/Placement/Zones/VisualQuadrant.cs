namespace Galvoto.Compute.Placement.Zones;

public enum VisualQuadrant
{
    Origin,
    RightAxis,
    UpRight,
    UpAxis,
    UpLeft,
    LeftAxis,
    DownLeft,
    DownAxis,
    DownRight,
}
