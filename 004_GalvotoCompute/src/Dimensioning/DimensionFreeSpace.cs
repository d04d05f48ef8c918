/*
 * Works in a grid frame of (station, signed offset) coordinates. Find projects the reference span
 * onto the grid, collects the station ranges where line-blocking obstacles would touch the
 * dimension line, and keeps their complement as the line's free ranges. It then builds a convex
 * domain of admissible text centers and inflates each nearby obstacle into a rectangle of
 * forbidden centers. SweepText cuts every free range into slabs at rectangle edges and emits the
 * gaps as convex regions, using the two Clip overloads one half-plane at a time. Scratch lists and
 * arrays are per-thread statics cleared on each call, so results are copied out before returning.
 */
using System.Runtime.CompilerServices;
using Galvoto.Compute.Placement.Math;
namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Free space for placing a dimension along a grid corridor. Obstacles that block lines suppress
/// station intervals; the remaining intervals are swept against the inflated text obstacles, which
/// yields the free text-center regions as convex polygons in the grid's (station, signed offset) frame.
/// </summary>
public static class DimensionFreeSpace
{
    /// <summary>
    /// Tolerance below which slab widths, gaps, station overlaps, slopes and areas count as empty.
    /// </summary>
    private const double Epsilon = 1e-08;
    /// <summary>
    /// Extra margin added on top of the profile clearance in every inflation, including
    /// QueryBounds.
    /// </summary>
    internal const double ContactGuardMm = 0.5;
    /// <summary>
    /// Per-thread scratch buffers, so concurrent calls on different threads never share them; each
    /// is cleared at use, and the arrays only grow and are written back after doubling.
    /// </summary>
    [ThreadStatic] private static List<(double Left, double Right)>? t_lineIntervals;
    [ThreadStatic] private static List<DimensionAvoidanceObstacle>? t_lineBlockers;
    [ThreadStatic] private static List<DimensionAvoidanceObstacle>? t_textBlockers;
    [ThreadStatic] private static Rect2D[]? t_textRects;
    [ThreadStatic] private static Rect2D[]? t_sweepRects;
    [ThreadStatic] private static double[]? t_sweepKeys;
    [ThreadStatic] private static List<(double Station, int Index, bool Opens)>? t_events;
    [ThreadStatic] private static List<int>? t_active;

    /// <summary>
    /// Annotation boxes, line segments and text block both the line and the text; every other kind
    /// except grid lines blocks only the text, as Find shows.
    /// </summary>
    internal static bool BlocksLines(DimensionObstacleKind kind) =>
        kind is DimensionObstacleKind.AnnotationBox
            or DimensionObstacleKind.LineSegment
            or DimensionObstacleKind.Text;

    /// <summary>
    /// The plan rectangle spanning the reference and grid extents, inflated by the clearance, the
    /// contact guard and the larger of the text reach and the line reach.
    /// </summary>
    public static Rect2D QueryBounds(DimensionCorridorSpan span, DimensionSearchProfile profile)
    {
        var reference = Rect2D.FromPoints(span.ReferenceStartMm, span.ReferenceEndMm);
        var grid = Rect2D.FromPoints(span.GridStartMm, span.GridEndMm);
        var frame = new Rect2D(
            Math.Min(reference.MinX, grid.MinX), Math.Min(reference.MinY, grid.MinY),
            Math.Max(reference.MaxX, grid.MaxX), Math.Max(reference.MaxY, grid.MaxY));
        // Example: clearance 1, text rise 2, height 3, length 10, line half-width 0.25 and end
        // extension 2 give a reach of max(2 + 6.5, 2.25) = 8.5, so the frame grows by 1 + 0.5 +
        // 8.5 = 10 on every side.
        return frame.Inflate(
            profile.ClearanceMm + ContactGuardMm + Math.Max(
                profile.TextRiseMm + (profile.TextHeightMm + profile.TextLengthMm) / 2,
                profile.LineHalfWidthMm + profile.LineEndExtensionMm));
    }

