/*
 * Four collision results; Clear comes first, so it is the default value.
 */
namespace Galvoto.Compute.Placement;

public enum CollisionKind
{
    Clear,
    Blocked,
    OutOfBounds,
    Trapped,
}
