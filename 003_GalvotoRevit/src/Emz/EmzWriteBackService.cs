using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.Secondary;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Emz;

/// <summary>The run's three classes of EMZ site, counted as they are written.</summary>
internal readonly record struct EmzWriteBackSiteCounts(int AutoTagged, int AutoAssigned, int Failed);

/// <summary>
/// The single write path: one transaction creates, regenerates and places every tag. Nothing is written outside it,
/// so a failure that is not a single block's own rolls back the whole run. Each block's write runs in its own
/// <see cref="SubTransaction"/>, so one block's rejection is undone on its own: the others still commit.
/// </summary>
internal static class EmzWriteBackService
{
    /// <summary>
    /// The members written together in one sub-transaction. <see cref="Source"/> makes a secondary group's members
    /// one placement result rather than loose tags.
    /// </summary>
    private sealed record Block(IReadOnlyList<PlacedTag> Members, bool AutoHandled, SecondaryGroupPlacementResult? Source);

    /// <summary>
    /// Writes every placed block. Browser blocks are first flagged for leader crossings against the pre-existing
    /// tags; <paramref name="snapshot"/> is the one the blocks were placed on, since <paramref name="placement"/>'s
    /// positions are in its visual frame.
    /// </summary>
    internal static (AtomicTaggingWorkResult<TaggingPipelineOutcome> Outcome, EmzWriteBackSiteCounts Counts) Write(
        EmzSessionSnapshot snapshot,
        EmzCommitPlacement placement)
    {
        var doc = snapshot.Context.Document;
        var view = snapshot.Context.View;
        // Browser blocks come first and carry no Source. Auto-handled groups follow as blocks tied
        // to their group, so only they can produce a SecondaryGroupWriteResult.
        Block[] blocks = [.. EmzLeaderCrossingCheck.Flag(placement.BrowserBlocks, placement.AutoHandled, snapshot.PreExistingTags)
            .Select(static b => new Block(b.Members, false, null))
            .Concat(placement.AutoHandled.Select(static g => new Block(g.PlacedMembers, true, g)))];
        // Resolved once for the whole run.
        var symbols = TagMeasurementOrchestrator.BuildFamilySymbolLookup(doc);
        // This is null when the pipeline model has no placement geometry. It is still passed on to
        // every point conversion below.
        var drawingFrame = snapshot.Context.PipelineModel.ViewPlacementGeometry?.Context.CoordinateFrame;

        // Pairs each created tag with the block it belongs to: the leader is settled once every tag in the block
        // carries its full placement.
        var created = new List<(Block Block, IndependentTag[] Tags)>();
        var writeList = new List<PlacedTag>();
        var secondaryResults = new List<SecondaryGroupWriteResult>();
        var writtenTagElementIds = new List<long>();
        var rawTagRecords = new List<RawTagRecord>();
        var skipped = new List<TagPositionWriteSkippedCandidate>();
        var autoTagged = 0;
        var autoAssigned = 0;
        var failed = 0;
        using (PipelineStopwatch.BeginPhase(PhaseKind.WriteBack))
        using (var transaction = new Transaction(doc, "Galvoto: Write EMZ Tags"))
        {
            // Require throws InvalidOperationException, but it runs outside the per-block catches.
            // A bad transaction status therefore ends the whole run instead of being recorded as
            // one block's failure.
            Require(transaction.Start(), TransactionStatus.Started);
            // Failure messages from a rolled-back sub-transaction are cleared, so they do not
            // surface again when the outer transaction commits.
            FailureHandlingOptions failurePolicy = transaction.GetFailureHandlingOptions()
                .SetClearAfterRollback(true)
                .SetForcedModalHandling(true);
            transaction.SetFailureHandlingOptions(failurePolicy);
            try
            {
                AutoTagLiveProgress.BeginTagWrite(blocks.Length);
                for (var index = 0; index < blocks.Length; index++)
                {
                    // Cancelling throws out of the loop, and the outer catch then rolls back every
                    // block, including those already committed.
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    AutoTagLiveProgress.ReportUnitDone();
                    var block = blocks[index];
                    using var pass1 = new SubTransaction(doc);
                    // Start and Commit checks sit outside the try, so a status failure rolls back
                    // the whole run rather than just this block.
                    Require(pass1.Start(), TransactionStatus.Started);
                    IndependentTag[] tags;
                    try
                    {
                        // The tag type is resolved and activated ahead of each creation.
                        tags = [.. block.Members.Select(member =>
                        {
                            PhysicalTagBinding tagBinding = member.Candidate.TagBinding;
                            // A missing tag type throws InvalidOperationException, which counts as
                            // this block's failure, not the run's.
                            if (!symbols.TryGetValue(RevitTypeNames.Identity(tagBinding.TagFamilyName, tagBinding.TagFamilyTypeName), out ElementId symbolId))
                            {
                                throw new InvalidOperationException(
                                    $"Tag type '{tagBinding.TagFamilyName}: {tagBinding.TagFamilyTypeName}' is missing.");
                            }
                            // An invalid symbol is not activated, but creation still uses its id
                            // and may reject it as a block failure.
                            if (RevitApiObjectGuard.TryGetValidElement(doc, symbolId, out FamilySymbol symbol) && !symbol.IsActive)
                            {
                                symbol.Activate();
                            }

                            // First pass creates at the anchor without a leader; the leader is settled in the second pass.
                            var hostReference = RevitElementKeyResolver.TryResolveReference(doc, member.ElementId)
                                ?? throw new InvalidOperationException($"Host {member.ElementId} is missing.");
                            return IndependentTag.Create(doc, symbolId, view.Id, hostReference, addLeader: false,
                                Autodesk.Revit.DB.TagOrientation.Horizontal, TagPositionWriter.ToRevitPoint(member.AnchorPosition, drawingFrame));
                        })];
                    }
                    catch (Exception ex) when (IsCandidateFailure(ex))
                    {
                        // Undoes the tags already created for this block's earlier members, so a
                        // block is written whole or not at all.
                        Require(pass1.RollBack(), TransactionStatus.RolledBack);
                        RecordBlockFailure(block, ex);
                        continue;
                    }
                    Require(pass1.Commit(), TransactionStatus.Committed);
                    created.Add((block, tags));
                }

                // Only after every creation: it settles the whole document, and re-reading a tag still waiting for its
                // regeneration reports a false null centre.
                if (created.Count > 0)
                {
                    // The one regeneration the whole block shares, deliberately not ForceRegenerateDocumentModel.
                    doc.Regenerate();
                }

                AutoTagLiveProgress.BeginTagCleanup(created.Count);
                foreach ((Block block, IndependentTag[] tags) in created)
                {
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    AutoTagLiveProgress.ReportUnitDone();
                    using var pass2 = new SubTransaction(doc);
                    Require(pass2.Start(), TransactionStatus.Started);
                    SecondaryGroupPlacementResult? group;
                    try
                    {
                        // Fixes its own corner, anchors the leader and moves the head together.
                        for (var index = 0; index < tags.Length; index++)
                        {
                            // Members and tags share indices because the tags were built from
                            // Members in order.
                            PlacedTag member = block.Members[index];
                            IndependentTag tag = tags[index];
                            TagPositionWriter.ApplyTagPlacement(
                                tag, member, doc, snapshot.VisualFrame.ScreenRightAxis, snapshot.VisualFrame.ScreenUpAxis, drawingFrame);
                            // Placement can leave a leader the member did not ask for, so it is
                            // cleared here. The check below catches the opposite case, where a
                            // leader was wanted but is missing.
                            if (!member.HasLeader && tags[index].HasLeader)
                            {
                                tags[index].HasLeader = false;
                            }

                            if (tags[index].HasLeader != member.HasLeader)
                            {
                                throw new InvalidOperationException(
                                    $"Revit changed the leader state of '{member.CandidateId}'.");
                            }
                        }
                    }
                    catch (Exception ex) when (IsCandidateFailure(ex))
                    {
                        // The rollback undoes only this pass. The tags committed by pass1 still
                        // exist in the outer transaction, so they are deleted explicitly.
                        Require(pass2.RollBack(), TransactionStatus.RolledBack);
                        // A block that would not settle is removed whole, so no member stays behind as a duplicate of
                        // one that fell apart beside it.
                        doc.Delete([.. tags.Select(static t => t.Id).ToList()]);
                        // The failure count is per block, not per member.
                        RecordBlockFailure(block, ex);
                        continue;
                    }
                    Require(pass2.Commit(), TransactionStatus.Committed);

                    // Recorded only once the block's sub-transaction commits.
                    group = block.Source;
                    if (group is not null)
                    {
                        secondaryResults.Add(SecondaryGroupWriteResult.Success(
                            group, [.. tags.Select(static t => t.Id.GetIdValue())]));
                    }
                    else
                    {
                        // Group members are reported through secondaryResults only, so they do not
                        // also appear as loose placed tags.
                        writeList.AddRange(block.Members);
                    }

                    // Written ids and raw records cover every tag, loose or grouped. UpdatedCount
                    // is a per-tag count, not a per-block one.
                    for (var index = 0; index < tags.Length; index++)
                    {
                        var id = tags[index].Id.GetIdValue();
                        PhysicalTagBinding binding = block.Members[index].Candidate.TagBinding;
                        writtenTagElementIds.Add(id);
                        rawTagRecords.Add(new RawTagRecord(
                            block.Members[index].Candidate, id, binding.TagFamilyName, binding.TagFamilyTypeName, false));
                    }
                    // The site counts are per block, matching the failure count.
                    if (block.AutoHandled)
                    {
                        autoAssigned++;
                    }
                    else
                    {
                        autoTagged++;
                    }
                }

                Require(transaction.Commit(), TransactionStatus.Committed);
            }
            catch
            {
                // Any exception that is not a block failure, including cancellation, rolls back
                // every write before being rethrown.
                RevitTransactionSafety.TryRollBack(transaction);
                throw;
            }
        }

        // Skipped candidates are de-duplicated by candidate id with the first entry kept.
        // Measurement skips therefore win over unmeasured candidates, and those win over
        // unreadable hosts.
        var measurement = new TagMeasurementResult
        {
            TagSizes = snapshot.TagSizes,
            RawTagRecords = rawTagRecords,
            SkippedCandidates = [.. snapshot.MeasurementSkipped
                .Concat(NeverInPlayground(snapshot.UnmeasuredCandidates, TaggingReviewReasons.TagNotMeasured,
                    "EMZ: the tag has no measured size, so it never reached the playground."))
                .Concat(NeverInPlayground(snapshot.UnsupportedHostCandidates, TaggingReviewReasons.ShapeUnreadable,
                    "EMZ: the host's shape in this view could not be read, so it never reached the playground."))
                .GroupBy(static c => c.Candidate.Id, StringComparer.Ordinal)
                .Select(static g => g.First())]
        };
        // The outcome reports Succeeded even when blocks failed. Those failures reach the review
        // only through the skipped candidates and the failure count.
        var outcome = new TaggingPipelineOutcome(
            Autodesk.Revit.UI.Result.Succeeded,
            IsFailure: false,
            UserMessage: null,
            CompletedRun: new CompletedTaggingRun(
                [.. snapshot.StandardCandidates.Concat(snapshot.EmzCandidates)],
                measurement,
                new PlacementOutput(writeList, placement.FailedCandidates,
                    snapshot.StandardPlacement.SkippedCandidates, [.. secondaryResults.Select(static w => w.Source)]),
                new TagPositionWriterResult
                {
                    UpdatedCount = writtenTagElementIds.Count,
                    SkippedCount = skipped.Count,
                    SkippedCandidates = skipped,
                    WrittenTagElementIds = writtenTagElementIds
                },
                new SecondaryWriteBatchResult(secondaryResults),
                TagsDeleted: 0));
        return (
            new AtomicTaggingWorkResult<TaggingPipelineOutcome>(outcome, AtomicTaggingDecision.Assimilate),
            new EmzWriteBackSiteCounts(autoTagged, autoAssigned, failed));

        void RecordBlockFailure(Block block, Exception ex)
        {
            failed++;
            Logger.Error($"EMZ write failed for host {block.Members[0].ElementId}: {ex}");
            foreach (PlacedTag member in block.Members)
            {
                PhysicalTagBinding binding = member.Candidate.TagBinding;
                skipped.Add(new TagPositionWriteSkippedCandidate(
                    member.Candidate, binding.TagFamilyName, binding.TagFamilyTypeName, ex.Message)
                {
                    UserReason = block.Members.Count > 1
                        ? TaggingReviewReasons.TagGroupNotSaved
                        : TaggingReviewReasons.TagNotSaved
                });
            }
        }
    }

    private static IEnumerable<TagMeasurementSkippedCandidate> NeverInPlayground(
        IEnumerable<PhysicalTagCandidate> candidates, TaggingReviewReason userReason, string technicalReason) =>
        candidates.Select(c => new TagMeasurementSkippedCandidate(c, c.TagBinding.TagFamilyName, c.TagBinding.TagFamilyTypeName, technicalReason)
        {
            UserReason = userReason
        });

    /// <summary>
    /// Only these exception types are confined to one block. Any other exception propagates and
    /// rolls back the run.
    /// </summary>
    private static bool IsCandidateFailure(Exception ex) =>
        ex is InvalidOperationException or ArgumentException or Autodesk.Revit.Exceptions.ArgumentException
            or Autodesk.Revit.Exceptions.InvalidOperationException;

    private static void Require(TransactionStatus actual, TransactionStatus expected)
    {
        if (actual != expected)
        {
            throw new InvalidOperationException($"EMZ transaction returned {actual}, expected {expected}.");
        }
    }
}
