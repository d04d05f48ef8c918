using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Centralized narrow-phase collision detection path that dispatches SpatialEntry representations
/// to the appropriate CollisionMath overload (tagObb-vs-entryObb, tagObb-vs-polygonExact,
/// tagObb-vs-aabbAsObb) without duplicating dispatch logic at each call site. This eliminates the
/// silent broad-phase-only rejection risk where future code paths would miss oriented-box override
/// logic when checking entry collision.
/// </summary>
internal static class SpatialEntryCollision
{
    /// <summary>
    /// Checks if a tag footprint intersects a spatial entry using the appropriate narrow-phase method.
    /// </summary>
    /// <param name="tagFootprint">The exact rotated tag geometry (4 corners).</param>
    /// <param name="entry">The spatial index entry with one of ExactSpatialShapeKind representations.</param>
    /// <param name="padding">Geometric padding (e.g., ExactClearancePadding) to apply consistently to all shape kinds.</param>
    /// <returns>A result indicating intersection status, optional MTV vector, and narrow-phase method used (for lab metrics).</returns>
    internal static SpatialEntryCollisionResult IntersectsWithMTV(
        TagFootprint2D tagFootprint,
        SpatialEntry entry,
        double padding)
    {
        // Only the exact box of the tag is tested, for every entry kind.
        var tagObb = tagFootprint.ExactBox;

        // Dispatch based on available representation. Priority order matters:
        // 1. If OrientedBox is present, use tagObb-vs-entryObb
        // 2. If ConvexPolygon is present, use tagObb-vs-polygonExact
        // 3. Fall back to tagObb-vs-aabbAsObb (AABB as degenerate oriented box)

        if (entry.OrientedBox is not null)
        {
            // The first representation present wins. An entry carrying both an oriented box and a
            // polygon is tested only as the box.
            var entryObb = Inflate(entry.OrientedBox.Value, padding);
            var (intersects, mtv) = CollisionMath.IntersectsWithMTV(tagObb, entryObb);
            // NarrowPhase strings feed the lab metrics, so renaming one changes what is reported.
            return new SpatialEntryCollisionResult(intersects, mtv, NarrowPhase: "tagObb-vs-entryObb");
        }

        if (entry.ConvexPolygon is not null)
        {
            var entryPolygon = CollisionMath.InflateConvexPolygon(
                entry.ConvexPolygon,
                padding);
            var (intersects, mtv) = CollisionMath.IntersectsWithMTV(tagObb, entryPolygon);
            return new SpatialEntryCollisionResult(intersects, mtv, NarrowPhase: "tagObb-vs-polygonExact");
        }

        // Fall back to AABB-as-OBB narrow-phase (conservative).
        var expandedBounds = entry.BoundingBox.Inflate(padding);
        // The padded bounding box is tested as an unrotated box. This can report hits that the
        // exact shape would not.
        var (boundsIntersects, boundsMTV) = CollisionMath.IntersectsWithMTV(tagObb, CollisionMath.ToObb(expandedBounds));
        return new SpatialEntryCollisionResult(boundsIntersects, boundsMTV, NarrowPhase: "tagObb-vs-aabbAsObb");
    }

    /// <summary>
    /// Convenience overload for callers who only need the Boolean result (not the MTV vector).
    /// </summary>
    internal static bool Intersects(TagFootprint2D tagFootprint, SpatialEntry entry, double padding)
        => IntersectsWithMTV(tagFootprint, entry, padding).Intersects;

    private static OBB Inflate(OBB obb, double padding)
    {
        // OBB is a value type (it sits in a Nullable). This edits a copy and leaves the entry's
        // stored box unchanged. Centre and orientation are kept, and only the extents grow by
        // padding.
        var inflated = obb;
        inflated.ExtentX = obb.ExtentX + padding;
        inflated.ExtentY = obb.ExtentY + padding;
        return inflated;
    }
}

/// <summary>
/// Immutable result of SpatialEntry collision detection, carrying the boolean outcome, optional MTV,
/// and the narrow-phase path taken (for diagnostics and lab metrics).
/// </summary>
internal readonly record struct SpatialEntryCollisionResult(
    bool Intersects,
    Vector2D? MTV,
    string NarrowPhase);
