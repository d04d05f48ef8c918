namespace Galvoto.Compute.Placement;

public enum TagOrientation
{
    Horizontal,
    Vertical,
    Portrait,
    AlongPrimaryAxis,
    AlongSecondaryAxis,
    AlongDuctRun,
    AnyModelDirection,
    AnyModelDirectionPerpendicular,
    OrientedFreeAngle,
}
