namespace Galvoto.Compute.Topology;

public enum DuctTopologyRole
{
    RunDuct,
    InlineBridge,
    Splitter,
    TapBranch,
    Barrier,
}
