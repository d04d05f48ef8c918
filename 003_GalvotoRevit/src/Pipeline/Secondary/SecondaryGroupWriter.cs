/*
 * Writes finished secondary tag groups into a Revit document by moving each group's existing raw
 * IndependentTag elements to their planned positions and settling their leaders. WriteAhead can
 * write some groups early while placement is still running. WriteAll then writes only the hosts
 * not already handled and returns one batch holding the early results followed by the final ones.
 * All the groups in one WriteGroups call share one outer Transaction, and each group gets its own
 * SubTransaction, so one failed group is rolled back alone. When a group fails, or the outer
 * transaction cannot start or commit, its temporary tags are deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline.Secondary
{
    /// <summary>
    /// Holds state across calls, so use one instance per write session: make any WriteAhead calls
    /// first and WriteAll last, since WriteAll is what merges the early results.
    /// </summary>
    public sealed class SecondaryGroupWriter
    {
        /// <summary>
        /// Results of early writes, in call order. WriteAll puts them ahead of its own results.
        /// </summary>
        private readonly List<SecondaryGroupWriteResult> _writtenAhead =
            new List<SecondaryGroupWriteResult>();
        /// <summary>
        /// Host ids handed to WriteAhead. They are recorded before the write is tried, so WriteAll
        /// skips them even if that early write failed or the group was not a success.
        /// </summary>
        private readonly HashSet<ElementKey> _writtenAheadHosts =
            new HashSet<ElementKey>();
        /// <summary>
        /// First fatal failure from WriteAhead. Once set, later WriteAhead calls do nothing and
        /// WriteAll throws with it as the inner exception.
        /// </summary>
        private SecondaryWriteFatalException _writeAheadFailure;

        public SecondaryWriteBatchResult WriteAll(
            IReadOnlyList<SecondaryGroupPlacementResult> secondaryResults,
            IReadOnlyList<RawTagRecord> rawTagRecords,
            Document doc,
            View view,
            ViewCoordinateFrame drawingFrame = null)
        {
            // A fatal early write may have left the document in an unknown state, so nothing more
            // is written.
            if (_writeAheadFailure != null)
            {
                throw new SecondaryWriteFatalException(
                    "Secondary group write failed while placement was still running.",
                    _writeAheadFailure);
            }

            // A null input stays null, and WriteGroups turns null into an empty result. Groups
            // with the same host as an early-written group are dropped, so no host is written
            // twice.
            List<SecondaryGroupPlacementResult> remainingResults = secondaryResults == null
                ? null
                : secondaryResults
                    .Where(result => !_writtenAheadHosts.Contains(result.Group.HostElementId))
                    .ToList();
            // Only this pass reports live progress. Early writes run with reportProgress false.
            List<SecondaryGroupWriteResult> finalResults = WriteGroups(
                remainingResults, rawTagRecords, doc, view, drawingFrame,
                reportProgress: true);
            List<SecondaryGroupWriteResult> allResults = _writtenAhead.Concat(finalResults).ToList();
            return new SecondaryWriteBatchResult(allResults);
        }

        /// <summary>
        /// Writes the given groups at once. A SecondaryWriteFatalException is stored for WriteAll
        /// to throw later instead of being thrown here, and any other exception still propagates.
        /// The groups list must not be null.
        /// </summary>
        public void WriteAhead(
            IReadOnlyList<SecondaryGroupPlacementResult> groups,
            IReadOnlyList<RawTagRecord> rawTagRecords,
            Document doc,
            View view,
            ViewCoordinateFrame drawingFrame)
        {
            if (_writeAheadFailure != null) return;
            foreach (SecondaryGroupPlacementResult group in groups)
            {
                _writtenAheadHosts.Add(group.Group.HostElementId);
                // Counts every placed member of each handed-over group, whether or not its write
                // later succeeds.
                WrittenAheadMemberCount += group.PlacedMembers.Count;
            }
            try
            {
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming(
                    "write.secondary.ahead"))
                {
                    _writtenAhead.AddRange(WriteGroups(
                        groups,
                        rawTagRecords,
                        doc,
                        view,
                        drawingFrame,
                        reportProgress: false));
                }
            }
            catch (SecondaryWriteFatalException e)
            {
                _writeAheadFailure = e;
            }
        }

        /// <summary>
        /// Sum of the PlacedMembers counts of all groups passed to WriteAhead. It is not reset by
        /// WriteAll.
        /// </summary>
        public int WrittenAheadMemberCount { get; private set; }

        /// <summary>
        /// Writes every successful placement result inside one outer transaction and returns one
        /// result per attempted group. It returns an empty list when the input is null, empty, or
        /// has no successful groups. It throws SecondaryWriteFatalException when a rollback or the
        /// outer commit leaves the document undetermined.
        /// </summary>
        private List<SecondaryGroupWriteResult> WriteGroups(
            IReadOnlyList<SecondaryGroupPlacementResult> secondaryResults,
            IReadOnlyList<RawTagRecord> rawTagRecords,
            Document doc,
            View view,
            ViewCoordinateFrame drawingFrame,
            bool reportProgress)
        {
            // rawTagRecords, doc and view are checked before the empty-input shortcut, so a null
            // record list throws even when there is nothing to write.
            Guard.ThrowIfNull(rawTagRecords, nameof(rawTagRecords));
            Guard.ThrowIfNull(doc, nameof(doc));
            Guard.ThrowIfNull(view, nameof(view));

            if (secondaryResults == null || secondaryResults.Count == 0)
            {
                return new List<SecondaryGroupWriteResult>();
            }

            // Failed placements are not written, and they get no result entry.
            List<SecondaryGroupPlacementResult> attemptedGroups = secondaryResults
                .Where(r => r.IsSuccess)
                .ToList();

            if (attemptedGroups.Count == 0)
            {
                return new List<SecondaryGroupWriteResult>();
            }

            // Looks up raw records by candidate id using ordinal comparison. If two records share
            // an id, the later one wins.
            Dictionary<string, RawTagRecord> rawTagIndex =
                new Dictionary<string, RawTagRecord>(StringComparer.Ordinal);
            foreach (RawTagRecord record in rawTagRecords)
            {
                rawTagIndex[record.Candidate.Id] = record;
            }

            // With no drawing frame, the axes are the view's right and up directions projected
            // onto model XY. With a drawing frame, placements are already in that frame's
            // coordinates, so unit X and Y are used.
            Vector2D visualRightAxis = drawingFrame == null
                ? new Vector2D(view.RightDirection.X, view.RightDirection.Y)
                : new Vector2D(1.0, 0.0);
            Vector2D visualUpAxis = drawingFrame == null
                ? new Vector2D(view.UpDirection.X, view.UpDirection.Y)
                : new Vector2D(0.0, 1.0);

            Transaction outerTransaction = new Transaction(doc, "Galvoto: Secondary Group Write");
            try
            {
                TransactionStatus startStatus = outerTransaction.Start();
                // If the outer transaction never opened, nothing was written, so the raw tags of
                // every attempted group are removed in a separate cleanup transaction and each
                // group is reported as failed.
                if (!SecondaryWriteTransactionPolicy.IsStarted(startStatus))
                {
                    DeleteStrandedTemporaryTags(attemptedGroups, rawTagIndex, doc);
                    return attemptedGroups
                        .Select(r => SecondaryGroupWriteResult.Failure(
                            r,
                            $"Secondary write transaction did not start: {startStatus}."))
                        .ToList();
                }

                List<SecondaryGroupWriteResult> results = new List<SecondaryGroupWriteResult>(attemptedGroups.Count);
                try
                {
                    foreach (SecondaryGroupPlacementResult groupResult in attemptedGroups)
                    {
                        // Cancellation is checked before each group, so a cancel stops at a group
                        // boundary and the outer transaction is rolled back, discarding groups
                        // that were already committed at the subtransaction level.
                        ThrowIfCancelRequestedRollingBack(outerTransaction);
                        results.Add(WriteOneGroup(
                            groupResult, rawTagIndex, doc, view,
                            visualRightAxis, visualUpAxis, drawingFrame,
                            reportProgress));
                    }
                }
                catch (SecondaryWriteFatalException error)
                {
                    // A fatal group error means a subtransaction could not be rolled back. The
                    // outer transaction is rolled back before rethrowing, and the message records
                    // whether that rollback worked.
                    TransactionStatus rollbackStatus = RevitTransactionSafety.TryRollBack(outerTransaction);
                    if (!SecondaryWriteTransactionPolicy.IsRolledBack(rollbackStatus))
                    {
                        throw new SecondaryWriteFatalException(
                            "Secondary group write failed and the outer transaction did not roll back. " +
                            $"rollbackStatus={rollbackStatus}.",
                            error);
                    }

                    throw new SecondaryWriteFatalException(
                        "Secondary group write failed; the outer transaction was rolled back " +
                        "before transaction-group rollback.",
                        error);
                }
                // A cancel that arrives after the last group still prevents the commit.
                ThrowIfCancelRequestedRollingBack(outerTransaction);

                if (reportProgress)
                {
                    AutoTagLiveProgress.BeginSecondaryWriteCommit();
                }
                TransactionStatus outerCommitStatus = outerTransaction.Commit();

                // Once the outer commit fails, none of the subtransaction work is kept.
                if (!SecondaryWriteTransactionPolicy.IsCommitted(outerCommitStatus))
                {
                    TransactionStatus rollbackStatus = RevitTransactionSafety.TryRollBack(outerTransaction);
                    // SecondaryWriteTransactionPolicy decides whether this commit and rollback
                    // status pair is unrecoverable. If it is, the method throws without cleanup.
                    if (SecondaryWriteTransactionPolicy.IsFatalOuterCommitFailure(outerCommitStatus, rollbackStatus))
                    {
                        throw new SecondaryWriteFatalException(
                            "Secondary write outer transaction did not reach a final durable state. " +
                            $"commitStatus={outerCommitStatus}, rollbackStatus={rollbackStatus}.");
                    }
                    // Otherwise the raw tags are removed and every success result is turned into a
                    // failure with the commit status. Groups that had already failed keep their
                    // own message.
                    DeleteStrandedTemporaryTags(attemptedGroups, rawTagIndex, doc);
                    results = results.Select(r => r.IsSuccess
                        ? SecondaryGroupWriteResult.Failure(
                            r.Source,
                            $"Outer secondary write transaction was not committed: {outerCommitStatus}.")
                        : r).ToList();
                }
                return results;
            }
            finally
            {
                if (outerTransaction != null) outerTransaction.Dispose();
            }
        }

        /// <summary>
        /// Rolls back the open transaction before letting AutoTagLiveProgress throw, so a cancel
        /// never leaves the outer transaction open. The rollback status is not checked.
        /// </summary>
        private static void ThrowIfCancelRequestedRollingBack(Transaction openTransaction)
        {
            if (!AutoTagLiveProgress.IsCancellationRequested) return;

            RevitTransactionSafety.TryRollBack(openTransaction);
            AutoTagLiveProgress.ThrowIfCancelRequested();
        }

        /// <summary>
        /// Writes one group in its own SubTransaction and returns Success with the written tag ids
        /// in member order, or Failure with a message. It throws SecondaryWriteFatalException only
        /// when the subtransaction cannot be rolled back, and WriteGroups then abandons the whole
        /// batch.
        /// </summary>
        private static SecondaryGroupWriteResult WriteOneGroup(
            SecondaryGroupPlacementResult groupResult,
            IReadOnlyDictionary<string, RawTagRecord> rawTagIndex,
            Document doc,
            View view,
            Vector2D visualRightAxis,
            Vector2D visualUpAxis,
            ViewCoordinateFrame drawingFrame,
            bool reportProgress)
        {
            using (SubTransaction subTransaction = new SubTransaction(doc))
            {
                TransactionStatus startStatus = subTransaction.Start();
                if (!SecondaryWriteTransactionPolicy.IsStarted(startStatus))
                {
                    // The raw tags are deleted inside the still-open outer transaction, so this
                    // deletion is kept only if the outer transaction commits.
                    DeleteTemporaryTags(groupResult, rawTagIndex, doc);
                    return SecondaryGroupWriteResult.Failure(
                        groupResult,
                        $"Group transaction did not start: {startStatus}.");
                }

                IReadOnlyList<PlacedTag> members = groupResult.PlacedMembers;
                SecondaryCustomLeaderRoute leaderRoute = groupResult.LeaderRoute;
                _ = groupResult.LeaderOwner;
                ElementKey hostElementId = groupResult.Group.HostElementId;
                List<long> writtenTagIds = new List<long>(members.Count);

                try
                {
                    foreach (PlacedTag placed in members)
                    {
                        // Progress is reported before the member is written, so members of groups
                        // that fail still count as done.
                        if (reportProgress) AutoTagLiveProgress.ReportUnitDone();

                        // Recupera il raw IndependentTag dal record.
                        RawTagRecord record;
                        // A missing record throws here, and the catch below turns that into a
                        // failure for the whole group.
                        if (!rawTagIndex.TryGetValue(placed.CandidateId, out record))
                        {
                            throw new InvalidOperationException(
                                "No raw tag record for secondary member '" + placed.CandidateId + "'.");
                        }

                        Element rawEl;
                        IndependentTag independentTag = null;
                        // A stale id, or an element that is not an IndependentTag, also fails the
                        // group.
                        if (RevitApiObjectGuard.TryGetValidElement(
                                doc, record.RawTagElementId, out rawEl))
                        {
                            independentTag = rawEl as IndependentTag;
                        }
                        if (independentTag == null)
                        {
                            throw new InvalidOperationException(
                                $"Raw tag element {record.RawTagElementId} missing or not IndependentTag " +
                                $"for secondary member '{placed.CandidateId}'.");
                        }

                        TagPositionWriter.ApplyTagPlacement(
                            independentTag, placed, doc, visualRightAxis, visualUpAxis, drawingFrame);

                        // A planned no-leader tag has its leader switched off. A tag planned with
                        // a leader must still have one after ApplyTagPlacement, because this code
                        // never turns a leader on.
                        if (!placed.HasLeader)
                        {
                            if (independentTag.HasLeader)
                            {
                                independentTag.HasLeader = false;
                            }
                        }
                        else if (!independentTag.HasLeader)
                        {
                            throw new InvalidOperationException(
                                "Secondary leader owner '" + placed.CandidateId +
                                "' lost HasLeader after write.");
                        }

                        // Write-back debug diagnostico
                        SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
                        {
                            RawPoint tagHeadMm = RevitUnitConverter.ToMmPoint(independentTag.TagHeadPosition);
                            return (
                                $"WRITER_TAG host={hostElementId} candidate={placed.CandidateId} " +
                                $"tagId={independentTag.Id.GetIdValue()} " +
                                $"anchorMm={placed.AnchorPosition} " +
                                $"plannedFootprint={placed.Footprint.ExactBox} " +
                                $"hasLeader={independentTag.HasLeader} plannedHasLeader={placed.HasLeader} " +
                                $"routeStartMm={leaderRoute.StartPoint} " +
                                $"tagHeadInternal={independentTag.TagHeadPosition} " +
                                $"tagHeadMm=({tagHeadMm.X:F1},{tagHeadMm.Y:F1}) " +
                                $"tagBox={FormatBoundingBox(independentTag.get_BoundingBox(view), view)} " +
                                $"orientation={independentTag.TagOrientation}");
                        });

                        writtenTagIds.Add(independentTag.Id.GetIdValue());
                    }

                    TransactionStatus commitStatus = subTransaction.Commit();
                    if (!SecondaryWriteTransactionPolicy.IsCommitted(commitStatus))
                    {
                        // The exception thrown here is caught by the catch below, like a member
                        // failure, which tries the rollback again and then deletes the group's
                        // tags.
                        TransactionStatus rollbackStatus = RevitTransactionSafety.TryRollBack(subTransaction);
                        throw new SecondaryGroupTransactionException(
                            $"Group transaction was not committed: commitStatus={commitStatus}, " +
                            $"rollbackStatus={rollbackStatus}.");
                    }
                    return SecondaryGroupWriteResult.Success(groupResult, writtenTagIds);
                }
                catch (Exception caught)
                {
                    // Any member or commit failure rolls back only this group. The outer
                    // transaction stays usable for the remaining groups.
                    TransactionStatus rollbackStatus = RevitTransactionSafety.TryRollBack(subTransaction);
                    if (!SecondaryWriteTransactionPolicy.IsRolledBack(rollbackStatus))
                    {
                        // If the rollback did not complete, the group's partial edits may still be
                        // in the outer transaction, so the failure escalates to a fatal batch
                        // error instead of a group failure.
                        throw new SecondaryWriteFatalException(
                            $"Secondary group rollback did not complete. host={groupResult.Group.HostElementId} " +
                            $"rollbackStatus={rollbackStatus}.",
                            caught);
                    }
                    // After a clean rollback the raw tags are back in their original state, and
                    // they are deleted so no unplaced temporary tag remains in the view.
                    DeleteTemporaryTags(groupResult, rawTagIndex, doc);
                    return SecondaryGroupWriteResult.Failure(groupResult, caught.Message);
                }
            }
        }

        /// <summary>
        /// Removes the raw tags of groups left unwritten. It opens its own transaction, so it must
        /// be called only when no other transaction is open on the document. A start or commit
        /// failure is logged and does not throw.
        /// </summary>
        private static void DeleteStrandedTemporaryTags(
            IReadOnlyList<SecondaryGroupPlacementResult> groups,
            IReadOnlyDictionary<string, RawTagRecord> rawTagIndex,
            Document doc)
        {
            using (Transaction cleanup = new Transaction(
                doc, "Galvoto: Remove Unwritten Group Tags"))
            {
                TransactionStatus startStatus = cleanup.Start();
                if (!SecondaryWriteTransactionPolicy.IsStarted(startStatus))
                {
                    Logger.Warn(
                        $"Could not remove temporary tags of unwritten secondary groups: start={startStatus}.");
                    return;
                }

                foreach (SecondaryGroupPlacementResult group in groups)
                    DeleteTemporaryTags(group, rawTagIndex, doc);

                TransactionStatus commitStatus = cleanup.Commit();
                if (!SecondaryWriteTransactionPolicy.IsCommitted(commitStatus))
                {
                    RevitTransactionSafety.TryRollBack(cleanup);
                    Logger.Warn(
                        $"Could not remove temporary tags of unwritten secondary groups: commit={commitStatus}.");
                }
            }
        }

        /// <summary>
        /// Deletes each member's raw tag in the caller's open transaction. Members with no record,
        /// or whose element no longer exists, are skipped. A failed delete is logged and the loop
        /// carries on, so one bad tag does not stop cleanup of the rest.
        /// </summary>
        private static void DeleteTemporaryTags(
            SecondaryGroupPlacementResult groupResult,
            IReadOnlyDictionary<string, RawTagRecord> rawTagIndex,
            Document doc)
        {
            foreach (PlacedTag placed in groupResult.PlacedMembers)
            {
                RawTagRecord record;
                if (!rawTagIndex.TryGetValue(placed.CandidateId, out record))
                {
                    continue;
                }
                ElementId tagId = record.RawTagElementId.CreateElementId();
                if (doc.GetElement(tagId) == null)
                {
                    continue;
                }
                try
                {
                    doc.Delete(tagId);
                }
                catch (Exception e)
                {
                    Logger.Warn(
                        $"Could not delete temporary tag {record.RawTagElementId} of failed secondary group " +
                        $"host={groupResult.Group.HostElementId}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a diagnostic string for a tag bounding box. rawMin and rawMax are the box's local
        /// Min and Max in mm. The eight corners are then mapped through the box transform, and
        /// their extremes give an axis-aligned box in model XY and in view right/up coordinates,
        /// all in mm. Returns "&lt;null&gt;" when the view gives no box.
        /// </summary>
        private static string FormatBoundingBox(BoundingBoxXYZ box, View view)
        {
            if (box == null) return "<null>";
            RawPoint rawMin = RevitUnitConverter.ToMmPoint(box.Min);
            RawPoint rawMax = RevitUnitConverter.ToMmPoint(box.Max);
            IReadOnlyList<XYZ> localCorners = BuildBoundingBoxCorners(box);
            // All corners are transformed, not just Min and Max, because under a rotated transform
            // any corner can be an extreme. With a 90-degree rotation about Z, for example, the
            // local Max X corner lands at the world minimum or maximum Y instead of the maximum X.
            XYZ[] worldCorners = localCorners.Select(box.Transform.OfPoint).ToArray();
            double worldMinX = worldCorners.Min(point => RevitUnitConverter.ToMm(point.X));
            double worldMinY = worldCorners.Min(point => RevitUnitConverter.ToMm(point.Y));
            double worldMaxX = worldCorners.Max(point => RevitUnitConverter.ToMm(point.X));
            double worldMaxY = worldCorners.Max(point => RevitUnitConverter.ToMm(point.Y));
            // The directions are normalized, so the dot products are true lengths along the view
            // axes.
            XYZ viewRight = view.RightDirection.Normalize();
            XYZ viewUp = view.UpDirection.Normalize();
            double viewMinX = worldCorners.Min(point =>
                RevitUnitConverter.ToMm(point.DotProduct(viewRight)));
            double viewMinY = worldCorners.Min(point =>
                RevitUnitConverter.ToMm(point.DotProduct(viewUp)));
            double viewMaxX = worldCorners.Max(point =>
                RevitUnitConverter.ToMm(point.DotProduct(viewRight)));
            double viewMaxY = worldCorners.Max(point =>
                RevitUnitConverter.ToMm(point.DotProduct(viewUp)));
            return $"rawMin={rawMin} rawMax={rawMax} " +
                   $"transformOrigin={box.Transform.Origin} " +
                   $"transformBasisX={box.Transform.BasisX} " +
                   $"transformBasisY={box.Transform.BasisY} " +
                   $"worldAabbMm=({worldMinX:F1},{worldMinY:F1})-({worldMaxX:F1},{worldMaxY:F1}) " +
                   $"viewAabbMm=({viewMinX:F1},{viewMinY:F1})-({viewMaxX:F1},{viewMaxY:F1})";
        }

        /// <summary>
        /// Returns all eight combinations of the Min and Max coordinates, taken in the box's local
        /// space.
        /// </summary>
        private static IReadOnlyList<XYZ> BuildBoundingBoxCorners(BoundingBoxXYZ box)
        {
            XYZ min = box.Min;
            XYZ max = box.Max;
            return new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, max.Z)
            };
        }

        /// <summary>
        /// Marks a subtransaction commit failure. It derives from InvalidOperationException, so
        /// WriteOneGroup's general catch handles it like any member failure.
        /// </summary>
        private sealed class SecondaryGroupTransactionException : InvalidOperationException
        {
            public SecondaryGroupTransactionException(string message) : base(message)
            {
            }
        }
    }
}
