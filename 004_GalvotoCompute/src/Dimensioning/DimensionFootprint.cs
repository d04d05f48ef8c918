/*
 * Holds the data for laying out dimension annotations: each request offers ranked candidates, each
 * choice records the candidate picked for a request, a plan totals placements, cost and aligned
 * pairs, and a joint result sets a joint plan beside a greedy one.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>A candidate's token-free placement geometry.</summary>
public readonly record struct DimensionFootprint(
    Point2D GridPointMm, Point2D ReferencePointMm, Point2D TextCenterMm,
    Point2D? ExtensionFromMm = null, double? TextLengthMm = null,
    DimensionChainTail? Chain = null, Point2D? WitnessFromMm = null)
{
    /// <summary>
    /// Copies the seven geometry fields one for one, so candidates with the same geometry give
    /// equal footprints under record value equality.
    /// </summary>
    public static DimensionFootprint Of(RankedDimensionCandidate candidate) => new(
        candidate.GridPointMm, candidate.ReferencePointMm, candidate.TextCenterMm,
        candidate.ExtensionFromMm, candidate.TextLengthMm, candidate.Chain,
        candidate.WitnessFromMm);
}

public sealed record DimensionLayoutRequest(string Id, long? GridId,
    IReadOnlyList<RankedDimensionCandidate> Options);

public sealed record DimensionLayoutChoice(string RequestId, int? Rank,
    RankedDimensionCandidate Candidate, int? Group,
    IReadOnlyList<string> RelatedRequests);

public sealed record DimensionLayoutPlan(
    IReadOnlyList<DimensionLayoutChoice> Choices, int Placed, double Cost,
    int AlignedPairs);

/// <summary>
/// Carries both plans so callers can compare them.
/// </summary>
public sealed record DimensionJointResult(
    DimensionLayoutPlan Joint, DimensionLayoutPlan Greedy, int Groups,
    int BudgetLimitedGroups, long VisitedStates);