    /// <summary>
    /// Free space over a corridor: the station ranges left free for the dimension line, the ranges
    /// suppressed by line blockers, the free text-center regions, and the obstacles that blocked the
    /// line and the text. <paramref name="crop"/> restricts only the text domain.
    /// </summary>
    public static DimensionFreeSpaceResult Find(
        DimensionCorridorSpan span, DimensionGridFrame grid, Rect2D? crop,
        DimensionSearchProfile profile, IReadOnlyList<DimensionAvoidanceObstacle> obstacles)
    {
        // Both reference ends are mapped into the grid frame and ordered by station, so s0 <= s1
        // below.
        var start = grid.Project(span.ReferenceStartMm);
        var end = grid.Project(span.ReferenceEndMm);
        if (start.StationMm > end.StationMm) (start, end) = (end, start);
        var s0 = start.StationMm;
        var s1 = end.StationMm;
        // side is the sign of the reference offset at the low-station end, with zero counted as
        // positive; near and far below mirror offsets by it so the reference side is always
        // positive.
        var side = start.SignedOffsetMm < 0 ? -1 : 1;
        // slope is the change of reference offset per millimetre of station, so the reference lies
        // at offset start + slope·(s − s0).
        var slope = (end.SignedOffsetMm - start.SignedOffsetMm) / (s1 - s0);
        // Each reach is a profile half-size plus the clearance and the contact guard; as the rect
        // below shows, textRadius inflates obstacles along station and textHalfLength along
        // offset.
        var textRadius = profile.TextHeightMm / 2 + profile.ClearanceMm + ContactGuardMm;
        var textHalfLength = profile.TextLengthMm / 2 + profile.ClearanceMm + ContactGuardMm;
        var lineHalfWidth = profile.LineHalfWidthMm + profile.ClearanceMm + ContactGuardMm;
        var lineEnd = profile.LineEndExtensionMm + profile.ClearanceMm + ContactGuardMm;
        var textShift = profile.TextStationShiftMm(grid);

        var domain = BuildTextDomain(start, end, side, slope, textHalfLength, textRadius + Math.Abs(textShift), grid, crop);
        // With an empty domain no text rectangles are collected and no regions are emitted, but
        // line intervals are still computed.
        var domainBounds = domain.Count > 0 ? (Rect2D?)Bounds(domain) : null;
        var lines = t_lineIntervals ??= [];
        var lineBlockers = t_lineBlockers ??= [];
        var textBlockers = t_textBlockers ??= [];
        lines.Clear();
        lineBlockers.Clear();
        textBlockers.Clear();
        var textRects = t_textRects ??= new Rect2D[16];
        var textCount = 0;

        for (var obstacleIndex = 0; obstacleIndex < obstacles.Count; obstacleIndex++)
        {
            var obstacle = obstacles[obstacleIndex];
            // Grid lines block neither the line nor the text.
            if (obstacle.Kind == DimensionObstacleKind.GridLine) continue;
            var box = ProjectBounds(obstacle.Bounds, grid);
            if (BlocksLines(obstacle.Kind))
            {
                // Stations where the line band between the reference and the grid meets the box.
                var low = Math.Max(s0, box.MinX - lineHalfWidth);
                var high = Math.Min(s1, box.MaxX + lineHalfWidth);
                // near and far are the box's offsets in the mirrored frame; the extended line
                // covers mirrored offsets from −lineEnd to side·reference(s) + lineEnd.
                var near = side > 0 ? box.MinY : -box.MaxY;
                var far = side > 0 ? box.MaxY : -box.MinY;
                // The line reaches the box where factor·(s − s0) >= threshold; a positive factor
                // turns this into a lower station bound, a negative one into an upper bound.
                var threshold = near - lineEnd - side * start.SignedOffsetMm;
                var factor = side * slope;
                if (Math.Abs(factor) > Epsilon)
                {
                    var root = s0 + threshold / factor;
                    if (factor > 0) low = Math.Max(low, root);
                    else high = Math.Min(high, root);
                }
                // With a flat line (factor near zero) the test no longer depends on station and
                // the whole clamped range blocks only when threshold <= 0; example: reference
                // offset 10 at both ends, box near 12 and lineEnd 3 give threshold −1, so the box
                // blocks. far + lineEnd >= 0 drops boxes lying more than lineEnd beyond the grid
                // axis on the other side.
                if (far + lineEnd >= 0 && high > low
                    && (Math.Abs(factor) > Epsilon || threshold <= 0))
                {
                    lines.Add((low, high));
                    lineBlockers.Add(obstacle);
                }
            }

            if (domainBounds is not { } bounds)
            {
                continue;
            }

            // Model obstacles with a model clearance are inflated by that clearance instead of the
            // profile clearance, which textRadius and textHalfLength already contain.
            var boxRadiusW = obstacle.Kind == DimensionObstacleKind.Model
                && profile.ModelClearanceMm is { } modelClearance
                ? modelClearance - profile.ClearanceMm
                : 0;
            // rect holds the text centers whose text would overlap the box; stations move by
            // −textShift because a center at station s places the text around s + textShift.
            var rect = new Rect2D(
                box.MinX - textRadius - boxRadiusW - textShift,
                box.MinY - textHalfLength - boxRadiusW,
                box.MaxX + textRadius + boxRadiusW - textShift,
                box.MaxY + textHalfLength + boxRadiusW);

            // Only rectangles touching the domain's bounding box can affect any region.
            if (!bounds.Intersects(rect))
            {
                continue;
            }

            // The array doubles when full and is stored back in the thread-static so later calls
            // start at the larger size.
            if (textCount == textRects.Length)
            {
                Array.Resize(ref textRects, textCount * 2);
                t_textRects = textRects;
            }

            textRects[textCount++] = rect;
            textBlockers.Add(obstacle);
        }

        // Overlapping suppressed intervals are merged, and the free line ranges are what remains
        // of [s0, s1].
        var suppressed = IntervalArithmetic.MergeIntervals(lines);
        var candidate = IntervalArithmetic.ComplementInRange((s0, s1), suppressed);
        var regions = new List<DimensionTextCenterRegion>();
        if (domainBounds is { } activeBounds)
        {
            foreach (var interval in candidate)
            {
                // Each free range is swept separately, so no region crosses a suppressed interval.
                SweepText(domain, activeBounds, textRects, textCount, interval.Min, interval.Max, regions);
            }
        }

        // The scratch lists are copied because the next call on this thread clears them.
        return new DimensionFreeSpaceResult(
            candidate.Select(x => new DimensionStationRange(x.Min, x.Max)).ToArray(),
            suppressed.Select(x => new DimensionStationRange(x.Min, x.Max)).ToArray(),
            regions,
            Copy(lineBlockers),
            Copy(textBlockers));
    }

