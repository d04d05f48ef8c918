/*
 * Runs one tagging command from extraction to presentation. Run narrows linked elements to the
 * view's crop on floor and ceiling plans. It builds raw data and a pipeline model through services
 * resolved from the provider, and can plan the removal of existing tags and owned leader curves.
 * All of this goes into an AtomicTaggingPipelineContext, which CommitAtomically runs inside one
 * orchestrated transaction; Finish then reports the outcome. The live-progress calls follow a set
 * order: cancel checks between phases, review markers before the final commit, and MarkRunEnded
 * once at the start of Finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Compute.Topology.PipeRuns;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.Secondary;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.Telemetry.TagAftercare;

namespace Galvoto.Revit.Commands;

/// <summary>
/// The shared begin-to-end flow behind every tagging command. Each command contributes its
/// <see cref="AutoTagPipelineProfile"/>; the run itself (extraction, annotation removal,
/// atomic commit, review surface and telemetry) is implemented once.
/// </summary>
internal static class AutoTagPipelineRunner
{
    /// <summary>Runs one tagging command end to end and returns its Revit result.</summary>
    public static Result Run(
        ExternalCommandData commandData,
        AutoTagPipelineProfile profile,
        IServiceProvider services,
        RevitTelemetryReporter telemetryReporter,
        LicenseGate licenseGate,
        RuntimeGalvotoSettings config,
        IntPtr revitWindowHandle,
        Document document,
        View view,
        ElementSelection selection,
        Stopwatch commandStopwatch,
        Stopwatch reviewPanelStopwatch,
        AutoTagRunSurface surface)
    {
        // Floor and ceiling plans filter linked elements against the view's crop boundary,
        // which is read once on first use.
        PlacementCropBoundary? crop = null;
        // When the view is not a floor or ceiling plan the filter is null, and both
        // KeepDrawnLinked overloads then return their input unchanged. The explicit cast gives the
        // conditional a common delegate type. The same delegate is called twice, once for the
        // selection and once for the collision elements, so the captured crop is read at most once
        // per run.
        var linkedCropFilter = view is ViewPlan planView
            && planView.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan
            ? (IReadOnlyCollection<ElementKey> linked) => LinkedCropFilter.InsideCrop(
                document, crop ??= ViewCropExtractor.GetCropBoundaryMm(view), linked)
            : (Func<IReadOnlyCollection<ElementKey>, HashSet<ElementKey>>?)null;
        (RawBuildResult rawData, ObstacleReadArea obstacleReadArea) = ExtractRawData(
            services,
            config,
            document,
            view,
            selection,
            profile,
            linkedCropFilter);
        // The model is built from tagging data that ExtractRawData has already stripped of stacked
        // copies, so hidden copies never become candidates here.
        PipelineModel pipelineModel = BuildPipelineModel(services, rawData, config, profile);
        // This cancel check sits between the model transform and the retag planning, which reads
        // the view's existing tags and curves.
        AutoTagLiveProgress.ThrowIfCancelRequested();

        // These empty defaults reach the context unchanged for profiles that keep existing tags.
        // The failure message in CommitAtomically mentions restored tags only when this list is
        // non-empty.
        IReadOnlyList<long> plannedDeleteTagIds = [];
        IReadOnlyList<long> plannedDeleteOwnedSplineIds = [];
        IReadOnlyCollection<ElementKey> eligibleHostIds = Array.Empty<ElementKey>();
        if (profile.RemovesExistingTagsOnConfiguredHosts)
        {
            // Hidden stacked copies count as eligible hosts alongside the resolved hosts.
            IReadOnlyCollection<ElementKey> candidateHostIds = RetagTagDeletionPlanner.ResolveEligibleHostIds(rawData.TaggingData)
                .Concat(rawData.StackedCopies.Select(copy => copy.Hidden))
                .ToHashSet();
            if (rawData.ViewPlacementGeometry != null)
            {
                // With view placement geometry, pipe-tagging hosts are left out of the retag deletion.
                HashSet<ElementKey> pipeHosts = ResolvePipeTaggingHostIds(rawData.TaggingData);
                // Hosts with pipe ids are filtered out, and the result becomes an array that keeps
                // only the non-pipe hosts.
                candidateHostIds = candidateHostIds.Where(id => !pipeHosts.Contains(id)).ToArray();
            }
            eligibleHostIds = candidateHostIds;
            // Only the ids to delete are chosen here. They travel in the context to the atomic
            // run, so a rolled-back run leaves those tags in place.
            plannedDeleteTagIds = RetagTagDeletionPlanner.SelectTagElementIdsToDelete(
                eligibleHostIds,
                RetagTagDeletionService.CollectViewTagMemberships(document, view));
            // Owned leader curves are picked by the same eligible hosts and by the current view's
            // id, so curves belonging to other views are not selected.
            plannedDeleteOwnedSplineIds = SecondaryOwnedCurveSelection.SelectCurveElementIdsForEligibleHosts(
                SecondaryOwnedLeaderCurveService.CollectOwnedCurvesInView(document, view),
                eligibleHostIds,
                view.Id.GetIdValue());
            // Records the retag plan counts, for example eligibleHosts=12 tagsToDelete=9
            // ownedCurvesToDelete=3.
            Trail.Checkpoint(
                profile.TrailCommandName + ".RetagPlan",
                $"eligibleHosts={eligibleHostIds.Count} tagsToDelete={plannedDeleteTagIds.Count} " +
                $"ownedCurvesToDelete={plannedDeleteOwnedSplineIds.Count}");
        }

        // This is the last cancel check before the transaction is opened inside CommitAtomically.
        AutoTagLiveProgress.ThrowIfCancelRequested();

        // The context bundles every input of the atomic run, including the planned deletions and
        // the eligible host ids chosen above.
        var atomicContext = new AtomicTaggingPipelineContext(
            profile,
            services,
            licenseGate,
            config,
            document,
            view,
            rawData,
            pipelineModel,
            selection.HostElementIds,
            obstacleReadArea,
            plannedDeleteTagIds,
            plannedDeleteOwnedSplineIds,
            eligibleHostIds);

        // The work is passed as a delegate so the orchestrator can run it inside the transaction
        // it controls.
        AtomicRunResult run = CommitAtomically(
            atomicContext,
            () => AtomicTaggingPipeline.Execute(atomicContext),
            commandData,
            telemetryReporter);

        // Finish receives both the committed outcome and any review model or review failure
        // captured during the commit.
        return Finish(
            atomicContext,
            run,
            commandData,
            telemetryReporter,
            revitWindowHandle,
            commandStopwatch,
            reviewPanelStopwatch,
            surface);
    }

    /// <summary>
    /// Commits parameters, placed tags and annotation removal as one atomic Revit transaction and
    /// builds the review model, reporting unit progress. Failed and cancelled runs roll
    /// back and leave the typed outcome.
    /// </summary>
    internal static AtomicRunResult CommitAtomically(
        AtomicTaggingPipelineContext context,
        Func<AtomicTaggingWorkResult<TaggingPipelineOutcome>> work,
        ExternalCommandData commandData,
        RevitTelemetryReporter telemetryReporter)
    {
        AutoTagPipelineProfile profile = context.Profile;
        Document document = context.Document;
        View view = context.View;

        // Finish arms this same aftercare watch after a completed run. Here it is told before the
        // next run opens its transaction.
        TagAftercareWatch.ReportBeforeNewRun(document);

        // Both locals are written from inside the staging callback. A review failure is stored
        // instead of thrown, so it cannot undo the tag commit.
        TaggingReviewModel? reviewModel = null;
        Exception? reviewBuildFailure = null;
        TaggingPipelineOutcome outcome;
        try
        {
            var transaction = new RevitAtomicTaggingTransaction(document, profile.TransactionGroupName);
            var orchestrator = new AtomicTaggingOrchestrator();

            // The third argument is a callback that receives the outcome about to be committed.
            // The fourth passes AutoTagLiveProgress.LockForCommit as a delegate to the
            // orchestrator.
            outcome = orchestrator.Execute(
                transaction,
                work,
                outcomeToCommit =>
                {
                    CompletedTaggingRun? completedRunToStage = outcomeToCommit.CompletedRun;
                    if (completedRunToStage == null)
                    {
                        // Without a completed run there is nothing to review, and
                        // BeginFinalTagCommit is not called because this return comes before the
                        // try block.
                        return;
                    }

                    try
                    {
                        using (PipelineStopwatch.BeginPhase(PhaseKind.ReviewBuild))
                        {
                            // The review model is first prepared from the completed run and the
                            // pipeline model. Its markers are then drawn into the document, which
                            // yields the final model.
                            TaggingReviewModel prepared = TaggingPostCommitService.BuildReviewModel(
                                document,
                                view,
                                completedRunToStage,
                                context.PipelineModel);
                            // The progress phase switches to review markers only after preparation
                            // succeeds. reviewModel is assigned only if drawing completes, so a
                            // failure at either step leaves it null.
                            AutoTagLiveProgress.BeginReviewMarkers();
                            reviewModel = TaggingPostCommitService.DrawReviewMarkers(
                                document, view, completedRunToStage, context.PipelineModel, prepared);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrowing lets a cancel reach the outer handler and become a Cancelled
                        // result, rather than being stored as a review failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other review error is kept for Finish, which then shows a dialog
                        // saying the tags were placed but the panel could not open.
                        reviewBuildFailure = ex;
                    }
                    finally
                    {
                        // This runs on success, on a stored review failure and on a rethrown
                        // cancel, so progress always moves on to the final commit phase once
                        // staging started.
                        AutoTagLiveProgress.BeginFinalTagCommit();
                    }
                },
                AutoTagLiveProgress.LockForCommit);

            // A completed run counts as one finished unit of progress. Otherwise a cancel
            // requested during the work surfaces here as OperationCanceledException and is caught
            // below.
            if (outcome.CompletedRun != null)
            {
                AutoTagLiveProgress.ReportUnitDone();
            }
            else
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
            }
        }
        catch (OperationCanceledException)
        {
            // In Finish this outcome has no completed run, no message and Result.Cancelled, so
            // PresentOutcome returns Cancelled silently.
            Trail.Checkpoint(profile.TrailCommandName + ".Cancelled", "user-cancel-rolled-back");
            return new AtomicRunResult(
                new TaggingPipelineOutcome(
                    Result.Cancelled,
                    IsFailure: false,
                    UserMessage: null,
                    CompletedRun: null),
                Review: null,
                ReviewFailure: null);
        }
        catch (Exception ex)
        {
            // Any other failure is logged to the trail and to error telemetry before the user
            // message is built.
            Trail.Fail(profile.TrailCommandName + ".AtomicPipeline", ex);
            telemetryReporter.RecordError(
                "error",
                ex,
                profile.TrailCommandName + ".AtomicPipeline",
                commandData.Application,
                document,
                view,
                context.Config);
            // Example: with three planned tag deletions the message reads "… Changes were rolled
            // back (existing tags restored). Try again …"; with none, the parenthesis is left out.
            var message =
                $"{profile.DisplayName} failed: {ExceptionLocation.Summarize(ex)}. Changes were rolled back" +
                (context.PlannedDeleteTagIds.Count > 0
                    ? " (existing tags restored)"
                    : string.Empty) +
                ". Try again or use Found a bug? if it keeps failing.";
            // IsFailure true sends this outcome through AutoTagRunReport.Fail in PresentOutcome.
            return new AtomicRunResult(
                new TaggingPipelineOutcome(
                    Result.Failed,
                    IsFailure: true,
                    UserMessage: message,
                    CompletedRun: null),
                Review: null,
                ReviewFailure: null);
        }

        // The normal path carries the orchestrator's outcome, the review model if one was built,
        // and any stored review failure.
        return new AtomicRunResult(outcome, reviewModel, reviewBuildFailure);
    }

    /// <summary>
    /// Reports and completes a run: finishes the live-progress sequence, writes the performance
    /// result, sends completion telemetry and presents the outcome — the review panel from a
    /// committed run, or a candidate-less / failure report.
    /// </summary>
    internal static Result Finish(
        AtomicTaggingPipelineContext context,
        AtomicRunResult run,
        ExternalCommandData commandData,
        RevitTelemetryReporter telemetryReporter,
        IntPtr revitWindowHandle,
        Stopwatch commandStopwatch,
        Stopwatch reviewPanelStopwatch,
        AutoTagRunSurface surface,
        EmzTelemetry? emzTelemetry = null)
    {
        AutoTagPipelineProfile profile = context.Profile;
        Document document = context.Document;
        View view = context.View;
        TaggingPipelineOutcome outcome = run.Outcome;

        // The flag is false on the Benchmark surface. Otherwise it is true for a completed run
        // only when the review model exists, and without a completed run only in the
        // nothing-to-tag case. A cancelled run, for example, passes false.
        AutoTagLiveProgress.MarkRunEnded(
            surface != AutoTagRunSurface.Benchmark
            && (outcome.CompletedRun != null
                ? run.Review != null
                : outcome.CommandResult == Result.Succeeded && outcome.UserMessage == null));

        if (outcome.CompletedRun == null)
        {
            // Succeeded with no message and no completed run is the nothing-to-tag case. Cancelled
            // and failed outcomes fall through to PresentOutcome.
            if (outcome.CommandResult == Result.Succeeded && outcome.UserMessage == null)
            {
                // A run with nothing to tag.
                if (surface == AutoTagRunSurface.Benchmark)
                {
                    AutoTagPerformanceDiagnosticsLogger.Write("RESULT candidates=0");
                    return Result.Succeeded;
                }

                // The element count is taken after stacked copies were removed, so hidden copies
                // are not counted.
                TaggingPostCommitService.RunWithoutCandidates(
                    profile,
                    document,
                    view,
                    CountTaggingElements(context.RawData.TaggingData),
                    revitWindowHandle,
                    reviewPanelStopwatch.Elapsed);
                return Result.Succeeded;
            }

            return PresentOutcome(profile, surface, outcome);
        }

        CompletedTaggingRun completedRun = outcome.CompletedRun;
        PlacementOutput placement = completedRun.PlacementOutput;
        // A null SecondaryResults becomes an empty list, so the group and member counts below are
        // zero instead of throwing.
        IReadOnlyList<SecondaryGroupPlacementResult> secondaryResults =
            placement.SecondaryResults ?? Array.Empty<SecondaryGroupPlacementResult>();
        // Writes one summary line of the run's counts, for example candidates=40 measured=40
        // primaryPlaced=37 placementFailed=2 placementSkipped=1.
        AutoTagPerformanceDiagnosticsLogger.Write(
            $"RESULT candidates={completedRun.Candidates.Count} " +
            $"measured={completedRun.MeasurementResult.TagSizes.Count} " +
            $"primaryPlaced={placement.PlacedTags.Count} " +
            $"placementFailed={placement.FailedCandidates.Count} " +
            $"placementSkipped={placement.SkippedCandidates.Count} " +
            $"secondaryGroups={secondaryResults.Count} " +
            $"secondaryMembers={secondaryResults.Sum(result => result.PlacedMembers.Count)} " +
            $"primaryWrites={completedRun.WriteResult.UpdatedCount} " +
            $"secondaryWrites={completedRun.SecondaryWriteResult.UpdatedTagCount}");
        // Fingerprint files are written only during a diagnostic run.
        if (AutoTagPerformanceDiagnosticsLogger.Enabled)
        {
            // Each fingerprint provides a hash and the lines behind it, written to a diagnostics
            // file with the given suffix.
            var measureFingerprint = RunFingerprint.OfMeasurements(completedRun.MeasurementResult.TagSizes);
            AutoTagPerformanceDiagnosticsLogger.WriteFingerprint(
                "MEASUREMENT_FINGERPRINT", ".measurements.tsv", measureFingerprint.Hash, measureFingerprint.Lines);
            var placementFingerprint = RunFingerprint.OfPlacements(
                placement.PlacedTags,
                placement.FailedCandidates,
                secondaryResults);
            AutoTagPerformanceDiagnosticsLogger.WriteFingerprint(
                "FINGERPRINT", ".placements.tsv", placementFingerprint.Hash, placementFingerprint.Lines);
        }

        // Benchmark runs stop after the diagnostics, with no telemetry, review panel or aftercare
        // watch.
        if (surface == AutoTagRunSurface.Benchmark)
        {
            return Result.Succeeded;
        }

        // The reported duration excludes the time the EMZ playground stayed open.
        long analysisDurationMs =
            commandStopwatch.ElapsedMilliseconds - (emzTelemetry?.PlaygroundMs ?? 0L);
        // The run id is null when sending telemetry fails. That null still reaches the review
        // context and the aftercare watch.
        Guid? telemetryRunId = RecordCompletionTelemetry(
            telemetryReporter,
            profile,
            commandData,
            document,
            view,
            context.Config,
            completedRun,
            analysisDurationMs,
            CountTaggingElements(context.RawData.TaggingData),
            emzTelemetry?.Data);

        // The review panel opens only when the staging callback built a model during the commit.
        if (run.Review != null)
        {
            TaggingPostCommitService.Run(
                new TaggingPostCommitContext(
                    profile,
                    document,
                    view,
                    context.PipelineModel,
                    completedRun.MeasurementResult,
                    completedRun.PlacementOutput,
                    completedRun.WriteResult,
                    completedRun.SecondaryWriteResult,
                    context.Config,
                    completedRun.Candidates,
                    context.RawData,
                    revitWindowHandle,
                    reviewPanelStopwatch.Elapsed,
                    telemetryRunId),
                run.Review);
        }
        else
        {
            // The tags are already committed at this point, so the dialog only reports the review
            // failure and suggests a rerun.
            var commandTitle = "Galvoto " + profile.DisplayName;
            TaskDialog.Show(commandTitle,
                $"{profile.DisplayName}: tags were placed, but the review panel could not open.\n\n" +
                $"{(run.ReviewFailure == null ? "Unknown error" : ExceptionLocation.Summarize(run.ReviewFailure))}\n\n" +
                $"Placed tags remain in the model. Run {profile.DisplayName} again to rebuild the review.");
        }

        // Aftercare is armed only for non-Emz profiles, and it watches the tag element ids this
        // run wrote.
        if (!profile.IsEmz)
        {
            TagAftercareWatch.Arm(
                commandData.Application,
                document,
                telemetryReporter,
                profile.DisplayName,
                telemetryRunId,
                completedRun.WriteResult.WrittenTagElementIds);
        }

        // The logged duration is the full command time, including any EMZ playground time, unlike
        // the telemetry duration above.
        Trail.Checkpoint(
            profile.TrailCommandName + ".Done",
            $"ms={commandStopwatch.ElapsedMilliseconds}");
        return Result.Succeeded;
    }

    /// <summary>Counts every element of the tagging data.</summary>
    internal static int CountTaggingElements(RawPipelineData taggingData)
        => taggingData.DuctSegments.Count + taggingData.FlexDucts.Count + taggingData.DuctFittings.Count
            + taggingData.DuctAccessories.Count + taggingData.AirTerminals.Count
            + taggingData.MechanicalEquipment.Count + taggingData.GenericModels.Count
            + taggingData.PipeSegments.Count + taggingData.PipeFittings.Count
            + taggingData.PipeAccessories.Count;

    /// <summary>
    /// The ids of the pipe segments, fittings and accessories of the tagging data.
    /// </summary>
    private static HashSet<ElementKey> ResolvePipeTaggingHostIds(RawPipelineData taggingData)
        => taggingData.PipeSegments.Select(element => element.ElementId)
            .Concat(taggingData.PipeFittings.Select(element => element.ElementId))
            .Concat(taggingData.PipeAccessories.Select(element => element.ElementId))
            .ToHashSet();

    /// <summary>
    /// Reads the elements to tag inside the timed extraction phase. It narrows linked elements
    /// twice, once on the selection and once on the builder's collision elements, then moves
    /// stacked copies out of the tagging data. The obstacle read area comes back from the builder's
    /// out parameter.
    /// </summary>
    internal static (RawBuildResult RawData, ObstacleReadArea ObstacleReadArea) ExtractRawData(
        IServiceProvider services,
        RuntimeGalvotoSettings config,
        Document document,
        View view,
        ElementSelection selection,
        AutoTagPipelineProfile profile,
        Func<IReadOnlyCollection<ElementKey>, HashSet<ElementKey>>? drawnAmong)
    {
        RawBuildResult rawData;
        ObstacleReadArea obstacleReadArea;
        using (PipelineStopwatch.BeginPhase(PhaseKind.ElementExtraction))
        {
            // Keep only the linked elements the view can draw.
            selection = KeepDrawnLinked(selection, drawnAmong, profile);

            // Emz reads obstacles across the whole view; other profiles keep the default read area.
            ObstacleReadArea? wholeViewRead = profile.IsEmz ? ObstacleReadArea.WholeView : null;
            // Only Emz passes WholeView. Other profiles pass null and take whatever read area the
            // builder reports.
            rawData = services.GetRequiredService<IRevitDataBuilder>().Build(
                config, selection, wholeViewRead, out obstacleReadArea);
            // The collision elements may reach linked elements the view does not draw.
            rawData = KeepDrawnLinked(rawData, drawnAmong, profile);

            // Copies stacked on one anchor are found and removed from the tagging data.
            rawData.StackedCopies = StackedCopies.Find(rawData.TaggingData);
            // Remove uses the list Find just returned. RawData.StackedCopies keeps those copies
            // for the retag planning in Run.
            StackedCopies.Remove(rawData.TaggingData, rawData.StackedCopies);
            // The stacked checkpoint is logged only when at least one copy was hidden.
            if (rawData.StackedCopies.Count > 0)
            {
                Trail.Checkpoint(
                    profile.TrailCommandName + ".Extract.Stacked",
                    $"hidden={rawData.StackedCopies.Count}");
            }
        }

        // Logging happens after the extraction phase is disposed, so it is not counted in the
        // timed extraction.
        Trail.Checkpoint(
            profile.TrailCommandName + ".Extract",
            $"elements={CountTaggingElements(rawData.TaggingData)} collisions={rawData.CollisionElements.Count}");
        AutoTagPerformanceDiagnosticsLogger.Write(
            $"EXTRACT taggingElements={CountTaggingElements(rawData.TaggingData)} " +
            $"collisionElements={rawData.CollisionElements.Count} " +
            $"viewObstacles={rawData.ViewObstacles.Count}");
        return (rawData, obstacleReadArea);
    }

    /// <summary>
    /// Drops selected linked elements that the view does not draw.
    /// Keeps the selection itself when nothing linked was dropped.
    /// </summary>
    private static ElementSelection KeepDrawnLinked(
        ElementSelection selection,
        Func<IReadOnlyCollection<ElementKey>, HashSet<ElementKey>>? drawnAmong,
        AutoTagPipelineProfile profile)
    {
        // Only linked keys are passed to the filter. Keys from the host model are always kept.
        var linked = selection.Elements.Where(key => key.IsLinked).ToList();
        // With no filter or no linked keys, the same selection instance is returned and no
        // checkpoint is logged.
        if (drawnAmong == null || linked.Count == 0)
        {
            return selection;
        }

        // The first call of this delegate in a run reads the crop boundary.
        var drawn = drawnAmong(linked);
        // Order is preserved. Example: five keys, two of them linked, one of those drawn, gives
        // kept=4 undrawnLinked=1.
        var kept = selection.Elements.Where(key => !key.IsLinked || drawn.Contains(key)).ToList();
        Trail.Checkpoint(
            profile.TrailCommandName + ".Select.Drawn",
            $"kept={kept.Count} undrawnLinked={selection.Count - kept.Count}");
        // A new selection is built only when something was dropped. It keeps the linked view ids
        // by instance.
        return kept.Count == selection.Count
            ? selection
            : new ElementSelection(kept, selection.LinkedViewIdsByInstance);
    }

    /// <summary>
    /// Drops linked collision elements that the view does not draw.
    /// Rebuilds the result only when something was actually dropped.
    /// </summary>
    private static RawBuildResult KeepDrawnLinked(
        RawBuildResult raw,
        Func<IReadOnlyCollection<ElementKey>, HashSet<ElementKey>>? drawnAmong,
        AutoTagPipelineProfile profile)
    {
        // Linked collision ids are gathered into a set, so duplicate ids are sent to the filter
        // once.
        var linked = raw.CollisionElements.Select(c => c.ElementId).Where(k => k.IsLinked).ToHashSet();
        if (drawnAmong == null || linked.Count == 0)
        {
            return raw;
        }

        var drawn = drawnAmong(linked);
        var kept = raw.CollisionElements.Where(c => !c.ElementId.IsLinked || drawn.Contains(c.ElementId)).ToList();
        Trail.Checkpoint(
            profile.TrailCommandName + ".Extract.Drawn",
            $"collisions={kept.Count} undrawnLinked={raw.CollisionElements.Count - kept.Count}");
        // The rebuilt result carries over only these four properties. StackedCopies is assigned by
        // ExtractRawData after this returns.
        return kept.Count == raw.CollisionElements.Count
            ? raw
            : new RawBuildResult
            {
                TaggingData = raw.TaggingData,
                CollisionElements = kept,
                ViewObstacles = raw.ViewObstacles,
                ViewPlacementGeometry = raw.ViewPlacementGeometry,
            };
    }

    /// <summary>
    /// Builds the pipeline model from the extracted tagging data.
    /// </summary>
    internal static PipelineModel BuildPipelineModel(
        IServiceProvider services,
        RawBuildResult rawData,
        RuntimeGalvotoSettings config,
        AutoTagPipelineProfile profile)
    {
        PipelineModel pipelineModel;
        using (PipelineStopwatch.BeginPhase(PhaseKind.PipelineTransform))
        {
            // The model is built from the tagging data alone; collision elements and view
            // obstacles are not passed in.
            pipelineModel = services.GetRequiredService<ICustomDataBuilder>().Build(rawData.TaggingData, config);
            // View placement geometry is copied onto the model after it is built.
            pipelineModel.ViewPlacementGeometry = rawData.ViewPlacementGeometry;
        }

        // Pipe-run ledger counts per outcome, logged when the model holds pipes.
        Trail.Checkpoint(
            profile.TrailCommandName + ".Transform",
            pipelineModel.Pipes.Count == 0
                ? "ok"
                : $"ok pipes={pipelineModel.Pipes.Count} " +
                  $"tagged={pipelineModel.PipeRunLedger.Count(decision => decision.Outcome == PipeRunStretchOutcome.Tagged)} " +
                  $"noCarrier={pipelineModel.PipeRunLedger.Count(decision => decision.Outcome == PipeRunStretchOutcome.NoCarrier)} " +
                  $"nothingNew={pipelineModel.PipeRunLedger.Count(decision => decision.Outcome == PipeRunStretchOutcome.NothingNew)}");
        AutoTagPerformanceDiagnosticsLogger.Write("TRANSFORM complete=true");
        return pipelineModel;
    }

    /// <summary>Presents a typed pipeline outcome through the command's own run-report message.</summary>
    private static Result PresentOutcome(
        AutoTagPipelineProfile profile,
        AutoTagRunSurface surface,
        TaggingPipelineOutcome outcome)
    {
        // A missing or blank message shows nothing, which is how a cancelled outcome returns
        // Cancelled silently.
        if (string.IsNullOrWhiteSpace(outcome.UserMessage))
        {
            return outcome.CommandResult;
        }

        if (outcome.IsFailure)
        {
            // Failures return whatever AutoTagRunReport.Fail returns, not the outcome's own
            // result.
            return AutoTagRunReport.Fail(surface, profile, outcome.UserMessage);
        }

        // Informational messages are shown, and the outcome's own result is still returned.
        AutoTagRunReport.Inform(surface, profile, outcome.UserMessage);
        return outcome.CommandResult;
    }

    /// <summary>
    /// Builds the completion telemetry from the run's own counts and sends it best-effort,
    /// returning the run id the tag-aftercare watch uses.
    /// </summary>
    private static Guid? RecordCompletionTelemetry(
        RevitTelemetryReporter telemetryReporter,
        AutoTagPipelineProfile profile,
        ExternalCommandData commandData,
        Document document,
        View view,
        RuntimeGalvotoSettings config,
        CompletedTaggingRun completedRun,
        long processingTimeMs,
        int elementCount,
        IReadOnlyDictionary<string, object>? extra)
    {
        try
        {
            TagPositionWriterResult writeResult = completedRun.WriteResult;
            PlacementOutput placement = completedRun.PlacementOutput;
            TagMeasurementResult measurement = completedRun.MeasurementResult;
            // This count adds the primary writer's skipped count to the secondary writer's failed
            // candidate ids.
            int secondaryFailed = writeResult.SkippedCount + completedRun.SecondaryWriteResult.FailedWriteCandidateIds.Count;
            // The combined failure argument sums four counts. Example: secondaryFailed 2,
            // placement failed 3, placement skipped 1 and measurement skipped 4 give 10.
            IReadOnlyDictionary<string, object> runPayload = TaggingTelemetryPayloadBuilder.Build(
                profile,
                completedRun.TagsDeleted,
                writeResult.UpdatedCount,
                secondaryFailed + placement.FailedCandidates.Count + placement.SkippedCandidates.Count + measurement.SkippedCandidates.Count,
                completedRun.Candidates.Count,
                measurement.SkippedCandidates.Count,
                placement.FailedCandidates.Count,
                placement.SkippedCandidates.Count,
                secondaryFailed,
                processingTimeMs);

            // Extra run data is merged over the run payload.
            IReadOnlyDictionary<string, object>? payload = extra is null
                ? runPayload
                : new Dictionary<string, object>(runPayload.Count + extra.Count);
            // When extra data is given, the run payload is copied first and the extra pairs
            // second, so on a shared key the extra value wins. The cast is valid because payload
            // is the new dictionary in this branch.
            if (extra is not null)
            {
                var merged = (Dictionary<string, object>)payload!;
                foreach (KeyValuePair<string, object> pair in runPayload)
                {
                    merged[pair.Key] = pair.Value;
                }

                foreach (KeyValuePair<string, object> pair in extra)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            // The reporter's return value is the run id handed to the review context and the
            // aftercare watch.
            return telemetryReporter.RecordTaggingRunCompleted(
                profile.TelemetryEventName,
                commandData.Application,
                document,
                view,
                config,
                payload,
                elementCount);
        }
        catch (Exception ex)
        {
            // Telemetry is best-effort and must never disturb a tagging run that already
            // committed its tags, so the failure is only recorded to the trail.
            Trail.Fail("AutoTag.Telemetry.Completed", ex);
            // Returning null lets Finish continue with the review and aftercare without a run id.
            return null;
        }
    }
}
