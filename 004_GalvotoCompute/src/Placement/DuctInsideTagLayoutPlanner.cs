/*
 * Plans where tags go inside a duct host. Items are ordered by content-type priority. The relaxed
 * zone becomes a local frame, with x running along the length and y running down from the top
 * edge. Tag sizes, capacity and obstacle shapes from this frame go to a solver. Each solved box
 * centre is turned back into semantic coordinates, and a callback builds a tag there. That tag is
 * tested against an occupancy ledger that grows as tags are accepted. A second pass rechecks
 * placed tags against one another and either re-accepts or drops them. Items the solver leaves
 * outside fail with "no-room".
 */
namespace Galvoto.Compute.Placement;

using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

/// <summary>
/// Backend-neutral record describing the two zones and coordinate frame for a duct inside-layout plan.
/// Produced by the backend from native element types; host orientation is encoded in the frame signs.
/// </summary>
internal sealed record DuctInsidePlanningContext(
    ElementKey HostElementId,
    IZone StrictZone,
    IZone RelaxedZone,
    DuctInsideCoordinateFrame Frame,
    PlacementCropBoundary CropBoundary,
    IReadOnlyList<SpatialEntry> ExternalEntries);

/// <summary>
/// Carries the two axis signs that encode host direction; sign-aware conversion in one place.
/// </summary>
internal readonly record struct DuctInsideCoordinateFrame(double TSign, double DSign)
{
    internal double ToSemanticT(double storedT) => storedT * TSign;
    internal double ToSemanticD(double storedD) => storedD * DSign;
    /// <summary>
    /// When the sign is 1 or -1, multiplying again undoes ToSemanticT. For example, stored 5 with
    /// TSign -1 gives semantic -5, and converting back gives 5.
    /// </summary>
    internal double ToStoredT(double semanticT) => semanticT * TSign;
    internal double ToStoredD(double semanticD) => semanticD * DSign;

    internal (double T, double D) ToSemantic(IZone zone, Point2D worldPoint)
    {
        // The world point is first projected into the zone's stored t/d, and only then are the
        // host-direction signs applied.
        var (t, d) = ZoneCoordinateProjection.ToLocalCoordinates(zone, worldPoint);
        return (ToSemanticT(t), ToSemanticD(d));
    }
}

/// <summary>
/// Places duct-inside tags into a solver-driven layout. This type is backend-neutral:
/// it sorts the alignment items by priority, places them into the interior of a rectangular duct
/// host zone and accepts the owning backend's tag object when its geometry does not collide.
/// The planner provides capacity and abstract item identity to the solver, then realizes cells in
/// the solver's selected visual order.
/// </summary>
internal static class DuctInsideTagLayoutPlanner
{
    /// <summary>
    /// Area tolerance below which a clipped crop piece is treated as degenerate and produces no
    /// shape.
    /// </summary>
    private const double Epsilon = 0.001;

