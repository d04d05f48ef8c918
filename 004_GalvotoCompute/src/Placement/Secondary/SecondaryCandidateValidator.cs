/*
 * Checks whether a rigid group of secondary tags fits at a candidate center, and measures how far
 * that group sits from its host element's geometry. IsCollisionFree first applies the model's
 * originals test. It then shifts each member's relative footprint to the candidate center and
 * hands it to the collision detector in member order, stopping at the first failure with a reason
 * string. The distance methods turn host geometry into closed edge loops, either once through
 * PrepareHostDistanceShapes or per call. They compare each shifted member box against every loop,
 * and return zero when a vertex of one lies inside the other or when edges cross.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Exact final secondary candidate validator.
/// </summary>
public static class SecondaryCandidateValidator
{
    /// <summary>
    /// Tolerance on the cross product in PointInConvexPolygon, so it is in squared length units. A
    /// point whose cross product with an edge has magnitude at most 0.01 is treated as lying on
    /// that edge's line, and that edge is ignored.
    /// </summary>
    private const double Tol = 0.01;

    /// <summary>
    /// Each thread gets its own null field, so the four-edge buffer is allocated lazily with ??= on
    /// first use. Both distance methods overwrite it for every member, and each fill is fully
    /// consumed by MinDistanceEdgesToEdges before the next member refills it.
    /// </summary>
    [ThreadStatic]
    private static (Point2D, Point2D)[] MemberEdgesScratch;

    public static bool IsCollisionFree(
        SecondaryCenterSpaceModel model,
        Point2D groupCenter,
        CollisionDetector collisionDetector,
        CollisionPaddingProfile? profileOverride = null)
    {
        return IsCollisionFree(model, groupCenter, collisionDetector, profileOverride, out _);
    }

    public static bool IsCollisionFree(
        SecondaryCenterSpaceModel model,
        Point2D groupCenter,
        CollisionDetector collisionDetector,
        CollisionPaddingProfile? profileOverride,
        out string failureReason)
    {
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(collisionDetector);
        // The originals test runs before any member check, so a forbidden center fails without
        // calling the detector.
        failureReason = null;
        bool forbidden;
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.solver.original-forbidden"))
        {
            forbidden = model.IsForbiddenByOriginals(groupCenter);
        }
        if (forbidden)
        {
            failureReason = "original-forbidden";
            return false;
        }

        ElementKey host = model.Layout.SourceGroup.HostElementId;
        // This timing scope lasts until the method returns, so it covers the whole member loop
        // including an early failure.
        using var memberRegion = SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.solver.member-collisions");
        for (int index = 0; index < model.Layout.Members.Count; index++)
        {
            SecondaryMemberLayout member = model.Layout.Members[index];
            // Candidate ids are read by the same index as Members, so the list must have at least
            // as many entries as there are members.
            string candidateId = model.Layout.MemberCandidateIds[index];
            TagFootprint2D absolute = TranslateFootprint(member.RelativeFootprint, groupCenter);
            CollisionResult result;
            using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.solver.member-collision-check"))
            {
                // Every member is checked against the same host key, with own-body overlap
                // disallowed and the optional padding override passed through unchanged.
                result = collisionDetector.Check(
                    absolute,
                    host,
                    allowOwnBodyOverlap: false,
                    candidateId: candidateId,
                    profileOverride: profileOverride);
            }

            if (!result.IsClear)
            {
                // Out-of-bounds results get their own reason. Any other kind reports the kind and
                // the blocker count, with a null blocker list counted as 0.
                failureReason = result.Kind == CollisionKind.OutOfBounds
                    ? $"crop-out-of-bounds member={candidateId}"
                    : $"collision kind={result.Kind} member={candidateId} " +
                      $"blockers={result.Blockers?.Count ?? 0}";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shifts both the exact box center and the envelope by the group center, keeping axes and
    /// extents through the with-expression. For example, a relative center (10,-5) at group center
    /// (100,200) becomes (110,195), and an envelope of (0,-10)-(20,0) becomes (100,190)-(120,200).
    /// </summary>
    public static TagFootprint2D TranslateFootprint(TagFootprint2D relative, Point2D groupCenter)
    {
        OBB box = relative.ExactBox;
        Point2D center = new(groupCenter.X + box.Center.X, groupCenter.Y + box.Center.Y);
        OBB translatedBox = box with { Center = center };
        Rect2D env = relative.Envelope;
        Rect2D translatedEnv = new(
            env.MinX + groupCenter.X, env.MinY + groupCenter.Y,
            env.MaxX + groupCenter.X, env.MaxY + groupCenter.Y);
        return new TagFootprint2D(translatedEnv, translatedBox);
    }

    public static double ExactGroupToHostDistanceMm(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        ElementPlacementGeometry hostGeometry)
    {
        Guard.ThrowIfNull(layout);
        Guard.ThrowIfNull(hostGeometry);
        // Builds the host edge loops fresh on every call. Callers measuring many centers can use
        // PrepareHostDistanceShapes once instead.
        return ExactGroupToHostDistanceMm(
            layout,
            groupCenter,
            CollectHostShapes(hostGeometry));
    }

    internal static double ExactGroupToHostDistanceMm(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        IReadOnlyList<IReadOnlyList<(Point2D A, Point2D B)>> hostShapes)
    {
        return ExactGroupToHostDistanceMm(layout, groupCenter, hostShapes, out _);
    }

    internal static double ExactGroupToHostDistanceMm(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        IReadOnlyList<IReadOnlyList<(Point2D A, Point2D B)>> hostShapes,
        out int nearestMemberIndex)
    {
        Guard.ThrowIfNull(layout);
        Guard.ThrowIfNull(hostShapes);
        // If there are no members, best stays infinite and the method returns 0.0 with
        // nearestMemberIndex left at 0.
        double best = double.PositiveInfinity;
        nearestMemberIndex = 0;

        for (int i = 0; i < layout.Members.Count; i++)
        {
            TagFootprint2D footprint = TranslateFootprint(
                layout.Members[i].RelativeFootprint,
                groupCenter);
            (Point2D, Point2D)[] memberEdges = FillEdgesOfObb(footprint.ExactBox, MemberEdgesScratch ??= new (Point2D, Point2D)[4]);
            for (int h = 0; h < hostShapes.Count; h++)
            {
                IReadOnlyList<(Point2D A, Point2D B)> hostEdges = hostShapes[h];
                double distance = MinDistanceEdgesToEdges(memberEdges, hostEdges);
                // The strict comparison means that on equal distances the earliest member index is
                // kept.
                if (distance < best)
                {
                    best = distance;
                    nearestMemberIndex = i;
                }

                // Zero cannot be beaten, so the scan stops as soon as any member touches or
                // overlaps any host shape.
                if (best == 0.0)
                {
                    return 0.0;
                }
            }
        }

        return double.IsPositiveInfinity(best) ? 0.0 : best;
    }

    internal static IReadOnlyList<int> MembersByHostDistance(
        SecondaryRigidLayout layout,
        Point2D groupCenter,
        IReadOnlyList<IReadOnlyList<(Point2D A, Point2D B)>> hostShapes)
    {
        Guard.ThrowIfNull(layout);
        Guard.ThrowIfNull(hostShapes);

        var pairs = new (int Index, double Distance)[layout.Members.Count];
        for (int i = 0; i < layout.Members.Count; i++)
        {
            TagFootprint2D footprint = TranslateFootprint(
                layout.Members[i].RelativeFootprint,
                groupCenter);
            (Point2D, Point2D)[] memberEdges = FillEdgesOfObb(footprint.ExactBox, MemberEdgesScratch ??= new (Point2D, Point2D)[4]);
            double best = double.PositiveInfinity;
            for (int h = 0; h < hostShapes.Count; h++)
            {
                best = System.Math.Min(
                    best,
                    MinDistanceEdgesToEdges(memberEdges, hostShapes[h]));
            }

            // A member with no host shapes to compare against gets distance 0.0, the same mapping
            // ExactGroupToHostDistanceMm uses.
            pairs[i] = (i, double.IsPositiveInfinity(best) ? 0.0 : best);
        }

        // Orders members nearest first, breaking ties by index so the order is deterministic. For
        // example, distances [5, 2, 5] give the order [1, 0, 2].
        return pairs
            .OrderBy(tuple => tuple.Distance)
            .ThenBy(tuple => tuple.Index)
            .Select(tuple => tuple.Index)
            .ToArray();
    }

    internal static IReadOnlyList<IReadOnlyList<(Point2D A, Point2D B)>> PrepareHostDistanceShapes(
        ElementPlacementGeometry host)
    {
        Guard.ThrowIfNull(host);
        return CollectHostShapes(host);
    }

    /// <summary>
    /// Polygons with at least three vertices and all footprint boxes are combined. The oriented box
    /// is used only if neither produced a shape, and the bounding box only if there is still
    /// nothing. The returned list therefore always contains at least one loop.
    /// </summary>
    private static List<IReadOnlyList<(Point2D A, Point2D B)>> CollectHostShapes(ElementPlacementGeometry host)
    {
        var shapes = new List<IReadOnlyList<(Point2D A, Point2D B)>>();
        if (host.FootprintPolygons is { Count: > 0 } polygons)
        {
            foreach (Point2D[] polygon in polygons)
            {
                if (polygon is { Length: >= 3 })
                {
                    shapes.Add(EdgesOfPolygon(polygon));
                }
            }
        }

        if (host.FootprintOBBs is { Count: > 0 } obbs)
        {
            foreach (OBB obb in obbs)
            {
                shapes.Add(EdgesOfObb(obb));
            }
        }

        if (shapes.Count == 0 && host.OrientedBox is OBB hostBox)
        {
            shapes.Add(EdgesOfObb(hostBox));
        }

        if (shapes.Count == 0)
        {
            shapes.Add(EdgesOfAabb(host.BoundingBox));
        }

        return shapes;
    }

    private static IReadOnlyList<(Point2D A, Point2D B)> EdgesOfObb(OBB obb)
    {
        return FillEdgesOfObb(obb, new (Point2D, Point2D)[4]);
    }

    /// <summary>
    /// Corners go (+x,+y), (-x,+y), (-x,-y), (+x,-y), which walks around the box so that
    /// consecutive corners form its four sides. For example, center (0,0) with unit axes and
    /// extents 2 and 1 gives (2,1), (-2,1), (-2,-1), (2,-1).
    /// </summary>
    private static (Point2D A, Point2D B)[] FillEdgesOfObb(OBB obb, (Point2D A, Point2D B)[] edges)
    {
        Vector2D ux = obb.AxisX * obb.ExtentX;
        Vector2D uy = obb.AxisY * obb.ExtentY;
        Point2D p0 = obb.Center + ux + uy;
        Point2D p1 = obb.Center - ux + uy;
        Point2D p2 = obb.Center - ux - uy;
        Point2D p3 = obb.Center + ux - uy;
        edges[0] = (p0, p1);
        edges[1] = (p1, p2);
        edges[2] = (p2, p3);
        edges[3] = (p3, p0);
        return edges;
    }

    private static IReadOnlyList<(Point2D A, Point2D B)> EdgesOfAabb(Rect2D box)
    {
        var p0 = new Point2D(box.MinX, box.MinY);
        var p1 = new Point2D(box.MaxX, box.MinY);
        var p2 = new Point2D(box.MaxX, box.MaxY);
        var p3 = new Point2D(box.MinX, box.MaxY);
        return new[] { (p0, p1), (p1, p2), (p2, p3), (p3, p0) };
    }

    private static IReadOnlyList<(Point2D A, Point2D B)> EdgesOfPolygon(Point2D[] polygon)
    {
        var edges = new (Point2D A, Point2D B)[polygon.Length];
        for (int i = 0; i < polygon.Length; i++)
        {
            // The modulo closes the loop by joining the last vertex back to the first.
            edges[i] = (polygon[i], polygon[(i + 1) % polygon.Length]);
        }

        return edges;
    }

    private static double MinDistanceEdgesToEdges(
        IReadOnlyList<(Point2D A, Point2D B)> left,
        IReadOnlyList<(Point2D A, Point2D B)> right)
    {
        double best = double.PositiveInfinity;
        // Containment is tested first because a shape lying wholly inside the other has no
        // crossing edges, and edge distances alone would report a positive gap.
        if (AnyVertexInside(left, right) || AnyVertexInside(right, left))
        {
            return 0.0;
        }

        foreach ((Point2D A, Point2D B) first in left)
        {
            foreach ((Point2D C, Point2D D) second in right)
            {
                best = System.Math.Min(best, SegmentSegmentDistance(first.A, first.B, second.C, second.D));
                if (best == 0.0)
                {
                    return 0.0;
                }
            }
        }

        return best;
    }

    private static bool AnyVertexInside(
        IReadOnlyList<(Point2D A, Point2D B)> subject,
        IReadOnlyList<(Point2D A, Point2D B)> container)
    {
        // Fewer than three edges cannot enclose an area, so no vertex counts as inside.
        if (container.Count < 3)
        {
            return false;
        }

        // Because the edges form a closed loop, every vertex is the start point of some edge, so
        // checking A alone covers all vertices.
        foreach ((Point2D A, Point2D B) edge in subject)
        {
            if (PointInConvexPolygon(edge.A, container))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes the vertices from the A point of consecutive edges and requires every non-negligible
    /// cross product to share one sign, which is an inside test for a convex loop. Points on an
    /// edge line count as inside. If every cross product is negligible, no sign is recorded and the
    /// result is false.
    /// </summary>
    private static bool PointInConvexPolygon(Point2D point, IReadOnlyList<(Point2D A, Point2D B)> polygon)
    {
        bool? sign = null;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2D a = polygon[i].A;
            Point2D b = polygon[(i + 1) % polygon.Count].A;
            double cross = (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
            if (System.Math.Abs(cross) <= Tol)
            {
                continue;
            }

            bool positive = cross > 0;
            if (sign is null)
            {
                sign = positive;
            }
            else if (sign.Value != positive)
            {
                return false;
            }
        }

        return sign is not null;
    }

    private static double SegmentSegmentDistance(Point2D a0, Point2D a1, Point2D b0, Point2D b1)
    {
        if (SegmentsIntersect(a0, a1, b0, b1))
        {
            return 0.0;
        }

        // For 2D segments that do not cross, the minimum distance is reached at an endpoint of one
        // of them, so four point-to-segment distances suffice.
        return System.Math.Min(
            System.Math.Min(PointSegmentDistance(a0, b0, b1), PointSegmentDistance(a1, b0, b1)),
            System.Math.Min(PointSegmentDistance(b0, a0, a1), PointSegmentDistance(b1, a0, a1)));
    }

    private static double PointSegmentDistance(Point2D p, Point2D a, Point2D b)
    {
        Vector2D segment = b - a;
        double denom = segment.X * segment.X + segment.Y * segment.Y;
        // A segment with squared length at most 1e-4 (length at most 0.01) is treated as the
        // single point a.
        if (denom <= 1e-4)
        {
            double dx = p.X - a.X;
            double dy = p.Y - a.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        // Projects p onto the segment and clamps the parameter to the ends. For example, p=(5,3)
        // with a=(0,0) and b=(10,0) gives t=0.5, closest point (5,0), and distance 3.
        double t = FrameworkCompatibility.Clamp(((p - a).X * segment.X + (p - a).Y * segment.Y) / denom, 0.0, 1.0);
        Point2D closest = a + segment * t;
        double distX = p.X - closest.X;
        double distY = p.Y - closest.Y;
        return System.Math.Sqrt(distX * distX + distY * distY);
    }

    private static bool SegmentsIntersect(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        Vector2D r = b - a;
        Vector2D s = d - c;
        double denom = r.X * s.Y - r.Y * s.X;
        Vector2D qmp = c - a;
        // Parallel or collinear segments report no intersection. If collinear segments overlap, an
        // endpoint lies on the other segment, so the endpoint distances still yield 0.
        if (System.Math.Abs(denom) <= 1e-15)
        {
            return false;
        }

        // t and u are the parameters of the crossing point along each segment. The small slack
        // beyond 0 and 1 lets crossings exactly at endpoints count.
        double t = (qmp.X * s.Y - qmp.Y * s.X) / denom;
        double u = (qmp.X * r.Y - qmp.Y * r.X) / denom;
        return t >= -1e-12 && t <= 1.0 + 1e-12
            && u >= -1e-12 && u <= 1.0 + 1e-12;
    }
}
