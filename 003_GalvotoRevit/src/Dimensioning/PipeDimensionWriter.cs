/*
 * Turns a planned pipe-to-grid dimension layout into Revit dimensions inside one transaction.
 * Write flattens every stack's placements and resolves the dimension type and text sizes once. It
 * then calls WriteOne for each placement, checking for cancellation and reporting progress between
 * items. WriteOne maps the plan's drawing-millimetre points to model feet through the view frame,
 * creates a dimension between the pipe centerline and the grid reference, regenerates, and
 * validates the result. It then either deletes the dimension or places its text. The transaction
 * is committed only when asked and at least one dimension was created; otherwise it is rolled
 * back.
 */
using System.Diagnostics;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Writes planned pipe ↔ grid dimensions one by one. Each dimension is created, validated and
/// deleted again if it fails validation. The whole run is one transaction, so cancelling or
/// failing leaves the model untouched.
/// </summary>
internal static class PipeDimensionWriter
{
    public const string TransactionName = "Galvoto: Dimension pipes to grids";
    /// <summary>
    /// Revit's internal length unit is the foot, while the plan and the view frame work in
    /// millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;

    public static IReadOnlyList<PipeDimensionWriteOutcome> Write(
        Document document,
        ViewPlan view,
        ViewCoordinateFrame frame,
        PipeDimensionLayoutResult layout,
        DimensionSearchProfile profile,
        bool commit,
        IReadOnlyDictionary<long, Reference> gridRefs,
        DimensionMemberSource members,
        DimensionValueSizes? values = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(layout);

        // Stack order, then placement order within each stack, fixes both the write order and the
        // order of the returned outcomes.
        var placements = layout.Stacks.SelectMany(stack => stack.Placements).ToList();
        var outcomes = new List<PipeDimensionWriteOutcome>(placements.Count);
        // With no placements, no transaction is opened and an empty list is returned.
        if (placements.Count == 0)
        {
            return outcomes;
        }

        DimensionType? type;
        DimensionValueSizes font;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.setup"))
        {
            // null leaves NewDimension to use its default type.
            type = DimensionWriter.DefaultType(document);
            // Caller-supplied sizes skip reading them from the document and view.
            font = values ?? DimensionValueSizes.Read(document, view);
        }

        using var transaction = new Transaction(document, TransactionName);
        var sw = Stopwatch.StartNew();
        transaction.Start();
        try
        {
            // One progress unit per placement; ReportUnitDone below advances it.
            AutoTagLiveProgress.BeginStep(1, placements.Count);
            foreach (var placement in placements)
            {
                // A cancel request throws here, before the next placement, and the catch block
                // rolls back everything written so far.
                AutoTagLiveProgress.ThrowIfCancelRequested();
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.request"))
                {
                    // The gridRefs indexer throws when a placement's grid has no reference, which
                    // also rolls back the whole run.
                    outcomes.Add(WriteOne(document, view, frame, type, font, profile, placement,
                        gridRefs[placement.GridId], members));
                }

                AutoTagLiveProgress.ReportUnitDone();
                // Every 25 outcomes a progress line is logged; the created count rescans the
                // outcome list each time.
                if (AutoTagPerformanceDiagnosticsLogger.Enabled && outcomes.Count % 25 == 0)
                {
                    AutoTagPerformanceDiagnosticsLogger.Write(
                        $"WRITE_PROGRESS {TransactionName} requests={outcomes.Count}/{placements.Count} " +
                        $"created={outcomes.Count(o => o.Status == DimensionWriteStatus.Created)} elapsedMs={sw.ElapsedMilliseconds}");
                }
            }

            AutoTagPerformanceDiagnosticsLogger.Write(
                $"WRITE_LOOP_DONE {TransactionName} requests={outcomes.Count} " +
                $"created={outcomes.Count(o => o.Status == DimensionWriteStatus.Created)} elapsedMs={sw.ElapsedMilliseconds}");
            // A run that created nothing is rolled back even when commit is true.
            if (commit && outcomes.Any(outcome => outcome.Status == DimensionWriteStatus.Created))
            {
                AutoTagLiveProgress.LockForCommit();
                TransactionStatus status;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.commit"))
                {
                    status = transaction.Commit();
                }

                // A commit that Revit does not report as Committed becomes an exception.
                if (status != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException($"Revit did not keep the pipe dimensions ({status}).");
                }
            }
            else
            {
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.rollback"))
                {
                    transaction.RollBack();
                }
            }

            AutoTagPerformanceDiagnosticsLogger.Write(
                $"WRITE_BATCH_DONE {TransactionName} elapsedMs={sw.ElapsedMilliseconds}");
        }
        catch
        {
            // Once Commit or RollBack has run, the transaction has ended, so this guard avoids a
            // second rollback when a later step throws.
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            throw;
        }

        // On a dry run the rolled-back dimensions no longer exist, so their ids are cleared while
        // statuses and details stay for reporting.
        return commit ? outcomes : outcomes.Select(outcome => outcome with { DimensionId = null }).ToList();
    }

