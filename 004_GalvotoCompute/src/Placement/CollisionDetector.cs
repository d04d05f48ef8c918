using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Tag-as-rect collision detector.
///
/// The detector resolves a candidate tag (represented as <see cref="TagFootprint2D"/>)
/// against the global <see cref="SpatialIndex"/>. It returns:
///   - <see cref="CollisionResult.Clear"/> when the tag fits inside the crop
///     boundary AND has no intersecting obstacle, or when the index is empty.
///   - <see cref="CollisionResult.OutOfBounds"/> when ANY corner extends outside
///     the crop boundary.
///   - a Blocked result carrying the MTV vector when one or more obstacles
///     intersect the tag, OR
///   - a Trapped result when the MTV magnitude is
///     below the precision threshold.
///
/// Thread-safety: per-instance <see cref="_queryCandidates"/> buffer; one
/// detector per element-placement task (PlacementEngine constructs one per
/// element). Do NOT share a detector across concurrent tasks.
/// </summary>
public sealed class CollisionDetector
{
    /// <summary>MTV magnitude below which an overlapping tag counts as trapped.</summary>
    private const double TrappedEpsilonMm = 0.001;

    private readonly GlobalPlacementSettings _settings;
    private readonly PlacementCropBoundary _cropBoundary;
    private readonly DebugDrawCallback? _debugDraw;

    /// <summary>Shared spatial index owned by the caller.</summary>
    public SpatialIndex SpatialIndex { get; }

    /// <param name="spatialIndex">Caller-owned spatial index.</param>
    /// <param name="settings">Padding distances + BufferOffsetInFeet fallback.</param>
    /// <param name="cropBoundary">Crop boundary, in shared millimetres coordinate system.</param>
    public CollisionDetector(SpatialIndex spatialIndex, GlobalPlacementSettings settings, Rect2D cropBoundary)
        : this(spatialIndex, settings, PlacementCropBoundary.FromRect(cropBoundary))
    {
    }

    // ------ Per-instance dedup buffer --------------------------------------
    // A List is used instead of a HashSet because the spatial index can't
    // produce duplicates: each SpatialEntry is stored exactly once in
    // _entries and registered in the cell grid once. The AABB filter
    // further eliminates cells that are too narrow to cover the inflated
    // bbox area. A manual for-loop over the List is faster than a HashSet
    // for the small candidate counts typical after AABB filtering.
    private readonly List<SpatialEntry> _queryCandidates = new();

    /// <param name="spatialIndex">Caller-owned spatial index.</param>
    /// <param name="settings">Padding distances + BufferOffsetInFeet fallback.</param>
    /// <param name="cropBoundary">Crop boundary, in shared millimetres coordinate system.</param>
    /// <param name="debugDraw">Optional callback for debug drawing tag and obstacle rects.</param>
    public CollisionDetector(SpatialIndex spatialIndex, GlobalPlacementSettings settings, PlacementCropBoundary cropBoundary, DebugDrawCallback? debugDraw = null)
    {
        SpatialIndex = spatialIndex;
        _settings = settings;
        // Only the crop boundary is null-checked. Every Check and CheckWithEntries call uses it
        // before anything else.
        _cropBoundary = cropBoundary ?? throw new ArgumentNullException(nameof(cropBoundary));
        _debugDraw = debugDraw;
    }

    /// <summary>
    /// Convenience constructor for tests and callers that supply a <see cref="DebugDrawCallback"/>.
    /// </summary>
    public CollisionDetector(SpatialIndex spatialIndex, GlobalPlacementSettings settings, Rect2D cropBoundary, DebugDrawCallback debugDraw)
        : this(spatialIndex, settings, PlacementCropBoundary.FromRect(cropBoundary), debugDraw)
    {
    }

