using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Dimensioning;

/// The geometrical layout of dimension requests. For every request it ranks the free space along
/// each member's corridor, against the obstacles in the view, and solves the placements jointly.
/// Requests left unplaced are retried with the fallback shapes: overhang, past the grid, beyond
/// the member ends, and finally other grid targets.
public static class DimensionLayoutPlanner
{
    /// Cell size of the obstacle index.
    private const double IndexCellSizeMm = 600d;

    /// The most other-request spans a placement is aligned against. This bounds the work for a
    /// request that overlaps many others on the same grid.
    private const int MaximumAlignmentStations = 12;

    /// Neighbour query buffer, one per worker: the parallel paths below call
    /// `DimensionObstacleIndex::Query` without allocating.
    [ThreadStatic]
    private static List<int>? t_nearbyIds;

    /// <summary>
    /// The regions a layout of these requests may query, for every request and each of its
    /// placement fallback targets: the corridor spans, the beyond-end stretches and, when
    /// placing past the grid is allowed, their overhang and past-grid shifts.
    /// </summary>
    public static IReadOnlyList<Rect2D> SearchRegions(IReadOnlyList<DimensionRequest> requests, Rect2D? cropMm,
        DimensionLayoutSettings settings)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(settings);
        // The regions of each request come first, followed by those of each of its fallback
        // targets in turn.
        return requests
            .SelectMany(r => new[] { r }.Concat(
                DimensionGridSelection.PlacementFallbacks(r.Alternatives).Select(r.Against)))
            .SelectMany(request => RequestRegions(request, cropMm, settings.For(request)))
            .ToArray();
    }

    private static IEnumerable<Rect2D> RequestRegions(DimensionRequest request, Rect2D? cropMm,
        DimensionLayoutSettings settings)
        => Corridors(request, cropMm, settings.ViewScale)
            .SelectMany(member => member.Spans.Select(span => (memberId: member.ElementId, span)))
            .Concat(Stretches(request, cropMm, settings, _ => Array.Empty<DimensionAvoidanceObstacle>())
                .Select(stretch => (memberId: stretch.Item1, span: stretch.Item2.Span)))
            .SelectMany(item =>
            {
                var (memberId, span) = item;
                var chain = Chain(request, memberId, settings, cropMm);
                var regions = new List<Rect2D> { RankingQueryBounds(span, settings.Profile, settings, chain) };
                // These regions must follow the profiles and shifts that `OverhangOptions` and
                // `PastGridSpans` query with, or a later layout queries outside them.
                if (settings.PlacesPastGrid && Overhang(span, request.Grid.Frame, settings.Profile) is { } moved)
                    regions.Add(RankingQueryBounds(moved.span, settings.Profile, settings, chain));
                if (settings.PlacesPastGrid)
                    regions.Add(RankingQueryBounds(PastGrid(span, request.Grid.Frame, settings.Profile).moved,
                        settings.Profile.ValueOnLine(), settings, chain));
                return regions;
            });

    /// <summary>
    /// Lays out every request of the input: ranks each one's candidates in parallel, solves them
    /// jointly, then places what remains with the enabled fallbacks. The elapsed time of each stage
    /// is reported in <c>StageMs</c>.
    /// </summary>
    public static DimensionLayoutResult Plan(DimensionLayoutInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var settings = input.Settings;
        var clock = Stopwatch.StartNew();
        var stages = new List<string>();

        void Stage(string name)
        {
            stages.Add($"{name}={clock.ElapsedMilliseconds}");
            clock.Restart();
        }

        // Throws when two requests share a `RequestId`.
        var corridors = input.Requests.ToDictionary(request => request.RequestId,
            request => Corridors(request, input.CropMm, input.Settings.ViewScale));
        var index = new DimensionObstacleIndex(input.Obstacles, IndexCellSizeMm);
        var byGrid = input.Requests
            .GroupBy(request => request.Grid.ElementId)
            .ToDictionary(group => group.Key, group => group.Select(request => request.RequestId).ToArray());
        var layouts = new List<DimensionRequestLayout>(input.Requests.Count);
        AutoTagLiveProgress.BeginStep(0, input.Requests.Count);
        var ranked = new (IReadOnlyList<DimensionSpanFreeSpace> Spans,
            IReadOnlyList<RankedDimensionCandidate> Candidates)[input.Requests.Count];
        // Each index writes only its own slot of `ranked`, so results keep input order whatever
        // order the workers finish in. `corridors` and `byGrid` are built beforehand and are only
        // read here.
        ForEachParallel(input.Requests.Count, i =>
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            // A unit is reported when its ranking starts, not when it ends.
            AutoTagLiveProgress.ReportUnitDone();
            var request = input.Requests[i];
            var hints = AlignmentStations(request.RequestId, byGrid[request.Grid.ElementId], corridors,
                request.Grid.Frame);
            ranked[i] = Rank(request, corridors[request.RequestId], hints, index, input, settings.For(request));
        });
        for (var i = 0; i < input.Requests.Count; i++)
        {
            var request = input.Requests[i];
            layouts.Add(new DimensionRequestLayout(request, corridors[request.RequestId],
                ranked[i].Spans, ranked[i].Candidates));
        }
        Stage("rank");

        var solution = DimensionJointLayout.Solve(
            layouts.Select(layout => new DimensionLayoutRequest(
                layout.Request.RequestId, layout.Request.Grid.ElementId, layout.Candidates)).ToArray(),
            settings.Profile, settings.ViewScale, settings.StatesPerGroup, settings.AlignmentReward);
        var result = new DimensionLayoutResult(layouts, solution);
        Stage("solve");

        // The passes run in this order, each against what the earlier ones placed. Overhang
        // therefore has first claim, then past the grid, then beyond the ends.
        if (settings.PlacesPastGrid)
        {
            result = PlaceRemaining(result, input, (request, held) => RankOverhang(request, held, index, input));
            Stage("overhang");
            result = PlaceRemaining(result, input, (request, held) => RankPastGrid(request, held, index, input));
            Stage("pastGrid");
        }
        if (settings.MaximumExtensionMm > 0)
        {
            // The plain beyond-end pass runs before the past-grid one, so a stretch on the grid
            // side is preferred.
            foreach (var pastGrid in settings.PlacesPastGrid ? new[] { false, true } : new[] { false })
                result = PlaceRemaining(result, input,
                    (request, held) => RankBeyondEnd(request, held, pastGrid, index, input));
            Stage("beyondEnd");
        }

        // This is counted before the other-targets pass, so it reports the requests that entered
        // that pass, not the final count.
        var unplaced = result.Solution.Joint.Choices.Count(c => c.Candidate is null);
        result = TryOtherTargets(result, input, index);
        // This is read before the `with` below replaces `StageMs` with the stage list.
        var otherTargetStages = result.StageMs;
        Stage("otherTargets");
        stages.Add($"[unplaced={unplaced} {otherTargetStages}]");
        // Example result: "rank=120 solve=40 overhang=3 pastGrid=2 beyondEnd=5 otherTargets=30
        // [unplaced=4 prepare:1x25 held:6x1]".
        return result with { StageMs = string.Join(" ", stages) };
    }

    /// How many unplaced requests are prepared together, in parallel, before their results are
    /// applied in order.
    private static int TargetTryChunk => Math.Max(16, 4 * Environment.ProcessorCount);

    /// Last pass over the requests still unplaced: each is retried against its placement fallback
    /// targets, in order, with the same shapes as before (the plain ranking, then overhang, past the
    /// grid and beyond the ends where enabled). The first target that yields a candidate clear of
    /// everything already drawn is taken.
    ///
    /// The targets of a chunk of requests are ranked in parallel against a snapshot of the drawn
    /// placements; the results are then applied in order, each checked against what is held by then.
    private static DimensionLayoutResult TryOtherTargets(DimensionLayoutResult result, DimensionLayoutInput input,
        DimensionObstacleIndex index)
    {
        var settings = input.Settings;
        var joint = result.Solution.Joint;
        var choices = joint.Choices.ToDictionary(c => c.RequestId, StringComparer.Ordinal);
        var held = joint.Choices
            .Where(c => c.Candidate is not null)
            .Select(c => DimensionFootprint.Of(c.Candidate!))
            .ToList();
        var layouts = result.Requests.ToArray();
        var clock = Stopwatch.StartNew();

        /// Calls and milliseconds spent in each phase, reported in the result's `StageMs`.
        var spent = new Dictionary<string, (int Calls, long Ms)>();
        T Stage<T>(string name, Func<T> step)
        {
            var before = clock.ElapsedMilliseconds;
            var value = step();
            var previous = spent.TryGetValue(name, out var s) ? s : (0, 0L);
            // Calls and milliseconds accumulate per name. Two "held" calls of 3 and 5 ms give
            // "held:2x8".
            spent[name] = (previous.Item1 + 1, previous.Item2 + (clock.ElapsedMilliseconds - before));
            return value;
        }

        IReadOnlyList<RankedDimensionCandidate> ClearOfHeld(IReadOnlyList<RankedDimensionCandidate> ranked,
            IReadOnlyList<DimensionFootprint> drawn)
            => ClearOfAll(ranked, drawn, settings.Profile, settings.ViewScale);

        /// Ranks a request on one target. When its plain ranking or its overhang options already
        /// clear the drawn placements, the costlier fallback spans are not computed.
        TargetTry Prepare(DimensionRequest request, IReadOnlyList<DimensionFootprint> drawn)
        {
            var corridorsOfRequest = Corridors(request, input.CropMm, input.Settings.ViewScale);
            // No alignment stations are given in this pass, so these candidates are not pulled
            // toward other requests.
            var (spans, ranked) = Rank(request, corridorsOfRequest, Array.Empty<DimensionAlignmentStation>(),
                index, input, settings.For(request));
            var layout = new DimensionRequestLayout(request, corridorsOfRequest, spans, ranked);
            // When the plain ranking already clears the snapshot, no fallback is computed. The
            // fallbacks are only built if the live check below needs them.
            if (ClearOfHeld(ranked, drawn).Count > 0)
                return new TargetTry(layout, null, null, null, null);
            var overhang = settings.PlacesPastGrid ? OverhangOptions(layout, index, input) : null;
            if (overhang is not null && RankOverhang(layout, overhang, drawn, input).Count > 0)
                return new TargetTry(layout, overhang, null, null, null);
            var stretchable = settings.MaximumExtensionMm > 0;
            return new TargetTry(
                layout, overhang,
                settings.PlacesPastGrid ? PastGridSpans(layout, index, input) : null,
                stretchable ? BeyondEndSpans(layout, pastGrid: false, index, input) : null,
                stretchable && settings.PlacesPastGrid ? BeyondEndSpans(layout, pastGrid: true, index, input) : null);
        }

        // Only the layouts still unplaced are retried. Every layout's request must have a choice,
        // or the lookup throws.
        var attempted = Enumerable.Range(0, layouts.Length)
            .Where(i => choices[layouts[i].Request.RequestId].Candidate is null)
            .ToArray();

        // The chunk size is max(16, 4 × processors). Eight processors give chunks of 32, and two
        // give 16.
        for (var start = 0; start < attempted.Length; start += TargetTryChunk)
        {
            var chunk = attempted.Skip(start).Take(TargetTryChunk).ToArray();
            var targets = chunk
                .Select(i => DimensionGridSelection.PlacementFallbacks(layouts[i].Request.Alternatives)
                    .Select(target => layouts[i].Request.Against(target))
                    .ToArray())
                .ToArray();
            // Pairs are flattened so that parallel work spreads over every target of every request
            // in the chunk. Each pair writes its own slot of `tries`.
            var pairs = targets
                .SelectMany((requests, k) => requests.Select((request, t) => (Row: k, Target: t, Request: request)))
                .ToArray();
            var tries = targets.Select(requests => new TargetTry[requests.Length]).ToArray();
            // This snapshot is taken once per chunk. `Prepare` therefore never sees what earlier
            // requests of the same chunk place, so every prepared try is checked again against the
            // live `held` below.
            var drawn = held.ToArray();
            Stage("prepare", () =>
            {
                ForEachParallel(pairs.Length, p =>
                {
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    tries[pairs[p].Row][pairs[p].Target] = Prepare(pairs[p].Request, drawn);
                });
                return 0;
            });

            for (var j = 0; j < chunk.Length; j++)
            {
                var at = chunk[j];
                var request = layouts[at].Request;
                var choice = choices[request.RequestId];
                // Targets are tried in the order of `PlacementFallbacks`, and the first one that
                // yields a clear candidate is taken.
                foreach (var prepared in tries[j])
                {
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    var layout = prepared.Layout;
                    // This rechecks against `held` as it stands now, including placements made
                    // earlier in this chunk. A fallback that `Prepare` skipped, because an earlier
                    // shape cleared the snapshot, is computed here on demand through `??`.
                    var ranked = Stage("held", () => ClearOfHeld(layout.Candidates, held));
                    if (ranked.Count == 0 && settings.PlacesPastGrid)
                        ranked = Stage("overhang", () => RankOverhang(layout,
                            prepared.Overhang ?? OverhangOptions(layout, index, input), held, input));
                    if (ranked.Count == 0 && settings.PlacesPastGrid)
                        ranked = Stage("pastGrid", () => RankPastGrid(layout,
                            prepared.PastGrid ?? PastGridSpans(layout, index, input), held, input));
                    if (ranked.Count == 0 && settings.MaximumExtensionMm > 0)
                    {
                        ranked = Stage("beyondEnd", () => RankBeyondEnd(layout,
                            prepared.BeyondEnd ?? BeyondEndSpans(layout, false, index, input), held, false, input));
                        if (ranked.Count == 0 && settings.PlacesPastGrid)
                            ranked = Stage("beyondEndPast", () => RankBeyondEnd(layout,
                                prepared.BeyondEndPast ?? BeyondEndSpans(layout, true, index, input), held, true,
                                input));
                    }
                    // No candidate was found on this target, so the next fallback target is tried.
                    // A request with no working target stays unplaced.
                    if (ranked.Count == 0) continue;

                    layouts[at] = layout with { Candidates = ranked };
                    // Rank is 1 because the taken candidate is the first of the re-ranked list.
                    choices[request.RequestId] = choice with { Rank = 1, Candidate = ranked[0] };
                    held.Add(DimensionFootprint.Of(ranked[0]));
                    // Only the placed count and the cost are updated here; aligned pairs are left
                    // as the solver counted them.
                    joint = joint with { Placed = joint.Placed + 1, Cost = joint.Cost + ranked[0].Cost };
                    break;
                }
            }
        }

        // The choices are rebuilt in the order of the joint solution.
        var joint2 = joint with { Choices = joint.Choices.Select(c => choices[c.RequestId]).ToArray() };
        return new DimensionLayoutResult(layouts, result.Solution with { Joint = joint2 })
        {
            StageMs = string.Join(" ", spent.Select(s =>
                $"{s.Key}:{s.Value.Calls}x{s.Value.Ms}")),
        };
    }

    /// <summary>
    /// Places the requests the joint solution left unplaced, ranked by <paramref name="rank"/> against
    /// the placements the solution already holds. The requests that found candidates are solved
    /// jointly and grafted onto the solution; the others stay unplaced.
    /// </summary>
    private static DimensionLayoutResult PlaceRemaining(DimensionLayoutResult layout, DimensionLayoutInput input,
        Func<DimensionRequestLayout, IReadOnlyList<DimensionFootprint>, IReadOnlyList<RankedDimensionCandidate>> rank)
    {
        var settings = input.Settings;
        var solution = layout.Solution;
        var held = solution.Joint.Choices
            .Where(choice => choice.Candidate is not null)
            .Select(choice => DimensionFootprint.Of(choice.Candidate!))
            .ToArray();
        var placed = new HashSet<string>(
            solution.Joint.Choices
                .Where(choice => choice.Candidate is not null)
                .Select(choice => choice.RequestId),
            StringComparer.Ordinal);
        var pending = layout.Requests.Where(r => !placed.Contains(r.Request.RequestId)).ToArray();
        var found = new IReadOnlyList<RankedDimensionCandidate>[pending.Length];
        /// The rankings only read `held`, so they run in parallel; collisions between the new
        /// placements are left to the joint solve below.
        ForEachParallel(pending.Length, i =>
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            // Every pending request is ranked against the same held set. Two new candidates may
            // collide with each other, and the joint solve below resolves that.
            found[i] = rank(pending[i], held);
        });
        var critical = new List<DimensionLayoutRequest>();
        for (var i = 0; i < pending.Length; i++)
            if (found[i].Count > 0)
                critical.Add(new DimensionLayoutRequest(
                    pending[i].Request.RequestId, pending[i].Request.Grid.ElementId, found[i]));
        // When no pending request found anything, the input result is returned unchanged.
        if (critical.Count == 0) return layout;

        var graft = DimensionJointLayout.Solve(
            critical, settings.Profile, settings.ViewScale, settings.StatesPerGroup,
            settings.AlignmentReward);
        /// Only the rows that found a placement are grafted; the others keep their unplaced choice.
        var chosen = graft.Joint.Choices
            .Where(choice => choice.Candidate is not null)
            .ToDictionary(choice => choice.RequestId, StringComparer.Ordinal);
        /// The grafted rows get the new candidates ahead of their previous ones.
        var shortlists = critical.ToDictionary(row => row.Id, row => row.Options, StringComparer.Ordinal);
        // The new shortlist comes first, so the grafted rank below indexes into it.
        var layouts = layout.Requests.Select(request => chosen.ContainsKey(request.Request.RequestId)
            ? request with
            {
                Candidates = shortlists[request.Request.RequestId]
                    .Concat(request.Candidates).ToArray(),
            }
            : request).ToArray();
        // Unplaced rows keep their previous choice. Rows are kept in the order of the original
        // solution.
        var choices = solution.Joint.Choices.Select(choice => chosen.TryGetValue(choice.RequestId, out var g)
            ? choice with { Rank = g.Rank, Candidate = g.Candidate }
            : choice).ToArray();
        var joint = solution.Joint with
        {
            Choices = choices,
            Placed = solution.Joint.Placed + graft.Joint.Placed,
            Cost = solution.Joint.Cost + graft.Joint.Cost,
            AlignedPairs = solution.Joint.AlignedPairs + graft.Joint.AlignedPairs,
        };
        return new DimensionLayoutResult(layouts,
            solution with
            {
                Joint = joint,
                BudgetLimitedGroups = solution.BudgetLimitedGroups + graft.BudgetLimitedGroups,
                VisitedStates = solution.VisitedStates + graft.VisitedStates,
            });
    }

    /// <summary>
    /// The overhang candidates of one request that stay clear of the held placements.
    /// </summary>
    private static IReadOnlyList<RankedDimensionCandidate> RankOverhang(
        DimensionRequestLayout request, IReadOnlyList<DimensionFootprint> held, DimensionObstacleIndex index,
        DimensionLayoutInput input)
        => RankOverhang(request, OverhangOptions(request, index, input), held, input);

    private static IReadOnlyList<RankedDimensionCandidate> RankOverhang(
        DimensionRequestLayout request, IReadOnlyList<RankedDimensionCandidate> options,
        IReadOnlyList<DimensionFootprint> held, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        return ClearOfAll(options, held, OverhangProfile(settings), settings.ViewScale);
    }

    /// <summary>
    /// Each candidate moved clear of the held placements, in rank order; candidates that cannot be
    /// cleared are dropped.
    /// </summary>
    private static IReadOnlyList<RankedDimensionCandidate> ClearOfAll(IReadOnlyList<RankedDimensionCandidate> ranked,
        IReadOnlyList<DimensionFootprint> held, DimensionSearchProfile profile, double viewScale)
    {
        // With nothing held, the ranking is returned as it is. No candidate is moved, and the list
        // instance is the same.
        if (held.Count == 0) return ranked;
        var placed = new List<RankedDimensionCandidate>(ranked.Count);
        foreach (var candidate in ranked)
        {
            var clear = DimensionCandidateRanking.ClearOf(candidate, held, profile, viewScale);
            if (clear is not null) placed.Add(clear);
        }
        return placed;
    }

    /// The profile for overhang placements: the text gap is at least the witness extension plus the
    /// clearance.
    private static DimensionSearchProfile OverhangProfile(DimensionLayoutSettings settings)
    {
        var profile = settings.Profile;
        // Example: text gap 2, witness extension 1.5 and clearance 1 give a text gap of 2.5.
        profile = profile with { TextGapMm = Math.Max(settings.Profile.TextGapMm,
            settings.Profile.WitnessExtensionMm + settings.Profile.ClearanceMm) };
        return profile;
    }

    /// The ranked overhang options of a request, one moved span per corridor span that can overhang.
    /// The free space of each is found in the frame shifted by its overhang.
    private static IReadOnlyList<RankedDimensionCandidate> OverhangOptions(
        DimensionRequestLayout request, DimensionObstacleIndex index, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        var profile = OverhangProfile(settings);
        var grid = request.Request.Grid.Frame;
        var spans = new List<DimensionCandidateSpanInput>();
        foreach (var member in request.Corridors)
            foreach (var span in member.Spans)
            {
                var moved = Overhang(span, grid, profile);
                if (moved is null) continue;
                var (movedSpan, overhang) = moved.Value;
                var chains = Chain(request.Request, member.ElementId, settings, input.CropMm);
                var nearby = Nearby(index, input,
                    RankingQueryBounds(movedSpan, profile, settings, chains));
                /// The free space is found in the frame shifted by the overhang.
                var free = DimensionFreeSpace.Find(movedSpan, DimensionPastGrid.FrameAt(grid, overhang),
                    input.CropMm, profile, Blocking(nearby, movedSpan, profile));
                spans.Add(new DimensionCandidateSpanInput(member.ElementId, movedSpan, free, nearby, null,
                    chains, Body(request.Request, member.ElementId)));
            }
        // Nothing could overhang, so the ranking is skipped.
        if (spans.Count == 0) return [];
        return Sized(DimensionCandidateRanking.Rank(spans, grid, profile,
            request.Request.MidpointMm, settings.ViewScale, Array.Empty<DimensionAlignmentStation>(),
            settings.Preferences), profile);
    }

    /// <summary>
    /// The candidates of one request placed past its grid that stay clear of the held placements.
    /// </summary>
    private static IReadOnlyList<RankedDimensionCandidate> RankPastGrid(
        DimensionRequestLayout request, IReadOnlyList<DimensionFootprint> held, DimensionObstacleIndex index,
        DimensionLayoutInput input)
        => RankPastGrid(request, PastGridSpans(request, index, input), held, input);

    private static IReadOnlyList<RankedDimensionCandidate> RankPastGrid(
        DimensionRequestLayout request, IReadOnlyList<DimensionCandidateSpanInput> spans,
        IReadOnlyList<DimensionFootprint> held, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        var profile = settings.Profile.ValueOnLine();
        return Sized(DimensionCandidateRanking.RankPastGrid(spans, request.Request.Grid.Frame, profile,
            request.Request.MidpointMm, settings.ViewScale, settings.Preferences, held), profile);
    }

    /// The spans of a request's placements past its grid, each with its free space, so that a later
    /// ranking can reuse them without querying the index again.
    private static IReadOnlyList<DimensionCandidateSpanInput> PastGridSpans(
        DimensionRequestLayout request, DimensionObstacleIndex index, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        var grid = request.Request.Grid.Frame;
        var profile = settings.Profile.ValueOnLine();
        var spans = new List<DimensionCandidateSpanInput>();
        foreach (var member in request.Corridors)
            foreach (var span in member.Spans)
            {
                // The shift is computed from the base profile, while the free space and the index
                // query use the value-on-line profile.
                var (movedSpan, overhang) = PastGrid(span, grid, settings.Profile);
                var chains = Chain(request.Request, member.ElementId, settings, input.CropMm);
                var nearby = Nearby(index, input,
                    RankingQueryBounds(movedSpan, profile, settings, chains));
                /// The free space is found in the frame shifted past the grid.
                var free = DimensionFreeSpace.Find(movedSpan, DimensionPastGrid.FrameAt(grid, overhang),
                    input.CropMm, profile, Blocking(nearby, movedSpan, profile));
                spans.Add(new DimensionCandidateSpanInput(member.ElementId, movedSpan, free, nearby, null,
                    chains, Body(request.Request, member.ElementId)));
            }
        return spans;
    }

    /// Every ranked candidate given the profile's text length when the profile has a value length;
    /// otherwise the candidates as they are.
    private static IReadOnlyList<RankedDimensionCandidate> Sized(
        IReadOnlyList<RankedDimensionCandidate> candidates, DimensionSearchProfile profile)
        => profile.ValueLengthMm is null ? candidates : candidates
            .Select(c => c with { TextLengthMm = profile.TextLengthMm })
            .ToArray();

    /// <summary>
    /// The candidates of one request placed beyond the ends of its members, within the maximum
    /// extension, that stay clear of the held placements.
    /// </summary>
    private static IReadOnlyList<RankedDimensionCandidate> RankBeyondEnd(
        DimensionRequestLayout request, IReadOnlyList<DimensionFootprint> held, bool pastGrid,
        DimensionObstacleIndex index, DimensionLayoutInput input)
        => RankBeyondEnd(request, BeyondEndSpans(request, pastGrid, index, input), held, pastGrid, input);

    private static IReadOnlyList<RankedDimensionCandidate> RankBeyondEnd(
        DimensionRequestLayout request, IReadOnlyList<DimensionCandidateSpanInput> spans,
        IReadOnlyList<DimensionFootprint> held, bool pastGrid, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        var grid = request.Request.Grid.Frame;
        var profile = pastGrid ? settings.Profile.ValueOnLine() : settings.Profile;
        var target = request.Request.MidpointMm;
        // Beyond-end spans that were moved past the grid are ranked as past-grid placements. They
        // carry their stretch end with them.
        return Sized(pastGrid
            ? DimensionCandidateRanking.RankPastGrid(spans, grid, profile, target, settings.ViewScale,
                settings.Preferences, held)
            : DimensionCandidateRanking.RankBeyondEnd(spans, grid, profile, target, settings.ViewScale,
                settings.Preferences, held), profile);
    }

    /// The beyond-end spans of a request, each with its free space; with <paramref name="pastGrid"/>
    /// the spans are shifted past the grid first.
    private static IReadOnlyList<DimensionCandidateSpanInput> BeyondEndSpans(
        DimensionRequestLayout request, bool pastGrid, DimensionObstacleIndex index, DimensionLayoutInput input)
    {
        var settings = input.Settings.For(request.Request);
        var grid = request.Request.Grid.Frame;
        var profile = pastGrid ? settings.Profile.ValueOnLine() : settings.Profile;
        var spans = new List<DimensionCandidateSpanInput>();
        foreach (var stretch in Stretches(request.Request, input.CropMm, settings,
                                    bounds => Nearby(index, input, bounds)))
        {
            var memberId = stretch.Item1;
            var candidateStretch = stretch.Item2;
            var span = candidateStretch.Span;
            DimensionCorridorSpan movedSpan;
            var frame = grid;
            movedSpan = span;
            if (pastGrid)
            {
                // As in `PastGridSpans`, the shift uses the base profile and the search uses
                // `profile`.
                var (spanDraw, overhang) = PastGrid(movedSpan, grid, settings.Profile);
                movedSpan = spanDraw;
                frame = DimensionPastGrid.FrameAt(grid, overhang);
            }
            var chains = Chain(request.Request, memberId, settings, input.CropMm);
            var nearby = Nearby(index, input,
                RankingQueryBounds(movedSpan, profile, settings, chains));
            var free = DimensionFreeSpace.Find(movedSpan, frame,
                input.CropMm, profile, Blocking(nearby, movedSpan, profile));
            /// The stretch's end point is passed along with the span (see `DimensionBeyondEndStretch.EndMm`).
            spans.Add(new DimensionCandidateSpanInput(memberId, movedSpan, free, nearby,
                candidateStretch.EndMm, chains, Body(request.Request, memberId)));
        }
        return spans;
    }

    /// <summary>
    /// The stretches beyond the outermost open member ends on each side of the grid, within the
    /// maximum extension, with the member each one belongs to. Nothing when extension is disabled.
    /// </summary>
    private static IEnumerable<(long, DimensionBeyondEndStretch)> Stretches(DimensionRequest request,
        Rect2D? cropMm, DimensionLayoutSettings settings, Func<Rect2D, IEnumerable<DimensionAvoidanceObstacle>> obstaclesIn)
    {
        // Written as a negated comparison, so a NaN extension also yields nothing.
        if (!(settings.MaximumExtensionMm > 0)) yield break;
        var grid = request.Grid.Frame;
        for (var side = -1; side <= 1; side += 2)
        {
            var starts = request.MembersInOrder
                .Select(member => (member.ElementId, member.OpenEnds,
                    Line: DimensionGridReferenceGeometry.ReferenceLine(member, side)))
                .Where(member => side * (member.Line.Item1.SignedOffsetMm + member.Line.Item2.SignedOffsetMm) > 0
                                 && Math.Abs(member.Line.Item2.StationMm - member.Line.Item1.StationMm) > 0)
                .SelectMany(member => new[]
                {
                    (member.ElementId, Open: member.OpenEnds.HasFlag(DimensionMemberEnds.Start),
                        At: member.Line.Item1, Toward: member.Line.Item2, Parameter: 0d),
                    (member.ElementId, Open: member.OpenEnds.HasFlag(DimensionMemberEnds.End),
                        At: member.Line.Item2, Toward: member.Line.Item1, Parameter: 1d),
                })
                .OrderBy(end => end.At.StationMm)
                .ToArray();
            if (starts.Length == 0) continue;
            // Only the lowest and highest stations on this side are tried, and only when that end
            // is open. An open end further in never gets a stretch. Every member adds two ends, so
            // the first and last entries are always distinct.
            foreach (var end in new[] { starts[0], starts[^1] })
            {
                if (!end.Open) continue;
                var stretch = DimensionBeyondEnd.Find(grid.ToPlan(end.At), grid.ToPlan(end.Toward), end.Parameter,
                    grid, cropMm, settings.MaximumExtensionMm, settings.Profile, obstaclesIn);
                if (stretch is not null) yield return (end.ElementId, stretch);
            }
        }
    }

    /// <summary>
    /// The span shifted across its reference far enough for the text to leave the corridor band, with
    /// the signed shift; <c>null</c> when the text already fits in the band or the band is too narrow
    /// for the clearance.
    /// </summary>
    private static (DimensionCorridorSpan span, double overhang)? Overhang(
        DimensionCorridorSpan span, DimensionGridFrame grid, DimensionSearchProfile profile)
    {
        var referenceMm = grid.Project(span.ReferenceStartMm).SignedOffsetMm;
        var band = Math.Min(Math.Abs(referenceMm),
            Math.Abs(grid.Project(span.ReferenceEndMm).SignedOffsetMm));
        var margin = profile.ClearanceMm + 0.5;
        // The request is left alone when the text and a margin on each side fit in the band, or
        // when the band is no wider than two margins. Example: clearance 2 gives margin 2.5. With
        // text 30 and band 20, 35 > 20 and 17.5 > 10, so the span is moved by 30 + 2.5 - 10 =
        // 22.5.
        if (profile.TextLengthMm + 2 * margin <= band || band - margin <= band / 2) return null;
        var needed = profile.TextLengthMm + margin - band / 2;
        // The shift goes away from the side of the reference start. A band of zero has already
        // returned null above, so the sign here is never zero.
        var overhang = -Math.Sign(referenceMm) * needed;
        return (DimensionPastGrid.Extend(span, grid, overhang), overhang);
    }

    /// <summary>
    /// The span shifted past the grid by one text row, away from its reference side, with the signed
    /// shift.
    /// </summary>
    private static (DimensionCorridorSpan moved, double overhang) PastGrid(DimensionCorridorSpan span,
        DimensionGridFrame grid, DimensionSearchProfile profile)
    {
        // When the reference start lies on the grid line, the sign is 0. The span is then returned
        // unmoved, with a zero shift.
        var overhang = -Math.Sign(grid.Project(span.ReferenceStartMm).SignedOffsetMm)
                       * DimensionPastGrid.ExtensionMm(DimensionPastGrid.RowMm(profile), profile);
        return (DimensionPastGrid.Extend(span, grid, overhang), overhang);
    }

    private static (IReadOnlyList<DimensionSpanFreeSpace> spans, IReadOnlyList<RankedDimensionCandidate> ranked) Rank(
        DimensionRequest request, IReadOnlyList<DimensionMemberCorridor> corridors,
        IReadOnlyList<DimensionAlignmentStation> hints, DimensionObstacleIndex index,
        DimensionLayoutInput input, DimensionLayoutSettings settings)
    {
        var anglePerSpan = new List<DimensionCandidateSpanInput>();
        var spans = new List<DimensionSpanFreeSpace>();
        foreach (var member in corridors)
            foreach (var span in member.Spans)
            {
                var chains = Chain(request, member.ElementId, settings, input.CropMm);
                var nearby = Nearby(index, input,
                    RankingQueryBounds(span, settings.Profile, settings, chains));
                var free = DimensionFreeSpace.Find(
                    span, request.Grid.Frame, input.CropMm, settings.Profile,
                    Blocking(nearby, span, settings.Profile));
                anglePerSpan.Add(new DimensionCandidateSpanInput(member.ElementId, span, free, nearby, null,
                    chains, Body(request, member.ElementId)));
                spans.Add(new DimensionSpanFreeSpace(member.ElementId, span, free));
            }

        // Only the plain ranking receives the request's value offset; the fallback rankings do
        // not.
        var ranked = Sized(DimensionCandidateRanking.Rank(anglePerSpan, request.Grid.Frame, settings.Profile,
            request.MidpointMm, settings.ViewScale, hints, settings.Preferences, request.ValueOffsetMm), settings.Profile);
        return (spans, ranked);
    }

    /// <summary>
    /// Runs <paramref name="body"/> for every index below <paramref name="count"/> in parallel and
    /// rethrows the first failure unwrapped, so callers see the original exception type.
    /// </summary>
    private static void ForEachParallel(int count, Action<int> body)
    {
        try
        {
            Parallel.For(0, count, body);
        }
        catch (AggregateException exception)
        {
            // Only the first inner exception after flattening reaches the caller; any others are
            // dropped. A cancellation from `ThrowIfCancelRequested` therefore surfaces with its
            // own type and stack.
            ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
    }

    private static IReadOnlyList<DimensionMemberCorridor> Corridors(
        DimensionRequest request, Rect2D? cropMm, double viewScale)
        => request.MembersInOrder
            .Select(member => DimensionCorridorBuilder.Build(member, request.Grid.Frame, cropMm, viewScale))
            .ToArray();

    private static ObstacleSubset Nearby(
        DimensionObstacleIndex index, DimensionLayoutInput input, Rect2D bounds)
    {
        // The buffer belongs to the calling thread and is shared with `ObstacleSubset.Touching`.
        // Each of them copies it out with `ToArray` before returning, because the next query on
        // the same thread clears it, so no subset may hold the list itself. The thread-static
        // field starts null on every worker thread, which is why `??=` creates it on first use.
        var ids = t_nearbyIds ??= [];
        ids.Clear();
        index.Query(bounds, ids);
        return new ObstacleSubset(input.Obstacles, ids.ToArray());
    }

    /// <summary>
    /// The nearby obstacles that touch the free-space query bounds of the span.
    /// </summary>
    private static ObstacleSubset Blocking(
        ObstacleSubset nearby, DimensionCorridorSpan span, DimensionSearchProfile profile)
        => nearby.Touching(DimensionFreeSpace.QueryBounds(span, profile));

    /// <summary>
    /// The region to query for ranking a span: its free-space bounds widened by the comfort clearance
    /// at view scale and, when the member has a chain, by the chain's reach.
    /// </summary>
    private static Rect2D RankingQueryBounds(
        DimensionCorridorSpan span, DimensionSearchProfile profile, DimensionLayoutSettings settings,
        DimensionChainWidth? chain = null)
        => DimensionFreeSpace.QueryBounds(span, profile)
            .Inflate(settings.Preferences.ComfortClearancePaperMm * settings.ViewScale
                     + (chain is { } width ? DimensionChain.ReachMm(width) : 0));

    private static DimensionMemberBody? Body(DimensionRequest request, long memberId)
    {
        var member = request.MembersInOrder.FirstOrDefault(member => member.ElementId == memberId);
        // A member without a keep-out range, or a `memberId` not among the members, gives no body.
        if (member?.KeepOutMm is not { } keepOut) return null;
        var referenceStart = request.Grid.Frame.ToPlan(member.Start);
        var direction = request.Grid.Frame.ToPlan(member.End) - referenceStart;
        // A member whose ends coincide has no direction to measure along, so it gets no body.
        if (direction.Length <= 1e-9) return null;
        direction = direction.Normalize();
        return new DimensionMemberBody(referenceStart + direction * keepOut.MinMm,
            referenceStart + direction * keepOut.MaxMm);
    }

    /// <summary>
    /// The chain width of a member with its profile at that value; null when the member has no chain
    /// width.
    /// </summary>
    private static DimensionChainWidth? Chain(
        DimensionRequest request, long memberId, DimensionLayoutSettings settings, Rect2D? cropMm)
    {
        // An unknown `memberId` is treated like a member without a chain width.
        if (request.MembersInOrder.FirstOrDefault(member => member.ElementId == memberId)
                ?.ChainWidthMm is not { } width)
            return null;
        return new DimensionChainWidth(width, settings.Profile.AtValue(width), cropMm);
    }

    /// <summary>
    /// The stations where this request's spans overlap spans of other requests on the same grid on
    /// the opposite side, largest overlap first, at most <see cref="MaximumAlignmentStations"/>.
    /// </summary>
    private static IReadOnlyList<DimensionAlignmentStation> AlignmentStations(string requestId,
        IReadOnlyList<string> sameGrid, IReadOnlyDictionary<string, IReadOnlyList<DimensionMemberCorridor>> corridors,
        DimensionGridFrame grid)
    {
        var hints = new List<(double overlap, DimensionAlignmentStation station)>();
        var own = corridors[requestId].SelectMany(member => member.Spans).Select(span => Range(span, grid)).ToArray();
        foreach (var other in sameGrid)
        {
            if (other == requestId) continue;
            foreach (var span in corridors[other].SelectMany(member => member.Spans).Select(span => Range(span, grid)))
                foreach (var ownSpan in own)
                {
                    // Only spans on opposite sides of the grid give stations. A span whose
                    // reference start lies on the line has side 0 and pairs with spans on either
                    // side.
                    if (ownSpan.Side == span.Side) continue;
                    var lowest = Math.Max(ownSpan.Low, span.Low);
                    var highest = Math.Min(ownSpan.High, span.High);
                    // Overlaps of 1 mm or less are ignored. Example: own 0..5000 against
                    // 3000..8000 overlaps by 2000 and gives station 4000.
                    if (highest - lowest <= 1) continue;
                    hints.Add((highest - lowest, new DimensionAlignmentStation((lowest + highest) / 2, other)));
                }
        }
        // Ties in overlap are ordered by station, so the choice of the capped list does not depend
        // on iteration order.
        return hints.OrderByDescending(hint => hint.overlap).ThenBy(hint => hint.station.StationMm)
            .Select(hint => hint.station).Distinct().Take(MaximumAlignmentStations).ToArray();
    }

    /// <summary>
    /// The station range of a span in the frame and the side of its reference start.
    /// </summary>
    internal static (double Low, double High, int Side) Range(DimensionCorridorSpan span, DimensionGridFrame frame)
    {
        var first = frame.Project(span.ReferenceStartMm);
        var second = frame.Project(span.ReferenceEndMm);
        // `Side` comes from the reference start alone. It is 0 when that point lies on the grid
        // line.
        return (Math.Min(first.StationMm, second.StationMm), Math.Max(first.StationMm, second.StationMm),
            Math.Sign(first.SignedOffsetMm));
    }

    /// <summary>
    /// A request ranked on one alternative target, with the fallback options computed for it; a
    /// fallback is null when it was not needed or is not enabled.
    /// </summary>
    private sealed record TargetTry(
        DimensionRequestLayout Layout,
        IReadOnlyList<RankedDimensionCandidate>? Overhang,
        IReadOnlyList<DimensionCandidateSpanInput>? PastGrid,
        IReadOnlyList<DimensionCandidateSpanInput>? BeyondEnd,
        IReadOnlyList<DimensionCandidateSpanInput>? BeyondEndPast);

    /// <summary>A read-only view over the obstacles with the given indices.</summary>
    private sealed class ObstacleSubset(
        IReadOnlyList<DimensionAvoidanceObstacle> all, int[] ids) : IReadOnlyList<DimensionAvoidanceObstacle>
    {
        public DimensionAvoidanceObstacle this[int index] => all[ids[index]];

        public ObstacleSubset Touching(Rect2D bounds)
        {
            // This reuses the same per-thread buffer as `Nearby`. Clearing it here leaves the
            // subset being filtered intact, because `ids` is this subset's own array, copied out
            // of the buffer earlier.
            var nearby = t_nearbyIds ??= [];
            nearby.Clear();
            foreach (var id in ids)
                if (all[id].Bounds.Intersects(bounds)) nearby.Add(id);
            return new ObstacleSubset(all, nearby.ToArray());
        }

        public int Count => ids.Length;

        public IEnumerator<DimensionAvoidanceObstacle> GetEnumerator()
        {
            for (var i = 0; i < ids.Length; i++) yield return all[ids[i]];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
