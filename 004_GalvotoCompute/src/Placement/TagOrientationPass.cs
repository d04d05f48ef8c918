namespace Galvoto.Compute.Placement;

public enum TagOrientationPass
{
    Default,
    Primary,
    ScreenHorizontal,
    ScreenVertical,
    ResolvedFrame,
}