    private static IReadOnlyList<DimensionAvoidanceObstacle> Copy(List<DimensionAvoidanceObstacle> scratch) =>
        scratch.Count == 0 ? [] : scratch.ToArray();

    /// <summary>
    /// The polygon of admissible text centers: the quadrilateral between the grid axis and the
    /// reference, kept at least <paramref name="length"/> away from both, and, with a
    /// <paramref name="crop"/>, shrunk so the text extent stays inside the crop.
    /// </summary>
    private static List<DimensionGridPoint> BuildTextDomain(
        DimensionGridPoint a, DimensionGridPoint b, int side, double slope,
        double length, double width, DimensionGridFrame grid, Rect2D? crop)
    {
        // The quadrilateral rises from the grid axis at station a to a, follows the reference to b
        // and drops back to the axis.
        var polygon = new List<DimensionGridPoint>(4)
        {
            new(a.StationMm, 0),
            a,
            b,
            new(b.StationMm, 0)
        };
        // Keeps points at least length from the axis on the reference side; the next cut keeps
        // them at least length short of the reference along offset, so a band narrower than twice
        // length leaves an empty polygon.
        polygon = Clip(polygon, p => side * p.SignedOffsetMm - length);
        polygon = Clip(polygon, p => side * (a.SignedOffsetMm + slope * (p.StationMm - a.StationMm)
            - p.SignedOffsetMm) - length);
        if (crop is { } frame)
        {
            // spanX and spanY are the plan half-extents of a text box with station half-size width
            // and offset half-size length, turned with the grid; example: UnitAlong (0, 1) gives
            // spanX = length and spanY = width.
            var spanX = Math.Abs(grid.UnitAlong.X) * width + Math.Abs(grid.UnitAlong.Y) * length;
            var spanY = Math.Abs(grid.UnitAlong.Y) * width + Math.Abs(grid.UnitAlong.X) * length;
            // Each cut keeps the centers whose plan position leaves that half-extent inside the
            // crop edge.
            polygon = Clip(polygon, p => grid.ToPlan(p).X - frame.MinX - spanX);
            polygon = Clip(polygon, p => frame.MaxX - spanX - grid.ToPlan(p).X);
            polygon = Clip(polygon, p => grid.ToPlan(p).Y - frame.MinY - spanY);
            polygon = Clip(polygon, p => frame.MaxY - spanY - grid.ToPlan(p).Y);
        }

        return polygon;
    }

