/*
 * Defines immutable value types for secondary placement: a search region, center limits and
 * forbidden areas tied to the source that produced them. Each forbidden polygon carries a source
 * key, and a source forbidden space groups originals that all share one key together with their
 * union rings. The key defines identity: model elements match by element id alone, while tags also
 * match by candidate id when it is non-empty, else by tag element id, else by host only. Point
 * lists are stored as read-only snapshots, and internal factories wrap arrays the caller already
 * owns without copying, so those arrays must not be changed afterwards.
 */
using System.Collections.ObjectModel;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

public readonly record struct SecondaryHostFrameCenterLimits(
    double MinT,
    double MaxT,
    double MinD,
    double MaxD)
{
    /// <summary>
    /// Equal minimum and maximum still count as non-empty, a single allowed value; MinT=2 with
    /// MaxT=1 is empty whatever the D range holds.
    /// </summary>
    public bool IsEmpty => MinT > MaxT || MinD > MaxD;
}

/// <summary>
/// Generated record equality compares Polygon as a ReadOnlyCollection reference, so two instances
/// built separately from identical points are not equal.
/// </summary>
public sealed record SecondaryForbiddenPolygon : IEquatable<SecondaryForbiddenPolygon>
{
    /// <summary>
    /// The public path always copies the given points, so later changes to the caller's list are
    /// not seen.
    /// </summary>
    public SecondaryForbiddenPolygon(
        SecondaryForbiddenSourceKey sourceKey,
        SpatialEntryKind sourceKind,
        int memberIndex,
        string memberCandidateId,
        IReadOnlyList<Point2D> polygon)
        : this(sourceKey, sourceKind, memberIndex, memberCandidateId, polygon, ownsPolygon: false)
    {
    }

    /// <summary>
    /// Wraps the given array directly instead of copying it; the caller hands it over and must not
    /// modify it later.
    /// </summary>
    internal static SecondaryForbiddenPolygon FromOwnedPolygon(
        SecondaryForbiddenSourceKey sourceKey,
        SpatialEntryKind sourceKind,
        int memberIndex,
        string memberCandidateId,
        Point2D[] polygon)
    {
        return new SecondaryForbiddenPolygon(
            sourceKey,
            sourceKind,
            memberIndex,
            memberCandidateId,
            polygon,
            ownsPolygon: true);
    }

    private SecondaryForbiddenPolygon(
        SecondaryForbiddenSourceKey sourceKey,
        SpatialEntryKind sourceKind,
        int memberIndex,
        string memberCandidateId,
        IReadOnlyList<Point2D> polygon,
        bool ownsPolygon)
    {
        Guard.ThrowIfNull(memberCandidateId);
        Guard.ThrowIfNull(polygon);

        // A negative index is rejected before any state is set.
        if (memberIndex < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(memberIndex),
                memberIndex,
                "Member index cannot be negative.");
        }

        // A polygon needs at least three vertices; a two-point list throws here.
        if (polygon.Count < 3)
        {
            throw new ArgumentException(
                "Forbidden polygon requires at least three vertices.",
                nameof(polygon));
        }

        SourceKey = sourceKey;
        SourceKind = sourceKind;
        MemberIndex = memberIndex;
        MemberCandidateId = memberCandidateId;

        // Keep one immutable snapshot contract while known internal runtime
        // creators can transfer already-owned arrays without duplicating them.
        Polygon = new ReadOnlyCollection<Point2D>(
            ownsPolygon ? (Point2D[])polygon : polygon.ToArray());
    }

    public SecondaryForbiddenSourceKey SourceKey { get; }

    public ElementKey SourceElementId => SourceKey.ElementId;

    public SpatialEntryKind SourceKind { get; }

    /// <summary>
    /// Forwards the key's nullable candidate id, so this is null for model-element keys despite the
    /// non-nullable declared type.
    /// </summary>
    public string SourceTagCandidateId => SourceKey.TagCandidateId;

    public ElementKey? SourceTagElementId => SourceKey.TagElementId;

    public int MemberIndex { get; }

    public string MemberCandidateId { get; }

    public IReadOnlyList<Point2D> Polygon { get; }
}

