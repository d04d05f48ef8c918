/*
 * Records one point on a side's outward sweep axis where the active set changes, with its
 * host-frame coordinate, kind and optional source index.
 */
namespace Galvoto.Compute.Placement.Secondary;

/// <summary>An event along the outward axis of a sweep where the active set changes.</summary>
public sealed record SecondarySweepEvent
{
    public SecondarySweepEvent(
        SecondarySearchRegionSide side, double outwardDistanceMm,
        double hostFrameOutwardCoord, SecondarySweepEventKind kind,
        int? sourceIndex = null)
    {
        // Values down to -0.01 are accepted as rounding noise; anything lower throws.
        if (outwardDistanceMm < -0.01) throw new ArgumentOutOfRangeException(
            nameof(outwardDistanceMm), outwardDistanceMm, "Outward distance cannot be negative.");
        Side = side;
        // Clamps that tolerated noise to zero, so -0.005 is stored as 0.
        OutwardDistanceMm = System.Math.Max(0, outwardDistanceMm);
        HostFrameOutwardCoord = hostFrameOutwardCoord;
        Kind = kind;
        SourceIndex = sourceIndex;
    }
    public SecondarySearchRegionSide Side { get; }
    public double OutwardDistanceMm { get; }
    public double HostFrameOutwardCoord { get; }
    public SecondarySweepEventKind Kind { get; }
    public int? SourceIndex { get; }
}
