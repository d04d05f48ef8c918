using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Pipeline.ReviewMarkers;
using Galvoto.Revit.UI.TaggingReview;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Runs the shared post-commit continuation for a successful tagging operation in this order:
/// 1. build the per-session review model,
/// 2. write the review markers into a Detail Lines sub-transaction and attach their ids,
/// 3. open the review WPF window (the review model now carries the marker ids, so the
///    window's "Find all" can select each marker, and the markers settle under it),
/// 4. when <see cref="GlobalPlacementSettings.DebugDrawZones"/> is true, draw debug zones.
///
/// <para>
/// Each command parses its own options, resolves its own document target and runs its own
/// pipeline service; this class only owns the shared continuation.
/// </para>
/// </summary>
internal static class TaggingPostCommitService
{
    /// <summary>
    /// Builds the per-session review model and logs every review entry that carries a detail.
    /// </summary>
    public static TaggingReviewModel BuildReviewModel(
        Document document,
        View view,
        CompletedTaggingRun completedRun,
        PipelineModel pipelineModel)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (view == null) throw new ArgumentNullException(nameof(view));
        if (completedRun == null) throw new ArgumentNullException(nameof(completedRun));
        if (pipelineModel == null) throw new ArgumentNullException(nameof(pipelineModel));

        var reviewModel = new TaggingReviewModelBuilder().Build(
            pipelineModel,
            completedRun.MeasurementResult,
            completedRun.PlacementOutput,
            completedRun.WriteResult,
            completedRun.SecondaryWriteResult);

        // Only entries with a detail are logged; the rest have nothing to add.
        foreach (var entry in reviewModel.ReviewEntries.Where(entry => entry.Detail != null))
        {
            Logger.Info(
                $"Review entry host={entry.HostElementId} candidate={entry.CandidateId}: {entry.Detail}");
        }

