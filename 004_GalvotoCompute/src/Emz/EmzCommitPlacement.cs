using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Emz;

/// <summary>One browser-placeable unit of an Emz site: the whole site for a
/// full stack, or one segment when the record is segmented (Group mode),
/// at final geometry on the one reading surface.</summary>
public sealed record EmzPlacementBlock(string SiteId, IReadOnlyList<PlacedTag> Members);

/// <summary>
/// The geometry half of an Emz commit: browser placements converted to
/// final reading-surface PlacedTags grouped by site/segment, plus the
/// auto-handled sites' solver results.
/// </summary>
public sealed record EmzCommitPlacement(
    IReadOnlyList<EmzPlacementBlock> BrowserBlocks,
    IReadOnlyList<SecondaryGroupPlacementResult> AutoHandled,
    IReadOnlyList<PlacementCandidate> FailedCandidates);
