namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunEndReason
{
    OpenConnector,
    NoThroughPath,
    NeighbourDoesNotContinue,
    NeighbourNotInScope,
    MeetsEquipment,
    AlreadyInARun,
}
