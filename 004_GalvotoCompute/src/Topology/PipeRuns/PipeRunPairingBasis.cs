namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunPairingBasis
{
    TwoConnectors,
    OppositeDirections,
    NearestEndToEnd,
    NoThroughPath,
}
