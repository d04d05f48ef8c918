/*
 * Describes one stripe of a side's sweep between an inner and outer outward distance, given both
 * as distances and as host-frame coordinates, with the source indices active in it and its legal
 * cross intervals. The constructor rejects null lists and an inverted distance range, then stores
 * both lists behind read-only wrappers.
 */
using System.Collections.ObjectModel;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>One stripe of the sweep domain with its active source set and legal interval.</summary>
public sealed record SecondarySweepSlab
{
    public SecondarySweepSlab(
        SecondarySearchRegionSide side,
        double outwardDistanceLoMm,
        double outwardDistanceHiMm,
        double hostFrameOutwardLo,
        double hostFrameOutwardHi,
        IReadOnlyList<int> activeSourceIndices,
        IReadOnlyList<SecondaryLegalCrossInterval> legalIntervals)
    {
        Guard.ThrowIfNull(activeSourceIndices, nameof(activeSourceIndices));
        Guard.ThrowIfNull(legalIntervals, nameof(legalIntervals));
        // Tolerates the outer distance lying up to 0.01 below the inner one; lo 3.0 with hi 2.995
        // passes, while hi 2.98 throws.
        if (outwardDistanceHiMm + 0.01 < outwardDistanceLoMm) throw new ArgumentException(
            "Slab outer distance must be at least the inner distance.", nameof(outwardDistanceHiMm));
        Side = side;
        OutwardDistanceLoMm = outwardDistanceLoMm;
        OutwardDistanceHiMm = outwardDistanceHiMm;
        HostFrameOutwardLo = hostFrameOutwardLo;
        HostFrameOutwardHi = hostFrameOutwardHi;
        // An int[] argument is wrapped as is, without copying; any other list is copied into a new
        // array first.
        ActiveSourceIndices = new ReadOnlyCollection<int>(activeSourceIndices as int[]
            ?? activeSourceIndices.ToArray());
        // Legal intervals are always copied into a fresh array before wrapping.
        LegalIntervals = new ReadOnlyCollection<SecondaryLegalCrossInterval>(legalIntervals.ToArray());
    }
    public SecondarySearchRegionSide Side { get; }
    public double OutwardDistanceLoMm { get; }
    public double OutwardDistanceHiMm { get; }
    public double HostFrameOutwardLo { get; }
    public double HostFrameOutwardHi { get; }
    public IReadOnlyList<int> ActiveSourceIndices { get; }
    /// <summary>Maximal intervals where every emitted ordinate is mutually legal.</summary>
    public IReadOnlyList<SecondaryLegalCrossInterval> LegalIntervals { get; }
}
