/*
 * Models a rectangle in the plane that may be rotated, stored as a center, two local axis
 * directions and a half-extent along each. Three factories build one: from a line segment plus a
 * width, from points bounded along a caller-chosen axis, or from a polygon by trying each edge as
 * the axis and keeping the smallest area. Both point-based factories project every point onto the
 * local axes, take the min and max, and turn the midpoint back into world coordinates. ToAABB and
 * GetCorners both reach the four corners by adding the scaled axes to the center.
 */
namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Oriented Bounding Box defined by center, local axis directions, and half-extents.
/// </summary>
public record struct OBB(
    Point2D Center,
    Vector2D AxisX,
    Vector2D AxisY,
    double ExtentX,
    double ExtentY)
{
    /// <summary>
    /// The segment becomes the local X axis with half its length as the X extent, and half the
    /// width spans the Y axis. For start (0,0), end (4,0) and width 2, the center is (2,0) and the
    /// extents are 2 and 1.
    /// </summary>
    public static OBB FromLineAndWidth(Point2D start, Point2D end, double width)
    {
        var dir = end - start;
        var length = dir.Length;
        // A zero-length segment has no direction, so (1,0) is used, which gives a box centered on
        // start with zero X extent.
        var axisX = length > 0 ? dir.Normalize() : new Vector2D(1, 0);
        var axisY = axisX.Rotate90CCW();
        var center = start + axisX * (length / 2.0);

        return new OBB(center, axisX, axisY, length / 2.0, width / 2.0);
    }

    /// <summary>
    /// Smallest OBB aligned with the given local X axis that contains all input points.
    /// </summary>
    public static OBB CoveringPointsInAxis(IReadOnlyList<Point2D> points, Vector2D axisX)
    {
        if (points == null || points.Count == 0)
        {
            throw new ArgumentException("At least one point is required to build a covering OBB.", nameof(points));
        }

        if (axisX.Length <= 0)
        {
            throw new ArgumentException("A non-zero local axis is required to build a covering OBB.", nameof(axisX));
        }

        var localX = axisX.Normalize();
        var localY = localX.Rotate90CCW();

        // Infinite seeds let the first point set every bound.
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;

        foreach (var p in points)
        {
            // Dot products give each point's coordinates in the local frame. These are true local
            // coordinates only when localX and localY are unit length and perpendicular.
            var projX = p.X * localX.X + p.Y * localX.Y;
            var projY = p.X * localY.X + p.Y * localY.Y;

            if (projX < minX)
            {
                minX = projX;
            }

            if (projX > maxX)
            {
                maxX = projX;
            }

            if (projY < minY)
            {
                minY = projY;
            }

            if (projY > maxY)
            {
                maxY = projY;
            }
        }

        var centerX = (minX + maxX) / 2.0;
        var centerY = (minY + maxY) / 2.0;

        // The local midpoint goes back to world space as centerX·localX + centerY·localY. If
        // localY comes out as (0,1) for axis (1,0), the points (0,0), (2,0) and (2,1) give center
        // (1,0.5) and extents 1 and 0.5.
        var center = new Point2D(
            localX.X * centerX + localY.X * centerY,
            localX.Y * centerX + localY.Y * centerY);

        return new OBB(center, localX, localY, (maxX - minX) / 2.0, (maxY - minY) / 2.0);
    }

    /// <summary>
    /// Returns the world-axis rectangle around all four corners, which encloses the box only
    /// loosely when its axes are rotated.
    /// </summary>
    public Rect2D ToAABB()
    {
        var xExt = AxisX * ExtentX;
        var yExt = AxisY * ExtentY;

        var p1 = Center + xExt + yExt;
        var p2 = Center - xExt + yExt;
        var p3 = Center - xExt - yExt;
        var p4 = Center + xExt - yExt;

        var minX = System.Math.Min(System.Math.Min(p1.X, p2.X), System.Math.Min(p3.X, p4.X));
        var maxX = System.Math.Max(System.Math.Max(p1.X, p2.X), System.Math.Max(p3.X, p4.X));
        var minY = System.Math.Min(System.Math.Min(p1.Y, p2.Y), System.Math.Min(p3.Y, p4.Y));
        var maxY = System.Math.Max(System.Math.Max(p1.Y, p2.Y), System.Math.Max(p3.Y, p4.Y));

        return new Rect2D(minX, minY, maxX, maxY);
    }

    public Point2D[] GetCorners()
    {
        var xExt = AxisX * ExtentX;
        var yExt = AxisY * ExtentY;

        // Corners run +X+Y, −X+Y, −X−Y, +X−Y, so neighbouring entries share an edge, and the order
        // matches the corners used in ToAABB.
        return
        [
            Center + xExt + yExt,
            Center - xExt + yExt,
            Center - xExt - yExt,
            Center + xExt - yExt
        ];
    }

    /// <summary>
    /// Tightest-fit OBB containing the input polygon. Tries each polygon
    /// edge as the local X axis and returns the candidate with the
    /// smallest bounding-rectangle area.
    ///
    /// O(V²).
    /// </summary>
    public static OBB FromConvexPolygon(IReadOnlyList<Point2D> polygon)
    {
        if (polygon == null || polygon.Count == 0)
        {
            throw new ArgumentException("Polygon must have at least one vertex");
        }

        // A single vertex yields a zero-size box at that vertex.
        if (polygon.Count == 1)
        {
            return new OBB(polygon[0], new Vector2D(1, 0), new Vector2D(0, 1), 0, 0);
        }

        if (polygon.Count == 2)
        {
            // Two vertices are treated as a segment with a fixed width of 0.001, so the box keeps
            // a small nonzero Y extent.
            return FromLineAndWidth(polygon[0], polygon[1], 0.001);
        }

        OBB? best = null;
        var bestArea = double.PositiveInfinity;

        for (var i = 0; i < polygon.Count; i++)
        {
            var p1 = polygon[i];
            // The modulo wraps the last vertex back to the first, so the closing edge is tried as
            // well.
            var p2 = polygon[(i + 1) % polygon.Count];

            var edge = p2 - p1;
            var edgeLen = edge.Length;
            // Near-zero edges, such as repeated vertices, have no reliable direction and are
            // skipped.
            if (edgeLen <= 1e-9)
            {
                continue;
            }

            var axisX = edge.Normalize();
            var axisY = axisX.Rotate90CCW();

            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var minY = double.PositiveInfinity;
            var maxY = double.NegativeInfinity;

            foreach (var p in polygon)
            {
                var projX = p.X * axisX.X + p.Y * axisX.Y;
                var projY = p.X * axisY.X + p.Y * axisY.Y;

                if (projX < minX)
                {
                    minX = projX;
                }

                if (projX > maxX)
                {
                    maxX = projX;
                }

                if (projY < minY)
                {
                    minY = projY;
                }

                if (projY > maxY)
                {
                    maxY = projY;
                }
            }

            var extentX = (maxX - minX) / 2.0;
            var extentY = (maxY - minY) / 2.0;

            var area = (maxX - minX) * (maxY - minY);
            // The strict comparison keeps the earliest edge when areas tie, and the center is only
            // computed for a new best.
            if (area >= bestArea)
            {
                continue;
            }

            var centerX = (minX + maxX) / 2.0;
            var centerY = (minY + maxY) / 2.0;

            var center = new Point2D(
                axisX.X * centerX + axisY.X * centerY,
                axisX.Y * centerX + axisY.Y * centerY);

            bestArea = area;
            best = new OBB(center, axisX, axisY, extentX, extentY);
        }

        // best is still null only when every edge was skipped, which means all vertices coincide
        // within the tolerance. A zero-size box at the first vertex is returned then.
        return best ?? new OBB(polygon[0], new Vector2D(1, 0), new Vector2D(0, 1), 0, 0);
    }
}
