using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Places the dimensions of each pipe bundle's legs in stacks along the bundle's grid line, clear of what is already
/// drawn, and falls back to extensions past the pipe ends and to other grid lines where a stack does not fit.
/// </summary>
public static partial class PipeDimensionStackPlacer
{
    // The spatial index cell edge.
    private const double IndexCellSizeMm = 600.0;

    // The largest miss, in millimetres, that still counts as "the pipe lies on this grid line".
    private const double Epsilon = 1e-6;

    /// <summary>Puts every piece in <paramref name="input"/> on a run, stacking and extending where a row will not fit.</summary>
    public static PipeDimensionLayoutResult Place(PipeDimensionLayoutInput input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));

        var search = new Search(input);

        AutoTagLiveProgress.BeginStep(0, input.Bundles.Count);

        foreach (var bundle in input.Bundles)
        {
            // Each bundle is one grid-line's worth of work, so the cancel button takes effect between bundles.
            AutoTagLiveProgress.ThrowIfCancelRequested();
            // A bundle is counted as done before it runs.
            AutoTagLiveProgress.ReportUnitDone();

            search.TryBundle(bundle);
        }

        // Runs after every bundle, so own-line stacks of all bundles are drawn before extensions
        // and fallbacks compete for room.
        search.Finish();

        return search.Result();
    }

    /// <summary>
    /// The plan areas the search reads obstacles from, for every bundle in <paramref name="bundles"/> and for every
    /// fallback grid line of its legs.
    /// </summary>
    public static IReadOnlyList<Galvoto.Compute.Placement.Math.Rect2D> SearchRegions(
        IReadOnlyList<PipeDimensionBundle> bundles,
        Galvoto.Compute.Placement.Math.Rect2D? cropMm,
        DimensionLayoutSettings settings)
    {
        if (bundles is null) throw new ArgumentNullException(nameof(bundles));
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        var regions = new List<Galvoto.Compute.Placement.Math.Rect2D>();

        // Covers each bundle and also the single-leg copies that Finish later tries on fallback
        // grid lines, so obstacles are read for those areas as well.
        foreach (var bundle in bundles.SelectMany(b => new[] { b }
                .Concat(b.Legs.SelectMany(leg => DimensionGridSelection.PlacementFallbacks(leg.Alternatives).Select(target => Single(b, leg, target))))))
        {
            var reaches = bundle.Legs
                .SelectMany(leg => Reaches(leg, bundle.Grid.Frame, cropMm, settings.ViewScale)
                    .Concat(Stretches(leg, bundle.Grid.Frame, cropMm, settings, _ => Array.Empty<DimensionAvoidanceObstacle>())))
                .ToArray();

            if (reaches.Length == 0) continue;

            var profile = settings.Profile.AtValue(reaches.Max(r => r.ValueMm));
            // Mirrors Row.FarthestMm, which is half the largest offset, with the past-grid row
            // distance as a floor. Offsets of 1200 give 600 unless RowMm is larger. The region
            // then reaches as far past the grid line as that row's extension.
            var grid = Math.Max(DimensionPastGrid.RowMm(profile), reaches.Max(r => Math.Max(Math.Abs(r.From.SignedOffsetMm), Math.Abs(r.To.SignedOffsetMm))) / 2.0);
            var extension = DimensionPastGrid.ExtensionMm(grid, profile);

            regions.AddRange(reaches.Select(reach => DimensionFreeSpace.QueryBounds(reach.Span(bundle.Grid.Frame, -reach.Side * extension), profile)));
        }

        return regions;
    }

    // A single-target copy of a bundle — one leg and the grid it is searched for.
    private static PipeDimensionBundle Single(PipeDimensionBundle bundle, PipeDimensionLeg leg, DimensionGrid target)
    {
        // The copy holds one leg, so it carries no shared spans.
        return bundle with { Grid = target, Legs = new[] { leg }, SharedSpans = Array.Empty<PipeDimensionSharedSpan>() };
    }

    // --- one pipe reaching toward one side -----------------------------------------------------------

    /// <summary>
    /// The part of each of a leg's pieces that a dimension can measure, inset from the piece's ends and clipped to the
    /// grid line and the crop.
    /// </summary>
    private static IReadOnlyList<Reach> Reaches(
        PipeDimensionLeg leg,
        DimensionGridFrame grid,
        Galvoto.Compute.Placement.Math.Rect2D? crop,
        double viewScale)
    {
        var reaches = new List<Reach>();

        foreach (var piece in leg.PiecesInOrder)
        {
            var start = grid.Project(piece.StartMm);
            var end = grid.Project(piece.EndMm);

            // Orders the ends by station so that along is never negative.
            if (start.StationMm > end.StationMm) (start, end) = (end, start);

            var along = end.StationMm - start.StationMm;
            var across = end.SignedOffsetMm - start.SignedOffsetMm;

            DimensionGridPoint At(double t) =>
                new DimensionGridPoint(start.StationMm + t * along, start.SignedOffsetMm + t * across);

            var length = Math.Sqrt(along * along + across * across);
            var inset = DimensionCorridorBuilder.EndInsetMm(length, viewScale);

            // Pieces with no length along the grid line cannot be measured against it.
            if (along <= Epsilon || DimensionCorridorBuilder.TooShort(length, viewScale)) continue;

            // The side is the sign of the midpoint's offset. A midpoint on the line counts as the
            // positive side.
            var side = start.SignedOffsetMm + end.SignedOffsetMm < 0 ? -1 : 1;
            // Insets both ends equally. A length of 2000 with an inset of 100 gives 0.05 to 0.95.
            var startT = inset / length;
            var endT = 1 - startT;

            if (!grid.ClipStations(start.StationMm, end.StationMm, ref startT, ref endT)) continue;
            // Offsets are flipped by side so that the pipe's own side reads positive.
            if (!DimensionCorridorBuilder.ClipMinimum(side * start.SignedOffsetMm, side * end.SignedOffsetMm, 0.001, ref startT, ref endT)) continue;

            // Both the pipe and its foot on the grid line must lie in the crop. Both clips narrow
            // the same startT and endT.
            if (crop is { } cropMm
                && (!DimensionCorridorBuilder.ClipToCrop(grid.ToPlan(start), grid.ToPlan(end), cropMm, ref startT, ref endT)
                    || !DimensionCorridorBuilder.ClipToCrop(
                        grid.ToPlan(new DimensionGridPoint(start.StationMm, 0)),
                        grid.ToPlan(new DimensionGridPoint(end.StationMm, 0)),
                        cropMm,
                        ref startT,
                        ref endT)))
                continue;

            reaches.Add(new Reach(piece.PipeId, At(startT), At(endT), side));
        }

        return reaches;
    }

    /// <summary>
    /// The reaches past the first and the last pipe end of a leg along the grid line, where an extension of at most
    /// the settings' maximum finds room among the obstacles <paramref name="obstaclesIn"/> returns.
    /// </summary>
    private static IEnumerable<Reach> Stretches(
        PipeDimensionLeg leg,
        DimensionGridFrame grid,
        Galvoto.Compute.Placement.Math.Rect2D? crop,
        DimensionLayoutSettings settings,
        Func<Galvoto.Compute.Placement.Math.Rect2D, IEnumerable<DimensionAvoidanceObstacle>> obstaclesIn)
    {
        // The negated test also stops on NaN.
        if (!(settings.MaximumExtensionMm > 0)) yield break;

        var ends = leg.PiecesInOrder
            .SelectMany(piece => new[]
            {
                (piece.PipeId, End: piece.StartMm, Opposite: piece.EndMm),
                (piece.PipeId, End: piece.EndMm, Opposite: piece.StartMm),
            })
            .Where(end => Math.Abs(grid.Project(end.Opposite).StationMm - grid.Project(end.End).StationMm) > Epsilon)
            .OrderBy(end => grid.Project(end.End).StationMm)
            .ToArray();

        if (ends.Length == 0) yield break;

        foreach (var tip in new[] { ends[0], ends[ends.Length - 1] })
        {
            var stretch = DimensionBeyondEnd.Find(tip.End, tip.Opposite, 1.0, grid, crop, settings.MaximumExtensionMm, settings.Profile, obstaclesIn);

            if (stretch is null) continue;

            var first = grid.Project(stretch.Span.ReferenceStartMm);
            var last = grid.Project(stretch.Span.ReferenceEndMm);

            if (first.StationMm > last.StationMm) (first, last) = (last, first);

            yield return new Reach(tip.PipeId, first, last, first.SignedOffsetMm + last.SignedOffsetMm < 0 ? -1 : 1, stretch.EndMm);
        }
    }

    /// <summary>
    /// The stretch of one pipe a dimension can measure, as grid points, with the side of the grid line it lies on.
    /// <paramref name="ExtensionFromMm"/> is where an extension past the pipe's end starts, if the stretch is one.
    /// </summary>
    private sealed record Reach(
        long PipeId,
        DimensionGridPoint From,
        DimensionGridPoint To,
        int Side,
        Galvoto.Compute.Placement.Math.Point2D? ExtensionFromMm = null)
    {
        /// <summary>Whether the station lies within the span.</summary>
        public bool Covers(double station) =>
            station >= From.StationMm - Epsilon && station <= To.StationMm + Epsilon;

        /// <summary>How far the span lies from the grid line — the larger end offset.  Never below zero.</summary>
        public double ValueMm => Math.Max(Math.Abs(From.SignedOffsetMm), Math.Abs(To.SignedOffsetMm));

        /// <summary>How far the span is from the grid line at one station along it.</summary>
        public double OffsetAt(double station) =>
            From.SignedOffsetMm + (station - From.StationMm) / (To.StationMm - From.StationMm)
            * (To.SignedOffsetMm - From.SignedOffsetMm);

        public DimensionCorridorSpan Span(DimensionGridFrame grid, double endOffset) =>
            new(
                0,
                1,
                grid.ToPlan(From),
                grid.ToPlan(To),
                grid.ToPlan(new DimensionGridPoint(From.StationMm, endOffset)),
                grid.ToPlan(new DimensionGridPoint(To.StationMm, endOffset)));
    }

    /// <summary>One bundle leg with its signed offset from the grid line and its reaches.</summary>
    private sealed record Leg(
        PipeDimensionLeg Source,
        double SignedOffsetMm,
        IReadOnlyList<Reach> Reaches);

    /// <summary>One row of a stack — the nearest span's side and offset, or the row on the far side of the grid line.</summary>
    private readonly record struct Row(Reach Nearest, bool PastGrid, double PastGridRowMm)
    {
        public int Side => PastGrid ? -Nearest.Side : Nearest.Side;

        /// <summary>
        /// A row on the pipes' side runs halfway between the grid line and the nearest reach, with
        /// its slope halved too. For a reach from station 0 at offset 800 to station 1000 at 1200,
        /// the constant is 400 and the slope is 0.2, so at station 500 the row is at 500, half of
        /// 1000. A past-grid row has no y term, so only its fixed distance counts.
        /// </summary>
        public DimensionLinear Offset => PastGrid
            ? new DimensionLinear(Side * PastGridRowMm, 0, 0)
            : new(Nearest.OffsetAt(0) / 2,
                  (Nearest.To.SignedOffsetMm - Nearest.From.SignedOffsetMm) / (Nearest.To.StationMm - Nearest.From.StationMm) / 2,
                  Nearest.Side);

        /// <summary>How far the row is from the grid line — measured to its own end.</summary>
        public double FarthestMm => PastGrid ? PastGridRowMm : Math.Max(Math.Abs(Nearest.From.SignedOffsetMm), Math.Abs(Nearest.To.SignedOffsetMm)) / 2;
    }

    /// <summary>One place a row's text can go: the stretch of grid line, and the room still free there.</summary>
    private sealed record Room(DimensionRegion Region, IReadOnlyList<Reach> Reaches, Row Row);

    // --- the search ----------------------------------------------------------------------------------

    private sealed partial class Search
    {
        private readonly PipeDimensionLayoutInput _input;
        private readonly DimensionSearchProfile _profile;
        private readonly List<DimensionFootprint> _drawn;
        private readonly Galvoto.Compute.Placement.SpatialIndex _obstacles = new(IndexCellSizeMm);
        /// <summary>
        /// Reach is a record, so the key compares by value: equal reaches on the same grid line and
        /// end offset share one free-space result.
        /// </summary>
        private readonly Dictionary<(Reach Reach, long GridElementId, double EndOffset), DimensionFreeSpaceResult> _freeSpace = new();
        private readonly List<PipeDimensionStack> _stacks = new();
        private readonly List<(PipeDimensionBundle Bundle, List<Leg> Waiting)> _leftOver = new();

        public Search(PipeDimensionLayoutInput input)
        {
            _input = input;
            _profile = input.Settings.Profile;
            // Copied so that placements grow the conflict list without changing input.Occupied.
            _drawn = new List<DimensionFootprint>(input.Occupied);

            // Obstacles go into a spatial index so each free-space search reads only those near its span.
            for (var i = 0; i < input.Obstacles.Count; i++)
            {
                // The key holds the obstacle's list index, which Nearby and FreeSpace cast back to
                // read _input.Obstacles, so the key must stay that index.
                _obstacles.Insert(input.Obstacles[i].Bounds, Galvoto.Compute.Elements.ElementKey.Host(i), Galvoto.Compute.Placement.SpatialEntryKind.HostBody);
            }
        }

        /// <summary>The result, once every bundle has been tried.</summary>
        public PipeDimensionLayoutResult Result() => new(
            _stacks,
            _leftOver.SelectMany(left => left.Waiting.Select(leg => new PipeDimensionUnplaced(
                leg.Source.LegId,
                left.Bundle.Grid.ElementId,
                leg.Source.PiecesInOrder.Select(piece => piece.PipeId).ToArray(),
                leg.Reaches.Count == 0
                    ? PipeDimensionUnplacedReason.NoReachableSpan
                    : PipeDimensionUnplacedReason.NoRoomOnAnyGridLine)))
                .ToArray());

        /// <summary>
        /// Gives each of a bundle's waiting legs a dimension of its own past the end of one of its pipes, first on the
        /// pipe's side of the grid line, then past it.
        /// </summary>
        private void BeyondEnds(PipeDimensionBundle bundle, List<Leg> legs)
        {
            if (_input.Settings.MaximumExtensionMm <= 0) return;

            // Every waiting leg is tried on its pipes' side before any leg is tried past the grid
            // line. Each placement is drawn at once, so later legs avoid it.
            foreach (var pastGrid in new[] { false, true })
            foreach (var leg in legs.ToArray())
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();

                var placement = FitBeyondEnd(bundle, leg, pastGrid);

                if (placement != null)
                {
                    Draw(bundle, new[] { placement });
                    legs.Remove(leg);
                }
            }
        }

        /// <summary>Tries to place one bundle.  Whatever does not fit on the grid line comes back as legs to try elsewhere.</summary>
        public void TryBundle(PipeDimensionBundle bundle)
        {
            var waiting = Place(bundle);
            _leftOver.Add((bundle, waiting));
        }

        /// <summary>
        /// Places a bundle's legs on its own grid line: each shared span's largest stacks first, then every leg
        /// still open as a stack of its own. Legs with no reach, or with no room, come back waiting.
        /// </summary>
        private List<Leg> Place(PipeDimensionBundle bundle)
        {
            var grid = bundle.Grid.Frame;
            var legs = bundle.Legs
                .Select(leg => new Leg(leg, SignedOffsetMm(leg, grid), Reaches(leg, grid, _input.CropMm, _input.Settings.ViewScale)))
                .ToList();
            var waiting = legs.Where(leg => leg.Reaches.Count == 0).ToList();
            var open = legs.Where(leg => leg.Reaches.Count > 0).ToList();

            foreach (var span in bundle.SharedSpans)
            {
                var members = open.Where(leg => span.LegIds.Contains(leg.Source.LegId)).ToList();
                while (members.Count >= 2 && LargestStack(bundle, members, span) is { } stack)
                {
                    Draw(bundle, stack.Placements);
                    foreach (var leg in stack.Legs)
                    {
                        members.Remove(leg);
                        open.Remove(leg);
                    }
                }
            }

            foreach (var leg in open)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                var placements = Fit(bundle, new[] { leg }, double.NegativeInfinity, double.PositiveInfinity);
                if (placements is null)
                    waiting.Add(leg);
                else
                    Draw(bundle, placements);
            }

            return waiting;
        }

        /// <summary>
        /// Once every bundle has been tried on its own line, places what is left past the pipes' ends, and then on
        /// the legs' fallback grid lines.
        /// </summary>
        public void Finish()
        {
            // Extensions on each leg's own grid line are all tried before any fallback grid line.
            foreach (var (bundle, waiting) in _leftOver)
                BeyondEnds(bundle, waiting);

            // A leg still waiting is tried on each of its fallback grid lines in turn, until one takes it.
            foreach (var (bundle, waiting) in _leftOver)
            {
                foreach (var leg in waiting.ToArray())
                {
                    foreach (var target in DimensionGridSelection.PlacementFallbacks(leg.Source.Alternatives))
                    {
                        AutoTagLiveProgress.ThrowIfCancelRequested();

                        var moved = Single(bundle, leg.Source, target);
                        var left = Place(moved);
                        // A single-leg copy leaves Place either empty or with the leg itself. An
                        // empty result means this target took it.
                        BeyondEnds(moved, left);

                        if (left.Count == 0)
                        {
                            waiting.Remove(leg);
                            break;
                        }
                    }
                }
            }
        }

        // --- one grid line ---------------------------------------------------------------------------

        /// <summary>Places a leg's dimension past the end of one of its pipes, at the free spot nearest that end.</summary>
        private PipeDimensionPlacement? FitBeyondEnd(PipeDimensionBundle bundle, Leg leg, bool pastGrid)
        {
            var grid = bundle.Grid.Frame;
            var stretches = Stretches(leg.Source, grid, _input.CropMm, _input.Settings, Nearby);

            // Each room is scored by how far its nearer end lies from the pipe's end, then by how far the text has to
            // move off the grid line there.
            var spots = stretches
                .SelectMany(stretch => Rooms(bundle, new[] { leg }, new Row(stretch, pastGrid, DimensionPastGrid.RowMm(ProfileOf(stretch))), 0, double.NegativeInfinity, double.PositiveInfinity, false))
                .Select(room =>
                {
                    // Every reach from Stretches carries ExtensionFromMm, and Reaches[0] is the
                    // stretch the row was built from, so the value is always there.
                    var end = grid.Project(room.Reaches[0].ExtensionFromMm!.Value).StationMm;
                    var region = room.Region;
                    // Takes the region edge nearer the pipe's end, so the dimension stays as close
                    // to that end as the free room allows.
                    var stretch = Math.Abs(region.MinX - end) <= Math.Abs(region.MaxX - end) ? region.MinX : region.MaxX;
                    var (low, high) = region.YAt(stretch)!.Value;
                    // The y in the room's range nearest 0, which is the least shift off the row.
                    var value = Math.Max(low, Math.Min(high, 0));
                    return (Distance: Math.Abs(stretch - end), Station: stretch, Value: value, Room: room);
                })
                .OrderBy(spot => Math.Round(spot.Distance, 6))
                .ThenBy(spot => Math.Round(Math.Abs(spot.Value), 6))
                .ThenBy(spot => spot.Station)
                .ToList();

            return spots.Count == 0
                ? null
                : Placement(bundle, leg, spots[0].Room, 0, spots[0].Station, spots[0].Room.Row.Offset.At(spots[0].Station, spots[0].Value));
        }

        /// <summary>The indexed obstacles whose bounds meet <paramref name="bounds"/>.</summary>
        private IEnumerable<DimensionAvoidanceObstacle> Nearby(Galvoto.Compute.Placement.Math.Rect2D bounds) =>
            _obstacles.Query(bounds).Select(entry => _input.Obstacles[(int)entry.ElementId.ElementId]);

        /// <summary>The offset of a leg from its bundle's grid line, taken at the middle of the leg's longest piece.</summary>
        private static double SignedOffsetMm(PipeDimensionLeg leg, DimensionGridFrame grid)
        {
            // First throws on a leg with no pieces.
            var longest = leg.PiecesInOrder.OrderByDescending(piece => (piece.EndMm - piece.StartMm).Length).First();
            var a = grid.Project(longest.StartMm);
            var b = grid.Project(longest.EndMm);

            return (a.SignedOffsetMm + b.SignedOffsetMm) / 2;
        }

        /// <summary>Records every placement as a stack, one per run, and adds its footprint to what conflicts.</summary>
        private void Draw(PipeDimensionBundle bundle, IReadOnlyList<PipeDimensionPlacement> placements)
        {
            _drawn.AddRange(placements.Select(placement => placement.Footprint));
            // Ids count up from stack-1 in the order stacks are drawn. The footprints join _drawn,
            // so every later search must keep clear of them.
            _stacks.Add(new PipeDimensionStack($"stack-{_stacks.Count + 1}", bundle.BundleId, placements));
        }

        /// <summary>
        /// The largest run of consecutive legs, at least two, that fits as one stack within the shared span, and the
        /// placements of that stack.
        /// </summary>
        private (IReadOnlyList<Leg> Legs, IReadOnlyList<PipeDimensionPlacement> Placements)? LargestStack(
            PipeDimensionBundle bundle,
            IReadOnlyList<Leg> members,
            PipeDimensionSharedSpan span)
        {
            // Tries the longest windows first, and for each size the earliest start, so the first
            // fit is the largest and the leftmost.
            for (var size = members.Count; size >= 2; size--)
            {
                for (var first = 0; first + size <= members.Count; first++)
                {
                    var run = members.Skip(first).Take(size).ToArray();
                    var placements = Fit(bundle, run, span.MinStationMm, span.MaxStationMm);

                    if (placements != null) return (run, placements);
                }
            }

            return null;
        }

        /// <summary>
        /// Places the legs as one stack, each row shifted by a pitch along the grid line, within the given stations;
        /// on the pipes' side of the grid line first, then past it.  Null where no room fits.
        /// </summary>
        private IReadOnlyList<PipeDimensionPlacement>? Fit(PipeDimensionBundle bundle, IReadOnlyList<Leg> members, double minStationMm, double maxStationMm)
        {
            var along = bundle.Grid.Frame.UnitAlong;
            // Rows step in reading direction: along +X for a mostly horizontal grid line,
            // otherwise against Y.
            var reading = Math.Abs(along.X) >= Math.Abs(along.Y) ? Math.Sign(along.X) : -Math.Sign(along.Y);
            var bothSides = members.SelectMany(member => member.Reaches).Select(r => r.Side).Distinct().Count() > 1;
            // Text on both sides of the line needs the rise rather than the gap. With height 2.5,
            // clearance 1 and gap 1, the pitch is 4.5.
            var pitch = reading * (_profile.TextHeightMm + _profile.ClearanceMm + (bothSides ? _profile.TextRiseMm : _profile.TextGapMm));

            var lo = double.NegativeInfinity;
            var hi = double.PositiveInfinity;

            for (var i = 0; i < members.Count; i++)
            {
                // Gives the stations row 0 may take so that row i, shifted by i × pitch, still
                // lies on member i's reaches and between the given stations. With pitch 5 and
                // member 2 reaching 100 to 300, row 0 must lie in 90 to 290. Every member needs at
                // least one reach, or Min throws.
                lo = Math.Max(lo, Math.Max(minStationMm, members[i].Reaches.Min(r => r.From.StationMm)) - i * pitch);
                hi = Math.Min(hi, Math.Min(maxStationMm, members[i].Reaches.Max(r => r.To.StationMm)) - i * pitch);
            }

            if (hi < lo - Epsilon) return null;

            // Every room on the pipes' side is tried before any row past the grid line.
            foreach (var pastGrid in new[] { false, true })
            {
                var rooms = members[0].Reaches
                    .SelectMany(nearest => Rooms(bundle, members, new Row(nearest, pastGrid, DimensionPastGrid.RowMm(Widest(members))), pitch, lo, hi, bothSides))
                    .ToList();

                if (rooms.Count > 0) return Choose(bundle, members, rooms, pitch);
            }

            return null;
        }

        /// <summary>The rooms where every member's text fits, starting from the row's box and narrowed member by member.</summary>
        private IReadOnlyList<Room> Rooms(PipeDimensionBundle bundle, IReadOnlyList<Leg> members, Row row, double pitch, double lo, double hi, bool bothSides)
        {
            var min = Math.Max(lo, row.Nearest.From.StationMm);
            var max = Math.Min(hi, row.Nearest.To.StationMm);

            if (max < min - Epsilon) return Array.Empty<Room>();

            // A past-grid row's offset has no y term, so any nonzero box height does. On the
            // pipes' side, y moves the text off the halfway row by up to the row's farthest
            // distance. With reaches on both sides the top is 0, so y stays at or below zero.
            var height = row.PastGrid ? 1 : row.FarthestMm;
            // The Epsilon widening keeps the box from collapsing when min equals max.
            var box = DimensionRegion.Box(min, Math.Max(max, min + Epsilon), -height, bothSides && !row.PastGrid ? 0 : height);
            IReadOnlyList<Room> rooms = new[] { new Room(box, Array.Empty<Reach>(), row) };

            for (var i = 0; i < members.Count && rooms.Count > 0; i++)
            {
                var narrowed = new List<Room>();
                // Row 0 is built from row.Nearest, so the first member may use only that reach.
                // Later members may use any of theirs. Each room's Reaches gains one reach per
                // member in order, which makes room.Reaches[k] the kth member's reach, as
                // Placement expects.
                IReadOnlyList<Reach> reaches = i == 0 ? new[] { row.Nearest } : members[i].Reaches;

                foreach (var reach in reaches)
                    Narrow(bundle.Grid, rooms, reach, i * pitch, row, box, narrowed);

                rooms = narrowed;
            }

            return rooms;
        }

        /// <summary>
        /// Adds to <paramref name="narrowed"/> the parts of each room where the reach's text is free and clear of
        /// every drawn dimension, with the reach added to the room.
        /// </summary>
        private void Narrow(DimensionGrid grid, IReadOnlyList<Room> rooms, Reach reach, double shiftMm, Row row, DimensionRegion box, List<Room> narrowed)
        {
            // A reach on the other side from the row is measured across the grid line. Its
            // extension lines end past the grid line, and its text uses the value-on-line profile.
            var pastGrid = reach.Side != row.Side;
            var own = ProfileOf(reach);
            var endOffset = pastGrid ? -reach.Side * DimensionPastGrid.ExtensionMm(row.FarthestMm, own) : 0;
            var profile = pastGrid ? own.ValueOnLine() : own;
            var offset = row.Offset;

            // Conflict zones are found in row-0 stations, since the footprint adds the shift back.
            // Zones outside the box cannot cut any room, so they are dropped.
            var zones = DimensionJointLayout.ConflictZones(
                    (x, y) => Footprint(grid.Frame, reach, profile, x + shiftMm, offset.At(x, y)),
                    reach.From.StationMm - shiftMm,
                    reach.To.StationMm - shiftMm,
                    _drawn,
                    _profile,
                    null)
                .Where(zone => box.Within(zone) != null)
                .ToList();

            foreach (var region in FreeSpace(reach, grid, endOffset, profile).TextCenterRegions)
            {
                // One millimetre of slack on each side when matching rooms to a free region.
                var first = region.Boundary.Min(corner => corner.StationMm) - shiftMm - 1;
                var last = region.Boundary.Max(corner => corner.StationMm) - shiftMm + 1;
                var touched = rooms.Where(room => room.Region.MaxX >= first && room.Region.MinX <= last).ToList();

                if (touched.Count == 0) continue;

                // Each free-space half-plane is written in the reach's own station and offset from
                // the end line. Here it is rewritten in the room's x and y by putting station = x
                // + shiftMm and offset = row.Offset(x, y) − endOffset, so a room can be cut by it
                // directly.
                var planes = region.Inside()
                    .Select(plane => new DimensionLinear(
                        plane.Constant + plane.PerX * shiftMm + plane.PerY * (offset.Constant - endOffset),
                        plane.PerX + plane.PerY * offset.PerX,
                        plane.PerY * offset.PerY))
                    .ToList();

                foreach (var room in touched)
                {
                    var inside = room.Region.Within(planes);

                    if (inside is null) continue;

                    IEnumerable<DimensionRegion> parts = new[] { inside };

                    foreach (var zone in zones)
                        parts = parts.SelectMany(part => part.Without(zone)).ToList();

                    // The copy leaves the room itself unchanged, since the same room is narrowed
                    // again for the member's other reaches.
                    narrowed.AddRange(parts.Select(part => room with { Region = part, Reaches = room.Reaches.Append(reach).ToArray() }));
                }
            }
        }

        /// <summary>
        /// Picks the row offset nearest the grid line, then the middle of the widest stretch free at that offset, and
        /// places every member there, each shifted by the pitch.
        /// </summary>
        private IReadOnlyList<PipeDimensionPlacement> Choose(PipeDimensionBundle bundle, IReadOnlyList<Leg> members, IReadOnlyList<Room> rooms, double pitch)
        {
            // Each room offers its y nearest 0. The smallest shift wins, and ties go to the lower
            // value.
            var y = rooms
                .Select(room => Math.Max(room.Region.MinY, Math.Min(room.Region.MaxY, 0)))
                .OrderBy(value => Math.Round(Math.Abs(value), 6))
                .ThenBy(value => value)
                .First();

            var spans = rooms
                .Select(room => (Room: room, Range: room.Region.XAt(y)))
                .Where(item => item.Range.HasValue)
                .Select(item => (item.Room, Range: item.Range.Value))
                .ToArray();

            // Overlapping free ranges of different rooms merge. The widest merged range wins, with
            // ties going to the lowest start.
            var widest = Galvoto.Compute.Placement.Math.IntervalArithmetic.MergeIntervals(spans.Select(s => (s.Range.MinMm, s.Range.MaxMm)).ToList())
                .OrderByDescending(span => Math.Round(span.Item2 - span.Item1, 6))
                .ThenBy(span => span.Item1)
                .First();

            var x = (widest.Item1 + widest.Item2) / 2;
            // The room whose range holds the midpoint supplies the row and reaches for every
            // member. First throws if no range holds it.
            var chosen = spans.First(s => x >= s.Range.MinMm - Epsilon && x <= s.Range.MaxMm + Epsilon).Room;
            var rowOffset = chosen.Row.Offset.At(x, y);

            // Every member shares one row offset. Member k moves k pitches along the grid line.
            return members.Select((member, k) => Placement(bundle, member, chosen, k, x + k * pitch, rowOffset)).ToArray();
        }

        /// <summary>The placement of a room's <paramref name="k"/>th reach at one station and row offset.</summary>
        private PipeDimensionPlacement Placement(PipeDimensionBundle bundle, Leg member, Room room, int k, double station, double rowOffset)
        {
            var reach = room.Reaches[k];
            var pastGrid = reach.Side != room.Row.Side;
            var profile = pastGrid ? ProfileOf(reach).ValueOnLine() : ProfileOf(reach);

            return new PipeDimensionPlacement(
                member.Source.LegId,
                reach.PipeId,
                bundle.Grid.ElementId,
                Footprint(bundle.Grid.Frame, reach, profile, station, rowOffset),
                pastGrid);
        }

        /// <summary>What a dimension on the reach at one station, with its text at one row offset, covers on the plan.</summary>
        private static DimensionFootprint Footprint(DimensionGridFrame frame, Reach reach, DimensionSearchProfile profile, double station, double rowOffset) =>
            new(
                frame.ToPlan(new DimensionGridPoint(station, 0)),
                frame.ToPlan(new DimensionGridPoint(station, reach.OffsetAt(station))),
                frame.ToPlan(new DimensionGridPoint(station + profile.TextStationShiftMm(frame), rowOffset)),
                reach.ExtensionFromMm,
                profile.ValueLengthMm != null ? profile.TextLengthMm : null,
                null,
                null);

        private DimensionSearchProfile ProfileOf(Reach reach) => _profile.AtValue(reach.ValueMm);

        private DimensionSearchProfile Widest(IReadOnlyList<Leg> members) =>
            _profile.AtValue(members.SelectMany(member => member.Reaches).Max(reach => reach.ValueMm));

        /// <summary>The free space around a reach's span, read once per reach, grid line and end offset.</summary>
        private DimensionFreeSpaceResult FreeSpace(Reach reach, DimensionGrid grid, double endOffset, DimensionSearchProfile profile)
        {
            var key = (reach, grid.ElementId, endOffset);

            if (_freeSpace.TryGetValue(key, out var cached)) return cached;

            var span = reach.Span(grid.Frame, endOffset);
            var frame = DimensionPastGrid.FrameAt(grid.Frame, endOffset);
            var obstacles = _obstacles.Query(DimensionFreeSpace.QueryBounds(span, profile))
                .Select(entry => _input.Obstacles[(int)entry.ElementId.ElementId])
                .ToArray();

            return _freeSpace[key] = DimensionFreeSpace.Find(span, frame, _input.CropMm, profile, obstacles);
        }
    }
}
