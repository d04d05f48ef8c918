/*
 * Computes where the center of a rigid group of secondary members may go around a host element. It
 * resolves the host's oriented rectangle and grows it into an outer search box. It bounds centers
 * so every member corner stays inside that box and, when cropped, inside an eroded crop polygon,
 * then cuts the ring between host and outer box into left, right, top and bottom regions. For
 * every spatial-index entry near the box it builds one convex forbidden-center polygon per member,
 * then unions those polygons per obstacle source in parallel. The helpers share per-thread scratch
 * buffers.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Builds the center-space model around the host frame.
/// Regions are an acceleration partition; polygons carry the exact clearance
/// boundary.
/// </summary>
public static class SecondaryCenterSpaceBuilder
{
    // Reused per-thread scratch buffers for the per-obstacle 4-corner array, the summed
    // point list, and the convex hull's lower/upper lists.
    [ThreadStatic] private static Point2D[] BoxCornerScratch;
    /// <summary>
    /// [ThreadStatic] fields start out null on every thread, including thread-pool threads, so each
    /// user sets them up lazily with ??= rather than relying on an initializer, which would run
    /// only once.
    /// </summary>
    [ThreadStatic] private static List<Point2D> SummedPointsScratch;
    [ThreadStatic] private static List<Point2D> LowerHullScratch;
    [ThreadStatic] private static List<Point2D> UpperHullScratch;
    /// <summary>
    /// Used in two ways: clip edges shorter than this are skipped, and a point up to this far
    /// outside a clip edge still counts as inside, so vertices on a shared boundary are not
    /// dropped.
    /// </summary>
    private const double ClipToleranceMm = 1e-6;

    /// <summary>
    /// Converts a plain rectangle into a crop boundary and defers to the overload below, so both
    /// entry points get the same validation.
    /// </summary>
    public static SecondaryCenterSpaceModel Build(
        SecondaryRigidLayout layout,
        ElementPlacementGeometry hostGeometry,
        SpatialIndex spatialIndex,
        Rect2D cropBoundary,
        GlobalPlacementSettings settings)
    {
        return Build(
            layout,
            hostGeometry,
            spatialIndex,
            PlacementCropBoundary.FromRect(cropBoundary),
            settings);
    }

    /// <summary>
    /// The five arguments must be non-null, and the geometry must describe the same element the
    /// layout is hosted on. A mismatch is reported as an ArgumentException wrapped in a
    /// SecondaryPlacementContractException, so callers see a contract failure naming the step.
    /// </summary>
    public static SecondaryCenterSpaceModel Build(
        SecondaryRigidLayout layout,
        ElementPlacementGeometry hostGeometry,
        SpatialIndex spatialIndex,
        PlacementCropBoundary cropBoundary,
        GlobalPlacementSettings settings)
    {
        Guard.ThrowIfNull(layout, nameof(layout));
        Guard.ThrowIfNull(hostGeometry, nameof(hostGeometry));
        Guard.ThrowIfNull(spatialIndex, nameof(spatialIndex));
        Guard.ThrowIfNull(cropBoundary, nameof(cropBoundary));
        Guard.ThrowIfNull(settings, nameof(settings));
        // A geometry for a different element would give a valid-looking model around the wrong
        // host, so it is rejected here before any geometry is computed.
        if (hostGeometry.ElementId != layout.SourceGroup.HostElementId)
        {
            var contract = new ArgumentException(
                "Host geometry must match the secondary layout host element. " +
                $"layoutHost={layout.SourceGroup.HostElementId}, geometryHost={hostGeometry.ElementId}.",
                nameof(hostGeometry));
            throw new SecondaryPlacementContractException(
                "build center-space model",
                contract);
        }

        return BuildCore(
            layout,
            hostGeometry,
            spatialIndex,
            cropBoundary,
            settings);
    }

    /// <summary>
    /// Each stage runs inside its own timing scope, and the order is fixed by data flow: host
    /// rectangle, outer box, member corner offsets, crop polygon and host limits, regions,
    /// forbidden polygons, then per-source unions.
    /// </summary>
    private static SecondaryCenterSpaceModel BuildCore(
        SecondaryRigidLayout layout,
        ElementPlacementGeometry hostGeometry,
        SpatialIndex spatialIndex,
        PlacementCropBoundary cropBoundary,
        GlobalPlacementSettings settings)
    {
        using var total = SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.total");
        // The host rectangle is the inner frame. The axes, center and extents of every later
        // region come from it.
        OBB hostInner; using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.host-frame")) hostInner = ResolveHostRectangle(hostGeometry);
        // Each half-extent grows by 3000, so a host 1000 by 400 gives an outer box 7000 by 6400 on
        // the same center and axes.
        var outerLimit = new OBB(
            hostInner.Center,
            hostInner.AxisX,
            hostInner.AxisY,
            hostInner.ExtentX + 3000d,
            hostInner.ExtentY + 3000d);
        // Corner offsets are copied once into arrays indexed like layout.Members. The crop, limit
        // and forbidden-polygon steps all index them by member position.
        IReadOnlyList<IReadOnlyList<Point2D>> memberOffsets; using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.member-offsets")) memberOffsets = layout.Members
            .Select(member => member.RelativeFootprint.Corners.ToArray())
            .ToArray();
        IReadOnlyList<Point2D> cropSafePolygon;
        Rect2D cropSafeBounds; SecondaryHostFrameCenterLimits hostLimits;
        // The crop polygon is null when there is no crop. Its bounds then become an infinite
        // rectangle, and an eroded crop with fewer than three vertices gives an inverted
        // rectangle.
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.crop-and-limits")) { cropSafePolygon = ComputeLegalCenterCropPolygon(memberOffsets, cropBoundary); cropSafeBounds = ComputeLegalCenterCropBounds(cropSafePolygon); hostLimits = ComputeLegalCenterHostLimits(memberOffsets, outerLimit); }
        IReadOnlyList<SecondarySearchRegion> orderedRegions; using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.regions")) orderedRegions = BuildOrderedRegions(
            hostInner,
            outerLimit,
            hostLimits,
            cropSafePolygon);
        // The strict padding profile is built once from the settings and shared by every spatial
        // entry in the forbidden-polygon pass.
        var paddingProfile = EntryCollisionRules.BuildStrictProfile(settings);
        IReadOnlyList<SecondaryForbiddenPolygon> forbiddenPolygons; using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.original-forbidden")) forbiddenPolygons = BuildOriginalForbiddenPolygons(
            layout,
            memberOffsets,
            hostGeometry.ElementId,
            spatialIndex,
            outerLimit,
            settings,
            paddingProfile);
        // Unions are grouped by obstacle source, so each source keeps its individual member
        // polygons as well as a merged outline.
        IReadOnlyList<SecondarySourceForbiddenSpace> sourceForbiddenSpaces; using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.source-unions")) sourceForbiddenSpaces = BuildSourceForbiddenSpaces(
            forbiddenPolygons);
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.center-space.model")) return new SecondaryCenterSpaceModel(
            layout,
            hostInner,
            outerLimit,
            cropBoundary,
            cropSafePolygon,
            cropSafeBounds,
            hostLimits,
            orderedRegions,
            forbiddenPolygons,
            sourceForbiddenSpaces);
    }

    /// <summary>
    /// Public entry that exposes the same host rectangle used as the inner frame of the
    /// center-space model.
    /// </summary>
    public static OBB ResolveHostSearchRectangle(ElementPlacementGeometry geometry)
    {
        return ResolveHostRectangle(geometry);
    }

    /// <summary>
    /// Prefers the geometry's stored oriented box. Without one, a zero-length primary axis falls
    /// back to the world-aligned AABB. Otherwise every footprint vertex is projected onto the
    /// normalized axis and its CCW perpendicular, and the tightest box along those axes is taken.
    /// </summary>
    private static OBB ResolveHostRectangle(ElementPlacementGeometry geometry)
    {
        if (geometry.OrientedBox.HasValue)
        {
            return geometry.OrientedBox.Value;
        }

        var axis = geometry.PrimaryAxis;
        // A near-zero axis cannot be normalized into a usable direction, so the AABB fallback is
        // used instead.
        if (axis.Length <= 1e-12)
        {
            return ResolveHostRectangleFromAabb(geometry.BoundingBox);
        }

        axis = axis.Normalize();
        var secondaryAxis = axis.Rotate90CCW();
        var sourcePoints = new List<Point2D>();
        var footprintBoxes = geometry.FootprintOBBs;
        // Corners of footprint boxes and vertices of footprint polygons are pooled, so the result
        // bounds both kinds together.
        if (footprintBoxes != null && footprintBoxes.Count > 0)
        {
            foreach (var footprint in footprintBoxes)
            {
                sourcePoints.AddRange(footprint.GetCorners());
            }
        }

        var footprintPolygons = geometry.FootprintPolygons;
        if (footprintPolygons != null && footprintPolygons.Count > 0)
        {
            foreach (var polygon in footprintPolygons)
            {
                // A null polygon or one with fewer than three vertices breaks the geometry
                // contract. The whole resolution fails rather than skipping it.
                if (polygon == null || polygon.Length < 3)
                {
                    ThrowGeometryContract("Host footprint polygon is missing or has fewer than three vertices.");
                }
                sourcePoints.AddRange(polygon);
            }
        }

        // With no footprint data, the four AABB corners are projected instead. The host can then
        // still get a box aligned to its primary axis. Negative width or height marks an empty
        // AABB and is rejected.
        if (sourcePoints.Count == 0)
        {
            var box = geometry.BoundingBox;
            if (box.Width < 0 || box.Height < 0)
            {
                ThrowGeometryContract("Host geometry has no precise footprint and its AABB envelope is empty.");
            }

            sourcePoints.AddRange([
                new Point2D(box.MinX, box.MinY),
                new Point2D(box.MaxX, box.MinY),
                new Point2D(box.MaxX, box.MaxY),
                new Point2D(box.MinX, box.MaxY)
            ]);
        }

        var minU = double.PositiveInfinity;
        var maxU = double.NegativeInfinity;
        var minV = double.PositiveInfinity;
        var maxV = double.NegativeInfinity;

        foreach (var point in sourcePoints)
        {
            // A single NaN or infinite vertex would poison every min/max below, so it fails the
            // contract before projection.
            if (double.IsNaN(point.X) || double.IsNaN(point.Y) ||
                double.IsInfinity(point.X) || double.IsInfinity(point.Y))
            {
                ThrowGeometryContract("Host precise footprint contains a non-finite vertex.");
            }
            // u and v are the point's coordinates along the primary and secondary axes.
            var u = point.X * axis.X + point.Y * axis.Y;
            var v = point.X * secondaryAxis.X + point.Y * secondaryAxis.Y;
            minU = System.Math.Min(minU, u);
            maxU = System.Math.Max(maxU, u);
            minV = System.Math.Min(minV, v);
            maxV = System.Math.Max(maxV, v);
        }

        // Example with axis (1,0): points spanning x 0 to 10 and y 0 to 4 give u 0..10 and v 0..4.
        // That yields center (5,2) and half-extents 5 and 2. The center is mapped back to world
        // space through both axes.
        var centerU = (minU + maxU) / 2d;
        var centerV = (minV + maxV) / 2d;
        var center = new Point2D(
            axis.X * centerU + secondaryAxis.X * centerV,
            axis.Y * centerU + secondaryAxis.Y * centerV);
        var extentX = (maxU - minU) / 2d;
        var extentY = (maxV - minV) / 2d;

        return new OBB(center, axis, secondaryAxis, extentX, extentY);
    }

    /// <summary>
    /// Wraps the message in an ArgumentException for hostGeometry inside a
    /// SecondaryPlacementContractException, matching the mismatch error raised by Build.
    /// </summary>
    private static void ThrowGeometryContract(string message)
    {
        var contract = new ArgumentException(message, "hostGeometry");
        throw new SecondaryPlacementContractException(
            "resolve precise host rectangle",
            contract);
    }

    /// <summary>
    /// Gives an axis-aligned box centered on the AABB with half its width and height as extents.
    /// Negative size or any non-finite bound is a contract failure.
    /// </summary>
    private static OBB ResolveHostRectangleFromAabb(Rect2D box)
    {
        if (box.Width < 0 || box.Height < 0 ||
            double.IsNaN(box.MinX) || double.IsNaN(box.MinY) ||
            double.IsInfinity(box.MinX) || double.IsInfinity(box.MinY) ||
            double.IsNaN(box.MaxX) || double.IsNaN(box.MaxY) ||
            double.IsInfinity(box.MaxX) || double.IsInfinity(box.MaxY))
        {
            ThrowGeometryContract("Host geometry has no precise oriented frame and its AABB envelope is invalid.");
        }
        return new OBB(
            new Point2D((box.MinX + box.MaxX) / 2d, (box.MinY + box.MaxY) / 2d),
            new Vector2D(1d, 0d),
            new Vector2D(0d, 1d),
            box.Width / 2d,
            box.Height / 2d);
    }

    /// <summary>
    /// Returns null when the boundary is uncropped; later steps treat null as "no crop". Otherwise
    /// every member's corner offsets are passed to ErodeBy as one point set, so the whole group,
    /// not each member alone, shapes the result.
    /// </summary>
    private static IReadOnlyList<Point2D>? ComputeLegalCenterCropPolygon(
        IReadOnlyList<IReadOnlyList<Point2D>> memberCornerOffsets,
        PlacementCropBoundary cropBoundary)
    {
        if (cropBoundary.IsUncropped) return null;
        var jointCorners = memberCornerOffsets
            .SelectMany(corners => corners)
            .ToArray();
        return cropBoundary.ErodeBy(jointCorners);
    }

    /// <summary>
    /// Null gives an infinite rectangle. A polygon of fewer than three vertices gives min (0,0) and
    /// max (-1,-1), whose negative width and height mark it empty. Anything else gives the
    /// polygon's min/max bounds.
    /// </summary>
    private static Rect2D ComputeLegalCenterCropBounds(IReadOnlyList<Point2D>? legalCropPolygon)
    {
        if (legalCropPolygon == null)
            return new Rect2D(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity);
        if (legalCropPolygon.Count < 3)
            return new Rect2D(0, 0, -1, -1);

        return new Rect2D(
            legalCropPolygon.Min(point => point.X),
            legalCropPolygon.Min(point => point.Y),
            legalCropPolygon.Max(point => point.X),
            legalCropPolygon.Max(point => point.Y));
    }

    /// <summary>
    /// Each corner offset is projected onto the outer box's axes. The center coordinate T must keep
    /// T plus that projection within plus or minus ExtentX, so T lies in [-ExtentX - localT,
    /// ExtentX - localT], and likewise for D. The limits are the intersection over all corners.
    /// </summary>
    private static SecondaryHostFrameCenterLimits ComputeLegalCenterHostLimits(
        IReadOnlyList<IReadOnlyList<Point2D>> memberCornerOffsets,
        OBB outerLimit)
    {
        var minT = double.NegativeInfinity;
        var maxT = double.PositiveInfinity;
        var minD = double.NegativeInfinity;
        var maxD = double.PositiveInfinity;

        foreach (var corners in memberCornerOffsets)
        {
            foreach (var corner in corners)
            {
                var localT = corner.X * outerLimit.AxisX.X + corner.Y * outerLimit.AxisX.Y;
                var localD = corner.X * outerLimit.AxisY.X + corner.Y * outerLimit.AxisY.Y;

                // Example: outer ExtentX 3500 with corner projections from -200 to 200 gives T in
                // [-3300, 3300]. With no corners, the limits stay infinite.
                minT = System.Math.Max(minT, -outerLimit.ExtentX - localT);
                maxT = System.Math.Min(maxT, outerLimit.ExtentX - localT);
                minD = System.Math.Max(minD, -outerLimit.ExtentY - localD);
                maxD = System.Math.Min(maxD, outerLimit.ExtentY - localD);
            }
        }

        return new SecondaryHostFrameCenterLimits(minT, maxT, minD, maxD);
    }

    /// <summary>
    /// Cuts the ring between host and outer box into four non-overlapping rectangles, expressed in
    /// host-frame coordinates t and d. Left and right span the full outer height, including the
    /// corners. Top and bottom span only the host's width. Each is also clamped to the host limits.
    /// </summary>
    private static IReadOnlyList<SecondarySearchRegion> BuildOrderedRegions(
        OBB hostInner,
        OBB outerLimit,
        SecondaryHostFrameCenterLimits hostLimits,
        IReadOnlyList<Point2D>? cropSafeCenterPolygon)
    {
        var leftMinT = -hostInner.ExtentX;
        var leftMaxT = hostInner.ExtentX;
        var centerDMin = -hostInner.ExtentY;
        var centerDMax = hostInner.ExtentY;

        var outerLeftMinT = -outerLimit.ExtentX;
        var outerRightMaxT = outerLimit.ExtentX;
        var outerDMin = -outerLimit.ExtentY;
        var outerDMax = outerLimit.ExtentY;

        // Empty host limits are replaced by the inverted range 1 to -1. Every region then fails
        // BuildRegion's tMax greater than tMin check and comes out empty.
        var hostLimitsMinT = hostLimits.IsEmpty ? 1d : hostLimits.MinT;
        var hostLimitsMaxT = hostLimits.IsEmpty ? -1d : hostLimits.MaxT;
        var hostLimitsMinD = hostLimits.IsEmpty ? 1d : hostLimits.MinD;
        var hostLimitsMaxD = hostLimits.IsEmpty ? -1d : hostLimits.MaxD;

        var left = BuildRegion(
            SecondarySearchRegionSide.Left,
            hostInner,
            System.Math.Max(outerLeftMinT, hostLimitsMinT),
            System.Math.Min(leftMinT, hostLimitsMaxT),
            System.Math.Max(outerDMin, hostLimitsMinD),
            System.Math.Min(outerDMax, hostLimitsMaxD),
            cropSafeCenterPolygon);

        var right = BuildRegion(
            SecondarySearchRegionSide.Right,
            hostInner,
            System.Math.Max(leftMaxT, hostLimitsMinT),
            System.Math.Min(outerRightMaxT, hostLimitsMaxT),
            System.Math.Max(outerDMin, hostLimitsMinD),
            System.Math.Min(outerDMax, hostLimitsMaxD),
            cropSafeCenterPolygon);

        var top = BuildRegion(
            SecondarySearchRegionSide.Top,
            hostInner,
            System.Math.Max(leftMinT, hostLimitsMinT),
            System.Math.Min(leftMaxT, hostLimitsMaxT),
            System.Math.Max(centerDMax, hostLimitsMinD),
            System.Math.Min(outerDMax, hostLimitsMaxD),
            cropSafeCenterPolygon);

        var bottom = BuildRegion(
            SecondarySearchRegionSide.Bottom,
            hostInner,
            System.Math.Max(leftMinT, hostLimitsMinT),
            System.Math.Min(leftMaxT, hostLimitsMaxT),
            System.Math.Max(outerDMin, hostLimitsMinD),
            System.Math.Min(centerDMin, hostLimitsMaxD),
            cropSafeCenterPolygon);

        // The array order left, right, top, bottom is the order the model receives the regions in.
        return new[] { left, right, top, bottom };
    }

    /// <summary>
    /// Returns an empty polygon for a degenerate range. It also returns one when a crop exists but
    /// its eroded polygon has fewer than three vertices, since no center can satisfy the crop.
    /// Otherwise the four host-frame corners are mapped to world space and, when cropped, clipped
    /// to the crop-safe polygon.
    /// </summary>
    private static SecondarySearchRegion BuildRegion(
        SecondarySearchRegionSide side,
        OBB hostFrame,
        double tMin,
        double tMax,
        double dMin,
        double dMax,
        IReadOnlyList<Point2D>? cropSafeCenterPolygon)
    {
        if (tMax <= tMin || dMax <= dMin)
            return new SecondarySearchRegion(side, Array.Empty<Point2D>());
        if (cropSafeCenterPolygon != null && cropSafeCenterPolygon.Count < 3)
            return new SecondarySearchRegion(side, Array.Empty<Point2D>());

        var corners = new[]
        {
            HostToWorld(hostFrame, tMin, dMin),
            HostToWorld(hostFrame, tMax, dMin),
            HostToWorld(hostFrame, tMax, dMax),
            HostToWorld(hostFrame, tMin, dMax)
        };
        var polygon = cropSafeCenterPolygon == null
            ? corners
            : ClipConvexPolygon(corners, cropSafeCenterPolygon);
        return new SecondarySearchRegion(side, polygon);
    }

    /// <summary>
    /// For each spatial entry near the outer box, and for each member, builds the set of group
    /// centers at which that member's footprint would meet the padded obstacle.
    /// </summary>
    private static IReadOnlyList<SecondaryForbiddenPolygon> BuildOriginalForbiddenPolygons(
        SecondaryRigidLayout layout,
        IReadOnlyList<IReadOnlyList<Point2D>> memberCornerOffsets,
        ElementKey hostElementId,
        SpatialIndex spatialIndex,
        OBB outerLimit,
        GlobalPlacementSettings settings,
        CollisionPaddingProfile paddingProfile)
    {
        // The largest half-diagonal of any member's exact box bounds how far a member can reach
        // from its own center.
        var maxMemberRadius = 0d;
        foreach (var member in layout.Members)
        {
            var box = member.RelativeFootprint.ExactBox;
            maxMemberRadius = System.Math.Max(
                maxMemberRadius,
                System.Math.Sqrt(box.ExtentX * box.ExtentX + box.ExtentY * box.ExtentY));
        }

        // The margin takes the largest of the three padding settings plus the overflow clearance,
        // so the query covers any padding ResolvePadding could add on top of the clearance.
        var outsideMargin = System.Math.Max(
            settings.ModelGeometryPaddingMm,
            System.Math.Max(settings.InterTagPaddingMm, settings.IntraTagPaddingMm)) +
            settings.OverflowTagClearanceMm;

        // Inflating the outer AABB by reach plus margin finds every obstacle a member could touch
        // while its center stays inside the outer box.
        var queryRect = outerLimit.ToAABB()
            .Inflate(maxMemberRadius + outsideMargin);

        var memberIds = layout.MemberCandidateIds;
        var result = new List<SecondaryForbiddenPolygon>();
        foreach (var entry in spatialIndex.Query(queryRect))
        {
            var padding = EntryCollisionRules.ResolvePadding(
                hostElementId,
                entry,
                paddingProfile) + settings.OverflowTagClearanceMm;
            // The returned array may be this thread's corner scratch. It is fully consumed by the
            // member loop below before the next entry overwrites it.
            var obstaclePolygon = BuildCollisionPolygon(entry, padding);
            if (obstaclePolygon.Count < 3) continue;
            var sourceKey = SecondaryForbiddenSourceKey.FromEntry(entry);

            // memberCornerOffsets and memberIds are indexed by the same position as
            // layout.Members, so the three must stay aligned.
            for (var memberIndex = 0; memberIndex < layout.Members.Count; memberIndex++)
            {
                var polygon = BuildForbiddenCenterRegion(
                    obstaclePolygon,
                    memberCornerOffsets[memberIndex]);
                if (polygon.Length < 3) continue;

                result.Add(SecondaryForbiddenPolygon.FromOwnedPolygon(
                    sourceKey,
                    entry.Kind,
                    memberIndex,
                    memberIds[memberIndex],
                    polygon));
            }
        }

        return result;
    }

    /// <summary>
    /// Groups the polygons by source key in first-seen order, then unions each group on its own
    /// index. Writing each result into its own slot keeps the output order deterministic even
    /// though the unions run in parallel.
    /// </summary>
    private static IReadOnlyList<SecondarySourceForbiddenSpace> BuildSourceForbiddenSpaces(
        IReadOnlyList<SecondaryForbiddenPolygon> originals)
    {
        if (originals.Count == 0) return Array.Empty<SecondarySourceForbiddenSpace>();
        var order = new List<SecondaryForbiddenSourceKey>();
        var bySource = new Dictionary<SecondaryForbiddenSourceKey, List<SecondaryForbiddenPolygon>>();
        foreach (var original in originals)
        {
            if (!bySource.TryGetValue(original.SourceKey, out var bucket))
            {
                bucket = new List<SecondaryForbiddenPolygon>();
                bySource[original.SourceKey] = bucket;
                order.Add(original.SourceKey);
            }
            bucket.Add(original);
        }

        var spaces = new SecondarySourceForbiddenSpace[order.Count];
        try
        {
            Parallel.For(0, order.Count, i =>
            {
                var sourceKey = order[i];
                var items = bySource[sourceKey];
                var rings = PolygonUnion2D.Union(items.Select(polygon => polygon.Polygon).ToArray());
                spaces[i] = SecondarySourceForbiddenSpace.FromOwnedUnionRings(
                    sourceKey,
                    items,
                    rings);
            });
        }
        catch (AggregateException exception)
        {
            // Rethrows the first inner exception with its original stack trace, so callers see the
            // real failure instead of an AggregateException.
            ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
        return spaces;
    }

    /// <summary>
    /// Pads an oriented box along its own axes, or inflates a convex polygon through CollisionMath,
    /// or else pads the entry's AABB. Both box branches fill and return the per-thread four-corner
    /// array, which the next call on the same thread overwrites.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildCollisionPolygon(SpatialEntry entry, double paddingMm)
    {
        var corners = BoxCornerScratch ??= new Point2D[4];
        if (entry.OrientedBox.HasValue)
        {
            var box = entry.OrientedBox.Value;
            // Padding is added to each half-extent, so the box grows by twice the padding in each
            // direction.
            var axisX = box.AxisX * (box.ExtentX + paddingMm);
            var axisY = box.AxisY * (box.ExtentY + paddingMm);
            corners[0] = box.Center + axisX + axisY;
            corners[1] = box.Center - axisX + axisY;
            corners[2] = box.Center - axisX - axisY;
            corners[3] = box.Center + axisX - axisY;
            return corners;
        }

        if (entry.ConvexPolygon != null)
        {
            return CollisionMath.InflateConvexPolygon(entry.ConvexPolygon, paddingMm);
        }

        var box2 = entry.BoundingBox.Inflate(paddingMm);
        corners[0] = new Point2D(box2.MinX, box2.MinY);
        corners[1] = new Point2D(box2.MaxX, box2.MinY);
        corners[2] = new Point2D(box2.MaxX, box2.MaxY);
        corners[3] = new Point2D(box2.MinX, box2.MaxY);
        return corners;
    }

    /// <summary>
    /// A center c is forbidden when c plus some member offset m lands in the obstacle, so c lies in
    /// the obstacle minus m. For convex shapes, the hull of every obstacle vertex minus every
    /// member vertex is exactly that set. Empty input gives an empty region.
    /// </summary>
    private static Point2D[] BuildForbiddenCenterRegion(
        IReadOnlyList<Point2D> obstaclePolygon,
        IReadOnlyList<Point2D> centeredMemberPolygon)
    {
        if (obstaclePolygon.Count == 0 || centeredMemberPolygon.Count == 0) return Array.Empty<Point2D>();

        var summedPoints = SummedPointsScratch ??= new List<Point2D>();
        summedPoints.Clear();
        for (var i = 0; i < obstaclePolygon.Count; i++)
        {
            var obsPoint = obstaclePolygon[i];
            for (var j = 0; j < centeredMemberPolygon.Count; j++)
            {
                var memberPoint = centeredMemberPolygon[j];
                summedPoints.Add(new Point2D(
                    obsPoint.X - memberPoint.X,
                    obsPoint.Y - memberPoint.Y));
            }
        }

        // The scratch point list is sorted in place by the hull step. The result array is newly
        // allocated, so callers may keep it.
        return ComputeConvexHull(summedPoints);
    }

    // Monotone chain convex hull, writing the lower/upper hulls into reused scratch lists
    // instead of allocating fresh lists per call. Returns a fresh result array.
    private static Point2D[] ComputeConvexHull(List<Point2D> points)
    {
        // Zero or one point is returned as is. Points are sorted by X then Y. The lower chain is
        // built left to right and the upper chain right to left, and each drops its last point,
        // which starts the other chain.
        if (points.Count <= 1) return points.ToArray();

        points.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        var sortedPoints = points; // sorted in place — no copy needed

        var hull = LowerHullScratch ??= new List<Point2D>();
        hull.Clear();
        for (var i = 0; i < sortedPoints.Count; i++)
        {
            var point = sortedPoints[i];
            // A cross product of zero or less means a right turn or a collinear point, so
            // collinear vertices are removed and the hull keeps only strict corners.
            while (hull.Count >= 2 && Cross(hull[^1] - hull[^2], point - hull[^1]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(point);
        }

        var upperHull = UpperHullScratch ??= new List<Point2D>();
        upperHull.Clear();
        for (var i = sortedPoints.Count - 1; i >= 0; i--)
        {
            var point = sortedPoints[i];
            while (upperHull.Count >= 2 && Cross(upperHull[^1] - upperHull[^2], point - upperHull[^1]) <= 0)
            {
                upperHull.RemoveAt(upperHull.Count - 1);
            }
            upperHull.Add(point);
        }

        // Example: the square (0,0),(1,0),(1,1),(0,1) gives lower chain (0,0),(1,0),(1,1) and
        // upper chain (1,1),(0,1),(0,0). Dropping each last point yields the four corners
        // counterclockwise.
        var lowerCount = System.Math.Max(0, hull.Count - 1);
        var upperCount = System.Math.Max(0, upperHull.Count - 1);
        var result = new Point2D[lowerCount + upperCount];
        hull.CopyTo(0, result, 0, lowerCount);
        upperHull.CopyTo(0, result, lowerCount, upperCount);
        return result;
    }

    private static double Cross(Vector2D a, Vector2D b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Maps host-frame coordinates t along AxisX and d along AxisY to a world point from the host
    /// center.
    /// </summary>
    private static Point2D HostToWorld(OBB hostFrame, double t, double d) =>
        hostFrame.Center + hostFrame.AxisX * t + hostFrame.AxisY * d;

    /// <summary>
    /// Clips the subject against each edge of the clip polygon in turn, keeping the side to the
    /// left of the edge. That side is the interior only when the boundary winds counterclockwise.
    /// Clipping stops early once the polygon is empty.
    /// </summary>
    private static IReadOnlyList<Point2D> ClipConvexPolygon(
        IReadOnlyList<Point2D> subject,
        IReadOnlyList<Point2D> clipBoundary)
    {
        var polygon = subject;
        for (var index = 0; index < clipBoundary.Count && polygon.Count > 0; index++)
        {
            var start = clipBoundary[index];
            var edge = clipBoundary[(index + 1) % clipBoundary.Count] - start;
            var edgeLength = edge.Length;
            if (edgeLength <= ClipToleranceMm) continue;

            // Rotating the unit edge direction 90 degrees counterclockwise gives the left-hand
            // normal. The boundary value is that normal's dot product with the edge start.
            var inwardNormal = new Vector2D(-edge.Y / edgeLength, edge.X / edgeLength);
            var boundary = inwardNormal.X * start.X + inwardNormal.Y * start.Y;
            polygon = ClipAgainstHalfPlane(
                polygon,
                point => inwardNormal.X * point.X + inwardNormal.Y * point.Y >= boundary - ClipToleranceMm,
                (previous, current) =>
                {
                    var direction = current - previous;
                    var denominator = inwardNormal.X * direction.X + inwardNormal.Y * direction.Y;
                    // An edge nearly parallel to the clip line has no stable crossing, so its
                    // start point is used instead.
                    if (System.Math.Abs(denominator) <= 1e-12) return previous;

                    var t = (boundary - (inwardNormal.X * previous.X + inwardNormal.Y * previous.Y)) / denominator;
                    // The parameter is clamped to [0,1], so a crossing shifted by the tolerance or
                    // by rounding never lands outside the segment being cut.
                    return Lerp(previous, current, FrameworkCompatibility.Clamp(t, 0d, 1d));
                });
        }

        // Fewer than three remaining vertices means no area, so the result is returned as empty.
        return polygon.Count >= 3 ? polygon : Array.Empty<Point2D>();
    }

    private static IReadOnlyList<Point2D> ClipPolygonToAabb(IReadOnlyList<Point2D> polygon, Rect2D clip)
    {
        if (polygon.Count == 0) return Array.Empty<Point2D>();
        if (clip.Width < 0 || clip.Height < 0) return Array.Empty<Point2D>();

        var output = polygon;
        output = ClipAgainstHalfPlane(output,
            p => p.X >= clip.MinX,
            (a, b) => Lerp(a, b, (clip.MinX - a.X) / (b.X - a.X)));
        output = ClipAgainstHalfPlane(output,
            p => p.X <= clip.MaxX,
            (a, b) => Lerp(a, b, (clip.MaxX - a.X) / (b.X - a.X)));
        output = ClipAgainstHalfPlane(output,
            p => p.Y >= clip.MinY,
            (a, b) => Lerp(a, b, (clip.MinY - a.Y) / (b.Y - a.Y)));
        output = ClipAgainstHalfPlane(output,
            p => p.Y <= clip.MaxY,
            (a, b) => Lerp(a, b, (clip.MaxY - a.Y) / (b.Y - a.Y)));

        return output.Count >= 3 ? output : Array.Empty<Point2D>();
    }

    /// <summary>
    /// Walks each edge from the previous vertex to the current one, starting with the closing edge
    /// from the last vertex. Inside to inside keeps the current vertex. Outside to inside adds the
    /// crossing and then the current vertex. Inside to outside adds only the crossing. Outside to
    /// outside adds nothing.
    /// </summary>
    private static IReadOnlyList<Point2D> ClipAgainstHalfPlane(
        IReadOnlyList<Point2D> input,
        Func<Point2D, bool> keep,
        Func<Point2D, Point2D, Point2D> intersect)
    {
        if (input.Count == 0) return Array.Empty<Point2D>();

        // One half-plane cut adds at most one vertex to a convex polygon, so input count plus two
        // avoids regrowth.
        var output = new List<Point2D>(input.Count + 2);
        var previous = input[^1];
        var previousInside = keep(previous);

        foreach (var current in input)
        {
            var currentInside = keep(current);

            if (currentInside)
            {
                if (!previousInside)
                {
                    output.Add(intersect(previous, current));
                }

                output.Add(current);
            }
            else if (previousInside)
            {
                output.Add(intersect(previous, current));
            }

            previous = current;
            previousInside = currentInside;
        }

        return output;
    }

    /// <summary>
    /// t of 0 gives a, t of 1 gives b, and values in between move linearly along the segment.
    /// </summary>
    private static Point2D Lerp(Point2D a, Point2D b, double t)
    {
        return new Point2D(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
}