    /// <summary>
    /// An axis-aligned inside frame anchored at the relaxed zone's top-left corner in
    /// semantic coordinates.
    /// </summary>
    private readonly struct DuctFrame
    {
        private readonly IZone _zone;
        private readonly DuctInsideCoordinateFrame _frame;
        private readonly double _left;
        private readonly double _top;

        internal DuctFrame(IZone zone, DuctInsideCoordinateFrame frame)
        {
            _zone = zone;
            _frame = frame;
            // Taking the smaller semantic T and the larger semantic D puts the origin at the
            // top-left whatever the signs are. For example, T_min 0, T_max 10 and TSign -1 give
            // left = -10.
            _left = System.Math.Min(frame.ToSemanticT(zone.T_min), frame.ToSemanticT(zone.T_max));
            _top = System.Math.Max(frame.ToSemanticD(zone.D_min), frame.ToSemanticD(zone.D_max));
            // Sizes come from the stored bounds, so the signs cannot make them negative.
            Length = zone.T_max - zone.T_min;
            Width = zone.D_max - zone.D_min;
        }

        internal double Length { get; }
        internal double Width { get; }

        internal (double X, double Y) ToLocal(Point2D world)
        {
            var (t, d) = _frame.ToSemantic(_zone, world);
            // x grows from the left edge and y grows downward from the top. With left -10,
            // semantic t -4 gives x = 6.
            return (t - _left, _top - d);
        }

        internal Point2D ToWorld(double x, double y)
        {
            // Inverse of ToLocal: semantic t = left + x and d = top - y, which are then converted
            // to stored values and to world.
            return _zone.ToWorldPosition(_frame.ToStoredT(_left + x), _frame.ToStoredD(_top - y));
        }

        /// <summary>
        /// Returns semantic coordinates, not local ones. Box Y is measured down from the top, so it
        /// is subtracted. For example, left 0, top 20 and a box at X 2, Y 3 with W 4, H 6 give (4,
        /// 14).
        /// </summary>
        internal (double Cx, double Cy) CenterOf(DuctInsideSolverBox box) =>
            (_left + box.X + box.Width / 2d, _top - box.Y - box.Height / 2d);

        /// <summary>
        /// Compares only the extent ranges of the points with the duct rectangle grown by clearance
        /// on each side. An outline can pass this test without truly touching the duct, and the
        /// strict comparisons exclude exact contact at the grown edge.
        /// </summary>
        internal bool Reaches(IReadOnlyList<(double X, double Y)> points, double clearance) =>
            points.Min(p => p.X) < Length + clearance && points.Max(p => p.X) > -clearance &&
            points.Min(p => p.Y) < Width + clearance && points.Max(p => p.Y) > -clearance;
    }

    /// <summary>
    /// Returns the placed cells, the failed items and the solver's Tried count. When items exist,
    /// profiles must be non-empty, because profiles[0] is used as the strict profile for spacing
    /// and obstacle padding.
    /// </summary>
    internal static DuctInsideLayoutResult Plan(
        DuctInsideLayoutProfile layout,
        DuctInsidePlanningContext context,
        IReadOnlyList<DuctInsideAlignmentItem> items,
        IReadOnlyList<CollisionPaddingProfile> profiles,
        Func<DuctInsideAlignmentCell, DuctInsideAcceptanceResult> buildTag)
    {
        // Returning here means an empty profile list is never indexed and the solver is never
        // called.
        if (items.Count == 0)
        {
            return new DuctInsideLayoutResult([], [], 0);
        }

        // OrderBy is stable, so items with equal priority keep their input order. An item's
        // position in this list becomes its solver Id, which later maps slots and outside indices
        // back to items.
        var sorted = items.OrderBy(item => ContentTypePriorityResolver.Resolve(item.Candidate, item.ContentType)).ToList();
        var duct = new DuctFrame(context.RelaxedZone, context.Frame);
        var strict = profiles[0];
        var boxes = sorted.Select((item, index) => new DuctInsideSolverTag(
            index,
            DuctInsideLayoutRoles.For(item.ContentType),
            item.Extents.ExtentInT,
            item.Extents.ExtentInD)).ToList();
        // Half the width difference between the relaxed and strict zones, clamped at zero. For
        // example, a relaxed width of 30 and a strict D span of 20 give an inset of 5.
        var inset = System.Math.Max(0d, (duct.Width - (context.StrictZone.D_max - context.StrictZone.D_min)) / 2d);
        var input = new DuctInsideSolverInput(
            duct.Length,
            duct.Width,
            inset,
            strict.SameHostTagPaddingMm,
            BuildShapes(context, duct, strict, inset));
        DuctInsideSolverResult solved;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.inside.plan.solve"))
        {
            solved = DuctInsideLayoutSolver.Solve(layout, boxes, input);
        }

        DuctInsideLayoutLogger.Solved(context.HostElementId, layout.Name, input, solved);
        var placed = new List<DuctInsidePlacedCell>(solved.Inside.Count);
        var failed = new List<DuctInsideAlignmentItem>();
        // The ledger starts with the external entries only. Each accepted tag is added, so slots
        // later in solved.Inside must avoid the tags accepted before them.
        var occupancy = new DuctInsideOccupancy(context.HostElementId, context.ExternalEntries);
        foreach (var slot in solved.Inside)
        {
            var item = sorted[slot.Id];
            // The slot centre in semantic t/d becomes the cell position handed to the tag builder.
            var (t, d) = duct.CenterOf(slot);
            if (TryAccept(item, t, d, profiles, occupancy, buildTag, out var accepted, out var rejectReason))
            {
                placed.Add(accepted);
                occupancy.Add(accepted.Tag);
            }
            else
            {
                DuctInsideLayoutLogger.PlaceFailed(context.HostElementId, item, rejectReason);
                failed.Add(item);
            }
        }

        // Each probe holds every other placed tag, including those accepted later, so an early tag
        // gets checked against later ones. The bound is re-read on every iteration, so removals
        // shrink it. The last tag in the list is never probed itself, but it takes part in every
        // other probe.
        for (var index = 0; index < placed.Count - 1; index++)
        {
            var probe = new DuctInsideOccupancy(context.HostElementId, context.ExternalEntries);
            for (var other = 0; other < placed.Count; other++)
            {
                if (other != index)
                {
                    probe.Add(placed[other].Tag);
                }
            }

            var cell = placed[index].Cell;
            // The check uses the profile the cell was accepted with, which may be looser than the
            // strict one.
            if (probe.TryFindCollision(placed[index].Tag.Footprint, cell.Profile, out _))
            {
                // Retries at the same t/d, walking the profiles from the first again, now against
                // the full probe.
                if (TryAccept(cell.Item, cell.T, cell.D, profiles, probe, buildTag, out var relaxed, out var relaxedRejectReason))
                {
                    placed[index] = relaxed;
                }
                else
                {
                    DuctInsideLayoutLogger.PlaceFailed(context.HostElementId, cell.Item, relaxedRejectReason);
                    failed.Add(cell.Item);
                    // The post-decrement removes at the current index and then steps back, so the
                    // loop's increment revisits that index, which now holds the next tag.
                    placed.RemoveAt(index--);
                }
            }
        }

        // Outside holds indices into the sorted list, matching the solver tag Ids.
        foreach (var itemIndex in solved.Outside)
        {
            DuctInsideLayoutLogger.PlaceFailed(context.HostElementId, sorted[itemIndex], "no-room");
            failed.Add(sorted[itemIndex]);
        }

        var result = new DuctInsideLayoutResult(placed, failed, solved.Tried);
        DuctInsideLayoutLogger.GroupResult(context.HostElementId, result.PlacedCells, result.FailedItems);
        return result;
    }