/// <summary>
/// Equality and hashing ignore tag fields for model keys and, for tags, use only the field chosen
/// by CanonicalTagIdentity.
/// </summary>
public readonly struct SecondaryForbiddenSourceKey
    : IEquatable<SecondaryForbiddenSourceKey>
{
    /// <summary>
    /// Which tag field decides identity; CanonicalTagIdentity chooses exactly one.
    /// </summary>
    private enum TagIdentityKind
    {
        HostOnly,
        CandidateId,
        TagElementId
    }

    private SecondaryForbiddenSourceKey(
        bool isTag,
        ElementKey elementId,
        string? tagCandidateId,
        ElementKey? tagElementId)
    {
        IsTag = isTag;
        ElementId = elementId;
        TagCandidateId = tagCandidateId;
        TagElementId = tagElementId;
    }

    public bool IsTag { get; }

    public ElementKey ElementId { get; }

    public string? TagCandidateId { get; }

    public ElementKey? TagElementId { get; }

    /// <summary>
    /// Tag fields are left null, and Equals and GetHashCode skip them for non-tag keys anyway.
    /// </summary>
    public static SecondaryForbiddenSourceKey ForModelElement(ElementKey elementId)
    {
        return new SecondaryForbiddenSourceKey(
            isTag: false,
            elementId,
            tagCandidateId: null,
            tagElementId: null);
    }

    /// <summary>
    /// Both tag identifiers may be null, which makes the key match any tag key on the same host
    /// that also has neither.
    /// </summary>
    public static SecondaryForbiddenSourceKey ForTag(
        ElementKey hostElementId,
        string? tagCandidateId,
        ElementKey? tagElementId)
    {
        return new SecondaryForbiddenSourceKey(
            isTag: true,
            hostElementId,
            tagCandidateId,
            tagElementId);
    }

    public static SecondaryForbiddenSourceKey FromEntry(SpatialEntry entry)
    {
        return entry.IsAnnotation
            ? ForTag(entry.ElementId, entry.TagCandidateId, entry.TagElementId)
            : ForModelElement(entry.ElementId);
    }

    /// <summary>
    /// Kind and host element must match first; model keys need nothing more.
    /// </summary>
    public bool Equals(SecondaryForbiddenSourceKey other)
    {
        if (IsTag != other.IsTag || ElementId != other.ElementId)
        {
            return false;
        }

        if (!IsTag)
        {
            return true;
        }

        // Both sides must resolve to the same identity kind: a tag with candidate "a" and element
        // 5 equals one with candidate "a" and no element, because the candidate id wins and the
        // element id is ignored.
        TagIdentityKind identityKind = CanonicalTagIdentity;
        if (identityKind != other.CanonicalTagIdentity)
        {
            return false;
        }

        // The default arm covers HostOnly, where the host match above is enough.
        return identityKind switch
        {
            TagIdentityKind.CandidateId => string.Equals(
                TagCandidateId,
                other.TagCandidateId,
                StringComparison.Ordinal),
            TagIdentityKind.TagElementId => TagElementId == other.TagElementId,
            _ => true
        };
    }

    public override bool Equals(object? obj)
    {
        return obj is SecondaryForbiddenSourceKey other && Equals(other);
    }

    /// <summary>
    /// Mixes in only the fields Equals compares, so equal keys always produce equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = 17;
            hashCode = (hashCode * 31) + (IsTag ? 1 : 0);
            hashCode = (hashCode * 31) + ElementId.GetHashCode();

            if (!IsTag)
            {
                return hashCode;
            }

            // HostOnly adds nothing beyond the kind and host already hashed.
            switch (CanonicalTagIdentity)
            {
                case TagIdentityKind.CandidateId:
                    hashCode = (hashCode * 31) +
                               StringComparer.Ordinal.GetHashCode(TagCandidateId!);
                    break;
                case TagIdentityKind.TagElementId:
                    hashCode = (hashCode * 31) + TagElementId!.Value.GetHashCode() + 1;
                    break;
            }

            return hashCode;
        }
    }

    /// <summary>
    /// An empty candidate id counts as absent, the same as null.
    /// </summary>
    private TagIdentityKind CanonicalTagIdentity =>
        string.IsNullOrEmpty(TagCandidateId)
            ? TagElementId.HasValue
                ? TagIdentityKind.TagElementId
                : TagIdentityKind.HostOnly
            : TagIdentityKind.CandidateId;

    /// <summary>
    /// Used in the key-mismatch exception message of SecondarySourceForbiddenSpace.
    /// </summary>
    public override string ToString()
    {
        return IsTag
            ? $"tag(host={ElementId}, candidate={TagCandidateId ?? "-"}, element={TagElementId?.ToString() ?? "-"})"
            : $"model({ElementId})";
    }
}

