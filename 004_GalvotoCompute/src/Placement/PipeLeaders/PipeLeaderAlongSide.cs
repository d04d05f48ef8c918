/*
 * Two directions along a pipe; PositiveAlong is the default value.
 */
namespace Galvoto.Compute.Placement.PipeLeaders;

public enum PipeLeaderAlongSide
{
    PositiveAlong,
    NegativeAlong,
}
