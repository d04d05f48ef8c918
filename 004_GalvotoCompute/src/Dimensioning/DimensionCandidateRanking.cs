/*
 * Ranks candidate placements for a dimension's station (the line across the grid), reference point
 * and text center, within each span's free text regions. Three entry points propose candidates.
 * Rank works inside the grid. RankPastGrid puts text on a row beyond it. RankBeyondEnd extends
 * from a taken end. Each candidate is measured (text clearance, crossings of model obstacles,
 * distance from member ends, slide from the preferred text offset) and scored by a weighted cost.
 * All three then pass through the same chain: Witnessed sets witness origins, Chained picks clear
 * chain tails, and Shortlist keeps a small, varied, cost-ordered set. Obstacles are projected into
 * the grid frame and indexed in a per-thread StationBoxes grid that is rebuilt once per span.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Ranks dimension line and text placements within the free space of each span.
/// </summary>
public static class DimensionCandidateRanking
{
    /// <summary>
    /// Tolerance in millimetres. Below it a station extent, slice width or boundary edge run counts
    /// as zero, and stations or offsets this close count as equal.
    /// </summary>
    private const double Epsilon = 1e-7;
    /// <summary>
    /// How many stacked stations, at multiples of the intrusion spacing, Rank tries beyond the
    /// nearer end of a member's body.
    /// </summary>
    private const int StackedLines = 6;

    /// <summary>
    /// Per-thread reusable obstacle index. Each call to Projected clears and refills it, so the
    /// instance it returns is only valid until the next Projected call on the same thread.
    /// </summary>
    [ThreadStatic]
    private static ProjectedObstacles? t_projected;

    /// <summary>
    /// The model grid's station-axis cell size is the text length divided by this, so a thin line
    /// stroke touches few cells.
    /// </summary>
    private const int ColumnCellsPerTextLength = 32;

    /// <summary>
    /// Per-thread scratch list that Crossings reuses for clipped obstacle fragments, which avoids
    /// allocating a list per call.
    /// </summary>
    [ThreadStatic]
    private static List<(double Lo, double Hi)>? ModelHits;

    /// <summary>One span's obstacles, projected into the grid and indexed once per span.</summary>
    private sealed class ProjectedObstacles
    {
        /// <summary>
        /// Every non-text obstacle, as (kind, box) in grid coordinates: X is station, Y is signed
        /// offset.
        /// </summary>
        public List<(DimensionObstacleKind Kind, Rect2D Box)> AllBoxes { get; } = new();
        /// <summary>
        /// The model-kind subset of AllBoxes, the only obstacles counted as line crossings.
        /// </summary>
        public List<(DimensionObstacleKind Kind, Rect2D Box)> ModelBoxes { get; } = new();
        /// <summary>
        /// Index over AllBoxes, used by Measure for text clearance.
        /// </summary>
        public StationBoxes All { get; } = new();
        /// <summary>
        /// Index over ModelBoxes, used by the line crossing measurement.
        /// </summary>
        public StationBoxes Model { get; } = new();

        /// <summary>
        /// Key of the memoized crossing result. It is null after ForgetLastLine, so the first query
        /// after a refill always recomputes.
        /// </summary>
        private (double X, double LineLo, double LineHi, double Scale, double HalfWidth)? _lastLine;
        /// <summary>
        /// Crossing lengths for _lastLine, as (model, end).
        /// </summary>
        private (double, double) _lastCrossings;

        /// <summary>
        /// <see cref="DimensionCandidateRanking.Crossings"/>'s answer for this line, recomputed only when
        /// the line changes. <see cref="ForgetLastLine"/> is what runs between spans.
        /// </summary>
        public (double, double) Crossings(double station, double lineLo, double lineHi, double scale, double lineHalfWidth)
        {
            // Within one station, every text position shares the same line (segLo and segHi do not
            // depend on text). The second Text call at a station therefore hits this memo.
            var line = (station, lineLo, lineHi, scale, lineHalfWidth);
            if (_lastLine != line)
            {
                _lastCrossings = DimensionCandidateRanking.Crossings(Model, station, lineLo, lineHi, scale, lineHalfWidth);
                _lastLine = line;
            }
            return _lastCrossings;
        }

        /// <summary>
        /// Projected calls this after refilling the indexes, so a line equal to one from the
        /// previous span cannot return that span's crossings.
        /// </summary>
        public void ForgetLastLine() => _lastLine = null;
    }

    /// <summary>
    /// Proposes candidate stations per cell of each span's free text regions, builds up to two text
    /// positions per station, measures and costs them, then returns the shortlist.
    /// </summary>
    public static IReadOnlyList<RankedDimensionCandidate> Rank(
        IReadOnlyList<DimensionCandidateSpanInput> spans, DimensionGridFrame grid, DimensionSearchProfile profile,
        Point2D groupMidpointMm, double viewScale, IReadOnlyList<DimensionAlignmentStation> alignmentStations,
        DimensionRankingPreferences preferences, double? preferredTextOffsetMm = null)
    {
        var proposals = new List<RankedDimensionCandidate>();
        // The group midpoint's station. Candidates are pulled toward it, and their distance from
        // it adds to the cost.
        var groupStation = grid.Project(groupMidpointMm).StationMm;
        // Text offset the ranking aims for: the caller's override if given, else halfway between
        // the grid line (offset 0) and the reference point.
        double PreferredTextOffset(double reference) => preferredTextOffsetMm ?? reference / 2;
        for (var spanIndex = 0; spanIndex < spans.Count; spanIndex++)
        {
            var input = spans[spanIndex];
            // A span with no free text region can place no text.
            if (input.FreeSpace.TextCenterRegions.Count == 0) continue;
            var a = grid.Project(input.Span.ReferenceStartMm);
            var b = grid.Project(input.Span.ReferenceEndMm);
            var along = b.StationMm - a.StationMm;
            // Reference ends at the same station would make Reference divide by zero, so such a
            // span is skipped.
            if (Math.Abs(along) <= Epsilon) continue;
            // Length the whole t range 0..1 would cover, from the span's reference length and the
            // t range it takes. Example: 500 mm over t 0.25..0.75 gives 1000 mm, so a candidate at
            // t 0.3 lies 300 mm from the nearer member end.
            var fullLength = (input.Span.ReferenceEndMm - input.Span.ReferenceStartMm).Length /
                             (input.Span.TMax - input.Span.TMin);
            // Rebuilds the thread's obstacle index for this span. boxes is reused by the next
            // span's call.
            var boxes = Projected(input.NearbyObstacles, grid, profile);

            Cell[] cells = input.FreeSpace.TextCenterRegions.Select(r => new Cell(r.Boundary)).ToArray();
            // The text box is centered at station + rise, not at the station itself.
            var rise = profile.TextStationShiftMm(grid);
            // Offset of the span's grid start in the grid frame. Slices of the region boundary are
            // offsets from that start and are shifted by it before they are compared with
            // Reference or used as text positions.
            var shift = grid.Project(input.Span.GridStartMm).SignedOffsetMm;
            // Pocket id per cell: cells joined across a shared station end up with the same id.
            var pockets = ConnectPockets(cells);

            // Reference offset at a station, linear between the projected reference ends. Example:
            // a at station 0, offset 10 and b at station 100, offset 30 give 15 at station 25.
            double Reference(double station) =>
                a.SignedOffsetMm + (station - a.StationMm) / along * (b.SignedOffsetMm - a.SignedOffsetMm);

            for (var k = 0; k < cells.Length; k++)
            {
                var cell = cells[k];
                var interior = (cell.Lo + cell.Hi) / 2;
                // Station margin kept from the cell's ends: 0.075 paper mm scaled to the model,
                // but never more than an eighth of the cell width. Example: viewScale 10 and width
                // 4 give min(0.75, 0.5) = 0.5.
                var margin = Math.Min(0.075 * viewScale, (cell.Hi - cell.Lo) / 8);
                // Stations already proposed in this cell, so the several rules below that may
                // produce the same station yield one proposal.
                var events = new HashSet<double>();
                if (cell.Hi - cell.Lo <= Epsilon) continue;

                void Station(double station, string? neighbor = null)
                {
                    // Alignment stations bypass the de-duplication and do not record themselves,
                    // so an aligned candidate is produced even at a station another rule already
                    // used.
                    if (neighbor is null && !events.Add(station)) return;
                    // No boundary edge at this station, or a slice too thin for text, yields no
                    // candidate.
                    if (!cell.TrySlice(station, out var lo, out var hi) || hi - lo <= Epsilon) return;
                    lo += shift;
                    hi += shift;
                    var reference = Reference(station);
                    var margin = Math.Min(0.075 * viewScale, (hi - lo) / 8);
                    // Preferred offset clamped into the slice's margins. Example: slice 10..30,
                    // margin 0.75, preferred 8 gives 10.75. Centered is 20, and the difference
                    // 9.25 is at least 3.5 at viewScale 10, so both are proposed.
                    var nearest = Clamp(PreferredTextOffset(reference), lo + margin, hi - margin);
                    var centered = (lo + hi) / 2;
                    Text(nearest);
                    // The centred slot only when it genuinely differs from the preferred one.
                    if (Math.Abs(centered - nearest) >= 0.35 * viewScale) Text(centered);

                    // Adds one candidate with its plan points, metrics and cost, for this station
                    // and text offset.
                    void Text(double text)
                    {
                        // t of the span parameter at this station, linear between TMin at a's
                        // station and TMax at b's.
                        var t = input.Span.TMin + (station - a.StationMm) / along *
                                (input.Span.TMax - input.Span.TMin);
                        // lineEnd is 0 here: the measured line runs from the grid line to the
                        // reference offset.
                        var metrics = Measure(station, rise, 0, reference, text, PreferredTextOffset(reference), t,
                            fullLength, groupStation, boxes, profile, viewScale, preferences);
                        // pockets[k] becomes the pocket index. Shortlist uses (span, pocket) to
                        // keep one candidate from a pocket not yet represented.
                        proposals.Add(new RankedDimensionCandidate(input.MemberId, spanIndex, pockets[k], station, t,
                            grid.ToPlan(new(station, 0)), grid.ToPlan(new(station, reference)),
                            grid.ToPlan(new(station + rise, text)), metrics, Cost(metrics, preferences),
                            neighbor));
                    }
                }

                // The order of the first two stations is the group station clamped into the
                // margins, then the cell middle. Both are always tried.
                Station(Clamp(groupStation, cell.Lo + margin, cell.Hi - margin));
                Station(interior);
                // Only cells wider than two paper millimetres also try both margin edges.
                if (cell.Hi - cell.Lo > 2 * viewScale)
                {
                    Station(cell.Lo + margin);
                    Station(cell.Hi - margin);
                }
                if (input.BodyMm is { } body)
                {
                    var bodyFrom = grid.Project(body.FromMm).StationMm;
                    var bodyTo = grid.Project(body.ToMm).StationMm;
                    // Spacing between stacked stations: the parallel line gap, clearance and line
                    // half width, plus 1 mm.
                    var intrusion = profile.ParallelLineGapMm + profile.ClearanceMm + profile.LineHalfWidthMm + 1;
                    // Stacked stations continue beyond the nearer end of the member's body.
                    var side = cell.Hi <= Math.Min(bodyFrom, bodyTo) + Epsilon ? -1
                        : cell.Lo >= Math.Max(bodyFrom, bodyTo) - Epsilon ? 1 : 0;
                    // side is -1 when the cell lies entirely before the body, +1 when entirely
                    // after it, and 0 when it overlaps the body; then the loop below does not run.
                    // drawn starts one margin past the nearer body end.
                    var drawn = side < 0 ? Math.Min(bodyFrom, bodyTo) - margin : Math.Max(bodyFrom, bodyTo) + margin;
                    for (var rank = 1; side != 0 && rank <= StackedLines; rank++)
                    {
                        // Example: drawn 100.75, side +1, spacing 5 gives stations 105.75, 110.75
                        // and so on. Only those within the cell's margins are proposed.
                        var text = drawn + side * rank * intrusion;
                        if (text >= cell.Lo + margin - Epsilon && text <= cell.Hi - margin + Epsilon) Station(text);
                    }
                }
                // Adds the stations where the region boundary crosses the preferred text offset
                // line, where nearest and centered text can coincide.
                for (var i = 0; i < cell.Boundary.Count; i++)
                {
                    var pair = new[] { cell.Boundary[i], cell.Boundary[(i + 1) % cell.Boundary.Count] };
                    // Signed distance of a boundary vertex, in the grid frame, from the preferred
                    // text offset at that vertex's station.
                    double Side(DimensionGridPoint point) =>
                        point.SignedOffsetMm + shift - PreferredTextOffset(Reference(point.StationMm));
                    var (p, q) = (Side(pair[0]), Side(pair[1]));
                    // A sign change means the edge crosses the preferred offset. The crossing
                    // station interpolates by p/(p−q). Example: p 2 at station 10 and q −2 at
                    // station 20 give 15.
                    if (p * q < 0)
                        Station(Clamp(pair[0].StationMm + (pair[1].StationMm - pair[0].StationMm) * p / (p - q),
                            cell.Lo + margin, cell.Hi - margin));
                }
                // An alignment station inside the cell gives candidates tagged with the neighbor
                // request id, which Shortlist and RankKey favour.
                foreach (var neighbor in alignmentStations)
                    if (neighbor.StationMm >= cell.Lo - Epsilon && neighbor.StationMm <= cell.Hi + Epsilon)
                        Station(neighbor.StationMm, neighbor.NeighborRequestId);
            }
        }
        // Rank passes no drawn footprints, so ClearOf inside Chained returns every chained
        // candidate with its first tail.
        return Shortlist(Chained(Witnessed(proposals, spans), spans, profile, viewScale, []), viewScale, preferences.ShortlistLimit);
    }

    /// <summary>
    /// Candidates on the row past the grid, at stations clear of the conflict zones of what is
    /// already drawn.
    /// </summary>
    public static IReadOnlyList<RankedDimensionCandidate> RankPastGrid(
        IReadOnlyList<DimensionCandidateSpanInput> spans, DimensionGridFrame grid, DimensionSearchProfile profile,
        Point2D groupMidpointMm, double viewScale, DimensionRankingPreferences preferences,
        IReadOnlyList<DimensionFootprint> drawn)
    {
        // Same scheme as Rank, but the text sits on a fixed row beyond the grid. The stations must
        // avoid the conflict zones of footprints already drawn.
        var proposals = new List<RankedDimensionCandidate>();
        var groupStation = grid.Project(groupMidpointMm).StationMm;
        for (var spanIndex = 0; spanIndex < spans.Count; spanIndex++)
        {
            var input = spans[spanIndex];
            var a = grid.Project(input.Span.ReferenceStartMm);
            var b = grid.Project(input.Span.ReferenceEndMm);
            var along = b.StationMm - a.StationMm;
            // Skips spans with no free region or with coinciding reference stations.
            if (input.FreeSpace.TextCenterRegions.Count == 0 || Math.Abs(along) <= Epsilon) continue;
            // The grid start's offset. The measured line runs from here to the reference instead
            // of from 0.
            var end = grid.Project(input.Span.GridStartMm).SignedOffsetMm;
            // The row lies on the opposite side of the grid line from the reference start's
            // offset. A reference start exactly on the grid line gives sign 0, so the row is at
            // offset 0.
            var row = -Math.Sign(a.SignedOffsetMm) * DimensionPastGrid.RowMm(profile);
            var fullLength = (input.Span.ReferenceEndMm - input.Span.ReferenceStartMm).Length /
                             (input.Span.TMax - input.Span.TMin);
            var boxes = Projected(input.NearbyObstacles, grid, profile);
            // Stations are pulled toward the extension's origin when there is one, otherwise
            // toward the group midpoint.
            var fromStation = input.ExtensionFromMm is { } at ? grid.Project(at).StationMm : groupStation;

            double Reference(double station) =>
                a.SignedOffsetMm + (station - a.StationMm) / along * (b.SignedOffsetMm - a.SignedOffsetMm);
            DimensionFootprint Footprint(double station) =>
                new(grid.ToPlan(new(station, 0)), grid.ToPlan(new(station, Reference(station))),
                    grid.ToPlan(new(station, row)), input.ExtensionFromMm);

            // Station ranges where a footprint at that station would conflict with something
            // drawn. The text argument is ignored because the text always sits on the row.
            var taken = DimensionJointLayout.ConflictZones(
                (station, _) => Footprint(station), a.StationMm, b.StationMm,
                drawn, profile, Reach(input, profile)).ToList();
            // Each region's station range at the row, in the region frame (row − end), with the
            // taken zones cut out and the remaining pieces merged.
            var clearIntervals = IntervalArithmetic.MergeIntervals(input.FreeSpace.TextCenterRegions
                .Select(region => region.StationsAt(row - end))
                .Where(range => range is not null)
                .SelectMany(range => ClearOf(range!.Value, taken))
                .ToList());

            for (var i = 0; i < clearIntervals.Count; i++)
            {
                var (lo, hi) = clearIntervals[i];
                // Same margin rule as in Rank, applied to each clear interval.
                var margin = Math.Min(0.075 * viewScale, (hi - lo) / 8);
                var candidates = new List<double>
                {
                    // Nearer the extension's origin first, so on a cost tie that station comes first.
                    Clamp(fromStation, lo + margin, hi - margin), (lo + hi) / 2,
                };
                // Wide intervals also try both margin edges.
                if (hi - lo > 2 * viewScale) candidates.AddRange([lo + margin, hi - margin]);
                // Distinct drops repeats, for example when the clamped origin station equals the
                // midpoint.
                foreach (var station in candidates.Distinct())
                {
                    var reference = Reference(station);
                    var t = input.Span.TMin + (station - a.StationMm) / along *
                            (input.Span.TMax - input.Span.TMin);
                    // The rise is 0 because the text center sits at the station on the row. The
                    // preferred offset is half the reference offset.
                    var metrics = Measure(station, 0, end, reference, row, reference / 2, t, fullLength, groupStation, boxes,
                        profile, viewScale, preferences);
                    var footprint = Footprint(station);
                    // With an extension origin, the cost is only the extension length in paper
                    // units. Otherwise it is the usual weighted metric cost.
                    var cost = footprint.ExtensionFromMm is null ? Cost(metrics, preferences) : ExtensionCost(footprint, viewScale);
                    // The pocket index is the clear interval's index.
                    proposals.Add(new RankedDimensionCandidate(input.MemberId, spanIndex, i, station, t,
                        footprint.GridPointMm, footprint.ReferencePointMm, footprint.TextCenterMm, metrics,
                        cost, null, "", true, footprint.ExtensionFromMm));
                }
            }
        }
        return Shortlist(Chained(Witnessed(proposals, spans), spans, profile, viewScale, drawn), viewScale, preferences.ShortlistLimit);
    }

    /// <summary>
    /// Candidates that extend a dimension past an already-taken end, inside the free regions that
    /// remain clear of what is already drawn.
    /// </summary>
    public static IReadOnlyList<RankedDimensionCandidate> RankBeyondEnd(
        IReadOnlyList<DimensionCandidateSpanInput> spans, DimensionGridFrame grid, DimensionSearchProfile profile,
        Point2D groupMidpointMm, double viewScale, DimensionRankingPreferences preferences,
        IReadOnlyList<DimensionFootprint> drawn)
    {
        // Proposes candidates that extend from a given end. The text is free in both axes inside
        // region boxes left after cutting out the conflict zones of drawn footprints.
        var proposals = new List<RankedDimensionCandidate>();
        var groupStation = grid.Project(groupMidpointMm).StationMm;
        var rise = profile.TextStationShiftMm(grid);
        for (var spanIndex = 0; spanIndex < spans.Count; spanIndex++)
        {
            var input = spans[spanIndex];
            // Each span must carry an extension origin. The check runs before the skip below, so
            // even spans that would be skipped throw without one.
            var from = input.ExtensionFromMm ?? throw new ArgumentException("A span past an end needs that end.", nameof(spans));
            var a = grid.Project(input.Span.ReferenceStartMm);
            var b = grid.Project(input.Span.ReferenceEndMm);
            var along = b.StationMm - a.StationMm;
            if (input.FreeSpace.TextCenterRegions.Count == 0 || Math.Abs(along) <= Epsilon) continue;
            var fromStation = grid.Project(from).StationMm;
            // Region offsets are measured from the span's grid start; this moves them into the
            // grid frame, where Reference and the text position live.
            var shift = grid.Project(input.Span.GridStartMm).SignedOffsetMm;
            // Same full-length derivation as in Rank.
            var fullLength = (input.Span.ReferenceEndMm - input.Span.ReferenceStartMm).Length /
                             (input.Span.TMax - input.Span.TMin);
            var boxes = Projected(input.NearbyObstacles, grid, profile);

            double Reference(double station) =>
                a.SignedOffsetMm + (station - a.StationMm) / along * (b.SignedOffsetMm - a.SignedOffsetMm);
            // Footprint for a station and text offset, in the grid frame, with the span's
            // extension origin.
            DimensionFootprint Footprint(double station, double text) =>
                new(grid.ToPlan(new(station, 0)), grid.ToPlan(new(station, Reference(station))),
                    grid.ToPlan(new(station + rise, text)), from);

            // The zones take the text offset in the region frame, so they cut the regions below.
            var taken = DimensionJointLayout.ConflictZones((station, text) => Footprint(station, text + shift), a.StationMm, b.StationMm,
                drawn, profile, Reach(input, profile)).ToList();

            // Counts clear boxes across this span's regions and serves as their pocket index. It
            // restarts at 0 for each span.
            var rowIndex = 0;
            foreach (var region in input.FreeSpace.TextCenterRegions)
            {
                // The region's bounding box, clipped to its inside. A null result means nothing is
                // left, and the region is skipped.
                var region2D = DimensionRegion.Box(
                    region.Boundary.Min(p => p.StationMm), region.Boundary.Max(p => p.StationMm),
                    region.Boundary.Min(p => p.SignedOffsetMm), region.Boundary.Max(p => p.SignedOffsetMm)).Within(region.Inside());
                if (region2D is null) continue;
                // Each remaining piece after the taken zones are cut out gets stations at both
                // margin edges and in the middle.
                foreach (var box in DimensionRegion.Subtract(region2D, taken))
                {
                    // Both sides and the middle of each clear box, the side nearer the taken end first.
                    var span = box.MaxX - box.MinX;
                    var margin = Math.Min(0.075 * viewScale, span / 8);
                    var lo = box.MinX + margin;
                    var hi = box.MaxX - margin;
                    // Swaps lo and hi so the station nearer the taken end is tried first.
                    if (Math.Abs(hi - fromStation) < Math.Abs(lo - fromStation)) (lo, hi) = (hi, lo);
                    foreach (var station in new[] { lo, (box.MinX + box.MaxX) / 2, hi }.Distinct())
                    {
                        // A station where the clear box has no offset extent gives no candidate.
                        if (box.YAt(station) is not { } heights) continue;
                        var (low, high) = heights;
                        // Moves the box's offsets into the grid frame before clamping the text.
                        low += shift;
                        high += shift;
                        var reference = Reference(station);
                        var rMargin = Math.Min(0.075 * viewScale, (high - low) / 8);
                        // Text aims for halfway to the reference, clamped inside the box's offsets
                        // at this station with margins.
                        var text = Clamp(reference / 2, low + rMargin, high - rMargin);
                        var t = input.Span.TMin + (station - a.StationMm) / along *
                                (input.Span.TMax - input.Span.TMin);
                        var metrics = Measure(station, rise, 0, reference, text, reference / 2, t, fullLength, groupStation,
                            boxes, profile, viewScale, preferences);
                        var footprint = Footprint(station, text);
                        // Cost here is only the extension length in paper units, so shorter
                        // extensions win.
                        proposals.Add(new RankedDimensionCandidate(input.MemberId, spanIndex, rowIndex, station, t,
                            footprint.GridPointMm, footprint.ReferencePointMm, footprint.TextCenterMm, metrics,
                            ExtensionCost(footprint, viewScale), ExtensionFromMm: from));
                    }
                    // Advances per clear box, including boxes that produced no station.
                    rowIndex++;
                }
            }
        }
        return Shortlist(Chained(Witnessed(proposals, spans), spans, profile, viewScale, drawn), viewScale, preferences.ShortlistLimit);
    }

    /// <summary>
    /// Sets each candidate's witness origin from its span's body and reference point. The list is
    /// updated in place and returned.
    /// </summary>
    private static List<RankedDimensionCandidate> Witnessed(List<RankedDimensionCandidate> proposals, IReadOnlyList<DimensionCandidateSpanInput> spans)
    {
        // Skips all work when no span has a body.
        if (spans.All(span => span.BodyMm is null)) return proposals;
        for (var i = 0; i < proposals.Count; i++)
            if (spans[proposals[i].SpanIndex].BodyMm is { } body)
                proposals[i] = proposals[i] with { WitnessFromMm = body.WitnessFrom(proposals[i].ReferencePointMm) };
        return proposals;
    }

    /// <summary>
    /// For spans with a chain position, attaches the cheapest clear tail. A candidate with no tail,
    /// or one whose every option conflicts with drawn footprints, is dropped. Others pass
    /// unchanged.
    /// </summary>
    private static List<RankedDimensionCandidate> Chained(List<RankedDimensionCandidate> proposals,
        IReadOnlyList<DimensionCandidateSpanInput> spans, DimensionSearchProfile profile, double viewScale,
        IReadOnlyList<DimensionFootprint> drawn)
    {
        // No chained span, so the proposals are returned as they are.
        if (spans.All(span => span.Chain is null)) return proposals;
        var result = new List<RankedDimensionCandidate>(proposals.Count);
        foreach (var candidate in proposals)
        {
            if (spans[candidate.SpanIndex].Chain is not { } position)
            {
                result.Add(candidate);
                continue;
            }
            // Tail options for this candidate, in order. options[0] is taken first and its slot
            // cost is added, and ClearOf may then switch to a later option.
            var options = DimensionChain.ClearTails(candidate, position, candidate.TextLengthMm ?? profile.TextLengthMm,
                profile.TextHeightMm, spans[candidate.SpanIndex].NearbyObstacles);
            // A chained candidate without any tail option is discarded.
            if (options.Count == 0) continue;
            var tail = options[0];
            var chained = ClearOf(candidate with
            {
                Chain = tail,
                Cost = candidate.Cost + DimensionChain.SlotCost(tail.Slot),
                ChainOptions = options,
            }, drawn, profile, viewScale);
            if (chained is not null) result.Add(chained);
        }
        return result;
    }

    /// <summary>
    /// The candidate itself when it conflicts with nothing drawn, else the first alternative among
    /// <see cref="RankedDimensionCandidate.ChainOptions"/> that does not; `null` when the candidate
    /// carries no alternatives or none of them is clear either.
    /// </summary>
    public static RankedDimensionCandidate? ClearOf(RankedDimensionCandidate? candidate,
        IReadOnlyList<DimensionFootprint> drawn, DimensionSearchProfile profile, double viewScale)
    {
        // True when the candidate's footprint conflicts with any drawn footprint.
        bool Meets(RankedDimensionCandidate chain)
        {
            var footprint = DimensionFootprint.Of(chain);
            for (var i = 0; i < drawn.Count; i++)
                if (DimensionJointLayout.Conflicts(footprint, drawn[i], profile, viewScale)) return true;
            return false;
        }
        // With nothing drawn, or no conflict, the candidate is returned unchanged.
        if (drawn.Count == 0 || !Meets(candidate!)) return candidate;
        // Without a chosen tail and its options, there is no alternative to try.
        if (candidate is null || candidate.Chain is not { } rejected || candidate.ChainOptions is not { } options) return null;
        // Cost without the rejected tail's slot cost, so each alternative's cost is the base plus
        // its own slot cost.
        var other = candidate.Cost - DimensionChain.SlotCost(rejected.Slot);
        foreach (var tail in options)
        {
            // The rejected tail is skipped; the other options are tried in their given order.
            if (tail == rejected) continue;
            var chain = candidate with { Chain = tail, Cost = other + DimensionChain.SlotCost(tail.Slot) };
            if (!Meets(chain)) return chain;
        }
        return null;
    }

    /// <summary>
    /// Refills the thread's obstacle cache with this span's obstacles and returns it.
    /// </summary>
    private static ProjectedObstacles Projected(IReadOnlyList<DimensionAvoidanceObstacle> obstacles,
        DimensionGridFrame grid, DimensionSearchProfile profile)
    {
        var cache = t_projected ??= new ProjectedObstacles();
        var boxes = cache.AllBoxes;
        var models = cache.ModelBoxes;
        boxes.Clear(); models.Clear();
        for (var i = 0; i < obstacles.Count; i++)
        {
            var obstacle = obstacles[i];
            // Text obstacles are left out of both indexes. They count neither for text clearance
            // nor for crossings.
            if (obstacle.Kind == DimensionObstacleKind.Text) continue;
            var projected = (obstacle.Kind, DimensionFreeSpace.ProjectBounds(obstacle.Bounds, grid));
            boxes.Add(projected);
            if (obstacle.Kind == DimensionObstacleKind.Model) models.Add(projected);
        }
        // Model grid cells are a thirty-second of the text length along the station axis and a
        // whole text length along the offset.
        var columnWidth = profile.TextLengthMm / ColumnCellsPerTextLength;
        // The all-obstacle grid uses square text-length cells and sends boxes covering more than
        // 64 cells to the always-returned list.
        cache.All.Fill(boxes, profile.TextLengthMm, profile.TextLengthMm, StationBoxes.MaximumCellsPerBox);
        cache.Model.Fill(models, columnWidth, profile.TextLengthMm, 2048);
        // Drops the memoized crossing line, since the model boxes just changed.
        cache.ForgetLastLine();
        return cache;
    }

    /// <summary>
    /// The length of the extension from its origin to the reference point, in paper units.
    /// </summary>
    private static double ExtensionCost(DimensionFootprint footprint, double viewScale) =>
        (footprint.ReferencePointMm - footprint.ExtensionFromMm!.Value).Length / viewScale;

    /// <summary>
    /// Station intervals of a range that remain after the taken zones are removed. The Y band −1..1
    /// is only a placeholder extent, and only X is returned.
    /// </summary>
    private static IEnumerable<(double Lo, double Hi)> ClearOf(DimensionStationRange range,
        IReadOnlyList<IReadOnlyList<DimensionLinear>> taken)
    {
        foreach (var box in DimensionRegion.Subtract(DimensionRegion.Box(range.MinMm, range.MaxMm, -1, 1), taken))
            yield return (box.MinX, box.MaxX);
    }

    /// <summary>
    /// How far a footprint could reach: the free set's query bounds, widened to the extension's
    /// origin if there is one, and inflated by a text and a witness extension.
    /// </summary>
    private static Rect2D Reach(DimensionCandidateSpanInput input, DimensionSearchProfile profile)
    {
        // Starts from the free-space query bounds of the span.
        var hull = DimensionFreeSpace.QueryBounds(input.Span, profile);
        if (input.ExtensionFromMm is { } from)
            hull = new(Math.Min(hull.MinX, from.X), Math.Min(hull.MinY, from.Y),
                Math.Max(hull.MaxX, from.X), Math.Max(hull.MaxY, from.Y));
        // Grows the hull by a text length, text height and witness extension on every side.
        return hull.Inflate(profile.TextLengthMm + profile.TextHeightMm + profile.WitnessExtensionMm);
    }

    /// <summary>
    /// Weighted sum in paper millimetres. Example: comfort clearance 2 and text clearance 0.5 add
    /// 2.5 × 1.5 = 3.75. End crossing is capped at 8, model crossing at 16 and group distance at
    /// 20. Slide is uncapped.
    /// </summary>
    private static double Cost(DimensionCandidateMetrics metrics, DimensionRankingPreferences preferences) =>
        2.5 * Math.Max(0, preferences.ComfortClearancePaperMm - metrics.TextClearancePaperMm) +
        1.2 * Math.Max(0, 3 - metrics.MemberEndDistancePaperMm) +
        1.0 * Math.Min(8, metrics.EndCrossingPaperMm) +
        0.18 * Math.Min(16, metrics.ModelCrossingPaperMm) +
        preferences.CenteringWeight * metrics.TextSlidePaperMm +
        0.10 * Math.Min(20, metrics.FromGroupCenterPaperMm);

    /// <summary>
    /// Measures a candidate in grid coordinates. The text box spans station+rise ± half the text
    /// height, and offset text ± half the text length. The line spans lineEnd..reference at the
    /// station. All metrics are returned divided by scale.
    /// </summary>
    private static DimensionCandidateMetrics Measure(double station, double rise, double lineEnd, double reference, double text,
        double preferredTextOffset, double t, double fullLength, double groupStation, ProjectedObstacles boxes,
        DimensionSearchProfile profile, double scale, DimensionRankingPreferences preferences)
    {
        var textY0 = station + rise - profile.TextHeightMm / 2;
        var textY1 = station + rise + profile.TextHeightMm / 2;
        var textX0 = text - profile.TextLengthMm / 2;
        var textX1 = text + profile.TextLengthMm / 2;
        var segLo = Math.Min(lineEnd, reference);
        var segHi = Math.Max(lineEnd, reference);
        // Start value: how far the text lies inside the line from its nearer end, capped at the
        // comfort clearance in model units and floored at 0.
        var textClearance = Math.Max(0, Math.Min(Math.Min(textX0 - segLo, segHi - textX1), preferences.ComfortClearancePaperMm * scale));
        var textClearanceSquared = textClearance * textClearance;
        // Only boxes near the text box, grown by the current clearance, can reduce it.
        var (nearby, nearbyCount) = boxes.All.Near(new(textY0 - textClearance, textX0 - textClearance, textY1 + textClearance, textX1 + textClearance));
        for (var i = 0; i < nearbyCount; i++)
        {
            var box = nearby[i].Box;
            // The text's station extent (textY) is compared with box X, because the projected
            // boxes carry station in X and offset in Y.
            var dx = Math.Max(0, Math.Max(box.MinX - textY1, textY0 - box.MaxX));
            var dy = Math.Max(0, Math.Max(box.MinY - textX1, textX0 - box.MaxY));
            // Squared gap between the text box and the obstacle box; 0 when they overlap.
            textClearanceSquared = Math.Min(textClearanceSquared, dx * dx + dy * dy);
        }
        var (modelCrossings, endCrossings) = boxes.Crossings(station, segLo, segHi, scale, profile.LineHalfWidthMm);
        // Member end distance is min(t, 1−t) × fullLength: the distance to the nearer end of the
        // full t range.
        return new(Math.Sqrt(textClearanceSquared) / scale, Math.Abs(text - preferredTextOffset) / scale,
            Math.Min(t, 1 - t) * fullLength / scale, modelCrossings / scale, endCrossings / scale,
            Math.Abs(station - groupStation) / scale);
    }

    /// <summary>
    /// Length of the line lineLo..lineHi at a station that lies inside model boxes, and how much of
    /// that falls in the 3-paper-mm windows at each end. Lengths are in model units.
    /// </summary>
    private static (double ModelMm, double EndMm) Crossings(StationBoxes model, double station, double lineLo, double lineHi,
        double scale, double lineHalfWidth)
    {
        // The drawn line is measured with its stroke width, not as a thin segment.
        var fragments = ModelHits ??= [];
        fragments.Clear();
        // Query area: the stroke band around the station along the full line.
        var (near, count) = model.Near(new(station - lineHalfWidth, lineLo, station + lineHalfWidth, lineHi));
        for (var i = 0; i < count; i++)
        {
            var box = near[i].Box;
            // Boxes from the always-returned list are rejected here unless they overlap the stroke
            // band.
            if (station + lineHalfWidth < box.MinX || station - lineHalfWidth > box.MaxX) continue;
            // Clips 0.75 paper mm off each line end, so obstacles the line merely touches at its
            // ends are not counted.
            var lo = Math.Max(lineLo + 0.75 * scale, box.MinY);
            var hi = Math.Min(lineHi - 0.75 * scale, box.MaxY);
            if (hi > lo) fragments.Add((lo, hi));
        }
        double total = 0, end = 0;
        // Merging counts overlapping boxes once. Example: lineLo 0, lineHi 10, scale 1, one
        // fragment 0.75..9.25 gives total 8.5, with 2.25 in each end window for end 4.5.
        foreach (var (lo, hi) in IntervalArithmetic.MergeIntervals(fragments))
        {
            total += hi - lo;
            end += Math.Max(0, Math.Min(hi, lineLo + 3 * scale) - lo) +
                   Math.Max(0, hi - Math.Max(lo, Math.Max(lineLo + 3 * scale, lineHi - 3 * scale)));
        }
        return (total, end);
    }

    /// <summary>
    /// Keeps up to limit candidates chosen for variety, each tagged with why it was kept, then
    /// orders them by cost.
    /// </summary>
    private static IReadOnlyList<RankedDimensionCandidate> Shortlist(List<RankedDimensionCandidate> proposals, double scale, int limit)
    {
        RankedDimensionCandidate[] ranked = Ranked(proposals);
        var output = new List<RankedDimensionCandidate>();
        void Retain(RankedDimensionCandidate? candidate, string reason, double spacing)
        {
            // A candidate is rejected as a near duplicate when a kept one of the same member has
            // both station and text center within spacing paper mm.
            if (candidate is null || output.Count >= limit || output.Any(c => c.MemberId == candidate.MemberId &&
                Math.Abs(c.StationMm - candidate.StationMm) < spacing * scale &&
                (c.TextCenterMm - candidate.TextCenterMm).Length < spacing * scale)) return;
            output.Add(candidate with { RetainedFor = reason });
        }
        Retain(ranked.FirstOrDefault(), "Best local score", 0.25);
        // The cheapest candidate whose text slides at most 0.08 paper mm from its preferred
        // offset.
        Retain(ranked.FirstOrDefault(c => c.Metrics.TextSlidePaperMm <= 0.08), "Centered text", 0.25);
        // A spacing of 1e-6 lets an alignment candidate in unless it is practically identical to
        // one already kept.
        Retain(ranked.FirstOrDefault(c => c.AlignsWithRequest is not null), "Shared-grid alignment option", 1e-6);
        var distinctBefore = -1;
        var distinct = 0;
        foreach (var candidate in ranked)
        {
            // The distinct member count is recomputed only when output has grown since the last
            // check.
            if (output.Count != distinctBefore)
            {
                distinct = output.Select(c => c.MemberId).Distinct().Count();
                distinctBefore = output.Count;
            }
            // Stops adding new members once three distinct members are kept.
            if (distinct >= 3) break;
            if (!output.Any(c => c.MemberId == candidate.MemberId)) Retain(candidate, "Different duct member", 0.25);
        }
        // The cheapest candidate from a (span, pocket) pair that no kept candidate uses, with a
        // wider duplicate spacing.
        Retain(ranked.FirstOrDefault(c => output.All(o => o.SpanIndex != c.SpanIndex ||
            o.PocketIndex != c.PocketIndex)), "Different text pocket", 0.75);
        foreach (var candidate in ranked)
        {
            if (output.Count >= limit) break;
            // The rest of the slots go to the cheapest candidates at least 2 paper mm apart from
            // kept ones of the same member.
            Retain(candidate, "Different line or text position", 2);
        }
        // Final order does not look at alignment. OrderBy is stable, so full ties keep the order
        // in which they were retained.
        return output.OrderBy(c => c.Cost).ThenBy(c => c.Metrics.TextSlidePaperMm).ThenBy(c => c.MemberId).ThenBy(c => c.StationMm).ToArray();
    }

    /// <summary>
    /// `Cost, TextSlide, Aligns, MemberId, Station, Index` — `Index` is the final tie-breaker, and an
    /// aligned candidate sorts before one that is not.
    /// </summary>
    private readonly record struct RankKey(double Cost, double TextSlide, bool Aligns, long MemberId, double Station, int Index)
        : IComparable<RankKey>
    {
        /// <summary>
        /// Compares Aligns with the operands reversed, so true sorts before false.
        /// </summary>
        public int CompareTo(RankKey other)
        {
            int c;
            if ((c = Cost.CompareTo(other.Cost)) != 0) return c;
            if ((c = TextSlide.CompareTo(other.TextSlide)) != 0) return c;
            if ((c = other.Aligns.CompareTo(Aligns)) != 0) return c;
            if ((c = MemberId.CompareTo(other.MemberId)) != 0) return c;
            return (c = Station.CompareTo(other.Station)) != 0 ? c : Index.CompareTo(other.Index);
        }
    }

    /// <summary>
    /// The proposals in <see cref="RankKey"/> order; ties resolve by input position.
    /// </summary>
    private static RankedDimensionCandidate[] Ranked(List<RankedDimensionCandidate> proposals)
    {
        // Sorts keys rather than candidates. Index makes every key distinct, so the unstable
        // Array.Sort still gives a fixed order.
        var keys = new RankKey[proposals.Count];
        for (var i = 0; i < keys.Length; i++)
        {
            var p = proposals[i];
            keys[i] = new(p.Cost, p.Metrics.TextSlidePaperMm, p.AlignsWithRequest is not null, p.MemberId, p.StationMm, i);
        }
        Array.Sort(keys);
        var ranked = new RankedDimensionCandidate[keys.Length];
        for (var i = 0; i < keys.Length; i++) ranked[i] = proposals[keys[i].Index];
        return ranked;
    }

    /// <summary>
    /// Unions every pair of cells where one ends at the station the other starts and their slices
    /// there overlap; returns each cell's pocket representative.
    /// </summary>
    private static int[] ConnectPockets(Cell[] cells)
    {
        // Union-find parents. Find uses path halving.
        var parent = Enumerable.Range(0, cells.Length).ToArray();
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        // Bucket by boundary station instead of testing every earlier cell.
        var ends = new Dictionary<double, List<int>>();
        // Cells are visited in order of their lower station, so every cell ending at that station
        // has already been recorded.
        foreach (var i in Enumerable.Range(0, cells.Length).OrderBy(i => cells[i].Lo))
        {
            var cell = cells[i];
            // Keys are rounded to 5 decimals, so boundaries that differ by rounding noise still
            // match. Example: A spans 0..10 with a slice 2..5 at 10, and B spans 10..20 with a
            // slice 4..8 at 10. They overlap by 1 and join one pocket.
            if (ends.TryGetValue(Math.Round(cell.Lo, 5), out var abutting) &&
                cell.TrySlice(cell.Lo, out var lo, out var hi))
                foreach (var j in abutting)
                    if (cells[j].TrySlice(cells[j].Hi, out var jLo, out var jHi) && Math.Min(hi, jHi) - Math.Max(lo, jLo) > Epsilon)
                        parent[Find(i)] = Find(j);
            // Records this cell under its upper station for cells that start there.
            var key = Math.Round(cell.Hi, 5);
            if (!ends.TryGetValue(key, out var starting)) ends[key] = starting = [];
            starting.Add(i);
        }
        // Each cell's root is its pocket id.
        return Enumerable.Range(0, cells.Length).Select(Find).ToArray();
    }

    private static double Clamp(double n, double min, double max) => Math.Max(min, Math.Min(n, max));

    /// <summary>
    /// A text-center region's boundary with its station extent, sliced across at a station.
    /// </summary>
    private sealed class Cell
    {
        /// <summary>
        /// Station extent from the boundary vertices. Enumerable.Min throws on an empty boundary.
        /// </summary>
        public Cell(IReadOnlyList<DimensionGridPoint> points)
        {
            Boundary = points;
            Lo = points.Min(p => p.StationMm); Hi = points.Max(p => p.StationMm);
        }
        public IReadOnlyList<DimensionGridPoint> Boundary { get; }
        public double Lo { get; }
        public double Hi { get; }
        /// <summary>
        /// Offset range of the boundary at a station. Every edge spanning the station within
        /// Epsilon contributes. A station outside all edges leaves lo &gt; hi and returns false.
        /// </summary>
        public bool TrySlice(double station, out double lo, out double hi)
        {
            lo = double.PositiveInfinity;
            hi = double.NegativeInfinity;
            for (var i = 0; i < Boundary.Count; i++)
            {
                var p = Boundary[i]; var q = Boundary[(i + 1) % Boundary.Count];
                if (station < Math.Min(p.StationMm, q.StationMm) - Epsilon ||
                    station > Math.Max(p.StationMm, q.StationMm) + Epsilon) continue;
                var run = q.StationMm - p.StationMm;
                // An edge at constant station adds both of its end offsets.
                if (Math.Abs(run) <= Epsilon)
                {
                    lo = Math.Min(lo, Math.Min(p.SignedOffsetMm, q.SignedOffsetMm));
                    hi = Math.Max(hi, Math.Max(p.SignedOffsetMm, q.SignedOffsetMm));
                    continue;
                }
                // Interpolates along the edge. The clamp keeps stations inside the Epsilon slack
                // from extrapolating.
                var offset = p.SignedOffsetMm + (q.SignedOffsetMm - p.SignedOffsetMm) * Clamp((station - p.StationMm) / run, 0, 1);
                lo = Math.Min(lo, offset); hi = Math.Max(hi, offset);
            }
            return lo <= hi;
        }
    }

    /// <summary>
    /// A uniform grid over obstacle boxes for rectangle queries. Boxes that are not finite, are
    /// inverted or cover too many cells are returned by every query, ahead of the rest.
    /// </summary>
    private sealed class StationBoxes
    {
        /// <summary>
        /// Padding added to each query area before mapping it to cells.
        /// </summary>
        private const double MarginMm = 1;
        public const int MaximumCellsPerBox = 64;

        private int _count;
        private int _alwaysCount;
        private double _originX;
        private double _originY;
        private double _cellX;
        private double _cellY;
        private int _columns;
        private int _rows;
        /// <summary>
        /// Query generation: a box is already collected in the current query when its _seen entry
        /// equals _stamp.
        /// </summary>
        private int _stamp;

        private (DimensionObstacleKind Kind, Rect2D Box)[] _boxes = [];
        private int[] _always = [];
        private int[] _cellStart = [];
        private int[] _cellBoxes = [];
        private int[] _fill = [];
        /// <summary>
        /// Cell range of each box. (0, −1, 0, −1) marks a box that is not in the cells.
        /// </summary>
        private (int ColumnLo, int ColumnHi, int RowLo, int RowHi)[] _spans = [];
        private int[] _seen = [];
        private (DimensionObstacleKind Kind, Rect2D Box)[] _found = [];

        /// <summary>
        /// Builds the grid as compressed cell lists. Box counts go into cell+1, a prefix sum turns
        /// them into start offsets, and a second pass writes box indexes into _cellBoxes.
        /// </summary>
        public void Fill(List<(DimensionObstacleKind Kind, Rect2D Box)> boxes, double cellXMm, double cellYMm, int maximumCellsPerBox)
        {
            _count = boxes.Count;
            // Grow keeps nothing from the old array, so each buffer is fully rewritten or only
            // read up to _count.
            Grow(ref _boxes, _count);
            boxes.CopyTo(_boxes);
            Grow(ref _seen, _count);
            Grow(ref _found, _count);
            Grow(ref _spans, _count);
            Grow(ref _always, _count);

            // Bounds cover finite boxes only. With none, minX > maxX, and the grid becomes a
            // single cell at the origin.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (var i = 0; i < _count; i++)
            {
                var box = _boxes[i].Box;
                if (!Finite(box)) continue;
                minX = Math.Min(minX, box.MinX);
                minY = Math.Min(minY, box.MinY);
                maxX = Math.Max(maxX, box.MaxX);
                maxY = Math.Max(maxY, box.MaxY);
            }
            var cellX = cellXMm > 0 ? cellXMm : 1;
            var cellY = cellYMm > 0 ? cellYMm : 1;
            if (minX <= maxX)
            {
                // Coarsen until the grid holds no more than a few cells per box.
                while ((Math.Floor((maxX - minX) / cellX) + 1) * (Math.Floor((maxY - minY) / cellY) + 1) > 4.0 * _count + 16)
                {
                    cellX *= 2;
                    cellY *= 2;
                }
            }
            else
            {
                minX = minY = 0;
            }
            _originX = minX;
            _originY = minY;
            _cellX = cellX;
            _cellY = cellY;
            _columns = minX <= maxX ? (int)Math.Floor((maxX - minX) / cellX) + 1 : 1;
            _rows = minY <= maxY ? (int)Math.Floor((maxY - minY) / cellY) + 1 : 1;

            var cellCount = _columns * _rows;
            Grow(ref _cellStart, cellCount + 1);
            Array.Clear(_cellStart, 0, cellCount + 1);
            var start = _cellStart;
            _alwaysCount = 0;
            for (var k = 0; k < _count; k++)
            {
                var box = _boxes[k].Box;
                // Non-finite or inverted boxes go to the always list.
                if (!Finite(box) || box.MaxX < box.MinX || box.MaxY < box.MinY)
                {
                    _always[_alwaysCount++] = k;
                    _spans[k] = (0, -1, 0, -1);
                    continue;
                }
                var span = (ColumnLo: Column(box.MinX), ColumnHi: Column(box.MaxX), RowLo: Row(box.MinY), RowHi: Row(box.MaxY));
                // Boxes covering more cells than allowed also go to the always list. The long
                // multiplication keeps the product from overflowing.
                if ((long)(span.ColumnHi - span.ColumnLo + 1) * (span.RowHi - span.RowLo + 1) > maximumCellsPerBox)
                {
                    _always[_alwaysCount++] = k;
                    _spans[k] = (0, -1, 0, -1);
                    continue;
                }
                _spans[k] = span;
                for (var row = span.RowLo; row <= span.RowHi; row++)
                    for (var column = span.ColumnLo; column <= span.ColumnHi; column++)
                        start[row * _columns + column + 1]++;
            }
            // Prefix sum: cell c's boxes occupy _cellBoxes[start[c]..start[c+1]).
            for (var q = 1; q <= cellCount; q++) start[q] += start[q - 1];

            Grow(ref _cellBoxes, start[cellCount]);
            Grow(ref _fill, cellCount + 1);
            // _fill is the write cursor per cell. It starts at each cell's start offset.
            Array.Copy(start, _fill, cellCount + 1);
            for (var r = 0; r < _count; r++)
            {
                var (columnLo, columnHi, rowLo, rowHi) = _spans[r];
                for (var row = rowLo; row <= rowHi; row++)
                    for (var column = columnLo; column <= columnHi; column++)
                        _cellBoxes[_fill[row * _columns + column]++] = r;
            }
        }

        /// <summary>
        /// Enlarges to at least length, doubling when that is more, without copying old contents.
        /// </summary>
        private static void Grow<T>(ref T[] array, int length)
        {
            if (array.Length < length) array = new T[Math.Max(length, array.Length * 2)];
        }

        /// <summary>The boxes that may meet <paramref name="area"/>, as a shared buffer and its count.</summary>
        public ((DimensionObstacleKind Kind, Rect2D Box)[] Boxes, int Count) Near(Rect2D area)
        {
            // A non-finite area returns every box, in the stored buffer.
            if (!Finite(area)) return (_boxes, _count);
            // Wrap guard: rather than overflow, _seen is cleared and stamping restarts at 1.
            if (++_stamp == int.MaxValue)
            {
                Array.Clear(_seen, 0, _seen.Length);
                _stamp = 1;
            }
            var count = 0;
            // Always-returned boxes come first in every result.
            for (var i = 0; i < _alwaysCount; i++)
            {
                var index = _always[i];
                _seen[index] = _stamp;
                _found[count++] = _boxes[index];
            }
            // _found is shared, so the next Near on this instance overwrites it.
            return (_found, Collect(area, count));
        }

        private int Collect(Rect2D area, int count)
        {
            // Areas outside the grid clamp to edge cells, so callers still filter by exact
            // geometry.
            var columnLo = Column(area.MinX - MarginMm);
            var columnHi = Column(area.MaxX + MarginMm);
            var rowLo = Row(area.MinY - MarginMm);
            var rowHi = Row(area.MaxY + MarginMm);
            for (var row = rowLo; row <= rowHi; row++)
                for (var column = columnLo; column <= columnHi; column++)
                {
                    var cell = row * _columns + column;
                    for (var i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                    {
                        var index = _cellBoxes[i];
                        if (_seen[index] == _stamp) continue;
                        _seen[index] = _stamp;
                        _found[count++] = _boxes[index];
                    }
                }
            return count;
        }

        private int Column(double x) => Clamp((x - _originX) / _cellX, _columns);

        private int Row(double y) => Clamp((y - _originY) / _cellY, _rows);

        /// <summary>
        /// Maps a fractional cell coordinate to an index in 0..count−1. Truncation floors it, since
        /// negatives were clamped to 0 first.
        /// </summary>
        private static int Clamp(double cells, int count)
        {
            if (cells <= 0) return 0;
            if (cells >= count - 1) return count - 1;
            return (int)cells;
        }

        /// <summary>
        /// Finiteness test for each corner coordinate.
        /// </summary>
        private static bool Finite(Rect2D box) =>
            DimensionObstacleIndex.IsFinite(box.MinX) && DimensionObstacleIndex.IsFinite(box.MinY) &&
            DimensionObstacleIndex.IsFinite(box.MaxX) && DimensionObstacleIndex.IsFinite(box.MaxY);
    }
}
