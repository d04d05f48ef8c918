/*
 * Immutable snapshot of how full a zone is, as occupied and free fractions with the sample counts
 * behind them and a flag for zones too full to search.
 */
namespace Galvoto.Compute.Placement;

public readonly record struct ZoneOccupancy(
    double OccupiedRatio,
    double FreeRatio,
    int SampleCount,
    int OccupiedSampleCount,
    bool IsTooFullToSearch = false)
{
    /// <summary>
    /// Preset for a zone treated as completely full, with no free space and no samples behind it.
    /// </summary>
    public static readonly ZoneOccupancy FullyOccupied = new(
        OccupiedRatio: 1.0,
        FreeRatio: 0.0,
        SampleCount: 0,
        OccupiedSampleCount: 0,
        IsTooFullToSearch: false);

    public static ZoneOccupancy FromRatio(double occupiedRatio, int sampleCount, int occupiedSampleCount)
    {
        // Clamping keeps FreeRatio the exact complement in [0, 1]; e.g. 1.3 gives 1.0 occupied and
        // 0.0 free. Sample counts pass through unchecked.
        var clampedOccupiedRatio = System.Math.Max(0.0, System.Math.Min(1.0, occupiedRatio));
        return new ZoneOccupancy(
            OccupiedRatio: clampedOccupiedRatio,
            FreeRatio: 1.0 - clampedOccupiedRatio,
            SampleCount: sampleCount,
            OccupiedSampleCount: occupiedSampleCount,
            IsTooFullToSearch: false);
    }
}
