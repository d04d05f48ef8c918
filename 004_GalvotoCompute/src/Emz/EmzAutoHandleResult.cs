using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Result of placing the automatic secondary groups for solved EMZ handles.
/// </summary>
public sealed record EmzAutoHandleResult(
    IReadOnlyList<SecondaryGroupPlacementResult> Placed,
    IReadOnlyList<string> FailedSiteIds);
