/*
 * Runs one tagging pass for a Revit view as a fixed sequence of stages and turns the result into a
 * keep-or-roll-back decision. Execute calls the stages in order: optional removal of existing tags
 * and their owned drawings, a scan of the remaining tags as obstacles, trigger-rule evaluation
 * behind a license check, measurement of temporary tags, placement, and the final write. Any stage
 * that returns a failure outcome ends the pass with a RollBack decision. The context's
 * RawData.ViewObstacles list is shared state: deletion trims it and measurement extends it before
 * placement reads it. During placement, a background thread produces accepted tags and groups
 * while the calling thread writes them ahead in batches, so the final write handles only what is
 * left.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Compute.Rules;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Pipeline.PipeLeaders;
using Galvoto.Revit.Pipeline.ReviewMarkers;
using Galvoto.Revit.Pipeline.Secondary;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// The shared skeleton of an atomic tagging command: existing-tag removal, rule evaluation,
/// measurement, placement with concurrent write-ahead, then the final write. The caller decides
/// from the returned decision whether the work is kept or rolled back.
/// </summary>
internal static class AtomicTaggingPipeline
{
    /// <summary>
    /// License stage checked inside EvaluateRules before the rule engine runs. If the check fails,
    /// EvaluateRules returns null instead of a list.
    /// </summary>
    internal const string TriggerRulesLicenseStage = "AutoTag.TriggerRules";
    /// <summary>
    /// License stage checked at the start of Place. If it fails, the result is a Cancelled outcome,
    /// not a failure, and nothing is placed.
    /// </summary>
    internal const string PlacementLicenseStage = "AutoTag.PlacementComputation";
    /// <summary>
    /// Cap on the combined number of tags and groups drained into one write-ahead call in
    /// PlaceWhileWriting. Items beyond the cap wait for the next round of the consuming loop.
    /// </summary>
    private const int MaxWriteAheadBatch = 500;

    /// <summary>
    /// Pairs the stage outcome with Assimilate only on full success, or on zero candidates when
    /// removal ran. Every other early return is a RollBack. A null context throws
    /// ArgumentNullException. Exceptions from the deletion stage, including cancellation, are not
    /// turned into outcomes; they leave this method as exceptions.
    /// </summary>
    public static AtomicTaggingWorkResult<TaggingPipelineOutcome> Execute(AtomicTaggingPipelineContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        AutoTagPipelineProfile profile = context.Profile;

        // Delete first, so the tags being redone do not act as obstacles for their own replacements.
        int tagsDeleted = DeleteExistingTagsIfRequired(context);

        // Collected after deletion so the search sees only the tags that remain.
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles = CollectPreExistingTags(context);

        // Null is the license-blocked signal from EvaluateRules. An empty list means rules matched
        // nothing and is handled further down.
        IReadOnlyList<PhysicalTagCandidate>? candidates = EvaluateRules(context, preExistingTagObstacles);
        if (candidates is null)
        {
            // A blocked license, not "no candidates": the two are treated very differently.
            return RollBack(new TaggingPipelineOutcome(Result.Cancelled, IsFailure: false, UserMessage: null, CompletedRun: null));
        }

        // Pipe tagging groups are not supported in section views, so those candidates are skipped there.
        if (context.PipelineModel.ViewPlacementGeometry is not null)
        {
            // The count is taken before filtering so the difference can be logged as the number of
            // pipe candidates dropped in this section view.
            int before = candidates.Count;
            candidates = candidates.Where(candidate => !IsPipeTaggingGroup(candidate.ElementGroup)).ToList();
            int skipped = before - candidates.Count;
            if (skipped > 0)
            {
                Trail.Checkpoint(
                    profile.TrailCommandName + ".SectionPipeCandidatesSkipped",
                    $"count={skipped}");
            }
        }

        // Reached either because rules produced nothing or because every candidate was a pipe
        // candidate filtered out in a section view.
        if (candidates.Count == 0)
        {
            TaggingPipelineOutcome noWork = NothingToTag(context);

            // Without removal this pass changed nothing, so it rolls back; otherwise the deletions are kept.
            return profile.RemovesExistingTagsOnConfiguredHosts ? Assimilate(noWork) : RollBack(noWork);
        }

        // Measure every candidate's tag footprint before placement.
        (TagMeasurementResult measurementResult, TaggingPipelineOutcome measurementFailure) =
            Measure(context, candidates, tagsDeleted, measureNativeLeaderBoxes: false);
        // Measure returns a failure only when no tag size was measured and the case is not the
        // all-unresolved one. The rollback also restores any tags deleted earlier.
        if (measurementFailure is not null)
        {
            return RollBack(measurementFailure);
        }

        // Both writers live for the whole placement run, so accepted tags are written ahead while
        // placement continues.
        TagPositionWriter primaryWriter = new();
        // The same two writer instances are passed to Place for write-ahead and again to Write.
        // Write reads their written-ahead counts and writes whatever was not already written.
        SecondaryGroupWriter secondaryWriter = new();
        (PlacementOutput placementOutput, TaggingPipelineOutcome placementFailure) =
            Place(context, candidates, preExistingTagObstacles, measurementResult, (primaryWriter, secondaryWriter));
        if (placementFailure is not null)
        {
            // A placement failure is a blocked license or a cancellation. Rolling back also
            // discards tags already written ahead by the writers.
            return RollBack(placementFailure);
        }

        (TagPositionWriterResult writeResult, SecondaryWriteBatchResult secondaryBatch, TaggingPipelineOutcome writeFailure) =
            Write(context, candidates, measurementResult, placementOutput, primaryWriter, secondaryWriter);
        if (writeFailure is not null)
        {
            return RollBack(writeFailure);
        }

        // CompletedRun bundles every stage's output, together with the deletion count, so the
        // caller can report on the whole run.
        TaggingPipelineOutcome completed = new(
            Result.Succeeded,
            IsFailure: false,
            UserMessage: null,
            CompletedRun: new CompletedTaggingRun(
                candidates,
                measurementResult,
                placementOutput,
                writeResult,
                secondaryBatch,
                tagsDeleted));
        return Assimilate(completed);
    }

    /// <summary>
    /// Removes the tags this pass is re-tagging, together with their owned leader curves, pipe-comb
    /// drawings and review markers, before anything is measured. Every deletion rolls back together
    /// with everything else if a later stage fails.
    /// </summary>
    /// <returns>How many tags were removed.</returns>
    /// <exception cref="OperationCanceledException">If the user cancelled the live progress window.</exception>
    private static int DeleteExistingTagsIfRequired(AtomicTaggingPipelineContext context)
    {
        // Profiles that do not remove tags delete nothing and report zero. Zero also keeps the
        // "existing tags restored" remark out of Measure's failure message.
        if (!context.Profile.RemovesExistingTagsOnConfiguredHosts)
        {
            return 0;
        }

        try
        {
            // Declared outside the phase scope so the counts are still available for the
            // checkpoint after the stopwatch phase ends.
            int deleted;
            int ownedCurvesDeleted;
            int reviewMarkersDeleted;
            using (PipelineStopwatch.BeginPhase(PhaseKind.RetagDeleteTags))
            {
                // Tag deletion and owned-curve deletion run before the local transaction below.
                // Only the comb drawings and review markers are deleted inside it.
                deleted = RetagTagDeletionService.DeleteTags(context.Document, context.PlannedDeleteTagIds);

                // Owned leader curves go only together with the tags that own them.
                ownedCurvesDeleted = SecondaryOwnedLeaderCurveService.DeleteOwnedCurves(
                    context.Document,
                    context.PlannedDeleteOwnedCurveIds,
                    context.View.Id.GetIdValue(),
                    retaggedHostIds: context.RetagEligibleHostIds);

                // Pipe-comb drawings and review markers still assigned to the re-tagged hosts.
                using (Transaction combDrawingTransaction = new(
                    context.Document,
                    "Galvoto: Delete Retag Drawings and Review Lines"))
                {
                    try
                    {
                        // Any start status other than Started throws. The catch block then
                        // attempts a rollback before rethrowing.
                        TransactionStatus combStart = combDrawingTransaction.Start();
                        if (combStart is not TransactionStatus.Started)
                        {
                            throw new InvalidOperationException(
                                $"Retag cleanup transaction did not start. Status: {combStart}.");
                        }

                        IReadOnlyList<long> combDrawingsDeleted =
                            PipeCombOwnedDrawingService.DeleteOwnedDrawings(
                                context.Document,
                                context.View,
                                context.RetagEligibleHostIds);
                        // Comb drawings are added to the owned-curve total, so the checkpoint
                        // reports curves and drawings as one number.
                        ownedCurvesDeleted += combDrawingsDeleted.Count;

                        reviewMarkersDeleted = ReviewMarkerDeletionService.DeleteMarkersForHosts(
                            context.Document,
                            context.View,
                            context.RetagEligibleHostIds);

                        TransactionStatus combCommit = combDrawingTransaction.Commit();
                        if (combCommit is not TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                $"Retag cleanup transaction did not commit. Status: {combCommit}.");
                        }

                        // Deleted drawings must no longer count as view obstacles.
                        if (combDrawingsDeleted.Count > 0 && context.RawData.ViewObstacles.Count > 0)
                        {
                            // Runs only after a successful commit, so only deletions that really
                            // took effect leave the obstacle list. For example, deleted ids 101
                            // and 102 remove every obstacle whose ElementId equals
                            // ElementKey.Host(101) or Host(102). All other obstacles stay, and the
                            // list is replaced rather than edited in place.
                            HashSet<ElementKey> deletedSet = combDrawingsDeleted
                                .Select(ElementKey.Host)
                                .ToHashSet();
                            context.RawData.ViewObstacles = context.RawData.ViewObstacles
                                .Where(obstacle => !deletedSet.Contains(obstacle.ElementId))
                                .ToList();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Uninitialized, meaning the transaction never started, and RolledBack are
                        // both acceptable. Any other status wraps the original exception in an
                        // InvalidOperationException. Otherwise the original exception is rethrown
                        // unchanged by the bare throw.
                        TransactionStatus rollback = RevitTransactionSafety.TryRollBack(combDrawingTransaction);
                        if (rollback is not TransactionStatus.Uninitialized and not TransactionStatus.RolledBack)
                        {
                            throw new InvalidOperationException(
                                $"Retag cleanup transaction could not roll back. Status: {rollback}.",
                                exception);
                        }

                        throw;
                    }
                }
            }

            Trail.Checkpoint(
                context.Profile.TrailCommandName + ".RetagDelete",
                $"deletedTags={deleted} deletedOwnedCurves={ownedCurvesDeleted} " +
                $"deletedReviewMarkers={reviewMarkersDeleted}");
            return deleted;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without a failure record, so a user cancel is not logged as
            // a failed deletion.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is recorded and rethrown. Execute does not catch it, so it leaves
            // the pipeline as an exception, not as an outcome.
            Trail.Fail(context.Profile.TrailCommandName + ".RetagDelete", exception);
            throw;
        }
    }

    /// <summary>
    /// The two groups that are dropped from candidates in section views.
    /// </summary>
    private static bool IsPipeTaggingGroup(ElementGroup group) =>
        group is ElementGroup.Pipe
            or ElementGroup.PipeInsulation;

    /// <summary>
    /// Native leaders are not skipped, and the collector's out value is discarded. A coordinate
    /// frame is passed only when the raw data has view placement geometry; otherwise null is
    /// passed.
    /// </summary>
    internal static IReadOnlyList<PreExistingTagObstacle> CollectPreExistingTags(AtomicTaggingPipelineContext context)
    {
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles;
        using (PipelineStopwatch.BeginPhase(PhaseKind.PreExistingTagScan))
        {
            preExistingTagObstacles = PreExistingTagObstacleCollector.CollectForAutoTag(
                context.Document,
                context.View,
                skipNativeLeaders: false,
                out _,
                context.ObstacleArea,
                context.RawData.ViewPlacementGeometry?.Context.CoordinateFrame);
        }

        Trail.Checkpoint(
            context.Profile.TrailCommandName + ".Obstacles",
            $"count={preExistingTagObstacles.Count}");
        return preExistingTagObstacles;
    }

    /// <summary>
    /// Builds the Succeeded outcome with no CompletedRun. Execute then chooses Assimilate or
    /// RollBack depending on whether removal ran.
    /// </summary>
    internal static TaggingPipelineOutcome NothingToTag(AtomicTaggingPipelineContext context)
    {
        // Nothing placed, so a cancelled window here only has to roll back.
        AutoTagLiveProgress.ThrowIfCancelRequested();
        // Recorded as done, not as failed, because an empty candidate set is a normal result.
        Trail.Checkpoint(context.Profile.TrailCommandName + ".Done", "no-candidates");
        return new TaggingPipelineOutcome(Result.Succeeded, IsFailure: false, UserMessage: null, CompletedRun: null);
    }

    /// <summary>The shared rule-evaluation stage: split-aware requirements, then consolidation.</summary>
    internal static IReadOnlyList<PhysicalTagCandidate>? EvaluateRules(
        AtomicTaggingPipelineContext context,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles)
    {
        // The scorer and both services are resolved before the license check, but the engine only
        // executes after the check passes.
        using (PipelineStopwatch.BeginPhase(PhaseKind.RuleEvaluation))
        {
        // The scorer sees the view obstacles after deletion has already trimmed them, together
        // with the obstacles of the tags that remain.
        DuctHostSpaceScorer hostSpaceScorer = new(
            context.PipelineModel,
            context.RawData.CollisionElements,
            context.RawData.ViewObstacles,
            preExistingTagObstacles,
            context.Config,
            viewScale: context.View.Scale);

        // GetRequiredService throws if the type is not registered, so a missing registration
        // surfaces as an exception here.
        TriggerRuleEngine engine = context.Services.GetRequiredService<TriggerRuleEngine>();
        IPhysicalTagConsolidator consolidator = context.Services.GetRequiredService<IPhysicalTagConsolidator>();
        IReadOnlyList<ITriggerRule> rules = context.Config.TriggerRules;
        if (!context.LicenseGate.EnsureLicensed(TriggerRulesLicenseStage))
        {
            // Fail closed: a blocked license is never mistaken for "no candidates to tag".
            Trail.Fail(context.Profile.TrailCommandName + ".Triggers", "license blocked");
            return null;
        }

        IReadOnlyList<AtomicContentRequirement> requirements =
            engine.Execute(context.PipelineModel, rules, context.Config, hostSpaceScorer);
        // Consolidation merges requirements into physical candidates, so the two counts can
        // differ. Both are logged below.
        IReadOnlyList<PhysicalTagCandidate> rawCandidates = consolidator.Consolidate(requirements, context.Config);

        // Pipe candidates are expanded over their pipe runs.
        IReadOnlyList<PhysicalTagCandidate> candidates = PipeCandidateStretchFanOut.Expand(
            rawCandidates,
            context.PipelineModel.PipeRunTags);

        // The trace receives requirements, raw candidates and expanded candidates so the counts at
        // each step can be compared.
        PipeEmissionTrace.Emission(context.PipelineModel, context.Config, requirements, rawCandidates, candidates);

        Trail.Checkpoint(
            context.Profile.TrailCommandName + ".Triggers",
            $"requirements={requirements.Count} candidates={candidates.Count}");
        return candidates;
        }
    }

    /// <summary>
    /// Builds every candidate's temporary tag and measures its rendered footprint, so placement
    /// works with measured tag sizes.
    /// </summary>
    internal static (TagMeasurementResult? Result, TaggingPipelineOutcome? Failure) Measure(
        AtomicTaggingPipelineContext context,
        IReadOnlyList<PhysicalTagCandidate> candidates,
        int tagsDeleted,
        bool measureNativeLeaderBoxes)
    {
        using (PipelineStopwatch.BeginPhase(PhaseKind.Measurement))
        {
        // Execute passes false for native-leader boxes. Other callers of this internal method may
        // choose differently.
        TagMeasurementResult measurementResult = new TagMeasurementOrchestrator().MeasureAndPlace(
            candidates,
            context.PipelineModel,
            context.Config,
            context.Document,
            context.View,
            measureNativeLeaderBoxes);
        // Marker obstacles found during measurement are appended to the shared obstacle list so
        // placement avoids them. Because this changes the context, calling Measure twice appends
        // them twice.
        context.RawData.ViewObstacles = context.RawData.ViewObstacles.Concat(measurementResult.MarkerObstacles).ToList();

        // Hidden stacked copies are reported as skipped.
        measurementResult.SkippedCandidates = measurementResult.SkippedCandidates
            .Concat(StackedCopySkips(context.RawData.StackedCopies, candidates))
            .ToList();

        // The skipped count logged here already includes the stacked-copy skips appended just
        // above.
        Trail.Checkpoint(
            context.Profile.TrailCommandName + ".Measure",
            $"sizes={measurementResult.TagSizes.Count} skipped={measurementResult.SkippedCandidates.Count}");

        // A null message means measurement is usable and the pipeline continues.
        string? noMeasurementMessage = DescribeNothingMeasured(
            context.Profile.DisplayName,
            measurementResult,
            candidates.Count,
            tagsDeleted);
        if (noMeasurementMessage is not null)
        {
            TraceNothingMeasured(context.Profile.TrailCommandName, candidates, measurementResult);
            Trail.Fail(context.Profile.TrailCommandName + ".Measure", "no tag sizes measured");
            // Unlike the license block, this is a real failure: the result is Failed, and the
            // message is meant for the user.
            return (null, new TaggingPipelineOutcome(
                Autodesk.Revit.UI.Result.Failed,
                IsFailure: true,
                UserMessage: noMeasurementMessage,
                CompletedRun: null));
        }

        return (measurementResult, null);
        }
    }

    /// <summary>
    /// One reviewable skip per hidden stacked copy, mirrored from each candidate of the kept copy.
    /// </summary>
    private static IEnumerable<TagMeasurementSkippedCandidate> StackedCopySkips(
        IReadOnlyList<StackedCopy> stacked,
        IReadOnlyList<PhysicalTagCandidate> candidates)
    {
        // Returns early so no lookup is built when there are no stacked copies.
        if (stacked.Count == 0)
        {
            yield break;
        }

        // A lookup returns an empty sequence for a missing key. A stacked copy whose kept host has
        // no candidate therefore yields no skip at all.
        ILookup<ElementKey, PhysicalTagCandidate> byHost = candidates.ToLookup(candidate => candidate.ElementId);
        foreach (StackedCopy copy in stacked)
        {
            foreach (PhysicalTagCandidate kept in byHost[copy.Kept])
            {
                // Each candidate of the kept host is copied with only ElementId changed to the
                // hidden host. For example, a kept host with two candidates and one hidden copy
                // yields two skips, both naming the kept host in the reason.
                yield return new TagMeasurementSkippedCandidate(
                    kept with { ElementId = copy.Hidden },
                    kept.TagBinding.TagFamilyName,
                    kept.TagBinding.TagFamilyTypeName,
                    "stacked copy of " + copy.Kept.ToStorageString() + ", which is nearer the cut plane")
                {
                    // The user-facing review reason is set separately from the free-text reason
                    // above.
                    UserReason = TaggingReviewReasons.StackedCopy,
                };
            }
        }
    }

    /// <summary>
    /// Returns null to let the pipeline continue, or a user message to fail. With at least one tag
    /// size it always returns null. Example: three candidates, zero sizes, three unresolved and no
    /// missing footprints gives null, so placement runs with nothing placeable. Two unresolved out
    /// of three gives a message instead.
    /// </summary>
    private static string? DescribeNothingMeasured(
        string commandDisplayName,
        TagMeasurementResult result,
        int candidateCount,
        int tagsDeleted)
    {
        if (result.TagSizes.Count > 0)
        {
            return null;
        }

        // The all-unresolved case is not treated as a measurement failure. It requires a non-empty
        // unresolved set covering every candidate and no missing footprint.
        if (result.UnresolvedRenderedTagCandidateIds.Count > 0
            && result.UnresolvedRenderedTagCandidateIds.Count == candidateCount
            && result.MissingFootprintCandidateIds.Count == 0)
        {
            return null;
        }

        // Example: with 4 tags deleted, the message adds "(existing tags restored)". With 0
        // deleted, that remark is left out.
        return $"{commandDisplayName}: could not measure any tag sizes. " +
            $"All {candidateCount} candidate(s) were skipped or failed footprint measurement, so changes were rolled back" +
            $"{(tagsDeleted > 0 ? " (existing tags restored)" : string.Empty)}.\n\n" +
            FormatSkipReasonSummary(result.SkippedReasons, maxReasons: 5) +
            "Ensure mapped tag families/types are loaded in this project, then try again.";
    }

    /// <summary>The crop boundary and overflow frame used for placement in this view.</summary>
    internal static (PlacementCropBoundary CropBoundary, OverflowVisualFrame OverflowVisualFrame) ResolvePlacementFrame(
        AtomicTaggingPipelineContext context)
    {
        // Null when the pipeline model has no view placement geometry.
        ViewPlacementContext? viewContext = context.PipelineModel.ViewPlacementGeometry?.Context;
        // Falls back to the view's crop boundary when there is no placement context or when the
        // context's annotation boundary is itself null.
        PlacementCropBoundary cropBoundary = viewContext?.AnnotationPlacementBoundary
            ?? ViewCropExtractor.GetCropBoundaryMm(context.View);

        // With a view placement context the drawing frame is used; otherwise the frame comes from
        // the view's right and up directions.
        OverflowVisualFrame overflowVisualFrame = viewContext is not null
            ? OverflowVisualFrame.Drawing
            : OverflowVisualFrame.FromModelAxes(
                new Vector2D(context.View.RightDirection.X, context.View.RightDirection.Y),
                new Vector2D(context.View.UpDirection.X, context.View.UpDirection.Y));
        // The same pair is computed the same way on every call, so Place and any other caller see
        // an identical frame.
        return (cropBoundary, overflowVisualFrame);
    }

    /// <summary>
    /// Runs placement for every candidate whose tag rendered. When writers are given, each accepted
    /// tag and secondary group is handed to them while placement is still running.
    /// </summary>
    internal static (PlacementOutput? Output, TaggingPipelineOutcome? Failure) Place(
        AtomicTaggingPipelineContext context,
        IReadOnlyList<PhysicalTagCandidate> candidates,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles,
        TagMeasurementResult measurementResult,
        (TagPositionWriter Primary, SecondaryGroupWriter Secondary)? writers)
    {
        using (PipelineStopwatch.BeginPhase(PhaseKind.Placement))
        {
        // Candidates whose temporary tag rendered unresolved are left out of placement. When there
        // are none, the original list is reused without copying.
        IReadOnlyList<PhysicalTagCandidate> placeableCandidates = measurementResult.UnresolvedRenderedTagCandidateIds.Count == 0
            ? candidates
            : candidates
                .Where(candidate => !measurementResult.UnresolvedRenderedTagCandidateIds.Contains(candidate.Id))
                .ToList();

        // Filtering happens before the license check, but the placement engine is only resolved
        // after it passes.
        if (!context.LicenseGate.EnsureLicensed(PlacementLicenseStage))
        {
            Trail.Fail(context.Profile.TrailCommandName + ".Placement", "license blocked");
            return (null, new TaggingPipelineOutcome(Autodesk.Revit.UI.Result.Cancelled, IsFailure: false, UserMessage: null, CompletedRun: null));
        }

        PlacementCropBoundary cropBoundary;
        OverflowVisualFrame overflowVisualFrame;
        (cropBoundary, overflowVisualFrame) = ResolvePlacementFrame(context);

        try
        {
        PlacementEngine engine = context.Services.GetRequiredService<PlacementEngine>();
        int viewScale = context.View.Scale;
        (TagPositionWriter primary, SecondaryGroupWriter secondary) = writers.GetValueOrDefault();
        // Without writers, placement runs on the calling thread with no acceptance callbacks and
        // nothing is written ahead.
        PlacementOutput output = writers is null
            ? engine.RunPlacement(
                placeableCandidates,
                context.PipelineModel,
                context.RawData.CollisionElements,
                context.RawData.ViewObstacles,
                preExistingTagObstacles,
                measurementResult.TagSizes,
                context.Config,
                viewScale,
                cropBoundary,
                overflowVisualFrame: overflowVisualFrame)
            : PlaceWhileWriting(
                ready => engine.RunPlacement(
                    placeableCandidates,
                    context.PipelineModel,
                    context.RawData.CollisionElements,
                    context.RawData.ViewObstacles,
                    preExistingTagObstacles,
                    measurementResult.TagSizes,
                    context.Config,
                    viewScale,
                    cropBoundary,
                    overflowVisualFrame: overflowVisualFrame,
                    onTagAccepted: ready.Add,
                    onGroupAccepted: ready.Add),
                (tags, groups) =>
                {
                    // The frame is read again for each batch the callback receives.
                    ViewCoordinateFrame? writeFrame = context.PipelineModel.ViewPlacementGeometry?.Context.CoordinateFrame;
                    // Empty batches skip the writer call, because one drained batch may hold only
                    // tags or only groups.
                    if (tags.Count > 0)
                    {
                        primary.WriteAhead(tags, measurementResult.RawTagRecords, context.Document, context.View, writeFrame);
                    }

                    if (groups.Count > 0)
                    {
                        secondary.WriteAhead(groups, measurementResult.RawTagRecords, context.Document, context.View, writeFrame);
                    }
                });
        // The placed count covers primary tags only. Secondary groups are counted later, at
        // write-back.
        Trail.Checkpoint(
            context.Profile.TrailCommandName + ".Placement",
            $"placed={output.PlacedTags.Count} failed={output.FailedCandidates.Count} skipped={output.SkippedCandidates.Count}");
        return (output, null);
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException from placement, including one rethrown from the
            // placement thread, becomes a Cancelled outcome. Any other exception, such as a
            // write-ahead failure, propagates.
            Trail.Checkpoint(context.Profile.TrailCommandName + ".Cancelled", "placement-rolled-back");
            return (null, new TaggingPipelineOutcome(Autodesk.Revit.UI.Result.Cancelled, IsFailure: false, UserMessage: null, CompletedRun: null));
        }
        }
    }

    /// <summary>
    /// On failure the two write results are null and only the outcome is set. On success the
    /// outcome slot is null.
    /// </summary>
    private static (TagPositionWriterResult Primary, SecondaryWriteBatchResult Secondary, TaggingPipelineOutcome? Failure) Write(
        AtomicTaggingPipelineContext context,
        IReadOnlyList<PhysicalTagCandidate> candidates,
        TagMeasurementResult measurementResult,
        PlacementOutput placementOutput,
        TagPositionWriter primaryWriter,
        SecondaryGroupWriter secondaryWriter)
    {
        using (PipelineStopwatch.BeginPhase(PhaseKind.WriteBack))
        {
        // Placement can still return comb drawings in a section view, so they are rejected here
        // before any final write.
        if (context.PipelineModel.ViewPlacementGeometry is not null
            && placementOutput.PipeCombDrawings.Count > 0)
        {
            Trail.Fail(
                context.Profile.TrailCommandName + ".UnsupportedSectionPipeComb",
                "Grouped pipe annotation drawings are not supported in section views.");
            return (
                null,
                null,
                new TaggingPipelineOutcome(
                    Result.Failed,
                    IsFailure: true,
                    UserMessage: "Grouped pipe annotation drawings are not supported in section views.",
                    CompletedRun: null));
        }

        // Holds the ids of members of successful secondary groups only, compared ordinally. It
        // tells the primary writer which candidates belong to secondary groups and sizes the
        // secondary progress count.
        HashSet<string> successfulSecondaryMemberCandidateIds = new(StringComparer.Ordinal);
        IReadOnlyList<SecondaryGroupPlacementResult>? secondaryResultsForScope = placementOutput.SecondaryResults;
        if (secondaryResultsForScope is not null)
        {
            foreach (SecondaryGroupPlacementResult secondaryResult in secondaryResultsForScope)
            {
                if (secondaryResult.IsSuccess)
                {
                    foreach (PlacedTag placedMember in secondaryResult.PlacedMembers)
                    {
                        _ = successfulSecondaryMemberCandidateIds.Add(placedMember.CandidateId);
                    }
                }
            }
        }

        // Progress counts only the tags not yet written. For example, 120 placed and 100 written
        // ahead starts the progress at 20.
        AutoTagLiveProgress.BeginTagWrite(placementOutput.PlacedTags.Count - primaryWriter.WrittenAheadCount);
        TagPositionWriterResult tagWriteResult;
        AutoTagPerformanceDiagnosticsLogger.TimingScope primaryTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.primary");
        // The writer receives the full placed list and the missing-footprint ids, and it sees what
        // it already wrote ahead.
        tagWriteResult = primaryWriter.UpdatePositions(
            placementOutput.PlacedTags,
            measurementResult.RawTagRecords,
            measurementResult.MissingFootprintCandidateIds,
            context.Document,
            context.View,
            ReadOnlySetHelper.Create<string>(successfulSecondaryMemberCandidateIds),
            placementOutput.PipeCombDrawings,
            measurementResult.ReadingNotes,
            context.PipelineModel.ViewPlacementGeometry?.Context.CoordinateFrame);
        primaryTiming.Dispose();

        // Secondary (branching leader) members are written after the primary tags.
        Galvoto.Compute.Placement.ViewCoordinateFrame? writeFrame = context.PipelineModel.ViewPlacementGeometry?.Context.CoordinateFrame;
        SecondaryWriteBatchResult secondaryWriteResult;
        TagPositionWriterResult writeResult;
        int writtenCandidateCount;
        // A cancellation between the primary and secondary writes throws out of Write and Execute.
        // It is not turned into an outcome.
        AutoTagLiveProgress.ThrowIfCancelRequested();
        AutoTagLiveProgress.BeginSecondaryTagWrite(
            successfulSecondaryMemberCandidateIds.Count - secondaryWriter.WrittenAheadMemberCount);
        try
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.secondary"))
            {
                // Receives all secondary results, failed groups included, along with the same raw
                // tag records the primary writer used.
                secondaryWriteResult = secondaryWriter.WriteAll(
                    placementOutput.SecondaryResults,
                    measurementResult.RawTagRecords,
                    context.Document,
                    context.View,
                    writeFrame);
            }
        }
        catch (SecondaryWriteFatalException exception)
        {
            // A fatal secondary write failure aborts the command entirely: everything is rolled back.
            Trail.Fail(context.Profile.TrailCommandName + ".SecondaryWriteFatal", exception.Message);
            // Only the fatal exception type is caught here. Other secondary write exceptions
            // propagate.
            return (
                null,
                null,
                new TaggingPipelineOutcome(
                    Result.Failed,
                    IsFailure: true,
                    UserMessage: "Secondary tag write could not complete safely and was rolled back. " +
                        "Please try again or contact support if this persists.",
                    CompletedRun: null));
        }

        AutoTagLiveProgress.ThrowIfCancelRequested();

        // The merged result adds the secondary tag element ids to the primary result and supplies
        // the updated count logged below.
        writeResult = tagWriteResult.WithSecondaryWrites(secondaryWriteResult.AllWrittenTagElementIds);
        writtenCandidateCount = writeResult.UpdatedCount;
        Trail.Checkpoint(
            context.Profile.TrailCommandName + ".WriteBack",
            $"updated={writtenCandidateCount} skipped={tagWriteResult.SkippedCount} " +
            $"secondaryGroupsOk={secondaryWriteResult.SuccessfulGroupCount} " +
            $"secondaryGroupsFailed={secondaryWriteResult.FailedGroupCount}");
        // Runs only on the success path, after both writes, so every stage's drops are known.
        TracePipeOutcomes(candidates, measurementResult, placementOutput, tagWriteResult, secondaryWriteResult);

        return (writeResult, secondaryWriteResult, null);
        }
    }

    /// <summary>
    /// Collects, per candidate, every stage that dropped it (measurement, placement, write) and
    /// every candidate that was placed, and hands both to the pipe emission trace.
    /// </summary>
    private static void TracePipeOutcomes(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        TagMeasurementResult measurement,
        PlacementOutput placement,
        TagPositionWriterResult primaryWrite,
        SecondaryWriteBatchResult secondaryWrite)
    {
        // Entries from seven sources are concatenated without deduplication, so a candidate
        // dropped at two stages appears twice with different outcomes.
        List<(string CandidateId, string Outcome, string Detail)> dropped = measurement.SkippedCandidates
            .Select(skip => (CandidateId: skip.Candidate.Id, Outcome: "measureSkipped", Detail: $"{skip.Reason} (tag {skip.AttemptedTagFamilyName}/{skip.AttemptedTagTypeName})"))
            .Concat(measurement.MissingFootprintCandidateIds
                .Select(id => (CandidateId: id, Outcome: "missingFootprint", Detail: "the temporary tag's footprint could not be measured")))
            .Concat(measurement.UnresolvedRenderedTagCandidateIds
                .Select(id => (CandidateId: id, Outcome: "unresolvedTag", Detail: "the temporary tag rendered as '?'")))
            .Concat(placement.SkippedCandidates
                .Select(skip => (CandidateId: skip.Candidate.Id, Outcome: "placementSkipped", Detail: skip.Reason)))
            .Concat(placement.FailedCandidates
                .Select(failed => (CandidateId: failed.CandidateId, Outcome: "placementFailed", Detail: failed.PlacementFailureReason ?? "no legal spot, see this host's PIPE_SEARCH_RESULT")))
            .Concat(primaryWrite.SkippedCandidates
                .Select(skip => (CandidateId: skip.CandidateId, Outcome: "writeSkipped", Detail: skip.Reason)))
            .Concat(secondaryWrite.FailedWriteCandidateIds
                .Select(id => (CandidateId: id, Outcome: "secondaryWriteFailed", Detail: "its secondary group write rolled back")))
            .ToList();

        // Placed ids include primary tags and members of successful secondary groups. Null
        // secondary results count as none.
        HashSet<string> placedCandidateIds = placement.PlacedTags
            .Concat((placement.SecondaryResults ?? Array.Empty<SecondaryGroupPlacementResult>())
                .Where(group => group.IsSuccess)
                .SelectMany(group => group.PlacedMembers))
            .Select(tag => tag.CandidateId)
            .ToHashSet(StringComparer.Ordinal);

        // Receives the collapsed pipe candidate ids so the trace can account for them separately
        // from placed and dropped ones.
        PipeEmissionTrace.Outcomes(candidates, dropped, placedCandidateIds, placement.CollapsedPipeCandidateIds);
    }

    /// <summary>
    /// Runs placement on a dedicated thread that reports each accepted tag and secondary group as
    /// soon as it is accepted, while the calling thread drains those reports in batches of at most
    /// <see cref="MaxWriteAheadBatch"/> items and writes them. A write failure requests cancellation
    /// so placement stops.
    /// </summary>
    private static PlacementOutput PlaceWhileWriting(
        Func<BlockingCollection<object>, PlacementOutput> place,
        Action<IReadOnlyList<PlacedTag>, IReadOnlyList<SecondaryGroupPlacementResult>> write)
    {
        using BlockingCollection<object> ready = new();
        // Assigned only on the placement thread. It is read after Join, which makes the write
        // visible to this thread.
        PlacementOutput? output = null;
        // Captures the placement exception so it can be rethrown here with its original stack
        // trace.
        ExceptionDispatchInfo? placementFailure = null;
        // Captured on the calling thread so that formatting on the placement thread matches the
        // caller.
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo uiCulture = System.Globalization.CultureInfo.CurrentUICulture;

        // A dedicated thread with a 64 MB stack, as the placement recursion can run deep. The
        // cultures are carried over explicitly from the calling thread.
        Thread placementThread = new(() =>
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
            try
            {
                // The place delegate adds accepted tags and groups to this collection through its
                // callbacks as placement proceeds.
                output = place(ready);
            }
            catch (Exception exception)
            {
                placementFailure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                // Completing in finally ends the consuming loop on success and on failure alike.
                // Without it, the calling thread would wait forever.
                ready.CompleteAdding();
            }
        }, maxStackSize: 64 * 1024 * 1024)
        {
            // A background thread does not keep the process alive on its own.
            IsBackground = true,
            Name = "Galvoto placement",
        };
        placementThread.Start();
        try
        {
            // Both batch lists are cleared and reused every round, so the write callback must not
            // keep references to them after it returns.
            List<PlacedTag> tagBatch = new(capacity: MaxWriteAheadBatch);
            List<SecondaryGroupPlacementResult> groupBatch = new();
            // Blocks until an item arrives or adding is completed. It yields one item, and the
            // loop below pulls more without blocking.
            foreach (object item in ready.GetConsumingEnumerable())
            {
                // Drain whatever is already waiting into one batch per result kind.
                tagBatch.Clear();
                groupBatch.Clear();
                object? nextItem = item;
                while (nextItem is not null)
                {
                    if (nextItem is PlacedTag tag)
                    {
                        tagBatch.Add(tag);
                    }
                    else
                    {
                        // Anything that is not a PlacedTag is cast to a group result. The two
                        // acceptance callbacks are the only producers.
                        groupBatch.Add((SecondaryGroupPlacementResult)nextItem);
                    }

                    // TryTake never waits, so a batch holds only items already queued. Example:
                    // one item plus 3 waiting gives a batch of 4. With 600 waiting, the batch
                    // stops at 500 total and the rest go to later rounds.
                    nextItem = tagBatch.Count + groupBatch.Count < MaxWriteAheadBatch
                        && ready.TryTake(out object? next)
                            ? next
                            : null;
                }

                // After cancellation, items are still drained but no longer written, so the loop
                // runs until the placement thread completes adding.
                if (!AutoTagLiveProgress.IsCancellationRequested)
                {
                    write(tagBatch, groupBatch);
                }
            }
        }
        catch
        {
            // The write failed while placement is still running: stop the placement thread.
            AutoTagLiveProgress.RequestCancel();
            throw;
        }
        finally
        {
            // Joining in finally ensures the placement thread has ended before this method returns
            // or rethrows, so output and placementFailure are final.
            placementThread.Join();
        }

        // The placement exception is rethrown only when the consumer loop ended normally. A write
        // exception takes precedence over it.
        placementFailure?.Throw();
        // Non-null here because place returned normally whenever no failure was captured.
        return output!;
    }

    /// <summary>
    /// The outcome is kept as is. Only the decision tells the caller to discard the work.
    /// </summary>
    private static AtomicTaggingWorkResult<TaggingPipelineOutcome> RollBack(TaggingPipelineOutcome outcome)
    {
        return new AtomicTaggingWorkResult<TaggingPipelineOutcome>(
            outcome,
            AtomicTaggingDecision.RollBack);
    }

    /// <summary>
    /// Tells the caller to keep the changes made during the pass.
    /// </summary>
    private static AtomicTaggingWorkResult<TaggingPipelineOutcome> Assimilate(TaggingPipelineOutcome outcome)
    {
        return new AtomicTaggingWorkResult<TaggingPipelineOutcome>(
            outcome,
            AtomicTaggingDecision.Assimilate);
    }

    /// <summary>
    /// Checkpoint-only: counts of skipped, missing-footprint, unresolved and unaccounted candidates,
    /// plus the most frequent reasons. Nothing here changes a tag, a result or a dialog; on any
    /// internal error the function reports and returns, because the caller is already a failure path.
    /// </summary>
    private static void TraceNothingMeasured(
        string trailCommandName,
        IReadOnlyList<PhysicalTagCandidate> candidates,
        TagMeasurementResult result)
    {
        // Reasons longer than 200 characters are cut to 200 plus an ellipsis. The grouping below
        // therefore merges reasons that share their first 200 characters.
        string Truncate(string reason) =>
            reason.Length <= 200 ? reason : reason[..200] + "…";

        try
        {
            // A candidate counts as accounted for if it is in any of the three sets: missing
            // footprint, unresolved render, or skipped.
            HashSet<string> accounted = new(result.MissingFootprintCandidateIds);
            accounted.UnionWith(result.UnresolvedRenderedTagCandidateIds);
            accounted.UnionWith(result.SkippedCandidates.Select(skipped => skipped.Candidate.Id));
            // Candidates in none of the three sets; only the first 10 of their ids are logged.
            List<string> unaccounted = candidates
                .Select(candidate => candidate.Id)
                .Where(id => !accounted.Contains(id))
                .ToList();
            Trail.Checkpoint(
                trailCommandName + ".Measure.NothingMeasured",
                $"candidates={candidates.Count} rawTags={result.RawTagRecords.Count} " +
                $"skipped={result.SkippedCandidates.Count} missingFootprint={result.MissingFootprintCandidateIds.Count} " +
                $"unresolvedRendered={result.UnresolvedRenderedTagCandidateIds.Count} unaccounted={unaccounted.Count}" +
                (unaccounted.Count > 0
                    ? " unaccountedIds=" + string.Join(",", unaccounted.Take(10))
                    : string.Empty));
            // Missing-footprint reasons are used as given, and skip reasons get a "skipped: "
            // prefix so the two kinds stay distinct after grouping.
            System.Collections.Generic.IEnumerable<string> allReasons = result.MissingFootprintReasons.Values
                .Concat(result.SkippedCandidates.Select(skipped => "skipped: " + skipped.Reason));
            // Logs the 8 most frequent reasons. OrderByDescending is stable, so equal counts keep
            // their order of first appearance.
            foreach (System.Linq.IGrouping<string, string> line in allReasons
                .GroupBy(Truncate)
                .OrderByDescending(group => group.Count())
                .Take(8))
            {
                Trail.Checkpoint(
                    trailCommandName + ".Measure.NothingMeasured.Reason",
                    $"count={line.Count()} reason={line.Key}");
            }
        }
        catch (Exception exception)
        {
            // Logged as a note, not a failure, so a tracing error never replaces the measurement
            // failure already being reported.
            Trail.Note(trailCommandName + ".Measure.NothingMeasured", "trace failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Example: 7 reasons with a maximum of 5 gives five bullets plus "…and 2 more." The text
    /// always ends in a blank line so the following sentence starts a new paragraph.
    /// </summary>
    private static string FormatSkipReasonSummary(IReadOnlyList<string> skippedReasons, int maxReasons)
    {
        // Even an empty list yields a line, so the user message always says something about the
        // reasons.
        if (skippedReasons.Count == 0)
        {
            return "No skip reasons were recorded.\n\n";
        }

        List<string> lines = skippedReasons.Take(maxReasons).Select(reason => "• " + reason).ToList();
        string extra = skippedReasons.Count > maxReasons
            ? $"\n• …and {skippedReasons.Count - maxReasons} more."
            : string.Empty;

        return "Reasons:\n" + string.Join("\n", lines) + extra + "\n\n";
    }
}
