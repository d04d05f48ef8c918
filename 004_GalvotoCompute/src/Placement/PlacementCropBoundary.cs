/*
 * Represents a crop region as one or more closed counter-clockwise loops and answers placement
 * queries against it. FromRect, FromPolygon and FromLoops validate their input, reverse clockwise
 * loops based on the shoelace signed area, and pass the result to the private constructor. The
 * constructor copies the loops, picks the largest-area loop as Polygon and computes bounds over
 * all loops. ContainsFootprint and Overlaps test every loop, while ErodeBy shrinks only the
 * largest loop by a footprint through repeated half-plane clipping. The shared Uncropped instance
 * has no loops: containment and overlap return true, and erosion returns no vertices.
 */
namespace Galvoto.Compute.Placement;

using Galvoto.Compute.Placement.Math;

/// <summary>
/// Closed CCW crop region in assembly/world XY coordinates.
///
/// Loops are normalized to counter-clockwise orientation so that they are the
/// sole geometry consumed by candidate erosion and full-footprint validity.
/// Uncropped boundaries materialize no loops.
/// </summary>
public sealed class PlacementCropBoundary {
    /// <summary>
    /// Shared instance built with the uncropped flag, so the constructor skips the three-vertex
    /// validation that an empty loop list would otherwise fail.
    /// </summary>
    public static PlacementCropBoundary Uncropped { get; } =
        new PlacementCropBoundary(true, Array.Empty<IReadOnlyList<Point2D>>());

    /// <summary>
    /// Threshold for degenerate values: doubled polygon area, near-zero clip directions and
    /// near-parallel intersection denominators.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Slack used in clipping inside-tests and to skip edges too short to give a stable normal.
    /// </summary>
    private const double ClipToleranceMm = 1e-6;
    /// <summary>
    /// Stays null for the uncropped case, so callers can tell "no crop" apart from an empty
    /// rectangle.
    /// </summary>
    private readonly Rect2D? bounds;

    private PlacementCropBoundary(
        bool isUncropped,
        IReadOnlyList<IReadOnlyList<Point2D>> loops) {
        IsUncropped = isUncropped;
        // Each loop is copied to an array and wrapped read-only, so later changes to the caller's
        // lists cannot alter this boundary.
        Loops = new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<Point2D>>(
            loops.Select(static loop =>
                (IReadOnlyList<Point2D>)new System.Collections.ObjectModel.ReadOnlyCollection<Point2D>(
                    loop.ToArray())).ToArray());
        if (IsUncropped) {
            Polygon =
                new System.Collections.ObjectModel.ReadOnlyCollection<Point2D>(
                    Array.Empty<Point2D>());
            bounds = null;
        } else {
            // Only cropped instances are validated; the factories already filter or reject short
            // loops, so this guards direct constructor use.
            if (Loops.Count == 0 || Loops.Any(static loop => loop.Count < 3)) {
                throw new ArgumentException(
                    "A crop boundary requires at least three vertices.",
                    nameof(loops));
            }
            // OrderByDescending is stable, so when two loops have equal absolute area, the one
            // earlier in input order becomes Polygon.
            Polygon = Loops.OrderByDescending(
                static loop => System.Math.Abs(SignedArea(loop))).First();
            // Bounds cover every loop, not just Polygon, so they enclose all disjoint regions.
            double minX = Loops.Min(static loop => loop.Min(static point => point.X));
            double minY = Loops.Min(static loop => loop.Min(static point => point.Y));
            double maxX = Loops.Max(static loop => loop.Max(static point => point.X));
            double maxY = Loops.Max(static loop => loop.Max(static point => point.Y));
            bounds = new Rect2D(minX, minY, maxX, maxY);
        }
    }

    public bool IsUncropped { get; }
    public IReadOnlyList<IReadOnlyList<Point2D>> Loops { get; }
    public IReadOnlyList<Point2D> Polygon { get; }
    public Rect2D? Bounds => bounds;

