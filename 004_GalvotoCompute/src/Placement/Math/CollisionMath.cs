/*
 * Answers placement geometry questions for axis-aligned rectangles, oriented boxes and convex
 * polygons: whether they overlap, how much area two rectangles share, how far a point is from a
 * box, and which minimum translation vector separates two shapes. The overlap tests use the
 * separating axis method. They project each shape's corners onto candidate axes and compare the
 * intervals through IsSeparated, so overlaps within the 0.5 mm contact tolerance count as
 * touching. The MTV variants keep the axis with the smallest interval overlap and flip it so the
 * vector pushes the first argument away from the second. InflateConvexPolygon pads a polygon
 * outward with mitred or rounded corners and falls back to a padded rectangle for degenerate
 * input.
 */
namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Collision, overlap, and distance primitives for placement.
/// </summary>
public static class CollisionMath
{
    /// <summary>
    /// Shared by IsSeparated and the rectangle MTV: shapes must reach more than this far into each
    /// other along every tested axis to count as intersecting.
    /// </summary>
    private const double ContactToleranceMm = 0.5;
    /// <summary>
    /// A mitred corner is kept only while its tip lies within this multiple of the padding from the
    /// original vertex; a 90° corner's tip sits at about 1.41 × padding and passes.
    /// </summary>
    private const double MiterLimit = 4;
    /// <summary>
    /// A vertex closer than this to the previously kept vertex is dropped before inflation, and so
    /// is a trailing vertex this close to the first.
    /// </summary>
    private const double DuplicateVertexToleranceMm = 1e-6;
    /// <summary>
    /// Scaled by the square of the larger bounding-box side so the degenerate test does not depend
    /// on size: a 100 mm extent gives a threshold area of 1e-8 mm².
    /// </summary>
    private const double DegenerateAreaRelativeTolerance = 1e-12;

    /// <summary>
    /// Expresses the rectangle as an OBB with world X/Y axes and half its width and height as
    /// extents, so OBB-based routines can take it.
    /// </summary>
    public static OBB ToObb(Rect2D rect)
    {
        return new OBB(
            rect.Center,
            new Vector2D(1, 0),
            new Vector2D(0, 1),
            rect.Width / 2,
            rect.Height / 2);
    }

    /// <summary>
    /// Exact conservative SAT overlap between an AABB and OBB.
    /// </summary>
    public static bool Intersects(Rect2D aabb, OBB obb)
    {
        // Each axis is scaled by its extent here, so the corners land on the box only when AxisX
        // and AxisY are unit vectors.
        var ex = obb.AxisX * obb.ExtentX;
        var ey = obb.AxisY * obb.ExtentY;
        var c0 = obb.Center + ex + ey;
        var c1 = obb.Center - ex + ey;
        var c2 = obb.Center - ex - ey;
        var c3 = obb.Center + ex - ey;

        // Four axes decide overlap between two rectangles: the AABB's edge normals (world X and Y)
        // and the OBB's two axes; the && chain stops at the first separating axis.
        return
            IsOverlappingOnAxis(aabb, c0, c1, c2, c3, new Vector2D(1, 0)) &&
            IsOverlappingOnAxis(aabb, c0, c1, c2, c3, new Vector2D(0, 1)) &&
            IsOverlappingOnAxis(aabb, c0, c1, c2, c3, obb.AxisX) &&
            IsOverlappingOnAxis(aabb, c0, c1, c2, c3, obb.AxisY);
    }

    /// <summary>
    /// Takes the four OBB corners as separate points, so no corner array is built for this test.
    /// </summary>
    private static bool IsOverlappingOnAxis(
        Rect2D aabb,
        Point2D c0,
        Point2D c1,
        Point2D c2,
        Point2D c3,
        Vector2D axis)
    {
        var (minA, maxA) = ProjectCorners(aabb, axis);
        var (minB, maxB) = Project(c0, c1, c2, c3, axis);
        return !IsSeparated(minA, maxA, minB, maxB);
    }

