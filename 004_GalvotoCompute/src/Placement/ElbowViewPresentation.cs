/*
 * Four ways an elbow's two arms can appear in a view.
 */
namespace Galvoto.Compute.Placement;

public enum ElbowViewPresentation
{
    BothArmsInViewPlane,
    OneArmInViewPlane,
    BothArmsAlongViewDepth,
    NoArmInViewPlane,
}
