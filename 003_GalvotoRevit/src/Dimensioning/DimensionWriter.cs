/*
 * Writes dimensions from planned member positions to grids into a Revit plan view, inside one
 * named transaction. Write sends each request either to the penetration writer or to the duct path
 * WriteOne, both driven by WriteBatch. WriteBatch reads the default dimension type and value sizes
 * before opening the transaction, walks each request's ranked candidates through WriteRequest, and
 * commits only when commit is asked for and at least one dimension was created. A duct attempt
 * lifts planned drawing points back into model feet, picks a face or centreline reference, creates
 * the dimension, regenerates and validates it against the plan, deletes failures, and then moves
 * the text.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Creates and validates Revit dimensions in one auditable transaction.
/// </summary>
internal static class DimensionWriter
{
    /// <summary>Largest difference between the measured and the planned value a dimension may show.</summary>
    public const double ValueToleranceMm = 2;

    /// <summary>The one length conversion Revit itself uses for its length unit.</summary>
    private const double MmPerFoot = 304.8;

    /// <summary>The transaction name declares every operation Galvoto created.</summary>
    internal static string TransactionName(IReadOnlyList<DimensionRequest> requests)
    {
        // A request counts as a penetration by its first member alone, so every request must carry
        // at least one member. A mixed list gets the combined name. An empty list leaves both
        // flags false and falls through to the ducts name.
        var hasPenos = requests.Any(static request => request.MembersInOrder[0] is PenoMember);
        var hasOthers = requests.Any(static request => request.MembersInOrder[0] is not PenoMember);
        // The guarded arm comes first because a plain true arm placed above it would also catch
        // the mixed case.
        return hasPenos switch
        {
            true when hasOthers => "Galvoto: Dimension ducts and penetrations to grids",
            true => "Galvoto: Dimension penetrations to grids",
            _ => "Galvoto: Dimension ducts to grids",
        };
    }

    /// <summary>The Revit type that will own the dimensions.</summary>
    internal static DimensionType? DefaultType(Document document) =>
        document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as
            DimensionType;

    /// <summary>
    /// Reads the drawing cap-height, leader gap and witness extension from the type Revit draws
    /// with; the neutral style when the document reports none.
    /// </summary>
    public static DimensionTextStyle TextStyle(Document document)
    {
        // Paper converts a type parameter from Revit feet to millimetres. It yields NaN when the
        // type or parameter is missing, has no value, or is negative. For example, a TEXT_SIZE of
        // 0.0078125 ft reads as 2.38125 mm.
        ArgumentNullException.ThrowIfNull(document);
        var type = DefaultType(document);
        double Paper(BuiltInParameter id)
        {
            var value = type?.get_Parameter(id);
            return value is { HasValue: true } && value.AsDouble() >= 0
                ? value.AsDouble() * MmPerFoot
                : double.NaN;
        }

        var height = Paper(BuiltInParameter.TEXT_SIZE);
        var offset = Paper(BuiltInParameter.DIM_TEXT_BELOW_OFFSET);
        var witness = Paper(BuiltInParameter.DIM_TICK_OVERHANG);
        // Written as !(height > 0) so that NaN and zero both select the fallback. With a usable
        // height, a missing offset takes the fallback gap and a missing witness extension becomes
        // 0.
        var resolved = !(height > 0)
            ? DimensionTextStyle.Fallback
            : new DimensionTextStyle(
                height,
                double.IsNaN(offset) ? DimensionTextStyle.Fallback.GapPaperMm : offset,
                double.IsNaN(witness) ? 0 : witness);
        // The suffix marks when the fallback style was used, which happens whenever the read
        // height was not positive.
        Logger.Info(
            $"DimensionWriter: type '{type?.Name ?? "none"}' text {resolved.SizePaperMm:0.##} mm, " +
            $"offset {resolved.GapPaperMm:0.##} mm, witness extension {resolved.WitnessExtensionPaperMm:0.##} mm" +
            (height > 0 ? string.Empty : " (fallback)") + ".");
        return resolved;
    }

    /// <summary>
    /// Writes every request in the view and keeps the transaction only when at least one
    /// dimension survived regeneration and validation.
    /// </summary>
    public static IReadOnlyList<DimensionWriteOutcome> Write(
        Document document,
        ViewPlan view,
        ViewCoordinateFrame frame,
        DimensionPlacementAttempts attempts,
        bool commit,
        bool lockCancelBeforeCommit,
        IReadOnlyDictionary<long, Reference> gridRefs,
        DimensionMemberSource members,
        DimensionValueSizes? values = null) =>
        WriteBatch(document, view, TransactionName(attempts.Requests), attempts, commit,
            lockCancelBeforeCommit, (type, font, request, candidate) =>
            request.MembersInOrder[0] is PenoMember penoMember
                ? PenoDimensionWriter.WriteOne(
                    document, view, frame, type, font, attempts.Profile, request, candidate,
                    gridRefs[request.Grid.ElementId])
                : WriteOne(
                    document, view, frame, type, font, attempts.Profile, request, candidate,
                    gridRefs[request.Grid.ElementId], members), values);

    /// <summary>
    /// The write transaction exactly as <see cref="Write"/> opens, fills and keeps or rolls back
    /// its envelope, routed per request through <paramref name="writeOne"/> between the setup and
    /// readback spans. It carries no duct knowledge of its own, so the sibling families build this
    /// transaction instead of copying the envelope.
    /// </summary>
    internal static IReadOnlyList<DimensionWriteOutcome> WriteBatch(
        Document document,
        View view,
        string transactionName,
        DimensionPlacementAttempts attempts,
        bool commit,
        bool lockCancelBeforeCommit,
        Func<DimensionType?, DimensionValueSizes, DimensionRequest, RankedDimensionCandidate, (DimensionWriteStatus, long?, string?, bool)> writeOne,
        DimensionValueSizes? values = null)
    {
        // Nulls are rejected before any Revit call, so a bad argument never leaves a transaction
        // open.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(attempts);
        var outcomes = new List<DimensionWriteOutcome>(attempts.Requests.Count);
        // An empty request list returns the empty outcome list before the type or font is read and
        // before any transaction is built.
        if (attempts.Requests.Count == 0)
        {
            return outcomes;
        }

        // Before the transaction opens: a read failure here must reach the caller,
        // not be swallowed as a rolled-back batch.
        DimensionType? type;
        DimensionValueSizes font;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.setup"))
        {
            type = DefaultType(document);
            // Sizes passed in by the caller skip the document read, so a batch can reuse sizes it
            // has already measured.
            font = values ?? DimensionValueSizes.Read(document, view);
        }
        // The transaction is created outside the outer try so that the finally block disposes it
        // on every path, including a failing Start.
        var transaction = new Transaction(document, transactionName);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            transaction.Start();
            try
            {
                // The progress step is sized to the request count, and ReportUnitDone below
                // advances it once per request, whatever the outcome.
                AutoTagLiveProgress.BeginStep(0, attempts.Requests.Count);
                foreach (var request in attempts.Requests)
                {
                    // A cancel request surfaces as an exception here, between requests. The catch
                    // below then rolls back every dimension already written in this batch.
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.request"))
                    {
                        outcomes.Add(WriteRequest(type, font, request, attempts, writeOne));
                    }

                    AutoTagLiveProgress.ReportUnitDone();
                    // The progress line is logged every 25 outcomes, and only when performance
                    // diagnostics are enabled, because counting Created outcomes scans the whole
                    // list.
                    if (AutoTagPerformanceDiagnosticsLogger.Enabled && outcomes.Count % 25 == 0)
                    {
                        AutoTagPerformanceDiagnosticsLogger.Write(
                            $"WRITE_PROGRESS {transactionName} requests={outcomes.Count}/{attempts.Requests.Count} " +
                            $"created={outcomes.Count(static o => o.Status == DimensionWriteStatus.Created)} " +
                            $"elapsedMs={stopwatch.ElapsedMilliseconds}");
                    }
                }

                // Attempts per outcome are its rejections plus one when it was created. An outcome
                // with two rejections followed by a success counts 3.
                AutoTagPerformanceDiagnosticsLogger.Write(
                    $"WRITE_LOOP_DONE {transactionName} requests={outcomes.Count} " +
                    $"created={outcomes.Count(static o => o.Status == DimensionWriteStatus.Created)} " +
                    $"attempts={outcomes.Sum(static o => o.Rejected.Count + (o.Status == DimensionWriteStatus.Created ? 1 : 0))} " +
                    $"elapsedMs={stopwatch.ElapsedMilliseconds}");
                // With commit false the batch always rolls back, even when dimensions were
                // created, so the run leaves the document unchanged.
                var shouldCommit = commit && outcomes.Any(static outcome =>
                    outcome.Status == DimensionWriteStatus.Created);
                if (shouldCommit)
                {
                    if (lockCancelBeforeCommit)
                    {
                        // When asked, the progress lock is taken before Commit starts, so the
                        // commit runs after the last cancel check.
                        AutoTagLiveProgress.LockForCommit();
                    }

                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.commit"))
                    {
                        transaction.Commit();
                    }
                }
                else
                {
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.rollback"))
                    {
                        transaction.RollBack();
                    }
                }

                AutoTagPerformanceDiagnosticsLogger.Write(
                    $"WRITE_BATCH_DONE {transactionName} kept={shouldCommit} elapsedMs={stopwatch.ElapsedMilliseconds}");
            }
            catch
            {
                // The guard skips RollBack when Start never succeeded or when a Commit or RollBack
                // already ended the transaction. The bare throw keeps the original exception.
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }
                throw;
            }

            // A rolled-back batch keeps its statuses, but its element ids point at dimensions that
            // no longer exist, so they are cleared.
            if (!commit)
            {
                outcomes = outcomes
                    .Select(static outcome => outcome with { DimensionId = null })
                    .ToList();
            }

            return outcomes;
        }
        finally
        {
            // Dispose runs after the return value is fixed and also on every exception path.
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Walks one request's ranked candidates, recording a rejection for each the view refuses and
    /// stopping at the first that is created or that may not be retried.
    /// </summary>
    private static DimensionWriteOutcome WriteRequest(
        DimensionType? type,
        DimensionValueSizes font,
        DimensionRequest request,
        DimensionPlacementAttempts attempts,
        Func<DimensionType?, DimensionValueSizes, DimensionRequest, RankedDimensionCandidate, (DimensionWriteStatus, long?, string?, bool)> writeOne,
        DimensionValueSizes? values = null)
    {
        // Rejections pile up in rank order and are returned with the outcome whether or not a
        // later candidate succeeds.
        var rejected = new List<DimensionRejectedAttempt>();
        foreach (var attempt in attempts.For(request.RequestId))
        {
            (DimensionWriteStatus, long?, string?, bool) result;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.attempt"))
            {
                // The delegate runs inside the open transaction. A created dimension stays in the
                // document, and failed ones are expected to be gone by the time it returns.
                result = writeOne(type, font, request, attempt.Candidate);
            }

            var (status, id, detail, retry) = result;
            // The first created candidate ends the walk. Accept records it against the request,
            // and the outcome carries its rank together with the earlier rejections.
            if (status == DimensionWriteStatus.Created)
            {
                attempts.Accept(request.RequestId, attempt.Candidate);
                return new DimensionWriteOutcome(
                    request.RequestId,
                    attempt.Candidate.MemberId,
                    request.Grid.ElementId,
                    status,
                    id,
                    detail,
                    attempt.Rank,
                    rejected);
            }

            rejected.Add(new DimensionRejectedAttempt(
                attempt.Rank, attempt.Candidate.MemberId, status, detail));
            Logger.Warn(
                $"DimensionWriter: {request.RequestId} rank {attempt.Rank} element " +
                $"{attempt.Candidate.MemberId} → datum {request.Grid.ElementId}: {status} {detail}");
            // A non-retryable failure, such as the member no longer being a straight duct, stops
            // the walk without trying lower-ranked candidates.
            if (!retry)
            {
                break;
            }
        }

        // The failed outcome takes its member, status and detail from the last rejection. This
        // needs For to have yielded at least one candidate, because the list is indexed from its
        // end.
        attempts.Abandon(request.RequestId);
        var last = rejected[^1];
        return new DimensionWriteOutcome(
            request.RequestId,
            last.MemberId,
            request.Grid.ElementId,
            last.Status,
            null,
            last.Detail,
            null,
            rejected);
    }

    /// <summary>One create-measure-regenerate-validate attempt for one request/candidate pair.</summary>
    /// <param name="gridReference">The datum's reference, resolved and vetted once by the
    /// batch rather than re-read from Revit on every attempt.</param>
    private static (DimensionWriteStatus Status, long? DimensionId, string? Detail, bool Retry)
        WriteOne(
            Document document,
            ViewPlan view,
            ViewCoordinateFrame frame,
            DimensionType? type,
            DimensionValueSizes font,
            DimensionSearchProfile profile,
            DimensionRequest request,
            RankedDimensionCandidate candidate,
            Reference gridReference,
            DimensionMemberSource members)
    {
        var gridId = request.Grid.ElementId;
        int dimensionableIndex;
        Element? duct;
        Line? axis;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.member"))
        {
            // The position of the candidate's member within the request's members selects which
            // member's face settings apply later. A candidate whose member is not in the request
            // gets -1 and is treated as missing.
            dimensionableIndex = request.MembersInOrder.ToList()
                .FindIndex(member => member.ElementId == candidate.MemberId);
            // Only ducts and straight fabrication parts qualify. Anything else, or a member the
            // source no longer returns, ends with NoReference and no retry.
            duct = dimensionableIndex < 0 ? null :
                members.Get(candidate.MemberId) is var element &&
                (element is Duct || element is FabricationPart part && part.IsAStraight()) ? element : null;
            axis = duct is null ? null : members.Axis(duct);
        }
        if (duct is null || axis is null)
        {
            return Result(DimensionWriteStatus.NoReference, null, "The duct or grid is no longer a straight element.", false);
        }

        var midpoint = axis.Evaluate(0.5, true);
        // The axis midpoint is converted from feet to millimetres to find the duct's depth in the
        // view. Both planned points are lifted back at that one depth.
        var depthMm = frame.GetViewDepthMm(new Point3D(midpoint.X * MmPerFoot, midpoint.Y * MmPerFoot, midpoint.Z * MmPerFoot));
        // Candidate points are drawing positions, lifted back into the model at the duct's
        // own view depth.
        XYZ ViewPoint(Point2D drawingMm)
        {
            var point = frame.UnprojectViewPointToModelMm(drawingMm, depthMm);
            return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, point.Z / MmPerFoot);
        }
        var referencePoint = ViewPoint(candidate.ReferencePointMm);
        var gridPoint = ViewPoint(candidate.GridPointMm);
        var direction = Flat(gridPoint - referencePoint);
        // Points that are 1 mm or less apart in plan give no usable direction, so the check runs
        // before Normalize. It stays retryable because another candidate may have other points.
        if (direction.GetLength() * MmPerFoot <= 1)
        {
            return Result(DimensionWriteStatus.NoReference, null, "The planned duct and grid points coincide.", true);
        }
        direction = direction.Normalize();

        // Face members are measured from their grid-facing face, all others from the centreline.
        Reference reference;
        // The face is looked up at the station where the planned reference point projects onto the
        // duct axis, looking along the direction toward the grid.
        if (DimensionReferenceTarget.UsesFace(request.MembersInOrder[dimensionableIndex]))
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.face"))
            {
                if (GridFacingFace(
                        duct, request.MembersInOrder[dimensionableIndex].FaceWidthMm,
                        members, view, axis.Project(referencePoint).XYZPoint, direction) is not { } face)
                {
                    return Result(DimensionWriteStatus.NoReference, null, "No grid-facing duct face at the planned station.", true);
                }

                reference = face;
            }
        }
        else
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.centerline"))
            {
                reference = members.Centerline(duct);
            }
        }

        // The duct reference goes first and the grid second. Validate later compares the two as an
        // unordered pair.
        var references = new ReferenceArray();
        references.Append(reference);
        references.Append(gridReference);
        // The planned value is the horizontal distance only. Points at (0,0) and (3,4) ft give 5
        // ft, which is 1524 mm.
        var plannedMm = Flat(gridPoint - referencePoint).GetLength() * MmPerFoot;
        Dimension dimension;
        try
        {
            // The grid end takes the reference point's Z, so the dimension line is horizontal at
            // the duct's height.
            var line = Line.CreateBound(referencePoint, new XYZ(gridPoint.X, gridPoint.Y, referencePoint.Z));
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.newDimension"))
            {
                // With no default type, the overload without a type leaves the choice of type to
                // Revit.
                dimension = type is null
                    ? document.Create.NewDimension(view, line, references)
                    : document.Create.NewDimension(view, line, references, type);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            // Revit's refusal is reported as retryable, so the next ranked candidate is still
            // tried.
            return Result(DimensionWriteStatus.RevitRejected, null, exception.Message, true);
        }

        if (dimension is null)
        {
            return Result(DimensionWriteStatus.RevitRejected, null, "Revit returned no dimension.", true);
        }

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.regenerate"))
        {
            // Regeneration comes first so that Value and References reflect the new dimension
            // before Validate reads them.
            document.Regenerate();
        }
        string? validation;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.validate"))
        {
            validation = Validate(
                dimension, members.Key(candidate.MemberId), DimensionTargetCapture.ElementOf(gridReference), plannedMm);
        }
        if (validation is not null)
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.deleteInvalid"))
            {
                // A dimension that fails validation is deleted inside the transaction, so a commit
                // keeps only validated dimensions.
                document.Delete(dimension.Id);
            }
            Logger.Warn($"DimensionWriter: {request.RequestId} element {candidate.MemberId} → grid {gridId}: {validation}");
            return Result(DimensionWriteStatus.ValidationFailed, null, validation, true);
        }

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.duct.placeText"))
        {
            // The leader is shown only when the candidate places the text beyond the grid.
            PlaceText(dimension, frame, DimensionFootprint.Of(candidate), profile, font,
                candidate.TextPastGrid);
        }
        return Result(DimensionWriteStatus.Created, dimension.Id.GetIdValue());
    }

    /// <summary>Rejects the wrong reference set, a non-positive value, or a moved distance.</summary>
    internal static string? Validate(
        Dimension dimension,
        ElementKey elementId,
        ElementKey gridId,
        double expectedMm)
    {
        // Both reference lists are sorted, so order does not matter. An extra, missing or
        // duplicated reference changes the sequence and fails the check.
        var actual = dimension.References
            .Cast<Reference>()
            .Select(DimensionTargetCapture.ElementOf)
            .OrderBy(static id => id)
            .ToArray();
        var expected = new[] { elementId, gridId }.OrderBy(static id => id).ToArray();
        if (!actual.SequenceEqual(expected))
        {
            return $"references [{string.Join(", ", actual)}], expected the measured element and grid only";
        }

        // A null value, such as a multi-segment dimension, or a zero value both fail.
        if (dimension.Value is not { } feet || feet <= 0)
        {
            return "has no positive value";
        }

        var measuredMm = feet * MmPerFoot;
        // A planned value of 1524 mm passes at 1525.5 mm, a difference of 1.5 within the 2 mm
        // tolerance, and fails at 1527 mm, a difference of 3.
        return Math.Abs(measuredMm - expectedMm) > ValueToleranceMm
            ? $"measures {measuredMm:0.#} mm, planned {expectedMm:0.#} mm"
            : null;
    }

    /// <summary>Moves only the clear text, preserving its centre while clamping both access axes.</summary>
    internal static void PlaceText(
        Dimension dimension,
        ViewCoordinateFrame frame,
        DimensionFootprint planned,
        DimensionSearchProfile profile,
        DimensionValueSizes font,
        bool showLeader = false)
    {
        // Text that Revit does not allow to move is left where Revit drew it, with the leader flag
        // unchanged.
        if (!dimension.IsTextPositionAdjustable())
        {
            return;
        }

        // Before the move: the move measures the drawn centreline, so leaders must be off for
        // the value to overlay it.
        dimension.HasLeader = showLeader;
        dimension.TextPosition = TextPosition(
            dimension.TextPosition, DimensionValueLength.Drawn(dimension), frame, planned, profile,
            font);
        // If moving the text changed the leader flag, the flag is set again. Should that reset
        // shift the text, it is put back where the move placed it.
        if (dimension.HasLeader != showLeader)
        {
            var held = dimension.TextPosition;
            dimension.HasLeader = showLeader;
            if (!dimension.TextPosition.IsAlmostEqualTo(held))
            {
                dimension.TextPosition = held;
            }
        }
    }

    /// <summary>Moves the text to its planned drawing position at the text's own view depth,
    /// warning when the drawn value is notably longer or shorter than the layout reserved.</summary>
    internal static XYZ TextPosition(
        XYZ original,
        string? text,
        ViewCoordinateFrame frame,
        DimensionFootprint planned,
        DimensionSearchProfile profile,
        DimensionValueSizes font)
    {
        // The depth is taken from the text's current position, so the new point stays in the same
        // view depth as the text.
        var depthMm = frame.GetViewDepthMm(new Point3D(
            original.X * MmPerFoot,
            original.Y * MmPerFoot,
            original.Z * MmPerFoot));
        var assumed = text is null ? null : font?.Ink(text);
        // Differences above 5% of the reserved length are only logged, never corrected. With 20 mm
        // reserved, a 21.5 mm value differs by 1.5, which is above 1.0, and warns.
        if (assumed is { } width && planned.TextLengthMm is { } reserved &&
            Math.Abs(width.WidthMm - reserved) > reserved * 0.05)
        {
            Logger.Warn(
                $"DimensionWriter: value '{text}' is {width.WidthMm:0} mm long; the layout reserved {reserved:0} mm.");
        }

        var drawingMm = DrawingSpaceObstacleProjection.ProjectModelFeet(original, frame);
        // The measured ink is used when the value text was read. Otherwise the profile's assumed
        // ink is used.
        var plannedMm = DimensionValueAnchor.TextPosition(
            planned, profile, drawingMm, assumed ?? DimensionValueInk.Assumed(profile));
        var point = frame.UnprojectViewPointToModelMm(plannedMm, depthMm);
        return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, point.Z / MmPerFoot);
    }

    /// <summary>The duct face that looks toward the grid and lies half the recorded width from
    /// the axis, within the value tolerance; none when no face does.</summary>
    private static Reference? GridFacingFace(
        Element duct,
        double faceWidthMm,
        DimensionMemberSource members,
        View view,
        XYZ axisPoint,
        XYZ toward)
    {
        // The recorded width in millimetres becomes half a width in feet, so 400 mm gives about
        // 0.656 ft. A zero, negative or NaN width finds no face.
        var halfWidth = faceWidthMm / MmPerFoot / 2;
        if (!(halfWidth > 0))
        {
            return null;
        }

        // Only faces whose normal lies within about 8 degrees of the grid direction are kept,
        // since the dot product must exceed 0.99. Each is probed on a point 10 ft toward the grid,
        // and the face whose plan distance from the axis is closest to half the width wins,
        // provided that difference is within 2 mm. With no face left, the default tuple carries a
        // null reference and the result is null.
        return members.Faces(duct, view)
            .Where(face => face.Normal.DotProduct(toward) > 0.99)
            .Select(face => (face.Reference, Coordinate: face.OnPlane(axisPoint + toward * 10)))
            .Where(static x => x.Coordinate is not null)
            .Select(x => (x.Reference, Offset: Math.Abs(Flat(x.Coordinate! - axisPoint).GetLength() - halfWidth)))
            .OrderBy(static x => x.Offset)
            .FirstOrDefault() is var (reference, offset) && reference is not null &&
                   offset * MmPerFoot <= ValueToleranceMm
            ? reference
            : null;
    }

    /// <summary>Drops the vertical component, leaving the horizontal plan direction.</summary>
    private static XYZ Flat(XYZ value) => new(value.X, value.Y, 0);

    /// <summary>Builds the unnamed tuple the dimension write path shares between its two shapes.</summary>
    internal static (DimensionWriteStatus Status, long? DimensionId, string? Detail, bool Retry) Result(
        DimensionWriteStatus status, long? id = null, string? detail = null, bool retry = true) =>
        (status, id, detail, retry);

}
