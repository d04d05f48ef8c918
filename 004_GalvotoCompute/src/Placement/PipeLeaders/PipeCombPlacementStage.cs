/*
 * Turns pipe tag candidates into leader combs, one wave per host rank from zero upward, so each
 * wave sees every earlier wave's tags as obstacles. In each wave, Run first rebuilds any stretch
 * that already holds an accepted comb, merging its earlier candidates with the new ones, and keeps
 * the result only if the whole merged stretch still places. The rest of the wave goes through
 * BuildCombs, then one PipeLeaderPlacementPlanner.PlaceAll call, then Materialize. The local
 * functions share the obstacle index and the placed, failed, accounted and collapsed sets:
 * AcceptWave adds a placement to them and RetractStretch takes one out. A failure is deferred
 * while the same statement still has a later wave, and Result finally marks every leftover
 * candidate as collapsed or failed.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Compute.Topology.PipeGrouping;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Places pipe tags as combs: the tags of the pipes on one run stacked
/// beside it and reached by leaders, wave by wave in host rank order.
/// </summary>
public static class PipeCombPlacementStage
{
    /// <summary>
    /// Drives the waves and returns every placed tag, every failed candidate (with its reason), the
    /// oval drawings and the collapsed candidate ids; accepted tags are also inserted into
    /// obstacles, which the caller's index keeps.
    /// </summary>
    public static PipeCombPlacementResult Run(
        IReadOnlyList<PlacementCandidate> pipeCandidates,
        PipeGroupingResult grouping,
        IReadOnlyList<NormalizedPipe> pipes,
        SpatialIndex obstacles,
        Vector2D viewRightDirection,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings)
    {
        // With no candidates, no wave progress is started or completed.
        if (pipeCandidates.Count == 0)
            return new PipeCombPlacementResult([], []);
        var placedStatements = new HashSet<string>(StringComparer.Ordinal);
        // The highest host rank of any candidate sharing a statement, e.g. candidates of statement
        // S at ranks 0 and 2 give 2; HasLaterRank reads this to hold back a failure that a later
        // wave may still tag.
        var maximumRankByStatement = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keyed by stretch (occurrence) key: what each stretch currently has accepted, so a later
        // wave can retract it and lay out the stretch again with more candidates.
        var acceptedByStatement = new Dictionary<string, AcceptedStretchPlacement>(StringComparer.Ordinal);
        var placedTags = new List<PlacedTag>();
        var failed = new List<PlacementCandidate>();
        var failedStatements = new HashSet<string>(StringComparer.Ordinal);
        var drawings = new List<PipeCombDrawing>();
        // Candidate ids that get no tag of their own because another placed tag already says their
        // reading, or because a sibling of the same statement already has an outcome.
        var collapsed = new HashSet<string>(StringComparer.Ordinal);
        // Candidate ids with a final outcome (placed, failed or collapsed); Result gives every id
        // still missing here an outcome.
        var accounted = new HashSet<string>(StringComparer.Ordinal);
        var maximumRank = 0;

        // The first pass only gathers the overall top rank and the top rank per statement;
        // candidates without a statement key count toward the first only.
        foreach (var candidate in pipeCandidates)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            if (candidate.Candidate.HostRank > maximumRank)
                maximumRank = candidate.Candidate.HostRank;
            var statementKey = candidate.Candidate.StatementKey;
            if (statementKey is null)
                continue;
            if (!maximumRankByStatement.TryGetValue(statementKey, out var rank)
                || candidate.Candidate.HostRank > rank)
                maximumRankByStatement[statementKey] = candidate.Candidate.HostRank;
        }

        // Waves run upward by rank, so a lower rank claims room beside the run first and higher
        // ranks are planned around its tags.
        for (var rank = 0; rank <= maximumRank; rank++)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            AutoTagLiveProgress.BeginPipeLeaderWave(rank, maximumRank + 1);
            // Statements placed in an earlier wave drop out, so no statement is tagged twice;
            // candidates without a statement key always take part.
            var candidates = pipeCandidates
                .Where(candidate => candidate.Candidate.HostRank == rank
                    && (candidate.Candidate.StatementKey is null
                        || !placedStatements.Contains(candidate.Candidate.StatementKey)))
                .ToList();
            if (candidates.Count == 0)
                continue;
            var handled = new HashSet<string>(StringComparer.Ordinal);
            // Stretches accepted in an earlier wave that this wave adds candidates to; ordinal
            // sorting keeps the rebuild order, and so the obstacle state each rebuild sees, the
            // same from run to run.
            var improvedStretches = candidates
                .Select(candidate => candidate.Candidate.OccurrenceKey)
                .OfType<string>()
                .Where(acceptedByStatement.ContainsKey)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();
            // With rebuilds, progress counts one unit per rebuilt stretch plus one for the
            // individual pass, and the planner's own progress reporting is switched off below.
            var improvementProgress = improvedStretches.Count > 0;
            if (improvementProgress)
                AutoTagLiveProgress.BeginPipeLeaderPlacement(improvedStretches.Count + 1);
            foreach (var stretchKey in improvedStretches)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                var tagged = candidates
                    .Where(candidate => string.Equals(candidate.Candidate.OccurrenceKey, stretchKey, StringComparison.Ordinal))
                    .ToList();
                // Marked handled whatever the rebuild's outcome, so these candidates never also
                // reach a second comb in the individual pass.
                foreach (var candidate in tagged)
                    handled.Add(candidate.CandidateId);
                var prior = acceptedByStatement[stretchKey];
                // The earlier tags leave the obstacle index first, so the rebuilt comb may reuse
                // the room they took.
                foreach (var tag in prior.Tags)
                    obstacles.RemoveTag(tag);
                // The stretch is rebuilt from its earlier candidates plus the new ones, so blocks,
                // shared rows and stacking are worked out again over the whole set.
                var (trialCombs, trialUnplaceable) = BuildCombs(
                    [.. prior.Candidates, .. tagged],
                    grouping,
                    pipes,
                    viewRightDirection,
                    settings);
                IReadOnlyList<PipeLeaderPlanEntry> entries = Array.Empty<PipeLeaderPlanEntry>();
                // Planning happens only when every candidate landed in a comb of this same
                // stretch; a standalone comb or another stretch key means the merged set cannot
                // stand in for the earlier placement.
                if (trialUnplaceable.Count == 0 && trialCombs.Count > 0 && trialCombs.All(comb =>
                    string.Equals(comb.StretchKey, stretchKey, StringComparison.Ordinal)))
                    entries = PipeLeaderPlacementPlanner.PlaceAll(
                        [.. trialCombs.Select(comb => comb.Request)],
                        obstacles,
                        settings,
                        searchSettings,
                        reportProgress: false);
                AutoTagLiveProgress.ReportUnitDone();
                // The merge is kept only if nothing was unplaceable and every comb planned with a
                // layout; otherwise the earlier placement stays untouched.
                if (trialUnplaceable.Count > 0
                    || trialCombs.Count == 0
                    || !trialCombs.All(comb => string.Equals(comb.StretchKey, stretchKey, StringComparison.Ordinal))
                    || entries.Count != trialCombs.Count
                    || !entries.All(entry => entry.Placement.Succeeded && entry.Placement.Layout is not null))
                {
                    // Restores the obstacle room freed above, since the earlier tags remain
                    // accepted.
                    foreach (var tag in prior.Tags)
                        obstacles.InsertTag(tag);
                    // The reason comes from the first unplaceable candidate, else the first failed
                    // plan entry, else the fixed text.
                    var reason = trialUnplaceable.FirstOrDefault()?.PlacementFailureReason
                        ?? entries.FirstOrDefault(entry => !entry.Placement.Succeeded)?.Placement.FailureReason
                        ?? "the combined pipe tag block could not be placed";
                    // Only the newly added candidates are recorded as unplaced; the earlier ones
                    // keep their tags.
                    RecordUnplaced(tagged, rank, reason);
                    continue;
                }
                // entry.Key indexes trialCombs because the requests were passed in that list's
                // order.
                var accepted = entries
                    .Select(entry => Materialize(trialCombs[entry.Key], entry.Placement.Layout!))
                    .ToList();
                // The earlier tags, drawings, collapsed ids and accounted marks come out before
                // the rebuilt combs go in, so nothing of the stretch is counted twice.
                RetractStretch(prior);
                foreach (var complete in accepted)
                    AcceptWave(complete);
                // The stored set is replaced, so a still later wave retracts this newer placement
                // rather than the first one.
                acceptedByStatement[stretchKey] = ToAcceptedStretch(accepted);
            }

            var individual = candidates.Where(candidate => !handled.Contains(candidate.CandidateId)).ToList();
            if (individual.Count == 0)
            {
                // Each early exit from the individual pass still consumes that pass's progress
                // unit.
                if (improvementProgress)
                    AutoTagLiveProgress.ReportUnitDone();
                continue;
            }
            var (combs, unplaceable) = BuildCombs(individual, grouping, pipes, viewRightDirection, settings);
            // These keep the specific reason BuildCombs gave them, and are held back while their
            // statement still has a later wave.
            foreach (var candidate in unplaceable)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                if (HasLaterRank(candidate, rank, maximumRankByStatement))
                    continue;
                failed.Add(candidate);
                var statementKey = candidate.Candidate.StatementKey;
                if (statementKey is not null)
                    failedStatements.Add(statementKey);
                accounted.Add(candidate.CandidateId);
            }
            if (combs.Count == 0)
            {
                if (improvementProgress)
                    AutoTagLiveProgress.ReportUnitDone();
                continue;
            }
            // All of the wave's combs are planned in one call so the planner weighs them together
            // against the current obstacles.
            var plan = PipeLeaderPlacementPlanner.PlaceAll(
                [.. combs.Select(comb => comb.Request)], obstacles, settings, searchSettings,
                reportProgress: !improvementProgress);
            if (improvementProgress)
                AutoTagLiveProgress.ReportUnitDone();

            var waveAccepted = new List<AcceptedCombPlacement>();
            foreach (var entry in plan)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                // entry.Key indexes combs, matching the order the requests were built in.
                var comb = combs[entry.Key];
                // A comb fails as a whole: every candidate in it, shared and superseded ones
                // included, is recorded unplaced.
                if (!entry.Placement.Succeeded || entry.Placement.Layout is not { } layout)
                {
                    var reason = entry.Placement.FailureReason ?? "no room beside the run";
                    RecordUnplaced(comb.AllCandidates, rank, reason);
                    continue;
                }
                var accepted = Materialize(comb, layout);
                AcceptWave(accepted);
                // Only stretch combs are remembered for rebuilding; standalone combs have no
                // stretch key and are never merged later.
                if (comb.StretchKey is not null)
                    waveAccepted.Add(accepted);
            }
            // A stretch split into several blocks yields several combs, and they are stored
            // together as one accepted stretch.
            foreach (var group in waveAccepted.GroupBy(accepted => accepted.Comb.StretchKey, StringComparer.Ordinal))
            {
                // Candidates of an already accepted stretch go through the rebuild path above, so
                // a second accept of that stretch here breaks that rule and stops the run.
                if (acceptedByStatement.ContainsKey(group.Key!))
                    throw new InvalidOperationException($"Pipe stretch '{group.Key}' was accepted twice in one placement wave.");
                acceptedByStatement[group.Key!] = ToAcceptedStretch(group);
            }
        }

        // Final sweep: gives an outcome to every candidate no wave settled, then closes the wave
        // progress.
        PipeCombPlacementResult Result()
        {
            foreach (var candidate in pipeCandidates)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                // Add both tests and marks, so each id is dealt with once here.
                if (!accounted.Add(candidate.CandidateId))
                    continue;
                var statementKey = candidate.Candidate.StatementKey;
                // A sibling of the same statement already placed or failed, so this one only
                // collapses.
                if (statementKey is not null
                    && (placedStatements.Contains(statementKey)
                        || failedStatements.Contains(statementKey)))
                {
                    collapsed.Add(candidate.CandidateId);
                    continue;
                }
                // The first unsettled candidate of a statement fails with its reason fields
                // unchanged; e.g. unsettled a and b of statement S give a failed and b collapsed.
                if (statementKey is not null)
                    failedStatements.Add(statementKey);
                failed.Add(candidate);
            }
            AutoTagLiveProgress.ThrowIfCancelRequested();
            AutoTagLiveProgress.CompletePipeLeaderWaves();
            return new PipeCombPlacementResult(placedTags, failed)
            {
                Drawings = drawings,
                CollapsedCandidateIds = collapsed,
            };
        }

        return Result();

        // Commits one comb: logs the trace, keeps its tags and drawing, blocks its room and
        // settles its candidates.
        void AcceptWave(AcceptedCombPlacement accepted)
        {
            PipePlacementTrace.Accepted(
                accepted.Comb.CombId,
                accepted.Comb.Request,
                accepted.Tags,
                obstacles,
                searchSettings.CropBoundary);
            placedTags.AddRange(accepted.Tags);
            if (accepted.Drawing is not null)
                drawings.Add(accepted.Drawing);
            // Inserted into the obstacle index so combs planned later in this run keep clear of
            // these tags.
            foreach (var tag in accepted.Tags)
                obstacles.InsertTag(tag);
            foreach (var candidate in accepted.Candidates)
            {
                accounted.Add(candidate.CandidateId);
                var statementKey = candidate.Candidate.StatementKey;
                // A placed statement removes its other candidates from later waves, and Result
                // collapses any left over.
                if (statementKey is not null)
                    placedStatements.Add(statementKey);
            }
            collapsed.UnionWith(accepted.CollapsedCandidateIds);
        }

        // Undoes AcceptWave for every comb of one stretch; placedStatements is left as it is, and
        // the replacing placement adds its statements again.
        void RetractStretch(AcceptedStretchPlacement accepted)
        {
            var candidateIds = accepted.Candidates
                .Select(candidate => candidate.CandidateId)
                .ToHashSet(StringComparer.Ordinal);
            var drawingIds = accepted.Drawings
                .Select(drawing => drawing.CombId)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var tag in accepted.Tags)
                obstacles.RemoveTag(tag);
            // Tags are matched by candidate id and drawings by comb id, the keys AcceptWave stored
            // them under.
            placedTags.RemoveAll(tag => candidateIds.Contains(tag.CandidateId));
            drawings.RemoveAll(drawing => drawingIds.Contains(drawing.CombId));
            collapsed.ExceptWith(accepted.CollapsedCandidateIds);
            accounted.ExceptWith(candidateIds);
        }

        // Fails a set of candidates for lack of room beside the run, except those whose statement
        // still has a later wave.
        void RecordUnplaced(IEnumerable<PlacementCandidate> candidates, int rank, string reason)
        {
            foreach (var candidate in candidates)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                if (HasLaterRank(candidate, rank, maximumRankByStatement))
                    continue;
                // The planner's reason is wrapped, e.g. reason "x" becomes "no room for this pipe
                // tag block beside the run: x.".
                failed.Add(candidate with
                {
                    PlacementFailureReason = "no room for this pipe tag block beside the run: " + reason + ".",
                    PlacementFailureUserReason = TaggingReviewReasons.NoRoomBesidePipeRun,
                });
                var statementKey = candidate.Candidate.StatementKey;
                if (statementKey is not null)
                    failedStatements.Add(statementKey);
                accounted.Add(candidate.CandidateId);
            }
        }
    }

    /// <summary>
    /// True only when the candidate's statement has a candidate at a higher rank than the current
    /// wave; e.g. top rank 2 at wave 0 gives true, and no statement key gives false.
    /// </summary>
    private static bool HasLaterRank(
        PlacementCandidate candidate,
        int currentRank,
        IReadOnlyDictionary<string, int> maximumRankByStatement)
    {
        var statementKey = candidate.Candidate.StatementKey;
        if (statementKey is null)
            return false;
        AutoTagLiveProgress.ThrowIfCancelRequested();
        return maximumRankByStatement.TryGetValue(statementKey, out var rank)
            && rank > currentRank;
    }

    /// <summary>
    /// Turns a planned layout into placed tags, the oval drawing and the list of candidates that
    /// got no tag of their own.
    /// </summary>
    private static AcceptedCombPlacement Materialize(
        Comb comb,
        PipeLeaderLayout layout)
    {
        // AllCandidates may name a candidate more than once, so duplicates by id are dropped,
        // keeping the first.
        var candidates = comb.AllCandidates
            .GroupBy(candidate => candidate.CandidateId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        var tags = ToPlacedTags(comb, layout).ToList();
        // When an oval is drawn, the first tag alone carries the drawn leader runs and, if there
        // is a reading note, the note's box.
        if (layout.Oval is not null && tags.Count > 0)
        {
            var placedComb = new PlacedComb(0, layout, 1.0);
            var first = tags[0] with
            {
                DrawnLeaderBoxes = placedComb.LeaderRuns,
                DrawnTextBoxes = layout.ReadingNote is { } note
                    ? new[] { PipeLeaderObstacles.ToObb(layout, note.Box, 0) }
                    : Array.Empty<OBB>()
            };
            tags[0] = first;
        }
        // Candidates that received no tag, such as superseded copies or any the layout gave no
        // box, are returned as collapsed ids.
        var tagged = tags.Select(tag => tag.CandidateId).ToHashSet(StringComparer.Ordinal);
        return new AcceptedCombPlacement(
            comb,
            candidates,
            tags,
            ToDrawing(comb, layout),
            [.. candidates
                .Where(candidate => !tagged.Contains(candidate.CandidateId))
                .Select(candidate => candidate.CandidateId)]);
    }

    /// <summary>
    /// Flattens one stretch's accepted combs into a single record; collapsed ids are de-duplicated
    /// because combs can share them.
    /// </summary>
    private static AcceptedStretchPlacement ToAcceptedStretch(
        IEnumerable<AcceptedCombPlacement> placements)
    {
        var placed = placements.ToList();
        return new AcceptedStretchPlacement(
            [.. placed.SelectMany(item => item.Candidates)],
            [.. placed.SelectMany(item => item.Tags)],
            [.. placed.Select(item => item.Drawing).OfType<PipeCombDrawing>()],
            [.. placed.SelectMany(item => item.CollapsedCandidateIds).Distinct(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Groups candidates into combs: one per tagged block of a horizontal group's stretch, and
    /// one-member combs for every other pipe; candidates that cannot be placed come back with a
    /// reason.
    /// </summary>
    private static (List<Comb> Combs, List<PlacementCandidate> Unplaceable) BuildCombs(
        IReadOnlyList<PlacementCandidate> pipeCandidates,
        PipeGroupingResult grouping,
        IReadOnlyList<NormalizedPipe> pipes,
        Vector2D viewRightDirection,
        PipeLeaderSettings settings)
    {
        // A slot is keyed by element and occurrence, so one pipe on two stretches has two slots;
        // each slot is ordered by resolved content priority, then content type value, then binding
        // id.
        var candidatesByMember = pipeCandidates
            .GroupBy(candidate => (candidate.ElementId, StretchKey: candidate.Candidate.OccurrenceKey))
            .ToDictionary(slot => slot.Key, slot => (IReadOnlyList<PlacementCandidate>)slot
                .OrderBy(candidate => ContentTypePriorityResolver.Resolve(candidate, candidate.PlacementContentType))
                .ThenBy(candidate => (int)candidate.PlacementContentType)
                .ThenBy(candidate => candidate.PhysicalBindingId.Value, StringComparer.Ordinal)
                .ToArray());
        var combs = new List<Comb>();
        // Slots already taken by a stretch comb, so the standalone pass below skips them.
        var placedMembers = new HashSet<(Elements.ElementKey ElementId, string StretchKey)>();
        var unplaceable = new List<PlacementCandidate>();

        // Only horizontal groups stack their members beside the run; every
        // other pipe falls through to the standalone path below.
        foreach (var group in grouping.Groups.Where(group => group.Kind == PipeGroupKind.Horizontal))
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            // Every member of the group, tagged or not, goes into the request as the bundle.
            var bundle = group.AllMembers.Select(member => member.ElementId).ToArray();
            foreach (var stretch in group.Stretches)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                // A member takes part only if its candidates' occurrence key equals this stretch's
                // key.
                var stretchKey = PipeCandidateStretchFanOut.StretchKey(group.GroupId, stretch);
                var stretchMembers = stretch.Members
                    .Where(member => candidatesByMember.ContainsKey((member.ElementId, stretchKey)))
                    .ToArray();
                if (stretchMembers.Length == 0)
                    continue;
                var slots = stretchMembers.ToDictionary(
                    member => member.ElementId,
                    member => candidatesByMember[(member.ElementId, stretchKey)]);
                foreach (var block in RingBlocks(stretch, stretchMembers, slots, settings))
                {
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    // Rebuilt per block, so removing shared rows from one block leaves other
                    // blocks' slots untouched.
                    var blockSlots = block.ToDictionary(member => member.ElementId, member => candidatesByMember[(member.ElementId, stretchKey)]);
                    var shared = SharedRowsOf(block, blockSlots);
                    var superseded = Array.Empty<PlacementCandidate>();
                    // For one pipe, touching size and elevation on top of
                    // another: one covering tag (the elevation's is the
                    // higher number) and the duty beside it.
                    if (settings.Convention == PipeLeaderConvention.OneLeaderPerTag
                        && SaysEverythingOnce(blockSlots, shared))
                    {
                        // The row with the lowest KeepPriority (size before other readings before
                        // elevation-only) leaves the shared list, so it stays in each pipe's own
                        // slot; with those candidates no longer lifted, the next test fails and
                        // the remaining rows are shared.
                        var kept = shared.MinBy(row => KeepPriority(row.Row.Tag))!;
                        shared = [.. shared.Where(row => row != kept)];
                    }
                    // When the shared rows cover every candidate, only the host tags stay in their
                    // slots, the copies on other pipes become repeated candidates, and no separate
                    // shared rows are drawn.
                    if (SaysEverythingOnce(blockSlots, shared))
                    {
                        superseded = [.. shared.SelectMany(row => row.Row.Superseded)];
                        blockSlots = WithoutCandidates(blockSlots, superseded);
                        shared = [];
                    }
                    else
                    {
                        // Otherwise each row's host and copies leave the per-pipe slots, and the
                        // row is drawn once for the block.
                        foreach (var row in shared)
                            blockSlots = WithoutSharedRow(blockSlots, row.Row);
                    }
                    // Every reading note size of the block's remaining candidates, combined below
                    // by the largest width and height.
                    var readingNoteSize = blockSlots.Values
                        .SelectMany(slot => slot)
                        .Select(candidate => candidate.ReadingNoteSize)
                        .OfType<ReadingNoteSizeMm>()
                        .ToArray();
                    var request = new PipeLeaderRequest(
                        group.AlongDirection,
                        group.SidewaysDirection,
                        group.OriginMm,
                        stretch.AlongStartMm,
                        stretch.AlongEndMm,
                        [.. block
                            .Where(member => settings.Convention == PipeLeaderConvention.OneLeaderPerGroup
                                || blockSlots[member.ElementId].Count > 0)
                            .Select(member => BuildMember(
                                member.ElementId,
                                member.SidewaysPositionMm,
                                member.DiameterMm,
                                member.InsulationThicknessMm,
                                blockSlots[member.ElementId],
                                settings))],
                        viewRightDirection)
                    {
                        // One note-to-body distance (and the tallest note) for
                        // every element in the comb, so the line sits at a
                        // single height whatever each element's text needs.
                        ReadingNoteSize = readingNoteSize.Length == 0 ? null
                            : new ReadingNoteSizeMm(
                                readingNoteSize.Max(size => size.WidthMm),
                                readingNoteSize.Max(size => size.HeightMm)),
                        BundleElementIds = bundle,
                        SharedRows = [.. shared.Select((row, index) => new PipeLeaderSharedRow(
                            index,
                            StackedTagOf(row.Row.Tag)))],
                    };
                    // A block covering the whole stretch is named by the stretch alone; a split
                    // block also carries its first member's id, keeping comb ids distinct.
                    combs.Add(new Comb(
                        block.Length == stretchMembers.Length
                            ? $"pipe-comb:{stretchKey}"
                            : $"pipe-comb:{stretchKey}/{block[0].ElementId}",
                        stretchKey,
                        request,
                        blockSlots.ToDictionary(slot => slot.Key, slot => slot.Value))
                    {
                        SharedRows = shared,
                        RepeatedCandidates = superseded,
                    });
                }
                // Every member with candidates on this stretch is marked, even one whose slot
                // emptied, so none is also tagged standalone.
                foreach (var member in stretchMembers)
                    placedMembers.Add((member.ElementId, StretchKey: stretchKey));
            }
        }

        // Pipes are looked up by element id; a duplicate element id makes ToDictionary throw.
        var elementsById = pipes.ToDictionary(pipe => pipe.ElementId);
        // Left here are slots of pipes in non-horizontal groups, of pipes in no group, and of
        // occurrence keys matching no horizontal stretch.
        foreach (var (key, candidates) in candidatesByMember)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            if (placedMembers.Contains(key))
                continue;
            if (!elementsById.TryGetValue(key.ElementId, out var pipe))
            {
                unplaceable.AddRange(Unplaceable(candidates,
                    "this pipe has no plan geometry for a tag to sit beside.",
                    TaggingReviewReasons.ShapeUnreadable));
                continue;
            }
            // A standalone pipe is a one-member comb: the same oval stack,
            // read along the pipe's own run. A pipe through the view has
            // nothing to point into, and a zero-length one nothing to
            // attach to — each is its own kind of not-tagged.
            var request = BuildLoneCombRequest(pipe, candidates, settings, viewRightDirection);
            // A null request comes from a through-view pipe or one with no projected length, and
            // the reason tells which.
            if (request is null)
                unplaceable.AddRange(Unplaceable(candidates,
                    pipe.Geometry.IsThroughViewContinuation
                        ? "this pipe runs through the view and cannot carry a plan comb."
                        : "this pipe has no projected length for a leader attachment.",
                        pipe.Geometry.IsThroughViewContinuation
                            ? TaggingReviewReasons.PointsIntoView
                            : TaggingReviewReasons.PipeHasNoLengthInView));
            else
                combs.Add(new Comb(
                    $"pipe-comb:lone:{candidates[0].CandidateId}",
                    null,
                    request,
                    new Dictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> { [pipe.ElementId] = candidates }));
        }

        return (combs, unplaceable);
    }

    /// <summary>
    /// Copies each candidate with the given technical and user-facing failure reasons.
    /// </summary>
    private static IEnumerable<PlacementCandidate> Unplaceable(
        IEnumerable<PlacementCandidate> candidates,
        string reason,
        TaggingReviewReason userReason) =>
        candidates.Select(candidate => candidate with { PlacementFailureReason = reason, PlacementFailureUserReason = userReason });

    /// <summary>
    /// Finds the readings every pipe of the block says alike and lifts each into one shared row
    /// hosted on the lowest element id; fewer than two slots share nothing.
    /// </summary>
    private static IReadOnlyList<CombSharedRow> SharedRowsOf(
        IReadOnlyList<PipeGroupMember> block,
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots)
    {
        if (slots.Count < 2)
            return [];
        var elementIds = block.Select(member => member.ElementId).ToArray();
        var shared = new List<(int End, SharedRow Row)>();
        foreach (var same in SameOnEveryPipe(slots))
        {
            var host = same.Candidates.MinBy(tag => tag.ElementId)!;
            shared.Add((same.End, new SharedRow(host,
                [.. same.Candidates.Where(tag => !string.Equals(tag.CandidateId, host.CandidateId, StringComparison.Ordinal))])));
        }
        // Rows are ordered by the deepest slot position their binding reaches, keeping them near
        // the priority order of the per-pipe stacks.
        return [.. shared.OrderBy(shared => shared.End).Select(shared => new CombSharedRow(elementIds, shared.Row))];
    }

    /// <summary>
    /// The candidates every one of the block's pipes reads the same way: for
    /// each binding, the one candidate each slot holds for it, with the
    /// furthest slot position among them. A binding that some slot holds
    /// twice or not at all is skipped, as is one whose texts differ.
    /// </summary>
    private static IEnumerable<(Configuration.PhysicalBindingId Binding, int End, IReadOnlyList<PlacementCandidate> Candidates)> SameOnEveryPipe(
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots)
    {
        // Bindings in first-seen order across the slots, so rows are found in a stable order.
        var bindingsInOrder = slots.Values.SelectMany(candidates => candidates)
            .Select(candidate => candidate.PhysicalBindingId).Distinct().ToArray();
        foreach (var binding in bindingsInOrder)
        {
            var candidates = new List<PlacementCandidate>(slots.Count);
            var end = 0;
            foreach (var slot in slots.Values)
            {
                // The index of the binding in this slot; a second hit clears it and ends the
                // search, since a binding held twice cannot be shared.
                int? outside = null;
                for (var index = 0; index < slot.Count; index++)
                    if (slot[index].PhysicalBindingId == binding)
                    {
                        if (outside is not null)
                        {
                            outside = null;
                            break;
                        }
                        outside = index;
                    }
                // Once one slot lacks the binding, the others are not checked; the count test
                // below then skips it.
                if (outside is null)
                    break;
                // End is the furthest index seen, e.g. a binding at index 0 on one pipe and 1 on
                // another gives 1.
                end = System.Math.Max(end, outside.Value);
                candidates.Add(slot[outside.Value]);
            }
            if (candidates.Count != slots.Count)
                continue;
            // It must also read the same: the same binding is not yet the
            // same answer.
            if (PipeLeaderArranger.AllReadTheSame([.. candidates.Select(tag => tag.MeasuredText)]))
                yield return (binding, end, candidates);
        }
    }

    /// <summary>
    /// Ranks a candidate by what it covers: 0 if it covers size, 2 if it covers elevation only, 1
    /// for anything else.
    /// </summary>
    private static int KeepPriority(PlacementCandidate candidate) =>
        // The size governs how a pipe is installed, so when the two family tags
        // of the same reading touch it is the one kept: one covering tag above
        // the pipe, the duty to its side.
        !candidate.Candidate.TagBinding.CoveredContentTypes.Contains(ContentType.Size) ? IsElevationOnly(candidate) ? 2 : 1 : 0;

    /// <summary>
    /// True only when the tag covers exactly one content type and that type is elevation.
    /// </summary>
    private static bool IsElevationOnly(PlacementCandidate candidate) =>
        candidate.Candidate.TagBinding.CoveredContentTypes is { Count: 1 } kinds
        && kinds.Contains(ContentType.Elevation);

    /// <summary>
    /// Removes a shared row's host tag and all its copies from the slots.
    /// </summary>
    private static Dictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> WithoutSharedRow(
        Dictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots,
        SharedRow shared) =>
        WithoutCandidates(slots, shared.Superseded.Append(shared.Tag));

    /// <summary>
    /// Builds a new dictionary without the given candidate ids; the input is not changed, and keys
    /// stay even when their list empties.
    /// </summary>
    private static Dictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> WithoutCandidates(
        Dictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots,
        IEnumerable<PlacementCandidate> candidates)
    {
        var dropped = candidates.Select(candidate => candidate.CandidateId).ToHashSet(StringComparer.Ordinal);
        return slots.ToDictionary(
            slot => slot.Key,
            slot => (IReadOnlyList<PlacementCandidate>)slot.Value.Where(candidate => !dropped.Contains(candidate.CandidateId)).ToArray());
    }

    /// <summary>
    /// True only when there is at least one row and every candidate in every slot is some row's
    /// host or copy; an empty slot passes.
    /// </summary>
    private static bool SaysEverythingOnce(
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots,
        IReadOnlyList<CombSharedRow> shared)
    {
        if (shared.Count == 0)
            return false;
        var lifted = shared
            .SelectMany(row => row.Row.Superseded.Append(row.Row.Tag))
            .Select(candidate => candidate.CandidateId)
            .ToHashSet(StringComparer.Ordinal);
        return slots.Values.All(candidates => candidates.All(candidate => lifted.Contains(candidate.CandidateId)));
    }

    /// <summary>
    /// A run of tagged members split into uninterrupted blocks; untagged
    /// members between them break the comb, so a pipe that is not tagged
    /// neither draws a leader nor gets one.
    /// </summary>
    private static IEnumerable<PipeGroupMember[]> RingBlocks(
        PipeStretch stretch,
        IReadOnlyList<PipeGroupMember> tagged,
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots,
        PipeLeaderSettings settings)
    {
        // A single tagged member is its own block.
        if (tagged.Count < 2)
        {
            yield return tagged.ToArray();
            yield break;
        }
        // Under the other conventions the tagged members are split by elevation alone, whether or
        // not untagged pipes lie between them.
        if (settings.Convention != PipeLeaderConvention.OneLeaderPerGroup)
        {
            foreach (var block in ElevationBlocks(tagged, slots))
                yield return block;
            yield break;
        }
        // One comb per contiguous run of tagged pipes, split again by
        // elevation: an untagged pipe between two runs is not roped into
        // either.
        foreach (var block in TaggedRuns(stretch, tagged))
        foreach (var run in ElevationRuns(block, slots))
            yield return run;
    }

    /// <summary>
    /// One block per distinct spot elevation among the tagged pipes.
    /// </summary>
    private static IEnumerable<PipeGroupMember[]> ElevationBlocks(
        IReadOnlyList<PipeGroupMember> tagged,
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots)
    {
        // Members sharing a readable elevation text form a block only when there are two or more;
        // the rest are pooled into one extra block.
        var blocks = new List<PipeGroupMember[]>();
        var withoutElevation = new List<PipeGroupMember>();
        foreach (var group in tagged.GroupBy(member => ElevationTextOf(slots[member.ElementId])))
        {
            if (!string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1)
                blocks.Add(group.ToArray());
            else
                withoutElevation.AddRange(group);
        }
        // No elevation block, or one block with nothing pooled, keeps all tagged members together.
        if (blocks.Count == 0 || (blocks.Count == 1 && withoutElevation.Count == 0))
            return [tagged.ToArray()];
        if (withoutElevation.Count > 0)
            blocks.Add(withoutElevation.ToArray());
        // Blocks are ordered by their lowest sideways position, e.g. elevations a, a, b at 0, 100
        // and 200 mm give [0, 100] then [200].
        return blocks.OrderBy(block => block.Min(member => member.SidewaysPositionMm));
    }

    /// <summary>
    /// Whole tagged runs in order; an untagged pipe ends one.
    /// </summary>
    private static IEnumerable<PipeGroupMember[]> TaggedRuns(
        PipeStretch stretch,
        IReadOnlyList<PipeGroupMember> tagged)
    {
        // Walks the whole stretch in sideways order, e.g. A tagged, B untagged, C and D tagged
        // gives [A] and [C, D].
        var taggedIds = tagged.Select(member => member.ElementId).ToHashSet();
        var block = new List<PipeGroupMember>();
        foreach (var member in stretch.Members.OrderBy(member => member.SidewaysPositionMm))
        {
            if (taggedIds.Contains(member.ElementId))
                block.Add(member);
            else if (block.Count > 0)
            {
                yield return [.. block];
                block.Clear();
            }
        }
        if (block.Count > 0)
            yield return [.. block];
    }

    /// <summary>
    /// Splits a tagged block into runs of one spot elevation each; the block
    /// stays whole when any pipe has no single elevation, or when any run
    /// would hold one pipe only.
    /// </summary>
    private static IEnumerable<PipeGroupMember[]> ElevationRuns(
        PipeGroupMember[] block,
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> slots)
    {
        // Neighbouring members with the same elevation text form runs, e.g. a, a, b, b gives two
        // runs, while a, a, b stays whole because b would stand alone.
        if (block.Length < 2)
            return [block];
        var runs = new List<List<PipeGroupMember>>();
        string? currentText = null;
        foreach (var member in block)
        {
            var text = ElevationTextOf(slots[member.ElementId]);
            if (text is null)
                return [block];
            if (runs.Count == 0 || !string.Equals(text, currentText, StringComparison.Ordinal))
            {
                runs.Add([]);
                currentText = text;
            }
            runs[^1].Add(member);
        }
        return runs.Count < 2 || runs.Any(run => run.Count < 2) ? [block] : runs.Select(run => run.ToArray());
    }

    /// <summary>
    /// A single non-blank elevation-only text, or null when there are none, several, or it is
    /// blank.
    /// </summary>
    private static string? ElevationTextOf(IReadOnlyList<PlacementCandidate> candidates)
    {
        var elevations = candidates.Where(IsElevationOnly).ToArray();
        return elevations.Length != 1 ? null : string.IsNullOrWhiteSpace(elevations[0].MeasuredText) ? null : elevations[0].MeasuredText;
    }

    private static PipeLeaderMember BuildMember(
        Elements.ElementKey elementId,
        double sidewaysPositionMm,
        double diameterMm,
        double? insulationThicknessMm,
        IReadOnlyList<PlacementCandidate> candidates,
        PipeLeaderSettings settings)
    {
        // Width is the widest tag and height the stacked heights plus gaps, e.g. heights 4, 4 and
        // 5 mm with a 2 mm gap give 17 mm; leader join and arrow leg come from the first candidate
        // in priority order.
        var tags = candidates.Select(StackedTagOf).ToArray();
        return new PipeLeaderMember(
            elementId,
            sidewaysPositionMm,
            diameterMm,
            tags.Length == 0 ? 0 : tags.Max(tag => tag.TagWidthMm),
            tags.Sum(tag => tag.TagHeightMm) + settings.TagGapMm * System.Math.Max(0, tags.Length - 1))
        {
            TagText = tags.FirstOrDefault()?.Text,
            InsulationThicknessMm = insulationThicknessMm,
            StackedTags = tags,
            SuppressTags = tags.Length == 0,
            LeaderJoinOffsetMm = candidates.FirstOrDefault()?.MeasurementTagCenterToLeaderAttachOffset,
            MinimumArrowLegMm = candidates.FirstOrDefault()?.MinimumArrowLegMm ?? 0,
        };
    }

    private static PipeLeaderStackedTag StackedTagOf(PlacementCandidate candidate)
    {
        // The reading frame size is used when present, else the tag size.
        var size = candidate.ReadingFrameTagSize ?? candidate.TagSize;
        return new PipeLeaderStackedTag(size.WidthMm, size.HeightMm)
        {
            Text = candidate.MeasuredText,
            BindingKey = candidate.PhysicalBindingId.Value,
            IsElevationOnly = IsElevationOnly(candidate),
        };
    }

    /// <summary>
    /// The standalone pipe's request: a single-member comb read along the
    /// run. Null when the run cannot carry one.
    /// </summary>
    private static PipeLeaderRequest? BuildLoneCombRequest(
        NormalizedPipe pipe,
        IReadOnlyList<PlacementCandidate> candidates,
        PipeLeaderSettings settings,
        Vector2D viewRightDirection)
    {
        // The run's unit direction becomes the comb's along axis and its left normal the sideways
        // axis, e.g. start (0, 0) and end (3, 4) give length 5 and along (0.6, 0.8).
        var start = new Point2D(pipe.StartPoint.X, pipe.StartPoint.Y);
        var run = new Point2D(pipe.EndPoint.X, pipe.EndPoint.Y) - start;
        var length = run.Length;
        if (pipe.Geometry.IsThroughViewContinuation || length <= 0)
            return null;
        var along = run / length;
        return new PipeLeaderRequest(along, along.Rotate90CCW(), start, 0, length,
            [BuildMember(pipe.ElementId, 0, pipe.Diameter, pipe.InsulationThicknessMm, candidates, settings)],
            viewRightDirection);
    }

    private static IEnumerable<PlacedTag> ToPlacedTags(Comb comb, PipeLeaderLayout layout)
    {
        // A turned comb places its tags in portrait; every other shape places them horizontally.
        var orientation = layout.Shape == PipeLeaderShape.TurnedComb
            ? TagOrientation.Portrait
            : TagOrientation.Horizontal;
        var drawnLeader = layout.Oval is not null;
        // Each element's candidates are queued in priority order and dequeued one per box, so
        // boxes fill in that order and extra boxes stay empty.
        var remaining = comb.CandidatesByElementId.ToDictionary(
            entry => entry.Key, entry => new Queue<PlacementCandidate>(entry.Value));
        foreach (var leader in layout.Leaders)
        {
            IReadOnlyList<PipeLeaderBox> boxes = leader.StackedTagBoxes.Count > 0
                ? leader.StackedTagBoxes
                : [leader.TagBox];
            IReadOnlyList<ElementKey> rowElementIds = leader.StackedTagElementIds;
            for (var index = 0; index < boxes.Count; index++)
            {
                // Each stacked row names its own element; a row past that list falls back to the
                // leader's element.
                var elementId = index < rowElementIds.Count ? rowElementIds[index] : leader.ElementId;
                if (!remaining.TryGetValue(elementId, out var queue) || queue.Count == 0)
                    continue;
                // Only a leader's first box carries the leader, and none does when the oval
                // drawing draws it.
                yield return ToPlacedTag(
                    comb, layout, queue.Dequeue(), boxes[index], orientation,
                    drawnLeader || index > 0 ? null : leader);
            }
        }
        // Shared rows are matched to the layout's boxes by index; a row with no box gets no tag.
        for (var index = 0; index < comb.SharedRows.Count; index++)
        {
            var row = layout.SharedRowBoxes.FirstOrDefault(placed => placed.RowIndex == index);
            if (row is null)
                continue;
            yield return ToPlacedTag(comb, layout, comb.SharedRows[index].Row.Tag, row.Box, orientation, null);
        }
    }

    /// <summary>
    /// Places one tag at the centre of its box, with an oriented footprint along the view's right
    /// and up directions, plus leader points when a leader is given.
    /// </summary>
    private static PlacedTag ToPlacedTag(
        Comb comb,
        PipeLeaderLayout layout,
        PlacementCandidate candidate,
        PipeLeaderBox box,
        TagOrientation orientation,
        PipeLeader? leader)
    {
        var right = layout.ViewRightDirection;
        var up = right.Rotate90CCW();
        // The box is axis-aligned in the de-rotated plane, so every tag it
        // holds reads plainly along its sides in either orientation.
        var centre = layout.ToPlan(
            (box.RightMinMm + box.RightMaxMm) / 2,
            (box.UpMinMm + box.UpMaxMm) / 2);
        var footprint = TagFootprint2D.Oriented(
            new OBB(centre, right, up, box.WidthMm / 2, box.HeightMm / 2));
        return new PlacedTag(
            candidate.Candidate, candidate.InstanceName, null, centre, orientation,
            0, candidate.MeasurementRotationCorrectionRadians,
            leader is not null, leader?.AttachPoint, footprint, leader?.ElbowPoint,
            candidate.MeasurementTagCenterToAnchorOffset,
            ZoneTypeName.Tagging,
            FamilyName: candidate.FamilyName)
        {
            PipeCombId = comb.CombId,
            LeaderStartPoint = leader?.DrawnEndPoint,
        };
    }

    /// <summary>
    /// Builds the oval drawing with a polyline through the first leader's attach point, elbow if
    /// any, and the tag's near edge; no oval or no leaders gives null.
    /// </summary>
    private static PipeCombDrawing? ToDrawing(Comb comb, PipeLeaderLayout layout)
    {
        var oval = layout.Oval;
        if (oval is null || layout.Leaders.Count == 0)
            return null;
        var leader = layout.Leaders[0];
        var points = new List<Point2D> { leader.AttachPoint };
        if (leader.ElbowPoint is { } elbow)
            points.Add(elbow);
        points.Add(leader.TagNearEdgePoint);
        var drawing = new PipeCombDrawing(
            comb.CombId,
            oval.CentreMm,
            oval.AcrossDirection,
            oval.AcrossRadiusMm,
            oval.AlongRadiusMm,
            points);
        if (layout.ReadingNote is { } note)
        {
            drawing.NoteText = note.Text;
            drawing.NoteCentreMm = layout.ToPlan(
                (note.Box.RightMinMm + note.Box.RightMaxMm) / 2,
                (note.Box.UpMinMm + note.Box.UpMaxMm) / 2);
            // The box is measured in the comb's plan frame (the de
            // rotated plane, where the scaled oval is circular): on the
            // turned comb that frame is the drawing's own frame turned
            // ninety degrees, on the horizontal comb it is already the
            // drawing's frame.
            var turned = layout.Shape == PipeLeaderShape.TurnedComb;
            // Width and height swap on a turned comb so they are given in the drawing's own frame.
            drawing.NoteWidthMm = turned ? note.Box.HeightMm : note.Box.WidthMm;
            drawing.NoteHeightMm = turned ? note.Box.WidthMm : note.Box.HeightMm;
            drawing.NoteDirectionMm = note.TextDirectionMm;
            drawing.NoteAnchorMm = note.AnchorMm;
        }
        return drawing;
    }

    /// <summary>
    /// One comb: the stacked tags of a block of pipes on one run, with the
    /// leader request that places them.
    /// </summary>
    private sealed record Comb(
        string CombId,
        /// <summary>
        /// The connected occurrence this comb tags, or null for a standalone
        /// pipe. An extension wave may rebuild only a comb owned by that exact
        /// occurrence.
        /// </summary>
        string? StretchKey,
        PipeLeaderRequest Request,
        /// <summary>
        /// Each member's candidates, in placement priority order.
        /// </summary>
        IReadOnlyDictionary<Elements.ElementKey, IReadOnlyList<PlacementCandidate>> CandidatesByElementId)
    {
        /// <summary>
        /// Rows said once for every pipe in the comb rather than per pipe.
        /// </summary>
        public IReadOnlyList<CombSharedRow> SharedRows { get; set; } = [];

        /// <summary>
        /// Candidates dropped because a shared row already says them.
        /// </summary>
        public IReadOnlyList<PlacementCandidate> RepeatedCandidates { get; init; } = [];

        /// <summary>
        /// Copies of a shared reading, both from drawn shared rows and from blocks where the rows
        /// covered everything.
        /// </summary>
        public IEnumerable<PlacementCandidate> SupersededCandidates =>
            SharedRows.SelectMany(row => row.Row.Superseded).Concat(RepeatedCandidates);

        /// <summary>
        /// Every candidate the comb answers for: per-pipe slots, shared row hosts and their copies.
        /// </summary>
        public IEnumerable<PlacementCandidate> AllCandidates =>
            CandidatesByElementId.Values.SelectMany(candidates => candidates)
                .Concat(SharedRows.Select(row => row.Row.Tag))
                .Concat(SupersededCandidates);
    }

    /// <summary>
    /// One placed comb: the comb, its distinct candidates, the placed tags, the drawing if any, and
    /// the ids that got no tag.
    /// </summary>
    private sealed record AcceptedCombPlacement(
        Comb Comb,
        IReadOnlyList<PlacementCandidate> Candidates,
        IReadOnlyList<PlacedTag> Tags,
        PipeCombDrawing? Drawing,
        IReadOnlyList<string> CollapsedCandidateIds);

    /// <summary>
    /// Everything one stretch has accepted across its combs, kept so a later wave can retract it.
    /// </summary>
    private sealed record AcceptedStretchPlacement(
        IReadOnlyList<PlacementCandidate> Candidates,
        IReadOnlyList<PlacedTag> Tags,
        IReadOnlyList<PipeCombDrawing> Drawings,
        IReadOnlyList<string> CollapsedCandidateIds);

    /// <summary>
    /// A reading shared by every pipe: the host candidate drawn once and the same reading's
    /// candidates on the other pipes.
    /// </summary>
    private sealed record SharedRow(
        PlacementCandidate Tag,
        IReadOnlyList<PlacementCandidate> Superseded);

    /// <summary>
    /// A shared row together with the ids of every pipe of the block it speaks for.
    /// </summary>
    private sealed record CombSharedRow(
        IReadOnlyList<Elements.ElementKey> ElementIds,
        SharedRow Row);
}
