using Clipper2Lib;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Builds the drafter's <b>Attach Region</b> for a connected or automatically placed EMZ
/// symbol, in drawing <b>TARGET PAPER millimetres</b>, so the output contract
/// and both drafting styles share one frame.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ElementPlacementGeometry.OccupiedRegions"/>, when provided, is the
/// combined, collision-validated domain; otherwise the body outline is used.
/// This builder applies the style's intended inset <b>after</b> that collision
/// domain is known, clamping a too-small outer ring to its interior pole rather
/// than marking an otherwise valid symbol as failed. The drafter authors no
/// geometry.
/// </para>
/// <list type="bullet">
/// <item>
/// <b>Duct</b>: the centerline end stubs, trimmed by a length-proportional
/// amount clamped between <see cref="MinDuctEndTrimPaperMm"/> and a fraction
/// of the element's own length, so the connection nodes sit off the drawn stubs.
/// </item>
/// <item>
/// <b>Other detail bodies</b>: the included outline area with a marker Point
/// at its centroid.
/// </item>
/// </list>
/// </remarks>
public static class EmzAttachRegionBuilder
{
    /// <summary>
    /// Minimum duct end trim in TARGET PAPER millimetres, so a very short
    /// duct still leaves a usable attachment stub.
    /// </summary>
    public const double MinDuctEndTrimPaperMm = 0.5;

    /// <summary>
    /// Duct end trim as a fraction of the element's resolved centerline
    /// length, clamped to <see cref="MinDuctEndTrimPaperMm"/> below and
    /// <see cref="MaxDuctEndTrimFraction"/> above.
    /// </summary>
    public const double DuctEndTrimFraction = 0.2;

    /// <summary>Upper clamp, as a fraction of the element's own length.</summary>
    public const double MaxDuctEndTrimFraction = 0.35;

    /// <summary>Edge inset fraction for detail-body attachment rings.</summary>
    public const double NonDuctEdgeInsetFraction = 0.2;

    /// <summary>
    /// Edge inset fraction for the interior pole box of a duct's dual regions.
    /// </summary>
    public const double AutoBodyEdgeInsetFraction = 0.175;

    /// <summary>
    /// Smallest surviving outline extent, in TARGET PAPER millimetres, after
    /// the edge inset; a narrower band collapses.
    /// </summary>
    public const double MinimumInsetExtentPaperMm = 1.0;

    /// <summary>Paper lengths at or below this are treated as degenerate geometry.</summary>
    private const double DegenerateLengthPaperMm = 1e-9;

    /// <summary>
    /// Integer-coordinate scale for Clipper operations: 10000 counts per paper
    /// millimetre.
    /// </summary>
    private const double ClipperScale = 1e4;

    /// <summary>
    /// Precision, in paper millimetres, at which the watertight interior probe
    /// searches for the pole of inaccessibility. <c>0.01 mm</c> is 1 % of the
    /// 1 mm edge-clamping band: far below any visible drafting difference.
    /// </summary>
    private const double PolePrecisionPaperMm = 0.01;

    /// <summary>
    /// Builds the region for an already-placed host EMZ element.
    /// </summary>
    /// <param name="host">
    /// The host's resolved placement result. Must carry an oriented outline;
    /// every legal connected host does, and the builder falls back to the
    /// axis-aligned bounding box for one that does not.
    /// </param>
    /// <param name="frame">The PLACEMENT ↔ TARGET PAPER frame to project into.</param>
    public static EmzAttachRegion Build(
        ElementPlacementGeometry host,
        EmzDrawingFrame frame)
    {
        Guard.ThrowIfNull(host, nameof(host));
        Guard.ThrowIfNull(frame, nameof(frame));

        if (IsCenterlineDuct(host.ElementGroup))
        {
            // PrimaryExtent is a half-length along the normalised axis, so an extent of 5 gives a
            // 10-unit centreline.
            Vector2D halfCenterline = host.PrimaryAxis.Normalize() * host.PrimaryExtent;
            Point2D startPaper = frame.ToPaper(host.Center - halfCenterline);
            Point2D endPaper = frame.ToPaper(host.Center + halfCenterline);
            return BuildDuctCenterline(startPaper, endPaper);
        }

        OBB outlinePaper = ToPaper(ResolveOutlineBox(host), frame);
        return BuildInsetBox(outlinePaper, NonDuctEdgeInsetFraction);
    }