        return reviewModel;
    }

    /// <summary>
    /// Draws the per-entry review markers as Detail Lines in their own transaction, attaches the
    /// resulting marker ids to the review model, and returns it. Any failure returns the
    /// unmodified review model so the review window still opens normally.
    /// </summary>
    public static TaggingReviewModel DrawReviewMarkers(
        Document document,
        View view,
        CompletedTaggingRun completedRun,
        PipelineModel pipelineModel,
        TaggingReviewModel reviewModel)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (view == null) throw new ArgumentNullException(nameof(view));
        if (completedRun == null) throw new ArgumentNullException(nameof(completedRun));
        if (pipelineModel == null) throw new ArgumentNullException(nameof(pipelineModel));
        if (reviewModel == null) throw new ArgumentNullException(nameof(reviewModel));

        try
        {
            // Failed secondary groups are left out here, so their members can't be looked up and
            // don't appear in the per-group member order.
            var committedGroupResults = completedRun.SecondaryWriteResult.Groups
                .Where(group => group.IsSuccess)
                .ToList();

            // Primary tags plus every committed secondary member. A virtual observation can
            // name one of these members as its current tag, so the secondary tags are not
            // interchangeable with generated leader or band geometry.
            var placedByCandidateId = completedRun.PlacementOutput.PlacedTags
                .Concat(committedGroupResults.SelectMany(group => group.Source.PlacedMembers))
                .ToDictionary(tag => tag.CandidateId, StringComparer.Ordinal);

            // Each committed group becomes one list of member ids, kept in placement order. Groups
            // stay separate so the planner can lay out each group's rows on its own.
            var secondaryGroupMemberIdsInOrder = committedGroupResults
                .Select(group => (IReadOnlyList<string>)group.Source.PlacedMembers
                    .Select(member => member.CandidateId)
                    .ToList())
                .ToList();

            // The physical row axis belongs to the drawing frame. In a rotated plan-like
            // view, writing its screenshot delta into model XYZ makes every row walk diagonally.
            var drawingFrame = pipelineModel.ViewPlacementGeometry?.Context.CoordinateFrame;
            // Without a drawing frame, the view's right and up directions are projected onto model
            // XY. A view with right=(0,1,0) gives a row axis of (0,1).
            var visualFrame = drawingFrame != null
                ? OverflowVisualFrame.Drawing
                : new OverflowVisualFrame(new Vector2D(view.RightDirection.X, view.RightDirection.Y), new Vector2D(view.UpDirection.X, view.UpDirection.Y));

            // The marker's row stride is in VIEW units (mm on paper); Detail Lines live in
            // MODEL space, so scale by the view's real paper-to-model ratio, not raw feet.
            var lines = ReviewMarkerPlanner.Plan(
                reviewModel.ReviewEntries,
                placedByCandidateId,
                secondaryGroupMemberIdsInOrder,
                view.Scale,
                visualFrame);
            // When nothing is planned, no transaction is opened and the model is returned
            // unchanged.
            if (lines.Count == 0)
            {
                return reviewModel;
            }

            var markerElementIds = WriteMarkers(document, view, lines, drawingFrame);
            // Only entries that received a marker get its element id; the others keep their
            // current id. The result is a copy, so the caller's model is untouched.
            return reviewModel with
            {
                ReviewEntries = reviewModel.ReviewEntries
                    .Select(entry => markerElementIds.TryGetValue(entry.ReviewEntryId, out var id)
                        ? entry with { ReviewMarkerElementId = id }
                        : entry)
                    .ToList()
            };
        }
        catch (Exception ex)
        {
            // A marker failure must never block the review. The model is returned exactly as it
            // came in, with no marker ids.
            Trail.Fail("AutoTag.ReviewMarkers", ex);
            return reviewModel;
        }
        finally
        {
            // The marker step always counts as one finished progress unit.
            AutoTagLiveProgress.ReportUnitDone();
        }
    }

    /// <summary>
    /// Finishes the shared review continuation. Review-marker drawing happens upstream;
    /// this method only opens the review window and (when the pipeline configuration
    /// opts in) renders the debug zones.
    /// </summary>
    public static void Run(TaggingPostCommitContext context, TaggingReviewModel reviewModel)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (reviewModel == null) throw new ArgumentNullException(nameof(reviewModel));

        // Completion duration and telemetry id are set on a copy just before showing, because the
        // caller's review model does not carry them.
        ShowReview(context.Profile, context.Document, context.View, context.RevitWindowHandle, reviewModel with
        {
            CompletionDuration = context.CompletionDuration,
            TelemetryEventId = context.TelemetryEventId,
        });

        var settings = GlobalPlacementSettings.FromConfig(
            context.Config.AutoTagMapping?.GlobalPlacementSettings,
            context.View.Scale,
            LeaderAttachmentSides.LeftRightOnly);
        // Debug zones are drawn after the review launch is queued, which waits for Revit to go
        // idle.
        if (settings.DebugDrawZones)
        {
            DebugDrawZonesCommand.DrawDebugZonesInPipeline(
                context.Document,
                context.View,
                context.Candidates,
                context.PipelineModel,
                context.RawData.CollisionElements,
                context.RawData.ViewObstacles,
                context.MeasurementResult.TagSizes,
                context.Config);
        }
    }

    /// <summary>
    /// Opens the review window for the empty-candidate path — there is nothing to place, so
    /// the run still finishes by opening the review, but draws no zones.
    /// </summary>
    public static void RunWithoutCandidates(
        AutoTagPipelineProfile profile,
        Document document,
        View view,
        int elementCount,
        nint revitWindowHandle,
        TimeSpan completionDuration)
    {
        // The summary carries the element count with zero in every other count, and there are no
        // rows or entries.
        var reviewModel = new TaggingReviewModel(
            completionDuration,
            new TaggingReviewSummary(elementCount, 0, 0, 0),
            Array.Empty<TaggingReviewBreakdownRow>(),
            Array.Empty<TaggingReviewEntry>(),
            null,
            null);
        ShowReview(profile, document, view, revitWindowHandle, reviewModel);
    }

    private static Dictionary<ElementKey, string> CaptureElementUniqueIds(
        Document document,
        IReadOnlyList<TaggingReviewEntry> entries)
    {
        var uniqueIds = new Dictionary<ElementKey, string>();
        foreach (var target in entries.Select(entry => entry.NavigationTarget))
        {
            var keys = new List<ElementKey> { target.HostElementId };
            // Tag and leadered-tag ids are plain ids and need wrapping as host keys. Intersected
            // and related ids are already keys.
            if (target.TagElementId is { } tagId)
            {
                keys.Add(ElementKey.Host(tagId));
            }

            keys.AddRange(target.ResolvedLeaderedTagElementIds.Select(ElementKey.Host));
            keys.AddRange(target.ResolvedIntersectedTagElementIds);
            keys.AddRange(target.ResolvedRelatedElementIds);

            foreach (var key in keys)
            {
                // Invalid keys are skipped. The first key seen wins, and each key is read once.
                // Keys with no unique id are left out instead of mapped to null.
                if (!key.IsValid
                    || uniqueIds.ContainsKey(key))
                {
                    continue;
                }

                var uniqueId = RevitElementKeyResolver.TryReadUniqueId(document, key);
                if (uniqueId != null)
                {
                    uniqueIds[key] = uniqueId;
                }
            }
        }

        return uniqueIds;
    }

    private static void ShowReview(
        AutoTagPipelineProfile profile,
        Document document,
        View view,
        nint revitWindowHandle,
        TaggingReviewModel reviewModel)
    {
        // The phase timer wraps the error path too, so a failed launch is still timed.
        using var _ = PipelineStopwatch.BeginPhase(PhaseKind.ReviewBuild);
        try
        {
            // Both host ids and the related and intersected keys are gathered, duplicates
            // included, so link names and link instance ids cover every element the review can
            // navigate to.
            var reviewElementKeys = reviewModel.ReviewEntries
                .SelectMany(entry => entry.NavigationTarget.ResolvedRelatedElementIds
                    .Concat(entry.NavigationTarget.ResolvedIntersectedTagElementIds)
                    .Prepend(entry.NavigationTarget.HostElementId)
                    .Prepend(entry.HostElementId))
                .ToList();
            reviewModel = reviewModel with
            {
                ElementUniqueIds = CaptureElementUniqueIds(document, reviewModel.ReviewEntries),
                LinkNames = RevitElementKeyResolver.CollectLinkNames(document, reviewElementKeys),
                LinkInstanceUniqueIds = RevitElementKeyResolver.CollectLinkInstanceUniqueIds(
                    document,
                    reviewElementKeys)
            };

            // The session is stored before the window is launched. If the launch throws, the
            // stored session can still be reopened, as the error dialog tells the user.
            var source = new TaggingReviewSource(document, view.Id.GetIdValue());
            TaggingReviewSessionStore.Store(source, view.Name, reviewModel);
            TaggingReviewWindowLauncher.ShowWhenRevitIsIdle(
                reviewModel,
                source,
                revitWindowHandle,
                onScreen: AutoTagLiveProgress.MarkReviewShown);
        }
        catch (Exception ex)
        {
            // The launcher's onShown callback may never run on this path. Marking here still moves
            // the progress state past the review step.
            AutoTagLiveProgress.MarkReviewShown();
            TaskDialog.Show(
                $"Galvoto {profile.DisplayName}",
                $"{profile.DisplayName} completed, but the review panel could not open.\n\n{ex.Message}\n\n" +
                $"Use Review Tags on the ribbon if a session was stored, " +
                $"or run {profile.DisplayName} again.");
        }
    }

    private static IReadOnlyDictionary<string, long> WriteMarkers(
        Document document,
        View view,
        IReadOnlyList<ReviewMarkerLine> lines,
        ViewCoordinateFrame drawingFrame)
    {
        using var transaction = new Transaction(document, "Mark Review Tags");
        try
        {
            transaction.Start();
            var result = ReviewMarkerWriter.Draw(document, view, lines, drawingFrame);
            var status = transaction.Commit();
            // Commit can return without throwing yet not commit. That case is turned into an
            // exception so no marker ids are reported for lines that don't exist.
            if (status != TransactionStatus.Committed)
            {
                throw new InvalidOperationException($"Review markers were not committed (status={status}).");
            }

            return result;
        }
        catch
        {
            // Roll back only while the transaction is still open. After a failed Commit its status
            // is no longer Started. The rethrow lets the caller fall back to the unmarked model.
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }

            throw;
        }
    }
}
