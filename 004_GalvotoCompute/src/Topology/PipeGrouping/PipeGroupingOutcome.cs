namespace Galvoto.Compute.Topology.PipeGrouping;

public enum PipeGroupingOutcome
{
    InAStretch,
    NoNeighbour,
    NoSurvivingStretch,
}
