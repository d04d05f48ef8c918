/*
 * Three comb shapes for pipe leaders; StraightComb is the default value.
 */
namespace Galvoto.Compute.Placement.PipeLeaders;

public enum PipeLeaderShape
{
    StraightComb,
    TurnedComb,
    ElbowedComb,
}
