namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunStretchCut
{
    RunStart,
    Size,
    SizeUnreadable,
    Direction,
    DirectionUnreadable,
    Elevation,
    Slope,
}
