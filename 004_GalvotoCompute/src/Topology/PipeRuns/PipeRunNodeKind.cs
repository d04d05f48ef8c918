namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunNodeKind
{
    Pipe,
    Fitting,
    Accessory,
    Equipment,
}
