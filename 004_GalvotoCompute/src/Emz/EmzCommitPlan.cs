namespace Galvoto.Compute.Emz;

/// <summary>
/// Complete RCX-committable plan plus merged-lane visual state.
/// </summary>
/// <param name="SchemaVersion">RCX operation contract version.</param>
/// <param name="SessionId">Session identity that pins every candidate and page.</param>
/// <param name="Placed">Tags approved for RCTD metadata commit.</param>
/// <param name="AutoHandleSiteIds">Sites whose suppressed tag remains tied to the member flow.</param>
/// <param name="SuppressedSiteIds">Sites with suppressed tags.</param>
/// <param name="UnreadySiteIds">Member sites waiting on head confirmation.</param>
/// <param name="LaneCount">Number of independent lanes the member launch factored into.</param>
public sealed record EmzCommitPlan(
    int SchemaVersion,
    string SessionId,
    IReadOnlyList<EmzCommittedPlacement> Placed,
    IReadOnlyList<string> AutoHandleSiteIds,
    IReadOnlyList<string> SuppressedSiteIds,
    IReadOnlyList<string> UnreadySiteIds,
    int LaneCount);
