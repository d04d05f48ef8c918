using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Emz;

/// <summary>
/// What the scene builder derived for one EMZ site (one modelle equipment
/// element with its attached tag cluster) — the post-layout context the leader
/// and graphics stages need.
/// </summary>
public sealed record EmzSiteBinding(
    string SiteId,
    ElementKey HostElementId,
    EmzSiteOrigin Origin,
    /// <summary>
    /// The bay members after the layout-rearrangement pass, in final row-major
    /// order — the exact text order of the site's text group.
    /// </summary>
    IReadOnlyList<PhysicalTagCandidate> Members,
    string? LeaderOwnerCandidateId);