    /// <summary>
    /// Builds the automatic host's main connection target plus all interior
    /// marker Points. The first element is source-compatible with the earlier
    /// solver-site result; information text must use the second property.
    /// </summary>
    public static EmzDualAttachRegions BuildDual(
        ElementPlacementGeometry host,
        EmzDrawingFrame frame)
    {
        Guard.ThrowIfNull(host, nameof(host));
        Guard.ThrowIfNull(frame, nameof(frame));

        if (IsCenterlineDuct(host.ElementGroup))
        {
            Vector2D halfCenterline = host.PrimaryAxis.Normalize() * host.PrimaryExtent;
            Point2D startPaper = frame.ToPaper(host.Center - halfCenterline);
            Point2D endPaper = frame.ToPaper(host.Center + halfCenterline);
            EmzAttachRegion path = BuildDuctCenterline(startPaper, endPaper);
            // For ducts the secondary list holds one box inset by 17.5 %, which gives the interior
            // point a region beside the path.
            EmzAttachRegion pole = BuildInsetBox(
                ToPaper(ResolveOutlineBox(host), frame),
                AutoBodyEdgeInsetFraction);
            return new EmzDualAttachRegions(path, new[] { pole });
        }

        // Use the occupied collision domain when present; otherwise fall back
        // to the inset body outline.
        IReadOnlyList<IReadOnlyList<Point2D>>? occupiedPlacement = host.OccupiedRegions;
        // A domain whose rings all have fewer than three points yields null and falls through to
        // the outline box.
        if (occupiedPlacement != null && occupiedPlacement.Count > 0
            && BuildFromOccupiedRegions(occupiedPlacement, frame) is EmzDualAttachRegions solverSites)
        {
            return solverSites;
        }

        // The fallback carries no secondary regions.
        return new EmzDualAttachRegions(
            BuildInsetBox(
                ToPaper(ResolveOutlineBox(host), frame),
                NonDuctEdgeInsetFraction),
            Array.Empty<EmzAttachRegion>());
    }

