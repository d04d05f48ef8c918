using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Dimensioning;

/// <summary>A ranked dimension candidate tried for placement.</summary>
public readonly record struct DimensionPlacementAttempt(int Rank, RankedDimensionCandidate Candidate);
