/*
 * Plans section-view dimensions that tie each selected run of services to the nearest level below
 * it, and reports why other selections got no dimension. Plan works in stages. It keeps the
 * undersides no other element covers, grows connected runs from them at one height, and merges
 * runs that touch. It then drops unselected, short-duct, level-less and already dimensioned runs
 * and builds one DimensionRequest for each run left. The VisiblePiece index is shared by the
 * visible list and the claimed array, and the stages read each other's dictionaries, so they must
 * run in this order.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static class SectionDimensionPlanner
{
    public const double SameHeightToleranceMm = 2.0;
    public const double TouchingGapMm = 5.0;
    public const double OpenEndProbeMm = 5.0;
    private const double Epsilon = 0.000001;

    public static SectionDimensionPlan Plan(
        SectionDimensionInput input, double minimumDuctLengthMm)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        // ToDictionary throws if two input elements share an ElementId, so ids must be unique.
        Dictionary<long, SectionElement> byId =
            input.Elements.ToDictionary(element => element.ElementId);
        var skipped = new List<SectionDimensionSkip>();
        var visible = new List<VisiblePiece>();
        var visibleByElement = new Dictionary<long, List<VisiblePiece>>();

        foreach (var element in input.Elements.OrderBy(e => e.ElementId))
        {
            // Undersides no wider than Epsilon are dropped here, which keeps every later width
            // positive.
            var undersides = element.Undersides
                .Where(u => u.RightMm - u.LeftMm > Epsilon)
                .OrderBy(u => u.LeftMm)
                .ThenBy(u => u.RightMm)
                .ThenBy(u => u.HeightMm)
                .ToArray();
            // An element with no usable underside is skipped without a Hidden report, even when
            // selected.
            if (undersides.Length == 0) continue;
            int visibleCount = 0;
            foreach (var underside in undersides)
            {
                // A piece's Index is its position in visible, and the claimed array below is
                // indexed by it.
                if (IsHidden(element, underside, input.Elements)) continue;
                var piece = new VisiblePiece(
                    visible.Count, element.ElementId, element.Kind, underside);
                visible.Add(piece);
                if (!visibleByElement.TryGetValue(element.ElementId, out var list))
                    visibleByElement[element.ElementId] = list = [];
                list.Add(piece);
                visibleCount++;
            }
            // Only selected elements whose every underside is covered are reported as Hidden.
            if (visibleCount == 0 && input.SelectedElementIds.Contains(element.ElementId))
                skipped.Add(new SectionDimensionSkip(
                    [element.ElementId], SectionDimensionSkipReason.Hidden));
        }

        Dictionary<long, List<long>> neighbors = BuildUndirectedAdjacency(
            input.Elements, byId);
        bool[] claimed = new bool[visible.Count];
        var components = new List<(List<SectionRunPiece> Pieces, bool Mergeable)>();
        // Seeds are visited in element-id order, so a piece joins the run of the first seed that
        // reaches it. Lighting and fittings each stay alone and are marked not mergeable.
        foreach (VisiblePiece seed in visible)
        {
            if (claimed[seed.Index]) continue;
            if (seed.Kind is SectionElementKind.Lighting or SectionElementKind.Fitting)
            {
                claimed[seed.Index] = true;
                components.Add(([new SectionRunPiece(seed.ElementId, seed.Underside)], false));
                continue;
            }
            components.Add((
                CollectConnectedRun(seed, byId, visibleByElement, neighbors, claimed), true));
        }

        var candidates = new List<CandidateRun>();
        foreach (List<SectionRunPiece> run in MergeTouchingRuns(components, byId))
        {
            // Runs with no selected element are dropped silently, with no skip entry.
            if (!run.Any(p => input.SelectedElementIds.Contains(p.ElementId))) continue;
            // The ShortDucts skip applies only when every piece is a duct with a known length at
            // or below the limit. A zero or negative limit turns the check off.
            if (minimumDuctLengthMm > 0 && run.All(p =>
                byId[p.ElementId] is { Kind: SectionElementKind.Duct, DuctLengthMm: { } length }
                    && length <= minimumDuctLengthMm))
            {
                skipped.Add(new SectionDimensionSkip(
                    run.Select(p => p.ElementId).Distinct().OrderBy(id => id).ToArray(),
                    SectionDimensionSkipReason.ShortDucts));
                continue;
            }
            SectionRunPiece[] pieces = run.OrderBy(p => p.Underside.LeftMm)
                .ThenBy(p => p.Underside.RightMm)
                .ThenBy(p => p.ElementId)
                .ToArray();
            // The run spans the outermost reach values, not the underside edges.
            double left = pieces.Min(p => p.Underside.ReachLeftMm);
            double right = pieces.Max(p => p.Underside.ReachRightMm);
            double height = WeightedHeightMm(pieces);
            // The representative is the widest piece, with ties going to the lowest element id.
            long representative = pieces.OrderByDescending(p => p.Underside.RightMm - p.Underside.LeftMm)
                .ThenBy(p => p.ElementId).First().ElementId;
            candidates.Add(new CandidateRun(pieces, left, right, height, representative));
        }

        List<(CandidateRun Run, SectionLevel Level)> requested = [];
        // The sort fixes the order of requests, and so the Section-N ids given below.
        foreach (CandidateRun run in candidates.OrderBy(r => r.LeftMm)
            .ThenBy(r => r.HeightMm).ThenBy(r => r.RepresentativeId))
        {
            long[] ids = run.Pieces.Select(p => p.ElementId).Distinct().ToArray();
            SectionLevel? level = HighestLevelBelow(input.Levels, run.HeightMm);
            if (level is null)
            {
                skipped.Add(new SectionDimensionSkip(
                    ids, SectionDimensionSkipReason.NoLevelBelow));
            }
            else if (run.Pieces.Any(p => input.DimensionedPairs.Contains(
                (level.ElementId, p.ElementId))))
            {
                skipped.Add(new SectionDimensionSkip(
                    ids, SectionDimensionSkipReason.AlreadyDimensioned));
            }
            else requested.Add((run, level));
        }

        // Each level gets half the median height of its runs above it. For example, heights of
        // 400, 600 and 1000 mm give 600 / 2 = 300, and 400 and 600 give 500 / 2 = 250.
        Dictionary<long, double> valueOffsets = requested.GroupBy(item => item.Level.ElementId)
            .ToDictionary(
                group => group.Key,
                group => Median(group.Select(item =>
                    item.Run.HeightMm - item.Level.HeightMm).ToArray()) / 2.0);
        var dimensionedRuns = new List<SectionDimensionRun>(requested.Count);
        for (int index = 0; index < requested.Count; index++)
        {
            (CandidateRun run, SectionLevel level) = requested[index];
            string requestId = $"Section-{index}";
            // The grid frame has its origin at the level height and its axis along +X, so member
            // points are (section X, height above level).
            var grid = new DimensionGrid(
                level.ElementId, level.Name,
                new DimensionGridFrame(new Point2D(0, level.HeightMm), new Vector2D(1, 0)));
            double offset = run.HeightMm - level.HeightMm;
            var member = new SectionRunMember(
                run.RepresentativeId,
                new DimensionGridPoint(run.LeftMm, offset),
                new DimensionGridPoint(run.RightMm, offset),
                OpenEnds(run, input.Elements));
            // The midpoint is in section coordinates, not in grid coordinates like the member
            // points.
            var request = new DimensionRequest(
                requestId, requestId, requestId, grid, run.RepresentativeId,
                [member], DimensionOffsetSplitReason.None,
                OffsetChangeMm: null, MidpointMm: new Point2D(
                    (run.LeftMm + run.RightMm) / 2.0, run.HeightMm))
            { ValueOffsetMm = valueOffsets[level.ElementId] };
            dimensionedRuns.Add(new SectionDimensionRun(request, run.Pieces));
        }
        return new SectionDimensionPlan(dimensionedRuns, skipped);
    }

    /// <summary>
    /// Picks the piece that owns a station along the run. Pieces are ranked by DistanceToRange
    /// against their reach span, then against their underside span, then widest first, then lowest
    /// id.
    /// </summary>
    public static SectionRunPiece PieceAt(SectionDimensionRun run, double stationMm)
    {
        if (run is null) throw new ArgumentNullException(nameof(run));
        if (run.Pieces.Count == 0)
            throw new InvalidOperationException(
                $"Section run {run.Request.RequestId} has no pieces.");
        return run.Pieces.OrderBy(piece => SectionUndersideRules.DistanceToRange(
                stationMm, piece.Underside.ReachLeftMm, piece.Underside.ReachRightMm))
            .ThenBy(piece => SectionUndersideRules.DistanceToRange(
                stationMm, piece.Underside.LeftMm, piece.Underside.RightMm))
            .ThenByDescending(piece => piece.Underside.RightMm - piece.Underside.LeftMm)
            .ThenBy(piece => piece.ElementId)
            .First();
    }

    /// <summary>
    /// Starts from the scale-based defaults, turns off placement past the grid and overrides the
    /// maximum extension.
    /// </summary>
    public static DimensionLayoutSettings LayoutSettings(
        double viewScale, DimensionTextStyle text, double maximumExtensionMm) =>
        DimensionLayoutSettings.ForScale(viewScale, text) with
        {
            PlacesPastGrid = false,
            MaximumExtensionMm = maximumExtensionMm
        };

    /// <summary>
    /// Each end is probed 5 mm beyond the run and 2 mm above its height. An end is flagged open
    /// unless some element's outline strictly contains the probe and that element's drawn lines lie
    /// on both sides of it.
    /// </summary>
    private static DimensionMemberEnds OpenEnds(
        CandidateRun run, IReadOnlyList<SectionElement> all)
    {
        double probeY = run.HeightMm + 2.0;
        bool LineEitherSide(double probeX) => all.Any(element =>
            element.OutlineMm.MinX < probeX && probeX < element.OutlineMm.MaxX
                && element.OutlineMm.MinY < probeY && probeY < element.OutlineMm.MaxY
                && LinesEitherSide(element.DrawnLinesMm, probeX, probeY));

        var ends = DimensionMemberEnds.None;
        if (!LineEitherSide(run.LeftMm - OpenEndProbeMm)) ends |= DimensionMemberEnds.Start;
        if (!LineEitherSide(run.RightMm + OpenEndProbeMm)) ends |= DimensionMemberEnds.End;
        return ends;
    }

    /// <summary>
    /// Counts crossings of the horizontal line at y. A segment counts only when one endpoint is
    /// below y and the other is not, which also rules out horizontal segments and so division by
    /// zero.
    /// </summary>
    private static bool LinesEitherSide(
        IReadOnlyList<SectionDrawnLine> lines, double x, double y)
    {
        bool left = false;
        bool right = false;
        foreach (SectionDrawnLine line in lines)
        {
            Point2D start = line.Start;
            Point2D end = line.End;
            if (start.Y < y == end.Y < y) continue;
            // Example: a segment from (0,0) to (10,10) with y = 4 gives crossing = 0 + 10 × 4 / 10
            // = 4. A crossing exactly at x sets both sides.
            double crossing = start.X
                + (end.X - start.X) * (y - start.Y) / (end.Y - start.Y);
            if (crossing <= x) left = true;
            if (crossing >= x) right = true;
            if (left && right) return true;
        }
        return false;
    }

    /// <summary>
    /// An underside is hidden when another element's outline contains it. The exception is when
    /// that element's undersides all lie inside the owner's outline and it has the higher id, so
    /// between two elements that contain each other the lower id stays visible.
    /// </summary>
    private static bool IsHidden(
        SectionElement owner, SectionUnderside underside,
        IReadOnlyList<SectionElement> all) => all.Any(other =>
            other.ElementId != owner.ElementId
            && Contains(other.OutlineMm, underside)
            && !(other.Undersides.Count > 0
                && other.Undersides.All(ou => Contains(owner.OutlineMm, ou))
                && other.ElementId > owner.ElementId));

    /// <summary>
    /// Checks containment only horizontally over the underside's span and vertically at its single
    /// height, with Epsilon slack.
    /// </summary>
    private static bool Contains(Rect2D outline, SectionUnderside underside) =>
        underside.LeftMm >= outline.MinX - Epsilon
            && underside.RightMm <= outline.MaxX + Epsilon
            && underside.HeightMm >= outline.MinY - Epsilon
            && underside.HeightMm <= outline.MaxY + Epsilon;

    /// <summary>
    /// Makes ConnectedIds symmetric and free of duplicates. Self-links and ids missing from the
    /// input are ignored, and every element gets an entry, even an empty one.
    /// </summary>
    private static Dictionary<long, List<long>> BuildUndirectedAdjacency(
        IReadOnlyList<SectionElement> elements,
        Dictionary<long, SectionElement> byId)
    {
        Dictionary<long, List<long>> adjacency = elements.ToDictionary(
            e => e.ElementId, _ => new List<long>());
        foreach (SectionElement element in elements)
            foreach (long id in element.ConnectedIds)
            {
                if (id == element.ElementId || !byId.ContainsKey(id)) continue;
                if (!adjacency[element.ElementId].Contains(id))
                    adjacency[element.ElementId].Add(id);
                if (!adjacency[id].Contains(element.ElementId))
                    adjacency[id].Add(element.ElementId);
            }
        return adjacency;
    }

    /// <summary>
    /// Breadth-first walk from the seed element. Each visited element gives up its unclaimed
    /// visible pieces with the seed's target and within 2 mm of the seed's height, not of the
    /// running height.
    /// </summary>
    private static List<SectionRunPiece> CollectConnectedRun(
        VisiblePiece seed,
        Dictionary<long, SectionElement> byId,
        Dictionary<long, List<VisiblePiece>> visibleByElement,
        Dictionary<long, List<long>> neighbors,
        bool[] claimed)
    {
        var pieces = new List<SectionRunPiece>();
        // The seed always matches itself, so the returned list is never empty. MergeTouchingRuns
        // relies on that for its Min and Max.
        SectionReferenceTarget target = seed.Underside.Target;
        double height = seed.Underside.HeightMm;
        var queued = new HashSet<long> { seed.ElementId };
        var queue = new Queue<long>();
        queue.Enqueue(seed.ElementId);
        while (queue.Count > 0)
        {
            long id = queue.Dequeue();
            SectionElement element = byId[id];
            bool carriedHeight = false;
            if (visibleByElement.TryGetValue(id, out List<VisiblePiece>? visible))
            {
                foreach (VisiblePiece piece in visible)
                {
                    if (piece.Underside.Target != target) continue;
                    if (Math.Abs(piece.Underside.HeightMm - height)
                        > SameHeightToleranceMm + Epsilon) continue;
                    // A matching piece sets carriedHeight even when another run already claimed
                    // it, so a duct can still pass the walk through.
                    carriedHeight = true;
                    if (claimed[piece.Index]) continue;
                    claimed[piece.Index] = true;
                    pieces.Add(new SectionRunPiece(piece.ElementId, piece.Underside));
                }
            }
            // Pipes and cable trays always pass the walk on. Ducts do so only if they hold a
            // matching piece, and any other kind ends the walk there.
            bool carry = element.Kind is SectionElementKind.Pipe or SectionElementKind.CableTray
                || (element.Kind == SectionElementKind.Duct && carriedHeight);
            if (!carry) continue;
            foreach (long neighbor in neighbors[id])
            {
                SectionElementKind kind = byId[neighbor].Kind;
                // Lighting and fittings are never entered, because they stay single non-mergeable
                // runs.
                if (kind is SectionElementKind.Lighting or SectionElementKind.Fitting)
                    continue;
                if (queued.Add(neighbor)) queue.Enqueue(neighbor);
            }
        }
        return pieces;
    }

    /// <summary>
    /// Union-find over the runs. Two mergeable runs join when the height span of both combined
    /// groups stays within 2 mm and the two runs themselves touch.
    /// </summary>
    private static IEnumerable<List<SectionRunPiece>> MergeTouchingRuns(
        IReadOnlyList<(List<SectionRunPiece> Pieces, bool Mergeable)> runs,
        IReadOnlyDictionary<long, SectionElement> byId)
    {
        int[] parent = Enumerable.Range(0, runs.Count).ToArray();
        // Path compression points each visited node straight at its root.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        double[] minHeight = runs.Select(r => r.Pieces.Min(p => p.Underside.HeightMm))
            .ToArray();
        double[] maxHeight = runs.Select(r => r.Pieces.Max(p => p.Underside.HeightMm))
            .ToArray();
        for (int i = 0; i < runs.Count; i++)
        {
            for (int j = i + 1; j < runs.Count; j++)
            {
                if (!runs[i].Mergeable || !runs[j].Mergeable) continue;
                int a = Find(i), b = Find(j);
                if (a == b) continue;
                double low = Math.Min(minHeight[a], minHeight[b]);
                double high = Math.Max(maxHeight[a], maxHeight[b]);
                // The added Epsilon keeps exactly 2 mm inside the tolerance despite rounding.
                if (high - low > SameHeightToleranceMm + Epsilon) continue;
                if (!Touch(runs[i].Pieces, runs[j].Pieces, byId)) continue;
                parent[b] = a;
                // The height span is kept only on the root, so later checks test the whole merged
                // group.
                minHeight[a] = low;
                maxHeight[a] = high;
            }
        }
        // GroupBy keeps the order in which each root first appears, so output order follows the
        // component order.
        return Enumerable.Range(0, runs.Count)
            .GroupBy(Find)
            .Select(group => group.SelectMany(i => runs[i].Pieces).ToList());
    }

    /// <summary>
    /// The first pieces must share a target and lie within the height tolerance. Then some pair of
    /// pieces must have element outlines within 5 mm on both axes, each being its element's nearest
    /// underside to the other outline.
    /// </summary>
    private static bool Touch(
        IReadOnlyList<SectionRunPiece> a, IReadOnlyList<SectionRunPiece> b,
        IReadOnlyDictionary<long, SectionElement> byId)
    {
        if (a[0].Underside.Target != b[0].Underside.Target
            || Math.Abs(a[0].Underside.HeightMm - b[0].Underside.HeightMm)
            > SameHeightToleranceMm + Epsilon) return false;
        foreach (SectionRunPiece pa in a)
        {
            SectionElement ea = byId[pa.ElementId];
            Rect2D oa = ea.OutlineMm;
            foreach (SectionRunPiece pb in b)
            {
                SectionElement eb = byId[pb.ElementId];
                Rect2D ob = eb.OutlineMm;
                if (oa.MinX <= ob.MaxX + TouchingGapMm
                    && ob.MinX <= oa.MaxX + TouchingGapMm
                    && oa.MinY <= ob.MaxY + TouchingGapMm
                    && ob.MinY <= oa.MaxY + TouchingGapMm
                    && IsClosestUnderside(ea, pa.Underside, ob)
                    && IsClosestUnderside(eb, pb.Underside, oa)) return true;
            }
        }
        return false;
    }

    private static bool IsClosestUnderside(
        SectionElement element, SectionUnderside underside, Rect2D neighbourOutline)
    {
        // Ties count as nearest, so two undersides at equal distance both qualify.
        if (element.Undersides.Count <= 1) return true;
        double distance = DistanceToOutline(underside, neighbourOutline);
        return element.Undersides.All(other =>
            DistanceToOutline(other, neighbourOutline) >= distance - Epsilon);
    }

    /// <summary>
    /// Length-weighted mean height. For example, 1000 mm at 3000 and 500 mm at 3003 give (3,000,000
    /// + 1,501,500) / 1500 = 3001.
    /// </summary>
    private static double WeightedHeightMm(IReadOnlyList<SectionRunPiece> pieces)
    {
        double total = 0, sum = 0;
        foreach (SectionRunPiece piece in pieces)
        {
            double length = Math.Max(Epsilon,
                piece.Underside.RightMm - piece.Underside.LeftMm);
            sum += piece.Underside.HeightMm * length;
            total += length;
        }
        return sum / total;
    }

    /// <summary>
    /// A level must lie more than 0.001 mm below the height. Ties on height go to name,
    /// case-insensitive, then to id.
    /// </summary>
    private static SectionLevel? HighestLevelBelow(
        IReadOnlyList<SectionLevel> levels, double heightMm) => levels
            .Where(level => level.HeightMm < heightMm - 0.001)
            .OrderByDescending(level => level.HeightMm)
            .ThenBy(level => level.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(level => level.ElementId)
            .FirstOrDefault();

    /// <summary>
    /// Sorts the passed array in place. Callers give a fresh array, and each level group has at
    /// least one value.
    /// </summary>
    private static double Median(double[] values)
    {
        Array.Sort(values);
        int middle = values.Length / 2;
        return values.Length % 2 == 1 ? values[middle]
            : (values[middle - 1] + values[middle]) / 2.0;
    }

    /// <summary>
    /// Horizontal gap between the underside span and the box, or 0 if they overlap. Underside
    /// 100–200 against box 250–300 gives 50, and against box 0–80 it gives 20.
    /// </summary>
    internal static double DistanceToOutline(
        SectionUnderside underside, Rect2D box) => !(underside.RightMm < box.MinX)
            ? (box.MaxX < underside.LeftMm ? underside.LeftMm - box.MaxX : 0.0)
            : box.MinX - underside.RightMm;

    private sealed record VisiblePiece(
        int Index, long ElementId, SectionElementKind Kind, SectionUnderside Underside);

    private sealed record CandidateRun(
        IReadOnlyList<SectionRunPiece> Pieces,
        double LeftMm, double RightMm, double HeightMm, long RepresentativeId);
}
