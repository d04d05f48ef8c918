/*
 * Four kinds of element collision line, with the outer duct boundary first.
 */
namespace Galvoto.Compute.Placement;

public enum ElementCollisionLineKind
{
    OuterDuctBoundary,
    InteriorFeature,
    InteriorLeaderInput,
    OperationArrow,
}
