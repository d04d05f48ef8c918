/*
 * Projects model-space points into view X/Y millimetres plus a view depth, and clips polygons,
 * triangle meshes and single segments to a display boundary polygon and a depth interval. Polygons
 * are checked to be finite and simple; convex ones are clipped in one pass, and concave ones are
 * ear-clipped into triangles that are clipped one by one. Meshes clip each triangle, then add cap
 * faces where the original triangles cross the minimum and maximum depth planes: per-triangle
 * slice segments are de-duplicated by quantized endpoint keys, stitched into closed loops, and
 * sent back through the polygon path. Segments shrink a parametric [0, 1] interval against the
 * same half-planes. The class holds no state beyond its constants, so calls can come in any order.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public static class ViewGeometryBuilder
{
    /// <summary>
    /// Slack for inside tests in the half-plane and depth clips, and for near-zero denominators in
    /// Interpolate.
    /// </summary>
    private const double ClipEpsilonMm = 1e-9;
    /// <summary>
    /// Tolerance for zero area, collinear turns, coincident XY vertices, on-plane vertices and the
    /// minimum surviving segment length.
    /// </summary>
    private const double TopologyEpsilonMm = 1e-6;
    /// <summary>
    /// Quantization step for endpoint keys: 1e6 steps per mm, so a coordinate of 12.3456789 mm
    /// becomes the key 12345679.
    /// </summary>
    private const double QuantizePerMm = 1_000_000.0;

    /// <summary>Maximum distance for stitching cut-mesh cap endpoints. Preserve exactly.</summary>
    internal const double CapStitchToleranceMm = 0.01;

    /// <summary>
    /// Returns a list of faces. A convex input gives at most one face. A concave input gives one
    /// face for each ear-clip triangle that keeps XY area, and these faces are not merged back
    /// together.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<ViewPointMm>> ClipPolygonToModelDisplayLimits(
        IReadOnlyList<ViewPointMm> polygon,
        ViewModelDisplayLimits limits)
    {
        if (polygon is null) throw new ArgumentNullException(nameof(polygon));
        if (limits is null) throw new ArgumentNullException(nameof(limits));
        // Fewer than three vertices is treated as no geometry and does not raise an error.
        if (polygon.Count < 3) return [];

        foreach (var point in polygon)
        {
            if (!IsFinite(point.X) || !IsFinite(point.Y) || !IsFinite(point.DepthMm))
                throw new ArgumentException("ViewGeometryBuilder: polygon vertices must be finite.", nameof(polygon));
        }

        // The simplicity check runs before the area check, so a self-crossing ring throws even
        // when its signed area is zero.
        EnsureSimpleRing(polygon);

        // Degenerate rings with XY area at or below TopologyEpsilonMm return an empty list instead
        // of throwing.
        if (!HasXyArea(polygon)) return [];

        if (IsConvexXy(polygon))
            return WrapClippedFace(ClipConvexFace(polygon, limits));

        var clipped = new List<IReadOnlyList<ViewPointMm>>();
        // Every ear-clip triangle is convex, so the convex clip is exact for each one. Triangles
        // that clip away to nothing are left out.
        foreach (var face in TriangulateSimplePolygon(polygon))
        {
            var clippedFace = ClipConvexFace(face, limits);
            if (HasXyArea(clippedFace))
                clipped.Add(clippedFace);
        }

        return clipped;
    }

    public static IReadOnlyList<IReadOnlyList<ViewPointMm>> ClipTriangleMeshToModelDisplayLimits(
        IReadOnlyList<IReadOnlyList<ViewPointMm>> triangles,
        ViewModelDisplayLimits limits)
    {
        if (triangles is null)
            throw new ArgumentNullException(nameof(triangles));
        if (limits is null)
            throw new ArgumentNullException(nameof(limits));

        // Clipped faces come first in input order. Cap faces for the minimum depth plane follow,
        // then those for the maximum depth plane.
        var clipped = new List<IReadOnlyList<ViewPointMm>>();
        var originalTriangles = new List<IReadOnlyList<ViewPointMm>>();
        foreach (var triangle in triangles)
        {
            if (triangle is null || triangle.Count != 3)
                throw new ArgumentException("ViewGeometryBuilder: mesh faces must be triangles.", nameof(triangles));

            // Every triangle is kept unclipped here, including ones that are clipped away
            // entirely, so the cap slices see the whole mesh surface.
            originalTriangles.Add(triangle);
            var clippedTriangle = ClipConvexFace(triangle, limits);
            if (HasXyArea(clippedTriangle))
                clipped.Add(clippedTriangle);
        }

        // Cap building throws InvalidOperationException when a depth plane cuts the mesh along an
        // open chain. A mesh that crosses a depth limit must therefore be closed where it crosses.
        clipped.AddRange(BuildCapFacesFromPlaneSlices(originalTriangles, limits));

        return clipped;
    }

    public static IReadOnlyList<IReadOnlyList<ViewPointMm>> ProjectAndClipModelPolygon(
        IReadOnlyList<Point3D> modelPolygonMm,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits)
    {
        if (modelPolygonMm is null)
            throw new ArgumentNullException(nameof(modelPolygonMm));
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));

        // Vertices are projected in order. The null check for limits happens later, inside
        // ClipPolygonToModelDisplayLimits.
        var projected = new ViewPointMm[modelPolygonMm.Count];
        for (var index = 0; index < modelPolygonMm.Count; index++)
            projected[index] = ProjectModelPoint(modelPolygonMm[index], frame);

        return ClipPolygonToModelDisplayLimits(projected, limits);
    }

    public static IReadOnlyList<IReadOnlyList<ViewPointMm>> ProjectAndClipModelTriangleMesh(
        IReadOnlyList<IReadOnlyList<Point3D>> modelTrianglesMm,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits)
    {
        if (modelTrianglesMm is null)
            throw new ArgumentNullException(nameof(modelTrianglesMm));
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));

        var projected = new List<IReadOnlyList<ViewPointMm>>(modelTrianglesMm.Count);
        foreach (var triangle in modelTrianglesMm)
        {
            if (triangle is null || triangle.Count != 3)
                throw new ArgumentException("ViewGeometryBuilder: mesh faces must be triangles.", nameof(modelTrianglesMm));

            // Each projected triangle keeps its vertex order. Face validation repeats here because
            // the face count and nulls must be checked before indexing.
            projected.Add([
                ProjectModelPoint(triangle[0], frame),
                ProjectModelPoint(triangle[1], frame),
                ProjectModelPoint(triangle[2], frame)
            ]);
        }

        return ClipTriangleMeshToModelDisplayLimits(projected, limits);
    }

    /// <summary>
    /// Clips one projected edge to the same display boundary and depth interval used for mesh polygons.
    /// Returns the surviving sub-segment expressed in canonical view X/Y mm.
    /// </summary>
    public static bool TryProjectAndClipModelSegment(
        Point3D startMm,
        Point3D endMm,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits,
        out Point2D clippedStart,
        out Point2D clippedEnd,
        bool clipToDepth = true)
    {
        if (startMm is null)
            throw new ArgumentNullException(nameof(startMm));
        if (endMm is null)
            throw new ArgumentNullException(nameof(endMm));
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));
        if (limits is null)
            throw new ArgumentNullException(nameof(limits));

        // Both out points are reset up front so that every early false return leaves them at
        // default.
        clippedStart = default;
        clippedEnd = default;

        var start = ProjectModelPoint(startMm, frame);
        var end = ProjectModelPoint(endMm, frame);
        if (!IsFinite(start.X) || !IsFinite(start.Y) || !IsFinite(start.DepthMm) ||
            !IsFinite(end.X) || !IsFinite(end.Y) || !IsFinite(end.DepthMm))
        {
            return false;
        }

        // The surviving part of the segment is start + t·(end − start) for t in [entryParameter,
        // exitParameter]. Each half-plane can only narrow this interval.
        var entryParameter = 0.0;
        var exitParameter = 1.0;

        if (!limits.Boundary.IsUncropped)
        {
            var polygon = limits.Boundary.Polygon;
            for (var index = 0; index < polygon.Count; index++)
            {
                var edgeStart = polygon[index];
                var edgeDirection = polygon[(index + 1) % polygon.Count] - edgeStart;
                // The left-hand perpendicular (-dy, dx) counts as inside, so the boundary polygon
                // must run counter-clockwise. For edge (0,0)→(10,0) the normal is (0,10): the
                // point (5,2) scores 20 and is inside, while (5,-1) scores -10 and is outside.
                var inward = new Vector2D(-edgeDirection.Y, edgeDirection.X);
                // This offset makes the signed value zero on the edge line. Values are scaled by
                // the edge length and are not true millimetres, so ClipEpsilonMm is relative to
                // that scale.
                var normalDistance = inward.X * edgeStart.X + inward.Y * edgeStart.Y;
                var startDistance = inward.X * start.X + inward.Y * start.Y - normalDistance;
                var endDistance = inward.X * end.X + inward.Y * end.Y - normalDistance;
                if (!KeepInside(startDistance, endDistance, ref entryParameter, ref exitParameter))
                    return false;
            }
        }

        // With clipToDepth false, only the XY boundary crops the segment, and points at any depth
        // are kept.
        if (clipToDepth)
        {
            var minimumDepth = limits.DepthRange.MinimumDepthMm;
            var maximumDepth = limits.DepthRange.MaximumDepthMm;
            // Both depth tests are written so that inside means non-negative: depth minus the
            // minimum, and the maximum minus depth.
            if (!KeepInside(start.DepthMm - minimumDepth, end.DepthMm - minimumDepth, ref entryParameter, ref exitParameter) ||
                !KeepInside(maximumDepth - start.DepthMm, maximumDepth - end.DepthMm, ref entryParameter, ref exitParameter))
            {
                return false;
            }
        }

        // Only X and Y are interpolated, so the result carries no depth.
        clippedStart = new Point2D(
            start.X + (end.X - start.X) * entryParameter,
            start.Y + (end.Y - start.Y) * entryParameter);
        clippedEnd = new Point2D(
            start.X + (end.X - start.X) * exitParameter,
            start.Y + (end.Y - start.Y) * exitParameter);
        // The out points are set even when the function returns false because the surviving piece
        // is no longer than TopologyEpsilonMm.
        return (clippedEnd - clippedStart).Length > TopologyEpsilonMm;
    }

    /// <summary>
    /// Narrows the parametric interval against one half-plane, where the two arguments are signed
    /// distances at t = 0 and t = 1. For distances 2 and -6 the crossing is 2 / (2 + 6) = 0.25, and
    /// exitParameter becomes min(exit, 0.25).
    /// </summary>
    private static bool KeepInside(
        double distanceAtStart,
        double distanceAtEnd,
        ref double entryParameter,
        ref double exitParameter)
    {
        var startInside = distanceAtStart >= -ClipEpsilonMm;
        var endInside = distanceAtEnd >= -ClipEpsilonMm;
        // Both ends inside leaves the interval as it is. Both ends outside rejects the segment at
        // once.
        if (startInside && endInside)
            return true;
        if (!startInside && !endInside)
            return false;

        // The ends lie on opposite sides here, so the denominator is not zero and hit falls in [0,
        // 1] up to the epsilon slack.
        var hit = distanceAtStart / (distanceAtStart - distanceAtEnd);
        if (startInside)
            exitParameter = System.Math.Min(exitParameter, hit);
        else
            entryParameter = System.Math.Max(entryParameter, hit);

        // The segment is rejected once the entry point passes the exit point, meaning earlier
        // half-planes have already cut away the whole span.
        return entryParameter <= exitParameter;
    }

    public static ViewPointMm ProjectModelPoint(Point3D modelPointMm, ViewCoordinateFrame frame)
    {
        if (modelPointMm is null) throw new ArgumentNullException(nameof(modelPointMm));
        if (frame is null) throw new ArgumentNullException(nameof(frame));

        // X and Y come from the frame projection, and depth is taken separately from the same
        // model point.
        var projected = frame.ProjectModelPointToViewMm(modelPointMm);
        return new ViewPointMm(projected.X, projected.Y, frame.GetViewDepthMm(modelPointMm));
    }

    /// <summary>
    /// Diagnostic helper only. An axis-aligned sheet rectangle is not a substitute for model geometry and
    /// must never be used as the final fallback for detection or placement.
    /// </summary>
    public static IReadOnlyList<ViewPointMm> BuildUnclippedBoundingRectangle(
        IReadOnlyList<Point3D> modelCornersMm,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits)
    {
        if (modelCornersMm is null) throw new ArgumentNullException(nameof(modelCornersMm));
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        if (limits is null) throw new ArgumentNullException(nameof(limits));
        if (modelCornersMm.Count == 0) return [];

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var minDepth = double.PositiveInfinity;
        var maxDepth = double.NegativeInfinity;

        foreach (var corner in modelCornersMm)
        {
            var projected = ProjectModelPoint(corner, frame);
            minX = System.Math.Min(minX, projected.X);
            minY = System.Math.Min(minY, projected.Y);
            maxX = System.Math.Max(maxX, projected.X);
            maxY = System.Math.Max(maxY, projected.Y);
            minDepth = System.Math.Min(minDepth, projected.DepthMm);
            maxDepth = System.Math.Max(maxDepth, projected.DepthMm);
        }

        if (!limits.Boundary.IsUncropped)
        {
            var bounds = limits.Boundary.Bounds;
            if (bounds is not null)
            {
                // Bounds is a nullable value, and it is used only when the boundary is cropped and
                // the value is present.
                var b = bounds.GetValueOrDefault();
                minX = System.Math.Max(minX, b.MinX);
                minY = System.Math.Max(minY, b.MinY);
                maxX = System.Math.Min(maxX, b.MaxX);
                maxY = System.Math.Min(maxY, b.MaxY);
            }
        }

        // Returns an empty list when the box has no width or height, including when it lies wholly
        // outside Bounds.
        if (maxX <= minX || maxY <= minY) return [];

        // One depth is used for the whole rectangle: the midpoint of the projected depth range,
        // clamped to the limits. Depths from 5 to 15 give 10, and with limits [0, 8] that becomes
        // 8.
        var depth = System.Math.Max(
            limits.DepthRange.MinimumDepthMm,
            System.Math.Min(limits.DepthRange.MaximumDepthMm, (minDepth + maxDepth) / 2.0));

        return [
            new ViewPointMm(minX, minY, depth),
            new ViewPointMm(maxX, minY, depth),
            new ViewPointMm(maxX, maxY, depth),
            new ViewPointMm(minX, maxY, depth)
        ];
    }

    /// <summary>
    /// Turns a clipped face into a list of zero or one face, dropping faces without XY area.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<ViewPointMm>> WrapClippedFace(IReadOnlyList<ViewPointMm> face)
        => HasXyArea(face) ? [face] : [];

    /// <summary>
    /// Convex clip is valid for triangular planes and convex model polygons only. Concave model polygons
    /// are ear-clipped first so the clipped boundary remains the union of exact triangle slices.
    /// </summary>
    private static IReadOnlyList<ViewPointMm> ClipConvexFace(
        IReadOnlyList<ViewPointMm> polygon,
        ViewModelDisplayLimits limits)
    {
        // Runs one Sutherland–Hodgman pass per boundary edge, then one per depth bound. Each pass
        // feeds the next, and the edge loop stops early once the face is empty.
        var clipped = polygon;

        if (!limits.Boundary.IsUncropped)
        {
            var boundary = limits.Boundary.Polygon;
            for (var index = 0; index < boundary.Count && clipped.Count > 0; index++)
            {
                var edgeStart = boundary[index];
                var edgeEnd = boundary[(index + 1) % boundary.Count];
                var edgeDirection = edgeEnd - edgeStart;
                var inward = new Vector2D(-edgeDirection.Y, edgeDirection.X);
                var normalDistance = inward.X * edgeStart.X + inward.Y * edgeStart.Y;
                clipped = ClipAgainstXyHalfPlane(clipped, inward, normalDistance);
            }
        }

        // Depth is always clipped here, unlike the segment path, which can skip it.
        clipped = ClipAgainstDepth(clipped, limits.DepthRange.MinimumDepthMm, keepAbove: true);
        clipped = ClipAgainstDepth(clipped, limits.DepthRange.MaximumDepthMm, keepAbove: false);
        // A result with fewer than three vertices becomes an empty list. Otherwise the result is
        // always a list newly built by Clip.
        return clipped.Count < 3 ? [] : clipped;
    }

    /// <summary>
    /// Compares every pair of non-adjacent edges, which costs O(n²). Only proper crossings throw:
    /// touching at a vertex, or collinear overlap, passes this check.
    /// </summary>
    private static void EnsureSimpleRing(IReadOnlyList<ViewPointMm> polygon)
    {
        var count = polygon.Count;
        for (var index = 0; index < count; index++)
        {
            var nextIndex = (index + 1) % count;
            for (var otherIndex = index + 1; otherIndex < count; otherIndex++)
            {
                var otherNextIndex = (otherIndex + 1) % count;
                if (AreAdjacentEdges(index, otherIndex, count))
                    continue;

                if (SegmentsProperlyIntersect(
                        polygon[index],
                        polygon[nextIndex],
                        polygon[otherIndex],
                        polygon[otherNextIndex]))
                {
                    throw new ArgumentException(
                        "ViewGeometryBuilder: polygon is not a simple ring. Provide a simple outline or triangulated faces.",
                        nameof(polygon));
                }
            }
        }
    }

    /// <summary>
    /// Consecutive edges share a vertex. The first and last edges also share vertex 0: with count
    /// 5, edge 0 (v0→v1) and edge 4 (v4→v0) are adjacent.
    /// </summary>
    private static bool AreAdjacentEdges(int first, int second, int count)
        => second == first + 1 || (first == 0 && second == count - 1);

    /// <summary>
    /// Triangulates a simple ring in canonical view space by ear clipping after orienting it
    /// counter-clockwise. Each triangle is clipped independently by the caller.
    /// </summary>
    private static List<ViewPointMm[]> TriangulateSimplePolygon(IReadOnlyList<ViewPointMm> polygon)
    {
        // Consecutive vertices with the same XY within TopologyEpsilonMm are collapsed, and a
        // closing vertex that repeats the first is dropped.
        var vertices = new List<ViewPointMm>(polygon.Count);
        foreach (var vertex in polygon)
        {
            if (vertices.Count <= 0 || !AreSameXy(vertices[^1], vertex))
                vertices.Add(vertex);
        }

        if (vertices.Count >= 2 && AreSameXy(vertices[0], vertices[^1]))
            vertices.RemoveAt(vertices.Count - 1);
        if (vertices.Count < 3 || !HasXyArea(vertices))
            throw new ArgumentException("ViewGeometryBuilder: polygon must be a simple ring with area.", nameof(polygon));

        // Reversing makes the ring counter-clockwise, so convex corners have a positive CrossXy,
        // which is what IsEar requires.
        if (SignedAreaXy(vertices) < 0)
            vertices.Reverse();

        var remaining = new List<int>(vertices.Count);
        for (var index = 0; index < vertices.Count; index++)
            remaining.Add(index);

        var triangles = new List<ViewPointMm[]>();
        var guard = 0;
        // Each successful outer pass removes one vertex, so a simple ring needs n − 3 passes and
        // yields n − 2 triangles. The n² guard is a second stop alongside the no-ear exception.
        var maximumIterations = remaining.Count * remaining.Count;
        while (remaining.Count > 3)
        {
            if (guard++ > maximumIterations)
            {
                throw new ArgumentException(
                    "ViewGeometryBuilder: polygon is not a simple ring. Provide a simple outline or triangulated faces.",
                    nameof(polygon));
            }

            var earFound = false;
            // Takes the first ear in the current ring order, emits it, and drops its middle
            // vertex, so the output depends on where the ring starts.
            for (var remainingIndex = 0; remainingIndex < remaining.Count; remainingIndex++)
            {
                var previous = remaining[(remainingIndex - 1 + remaining.Count) % remaining.Count];
                var current = remaining[remainingIndex];
                var next = remaining[(remainingIndex + 1) % remaining.Count];
                if (!IsEar(vertices, remaining, previous, current, next))
                    continue;

                triangles.Add([vertices[previous], vertices[current], vertices[next]]);
                remaining.RemoveAt(remainingIndex);
                earFound = true;
                break;
            }

            if (!earFound)
            {
                throw new ArgumentException(
                    "ViewGeometryBuilder: polygon is not a simple ring. Provide a simple outline or triangulated faces.",
                    nameof(polygon));
            }
        }

        // The last three remaining vertices form the final triangle. Vertex depths are carried
        // through unchanged.
        triangles.Add([vertices[remaining[0]], vertices[remaining[1]], vertices[remaining[2]]]);
        return triangles;
    }

    private static bool IsEar(
        IReadOnlyList<ViewPointMm> vertices,
        IReadOnlyList<int> remaining,
        int previous,
        int current,
        int next)
    {
        var a = vertices[previous];
        var b = vertices[current];
        var c = vertices[next];
        // Reflex corners and near-straight corners are rejected. This relies on the ring being
        // counter-clockwise.
        if (CrossXy(a, b, c) <= TopologyEpsilonMm)
            return false;

        for (var index = 0; index < remaining.Count; index++)
        {
            var vertexIndex = remaining[index];
            if (vertexIndex == previous || vertexIndex == current || vertexIndex == next)
                continue;
            // Any other remaining vertex inside the candidate triangle, or on its edge,
            // disqualifies it, because PointInTriangleXy counts the boundary as inside.
            if (PointInTriangleXy(vertices[vertexIndex], a, b, c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Near-zero turns are ignored, so collinear vertices do not break convexity. Either
    /// orientation is accepted.
    /// </summary>
    private static bool IsConvexXy(IReadOnlyList<ViewPointMm> polygon)
    {
        var hasPositiveTurn = false;
        var hasNegativeTurn = false;
        for (var index = 0; index < polygon.Count; index++)
        {
            var previous = polygon[(index + polygon.Count - 1) % polygon.Count];
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var cross = CrossXy(previous, current, next);
            if (cross > TopologyEpsilonMm)
                hasPositiveTurn = true;
            else if (cross < -TopologyEpsilonMm)
                hasNegativeTurn = true;

            if (hasPositiveTurn && hasNegativeTurn)
                return false;
        }

        // A ring with no turn above the tolerance, such as one whose points are all collinear, is
        // not treated as convex.
        return hasPositiveTurn || hasNegativeTurn;
    }

    /// <summary>
    /// A point counts as inside unless the three edge tests give clearly mixed signs. Points on
    /// edges or vertices count as inside, and this works for either triangle orientation.
    /// </summary>
    private static bool PointInTriangleXy(ViewPointMm point, ViewPointMm a, ViewPointMm b, ViewPointMm c)
    {
        var first = CrossXy(a, b, point);
        var second = CrossXy(b, c, point);
        var third = CrossXy(c, a, point);
        var hasNegative = first < -TopologyEpsilonMm || second < -TopologyEpsilonMm || third < -TopologyEpsilonMm;
        var hasPositive = first > TopologyEpsilonMm || second > TopologyEpsilonMm || third > TopologyEpsilonMm;
        return !(hasNegative && hasPositive);
    }

    private static bool HasXyArea(IReadOnlyList<ViewPointMm> polygon)
        => polygon.Count >= 3 && System.Math.Abs(SignedAreaXy(polygon)) > TopologyEpsilonMm;

    /// <summary>
    /// Shoelace formula, positive for counter-clockwise rings. The square (0,0),(2,0),(2,2),(0,2)
    /// gives terms 0, 4, 4, 0, so the area is 8 × 0.5 = 4.
    /// </summary>
    private static double SignedAreaXy(IReadOnlyList<ViewPointMm> polygon)
    {
        var area = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area * 0.5;
    }

    /// <summary>
    /// Cross product of (current − previous) and (next − current), positive for a left turn at
    /// current.
    /// </summary>
    private static double CrossXy(ViewPointMm previous, ViewPointMm current, ViewPointMm next)
        => (current.X - previous.X) * (next.Y - current.Y) -
           (current.Y - previous.Y) * (next.X - current.X);

    /// <summary>
    /// Cross product of (from − origin) and (to − origin), positive when to lies left of the ray
    /// origin→from.
    /// </summary>
    private static double CrossZ(ViewPointMm origin, ViewPointMm from, ViewPointMm to)
        => (from.X - origin.X) * (to.Y - origin.Y) -
           (from.Y - origin.Y) * (to.X - origin.X);

    private static bool AreSameXy(ViewPointMm left, ViewPointMm right)
        => System.Math.Abs(left.X - right.X) <= TopologyEpsilonMm &&
           System.Math.Abs(left.Y - right.Y) <= TopologyEpsilonMm;

    private static bool SegmentsProperlyIntersect(ViewPointMm a1, ViewPointMm a2, ViewPointMm b1, ViewPointMm b2)
    {
        var d1 = CrossZ(a1, a2, b1);
        var d2 = CrossZ(a1, a2, b2);
        var d3 = CrossZ(b1, b2, a1);
        var d4 = CrossZ(b1, b2, a2);
        // Each segment's endpoints must lie strictly on opposite sides of the other segment's
        // line. The 1e-12 margin keeps touching and collinear cases out.
        return d1 * d2 < -1e-12 && d3 * d4 < -1e-12;
    }

    private static List<ViewPointMm> ClipAgainstXyHalfPlane(
        IReadOnlyList<ViewPointMm> polygon,
        Vector2D inward,
        double plane)
    {
        // A point is inside when its projection on the inward normal is at least plane minus
        // ClipEpsilonMm. Crossings interpolate X, Y and depth together.
        return Clip(
            polygon,
            point => inward.X * point.X + inward.Y * point.Y >= plane - ClipEpsilonMm,
            (previous, current) =>
            {
                var previousProjection = inward.X * previous.X + inward.Y * previous.Y;
                var currentProjection = inward.X * current.X + inward.Y * current.Y;
                return Interpolate(previous, current, previousProjection, currentProjection, plane);
            });
    }

    private static List<ViewPointMm> ClipAgainstDepth(
        IReadOnlyList<ViewPointMm> polygon,
        double plane,
        bool keepAbove)
    {
        // keepAbove true keeps depth at or above the plane, and false keeps depth at or below it,
        // each with ClipEpsilonMm of slack.
        return Clip(
            polygon,
            point => keepAbove ? point.DepthMm >= plane - ClipEpsilonMm : point.DepthMm <= plane + ClipEpsilonMm,
            (previous, current) => Interpolate(
                previous,
                current,
                previous.DepthMm,
                current.DepthMm,
                plane));
    }

    /// <summary>
    /// A single Sutherland–Hodgman pass walks the closed ring from the last vertex to the first.
    /// Crossings that enter add the intersection and then the vertex, crossings that leave add only
    /// the intersection, and runs that stay outside add nothing.
    /// </summary>
    private static List<ViewPointMm> Clip(
        IReadOnlyList<ViewPointMm> polygon,
        Func<ViewPointMm, bool> isInside,
        Func<ViewPointMm, ViewPointMm, ViewPointMm> intersect)
    {
        var output = new List<ViewPointMm>(polygon.Count + 2);
        if (polygon.Count == 0)
            return output;

        var previous = polygon[^1];
        var previousInside = isInside(previous);
        foreach (var current in polygon)
        {
            var currentInside = isInside(current);
            if (currentInside)
            {
                if (!previousInside)
                    output.Add(intersect(previous, current));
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
    /// Finds where the projection meets plane along previous→current. Projections 2 and 6 with
    /// plane 5 give t = (5 − 2) / 4 = 0.75.
    /// </summary>
    private static ViewPointMm Interpolate(
        ViewPointMm previous,
        ViewPointMm current,
        double previousProjection,
        double currentProjection,
        double plane)
    {
        var denominator = currentProjection - previousProjection;
        // When the two projections are nearly equal the edge runs almost parallel to the plane, so
        // previous is returned to avoid dividing by nearly zero.
        if (System.Math.Abs(denominator) <= ClipEpsilonMm)
            return previous;

        var parameter = (plane - previousProjection) / denominator;
        // Clamping keeps the result on the edge even when epsilon slack in the inside test lets
        // the plane fall just outside the span.
        parameter = System.Math.Clamp(parameter, 0.0, 1.0);
        return new ViewPointMm(
            previous.X + (current.X - previous.X) * parameter,
            previous.Y + (current.Y - previous.Y) * parameter,
            previous.DepthMm + (current.DepthMm - previous.DepthMm) * parameter);
    }

    private static List<IReadOnlyList<ViewPointMm>> BuildCapFacesFromPlaneSlices(
        IReadOnlyList<IReadOnlyList<ViewPointMm>> triangles,
        ViewModelDisplayLimits limits)
    {
        var result = new List<IReadOnlyList<ViewPointMm>>();

        // Each depth plane is handled on its own. A plane that no triangle crosses adds no caps.
        foreach (var clipPlane in EnumerateDepthClipPlanes(limits))
        {
            var rawSegments = new List<UndirectedEdge>();
            foreach (var triangle in triangles)
            {
                if (TryIntersectTriangleWithPlane(triangle, clipPlane, out var segment))
                    rawSegments.Add(segment);
            }

            if (rawSegments.Count == 0)
                continue;

            // Preserve exact topology before adding the tolerance-bounded endpoint stitch allowance.
            var exactEdges = new Dictionary<(QuantizedPoint, QuantizedPoint), UndirectedEdge>();
            foreach (var edge in rawSegments)
                exactEdges[(edge.AKey, edge.BKey)] = edge;

            var loops = StitchLoops([.. exactEdges.Values]);
            foreach (var loop in loops)
            {
                if (!HasXyArea(loop))
                    continue;

                // Each loop goes through the polygon path, which crops it to the boundary and
                // depth range. A non-simple loop throws there.
                result.AddRange(ClipPolygonToModelDisplayLimits(loop, limits));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns two planes on the depth axis: the minimum first, then the maximum.
    /// </summary>
    private static IReadOnlyList<ClipPlane> EnumerateDepthClipPlanes(
        ViewModelDisplayLimits limits)
        =>
        [
            ClipPlane.Depth(limits.DepthRange.MinimumDepthMm),
            ClipPlane.Depth(limits.DepthRange.MaximumDepthMm)
        ];

    /// <summary>
    /// Intersects one original mesh triangle with an axis-aligned clip plane. A valid intersection is an
    /// exact segment through the interior of that triangle; touching one corner or crossing grazing an
    /// edge is not a cap segment and must not be synthesised into topology.
    /// </summary>
    private static bool TryIntersectTriangleWithPlane(
        IReadOnlyList<ViewPointMm> triangle,
        ClipPlane plane,
        out UndirectedEdge segment)
    {
        // With depths 5, 0, 10 against plane 5, edge 0→1 reports v0, edge 1→2 reports its
        // midpoint, and edge 2→0 reports v0 again. The repeat is ignored because it has the same
        // key, which leaves the segment v0→midpoint.
        segment = default;

        ViewPointMm? first = null;
        ViewPointMm? second = null;
        for (var index = 0; index < 3; index++)
        {
            var start = triangle[index];
            var end = triangle[(index + 1) % 3];
            if (!plane.TryIntersectEdge(start, end, out var hit))
                continue;

            if (first is null)
                first = hit;
            else if (QuantizedPoint.From(hit) != QuantizedPoint.From(first.Value))
            {
                if (second is null)
                    second = hit;
                else if (QuantizedPoint.From(hit) != QuantizedPoint.From(second.Value))
                    return false; // More than two distinct crossings means degenerate input.
            }
        }

        // A triangle that only touches the plane at one vertex, or lies entirely on one side,
        // produces no segment.
        if (first is null || second is null)
            return false;

        segment = UndirectedEdge.From(first.Value, second.Value);
        return !segment.IsDegenerate;
    }

    /// <summary>
    /// Pulls the last unused edge and walks the chain through shared quantized endpoints until it
    /// returns to the start key. Each loop ends up with its first point repeated at the end, and
    /// that repeat is then removed.
    /// </summary>
    private static List<List<ViewPointMm>> StitchLoops(
        IReadOnlyList<UndirectedEdge> edges)
    {
        var unused = new List<UndirectedEdge>(edges);
        var loops = new List<List<ViewPointMm>>();

        while (unused.Count > 0)
        {
            var first = unused[^1];
            unused.RemoveAt(unused.Count - 1);
            var loop = new List<ViewPointMm> { first.A, first.B };
            var current = first.BKey;
            var currentPoint = first.B;
            var start = first.AKey;
            var closed = true;

            // Exact key matching is tried first. If it fails, the loop closes by distance when it
            // is already near its start, and otherwise the nearest endpoint within tolerance
            // continues it.
            while (closed && current != start)
            {
                closed = TryExtendExactly(unused, loop, ref current, ref currentPoint);
                if (!closed)
                {
                    // Distance stitch is only a fallback for tiny numeric duplicates. The exact topology
                    // pass has already consumed every normal quantized edge shared by two triangles.
                    if (loop.Count >= 3 && Distance(currentPoint, first.A) <= CapStitchToleranceMm)
                    {
                        loop.Add(first.A);
                        current = start;
                        break;
                    }

                    closed = TryExtendWithinTolerance(unused, loop, ref current, ref currentPoint);
                }
            }

            // A loop that never returns to its start, or that has fewer than three distinct
            // vertices once the repeat is counted, throws. Open slices therefore never become
            // faces.
            if (current != start || loop.Count < 4)
            {
                throw new InvalidOperationException(
                    "ViewGeometryBuilder: cannot synthesize a closed cap where the mesh crosses the display volume. Extraction must not return incomplete occupancy.");
            }

            loop.RemoveAt(loop.Count - 1);
            loops.Add(loop);
        }

        return loops;
    }

    private static bool TryExtendExactly(
        List<UndirectedEdge> unused,
        List<ViewPointMm> loop,
        ref QuantizedPoint current,
        ref ViewPointMm currentPoint)
    {
        // Scans from the end and takes the first unused edge with an endpoint equal to current.
        // The edge is consumed and the walk moves to its other endpoint.
        for (var index = unused.Count - 1; index >= 0; index--)
        {
            var edge = unused[index];
            if (edge.AKey == current)
            {
                loop.Add(edge.B);
                current = edge.BKey;
                currentPoint = edge.B;
            }
            else if (edge.BKey == current)
            {
                loop.Add(edge.A);
                current = edge.AKey;
                currentPoint = edge.A;
            }
            else
            {
                continue;
            }

            unused.RemoveAt(index);
            return true;
        }

        return false;
    }

    private static bool TryExtendWithinTolerance(
        List<UndirectedEdge> unused,
        List<ViewPointMm> loop,
        ref QuantizedPoint current,
        ref ViewPointMm currentPoint)
    {
        // Picks the unused endpoint closest to currentPoint within CapStitchToleranceMm, with
        // later candidates winning ties. The walk then moves to the opposite end of that edge.
        var bestIndex = -1;
        var bestFromB = false;
        var bestDistance = CapStitchToleranceMm;
        for (var index = 0; index < unused.Count; index++)
        {
            var candidateA = Distance(currentPoint, unused[index].A);
            // A match at endpoint A means the walk continues to endpoint B.
            if (candidateA <= bestDistance)
            {
                bestIndex = index;
                bestFromB = true;
                bestDistance = candidateA;
            }

            var candidateB = Distance(currentPoint, unused[index].B);
            if (candidateB <= bestDistance)
            {
                bestIndex = index;
                bestFromB = false;
                bestDistance = candidateB;
            }
        }

        if (bestIndex < 0)
            return false;

        var edge = unused[bestIndex];
        unused.RemoveAt(bestIndex);
        var next = bestFromB ? edge.B : edge.A;
        loop.Add(next);
        current = bestFromB ? edge.BKey : edge.AKey;
        currentPoint = next;
        return true;
    }

    /// <summary>
    /// Full 3D distance, depth included, so points that match in XY but differ in depth are not
    /// stitched together.
    /// </summary>
    private static double Distance(ViewPointMm left, ViewPointMm right)
    {
        var x = left.X - right.X;
        var y = left.Y - right.Y;
        var depth = left.DepthMm - right.DepthMm;
        return System.Math.Sqrt(x * x + y * y + depth * depth);
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Axis 0 selects X, 1 selects Y, and any other value selects depth. Only the depth factory is
    /// used in this class.
    /// </summary>
    private readonly record struct ClipPlane(int Axis, double Position)
    {
        public static ClipPlane Depth(double position) => new(2, position);

        public double Coordinate(ViewPointMm point) => Axis switch
        {
            0 => point.X,
            1 => point.Y,
            _ => point.DepthMm
        };

        public bool TryIntersectEdge(ViewPointMm start, ViewPointMm end, out ViewPointMm hit)
        {
            hit = default;
            var startDistance = Coordinate(start) - Position;
            var endDistance = Coordinate(end) - Position;
            // An endpoint within TopologyEpsilonMm of the plane counts as on it and is returned
            // unmoved, without being snapped onto the plane.
            var startOn = System.Math.Abs(startDistance) <= TopologyEpsilonMm;
            var endOn = System.Math.Abs(endDistance) <= TopologyEpsilonMm;
            if (startOn && endOn)
                return false; // Coplanar edge; the nearest triangle interior edge supplies the cap segment.
            if (startOn)
            {
                hit = start;
                return true;
            }
            if (endOn)
            {
                hit = end;
                return true;
            }
            // Endpoints strictly on the same side have no crossing. A zero product can only come
            // from an on-plane endpoint, which is handled above.
            if (startDistance * endDistance > 0)
                return false;

            hit = Interpolate(start, end, Coordinate(start), Coordinate(end), Position);
            return true;
        }
    }

    private readonly record struct QuantizedPoint(long X, long Y, long Depth)
    {
        /// <summary>
        /// Rounds each coordinate to the nearest 1e-6 mm step. Two very close points can still get
        /// different keys if they fall on opposite sides of a rounding boundary.
        /// </summary>
        public static QuantizedPoint From(ViewPointMm point)
            => new(Quantize(point.X), Quantize(point.Y), Quantize(point.DepthMm));

        private static long Quantize(double value)
            => (long)System.Math.Round(value * QuantizePerMm);
    }

    /// <summary>Undirected segment: discovered endpoint order is not a topological fact.</summary>
    private readonly record struct UndirectedEdge(
        ViewPointMm A,
        ViewPointMm B,
        QuantizedPoint AKey,
        QuantizedPoint BKey)
    {
        /// <summary>
        /// An edge whose two ends quantize to the same key carries no usable topology.
        /// </summary>
        public bool IsDegenerate => AKey == BKey;

        /// <summary>
        /// Orders the endpoints by their keys, comparing X, then Y, then depth, so a segment found
        /// in either direction gets the same A, B and keys.
        /// </summary>
        public static UndirectedEdge From(ViewPointMm first, ViewPointMm second)
        {
            var firstKey = QuantizedPoint.From(first);
            var secondKey = QuantizedPoint.From(second);
            return Compare(firstKey, secondKey) <= 0
                ? new UndirectedEdge(first, second, firstKey, secondKey)
                : new UndirectedEdge(second, first, secondKey, firstKey);
        }

        private static int Compare(QuantizedPoint left, QuantizedPoint right)
        {
            var xComparison = left.X.CompareTo(right.X);
            if (xComparison != 0)
                return xComparison;
            var yComparison = left.Y.CompareTo(right.Y);
            return yComparison != 0 ? yComparison : left.Depth.CompareTo(right.Depth);
        }
    }
}
