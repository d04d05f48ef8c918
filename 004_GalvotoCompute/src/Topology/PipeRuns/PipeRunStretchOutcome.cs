namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunStretchOutcome
{
    Tagged,
    NoCarrier,
    NothingNew,
}