    /// <summary>
    /// Tries the profiles in order, and the first one whose built tag is free of collisions wins.
    /// buildTag may run once per profile. On failure, rejectReason describes the last profile
    /// tried, and it stays "no-padding-profile" when the list is empty.
    /// </summary>
    private static bool TryAccept(
        DuctInsideAlignmentItem item,
        double t,
        double d,
        IReadOnlyList<CollisionPaddingProfile> profiles,
        DuctInsideOccupancy occupancy,
        Func<DuctInsideAlignmentCell, DuctInsideAcceptanceResult> buildTag,
        out DuctInsidePlacedCell accepted,
        out string rejectReason)
    {
        accepted = default;
        rejectReason = "no-padding-profile";
        foreach (var profile in profiles)
        {
            var cell = new DuctInsideAlignmentCell(item, profile, t, d);
            var result = buildTag(cell);
            // A missing tag, or one that is not a PlacedTag, moves on to the next profile. The
            // generic reason applies only when the callback gives none.
            if (result.Tag is not PlacedTag tag)
            {
                rejectReason = result.RejectionReason ?? "tag-build-rejected";
                continue;
            }

            bool collides;
            SpatialEntry collision;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.inside.plan.occupancy-collision"))
            {
                collides = occupancy.TryFindCollision(tag.Footprint, profile, out collision);
            }

            if (!collides)
            {
                accepted = new DuctInsidePlacedCell(cell, tag);
                return true;
            }

            // Only tags committed through Add count as siblings. Any other hit, external entries
            // included, is reported as external.
            rejectReason = occupancy.IsCommittedSibling(collision)
                ? "sibling-collision"
                : "external-collision";
        }

        return false;
    }