    private static PipeDimensionWriteOutcome WriteOne(
        Document document,
        ViewPlan view,
        ViewCoordinateFrame frame,
        DimensionType? type,
        DimensionValueSizes font,
        DimensionSearchProfile profile,
        PipeDimensionPlacement placement,
        Reference gridReference,
        DimensionMemberSource members)
    {
        // Logs a warning for every status other than Created and copies the placement's leg, pipe
        // and grid ids into the outcome.
        PipeDimensionWriteOutcome Result(
            DimensionWriteStatus status,
            long? id = null,
            string? detail = null)
        {
            if (status != DimensionWriteStatus.Created)
            {
                Galvoto.Compute.Logging.Logger.Warn(
                    $"PipeDimensionWriter: {placement.LegId} pipe {placement.PipeId} → grid {placement.GridId}: {status} {detail}");
            }

            return new PipeDimensionWriteOutcome(placement.LegId, placement.PipeId, placement.GridId, status, id, detail);
        }

        Pipe? pipe;
        Line? axis;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.member"))
        {
            // A member that is not a Pipe, or a pipe with no straight axis, ends as NoReference.
            pipe = members.Get(placement.PipeId) as Pipe;
            axis = pipe is null ? null : members.Axis(pipe);
        }

        if (pipe is null || axis is null)
        {
            return Result(DimensionWriteStatus.NoReference, detail: "The pipe or grid is no longer a straight element.");
        }

        // Normalized parameter 0.5 is the axis midpoint; its view depth is used to unproject both
        // planned points, so they share one depth.
        var middle = axis.Evaluate(0.5, true);
        double viewDepthMm = frame.GetViewDepthMm(new Point3D(middle.X * MmPerFoot, middle.Y * MmPerFoot, middle.Z * MmPerFoot));
        XYZ ModelPoint(Point2D drawingMm)
        {
            var point = frame.UnprojectViewPointToModelMm(drawingMm, viewDepthMm);
            return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, point.Z / MmPerFoot);
        }

        XYZ pipePoint = ModelPoint(placement.Footprint.ReferencePointMm);
        XYZ gridPoint = ModelPoint(placement.Footprint.GridPointMm);
        // Keeps the grid point's X and Y with the pipe point's Z, so the dimension line is level.
        // Example: pipe point (10, 2, 3) ft and grid point (10, 7, 0) ft give (10, 7, 3), a length
        // of 5 ft or 1524 mm.
        var vertical = new XYZ(gridPoint.X, gridPoint.Y, pipePoint.Z);
        double length = vertical.DistanceTo(pipePoint) * MmPerFoot;
        // A separation of 1 mm or less is treated as coinciding, before any line is built from the
        // two points.
        if (length <= 1.0)
        {
            return Result(DimensionWriteStatus.NoReference, detail: "The planned pipe and grid points coincide.");
        }

        var references = new ReferenceArray();
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.centerline"))
        {
            // The pipe centerline goes first and the grid second, so the dimension measures from
            // pipe to grid.
            references.Append(members.Centerline(pipe));
        }

        references.Append(gridReference);
        Dimension created;
        // Revit ApplicationExceptions from building the line or the dimension become RevitRejected
        // for this placement only; any other exception reaches Write and rolls back the run.
        try
        {
            var line = Line.CreateBound(pipePoint, vertical);
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.newDimension"))
            {
                created = type is null
                    ? document.Create.NewDimension(view, line, references)
                    : document.Create.NewDimension(view, line, references, type);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            return Result(DimensionWriteStatus.RevitRejected, detail: e.Message);
        }

        if (created is null)
        {
            return Result(DimensionWriteStatus.RevitRejected, detail: "Revit returned no dimension.");
        }

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.regenerate"))
        {
            // Regenerating brings the new dimension's geometry and value up to date before
            // validation reads them.
            document.Regenerate();
        }

        string? problem;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.validate"))
        {
            // Validation receives the pipe key, the grid element and the expected length in
            // millimetres; a non-null string describes the failure.
            problem = DimensionWriter.Validate(created, members.Key(placement.PipeId),
                DimensionTargetCapture.ElementOf(gridReference), length);
        }

        if (problem != null)
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.deleteInvalid"))
            {
                // The invalid dimension is deleted inside the same transaction, so a committed run
                // keeps only dimensions that passed validation.
                document.Delete(created.Id);
            }
            return Result(DimensionWriteStatus.ValidationFailed, detail: problem);
        }

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.pipeWrite.placeText"))
        {
            // Text is placed only after validation passes, using the planned footprint and whether
            // the text sits past the grid.
            DimensionWriter.PlaceText(created, frame, placement.Footprint, profile, font,
                placement.TextPastGrid);
        }

        // The created element id is returned here, and Write clears it again on a dry run.
        return Result(DimensionWriteStatus.Created, created.Id.GetIdValue());
    }
}