    // Sweeps the station range between the obstacle edges; in each slab the gaps between the
    // occupied offset ranges become free text-center regions.
    private static void SweepText(
        List<DimensionGridPoint> domain, Rect2D bounds, Rect2D[] obstacles, int obstacleCount,
        double lineLo, double lineHi, List<DimensionTextCenterRegion> output)
    {
        // Only the part of the free range inside the domain's station bounds is swept; a part
        // thinner than Epsilon yields nothing.
        var left = Math.Max(bounds.MinX, lineLo);
        var right = Math.Min(bounds.MaxX, lineHi);
        if (right - left <= Epsilon)
        {
            return;
        }

        var events = t_events ??= [];
        var active = t_active ??= [];
        events.Clear();
        active.Clear();
        // Obstacles overlapping the station range, ordered by their lower offset.
        var swept = t_sweepRects ??= new Rect2D[16];
        var sweptKeys = t_sweepKeys ??= new double[16];
        var sweptCount = 0;
        // Rectangles overlapping the range by no more than Epsilon in station are left out.
        for (var index = 0; index < obstacleCount; index++)
        {
            var overlapLeft = Math.Max(left, obstacles[index].MinX);
            if (Math.Min(right, obstacles[index].MaxX) - overlapLeft <= Epsilon)
            {
                continue;
            }

            if (sweptCount == swept.Length)
            {
                Array.Resize(ref swept, sweptCount * 2);
                Array.Resize(ref sweptKeys, sweptCount * 2);
                t_sweepRects = swept;
                t_sweepKeys = sweptKeys;
            }

            swept[sweptCount] = obstacles[index];
            sweptKeys[sweptCount++] = obstacles[index].MinY;
        }

        // Sorting keys and rects together makes the swept index order the order of lower offsets,
        // so the active list, kept sorted by index, is also sorted by MinY.
        Array.Sort(sweptKeys, swept, 0, sweptCount);
        for (var index = 0; index < sweptCount; index++)
        {
            // Events are clamped to the range, so a rectangle already open at left gets its open
            // event exactly at left.
            events.Add((Math.Max(left, swept[index].MinX), index, true));
            events.Add((Math.Min(right, swept[index].MaxX), index, false));
        }

        events.Sort((l, r) => l.Station.CompareTo(r.Station));
        var previous = left;
        var next = 0;
        // Visit closes the slab from previous to station and then applies every event at exactly
        // that station; called from the loop it always consumes at least one event, which advances
        // next.
        void Visit(double station)
        {
            if (station - previous > Epsilon)
            {
                var slab = Clip(Clip(domain, new DimensionLinear(-previous, 1, 0)),
                    new DimensionLinear(station, -1, 0));
                // Walking active rectangles upward in offset, each gap between the cursor and the
                // next lower edge becomes a region, and the cursor only rises so overlapping
                // rectangles merge; example: bounds offsets 0 to 20 with active [2, 5] and [4, 9]
                // give gaps [0, 2] and [9, 20].
                var cursor = bounds.MinY;
                foreach (var index in active)
                {
                    var item = swept[index];
                    if (item.MinY > cursor)
                    {
                        AddRegion(slab, cursor, Math.Min(bounds.MaxY, item.MinY), output);
                    }
                    cursor = Math.Max(cursor, item.MaxY);
                    if (cursor >= bounds.MaxY)
                    {
                        break;
                    }
                }

                if (cursor < bounds.MaxY)
                {
                    AddRegion(slab, cursor, bounds.MaxY, output);
                }
            }

            // Events match by exact equality; the clamping above makes stations at the range ends
            // equal to left or right exactly.
            while (next < events.Count && events[next].Station == station)
            {
                var index = events[next].Index;
                var open = events[next].Opens;
                // BinarySearch on the index-sorted list gives the insertion point for an open and
                // the entry for a close.
                var position = active.BinarySearch(index);
                if (open && position < 0) active.Insert(~position, index);
                else if (!open && position >= 0) active.RemoveAt(position);
                next++;
            }

            previous = station;
        }

        // The first visit only opens rectangles starting at left, since its slab is empty.
        Visit(left);
        while (next < events.Count)
        {
            Visit(events[next].Station);
        }

        // A last visit closes the slab after the final event when that event lies before right.
        if (previous != right)
        {
            Visit(right);
        }
    }