/// <summary>
/// Pairs a source's original forbidden polygons with union rings given by the caller; the rings are
/// stored as received, not computed or checked against the originals here.
/// </summary>
public sealed record SecondarySourceForbiddenSpace : IEquatable<SecondarySourceForbiddenSpace>
{
    public SecondarySourceForbiddenSpace(
        SecondaryForbiddenSourceKey sourceKey,
        IReadOnlyList<SecondaryForbiddenPolygon> originalPolygons,
        IReadOnlyList<IReadOnlyList<Point2D>> unionRings)
        : this(sourceKey, originalPolygons, unionRings, ownsRings: false)
    {
    }

    /// <summary>
    /// Rings passed in as Point2D arrays are wrapped without copying; rings of any other list type
    /// are still copied.
    /// </summary>
    internal static SecondarySourceForbiddenSpace FromOwnedUnionRings(
        SecondaryForbiddenSourceKey sourceKey,
        IReadOnlyList<SecondaryForbiddenPolygon> originalPolygons,
        IReadOnlyList<IReadOnlyList<Point2D>> unionRings)
    {
        return new SecondarySourceForbiddenSpace(
            sourceKey,
            originalPolygons,
            unionRings,
            ownsRings: true);
    }

    private SecondarySourceForbiddenSpace(
        SecondaryForbiddenSourceKey sourceKey,
        IReadOnlyList<SecondaryForbiddenPolygon> originalPolygons,
        IReadOnlyList<IReadOnlyList<Point2D>> unionRings,
        bool ownsRings)
    {
        Guard.ThrowIfNull(originalPolygons);
        Guard.ThrowIfNull(unionRings);

        // The list of originals is copied so the caller cannot add or remove entries later; the
        // polygon objects themselves are shared.
        SecondaryForbiddenPolygon[] preservedOriginals = originalPolygons.ToArray();
        if (preservedOriginals.Length == 0)
        {
            throw new ArgumentException(
                "Source forbidden space requires at least one original polygon.",
                nameof(originalPolygons));
        }

        // Every original must be non-null and carry a key equal to this space's key under the tag
        // identity rules.
        for (int index = 0; index < preservedOriginals.Length; index++)
        {
            SecondaryForbiddenPolygon original = preservedOriginals[index]
                ?? throw new ArgumentException(
                    "Source forbidden originals cannot contain null entries.",
                    nameof(originalPolygons));
            if (!original.SourceKey.Equals(sourceKey))
            {
                throw new ArgumentException(
                    "Source forbidden originals must share the source key. " +
                    $"expected={sourceKey}, actual={original.SourceKey}.",
                    nameof(originalPolygons));
            }
        }

        // Rings are only checked for null; an empty ring or one with fewer than three points is
        // accepted.
        IReadOnlyList<Point2D>[] copiedRings = unionRings
            .Select(ring =>
            {
                if (ring is null)
                {
                    throw new ArgumentException(
                        "Union rings cannot contain null entries.",
                        nameof(unionRings));
                }

                // Reuses the array only when ownership was passed in and the ring really is an
                // array.
                return new ReadOnlyCollection<Point2D>(
                    ring is Point2D[] ownedRing && ownsRings
                        ? ownedRing
                        : ring.ToArray());
            })
            .ToArray();

        SourceKey = sourceKey;
        OriginalPolygons = new ReadOnlyCollection<SecondaryForbiddenPolygon>(preservedOriginals);
        UnionRings = new ReadOnlyCollection<IReadOnlyList<Point2D>>(copiedRings);
    }

    public SecondaryForbiddenSourceKey SourceKey { get; }

    public ElementKey SourceElementId => SourceKey.ElementId;

    public IReadOnlyList<SecondaryForbiddenPolygon> OriginalPolygons { get; }

    public IReadOnlyList<IReadOnlyList<Point2D>> UnionRings { get; }
}

/// <summary>
/// Stores which side is searched and a snapshot of the boundary outline.
/// </summary>
public sealed record SecondarySearchRegion : IEquatable<SecondarySearchRegion>
{
    private readonly SecondarySearchRegionSide _side;
    private readonly IReadOnlyList<Point2D> _boundaryPolygon;

    public SecondarySearchRegion(
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> boundaryPolygon)
    {
        Guard.ThrowIfNull(boundaryPolygon);

        _side = side;

        // Copy into a read-only snapshot so later changes to the caller's
        // list do not affect this region.
        _boundaryPolygon = new ReadOnlyCollection<Point2D>(boundaryPolygon.ToArray());
    }

    public SecondarySearchRegionSide Side => _side;
    public IReadOnlyList<Point2D> BoundaryPolygon => _boundaryPolygon;

    /// <summary>
    /// The constructor accepts any vertex count, so fewer than three vertices is reported as empty
    /// rather than rejected.
    /// </summary>
    public bool IsEmpty => BoundaryPolygon.Count < 3;
}
