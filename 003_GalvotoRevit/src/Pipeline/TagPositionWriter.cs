/*
 * Writes the tag positions chosen by placement back into a Revit document, in two phases that
 * share state on one instance. WriteAhead commits independent tags from settled batches in their
 * own small transactions. UpdatePositions then opens transaction T2 and writes the remaining tags,
 * treating the members of a pipe comb as one all-or-nothing group. It then deletes raw tags that
 * neither phase moved and that are not deferred. The written-ahead candidate set, the updated
 * raw-tag id set and the two skip lists carry over from WriteAhead into UpdatePositions, so any
 * WriteAhead call must come before UpdatePositions for its results to count.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline
{
    public class TagPositionWriter
    {
        private const int MaxWriteAheadBatch = 500;

        /// <summary>
        /// Built lazily from the raw tag records passed to the first WriteAhead call. Later calls
        /// reuse it and do not read their own rawTagRecords, so a later candidate missing from it
        /// is skipped as having no raw tag record.
        /// </summary>
        private Dictionary<string, RawTagRecord>? _aheadRawTagIndex;
        /// <summary>
        /// Ordinal set of candidate ids from ahead batches that committed, including candidates
        /// whose write failed. UpdatePositions leaves all of them out of its scope, so each is
        /// handled in one phase only and an ahead failure is reported, not retried.
        /// </summary>
        private readonly HashSet<string> _writtenAheadCandidateIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Raw tag element ids that were actually moved, in either phase. UpdatePositions uses this
        /// same set, not a copy, so tags written ahead are protected from its cleanup and are
        /// counted in UpdatedCount.
        /// </summary>
        private readonly HashSet<long> _successfullyUpdatedIds = new();
        /// <summary>
        /// Skip entries from both phases are appended here, and the result returned by
        /// UpdatePositions exposes these same lists.
        /// </summary>
        private readonly List<string> _skippedReasons = new();
        private readonly List<TagPositionWriteSkippedCandidate> _skippedCandidates = new();

        /// <summary>
        /// Counts candidates attempted in committed ahead batches, whether or not their write
        /// succeeded.
        /// </summary>
        public int WrittenAheadCount => _writtenAheadCandidateIds.Count;

        /// <summary>
        /// Commits the position changes for one settled render batch in its own
        /// transaction ahead of T2. Candidates written ahead survive T2's
        /// unplaced-tag cleanup. Ahead commits are opportunistic: pipe-comb members
        /// are left out, so batch members are independent, and a batch that does
        /// not commit is simply rewritten by <see cref="UpdatePositions"/>.
        /// </summary>
        public void WriteAhead(
            IReadOnlyList<PlacedTag> batch,
            IReadOnlyList<RawTagRecord> rawTagRecords,
            Document doc,
            View view,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame)
        {
            if (_aheadRawTagIndex == null)
            {
                _aheadRawTagIndex = new Dictionary<string, RawTagRecord>();
                // If two records share a candidate id, the later one wins.
                foreach (var record in rawTagRecords) _aheadRawTagIndex[record.Candidate.Id] = record;
            }
            var rawTagIndex = _aheadRawTagIndex;
            (var visualRightAxis, var visualUpAxis) = VisualAxes(view, drawingFrame);

            using var _timing = Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.ahead");
            using var writeTx = new Transaction(doc, "Galvoto: Tag Position Update (ahead)");
            // If the transaction cannot start, nothing is recorded, so the whole batch stays in
            // scope for T2.
            if (writeTx.Start() != TransactionStatus.Started) return;

            // Results are buffered locally and merged into the shared state only after the commit.
            // Merging earlier would drop candidates from T2 even when their changes were rolled
            // back.
            var attemptedIds = new List<string>();
            var updatedIds = new List<long>();
            var skipped = new List<(PlacedTag Placed, RawTagRecord? Record, string Detail)>();
            foreach (var placed in batch)
            {
                // Pipe-comb members are not marked as attempted, so T2 still writes them as atomic
                // groups.
                if (placed.PipeCombId != null) continue;
                attemptedIds.Add(placed.CandidateId);
                if (!TryResolveTarget(placed, doc, rawTagIndex, out var record, out var tag, out var detail)
                    || tag == null)
                {
                    skipped.Add((placed, record, detail));
                    continue;
                }

                if (TryUpdateTagPosition(
                    tag,
                    placed,
                    doc,
                    visualRightAxis,
                    visualUpAxis,
                    drawingFrame,
                    out var error))
                {
                    // A successful resolve always sets the record, so the null-forgiving operator
                    // holds here.
                    updatedIds.Add(record!.RawTagElementId);
                    TraceRenderedTagBox(doc, view, tag, placed);
                }
                else
                {
                    // The skip is buffered like the successes, so it is reported only if the batch
                    // commits.
                    skipped.Add((placed, record, error ?? "unknown write failure"));
                }
            }

            TransactionStatus commitStatus;
            using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.ahead.commit"))
            {
                commitStatus = writeTx.Commit();
            }
            // On a failed commit nothing is merged, so T2 rewrites every member of this batch,
            // including those that had failed.
            if (commitStatus != TransactionStatus.Committed)
            {
                RevitTransactionSafety.TryRollBack(writeTx);
                Galvoto.Compute.Logging.Logger.Warn(
                    $"Tag write-ahead batch did not commit ({commitStatus}); T2 writes it instead.");
                return;
            }

            // Failed candidates are added as attempted too, which keeps T2 from retrying them.
            // Their failure surfaces as TagNotSaved below.
            _writtenAheadCandidateIds.UnionWith(attemptedIds);
            _successfullyUpdatedIds.UnionWith(updatedIds);
            foreach (var (placed, record, detail) in skipped)
            {
                RecordSkip(
                    placed,
                    record,
                    detail,
                    Galvoto.Compute.Review.TaggingReviewReasons.TagNotSaved);
            }
        }

        /// <summary>
        /// In drawing-frame mode, placement points are already in view coordinates, so the axes are
        /// the unit X and Y axes. Otherwise the view's right and up directions are used with Z
        /// dropped. For example, a view whose RightDirection is (0,1,0) gives Right = (0,1).
        /// </summary>
        private static (Galvoto.Compute.Placement.Math.Vector2D Right, Galvoto.Compute.Placement.Math.Vector2D Up) VisualAxes(
            View view,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame) =>
            drawingFrame != null
                ? (new Galvoto.Compute.Placement.Math.Vector2D(1.0, 0.0),
                   new Galvoto.Compute.Placement.Math.Vector2D(0.0, 1.0))
                : (new Galvoto.Compute.Placement.Math.Vector2D(
                      view.RightDirection.X,
                      view.RightDirection.Y),
                   new Galvoto.Compute.Placement.Math.Vector2D(
                      view.UpDirection.X,
                      view.UpDirection.Y));

        /// <summary>
        /// Records a skipped placement for the failure report: the detail records
        /// why, UserReason says what the user can do about it.
        /// </summary>
        private void RecordSkip(
            PlacedTag placed,
            RawTagRecord? record,
            string detail,
            Galvoto.Compute.Review.TaggingReviewReason userReason)
        {
            // The reason names the element and content type, and adds the raw tag id only when a
            // record was matched. With no record, the text reads "PlacedTag for element E/T:
            // detail".
            var reason = $"PlacedTag for element {placed.ElementId}/{placed.PlacementContentType}"
                         + $"{(record == null ? "" : $" (raw tag {record.RawTagElementId})")}: {detail}";
            _skippedReasons.Add(reason);
            // Prefers the record's candidate and attempted family/type names, and falls back to
            // the placement's own candidate with no names.
            _skippedCandidates.Add(new TagPositionWriteSkippedCandidate(
                record?.Candidate ?? placed.Candidate,
                record?.AttemptedTagFamilyName,
                record?.AttemptedTagTypeName,
                reason)
            { UserReason = userReason });
        }

        /// <summary>
        /// Runs T2. It writes every placement not already written ahead, one batch at a time,
        /// deletes leftover raw tags and commits. It throws if the transaction cannot start, if the
        /// user cancels, or if the commit fails. Per-tag failures become skip entries instead of
        /// exceptions.
        /// </summary>
        public TagPositionWriterResult UpdatePositions(
            IReadOnlyList<PlacedTag> placedTags,
            IReadOnlyList<RawTagRecord> rawTagRecords,
            IReadOnlySet<string> missingFootprintCandidateIds,
            Document doc,
            View view,
            IReadOnlySet<string>? deferredSecondaryCandidateIds = null,
            IReadOnlyList<Galvoto.Compute.Placement.PipeLeaders.PipeCombDrawing>? pipeCombDrawings = null,
            Galvoto.Revit.Pipeline.PipeLeaders.ReadingNoteMeasurement? readingNotes = null,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame = null)
        {
            // Rejected before any transaction starts, so nothing in the document changes.
            if (drawingFrame != null && pipeCombDrawings is { Count: > 0 })
            {
                throw new NotSupportedException(
                    "Pipe-comb detail linework is not supported in drawing-coordinate placement views.");
            }
            var demandedPipeCombDrawings = pipeCombDrawings ?? Array.Empty<Galvoto.Compute.Placement.PipeLeaders.PipeCombDrawing>();
            // Lists at most five duplicate comb ids. This check runs first because the
            // ToDictionary below would otherwise throw on the first duplicate key with a less
            // helpful message.
            var duplicateIds = demandedPipeCombDrawings.GroupBy(drawing => drawing.CombId, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => $"{group.Key} ({group.Count()} drawings)").Take(5).ToArray();
            if (duplicateIds.Length != 0) throw new InvalidOperationException("Pipe placement produced duplicate comb IDs: " + string.Join(", ", duplicateIds) + ".");
            var pipeCombTypes = demandedPipeCombDrawings.ToDictionary(drawing => drawing.CombId, StringComparer.Ordinal);
            (var visualRightAxis, var visualUpAxis) = VisualAxes(
                view,
                drawingFrame);
            // These alias the shared lists, so ahead-phase skips and T2 skips end up in one
            // result.
            var skippedReasons = _skippedReasons;
            var skippedCandidates = _skippedCandidates;
            // Unlike the ahead index, this index is rebuilt from this call's records.
            var rawTagIndex = new Dictionary<string, RawTagRecord>();
            foreach (var record in rawTagRecords)
            {
                rawTagIndex[record.Candidate.Id] = record;
            }
            // This aliases the shared set, so ids written ahead count as updated and survive the
            // cleanup loop.
            var updatedElementIds = _successfullyUpdatedIds;
            // Runs before T2 starts, and only for pipe-comb members. Placements without a record
            // or a resolvable raw tag element drop out as null or invalid type ids.
            using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.prime"))
                TagLabelTextSize.Prime(doc, placedTags.Where(placed => placed.PipeCombId != null)
                    .Select(placed => ResolvePlacementTypeId(placed, doc, rawTagIndex))
                    .Where(typeId => typeId != null && typeId != ElementId.InvalidElementId)
                    .Select(typeId => typeId!));
            using var writeTx = new Transaction(doc, "Galvoto: Tag Position Update (T2)");
            var writeTxStatus = writeTx.Start();
            if (writeTxStatus != TransactionStatus.Started)
                throw new InvalidOperationException(
                    $"Tag write-back could not start: {writeTxStatus}.");
            // Probes are deleted inside T2, so their removal commits or rolls back together with
            // the tag writes.
            readingNotes?.DeleteProbes(doc);

            // When nothing was written ahead, the caller's list is used as it is, without a
            // filtered copy.
            IReadOnlyList<PlacedTag> writeScope = _writtenAheadCandidateIds.Count == 0
                ? placedTags
                : placedTags.Where(
                    placed => !_writtenAheadCandidateIds.Contains(placed.CandidateId)).ToList();
            foreach (var batch in BuildWriteBatches(writeScope))
            {
                // Checked between batches. Cancelling rolls back all of T2 before the exception
                // propagates, while ahead batches that already committed stay in the document.
                if (Galvoto.Compute.Progress.AutoTagLiveProgress.IsCancellationRequested)
                {
                    RevitTransactionSafety.TryRollBack(writeTx);
                    Galvoto.Compute.Progress.AutoTagLiveProgress.ThrowIfCancelRequested();
                }
                // Progress advances for every member before the write, so skipped tags count as
                // done too.
                foreach (var _ in batch)
                    Galvoto.Compute.Progress.AutoTagLiveProgress.ReportUnitDone();
                var prepared = new List<(
                    PlacedTag Placed,
                    RawTagRecord Record,
                    IndependentTag Tag)>(batch.Count);
                // Keeps the first resolution failure in the batch. It decides whether a
                // multi-member comb is abandoned.
                string? atomicCombRejection = null;
                foreach (var placed in batch)
                {
                    if (!TryResolveTarget(
                        placed,
                        doc,
                        rawTagIndex,
                        out var record,
                        out var tag,
                        out var skipReason))
                    {
                        atomicCombRejection ??= skipReason;
                        RecordSkip(
                            placed,
                            record,
                            skipReason,
                            Galvoto.Compute.Review.TaggingReviewReasons.TagNotSaved);
                        continue;
                    }
                    prepared.Add((placed, record!, tag!));
                }

                // If no member resolved, each one already has its own skip entry.
                if (prepared.Count == 0) continue;
                // Any unresolved member abandons the whole comb. For example, in a comb of three
                // with one missing raw tag, that member gets TagNotSaved and the other two get
                // TagGroupNotSaved without being written. A single-member batch never reaches this
                // point with a rejection, because its prepared list is then empty.
                if (atomicCombRejection != null && batch.Count > 1)
                {
                    foreach (var member in prepared)
                    {
                        RecordSkip(
                            member.Placed,
                            member.Record,
                            $"pipe comb rolled back: {atomicCombRejection}",
                            Galvoto.Compute.Review.TaggingReviewReasons.TagGroupNotSaved);
                    }
                    continue;
                }

                // BuildWriteBatches guarantees that a batch is either one non-comb tag or members
                // sharing one comb id, so the first member decides the path.
                var combId = batch[0].PipeCombId;
                if (combId == null)
                {
                    // A non-comb batch holds exactly one placement.
                    var single = prepared[0];
                    bool updated;
                    string? error;
                    using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.tag-update"))
                        updated = TryUpdateTagPosition(single.Tag, single.Placed, doc, visualRightAxis, visualUpAxis, drawingFrame, out error);
                    if (updated)
                    {
                        updatedElementIds.Add(single.Record.RawTagElementId);
                        TraceRenderedTagBox(doc, view, single.Tag, single.Placed);
                    }
                    else RecordSkip(single.Placed, single.Record, error ?? "unknown write failure", Galvoto.Compute.Review.TaggingReviewReasons.TagNotSaved);
                    continue;
                }

                // A comb without a drawing passes null, and its tags are then moved without any
                // linework.
                pipeCombTypes.TryGetValue(combId, out var combDrawing);
                var combFailure = TryUpdateComb(
                    prepared,
                    doc,
                    view,
                    visualRightAxis,
                    visualUpAxis,
                    combDrawing,
                    readingNotes,
                    drawingFrame);
                // Only comb-level success marks the members updated. Rendered-box tracing runs
                // only for single tags.
                if (combFailure == null)
                {
                    foreach (var member in prepared)
                    {
                        updatedElementIds.Add(member.Record.RawTagElementId);
                    }
                    continue;
                }
                // The comb's subtransaction has rolled back, so none of these tags moved. They are
                // therefore deleted by the cleanup below.
                foreach (var member in prepared)
                    RecordSkip(member.Placed, member.Record, "pipe comb rolled back: " + combFailure, Galvoto.Compute.Review.TaggingReviewReasons.TagGroupNotSaved);
            }

            // Deletes a raw tag only when it was not updated, its candidate is not deferred, and
            // it still resolves to an IndependentTag. This also removes raw tags whose writes
            // failed.
            using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.cleanup"))
            {
                // The progress total covers every raw tag record, including those that are kept.
                Galvoto.Compute.Progress.AutoTagLiveProgress.BeginTagCleanup(rawTagRecords.Count);
                foreach (var record in rawTagRecords)
                {
                    Galvoto.Compute.Progress.AutoTagLiveProgress.ReportUnitDone();
                if (!updatedElementIds.Contains(record.RawTagElementId)
                    && (deferredSecondaryCandidateIds == null
                        || !deferredSecondaryCandidateIds.Contains(record.Candidate.Id))
                    && Galvoto.Revit.Runtime.RevitApiObjectGuard.TryGetValidElement(
                        doc,
                        record.RawTagElementId,
                        out var leftoverElement)
                    && leftoverElement is IndependentTag)
                    {
                        try
                        {
                            doc.Delete(leftoverElement.Id);
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is logged, and the loop continues with the next
                            // record.
                            Galvoto.Compute.Logging.Logger.Warn($"Could not delete unplaced temporary tag {record.RawTagElementId}: {ex.Message}");
                        }
                    }
                }
            }

            Galvoto.Compute.Progress.AutoTagLiveProgress.BeginPrimaryWriteCommit();
            TransactionStatus writeCommitStatus;
            using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.t2-commit"))
                writeCommitStatus = writeTx.Commit();
            // The skip lists and the updated-id set have already been changed at this point and
            // are not reset when this throws.
            if (writeCommitStatus != TransactionStatus.Committed)
            {
                // Rollback loses every write-back of this transaction.
                RevitTransactionSafety.TryRollBack(writeTx);
                throw new InvalidOperationException(
                    $"Tag write-back did not commit: {writeCommitStatus}.");
            }

            // UpdatedCount includes tags written ahead. WrittenTagElementIds is a snapshot copy,
            // while the skip lists are the shared instances.
            return new TagPositionWriterResult
            {
                UpdatedCount = updatedElementIds.Count,
                SkippedCount = skippedReasons.Count,
                SkippedReasons = skippedReasons,
                SkippedCandidates = skippedCandidates,
                WrittenTagElementIds = new List<long>(updatedElementIds),
            };
        }

        /// <summary>
        /// Does nothing unless placement tracing is enabled. It regenerates the document so the
        /// bounding box reflects the new position, then logs the rendered box in millimetres next
        /// to the planned footprint envelope. Any error is logged, never thrown.
        /// </summary>
        private static void TraceRenderedTagBox(Document doc, View view, IndependentTag tag, PlacedTag placed)
        {
            if (!Galvoto.Compute.Logging.PlacementTraceLogger.Enabled)
                return;

            try
            {
                doc.Regenerate();
                var box = tag.get_BoundingBox(view);
                var boxText = box == null
                    ? "<none>"
                    : $"[{Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMm(box.Min.X):F1},{Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMm(box.Min.Y):F1}.." +
                      $"{Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMm(box.Max.X):F1},{Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMm(box.Max.Y):F1}]";
                Galvoto.Compute.Logging.PlacementTraceLogger.Write(
                    $"RENDERED id={placed.CandidateId} tag={tag.Id.GetIdValue()} box={boxText} " +
                    $"planned=[{placed.Footprint.Envelope.MinX:F1},{placed.Footprint.Envelope.MinY:F1}.." +
                    $"{placed.Footprint.Envelope.MaxX:F1},{placed.Footprint.Envelope.MaxY:F1}] " +
                    $"tagOrientation={tag.TagOrientation}");
            }
            catch (Exception ex)
            {
                Galvoto.Compute.Logging.PlacementTraceLogger.Write(
                    $"RENDERED_ERROR id={placed.CandidateId} error={ex.Message}");
            }
        }

        /// <summary>
        /// Wraps one tag's placement in a subtransaction inside the caller's transaction, so a
        /// failure undoes only this tag's change. It returns true with a null error, or false with
        /// a message describing the failing step.
        /// </summary>
        private static bool TryUpdateTagPosition(
            IndependentTag tag,
            PlacedTag placed,
            Document doc,
            Galvoto.Compute.Placement.Math.Vector2D visualRightAxis,
            Galvoto.Compute.Placement.Math.Vector2D visualUpAxis,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame,
            out string? error)
        {
            using var subTx = new SubTransaction(doc);
            var subTxStatus = subTx.Start();
            // If the subtransaction cannot start, nothing has been applied yet.
            if (subTxStatus != TransactionStatus.Started)
            {
                error = $"Revit could not start the tag move: {subTxStatus}.";
                return false;
            }
            try
            {
                using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.apply"))
                    ApplyTagPlacement(tag, placed, doc, visualRightAxis, visualUpAxis, drawingFrame);
                TransactionStatus commitStatus;
                using (Galvoto.Compute.Logging.AutoTagPerformanceDiagnosticsLogger.BeginTiming("write.subtx-commit"))
                    commitStatus = subTx.Commit();
                if (commitStatus != TransactionStatus.Committed)
                {
                    error = $"Revit did not commit the tag move: {commitStatus}.";
                    return false;
                }
                error = null;
                return true;
            }
            catch (InvalidOperationException ex)
            {
                subTx.RollBack();
                error = "Revit rejected tag position update: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                subTx.RollBack();
                error = "Unexpected error updating tag position: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gives each non-comb placement its own batch and gathers all members of one comb, matched
        /// by ordinal id, into the batch created at its first member's position. For example, [A,
        /// c1, B, c1, c2] becomes [[A], [c1, c1], [B], [c2]].
        /// </summary>
        private static List<List<PlacedTag>> BuildWriteBatches(
            IReadOnlyList<PlacedTag> placedTags)
        {
            var batches = new List<List<PlacedTag>>();
            var byCombId = new Dictionary<string, List<PlacedTag>>(StringComparer.Ordinal);
            foreach (var placed in placedTags)
            {
                var combId = placed.PipeCombId;
                if (combId == null)
                {
                    batches.Add(new List<PlacedTag> { placed });
                    continue;
                }
                if (!byCombId.TryGetValue(combId, out var batch))
                {
                    batch = new List<PlacedTag>();
                    byCombId[combId] = batch;
                    batches.Add(batch);
                }
                batch.Add(placed);
            }
            return batches;
        }

        /// <summary>
        /// Returns null when the candidate has no record or its raw tag element is not found in the
        /// document.
        /// </summary>
        private static ElementId? ResolvePlacementTypeId(
            PlacedTag placed,
            Document doc,
            IReadOnlyDictionary<string, RawTagRecord> rawTagIndex)
        {
            if (!rawTagIndex.TryGetValue(placed.CandidateId, out var record))
                return null;
            return doc.GetElement(
                RevitApiCompatibilityExtensions.CreateElementId(record.RawTagElementId))?.GetTypeId();
        }

        /// <summary>
        /// Fails with a reason in three cases: no record, no valid element, or an element that is
        /// not an IndependentTag. The record is still set in the last two cases, so skip reports
        /// can name the raw tag id.
        /// </summary>
        private static bool TryResolveTarget(
            PlacedTag placed,
            Document doc,
            IReadOnlyDictionary<string, RawTagRecord> rawTagIndex,
            out RawTagRecord? record,
            out IndependentTag? tag,
            out string reason)
        {
            tag = null;
            record = null;
            if (!rawTagIndex.TryGetValue(placed.CandidateId, out var matched))
            {
                reason = $"no matching raw tag record found. This candidate was skipped during measurement and has no final position to update to.";
                return false;
            }
            record = matched;
            if (!Galvoto.Revit.Runtime.RevitApiObjectGuard.TryGetValidElement(
                    doc,
                    record.RawTagElementId,
                    out var hostElement))
            {
                reason = $"raw tag element {record.RawTagElementId} not found in document.";
                return false;
            }
            if (!(hostElement is IndependentTag resolvedTag))
            {
                reason = $"raw tag element {record.RawTagElementId} is not an IndependentTag.";
                return false;
            }
            tag = resolvedTag;
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Applies all member placements, draws the optional comb linework and captures the group,
        /// all inside one subtransaction. It returns null on success or a failure message. Any
        /// exception rolls back every member move and all linework together.
        /// </summary>
        private string? TryUpdateComb(
            IReadOnlyList<(
                PlacedTag Placed,
                RawTagRecord Record,
                IndependentTag Tag)> members,
            Document doc,
            View view,
            Galvoto.Compute.Placement.Math.Vector2D visualRightAxis,
            Galvoto.Compute.Placement.Math.Vector2D visualUpAxis,
            Galvoto.Compute.Placement.PipeLeaders.PipeCombDrawing? drawing,
            Galvoto.Revit.Pipeline.PipeLeaders.ReadingNoteMeasurement? readingNotes,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame)
        {
            using var subTx = new SubTransaction(doc);
            var status = subTx.Start();
            if (status != TransactionStatus.Started)
                return $"Revit could not start the pipe comb write: {status}.";
            try
            {
                // Members are non-empty here, because the caller continues past empty prepared
                // lists. members[0] is therefore safe to use below.
                foreach (var member in members)
                {
                    ApplyTagPlacement(
                        member.Tag,
                        member.Placed,
                        doc,
                        visualRightAxis,
                        visualUpAxis,
                        drawingFrame);
                }
                IReadOnlyList<Element> linework = Array.Empty<Element>();
                // The drawing receives the distinct host element ids and the first member's tag
                // type. Missing reading notes throw inside the try block, so the comb is rolled
                // back and reported as rejected.
                if (drawing != null)
                {
                    linework = Galvoto.Revit.Pipeline.PipeLeaders.PipeCombDrawingWriter.Draw(
                        doc,
                        view,
                        drawing,
                        members.Select(member => member.Placed.ElementId).Distinct().ToList(),
                        members[0].Tag.GetTypeId(),
                        readingNotes ?? throw new InvalidOperationException(
                            "Pipe reading notes were not measured in T1."));
                }
                // Capture receives the comb id, the placements, and the tag elements followed by
                // any linework elements.
                Galvoto.Revit.Pipeline.PipeLeaders.PipePlacementCapture.Capture(
                    doc,
                    view,
                    members[0].Placed.PipeCombId!,
                    members.Select(member => member.Placed).ToList(),
                    members.Select(member => (Element)member.Tag)
                        .Concat(linework)
                        .ToList());
                // A commit that returns any status other than Committed is reported as a comb
                // failure.
                status = subTx.Commit();
                return status == TransactionStatus.Committed
                    ? null
                    : $"Revit did not commit the pipe comb write: {status}.";
            }
            catch (InvalidOperationException ex)
            {
                subTx.RollBack();
                return "Revit rejected tag position update: " + ex.Message;
            }
            catch (Exception ex)
            {
                subTx.RollBack();
                return "Unexpected error updating tag position: " + ex.Message;
            }
        }

        /// <summary>
        /// The final rotation is computed first, because the head position depends on it. The head
        /// position is set, then the leader flag and free leader geometry, and the orientation is
        /// applied last.
        /// </summary>
        internal static void ApplyTagPlacement(
            IndependentTag tag,
            PlacedTag placed,
            Document doc,
            Galvoto.Compute.Placement.Math.Vector2D visualRightAxis,
            Galvoto.Compute.Placement.Math.Vector2D visualUpAxis,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame = null)
        {
            var orientationWrite =
                TagOrientationAdapter.ComputeWriteRotation(
                    placed.ReadableAngleMode,
                    placed.Orientation,
                    placed.RotationRadians,
                    placed.MeasurementRotationCorrectionRadians,
                    visualRightAxis,
                    visualUpAxis,
                    placed.SkipViewReadabilityFlip);

            // The head position is resolved in placement millimetres using the same axes as the
            // rotation.
            var tagHeadPositionMm =
                TagHeadPositionResolver.ResolveTagHeadPosition(
                    placed,
                    orientationWrite.FinalRotationRadians,
                    visualRightAxis,
                    visualUpAxis);

            Galvoto.Compute.Logging.PlacementTraceLogger.Written(
                placed.CandidateId,
                placed.ElementId,
                tag.Id.GetIdValue(),
                placed.AnchorPosition,
                TagHeadPositionResolver.ResolveWorldTagCenterToAnchorOffset(
                    placed,
                    orientationWrite.FinalRotationRadians,
                    visualRightAxis,
                    visualUpAxis),
                tagHeadPositionMm,
                orientationWrite.FinalRotationRadians,
                placed.HasLeader);

            tag.TagHeadPosition = ToRevitPoint(tagHeadPositionMm, drawingFrame);
            tag.HasLeader = placed.HasLeader;
            // Free leader geometry is written only when the placement has a leader and a touch
            // point. The elbow is optional and passed as null when absent.
            if (placed.HasLeader
                && placed.LeaderTouchPoint.HasValue)
            {
                XYZ? elbowRevit = null;
                if (placed.LeaderElbowPoint.HasValue)
                    elbowRevit = ToRevitPoint(
                        placed.LeaderElbowPoint.Value,
                        drawingFrame);
                tag.SetFreeLeaderGeometry(
                    ToRevitPoint(
                        placed.LeaderTouchPoint.Value,
                        drawingFrame),
                    elbowRevit);
            }
            TagOrientationAdapter.ApplyToTag(
                tag, placed.Orientation, orientationWrite);
        }

        /// <summary>
        /// Without a drawing frame, the placement point is taken as model X/Y at Z = 0. With a
        /// frame, it is unprojected from view coordinates into the model at depth 0. Each
        /// coordinate is then converted from millimetres with ToInternalLength.
        /// </summary>
        internal static XYZ ToRevitPoint(
            Galvoto.Compute.Placement.Math.Point2D placementPointMm,
            Galvoto.Compute.Placement.ViewCoordinateFrame? drawingFrame)
        {
            var point = drawingFrame is null
                ? new Galvoto.Compute.Elements.Point3D(
                    placementPointMm.X,
                    placementPointMm.Y,
                    0.0)
                : drawingFrame.UnprojectViewPointToModelMm(placementPointMm, 0.0);
            return new XYZ(
                Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToInternalLength(point.X),
                Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToInternalLength(point.Y),
                Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToInternalLength(point.Z));
        }
    }
}