    private static void AddRegion(
        List<DimensionGridPoint> slab, double lo, double hi, List<DimensionTextCenterRegion> output)
    {
        if (hi - lo <= Epsilon)
        {
            return;
        }

        // The slab is cut to lo <= offset <= hi; the slab and both cuts are convex, so the region
        // is too.
        var region = Clip(Clip(slab, new DimensionLinear(-lo, 0, 1)),
            new DimensionLinear(hi, 0, -1));
        // Fewer than three vertices means the cut left nothing with area.
        if (region.Count >= 3)
        {
            // Regions without area are dropped.
            if (Math.Abs(TwiceArea(region)) <= Epsilon) return;
            output.Add(new DimensionTextCenterRegion(region));
        }
    }

    // Twice the signed area of the polygon, positive when counter-clockwise.
    internal static double TwiceArea(IReadOnlyList<DimensionGridPoint> corners)
    {
        // Fans triangles from the first corner and sums their cross products; example: the square
        // (0,0), (1,0), (1,1), (0,1) gives 1 + 1 = 2.
        var area = 0.0;
        for (var i = 1; i + 1 < corners.Count; i++)
        {
            var a = corners[0];
            var b = corners[i];
            var c = corners[i + 1];
            area += (b.StationMm - a.StationMm) * (c.SignedOffsetMm - a.SignedOffsetMm)
                - (c.StationMm - a.StationMm) * (b.SignedOffsetMm - a.SignedOffsetMm);
        }

        return area;
    }

    // One Sutherland–Hodgman half-plane in the frame's signed (s, u) coordinates.
    internal static List<DimensionGridPoint> Clip(List<DimensionGridPoint> polygon, DimensionLinear plane)
    {
        // When every vertex is on the non-negative side, or the polygon is empty, the input list
        // itself is returned uncut.
        var inside = true;
        foreach (var point in polygon)
        {
            if (plane.At(point.StationMm, point.SignedOffsetMm) < 0)
            {
                inside = false;
                break;
            }
        }

        if (inside)
        {
            return polygon;
        }

        var output = new List<DimensionGridPoint>(polygon.Count + 1);
        var previous = polygon[^1];
        var previousDistance = plane.At(previous.StationMm, previous.SignedOffsetMm);
        foreach (var current in polygon)
        {
            var currentDistance = plane.At(current.StationMm, current.SignedOffsetMm);
            // An edge crossing the plane adds its crossing point at fraction dPrev / (dPrev −
            // dCur), e.g. −2 and 6 give 0.25 along the edge; points at distance exactly zero count
            // as inside.
            if ((previousDistance < 0) != (currentDistance < 0))
            {
                var fraction = previousDistance / (previousDistance - currentDistance);
                output.Add(new DimensionGridPoint(
                    previous.StationMm + fraction * (current.StationMm - previous.StationMm),
                    previous.SignedOffsetMm + fraction
                        * (current.SignedOffsetMm - previous.SignedOffsetMm)));
            }

            if (currentDistance >= 0)
            {
                output.Add(current);
            }

            previous = current;
            previousDistance = currentDistance;
        }

        return output;
    }

