/*
 * Two sideways sides for a tag block; PositiveSideways is the default.
 */
namespace Galvoto.Compute.Placement.PipeLeaders;

public enum PipeLeaderBlockSide
{
    PositiveSideways,
    NegativeSideways,
}