    /// <summary>
    /// Projects the actual solved multi-ring occupied domain and builds its
    /// watertight interior pole plus absolute inward rings. A domain without
    /// any usable ring yields <c>null</c> so the caller falls back to the
    /// home outline.
    /// </summary>
    private static EmzDualAttachRegions? BuildFromOccupiedRegions(
        IReadOnlyList<IReadOnlyList<Point2D>> occupiedPlacement,
        EmzDrawingFrame frame)
    {
        var paperRings = new List<Point2D[]>(occupiedPlacement.Count);
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (IReadOnlyList<Point2D> ring in occupiedPlacement)
        {
            // Null rings and rings with fewer than three points are skipped and do not widen the
            // bounds.
            if (ring == null || ring.Count < 3)
                continue;
            var projected = new Point2D[ring.Count];
            for (int i = 0; i < ring.Count; i++)
            {
                Point2D p = frame.ToPaper(ring[i]);
                projected[i] = p;
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            paperRings.Add(projected);
        }
        if (paperRings.Count == 0)
            return null;

        (Point2D pole, double clearance) = FindPoleOfInaccessibility(
            paperRings, minX, minY, maxX, maxY, PolePrecisionPaperMm);
        // The primary region is always the pole point, even when no inset rings follow.
        var primary = new EmzPointAttachRegion(ToWire(pole));

        double boundsExtent = Math.Min(maxX - minX, maxY - minY);
        // The inset is the smaller of 20 % of the narrower bounds extent and 65 % of the pole
        // clearance, so the pole still sits 35 % of its clearance inside after the shrink.
        // Example: bounds of 10 × 4 mm with a clearance of 1.5 mm give min(0.8, 0.975) = 0.8 mm.
        double insetPaper = Math.Min(NonDuctEdgeInsetFraction * boundsExtent, 0.65 * clearance);
        // With under 0.0001 mm of inset or clearance no ring would survive the shrink, so only the
        // pole is returned.
        if (insetPaper <= 0.0001 || clearance <= 0.0001)
            return new EmzDualAttachRegions(primary, Array.Empty<EmzAttachRegion>());

        var clipperSubject = new Paths64(paperRings.Count);
        foreach (Point2D[] ring in paperRings)
        {
            // Coordinates are rounded to the nearest count, which is 0.0001 mm.
            var path = new Path64(ring.Length);
            for (int i = 0; i < ring.Length; i++)
                path.Add(new Point64(
                    Math.Round(ring[i].X * ClipperScale),
                    Math.Round(ring[i].Y * ClipperScale)));
            clipperSubject.Add(path);
        }
        // The even-odd union merges the rings. The negative offset of insetPaper times 10000
        // counts then moves every edge inward, so 0.3 mm becomes -3000 counts. Miter joins keep
        // corners square, with a limit of 2 on corner spikes. Any piece narrower than twice the
        // inset vanishes.
        Paths64 unionedPaper = Clipper.InflatePaths(Clipper.Union(clipperSubject, FillRule.EvenOdd), -(insetPaper * ClipperScale), JoinType.Miter, EndType.Polygon, 2.0);
        Paths64 unionedPieces = SplitAtHoles(unionedPaper);
        var secondary = new List<EmzAttachRegion>();
        foreach (Path64 raw in unionedPieces)
        {
            if (raw.Count < 3)
                continue;
            var ring = new Point2D[raw.Count];
            double rMinX = double.PositiveInfinity, rMinY = double.PositiveInfinity;
            double rMaxX = double.NegativeInfinity, rMaxY = double.NegativeInfinity;
            for (int i = 0; i < raw.Count; i++)
            {
                // Counts are divided back to paper millimetres.
                Point2D p = new Point2D(raw[i].X / ClipperScale, raw[i].Y / ClipperScale);
                ring[i] = p;
                if (p.X < rMinX) rMinX = p.X;
                if (p.Y < rMinY) rMinY = p.Y;
                if (p.X > rMaxX) rMaxX = p.X;
                if (p.Y > rMaxY) rMaxY = p.Y;
            }
            // Negative (hole) and near-zero rings are not attach regions.
            if (SignedArea(ring) <= 0.0001)
                continue;

            // Every piece that contains the shared pole reuses it, so the primary point and that
            // piece agree. Other pieces get their own pole.
            Point2D regionPole = PointInRingsEvenOdd(pole, new[] { ring })
                ? pole
                : FindPoleOfInaccessibility(
                    new[] { ring }, rMinX, rMinY, rMaxX, rMaxY,
                    PolePrecisionPaperMm).pole;
            secondary.Add(new EmzPolygonAttachRegion(
                Array.ConvertAll(ring, ToWire), ToWire(regionPole)));
        }
        return new EmzDualAttachRegions(primary, secondary);
    }

    /// <summary>
    /// Cuts a region that has holes into vertical strips at the holes' horizontal
    /// midpoints and drops every strip piece that encloses a hole piece.
    /// </summary>
    private static Paths64 SplitAtHoles(Paths64 region)
    {
        // In Clipper2 a negative area marks a hole ring. A region without holes passes through
        // unchanged.
        var holes = region.FindAll(p => Clipper.Area(p) < 0);
        if (holes.Count == 0)
            return region;

        Rect64 bounds = Clipper.GetBounds(region);
        // Cut positions run from one count left of the bounds to one count right, plus one cut
        // through each hole's horizontal midpoint, so each hole meets a strip edge.
        var xs = new List<long> { bounds.left - 1 };
        foreach (Path64 hole in holes)
        {
            Rect64 hole_bounds = Clipper.GetBounds(hole);
            xs.Add(hole_bounds.left + (hole_bounds.right - hole_bounds.left) / 2);
        }
        xs.Add(bounds.right + 1);
        xs.Sort();

        var regular = new Paths64();
        var pieceHoles = new Paths64();
        for (int i = 0; i + 1 < xs.Count; i++)
        {
            // Holes that share a midpoint produce duplicate cut positions, and the zero-width
            // strips between them are skipped.
            if (xs[i + 1] <= xs[i])
                continue;
            // Each strip is padded one count above and below the bounds so it covers the region's
            // full height.
            var cut = new Paths64
            {
                Clipper.MakePath(new long[]
                {
                    xs[i], bounds.top - 1, xs[i + 1], bounds.top - 1,
                    xs[i + 1], bounds.bottom + 1, xs[i], bounds.bottom + 1
                })
            };
            // NonZero fill makes the winding of the strip rectangle irrelevant.
            foreach (Path64 piece in Clipper.Intersect(region, cut, FillRule.NonZero))
            {
                (Clipper.Area(piece) < 0 ? pieceHoles : regular).Add(piece);
            }
        }
        // A hole piece survives only when a strip holds a whole hole. Any regular piece enclosing
        // that hole's first vertex is dropped rather than returned with a gap.
        regular.RemoveAll(piece => pieceHoles.Exists(
            h => Clipper.PointInPolygon(h[0], piece) == PointInPolygonResult.IsInside));
        return regular;
    }

    /// <summary>
    /// Finds the point inside <paramref name="rings"/> that maximizes its
    /// distance to the nearest ring edge — the watertight interior point the
    /// region is built to provide. This is the discrete pole-of-inaccessibility
    /// search: grid cells are refined, best-first, while their optimistic
    /// distance bound still exceeds the best interior sample found. Internal
    /// so the algebra is tested against exact, hand-computable layouts.
    /// </summary>
    /// <param name="rings">Paper rings; the first is the outer, the rest holes.</param>
    /// <param name="precision">Target precision in the same paper units.</param>
    internal static (Point2D pole, double clearance) FindPoleOfInaccessibility(
        IReadOnlyList<Point2D[]> rings,
        double minX, double minY, double maxX, double maxY,
        double precision)
    {
        double width = maxX - minX;
        double height = maxY - minY;
        // The first square cells have the side of the narrower extent and tile the bounds from the
        // min corner. For bounds of 10 × 4 mm that gives three 4 mm cells centred at x = 2, 6 and
        // 10, the last reaching past the bounds.
        double cell0 = Math.Min(width, height);
        // Zero width or height leaves nothing to search. The bounds centre is returned with zero
        // clearance, and the caller then builds no inset rings.
        if (cell0 <= DegenerateLengthPaperMm)
            return (new Point2D((minX + maxX) * 0.5, (minY + maxY) * 0.5), 0);

        var best = new Point2D((minX + maxX) * 0.5, (minY + maxY) * 0.5);
        // The bounds centre seeds the incumbent, so the result is never worse than that point.
        double bestDist = SignedDistanceToRings(best, rings);

        var queue = new PriorityQueue<(double cx, double cy, double half, double dist, double maxDist), (double neg, double cx, double cy)>();

        void EnqueueCell(double cx, double cy, double half)
        {
            var p = new Point2D(cx, cy);
            double dist = SignedDistanceToRings(p, rings);
            // Ties within tolerance prefer the smaller x, then the smaller y.
            double maxPossible = dist + half * Math.Sqrt(2.0);
            if (dist > bestDist + DegenerateLengthPaperMm ||
                (Math.Abs(dist - bestDist) <= DegenerateLengthPaperMm &&
                    (cx < best.X - DegenerateLengthPaperMm ||
                        (Math.Abs(cx - best.X) <= DegenerateLengthPaperMm && cy < best.Y))))
            {
                bestDist = dist;
                best = p;
            }
            // maxPossible adds the half-diagonal, which is the farthest any point of the cell lies
            // from its centre, so it bounds every distance inside the cell. The queue pops the
            // smallest priority, so negating the bound pops the most promising cell first. Equal
            // bounds pop by smaller x, then smaller y.
            queue.Enqueue((cx, cy, half, dist, maxPossible), (-maxPossible, cx, cy));
        }

        double initialHalf = cell0 * 0.5;
        for (double x = minX; x < maxX; x += cell0)
            for (double y = minY; y < maxY; y += cell0)
                EnqueueCell(x + initialHalf, y + initialHalf, initialHalf);

        int visited = 0;
        // The 8000-dequeue cap limits the work on complex outlines. When it is reached, the result
        // may be coarser than the requested precision.
        while (queue.Count > 0 && visited++ < 8000)
        {
            var cell = queue.Dequeue();
            // Best-first order guarantees no later cell can beat the incumbent.
            if (cell.maxDist - bestDist <= precision)
                break;
            double childHalf = cell.half * 0.5;
            // A cell is no longer split once a child's half-side is at most a quarter of the
            // precision, which is 0.0025 mm at the default.
            if (childHalf <= precision * 0.25)
                continue;
            EnqueueCell(cell.cx - childHalf, cell.cy - childHalf, childHalf);
            EnqueueCell(cell.cx + childHalf, cell.cy - childHalf, childHalf);
            EnqueueCell(cell.cx - childHalf, cell.cy + childHalf, childHalf);
            EnqueueCell(cell.cx + childHalf, cell.cy + childHalf, childHalf);
        }

        // When no sample fell inside the rings the signed distance is negative, so the clearance
        // is reported as zero.
        return (best, Math.Max(0, bestDist));
    }

    /// <summary>
    /// Point-in-region test across all of the region's rings using even-odd
    /// crossing parity: each edge crossed by a ray to the right flips the
    /// result, so a point inside a hole ring counts as outside.
    /// </summary>
    internal static bool PointInRingsEvenOdd(Point2D p, IReadOnlyList<Point2D[]> rings)
    {
        bool inside = false;
        // Parity carries across rings, so hole rings and overlaps between rings cancel rather than
        // add.
        foreach (Point2D[] ring in rings)
        {
            int j = ring.Length - 1;
            for (int i = 0; i < ring.Length; j = i++)
            {
                Point2D a = ring[i], b = ring[j];
                // The half-open test counts an edge only when it straddles the point's y.
                // Horizontal edges are skipped, a shared vertex is counted once, and the division
                // below never divides by zero.
                if ((a.Y > p.Y) != (b.Y > p.Y))
                {
                    double atY = a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (p.X < atY)
                        inside = !inside;
                }
            }
        }
        return inside;
    }

    /// <summary>
    /// Signed distance to the nearest ring edge, positive inside and negative
    /// outside so the search prefers points genuinely inside the region.
    /// </summary>
    private static double SignedDistanceToRings(Point2D p, IReadOnlyList<Point2D[]> rings)
    {
        // Squared distances are compared, and only the minimum is rooted.
        double best = double.PositiveInfinity;
        foreach (Point2D[] ring in rings)
        {
            int j = ring.Length - 1;
            for (int i = 0; i < ring.Length; j = i++)
            {
                double d2 = PointToSegmentDistSq(p, ring[j], ring[i]);
                if (d2 < best)
                    best = d2;
            }
        }
        double d = Math.Sqrt(best);
        return PointInRingsEvenOdd(p, rings) ? d : -d;
    }

    private static double PointToSegmentDistSq(Point2D p, Point2D a, Point2D b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double lenSq = vx * vx + vy * vy;
        // A zero-length edge is measured as its start point.
        double t = lenSq > 1e-18
            ? FrameworkCompatibility.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lenSq, 0.0, 1.0)
            : 0.0;
        double dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Element groups serialized as centerline <b>paths</b>: duct trunks and
    /// duct accessories. All other bodies are never path-style.
    /// </summary>
    public static bool IsCenterlineDuct(ElementGroup group) =>
        group == ElementGroup.Duct || group == ElementGroup.DuctAccessory;

    /// <summary>
    /// Builds the end-stub Segment of a duct, trimmed from both ends by a
    /// length-proportional trim clamped between <see cref="MinDuctEndTrimPaperMm"/>
    /// and <see cref="MaxDuctEndTrimFraction"/> of the length, with the marker
    /// Point at the centerline midpoint.
    /// </summary>
    public static EmzAttachRegion BuildDuctCenterline(Point2D startPaper, Point2D endPaper)
    {
        Vector2D delta = endPaper - startPaper;
        double lengthPaper = delta.Length;
        var markerPaper = new Point2D((startPaper.X + endPaper.X) * 0.5, (startPaper.Y + endPaper.Y) * 0.5);
        if (lengthPaper <= DegenerateLengthPaperMm)
        {
            // A degenerate centerline collapses to its midpoint marker Point.
            return new EmzPointAttachRegion(ToWire(markerPaper));
        }

        // The trim is 20 % of the length, at least 0.5 mm, but never more than 35 %, so the two
        // trims never meet at the midpoint. Examples: 10 mm gives 2 mm trims and a 6 mm segment, 2
        // mm gives 0.5 mm trims, and 1 mm gives 0.35 mm trims that leave 0.3 mm.
        double trimPaper = Math.Min(
            Math.Max(MinDuctEndTrimPaperMm, DuctEndTrimFraction * lengthPaper),
            MaxDuctEndTrimFraction * lengthPaper);
        Vector2D unit = delta / lengthPaper;
        Point2D trimmedStart = startPaper + unit * trimPaper;
        Point2D trimmedEnd = endPaper - unit * trimPaper;
        return new EmzSegmentAttachRegion(ToWire(trimmedStart), ToWire(trimmedEnd), ToWire(markerPaper));
    }

    /// <summary>
    /// Builds the inset Area of a non-centerline element: the included outline
    /// shrunk by <paramref name="edgeInsetFraction"/> of each full outline
    /// extent, with a marker Point at the outline's own centroid.
    /// </summary>
    public static EmzAttachRegion BuildInsetBox(OBB outlinePaper, double edgeInsetFraction = NonDuctEdgeInsetFraction)
    {
        // ExtentX and ExtentY are half-extents, so scaling them by 1 − 2f moves each side in by f
        // of the full extent. At f = 0.2 a 10 × 4 mm outline (halves 5 and 2) becomes 6 × 2.4 mm.
        // At f = 0.175 the scale is 0.65.
        double inset = 1.0 - 2.0 * edgeInsetFraction;
        double halfX = Math.Max(0, outlinePaper.ExtentX) * inset;
        double halfY = Math.Max(0, outlinePaper.ExtentY) * inset;
        // Each check is made on the full inset width. The 1e-9 mm slack keeps a width that rounds
        // to just under 1 mm from counting as degenerate. A fraction above 0.5 makes the halves
        // negative, which always counts as degenerate.
        bool degenerateX = 2.0 * halfX + DegenerateLengthPaperMm < MinimumInsetExtentPaperMm;
        bool degenerateY = 2.0 * halfY + DegenerateLengthPaperMm < MinimumInsetExtentPaperMm;

        Point2D center = outlinePaper.Center;

        if (degenerateX && degenerateY)
        {
            // Every remaining band is below the 1 mm minimum drafting width —
            // collapse to the element's marker Point.
            return new EmzPointAttachRegion(ToWire(center));
        }

        if (degenerateX || degenerateY)
        {
            // One remaining short band: a Segment line across the long axis.
            Vector2D span = degenerateX ? outlinePaper.AxisY * halfY : outlinePaper.AxisX * halfX;
            return new EmzSegmentAttachRegion(
                ToWire(center - span),
                ToWire(center + span),
                DefaultPoint: ToWire(center));
        }

        Vector2D axisX = outlinePaper.AxisX * halfX;
        Vector2D axisY = outlinePaper.AxisY * halfY;
        var ring = new Point2D[]
        {
            center - axisX - axisY,
            center + axisX - axisY,
            center + axisX + axisY,
            center - axisX + axisY,
        };
        // Emit the Area counter-clockwise.
        if (SignedArea(ring) < 0)
            Array.Reverse(ring);
        return new EmzPolygonAttachRegion(
            Array.ConvertAll(ring, ToWire),
            DefaultPoint: ToWire(center));
    }

    /// <summary>
    /// The body outline to inset: the oriented layout box when the placement
    /// step carries one, otherwise a box from the primary axis, otherwise the
    /// axis-aligned bounding box.
    /// </summary>
    internal static OBB ResolveOutlineBox(ElementPlacementGeometry host)
    {
        if (host.OrientedBox is { } box)
            return box;

        Vector2D axis = host.PrimaryAxis.Normalize();
        // The length check rules out a zero axis. The second axis is the first turned 90°
        // counter-clockwise, and both extents must be positive for this box to be used.
        if (axis.Length > 0 && host.PrimaryExtent > 0 && host.SecondaryExtent > 0)
        {
            return new OBB(
                host.Center,
                new Vector2D(axis.X, axis.Y),
                new Vector2D(-axis.Y, axis.X),
                host.PrimaryExtent,
                host.SecondaryExtent);
        }

        // Width and height are halved to match the OBB's half-extents.
        Rect2D bounds = host.BoundingBox;
        return new OBB(
            bounds.Center,
            new Vector2D(1, 0),
            new Vector2D(0, 1),
            bounds.Width * 0.5,
            bounds.Height * 0.5);
    }

    /// <summary>
    /// Axes are normalised again after projection so a scaling frame cannot stretch them. Extents
    /// go through the length conversion instead.
    /// </summary>
    internal static OBB ToPaper(OBB placementBox, EmzDrawingFrame frame) =>
        new(
            frame.ToPaper(placementBox.Center),
            frame.ToPaper(placementBox.AxisX).Normalize(),
            frame.ToPaper(placementBox.AxisY).Normalize(),
            frame.ToPaperLength(placementBox.ExtentX),
            frame.ToPaperLength(placementBox.ExtentY));

    internal static EmzPoint ToWire(Point2D point) => new(point.X, point.Y);

    /// <summary>
    /// Shoelace signed area of a closed ring; positive for counter-clockwise
    /// winding in the mathematical (y-up) sense used throughout placement.
    /// </summary>
    private static double SignedArea(Point2D[] ring)
    {
        double area = 0;
        for (int i = 0; i < ring.Length; i++)
        {
            Point2D a = ring[i];
            Point2D b = ring[(i + 1) % ring.Length];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area * 0.5;
    }
}
