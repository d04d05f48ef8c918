/*
 * Four sides a secondary leader can leave from; Left is the default value.
 */
namespace Galvoto.Compute.Placement.Secondary;

public enum SecondaryLeaderExitSide
{
    Left,
    Right,
    Top,
    Bottom,
}
