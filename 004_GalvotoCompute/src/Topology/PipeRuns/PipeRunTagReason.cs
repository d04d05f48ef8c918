namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunTagReason
{
    RunStart,
    SizeChange,
    SizeUnreadable,
    ElevationChange,
}
