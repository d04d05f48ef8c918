/*
 * Record types that carry the inputs and outcomes of laying tags out inside a duct: the items to
 * place, the cells where tags were placed, the items that failed, and the accept or reject result
 * for each tag.
 */
using System.Collections.Generic;

namespace Galvoto.Compute.Placement;

internal sealed record DuctInsideLayoutResult(
    IReadOnlyList<DuctInsidePlacedCell> PlacedCells,
    IReadOnlyList<DuctInsideAlignmentItem> FailedItems,
    int LayoutsTried);

internal readonly record struct DuctInsidePlacedCell(
    DuctInsideAlignmentCell Cell,
    PlacedTag Tag);

internal readonly record struct DuctInsideAlignmentItem(
    PlacementCandidate Candidate,
    ResolvedTagOrientation Orientation,
    ProjectedTagExtents Extents)
{
    /// <summary>
    /// Read from the candidate's PlacementContentType on every access.
    /// </summary>
    internal Galvoto.Compute.Configuration.ContentType ContentType => Candidate.PlacementContentType;
}

internal readonly record struct DuctInsideAlignmentCell(
    DuctInsideAlignmentItem Item,
    CollisionPaddingProfile Profile,
    double T,
    double D);

internal readonly record struct DuctInsideAcceptanceResult(
    PlacedTag? Tag,
    string? RejectionReason)
{
    /// <summary>
    /// When built through these factories, exactly one of Tag and RejectionReason is non-null.
    /// </summary>
    internal static DuctInsideAcceptanceResult Accepted(PlacedTag tag)
        => new(tag, null);

    internal static DuctInsideAcceptanceResult Rejected(string reason)
        => new(null, reason);
}
