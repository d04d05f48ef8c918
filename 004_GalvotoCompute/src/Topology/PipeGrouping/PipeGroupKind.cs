namespace Galvoto.Compute.Topology.PipeGrouping;

public enum PipeGroupKind
{
    Horizontal,
    Riser,
    ThroughView,
}