    /// <summary>
    /// True only for a single four-point loop whose vertices all lie on the
    /// corners of its axis-aligned bounds.
    /// </summary>
    public bool IsAxisAlignedRectangle {
        get {
            // The pattern match fails for multiple loops, a loop of any size other than four, or
            // missing bounds, which covers the uncropped case.
            if (Loops is not { Count: 1 } loops ||
                loops[0] is not { Count: 4 } loop ||
                Bounds is not { } box) {
                return false;
            }
            // Each vertex must match a bounds X and a bounds Y within 0.001. For example, a loop
            // (0,0),(10,0),(10,5),(0,5) with bounds 0..10 by 0..5 passes, but a rotated square
            // fails because its vertices sit on edge midpoints.
            return loop.All(point =>
                (Near(point.X, box.MinX) || Near(point.X, box.MaxX)) &&
                (Near(point.Y, box.MinY) || Near(point.Y, box.MaxY)));
        }
    }

    private static bool Near(double a, double b) => System.Math.Abs(a - b) <= 0.001;

    public static PlacementCropBoundary FromRect(Rect2D boundary) {
        // Only negative sizes are rejected here; a zero-width or zero-height rectangle passes and
        // is then rejected by FromPolygon's non-zero-area check.
        if (boundary.Width < 0 || boundary.Height < 0) {
            throw new ArgumentException(
                "Crop boundary must have non-negative width and height.",
                nameof(boundary));
        }

        // Corners are listed in counter-clockwise order, so FromPolygon's reversal step leaves
        // them unchanged.
        return FromPolygon([
            new Point2D(boundary.MinX, boundary.MinY),
            new Point2D(boundary.MaxX, boundary.MinY),
            new Point2D(boundary.MaxX, boundary.MaxY),
            new Point2D(boundary.MinX, boundary.MaxY),
        ]);
    }

    public static PlacementCropBoundary FromPolygon(
        IReadOnlyList<Point2D> polygon) {
        if (polygon is null) {
            throw new ArgumentNullException(nameof(polygon));
        }
        if (polygon.Count < 3) {
            throw new ArgumentException(
                "A crop boundary requires at least three vertices.",
                nameof(polygon));
        }

        Point2D[] counterClockwise = polygon.ToArray();
        // Epsilon is compared against twice the signed area. For example, the unit square
        // (0,0),(1,0),(1,1),(0,1) gives a signed area of 1 and a doubled area of 2.
        double doubledArea = SignedArea(counterClockwise) * 2.0;
        if (System.Math.Abs(doubledArea) <= Epsilon) {
            throw new ArgumentException(
                "Crop boundary polygon must have non-zero area.",
                nameof(polygon));
        }
        // A negative area means clockwise input; reversing the copied array makes it
        // counter-clockwise without touching the caller's list.
        if (doubledArea < 0) {
            Array.Reverse(counterClockwise);
        }

        return new PlacementCropBoundary(false, new[] {
            (IReadOnlyList<Point2D>)counterClockwise,
        });
    }

    /// <summary>
    /// Unlike FromPolygon, invalid loops are dropped rather than rejected, and an exception is
    /// thrown only when no loop with area remains.
    /// </summary>
    public static PlacementCropBoundary FromLoops(
        IReadOnlyList<IReadOnlyList<Point2D>> loops) {
        if (loops == null) {
            throw new ArgumentNullException(nameof(loops));
        }

        var oriented = new List<IReadOnlyList<Point2D>>(loops.Count);
        foreach (IReadOnlyList<Point2D> loop in loops) {
            // Null loops, loops with fewer than three vertices and zero-area loops are skipped
            // silently, so the stored loop count can be smaller than the input count.
            if (loop == null || loop.Count < 3) {
                continue;
            }
            Point2D[] ccw = loop.ToArray();
            double area = SignedArea(ccw) * 2.0;
            if (System.Math.Abs(area) <= Epsilon) {
                continue;
            }
            if (area < 0) {
                Array.Reverse(ccw);
            }
            oriented.Add(ccw);
        }
        if (oriented.Count == 0) {
            throw new ArgumentException(
                "A crop boundary requires at least one region with area.",
                nameof(loops));
        }
        return new PlacementCropBoundary(false, oriented);
    }

