/*
 * Three ways one elbow arm can sit relative to the view.
 */
namespace Galvoto.Compute.Placement;

public enum ElbowArmView
{
    InViewPlane,
    AlongViewDepth,
    AngledOutOfView,
}