    /// <summary>
    /// External coverage projected into the duct-local frame. A member whose outline does not
    /// reach the duct contributes no clip. A cropped target additionally clips the duct rectangle
    /// against each edge of the crop region; every part of the duct lying beyond an edge becomes
    /// a shape, so area outside the crop stops costing capacity.
    /// </summary>
    private static IReadOnlyList<DuctInsideSolverShape> BuildShapes(
        DuctInsidePlanningContext context,
        DuctFrame duct,
        CollisionPaddingProfile strict,
        double inset)
    {
        var shapes = new List<DuctInsideSolverShape>();
        foreach (var entry in context.ExternalEntries)
        {
            // Obstacle padding is resolved against the strict profile, the same one whose spacing
            // feeds the solver.
            var clearance = EntryCollisionRules.ResolvePadding(context.HostElementId, entry, strict);
            var outline = OutlineOf(entry).Select(duct.ToLocal).ToList();
            if (duct.Reaches(outline, clearance))
            {
                shapes.Add(new DuctInsideSolverShape(outline, clearance));
            }
        }

        if (context.CropBoundary.IsUncropped)
        {
            return shapes;
        }

        var region = context.CropBoundary.Polygon;
        // The remaining uncovered piece starts as the whole duct rectangle, with its corners given
        // in world coordinates.
        List<Point2D> clipped =
        [
            duct.ToWorld(0, 0), duct.ToWorld(duct.Length, 0),
            duct.ToWorld(duct.Length, duct.Width), duct.ToWorld(0, duct.Width)
        ];
        // For each crop edge, the part of the remaining piece beyond that edge becomes a shape,
        // and the part on the inner side carries on to the next edge. The loop stops once the
        // remainder has fewer than three vertices.
        for (var index = 0; index < region.Count && clipped.Count >= 3; index++)
        {
            var start = region[index];
            var edge = region[(index + 1) % region.Count] - start;
            // This is the edge rotated to its right-hand side, so it points outward only when the
            // region's vertices run counterclockwise.
            var outward = new Vector2D(edge.Y, -edge.X);
            // Points with a dot product with outward greater than line lie beyond the edge. For
            // example, for the edge (0,0)→(10,0), outward is (0,-10) and line is 0, so (5,-2)
            // scores 20 and lies beyond.
            var line = outward.X * start.X + outward.Y * start.Y;
            var inside = ClipBeyond(clipped, outward, line);
            // Negating both the normal and the line keeps the side strictly inside the edge for
            // the next iteration.
            clipped = ClipBeyond(clipped, -outward, -line);
            if (inside.Count >= 3)
            {
                var local = inside.Select(duct.ToLocal).ToList();
                // Skips slivers whose absolute local area is at most Epsilon.
                if (System.Math.Abs(SignedArea(local)) > Epsilon)
                {
                    // Crop pieces use the inset as their clearance, unlike external shapes, which
                    // use resolved padding.
                    shapes.Add(new DuctInsideSolverShape(local, inset));
                }
            }
        }

        return shapes;
    }

    /// <summary>
    /// Exact footprint for an oriented element, exact convex polygon when hull geometry is
    /// available; otherwise the AABB expanded to its corner points.
    /// </summary>
    private static IReadOnlyList<Point2D> OutlineOf(SpatialEntry entry)
    {
        // Preference order: oriented box corners, then a hull with at least three points, then the
        // corners of the axis-aligned bounding box.
        if (entry.OrientedBox is { } box)
        {
            return box.GetCorners();
        }

        var hull = entry.ConvexPolygon;
        if (hull is not null && hull.Length >= 3)
        {
            return hull;
        }

        var rect = entry.BoundingBox;
        return [
            new Point2D(rect.MinX, rect.MinY), new Point2D(rect.MaxX, rect.MinY),
            new Point2D(rect.MaxX, rect.MaxY), new Point2D(rect.MinX, rect.MaxY)
        ];
    }