    /// <summary>
    /// Array overload used by the AABB/polygon test; ProjectCorners supplies the rectangle's
    /// interval.
    /// </summary>
    private static bool IsOverlappingOnAxis(Rect2D aabb, Point2D[] cornersB, Vector2D axis)
    {
        var (minA, maxA) = ProjectCorners(aabb, axis);
        var (minB, maxB) = Project(cornersB, axis);
        return !IsSeparated(minA, maxA, minB, maxB);
    }

    private static (double Min, double Max) ProjectCorners(Rect2D aabb, Vector2D axis)
    {
        return Project(
            new Point2D(aabb.MinX, aabb.MinY),
            new Point2D(aabb.MaxX, aabb.MinY),
            new Point2D(aabb.MaxX, aabb.MaxY),
            new Point2D(aabb.MinX, aabb.MaxY),
            axis);
    }

    private static (double Min, double Max) Project(
        Point2D c0,
        Point2D c1,
        Point2D c2,
        Point2D c3,
        Vector2D axis)
    {
        // Starting from the extreme doubles means the first corner replaces both bounds.
        double min = double.MaxValue, max = double.MinValue;
        void Accumulate(Point2D corner)
        {
            double projection = corner.X * axis.X + corner.Y * axis.Y;
            if (projection < min) min = projection;
            if (projection > max) max = projection;
        }

        Accumulate(c0);
        Accumulate(c1);
        Accumulate(c2);
        Accumulate(c3);
        return (min, max);
    }