    public bool ContainsFootprint(TagFootprint2D footprint) {
        if (IsUncropped) {
            return true;
        }

        // Only one region must fully contain the tag; disjoint pieces
        // cannot jointly provide valid placement locations for it.
        foreach (IReadOnlyList<Point2D> region in Loops) {
            bool inside = true;
            // Only the footprint's corners are tested, and all of them must lie in the same region
            // for that region to accept the footprint.
            foreach (Point2D corner in footprint.Corners) {
                if (!PolygonUnion2D.ContainsPoint(
                    [region],
                    corner)) {
                    inside = false;
                    break;
                }
            }
            if (inside) {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when any closed crop region overlaps the closed rectangle.</summary>
    public bool Overlaps(Rect2D rect) {
        if (IsUncropped) {
            return true;
        }
        foreach (IReadOnlyList<Point2D> region in Loops) {
            // First pass: any loop edge that crosses or lies inside the rectangle counts as
            // overlap, and the modulo index closes the loop back to vertex 0.
            for (int current = 0; current < region.Count; current++) {
                if (SegmentTouchesRect(
                    region[current],
                    region[(current + 1) % region.Count],
                    rect)) {
                    return true;
                }
            }
            // If no edge touches, the rectangle is either wholly inside the loop or wholly outside
            // it, so testing a single corner decides which.
            if (PolygonUnion2D.ContainsPoint(
                [region],
                new Point2D(rect.MinX, rect.MinY))) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Liang-Barsky clipping of segment a to b, parameterized as t in 0..1, against the four
    /// rectangle sides; enter and exit narrow the t range that lies inside.
    /// </summary>
    private static bool SegmentTouchesRect(Point2D a, Point2D b, Rect2D rect) {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double enter = 0.0;
        double exit = 1.0;
        // p is the direction component along a side's outward normal and q is the distance from a
        // to that side. A negative p means the segment enters across the side and a positive p
        // means it exits. A near-zero p means the segment runs parallel to the side, so it
        // survives only if a is on the inner side within tolerance.
        bool Clip(double p, double q) {
            if (System.Math.Abs(p) < Epsilon) {
                return q >= -ClipToleranceMm;
            }
            double ratio = q / p;
            if (p < 0) enter = System.Math.Max(enter, ratio);
            else exit = System.Math.Min(exit, ratio);
            return enter <= exit;
        }
        // The calls must run in this order with short-circuiting, because each one narrows the
        // shared enter and exit values. For example, (-5,1) to (5,1) against 0..2 by 0..2 gives
        // enter 0.5 and exit 0.7, so it touches.
        return Clip(-dx, a.X - rect.MinX)
            && Clip(dx, rect.MaxX - a.X)
            && Clip(-dy, a.Y - rect.MinY)
            && Clip(dy, rect.MaxY - a.Y);
    }

    /// <summary>
    /// Erodes the largest crop loop by the centered member footprint through
    /// half-plane intersections, one per boundary edge.
    ///
    /// Algorithm: for the CCW loop, each edge i contributes the half-plane
    /// H_i = { p : dot(nᵢ, p) >= ρᵢ } where nᵢ is the inward normal of edge i
    /// and ρᵢ is the edge's projection less the footprint's minimum projection.
    /// Each half-plane is clipped in order by Sutherland-Hodgman, one plane
    /// pass per input edge. Returns no vertices when uncropped or when fewer
    /// than three vertices remain.
    /// </summary>
    public IReadOnlyList<Point2D> ErodeBy(IReadOnlyList<Point2D> centeredMemberFootprint) {
        // Null is rejected before the uncropped shortcut, but a footprint with fewer than three
        // vertices is rejected only for cropped instances.
        if (centeredMemberFootprint == null) {
            throw new ArgumentNullException(nameof(centeredMemberFootprint));
        }
        if (IsUncropped) {
            return Array.Empty<Point2D>();
        }
        if (centeredMemberFootprint.Count < 3) {
            throw new ArgumentException(
                "Crop erosion requires a member footprint with at least three vertices.",
                nameof(centeredMemberFootprint));
        }

        List<Point2D> result = [.. Polygon];
        // Clipping stops early once the working polygon is empty, since further half-planes cannot
        // add vertices.
        for (int index = 0; index < Polygon.Count && result.Count > 0; index++) {
            Point2D edgeStart = Polygon[index];
            Vector2D edge = Polygon[(index + 1) % Polygon.Count] - edgeStart;
            double edgeLength = edge.Length;
            // Edges shorter than the tolerance are skipped, since normalizing them would give an
            // unreliable direction.
            if (edgeLength <= ClipToleranceMm) {
                continue;
            }
            // Rotating a counter-clockwise edge left gives its inward unit normal. For example,
            // the edge (0,0) to (10,0) gives the normal (0,1).
            var inwardNormal = new Vector2D(-edge.Y / edgeLength, edge.X / edgeLength);
            double minimumProjection = Dot(inwardNormal, edgeStart);
            double footprintMinimum = centeredMemberFootprint.Min(point =>
                Dot(inwardNormal, point));
            // For a square footprint centered at the origin with half-size 2, the footprint
            // minimum is -2. Along the edge above (projection 0) the distance is 2, so only points
            // with y >= 2 are kept.
            double halfPlaneDistance = minimumProjection - footprintMinimum;
            result = ClipAgainstHalfPlane(result, inwardNormal, halfPlaneDistance);
        }

        // Clipping can collapse the region to a point or segment; anything short of a polygon is
        // reported as no valid area.
        return result.Count >= 3 ? result : Array.Empty<Point2D>();
    }

    private static List<Point2D> ClipAgainstHalfPlane(
        IReadOnlyList<Point2D> polygon,
        Vector2D normal,
        double minimumProjection) {
        // Capacity of count plus two allows for the intersection points one clip can add.
        var output = new List<Point2D>(polygon.Count + 2);
        if (polygon.Count == 0) {
            return output;
        }

        // Starting from the last vertex makes the first iteration handle the closing edge, so
        // every edge of the loop is clipped.
        Point2D previous = polygon[^1];
        // The tolerance keeps vertices lying on the clip line, or slightly outside it, instead of
        // dropping them.
        bool previousInside = Dot(normal, previous) >= minimumProjection - ClipToleranceMm;
        foreach (Point2D current in polygon) {
            bool currentInside = Dot(normal, current) >= minimumProjection - ClipToleranceMm;
            // Sutherland-Hodgman cases: an edge entering the half-plane adds the crossing and then
            // the vertex, an edge staying inside adds the vertex, and an edge leaving adds only
            // the crossing.
            if (currentInside) {
                if (!previousInside) {
                    output.Add(Intersect(
                        previous,
                        current,
                        normal,
                        minimumProjection));
                }
                output.Add(current);
            } else if (previousInside) {
                output.Add(Intersect(
                    previous,
                    current,
                    normal,
                    minimumProjection));
            }
            previous = current;
            previousInside = currentInside;
        }
        return output;
    }

    private static Point2D Intersect(
        Point2D a,
        Point2D b,
        Vector2D normal,
        double minimumProjection) {
        Vector2D segment = b - a;
        double denominator = Dot(normal, segment);
        // A near-parallel edge has no usable crossing, so its start point is returned.
        if (System.Math.Abs(denominator) <= Epsilon) {
            return a;
        }

        double ratio = (minimumProjection - Dot(normal, a)) / denominator;
        // The tolerance in the inside test can classify an endpoint as inside while it is slightly
        // beyond the line, so the ratio can fall just outside 0..1; clamping keeps the point on
        // the segment.
        ratio = FrameworkCompatibility.Clamp(ratio, 0.0, 1.0);
        return a + (segment * ratio);
    }

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise loops and negative for clockwise ones, and
    /// the modulo pairs the last vertex with the first.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2D> polygon) {
        double sum = 0.0;
        for (int i = 0; i < polygon.Count; i++) {
            Point2D current = polygon[i];
            Point2D next = polygon[(i + 1) % polygon.Count];
            sum += (current.X * next.Y) - (next.X * current.Y);
        }
        return sum / 2.0;
    }

    private static double Dot(Vector2D vector, Point2D point) =>
        (vector.X * point.X) + (vector.Y * point.Y);

    private static double Dot(Vector2D vector, Vector2D other) =>
        (vector.X * other.X) + (vector.Y * other.Y);
}