    // One Sutherland–Hodgman cut against an arbitrary signed-distance function.
    internal static List<DimensionGridPoint> Clip(
        List<DimensionGridPoint> polygon, Func<DimensionGridPoint, double> signedDistance)
    {
        // Unlike the plane overload, a polygon lying wholly inside is still copied; only an empty
        // one is returned as is.
        if (polygon.Count == 0)
        {
            return polygon;
        }

        var output = new List<DimensionGridPoint>(polygon.Count + 1);
        var previous = polygon[^1];
        var previousDistance = signedDistance(previous);
        foreach (var current in polygon)
        {
            var currentDistance = signedDistance(current);
            if ((previousDistance < 0) != (currentDistance < 0))
            {
                var fraction = previousDistance / (previousDistance - currentDistance);
                output.Add(new DimensionGridPoint(
                    previous.StationMm + fraction * (current.StationMm - previous.StationMm),
                    previous.SignedOffsetMm + fraction
                        * (current.SignedOffsetMm - previous.SignedOffsetMm)));
            }

            if (currentDistance >= 0)
            {
                output.Add(current);
            }

            previous = current;
            previousDistance = currentDistance;
        }

        return output;
    }

    // The grid map is linear after removing the origin, so the image of a box is bounded by the
    // interval hull of its corners.
    internal static Rect2D ProjectBounds(Rect2D r, DimensionGridFrame grid)
    {
        // Station is (p − origin)·UnitAlong and offset is (p − origin)·(−UnitAlong.Y,
        // UnitAlong.X); each is one term in x plus one in y, so per-term min and max give the
        // exact box. Example: UnitAlong (0, 1), origin 0, box x 1..2, y 3..5 gives station 3..5
        // and offset −2..−1.
        var x = grid.UnitAlong.X;
        var y = grid.UnitAlong.Y;
        var a = r.MinX - grid.OriginMm.X;
        var b = r.MaxX - grid.OriginMm.X;
        var c = r.MinY - grid.OriginMm.Y;
        var d = r.MaxY - grid.OriginMm.Y;
        var ax = a * x;
        var bx = b * x;
        var cy = c * y;
        var dy = d * y;
        var ay = a * y;
        var by = b * y;
        var cx = c * x;
        var dx = d * x;
        return new Rect2D(
            Math.Min(ax, bx) + Math.Min(cy, dy),
            Math.Min(cx, dx) - Math.Max(ay, by),
            Math.Max(ax, bx) + Math.Max(cy, dy),
            Math.Max(cx, dx) - Math.Min(ay, by));
    }

    private static Rect2D Bounds(IReadOnlyList<DimensionGridPoint> p)
    {
        // Starting at infinities, an empty list would give an inverted box; Find calls this only
        // for a non-empty domain.
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        for (var i = 0; i < p.Count; i++)
        {
            minX = Math.Min(minX, p[i].StationMm);   // station
            maxX = Math.Max(maxX, p[i].StationMm);
            minY = Math.Min(minY, p[i].SignedOffsetMm); // signed offset
            maxY = Math.Max(maxY, p[i].SignedOffsetMm);
        }

        return new Rect2D(minX, minY, maxX, maxY);
    }
}
