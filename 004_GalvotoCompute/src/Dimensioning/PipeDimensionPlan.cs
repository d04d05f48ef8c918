namespace Galvoto.Compute.Dimensioning;

/// <summary>A straight stretch of one pipe run, its pieces in run order, with the anchor pipe's size.</summary>
public sealed record PipeDimensionLeg(
    string LegId,
    string RunId,
    IReadOnlyList<PipeDimensionPiece> PiecesInOrder,
    double DiameterMm,
    double? InsulationThicknessMm)
{
    /// <summary>Other grids the leg could be dimensioned to, best first.</summary>
    public IReadOnlyList<DimensionGrid> Alternatives { get; init; } = Array.Empty<DimensionGrid>();
}

/// <summary>A station span along the grid that several legs of a bundle share.</summary>
public sealed record PipeDimensionSharedSpan(IReadOnlyList<string> LegIds, double MinStationMm, double MaxStationMm);

/// <summary>Legs dimensioned to one grid.</summary>
public sealed record PipeDimensionBundle(
    string BundleId,
    DimensionGrid Grid,
    IReadOnlyList<PipeDimensionLeg> Legs,
    IReadOnlyList<PipeDimensionSharedSpan> SharedSpans);

public sealed record PipeDimensionSkip(string Id, IReadOnlyList<long> PipeIds, PipeDimensionSkipReason Reason);

public sealed record PipeDimensionPlan(IReadOnlyList<PipeDimensionBundle> Bundles, IReadOnlyList<PipeDimensionSkip> Skips);