    /// <param name="tagFootprint">The tag oriented footprint (corners).</param>
    /// <param name="hostElementId">The element the tag is being evaluated for; padding is resolved against this element and entries for it are skipped.</param>
    /// <param name="allowOwnBodyOverlap">True when the host element's own body must remain a weak exempt obstacle for this query.</param>
    /// <param name="candidateId">Optional candidate label used only by diagnostic tag rectangles.</param>
    public CollisionResult Check(TagFootprint2D tagFootprint, ElementKey hostElementId, bool allowOwnBodyOverlap = false, string? candidateId = null, CollisionPaddingProfile? profileOverride = null)
    {
        // When no override is given, a strict profile is built on every call, so settings changes
        // apply to the next check.
        var profile = profileOverride ?? EntryCollisionRules.BuildStrictProfile(_settings);
        var tagRect = tagFootprint.Envelope;

        // Crop boundary check. Outside means OutOfBounds and the user
        // must see the red tag.
        if (!_cropBoundary.ContainsFootprint(tagFootprint))
            return CollisionResult.OutOfBounds;

        // Grid query and MTV cumulation.
        var queryRect = tagRect.Inflate(profile.MaximumPaddingMm);
        // The query writes into the per-instance buffer that the loop below iterates. Calling
        // Check again on this instance before the loop finishes, including from the debug
        // callback, would rewrite that buffer.
        SpatialIndex.QueryInto(queryRect, _queryCandidates);
        var candidates = _queryCandidates;

        // Iterate candidates.
        double mtvX = 0;
        double mtvY = 0;
        bool hadOverlap = false;
        List<CollisionBlocker>? blockers = null;

        // MTVs from all intersecting entries are summed rather than taking the largest. Opposing
        // pushes such as (+3,0) and (-3,0) cancel to zero and produce Trapped.
        foreach (var entry in candidates)
        {
            if (EntryCollisionRules.ShouldSkipForHost(hostElementId, allowOwnBodyOverlap, entry))
                continue;

            double pad = EntryCollisionRules.ResolvePadding(hostElementId, entry, profile);
            // The inflated bounding box is a cheap reject before the exact footprint test. The
            // same pad is passed to the exact test so both agree on the obstacle size.
            var evalRect = entry.BoundingBox.Inflate(pad);
            // This draws for every entry that is not skipped, including ones the rectangle test
            // rejects next.
            DrawTagAndObstacleDebug(_debugDraw, tagRect, hostElementId, candidateId, entry, evalRect);
            if (!tagRect.Intersects(evalRect))
                continue;

            var hit = SpatialEntryCollision.IntersectsWithMTV(tagFootprint, entry, pad);
            if (!hit.Intersects)
                continue;

            DrawCollisionDebug(_debugDraw, entry.ElementId, candidateId, evalRect);
            // A blocker is recorded for every intersecting entry, whether or not the hit supplies
            // an MTV.
            hadOverlap = true;
            (blockers ??= new List<CollisionBlocker>())
                .Add(new CollisionBlocker(entry.ElementId, entry.Kind, entry.BoundingBox));
            if (hit.MTV is { } mtv)
            {
                mtvX += mtv.X;
                mtvY += mtv.Y;
            }
        }

        // This also returns Clear when the query found no entries.
        if (!hadOverlap)
            return CollisionResult.Clear;

        // Euclidean length of the summed vector, for example (3,4) gives 5 mm.
        double magnitude = System.Math.Sqrt(mtvX * mtvX + mtvY * mtvY);

        // Trapped detection: MTV magnitude under 0.001 mm
        // means the tag is wedged inside an obstacle (or inside crop minus obstacle).
        // Strict `<` so an exactly-zero MTV (degenerate input from the
        // expand-rect-to-grid-cell fallback) reports Trapped, not a spurious
        // Blocked with zero magnitude that downstream callers would treat as
        // a usable termination vector.
        if (magnitude < TrappedEpsilonMm)
            return new CollisionResult(false, null, double.MaxValue, CollisionKind.Trapped, Blockers: blockers);

        // MTVMagnitude is always at least 0.001 mm here, so callers can use it as a real push
        // distance.
        return new CollisionResult(false, new Vector2D(mtvX, mtvY), magnitude, CollisionKind.Blocked, Blockers: blockers);
    }

