namespace Galvoto.Compute.Topology.PipeRuns;

public enum PipeRunElevationSuppression
{
    None,
    BelowTheNoiseFloor,
    HeadStrut,
}
