namespace Galvoto.Compute.Dimensioning;

/// <summary>Paper-space scoring terms of a dimension candidate.</summary>
public sealed record DimensionCandidateMetrics(
    double TextClearancePaperMm,
    double TextSlidePaperMm,
    double MemberEndDistancePaperMm,
    double ModelCrossingPaperMm,
    double EndCrossingPaperMm,
    double FromGroupCenterPaperMm);