    /// <summary>
    /// Collision check that uses a precomputed zone-filtered entry list
    /// instead of querying the global SpatialIndex per candidate.
    /// </summary>
    internal CollisionResult CheckWithEntries(TagFootprint2D tagFootprint, ElementKey hostElementId, bool allowOwnBodyOverlap, IReadOnlyList<SpatialEntry> zoneEntries, string? candidateId = null, CollisionPaddingProfile? profileOverride = null)
    {
        var profile = profileOverride ?? EntryCollisionRules.BuildStrictProfile(_settings);
        var tagRect = tagFootprint.Envelope;

        if (!_cropBoundary.ContainsFootprint(tagFootprint))
            return CollisionResult.OutOfBounds;

        // This is applied after the bounds check, so out-of-bounds tags are still reported. Check
        // does not read this setting.
        if (_settings.DebugSkipCollisionCheck)
            return CollisionResult.Clear;

        double mtvX = 0;
        double mtvY = 0;
        bool hadOverlap = false;
        List<CollisionBlocker>? blockers = null;

        // The caller supplies the entries, so this path never touches the shared query buffer.
        foreach (var entry in zoneEntries)
        {
            if (EntryCollisionRules.ShouldSkipForHost(hostElementId, allowOwnBodyOverlap, entry))
                continue;

            double pad = EntryCollisionRules.ResolvePadding(hostElementId, entry, profile);
            var evalRect = entry.BoundingBox.Inflate(pad);
            DrawTagAndObstacleDebug(_debugDraw, tagRect, hostElementId, candidateId, entry, evalRect);
            if (!tagRect.Intersects(evalRect))
                continue;

            var hit = SpatialEntryCollision.IntersectsWithMTV(tagFootprint, entry, pad);
            if (!hit.Intersects)
                continue;

            DrawCollisionDebug(_debugDraw, entry.ElementId, candidateId, evalRect);
            hadOverlap = true;
            (blockers ??= new List<CollisionBlocker>())
                .Add(new CollisionBlocker(entry.ElementId, entry.Kind, entry.BoundingBox));
            if (hit.MTV is { } mtv)
            {
                mtvX += mtv.X;
                mtvY += mtv.Y;
            }
        }

        if (!hadOverlap)
            return CollisionResult.Clear;

        double magnitude = System.Math.Sqrt(mtvX * mtvX + mtvY * mtvY);

        // Strict `<` so an exactly-zero MTV (degenerate input from the
        // expand-rect-to-grid-cell fallback) reports Trapped, not a spurious
        // Blocked with zero magnitude that downstream callers would treat as
        // a usable termination vector.
        if (magnitude < TrappedEpsilonMm)
            return new CollisionResult(false, null, double.MaxValue, CollisionKind.Trapped, Blockers: blockers);

        return new CollisionResult(false, new Vector2D(mtvX, mtvY), magnitude, CollisionKind.Blocked, Blockers: blockers);
    }

    private static void DrawTagAndObstacleDebug(
        DebugDrawCallback? debugDraw,
        Rect2D tagRect,
        ElementKey hostElementId,
        string? candidateId,
        SpatialEntry entry,
        Rect2D inflatedObstacle)
    {
        if (debugDraw is null)
            return;

        // Without a candidate id the label falls back to the host element alone.
        string tagLabel = string.IsNullOrWhiteSpace(candidateId)
            ? $"TAG {hostElementId}"
            : $"TAG {hostElementId}/{candidateId}";

        // Candidate tag in green.
        debugDraw(tagLabel, tagRect, unchecked((int)0xFF00FF00));

        // Candidate obstacle in blue.
        debugDraw($"OBS {entry.ElementId}({entry.Kind})", inflatedObstacle, unchecked((int)0xFF0000FF));
    }

    private static void DrawCollisionDebug(
        DebugDrawCallback? debugDraw,
        ElementKey entryElementId,
        string? candidateId,
        Rect2D inflatedObstacle)
    {
        if (debugDraw is null)
            return;

        string collisionLabel = string.IsNullOrWhiteSpace(candidateId)
            ? $"COLLISION! E{entryElementId}"
            : $"COLLISION! E{entryElementId}/C{candidateId}";

        debugDraw(collisionLabel, inflatedObstacle, unchecked((int)0xFFFF0000));
    }
}

/// <summary>
/// Outcome of a single tag <see cref="CollisionDetector.Check"/> call.
/// </summary>
/// <param name="IsClear">True when the tag fits inside the boundary and intersects nothing.</param>
/// <param name="MTV">Minimum Translation Vector pointing AWAY from the deepest penetrating obstacle. Null when <see cref="IsClear"/>, out of bounds or trapped.</param>
/// <param name="MTVMagnitude">Length of the MTV in millimetres. Equals <see cref="double.MaxValue"/> when out of bounds or trapped (sentinel — never used for termination).</param>
/// <param name="Kind">Discriminator for callers: Clear / Blocked / OutOfBounds / Trapped.</param>
/// <param name="Blockers">Obstacles that contributed non-zero MTV to this check. Diagnostics only; never affects acceptance or termination.</param>
public sealed record CollisionResult(
    bool IsClear,
    Vector2D? MTV,
    double MTVMagnitude,
    CollisionKind Kind,
    IReadOnlyList<CollisionBlocker>? Blockers = null)
{
    public static readonly CollisionResult Clear = new(true, null, 0d, CollisionKind.Clear);

    public static readonly CollisionResult OutOfBounds = new(false, null, double.MaxValue, CollisionKind.OutOfBounds);

    /// <summary>
    /// Shared instances carry no blockers. Check and CheckWithEntries return new Trapped instances
    /// that do carry blockers, so test Kind rather than reference equality with these fields.
    /// </summary>
    public static readonly CollisionResult Trapped = new(false, null, double.MaxValue, CollisionKind.Trapped);
}

public readonly record struct CollisionBlocker(
    ElementKey ElementId,
    SpatialEntryKind Kind,
    Rect2D BoundingBox);
