/*
 * Names where a review entry navigates: a host element, an optional tag, and optional leadered,
 * intersected and related id lists. Each resolved property rebuilds its list on every read,
 * mapping null or empty input to an empty array and dropping invalid or duplicate ids.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Review;

public sealed record TaggingReviewNavigationTarget(
    ElementKey HostElementId,
    long? TagElementId,
    IReadOnlyList<long>? LeaderedTagElementIds = null,
    IReadOnlyList<ElementKey>? IntersectedTagElementIds = null,
    IReadOnlyList<ElementKey>? RelatedElementIds = null)
{
    public IReadOnlyList<ElementKey> ResolvedRelatedElementIds => NormalizeValidKeys(RelatedElementIds);

    public IReadOnlyList<long> ResolvedLeaderedTagElementIds => NormalizePositiveIds(LeaderedTagElementIds);

    public IReadOnlyList<ElementKey> ResolvedIntersectedTagElementIds => NormalizeValidKeys(IntersectedTagElementIds);

    /// <summary>
    /// A null, empty or all-invalid list makes these false.
    /// </summary>
    public bool HasLeaderedTag => ResolvedLeaderedTagElementIds.Count > 0;
    public bool HasIntersectedTags => ResolvedIntersectedTagElementIds.Count > 0;

    private static IReadOnlyList<ElementKey> NormalizeValidKeys(IReadOnlyList<ElementKey>? keys)
        => keys is null || keys.Count == 0
            ? Array.Empty<ElementKey>()
            : keys.Where(k => k.IsValid).Distinct().ToArray();

    /// <summary>
    /// For example, [5, 0, -2, 5, 7] resolves to [5, 7].
    /// </summary>
    private static IReadOnlyList<long> NormalizePositiveIds(IReadOnlyList<long>? ids)
        => ids is null || ids.Count == 0
            ? Array.Empty<long>()
            : ids.Where(id => id > 0).Distinct().ToArray();
}
