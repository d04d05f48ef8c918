namespace Galvoto.Compute.Progress;

public enum StartupBoosterStage
{
    ClassifyingElements,
    ResolvingLocally,
    ClassifyingWithModel,
    Assembling,
}