    /// <summary>
    /// Exact conservative SAT overlap between an AABB and convex polygon.
    /// </summary>
    public static bool Intersects(Rect2D aabb, Point2D[] convexPolygon)
    {
        // World X and Y cover the rectangle's own edge normals, and the loop adds one normal per
        // polygon edge. An empty polygon projects to (MaxValue, MinValue), which IsSeparated
        // reports as separated, so the result is false.
        if (!IsOverlappingOnAxis(aabb, convexPolygon, new Vector2D(1, 0)))
            return false;
        if (!IsOverlappingOnAxis(aabb, convexPolygon, new Vector2D(0, 1)))
            return false;

        for (int i = 0; i < convexPolygon.Length; i++)
        {
            var a = convexPolygon[i];
            var b = convexPolygon[(i + 1) % convexPolygon.Length];
            var edge = b - a;
            double edgeLength = edge.Length;
            // Edges at most 1e-9 long come from repeated vertices and are skipped, since the unit
            // normal would divide by zero or near zero.
            if (edgeLength <= 1e-9)
                continue;

            // Unit normal of the edge. Which side it faces does not matter, because only interval
            // overlap is compared.
            var perpendicular = new Vector2D(-edge.Y / edgeLength, edge.X / edgeLength);
            if (!IsOverlappingOnAxis(aabb, convexPolygon, perpendicular))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Computes the overlap area between two AABBs.
    /// </summary>
    public static double OverlapArea(Rect2D a, Rect2D b)
    {
        // Each side is clamped to zero, so disjoint rectangles give 0 and not a negative product.
        // Example: [0,10]×[0,10] and [5,20]×[8,12] overlap 5 by 2, for an area of 10.
        double overlapWidth = System.Math.Max(0,
            System.Math.Min(a.MaxX, b.MaxX) - System.Math.Max(a.MinX, b.MinX));
        double overlapHeight = System.Math.Max(0,
            System.Math.Min(a.MaxY, b.MaxY) - System.Math.Max(a.MinY, b.MinY));
        return overlapWidth * overlapHeight;
    }

    /// <summary>
    /// Computes the distance from a point to the nearest edge of an OBB.
    /// </summary>
    public static double DistanceToObb(Point2D point, OBB obb)
    {
        // Works in the box's frame: the point is projected on each axis, and only the amount by
        // which a projection exceeds its extent counts, so points inside or on the box return 0.
        var local = point - obb.Center;

        double projectedX = local.DotProduct(obb.AxisX);
        double projectedY = local.DotProduct(obb.AxisY);

        // Example: extents 5 and 2 with local projections 8 and 1 give dx 3 and dy 0, so the
        // distance is 3.
        double dx = System.Math.Max(0, System.Math.Abs(projectedX) - obb.ExtentX);
        double dy = System.Math.Max(0, System.Math.Abs(projectedY) - obb.ExtentY);

        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool IsOverlappingOnAxis(Point2D[] cornersA, Point2D[] cornersB, Vector2D axis)
    {
        var (minA, maxA) = Project(cornersA, axis);
        var (minB, maxB) = Project(cornersB, axis);
        return !IsSeparated(minA, maxA, minB, maxB);
    }

    /// <summary>
    /// Computes the Minimum Translation Vector to push a Rect2D out of an OBB.
    /// Returns tuple (isOverlapping, mtv). If not overlapping, returns false and null.
    /// </summary>
    public static (bool Intersects, Vector2D? Mtv) IntersectsWithMTV(Rect2D aabb, OBB obb)
    {
        // The rectangle's two axes and the OBB's two are tested; any separating axis ends with
        // (false, null), otherwise the axis with the smallest overlap is kept, and the strict <
        // keeps the earlier axis on ties.
        var axesAABB = new[] { new Vector2D(1, 0), new Vector2D(0, 1) };
        var axesOBB = new[] { obb.AxisX, obb.AxisY };

        var cornersA = new[]
        {
            new Point2D(aabb.MinX, aabb.MinY),
            new Point2D(aabb.MaxX, aabb.MinY),
            new Point2D(aabb.MaxX, aabb.MaxY),
            new Point2D(aabb.MinX, aabb.MaxY)
        };

        var cornersB = obb.GetCorners();

        double minOverlap = double.MaxValue;
        Vector2D mtvAxis = default;

        foreach (var axis in axesAABB.Concat(axesOBB))
        {
            var (minA, maxA) = Project(cornersA, axis);
            var (minB, maxB) = Project(cornersB, axis);

            if (IsSeparated(minA, maxA, minB, maxB))
                return (false, null);

            double overlap = System.Math.Min(maxA, maxB) - System.Math.Max(minA, minB);
            if (overlap < minOverlap)
            {
                minOverlap = overlap;
                mtvAxis = axis;
            }
        }

        // The axis is flipped when it points from the rectangle toward the OBB centre, so the
        // vector pushes the rectangle away from the OBB; when the dot product is 0 the axis keeps
        // its sign.
        var centerRect = aabb.Center;
        var centerObb = new Point2D(obb.Center.X, obb.Center.Y);
        double dotProduct = (centerObb.X - centerRect.X) * mtvAxis.X +
                            (centerObb.Y - centerRect.Y) * mtvAxis.Y;

        if (dotProduct > 0)
            mtvAxis = new Vector2D(-mtvAxis.X, -mtvAxis.Y);

        return (true, new Vector2D(mtvAxis.X * minOverlap, mtvAxis.Y * minOverlap));
    }

    /// <summary>
    /// Computes SAT overlap and minimum translation vector between two oriented boxes.
    /// The returned vector pushes obstacle A away from obstacle B.
    /// </summary>
    public static (bool Intersects, Vector2D? Mtv) IntersectsWithMTV(OBB a, OBB b)
    {
        // Same minimum-overlap search as the rectangle overload, with both boxes' axes as
        // candidates; ties keep the earlier axis in this list.
        var axes = new[] { a.AxisX, a.AxisY, b.AxisX, b.AxisY };
        var cornersA = a.GetCorners();
        var cornersB = b.GetCorners();

        double minOverlap = double.MaxValue;
        Vector2D mtvAxis = default;

        foreach (var axis in axes)
        {
            var (minA, maxA) = Project(cornersA, axis);
            var (minB, maxB) = Project(cornersB, axis);

            if (IsSeparated(minA, maxA, minB, maxB))
                return (false, null);

            double overlap = System.Math.Min(maxA, maxB) - System.Math.Max(minA, minB);
            if (overlap < minOverlap)
            {
                minOverlap = overlap;
                mtvAxis = axis;
            }
        }

        // Flipping when the axis points from A toward B makes the vector push A away from B.
        double dotProduct = (b.Center.X - a.Center.X) * mtvAxis.X +
                            (b.Center.Y - a.Center.Y) * mtvAxis.Y;
        if (dotProduct > 0)
            mtvAxis = new Vector2D(-mtvAxis.X, -mtvAxis.Y);

        return (true, new Vector2D(
            mtvAxis.X * minOverlap,
            mtvAxis.Y * minOverlap));
    }

    /// <summary>
    /// Pushes the OBB away from the polygon. It tests the OBB's two axes, then each polygon edge
    /// normal, and returns (false, null) at the first separating axis. TryUpdateMinimumOverlap
    /// carries the smallest overlap and its axis through.
    /// </summary>
    public static (bool Intersects, Vector2D? Mtv) IntersectsWithMTV(OBB obb, Point2D[] convexPolygon)
    {
        var obbCorners = obb.GetCorners();
        double minOverlap = double.MaxValue;
        Vector2D mtvAxis = default;

        if (!TryUpdateMinimumOverlap(obbCorners, convexPolygon, obb.AxisX, ref minOverlap, ref mtvAxis))
            return (false, null);
        if (!TryUpdateMinimumOverlap(obbCorners, convexPolygon, obb.AxisY, ref minOverlap, ref mtvAxis))
            return (false, null);

        for (int i = 0; i < convexPolygon.Length; i++)
        {
            var a = convexPolygon[i];
            var edge = convexPolygon[(i + 1) % convexPolygon.Length] - a;
            double edgeLength = edge.Length;
            if (edgeLength <= 1e-9)
                continue;

            var perpendicular = new Vector2D(-edge.Y / edgeLength, edge.X / edgeLength);
            if (!TryUpdateMinimumOverlap(obbCorners, convexPolygon, perpendicular, ref minOverlap, ref mtvAxis))
                return (false, null);
        }

        // The direction is judged against the average of the polygon's vertices, and the axis is
        // flipped when it points from the OBB centre toward that point.
        var polygonCentroid = ComputeCentroid(convexPolygon);
        double dotProduct = (polygonCentroid.X - obb.Center.X) * mtvAxis.X +
                            (polygonCentroid.Y - obb.Center.Y) * mtvAxis.Y;
        if (dotProduct > 0)
            mtvAxis = new Vector2D(-mtvAxis.X, -mtvAxis.Y);

        return (true, new Vector2D(
            mtvAxis.X * minOverlap,
            mtvAxis.Y * minOverlap));
    }

    public static (bool Intersects, Vector2D? Mtv) IntersectsWithMTV(Rect2D a, Rect2D b)
    {
        // Both X and Y overlaps must exceed 0.5 mm. The push runs along the axis with the smaller
        // overlap, ties go to Y, and the sign moves a away from b. Example: a = [0,10]×[0,10] and
        // b = [8,20]×[2,6] overlap 2 in X and 4 in Y; a's centre X 5 lies left of b's 14, so the
        // MTV is (-2, 0).
        double overlapMinX = System.Math.Min(a.MaxX, b.MaxX) - System.Math.Max(a.MinX, b.MinX);
        double overlapMinY = System.Math.Min(a.MaxY, b.MaxY) - System.Math.Max(a.MinY, b.MinY);

        if (overlapMinX <= ContactToleranceMm || overlapMinY <= ContactToleranceMm)
            return (false, null);

        Vector2D mtv;
        if (overlapMinX < overlapMinY)
        {
            // When the centres coincide on the chosen axis the push is positive.
            double sign = (a.Center.X < b.Center.X) ? -1 : 1;
            mtv = new Vector2D(sign * overlapMinX, 0);
        }
        else
        {
            double sign = (a.Center.Y < b.Center.Y) ? -1 : 1;
            mtv = new Vector2D(0, sign * overlapMinY);
        }

        return (true, mtv);
    }

    /// <summary>
    /// An empty array returns (MaxValue, MinValue), an inverted interval that IsSeparated treats as
    /// separated.
    /// </summary>
    private static (double Min, double Max) Project(Point2D[] corners, Vector2D axis)
    {
        double min = double.MaxValue, max = double.MinValue;
        foreach (var corner in corners)
        {
            double projection = corner.X * axis.X + corner.Y * axis.Y;
            if (projection < min) min = projection;
            if (projection > max) max = projection;
        }

        return (min, max);
    }

    /// <summary>
    /// Returns false on a separating axis. Otherwise it replaces the best axis only when this
    /// overlap is strictly smaller, so the first of equal overlaps wins.
    /// </summary>
    private static bool TryUpdateMinimumOverlap(
        Point2D[] cornersA,
        Point2D[] cornersB,
        Vector2D axis,
        ref double minOverlap,
        ref Vector2D mtvAxis)
    {
        var (minA, maxA) = Project(cornersA, axis);
        var (minB, maxB) = Project(cornersB, axis);

        if (IsSeparated(minA, maxA, minB, maxB))
            return false;

        double overlap = System.Math.Min(maxA, maxB) - System.Math.Max(minA, minB);
        if (overlap < minOverlap)
        {
            minOverlap = overlap;
            mtvAxis = axis;
        }

        return true;
    }

    /// <summary>
    /// Plain average of the vertices, not the area centroid. An empty array would divide by zero,
    /// but its one caller reaches it only after axis tests that an empty polygon cannot pass.
    /// </summary>
    private static Point2D ComputeCentroid(Point2D[] polygon)
    {
        double sumX = 0;
        double sumY = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            sumX += polygon[i].X;
            sumY += polygon[i].Y;
        }

        return new Point2D(sumX / polygon.Length, sumY / polygon.Length);
    }

    /// <summary>
    /// Uniformly inflates a convex closed polygon with miter limiting and safe
    /// fallback handling for collinear or degenerate vertices.
    /// </summary>
    public static Point2D[] InflateConvexPolygon(IReadOnlyList<Point2D> polygon, double padding)
    {
        // Non-positive padding returns a copy of the input as given, without removing duplicates.
        if (padding <= 0)
            return polygon.ToArray();

        var vertices = RemoveConsecutiveDuplicates(polygon);
        // Fewer than three distinct vertices or near-zero area leave no dependable edge normals,
        // so the shape is padded as a rectangle around its longest span.
        if (vertices.Length < 3 || IsDegenerate(vertices))
            return InflateDegenerate(vertices, padding);

        // The winding sign picks which side of each edge is outward; a zero sign cannot reach here
        // because IsDegenerate has already diverted zero-area rings.
        double orientationSign = System.Math.Sign(ComputeSignedArea(vertices));
        // Capacity is only a starting size, since a rounded corner adds up to two points for one
        // vertex.
        var result = new List<Point2D>(vertices.Length + 2);

        for (int i = 0; i < vertices.Length; i++)
        {
            var previous = vertices[(i - 1 + vertices.Length) % vertices.Length];
            var current = vertices[i];
            var next = vertices[(i + 1) % vertices.Length];

            var incoming = (current - previous).Normalize();
            var outgoing = (next - current).Normalize();
            var incomingNormal = OutwardNormal(incoming, orientationSign);
            var outgoingNormal = OutwardNormal(outgoing, orientationSign);

            // Offsetting the incoming and outgoing edges by padding along their outward normals
            // and intersecting the two lines gives the mitred corner. A collinear vertex gives
            // parallel lines with no intersection and goes to AppendRoundedCorner, which then
            // emits the single point current + normal × padding.
            var incomingOffset = current + incomingNormal * padding;
            var outgoingOffset = current + outgoingNormal * padding;
            Point2D intersection;
            if (TryIntersectLines(incomingOffset, incoming, outgoingOffset, outgoing, out intersection))
            {
                double miterDistance = (intersection - current).Length;
                // The tip lies padding / cos(θ/2) from the vertex, where θ is the angle between
                // the normals; it stays within 4 × padding until θ exceeds about 151°.
                if (miterDistance <= padding * MiterLimit)
                {
                    result.Add(intersection);
                    continue;
                }
            }

            AppendRoundedCorner(result, current, incomingNormal, outgoingNormal, padding);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Replaces an over-long miter with one or two points placed at mid-step angles and radius
    /// padding / cos(step/2). This makes each new edge tangent to the padding circle around the
    /// corner.
    /// </summary>
    private static void AppendRoundedCorner(
        List<Point2D> result,
        Point2D corner,
        Vector2D incomingNormal,
        Vector2D outgoingNormal,
        double padding)
    {
        double cosine = incomingNormal.DotProduct(outgoingNormal);
        double angle = System.Math.Acos(cosine < -1 ? -1 : (cosine > 1 ? 1 : cosine));
        // The value is an angle, 2·acos(0.25) or about 151°, the largest turn whose miter stays
        // within 4 × padding; acos caps the angle at 180°, so steps is 1 or 2. Example: a 170°
        // turn gives two 85° steps, with points at 42.5° and 127.5° from the incoming normal at
        // about 1.36 × padding.
        double maxArcChordError = 2 * System.Math.Acos(0.25);
        int steps = System.Math.Max(1, (int)System.Math.Ceiling(angle / maxArcChordError));
        double stepAngle = angle / steps;
        double arcRadius = padding / System.Math.Cos(stepAngle / 2);
        // The sign of the cross product of the two normals makes the rotation turn from the
        // incoming normal toward the outgoing one.
        double rotationDirection = incomingNormal.X * outgoingNormal.Y - incomingNormal.Y * outgoingNormal.X >= 0 ? 1 : -1;

        for (int step = 0; step < steps; step++)
        {
            double rotation = rotationDirection * (stepAngle * step + stepAngle / 2);
            double sine = System.Math.Sin(rotation);
            double cos = System.Math.Cos(rotation);
            var normal = new Vector2D(
                incomingNormal.X * cos - incomingNormal.Y * sine,
                incomingNormal.X * sine + incomingNormal.Y * cos);
            result.Add(corner + normal * arcRadius);
        }
    }

    /// <summary>
    /// Pads a point set without usable area. The span along the line from the first vertex to the
    /// vertex farthest from it is extended by padding at both ends and widened by padding on both
    /// sides. Example: (0,0), (10,0), (5,0) with padding 2 give the rectangle [-2,12]×[-2,2].
    /// </summary>
    private static Point2D[] InflateDegenerate(Point2D[] vertices, double padding)
    {
        if (vertices.Length == 0)
            return Array.Empty<Point2D>();

        var origin = vertices[0];
        var farthest = origin;
        double farthestDistance = 0;
        foreach (var vertex in vertices)
        {
            double distance = (vertex - origin).Length;
            if (distance > farthestDistance)
            {
                farthestDistance = distance;
                farthest = vertex;
            }
        }

        var axis = (farthest - origin).Normalize();
        // A non-positive axis length yields a square of side 2 × padding centred on the first
        // vertex.
        if (axis.Length <= 0)
            return new[]
            {
                new Point2D(origin.X - padding, origin.Y - padding),
                new Point2D(origin.X + padding, origin.Y - padding),
                new Point2D(origin.X + padding, origin.Y + padding),
                new Point2D(origin.X - padding, origin.Y + padding)
            };

        double minProjection = double.MaxValue;
        double maxProjection = double.MinValue;
        foreach (var vertex in vertices)
        {
            double projection = (vertex - origin).DotProduct(axis);
            minProjection = System.Math.Min(minProjection, projection);
            maxProjection = System.Math.Max(maxProjection, projection);
        }

        var normal = axis.Rotate90CCW();
        var start = origin + axis * (minProjection - padding);
        var end = origin + axis * (maxProjection + padding);
        return new[]
        {
            start - normal * padding,
            end - normal * padding,
            end + normal * padding,
            start + normal * padding
        };
    }

    /// <summary>
    /// The absolute area is compared with a tolerance scaled by the squared larger bounding-box
    /// side, so the test behaves the same for small and large shapes.
    /// </summary>
    private static bool IsDegenerate(Point2D[] polygon)
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var point in polygon)
        {
            minX = System.Math.Min(minX, point.X);
            minY = System.Math.Min(minY, point.Y);
            maxX = System.Math.Max(maxX, point.X);
            maxY = System.Math.Max(maxY, point.Y);
        }

        double extent = System.Math.Max(maxX - minX, maxY - minY);
        return System.Math.Abs(ComputeSignedArea(polygon)) <= extent * extent * DegenerateAreaRelativeTolerance;
    }

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise vertex order, negative for clockwise.
    /// </summary>
    private static double ComputeSignedArea(Point2D[] polygon)
    {
        double area = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Length];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area / 2;
    }

    /// <summary>
    /// A positive winding sign uses Rotate90CW and any other sign uses Rotate90CCW;
    /// InflateConvexPolygon relies on this pairing to offset edges away from the interior.
    /// </summary>
    private static Vector2D OutwardNormal(Vector2D edgeDirection, double orientationSign)
    {
        return orientationSign >= 0
            ? edgeDirection.Rotate90CW()
            : edgeDirection.Rotate90CCW();
    }

    /// <summary>
    /// Drops each point within 1e-6 mm of the last kept point, then trims trailing points that
    /// repeat the first, so a ring given with its start repeated at the end becomes open. Example:
    /// (0,0), (1,0), (1,1), (0,0) leaves three vertices.
    /// </summary>
    private static Point2D[] RemoveConsecutiveDuplicates(IReadOnlyList<Point2D> polygon)
    {
        var result = new List<Point2D>(polygon.Count);
        foreach (var point in polygon)
        {
            if (result.Count > 0 && (point - result[result.Count - 1]).Length <= DuplicateVertexToleranceMm)
                continue;
            result.Add(point);
        }

        while (result.Count > 1 &&
            (result[result.Count - 1] - result[0]).Length <= DuplicateVertexToleranceMm)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result.ToArray();
    }

    private static bool TryIntersectLines(
        Point2D aPoint,
        Vector2D aDirection,
        Point2D bPoint,
        Vector2D bDirection,
        out Point2D intersection)
    {
        // Solves aPoint + t·aDirection = bPoint + s·bDirection by crossing both sides with
        // bDirection, which gives t = Cross(bPoint − aPoint, bDirection) / Cross(aDirection,
        // bDirection). A near-zero denominator means the lines are parallel and have no single
        // intersection.
        double denominator = Cross(aDirection, bDirection);
        if (System.Math.Abs(denominator) <= 1e-9)
        {
            intersection = default;
            return false;
        }

        double parameter = Cross(bPoint - aPoint, bDirection) / denominator;
        intersection = aPoint + aDirection * parameter;
        return true;
    }

    private static double Cross(Vector2D a, Vector2D b)
        => a.X * b.Y - a.Y * b.X;

    private static bool IsSeparated(double minA, double maxA, double minB, double maxB)
    {
        // Projections that overlap by no more than the contact tolerance count
        // as touching rather than intersecting.
        return minA >= maxB - ContactToleranceMm || minB >= maxA - ContactToleranceMm;
    }
}
