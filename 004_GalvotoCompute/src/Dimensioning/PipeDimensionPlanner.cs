/*
 * Turns the selected pipes of a plan view into a dimension plan that says which straight pipe legs
 * are measured from which grid, and which are skipped and why. Plan runs one pass: pipe runs are
 * cut into legs of consecutive selected pipes on one line, legs under the minimum length are
 * dropped, side-by-side legs are grouped, each group is given its nearest parallel grid, and then
 * at most one leg per plan line and grid is kept. Each filtering stage appends to one shared skip
 * list, and a leg rejected at one stage never reaches the later ones. All geometry is in the
 * view's plan millimetres, where a grid frame gives each point a station along the grid and a
 * signed offset from it.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static class PipeDimensionPlanner
{
    /// <summary>
    /// Used for three 1 mm tests: whether a piece's ends sit on the current leg's line, whether a
    /// leg's midpoint lies on a grid's own line, and which grids count as off a leg's line when
    /// alternatives are chosen.
    /// </summary>
    public const double SamePlanLineToleranceMm = 1;
    /// <summary>Offset within which two legs measured from one grid are taken
    /// to lie on the same plan line.</summary>
    public const double StackedPipeToleranceMm = 5;
    /// <summary>A selected pipe with a degenerate near-zero length is a modelling
    /// artifact, not a dimensionable leg; it cannot define a direction, a frame,
    /// or a station once projected.</summary>
    private const double MinimumPlanLengthMm = 1e-3;

    public static PipeDimensionPlan Plan(
        PipeDimensionEmissionInput input,
        IReadOnlySet<(long GridId, long PipeId)> dimensionedPairs,
        double minimumMm)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(dimensionedPairs);
        // The negated test also rejects NaN, because NaN >= 0 is false; IsInfinity then catches
        // positive infinity.
        if (!(minimumMm >= 0) || double.IsInfinity(minimumMm))
            throw new ArgumentOutOfRangeException(nameof(minimumMm), minimumMm,
                "Minimum length must be zero or more.");

        // Stages append in order, so the returned skips list ineligible pipes first, then short
        // legs, then grid and plan-line rejections.
        var skips = new List<PipeDimensionSkip>();
        var candidateLegs = new List<Leg>();
        foreach (var result in Legs(input, skips))
        {
            // With minimumMm 0 no leg is dropped, since lengths are never negative; a leg exactly
            // at the minimum is kept.
            if (result.LengthMm < minimumMm)
            {
                skips.Add(result.Skip(PipeDimensionSkipReason.ShorterThanMinimum));
                continue;
            }
            candidateLegs.Add(result);
        }

        // grouped keeps the grouper's own groups, whose stretches SharedSpans later turns into
        // station bands; groups also holds one-leg groups for legs the grouper left alone.
        var (groups, grouped) = SideBySide(candidateLegs, input.AngleLimits);
        var assigned = AssignGrids(groups, input.Grids,
            input.ReachPastEndMm, skips);
        // Other parallel grids off each leg's line, nearest first, offered as
        // alternatives to the grid the leg was assigned.
        var alternatives = assigned.SelectMany(b => b.Legs.Select(leg =>
            (leg, Grids: Alternatives(input, leg, b.Grid))))
            .ToDictionary(x => x.leg, x => x.Grids);
        // Alternatives are built before this pass because a leg also counts as already dimensioned
        // when one of its pieces was dimensioned from any of these grids.
        var winners = OnePerPlanLine(assigned, dimensionedPairs, alternatives, skips);
        var bundles = new List<PipeDimensionBundle>();
        foreach (var bundle in assigned)
        {
            // Legs are listed by signed offset, so they read across the grid from one side to the
            // other; equal offsets fall back to the key pipe id for a stable order.
            var ordered = bundle.Legs.Where(winners.Contains)
                .OrderBy(leg => leg.OffsetFrom(bundle.Grid.Frame))
                .ThenBy(leg => leg.KeyPipeId)
                .ToArray();
            // A bundle whose legs all lost is dropped, and since the id counts only bundles
            // already added, ids stay consecutive (bundle-1, bundle-2) with no gap.
            if (ordered.Length == 0) continue;
            bundles.Add(new PipeDimensionBundle(
                $"bundle-{bundles.Count + 1}",
                bundle.Grid,
                ordered.Select(leg => leg.Result with { Alternatives = alternatives[leg] })
                    .ToArray(),
                SharedSpans(ordered, bundle.Grid.Frame, grouped)));
        }
        return new PipeDimensionPlan(bundles, skips);
    }

    /// <summary>
    /// Grids parallel to the leg are ranked by DistanceTo, which is null for grids out of reach;
    /// the assigned grid and any grid whose line the leg's midpoint lies within 1 mm of are then
    /// removed.
    /// </summary>
    private static DimensionGrid[] Alternatives(PipeDimensionEmissionInput input, Leg leg,
        DimensionGrid first) =>
        DimensionGridSelection.RankedParallel(input.Grids, leg.Direction,
                frame => leg.DistanceTo(frame, input.ReachPastEndMm))
            .Where(g => g.ElementId != first.ElementId &&
                        Math.Abs(leg.OffsetFrom(g.Frame)) > SamePlanLineToleranceMm)
            .ToArray();

    /// <summary>Splits each pipe run into legs of consecutive selected pipes
    /// that lie on one line.</summary>
    private static List<Leg> Legs(PipeDimensionEmissionInput input,
        List<PipeDimensionSkip> skips)
    {
        // A later segment with the same id overwrites an earlier one; the map turns each run
        // member back into its raw segment.
        var pipesById = new Dictionary<ElementKey, RawPipeSegment>();
        foreach (var pipe in input.Raw.PipeSegments)
            pipesById[pipe.ElementId] = pipe;
        var result = Topology.PipeRuns.PipeRunEngine.Discover(
            Topology.PipeRuns.PipeRunInputBuilder.Build(input.Raw, input.AngleLimits));

        var legs = new List<Leg>();
        var current = new List<Piece>();
        // Close copies the pieces into a leg before clearing, so the same list is reused for the
        // next leg of the run.
        void Close(string runId)
        {
            if (current.Count == 0) return;
            legs.Add(Leg.Of(runId, current.ToArray()));
            current.Clear();
        }
        foreach (var run in result.Runs)
        {
            foreach (var member in run.Members.OrderBy(member => member.PositionInRun))
            {
                // Non-pipe members are passed over without closing the leg, so pipes on either
                // side of them can still form one leg.
                if (member.Kind is not Topology.PipeRuns.PipeRunNodeKind.Pipe) continue;
                var selected = input.SelectedPipeIds.Contains(member.ElementId);
                // TryPiece sets piece even when it fails, which is why the ineligible branch can
                // still test the piece's ends below.
                if (!TryPiece(pipesById[member.ElementId], input, out var piece))
                {
                    if (selected)
                        skips.Add(new PipeDimensionSkip($"pipe-{member.ElementId.ElementId}",
                            [member.ElementId.ElementId],
                            PipeDimensionSkipReason.NotEligible));
                    // An excluded piece only ends the current leg when it
                    // leaves that leg's line.
                    if (current.Count > 0 && !HasEndsOnLine(Longest(current), piece!)) Close(run.RunId);
                    continue;
                }
                // An eligible pipe that was not selected always splits the leg, even when it lies
                // on the same line.
                if (!selected)
                {
                    Close(run.RunId);
                    continue;
                }
                // Each new piece is checked against the longest piece so far, not the previous
                // one, so the reference line changes only when a longer piece joins.
                if (current.Count > 0 && !IsOnLine(Longest(current), piece!)) Close(run.RunId);
                current.Add(piece!);
            }
            // Closing after every run keeps a leg from spanning two runs.
            Close(run.RunId);
        }
        return legs;
    }

    private static bool TryPiece(RawPipeSegment pipe, PipeDimensionEmissionInput input,
        out Piece piece)
    {
        var start = input.ViewFrame.ProjectModelPointToViewMm(
            new Elements.Point3D(pipe.StartPoint.X, pipe.StartPoint.Y, pipe.StartPoint.Z));
        var end = input.ViewFrame.ProjectModelPointToViewMm(
            new Elements.Point3D(pipe.EndPoint.X, pipe.EndPoint.Y, pipe.EndPoint.Z));
        piece = new Piece(pipe, start, end);
        // A pipe whose ends project to nearly the same plan point fails the 1e-3 mm test first,
        // since it has no usable direction.
        return piece.LengthMm >= MinimumPlanLengthMm &&
               // A riser or steep leg is not a usable direction feature.
               !input.AngleLimits.IsRiser(pipe.StartPoint, pipe.EndPoint, input.Raw.ViewContext) &&
               !input.AngleLimits.IsSteepOffset(pipe.StartPoint, pipe.EndPoint, input.Raw.ViewContext);
    }

    /// <summary>The run's longest piece, which defines the leg's direction.
    /// Ties break by the smallest pipe id.</summary>
    private static Piece Longest(IReadOnlyList<Piece> pieces) =>
        pieces.OrderByDescending(piece => piece.LengthMm)
            .ThenBy(piece => piece.Pipe.ElementId)
            .First();

    /// <summary>Parallel to the line, with both ends within
    /// <see cref="SamePlanLineToleranceMm"/> of it.</summary>
    private static bool IsOnLine(Piece line, Piece piece) =>
        DimensionGridSelection.IsParallel(
            new DimensionGridFrame(line.StartMm, line.Direction), piece.Direction) &&
        HasEndsOnLine(line, piece);

    /// <summary>
    /// The frame takes the line piece's start as origin and its direction as axis, so
    /// SignedOffsetMm is each end's sideways distance; a piece whose ends lie 2 mm to the side
    /// fails.
    /// </summary>
    private static bool HasEndsOnLine(Piece line, Piece piece)
    {
        var frame = new DimensionGridFrame(line.StartMm, line.Direction);
        return Math.Abs(frame.Project(piece.StartMm).SignedOffsetMm) <= SamePlanLineToleranceMm &&
               Math.Abs(frame.Project(piece.EndMm).SignedOffsetMm) <= SamePlanLineToleranceMm;
    }

    /// <summary>One group per set of legs that run side by side; every leg
    /// that is in no such set becomes a group of its own.</summary>
    private static (List<IReadOnlyList<Leg>> Groups, IReadOnlyList<Topology.PipeGrouping.PipeGroup> Grouped) SideBySide(IReadOnlyList<Leg> legs,
        Configuration.PipeAngleLimits angleLimits)
    {
        // Legs are keyed by their key pipe id, which is the id handed to the grouper, so its
        // members can be mapped back to legs.
        var byId = legs.ToDictionary(leg => leg.KeyPipeId);
        // Leg ends are passed with z set to 0 and the elevation given separately, so the grouper
        // compares legs in plan; the flat angle limit serves as its same-slope tolerance.
        var grouped = Topology.PipeGrouping.PipeGrouper.Group(
            legs.Select(leg => new Topology.PipeGrouping.PipeGroupingInput(
                ElementKey.Host(leg.KeyPipeId),
                new Elements.Point3D(leg.StartMm.X, leg.StartMm.Y, 0),
                new Elements.Point3D(leg.EndMm.X, leg.EndMm.Y, 0),
                leg.Result.DiameterMm,
                leg.SystemAbbreviation,
                leg.CenterElevationMm)
            {
                InsulationThicknessMm = leg.Result.InsulationThicknessMm
            }).ToArray(),
            new Topology.PipeGrouping.PipeGroupingSettings
            {
                SameSlopeDegrees = angleLimits.FlatDegrees
            }).Groups;
        var groups = grouped.Select(group => (IReadOnlyList<Leg>)group.AllMembers
            .Select(member => byId[member.ElementId.ElementId]).ToArray()).ToList();
        var together = new HashSet<long>(grouped.SelectMany(group => group.AllMembers)
            .Select(member => member.ElementId.ElementId));
        // Legs in no grouper group are appended as one-leg groups after all grouped ones.
        groups.AddRange(legs.Where(leg => !together.Contains(leg.KeyPipeId)).Select(IReadOnlyList<Leg> (leg) => [leg]));
        return (groups, grouped);
    }

    /// <summary>Each group takes the grid nearest its longest leg that has a
    /// parallel grid; legs not parallel to that grid are placed one by one.
    /// A leg lying on its grid's own line has nothing to measure there, so it
    /// moves to the nearest parallel grid off its line.</summary>
    private static List<Assigned> AssignGrids(IReadOnlyList<IReadOnlyList<Leg>> groups,
        IReadOnlyList<DimensionGrid> grids, double reachPastEndMm, List<PipeDimensionSkip> skips)
    {
        var assigned = new List<Assigned>();
        foreach (var group in groups)
        {
            // With no grids at all, every leg of the group is skipped with the same reason.
            if (grids.Count == 0)
            {
                skips.AddRange(group.Select(leg => leg.Skip(PipeDimensionSkipReason.NoVisibleStraightGrid)));
                continue;
            }
            // The group first tries one shared grid; only legs parallel to it are placed there
            // together.
            var shared = NearestGrid(group);
            var sharedLegs = shared is null ? [] : group.Where(leg => DimensionGridSelection
                .IsParallel(shared.Frame, leg.Direction))
                .ToArray();
            if (shared is not null) Assign(shared, sharedLegs);
            // Except compares Leg references, so exactly the legs not parallel to the shared grid
            // remain.
            var rest = group.Except(sharedLegs).ToArray();
            if (rest.Length == 0) continue;
            foreach (var leg in rest)
            {
                var grid = NearestGrid([leg]);
                if (grid is null)
                    skips.Add(leg.Skip(PipeDimensionSkipReason.NoParallelGrid));
                else
                    Assign(grid, [leg]);
            }
        }
        return assigned;

        // The longest leg that has any parallel grid sets the direction; each candidate grid is
        // scored by the smallest DistanceTo among the group's legs parallel to it, with nulls from
        // out-of-reach legs ignored by Min, so a grid close to any one leg can win.
        DimensionGrid? NearestGrid(IReadOnlyList<Leg> legs)
        {
            var longest = legs
                .OrderByDescending(leg => leg.LengthMm)
                .ThenBy(leg => leg.KeyPipeId)
                .FirstOrDefault(leg => grids.Any(grid => DimensionGridSelection.IsParallel(
                    grid.Frame, leg.Direction)));
            if (longest is null) return null;
            return DimensionGridSelection.NearestParallel(grids, longest.Direction,
                frame => legs.Where(leg => DimensionGridSelection.IsParallel(frame, leg.Direction))
                    .Min(leg => leg.DistanceTo(frame, reachPastEndMm)));
        }

        void Assign(DimensionGrid grid, IReadOnlyList<Leg> legs)
        {
            var offLine = new List<Leg>();
            foreach (var leg in legs)
            {
                // A leg whose midpoint is, for example, 0.5 mm from the grid's line has no offset
                // to measure there.
                if (Math.Abs(leg.OffsetFrom(grid.Frame)) <= SamePlanLineToleranceMm)
                {
                    // The first ranked parallel grid more than 1 mm off the leg's line takes the
                    // leg; if none exists, the leg is skipped as lying on its grid.
                    var other = DimensionGridSelection.RankedParallel(grids, leg.Direction,
                            frame => leg.DistanceTo(frame, reachPastEndMm))
                        .FirstOrDefault(g => Math.Abs(leg.OffsetFrom(g.Frame)) > SamePlanLineToleranceMm);
                    if (other is null)
                        skips.Add(leg.Skip(PipeDimensionSkipReason.OnGrid));
                    else
                        assigned.Add(new Assigned(other, [leg]));
                }
                else
                {
                    offLine.Add(leg);
                }
            }
            // Legs off the grid's line share one Assigned entry, so they later form one bundle.
            if (offLine.Count > 0) assigned.Add(new Assigned(grid, offLine));
        }
    }

    /// <summary>At most one leg per plan line and grid carries a dimension.
    /// A leg already dimensioned from this grid or from one of its alternatives
    /// is skipped, but still claims its line; of the rest, longer legs claim
    /// first.</summary>
    private static HashSet<Leg> OnePerPlanLine(IReadOnlyList<Assigned> assigned,
        IReadOnlySet<(long GridId, long PipeId)> dimensionedPairs,
        IReadOnlyDictionary<Leg, DimensionGrid[]> alternatives, List<PipeDimensionSkip> skips)
    {
        var winners = new HashSet<Leg>();
        // Entries are grouped by grid id because moved legs can add several Assigned entries for
        // one grid, and all of them compete for its plan lines.
        foreach (var grid in assigned.GroupBy(bundle => bundle.Grid.ElementId))
        {
            var claimed = new List<(double Offset, DimensionStationRange Stations)>();
            // Already-dimensioned legs come first so their lines are claimed before any new leg is
            // tested; new legs follow longest first, with the key pipe id breaking ties.
            var ranked = grid
                .SelectMany(bundle => bundle.Legs.Select(leg =>
                    (leg, offset: leg.OffsetFrom(bundle.Grid.Frame),
                        stations: leg.StationsOn(bundle.Grid.Frame),
                        written: leg.Result.PiecesInOrder.Any(piece =>
                            dimensionedPairs.Contains((grid.Key, piece.PipeId)) ||
                            alternatives[leg].Any(g => dimensionedPairs.Contains((g.ElementId, piece.PipeId)))))))
                .OrderByDescending(item => item.written)
                .ThenByDescending(item => item.leg.LengthMm)
                .ThenBy(item => item.leg.KeyPipeId);
            foreach (var (leg, offset, stations, written) in ranked)
            {
                if (written)
                {
                    skips.Add(leg.Skip(PipeDimensionSkipReason.AlreadyDimensioned));
                }
                else
                {
                    // A leg loses when a claimed leg lies within 5 mm of its offset and covers
                    // more than half its station length: with a claimed leg at offset 100 over
                    // stations 0..1000, a leg at offset 103 over 400..1400 overlaps 600 > 500 and
                    // is skipped, while one over 600..1600 overlaps 400 and wins.
                    if (claimed.Any(other => Math.Abs(other.Offset - offset) <= StackedPipeToleranceMm &&
                            StationOverlap(other.Stations, stations) > (stations.MaxMm - stations.MinMm) / 2))
                    {
                        skips.Add(leg.Skip(PipeDimensionSkipReason.SharesPlanLine));
                        continue;
                    }
                    winners.Add(leg);
                }
                // Already-dimensioned legs and winners claim their line; a leg skipped as sharing
                // a line does not, because the continue above jumps past this.
                claimed.Add((offset, stations));
            }
        }
        return winners;
    }

    /// <summary>The station bands, on the bundle's grid, along which at least
    /// two of its legs run side by side. Bands of the same legs that touch or
    /// overlap are merged.</summary>
    private static IReadOnlyList<PipeDimensionSharedSpan> SharedSpans(
        IReadOnlyList<Leg> legs, DimensionGridFrame grid,
        IReadOnlyList<Topology.PipeGrouping.PipeGroup> grouped)
    {
        // Only this bundle's legs are indexed, so stretch members from other bundles are ignored.
        var byId = legs.ToDictionary(leg => leg.KeyPipeId);
        var spans = new List<PipeDimensionSharedSpan>();
        foreach (var group in grouped)
        {
            foreach (var stretch in group.Stretches.OrderBy(stretch => stretch.AlongStartMm))
            {
                var members = stretch.Members
                    .Where(member => byId.ContainsKey(member.ElementId.ElementId))
                    .Select(member => byId[member.ElementId.ElementId])
                    .ToArray();
                if (members.Length < 2) continue;
                // Stretch ends are given as distances along the group's own direction and are
                // turned into stations on this grid.
                var start = Station(stretch.AlongStartMm);
                var end = Station(stretch.AlongEndMm);
                // The band is cut to the stations every member covers: the highest member start
                // and the lowest member end.
                var low = Math.Max(Math.Min(start, end),
                    members.Max(leg => leg.StationsOn(grid).MinMm));
                var high = Math.Min(Math.Max(start, end),
                    members.Min(leg => leg.StationsOn(grid).MaxMm));
                if (high <= low) continue;
                var ids = members.Select(leg => leg.Result.LegId)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                // A band for the same sorted leg ids that touches an existing one within 1 mm is
                // merged: 0..500 and 500.5..800 become 0..800.
                var index = spans.FindIndex(span => span.LegIds.SequenceEqual(ids) &&
                    low <= span.MaxStationMm + 1 && high >= span.MinStationMm - 1);
                if (index < 0)
                    spans.Add(new PipeDimensionSharedSpan(ids, low, high));
                else
                    spans[index] = new PipeDimensionSharedSpan(ids,
                        Math.Min(low, spans[index].MinStationMm),
                        Math.Max(high, spans[index].MaxStationMm));
            }

            // Maps a distance along the group's axis from its origin to a station on this bundle's
            // grid.
            double Station(double along) =>
                grid.Project(group.OriginMm + group.AlongDirection * along).StationMm;
        }
        return spans;
    }

    /// <summary>
    /// Negative when the ranges are apart, giving the gap: 0..10 and 15..20 give 10 - 15 = -5.
    /// </summary>
    private static double StationOverlap(DimensionStationRange a, DimensionStationRange b) =>
        Math.Min(a.MaxMm, b.MaxMm) - Math.Max(a.MinMm, b.MinMm);

    private sealed record Piece(RawPipeSegment Pipe, Point2D StartMm, Point2D EndMm)
    {
        /// <summary>
        /// Length and direction come from the projected plan points, not the model points.
        /// </summary>
        public double LengthMm => (EndMm - StartMm).Length;
        public Vector2D Direction => (EndMm - StartMm).Normalize();
    }

    /// <summary>A grid and the legs measured from it.</summary>
    private sealed record Assigned(DimensionGrid Grid, IReadOnlyList<Leg> Legs);

    /// <summary>Consecutive selected pipes of one run on one line, measured as
    /// a single dimension leg.</summary>
    private sealed class Leg
    {
        /// <summary>
        /// Key id, system, elevation and direction are all taken from the longest piece, which
        /// stands for the whole leg.
        /// </summary>
        private Leg(PipeDimensionLeg result, Piece longest, Point2D startMm, Point2D endMm)
        {
            Result = result;
            KeyPipeId = longest.Pipe.ElementId.ElementId;
            SystemAbbreviation = longest.Pipe.SystemAbbreviation;
            CenterElevationMm = longest.Pipe.CenterElevation;
            Direction = longest.Direction;
            StartMm = startMm;
            EndMm = endMm;
        }

        public PipeDimensionLeg Result { get; }
        /// <summary>The longest piece's pipe id, used for grouping and
        /// ordering.</summary>
        public long KeyPipeId { get; }
        public string SystemAbbreviation { get; }
        public double CenterElevationMm { get; }
        /// <summary>The direction of the run's longest piece (see
        /// <see cref="Longest"/>).</summary>
        public Vector2D Direction { get; }
        /// <summary>The leg's ends: the extreme projections of all its pieces
        /// onto the longest piece's line.</summary>
        public Point2D StartMm { get; }
        public Point2D EndMm { get; }
        public double LengthMm => (EndMm - StartMm).Length;

        public static Leg Of(string runId, IReadOnlyList<Piece> pieces)
        {
            var longest = Longest(pieces);
            var along = longest.Direction;
            // Every piece end is measured along the longest piece's line from its start: with that
            // start at (0,0), direction (1,0) and ends at x = -200, 0, 1000 and 1500, the leg runs
            // from (-200,0) to (1500,0), length 1700.
            var offsets = pieces.SelectMany(piece => new[] { piece.StartMm, piece.EndMm })
                .Select(point => (point - longest.StartMm).DotProduct(along)).ToArray();
            // The anchor is the piece with the largest outer size, diameter plus twice the
            // insulation, with missing insulation counted as 0; its diameter and insulation are
            // reported for the leg.
            var anchor = pieces.OrderByDescending(
                    piece => piece.Pipe.Diameter + 2 * (piece.Pipe.InsulationThicknessMm ?? 0))
                .ThenBy(piece => piece.Pipe.ElementId).First().Pipe;
            return new Leg(
                new PipeDimensionLeg($"{runId}:leg-{longest.Pipe.ElementId.ElementId}", runId,
                    pieces.Select(piece => new PipeDimensionPiece(
                        piece.Pipe.ElementId.ElementId, piece.StartMm, piece.EndMm)).ToArray(),
                    anchor.Diameter, anchor.InsulationThicknessMm),
                longest, longest.StartMm + along * offsets.Min(),
                longest.StartMm + along * offsets.Max());
        }

        /// <summary>
        /// The offset is taken at the leg's midpoint, so a leg that is not quite parallel to the
        /// grid gets its mean offset.
        /// </summary>
        public double OffsetFrom(DimensionGridFrame grid) =>
            grid.Project(StartMm + (EndMm - StartMm) * 0.5).SignedOffsetMm;

        /// <summary>The distance from the grid's line, or null when the leg
        /// lies more than <paramref name="reachPastEndMm"/> beyond the grid's
        /// own extent.</summary>
        public double? DistanceTo(DimensionGridFrame grid, double reachPastEndMm)
        {
            // For a grid with an extent, a leg whose gap from that extent is at least the reach is
            // out: with reach 200 and grid stations 0..1000, a leg over 1300..1500 gives -300 +
            // 200 <= 0 and returns null, while one over 1100..1500 gives 100 and returns its
            // distance.
            if (grid.Stations is { } reach)
            {
                var stations = StationsOn(grid);
                if (StationOverlap(stations, reach) + reachPastEndMm <= 0) return null;
            }
            return Math.Abs(OffsetFrom(grid));
        }

        /// <summary>
        /// Min and max are taken because the leg's start may project to a higher station than its
        /// end.
        /// </summary>
        public DimensionStationRange StationsOn(DimensionGridFrame grid)
        {
            var start = grid.Project(StartMm).StationMm;
            var end = grid.Project(EndMm).StationMm;
            return new DimensionStationRange(Math.Min(start, end), Math.Max(start, end));
        }

        /// <summary>
        /// The skip carries the leg id and every pipe id in the leg, so all its pipes are reported
        /// together.
        /// </summary>
        public PipeDimensionSkip Skip(PipeDimensionSkipReason reason) =>
            new(Result.LegId, Result.PiecesInOrder.Select(piece => piece.PipeId).ToArray(), reason);
    }
}
