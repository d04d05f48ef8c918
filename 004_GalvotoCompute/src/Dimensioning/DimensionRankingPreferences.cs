/*
 * Immutable ranking settings with a static default.
 */
namespace Galvoto.Compute.Dimensioning;

public readonly record struct DimensionRankingPreferences(
    double ComfortClearancePaperMm,
    double CenteringWeight,
    int ShortlistLimit)
{
    /// <summary>
    /// Clearance 2 paper mm, centering weight 0.65, shortlist 12.
    /// </summary>
    public static DimensionRankingPreferences Default { get; } = new(2, 0.65, 12);
}