    /// <summary>
    /// Sutherland–Hodgman half-plane clip keeping the points with <c>Dot(outward,p) − line &gt; 0</c>.
    /// </summary>
    private static List<Point2D> ClipBeyond(IReadOnlyList<Point2D> polygon, Vector2D outward, double line)
    {
        double Side(Point2D point) => outward.X * point.X + outward.Y * point.Y - line;

        var result = new List<Point2D>(polygon.Count + 2);
        // Starting from the final vertex makes the closing edge back to the first vertex get
        // clipped too.
        Point2D last = polygon[^1];
        var lastSide = Side(last);
        foreach (var point in polygon)
        {
            var pointSide = Side(point);
            if ((lastSide > 0) != (pointSide > 0))
            {
                // Fraction along last→point where Side reaches zero. For example, lastSide 2 and
                // pointSide -6 give f = 0.25. The two values differ here, so the denominator is
                // never zero.
                var f = lastSide / (lastSide - pointSide);
                result.Add(new Point2D(last.X + (point.X - last.X) * f, last.Y + (point.Y - last.Y) * f));
            }

            if (pointSide > 0)
            {
                result.Add(point);
            }

            last = point;
            lastSide = pointSide;
        }

        return result;
    }

    /// <summary>
    /// Shoelace formula. The result is positive for counterclockwise vertex order.
    /// </summary>
    private static double SignedArea(IReadOnlyList<(double X, double Y)> points)
    {
        var area = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var (ax, ay) = points[index];
            var (bx, by) = points[(index + 1) % points.Count];
            area += (ax * by) - (bx * ay);
        }

        return area / 2d;
    }
}

/// <summary>
/// Committed-geometry ledger for one layout: external neighbours and placed duct-inside tags.
/// </summary>
internal sealed class DuctInsideOccupancy
{
    private readonly ElementKey _hostElementId;
    private readonly List<SpatialEntry> _entries;
    /// <summary>
    /// Candidate ids of the tags added through Add, compared ordinally. IsCommittedSibling uses
    /// them to tell siblings from other entries.
    /// </summary>
    private readonly HashSet<string> _committedSiblingIds = new(StringComparer.Ordinal);

    internal DuctInsideOccupancy(ElementKey hostElementId, IReadOnlyList<SpatialEntry> externalEntries)
    {
        _hostElementId = hostElementId;
        // Copying into a new list keeps Add from changing the caller's external entries.
        _entries = [.. externalEntries];
    }

    /// <summary>
    /// Include an accepted tag so subsequent proposals observe the growing layout.
    /// </summary>
    internal void Add(PlacedTag tag)
    {
        // The tag is stored as a Tag-kind entry that carries its candidate id, so later checks
        // treat it like any other obstacle.
        _entries.Add(new SpatialEntry(
            tag.TagRect,
            tag.ElementId,
            tag.Footprint.ExactBox,
            Kind: SpatialEntryKind.Tag,
            TagCandidateId: tag.CandidateId,
            TagElementId: tag.TagElementId));
        _committedSiblingIds.Add(tag.CandidateId);
    }

    /// <summary>
    /// Check the proposed footprint against all previously accepted entries, in insertion order.
    /// </summary>
    internal bool TryFindCollision(TagFootprint2D proposed, CollisionPaddingProfile profile, out SpatialEntry collision)
    {
        // Returns the first hit only. External entries come before added tags, so an external hit
        // is reported ahead of a sibling one.
        foreach (var entry in _entries)
        {
            var requiredPadding = EntryCollisionRules.ResolvePadding(_hostElementId, entry, profile);
            if (SpatialEntryCollision.Intersects(proposed, entry, requiredPadding))
            {
                collision = entry;
                return true;
            }
        }

        // Callers read collision only when the method returns true.
        collision = default!;
        return false;
    }

    /// <summary>
    /// An external entry that carries a TagCandidateId is not a sibling unless that id was added
    /// through Add.
    /// </summary>
    internal bool IsCommittedSibling(SpatialEntry entry) =>
        entry.TagCandidateId is { } candidateId && _committedSiblingIds.Contains(candidateId);
}
