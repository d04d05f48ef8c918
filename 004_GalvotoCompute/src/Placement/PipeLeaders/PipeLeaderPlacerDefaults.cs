namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>Default weights of the pipe leader placer's scoring.</summary>
public static class PipeLeaderPlacerDefaults
{
    /// <summary>
    /// Cost per step of sliding a tag block along its pipes; half the outward cost, so a block slides
    /// along a row it shares before it moves further out.
    /// </summary>
    public const double RowCachedAlongSlideCost = 0.5;
}
