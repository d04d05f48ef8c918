/*
 * Measures how each planned tag will actually be drawn, so that later placement can size and align
 * tags. Inside one Revit transaction, labelled T1, it creates a raw tag for every candidate that
 * has a loaded tag type, a host reference and an anchor point, then commits. It then exports the
 * drawn footprints of those tags and of any reading-note probes in one pass, recovering tags the
 * export left out when no drawing frame exists. Each footprint becomes a MeasuredTagProfile keyed
 * by candidate id, with an orientation calibration for non-pipe tags. Candidates that fail along
 * the way become structured skips or missing-footprint entries, all returned together in a
 * TagMeasurementResult.
 */
using Autodesk.Revit.DB;
using System.Runtime.CompilerServices;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Pipeline.PipeLeaders;
using Galvoto.Revit.Runtime;
using TagOrientation = Galvoto.Compute.Placement.TagOrientation;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Holds no fields; each MeasureAndPlace call builds its own lookups, dictionaries and transaction,
/// and all helpers are static.
/// </summary>
public class TagMeasurementOrchestrator
{
    /// <summary>
    /// Throws InvalidOperationException when T1 cannot start or commit, and lets
    /// OperationCanceledException from the live progress escape. measureNativeLeaderBoxes only
    /// affects candidates on the orientation-calibration path, where it adds a leader box per
    /// measured candidate to NativeLeaderBoxes.
    /// </summary>
    public TagMeasurementResult MeasureAndPlace(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        PipelineModel model,
        RuntimeGalvotoSettings config,
        Document doc,
        View view,
        bool measureNativeLeaderBoxes = false)
    {
        // Human-readable skip lines; each entry is paired with one in skippedCandidates by
        // AddStructuredSkip, so the two lists stay the same length and order.
        var skippedReasons = new List<string>();
        var skippedCandidates = new List<TagMeasurementSkippedCandidate>();
        // Element midpoints from the pipeline model, used as raw tag anchors when the model has no
        // view placement geometry.
        var midpointLookup = Timed("measure.midpoint-lookup", () => BuildMidpointLookup(model));
        var rawTagRecords = new List<RawTagRecord>();

        // Inventory of every family/type the project exposes, keyed the same way the
        // rule bindings store them. The T1 transaction below activates the required
        // symbols and needs the same lookup.
        var symbolLookup = Timed("measure.symbol-lookup", () => BuildFamilySymbolLookup(doc));
        // One attempt per candidate id, holding either a complete tag family/type or an error; the
        // raw-tag loop reads it by candidate id.
        var resolvedTagAttempts = Timed("measure.resolve-attempts", () => BuildResolvedTagAttempts(candidates));

        // Prime the label text sizes of the pipe tag types the run will create.
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.label-text-prime"))
        {
            // Only pipe attempts whose tag family/type is found in the symbol lookup contribute an
            // ElementId; the rest map to null and are dropped by OfType.
            TagLabelTextSize.Prime(
                doc,
                resolvedTagAttempts.Values
                    .Where(attempt =>
                        attempt.ElementGroup == ElementGroup.Pipe &&
                        attempt.AttemptedTagFamilyName != null &&
                        attempt.AttemptedTagTypeName != null)
                    .Select(attempt => symbolLookup.TryGetValue(
                        (attempt.AttemptedTagFamilyName!, attempt.AttemptedTagTypeName!),
                        out var id)
                        ? id
                        : null)
                    .OfType<ElementId>());
        }

        // Collects reading-note types to probe during T1 and their measured sizes after the
        // export; it is also returned to the caller as ReadingNotes.
        var readingNoteMeasurement = new ReadingNoteMeasurement();

        // Caches the reading-note type per tag type so PipeCombDrawingWriter.ReadingNoteTypeId and
        // Prepare run only the first time a tag type is seen.
        var readingNoteTypeByTagType = new Dictionary<ElementId, ElementId>();
        var readingNoteByCandidate = new Dictionary<string, ElementId>();
        var readingNoteSizeByCandidate = new Dictionary<string, ReadingNoteSizeMm>();
        // Minimum arrow leg length in millimetres, filled only for candidates whose tag type has
        // an arrowhead tick size above zero.
        var arrowMinimumByCandidate = new Dictionary<string, double>();
        // Tick size in feet per tag type, including zero for types without an arrowhead, so each
        // tag type is read from the document only once.
        var arrowheadTickSizeByTagType = new Dictionary<ElementId, double>();

        var transaction = new Transaction(doc, "Galvoto: Tag Measurement (T1)");

        try
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.t1-start"))
            {
                // Failing to start is fatal: nothing below can create tags without an open
                // transaction.
                if (transaction.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException("Could not start Revit tag measurement (T1).");
                }
            }

            // Activation runs inside T1 because it changes the document; failures come back keyed
            // by candidate id and turn into skips in the loop below.
            var activationFailures = Timed(
                "measure.activate-symbols",
                () => ActivateRequiredSymbols(resolvedTagAttempts.Values, symbolLookup, doc));
            // Rebuild the lookup after activation before any further symbol
            // resolution in this run.
            symbolLookup = Timed("measure.symbol-lookup", () => BuildFamilySymbolLookup(doc));

            AutoTagLiveProgress.BeginRawTagCreation(candidates.Count);
            using (var createRawTags = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
                "measure.raw-tags.loop"))
            {
                // Checks for each candidate run in a fixed order and the first failing one decides
                // the skip reason: rule error, activation failure, incomplete group/family/type,
                // tag type not loaded, host missing, anchor missing, then creation failure.
                foreach (var candidate in candidates)
                {
                    // Cancellation inside the loop rolls T1 back first, so partly created raw tags
                    // are discarded rather than committed.
                    ThrowIfCancelRequestedRollingBack(transaction);
                    AutoTagLiveProgress.ReportUnitDone();
                    // The attempts were built from the same candidate list, so the key is present;
                    // candidates sharing an id all read the last attempt built for that id.
                    var tagResolution = resolvedTagAttempts[candidate.Id];

                    if (tagResolution.Error != null)
                    {
                        AddStructuredSkip(skippedReasons, skippedCandidates, tagResolution, tagResolution.Error, TaggingReviewReasons.NoTagTypeChosen);
                        continue;
                    }

                    if (activationFailures.TryGetValue(candidate.Id, out var activationError))
                    {
                        AddStructuredSkip(skippedReasons, skippedCandidates, tagResolution, activationError,
                            TaggingReviewReasons.TagTypeNotActivated(tagResolution.AttemptedTagFamilyName, tagResolution.AttemptedTagTypeName));
                        continue;
                    }

                    // Guards the nullable fields that the symbol lookup and later steps
                    // dereference.
                    if (!tagResolution.ElementGroup.HasValue
                        || tagResolution.AttemptedTagFamilyName == null
                        || tagResolution.AttemptedTagTypeName == null)
                    {
                        AddStructuredSkip(
                            skippedReasons,
                            skippedCandidates,
                            tagResolution,
                            "tag rule resolved without complete group/family/type context.",
                            TaggingReviewReasons.NoTagTypeChosen);
                        continue;
                    }

                    // Looks up the rebuilt lookup, so a symbol activated above is found under its
                    // current ElementId.
                    if (!symbolLookup.TryGetValue(
                            (tagResolution.AttemptedTagFamilyName, tagResolution.AttemptedTagTypeName),
                            out var tagTypeId))
                    {
                        AddStructuredSkip(
                            skippedReasons,
                            skippedCandidates,
                            tagResolution,
                            $"tag family '{tagResolution.AttemptedTagFamilyName}' type '{tagResolution.AttemptedTagTypeName}' not loaded in project",
                            TaggingReviewReasons.TagTypeNotLoaded(tagResolution.AttemptedTagFamilyName, tagResolution.AttemptedTagTypeName));
                        continue;
                    }

                    Reference? hostReference = null;
                    // Timed needs a return value, so the lambda assigns hostReference and returns
                    // it; a null result means the host element no longer resolves in the document.
                    Timed("measure.raw-tags.host-guard",
                        () => hostReference = RevitElementKeyResolver.TryResolveReference(doc, candidate.ElementId));
                    if (hostReference == null)
                    {
                        AddStructuredSkip(
                            skippedReasons,
                            skippedCandidates,
                            tagResolution,
                            $"host element {candidate.ElementId} not found in document.",
                            TaggingReviewReasons.ElementChangedDuringRun);
                        continue;
                    }

                    // With no view placement geometry the anchor is the model midpoint, falling
                    // back to the host's bounding-box centre in this view; otherwise
                    // ViewTagAnchorResolver derives it from the per-view geometry.
                    var rawTagPosition = Timed("measure.raw-tags.anchor", () =>
                    {
                        var geometry = model.ViewPlacementGeometry;
                        return geometry is null
                            ? GetRawPosition(candidate.ElementId, midpointLookup, doc, view)
                            : ViewTagAnchorResolver.ResolveModelAnchor(candidate.ElementId, geometry);
                    });
                    if (rawTagPosition == null)
                    {
                        // Distinguishes an element lying outside the view from one whose shape
                        // could not be read, so the review reason shown to the user differs.
                        var (anchorReason, reviewReason) = DescribeMissingAnchor(model, candidate.ElementId);
                        AddStructuredSkip(skippedReasons, skippedCandidates, tagResolution, anchorReason, reviewReason);
                        continue;
                    }

                    // Pipe tags are created horizontal; every other tag follows the
                    // model direction and has its rotation calibrated from the
                    // measured footprint.
                    var attemptOrientationCalibration =
                        candidate.ElementGroup != ElementGroup.Pipe;
                    // Only the orientation matters here; the tag head position is the anchor, and
                    // calibration later corrects the rotation measured on the drawn footprint.
                    var rawOrientation = attemptOrientationCalibration ? TagOrientation.AnyModelDirection : TagOrientation.Horizontal;
                    bool createdRawTag;
                    long? createdTagElementId;
                    string? createError;
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.raw-tags.create"))
                    {
                        createdRawTag = TryCreateRawTag(
                            doc, view, tagTypeId, hostReference, rawTagPosition,
                            rawOrientation, out createdTagElementId, out createError);
                    }
                    // A tag counts as created only when creation succeeded and returned an id;
                    // either failing falls through to the TagNotCreated skip.
                    if (createdRawTag && createdTagElementId.HasValue)
                    {
                        if (candidate.ElementGroup == ElementGroup.Pipe)
                        {
                            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.raw-tags.pipe-extras"))
                            {
                                // Reading notes are measured only under the one-leader-per-group
                                // convention; other conventions leave readingNoteByCandidate
                                // without this candidate.
                                if (model.PipeLeaderConvention == PipeLeaderConvention.OneLeaderPerGroup)
                                {
                                    if (!readingNoteTypeByTagType.TryGetValue(tagTypeId, out var readingNoteTypeId))
                                    {
                                        readingNoteTypeId = PipeCombDrawingWriter.ReadingNoteTypeId(doc, tagTypeId);
                                        // Prepare runs inside T1, before the commit, so whatever
                                        // it adds to the document for measuring is drawn in the
                                        // same export pass as the raw tags.
                                        readingNoteMeasurement.Prepare(doc, view, readingNoteTypeId);
                                        readingNoteTypeByTagType[tagTypeId] = readingNoteTypeId;
                                    }
                                    readingNoteByCandidate[candidate.Id] = readingNoteTypeId;
                                }
                            }
                        }

                        if (!arrowheadTickSizeByTagType.TryGetValue(tagTypeId, out var tickSizeFeet))
                        {
                            // The arrowhead is read from the tag type's LEADER_ARROWHEAD
                            // parameter; a missing parameter, null or invalid id leaves arrowhead
                            // null and the tick size at zero.
                            var arrowheadId = doc.GetElement(tagTypeId)
                                ?.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD)
                                ?.AsElementId();
                            var arrowhead = arrowheadId is not null
                                && arrowheadId != ElementId.InvalidElementId
                                    ? doc.GetElement(arrowheadId)
                                    : null;
                            tickSizeFeet = arrowhead?.get_Parameter(BuiltInParameter.ARROW_SIZE)?.AsDouble() ?? 0d;
                            arrowheadTickSizeByTagType[tagTypeId] = tickSizeFeet;
                        }
                        if (tickSizeFeet > 0d)
                        {
                            // Converts the tick size from feet to millimetres (304.8 mm per foot),
                            // adds 1 mm and scales by the view scale. For example, a 0.01 ft tick
                            // in a 1:100 view gives (3.048 + 1) × 100 = 404.8.
                            arrowMinimumByCandidate[candidate.Id] =
                                (tickSizeFeet * 304.8 + 1d) * view.Scale;
                        }

                        // Only successfully created tags get a record; the flag tells the profile
                        // loop whether to run orientation calibration.
                        rawTagRecords.Add(new RawTagRecord(
                            candidate,
                            createdTagElementId.Value,
                            tagResolution.AttemptedTagFamilyName,
                            tagResolution.AttemptedTagTypeName,
                            attemptOrientationCalibration));
                    }
                    else
                    {
                        AddStructuredSkip(
                            skippedReasons,
                            skippedCandidates,
                            tagResolution,
                            createError ?? "raw tag creation failed without an error message.",
                            TaggingReviewReasons.TagNotCreated);
                    }
                }
            }

            // Last cancellation point that can still roll back T1; after the commit the raw tags
            // exist in the document and plain ThrowIfCancelRequested is used instead.
            ThrowIfCancelRequestedRollingBack(transaction);
            AutoTagLiveProgress.BeginRawTagCommit();
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.t1-commit"))
            {
                // The commit is required before the export, which measures the committed raw tags
                // and probes.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Revit tag measurement (T1) did not commit.");
                }
            }

            AutoTagLiveProgress.ThrowIfCancelRequested();

            // All maps below are keyed by candidate id except the measurement results, which are
            // keyed by the raw tag's ElementId.
            var measuredSizes = new Dictionary<string, MeasuredTagProfile>();
            var measuredNativeLeaderBoxes = new Dictionary<string, Rect2D>();
            var readingFrameSizes = new Dictionary<string, TagSize>();
            var renderedTagTexts = new Dictionary<string, string>();
            var unreadableTextCandidateIds = new HashSet<string>();
            var missingFootprintCandidateIds = new HashSet<string>();
            var missingFootprintReasons = new Dictionary<string, string>();
            var unresolvedRenderedTagCandidateIds = new HashSet<string>();

            // Record ids are stored as long values and converted back here; reading-note probe ids
            // are appended so one export pass measures tags and probes together.
            var rawTagIds = rawTagRecords.Select(record => record.RawTagElementId.CreateElementId()).ToList();
            var measuredIds = rawTagIds.Concat(readingNoteMeasurement.ProbeIds).ToList();
            // The view frame, when the provider built one. Without it every point
            // here resolves through the view's right and up axes.
            var viewFrame = model.ViewPlacementGeometry?.Context.CoordinateFrame;
            // View markers are only collected when the settings ask to avoid them.
            var viewMarkerElementIds = config.GlobalSettings.AvoidViewMarkers
                ? ViewAnnotationFootprintExporter.CollectMarkerIds(doc, view)
                : [];

            // The marker context is created even when empty, but it is passed to the export only
            // when markers were collected.
            var markerHeadContext = new ViewMarkerHeadFootprintExporter.MultiMarkerHeadExportContext(viewMarkerElementIds, null, viewFrame);

            var textNodeDiagnostics = new Dictionary<ElementId, List<string>>();
            // Records every text node the export visits per element, so a tag that yields no
            // footprint can be traced with the texts, sizes and transforms seen for it.
            var traceTextNode = new Action<ElementId, TextNode, Transform>((id, node, transform) =>
            {
                if (!textNodeDiagnostics.TryGetValue(id, out var rows))
                {
                    textNodeDiagnostics[id] = rows = new List<string>();
                }
                rows.Add(FormattableString.Invariant(
                    $"text='{node.Text}' width={node.Width:R} height={node.Height:R} fontHeight={node.FontHeight:R} font='{node.FontName}' position={node.Position} base={node.BaseDirection} up={node.UpDirection}; instanceOrigin={transform.Origin} instanceX={transform.BasisX} instanceY={transform.BasisY} transformedPosition={transform.OfPoint(node.Position)}"));
            });
            var measurementResult = new TagFootprintMeasurementExporter(traceTextNode)
                .Measure(doc, view, measuredIds, new TemporaryTagMeasurementProgress(),
                    viewFrame, viewMarkerElementIds.Count > 0 ? markerHeadContext : null, true);
            // Copied into a mutable dictionary because the off-crop retry merges recovered
            // measurements into it and the reading-note completion reads from it.
            var measurements = measurementResult.Measurements.ToDictionary(pair => pair.Key, pair => pair.Value);
            AutoTagLiveProgress.ThrowIfCancelRequested();

            // Marker obstacles are built from the same marker ids and context as the export, so an
            // empty id list yields whatever BuildMarkerObstacles returns for no markers.
            var markerObstacles = ViewAnnotationFootprintExporter.BuildMarkerObstacles(
                view, viewMarkerElementIds, markerHeadContext, viewFrame);

            // Without a drawing frame, tags the export omitted are moved into the
            // view, re-measured and merged into the measurements.
            var movedTagHeads = viewFrame is null
                ? Timed("measure.off-crop-retry", () => MeasureTagsOmittedByCrop(doc, view, rawTagIds, measurements))
                : new Dictionary<ElementId, XYZ>();
            AutoTagLiveProgress.ThrowIfCancelRequested();

            // Completion reads the probe measurements from the merged dictionary, so it must run
            // after the off-crop retry.
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.reading-notes-complete"))
            {
                readingNoteMeasurement.Complete(view, measurements);
            }
            // Each candidate gets the size of its reading-note type, so candidates sharing a tag
            // type share one measured size.
            foreach (var pair in readingNoteByCandidate)
            {
                readingNoteSizeByCandidate[pair.Key] = readingNoteMeasurement.Size(pair.Value);
            }

            AutoTagLiveProgress.BeginTagMeasurement(rawTagRecords.Count);
            using (var profiles = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
                "measure.profiles.loop"))
            {
                foreach (var record in rawTagRecords)
                {
                    // Cancellation here needs no rollback because T1 has already committed.
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    AutoTagLiveProgress.ReportUnitDone();
                    IndependentTag? measuredTag;
                    bool guarded;
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.profiles.tag-guard"))
                    {
                        guarded = RevitApiObjectGuard.TryGetValidElement<IndependentTag>(doc, record.RawTagElementId, out measuredTag);
                    }

                    // A raw tag that is no longer a valid IndependentTag is dropped without a skip
                    // or missing-footprint entry, so the candidate simply has no measured size.
                    if (!guarded)
                    {
                        continue;
                    }

                    var renderedTagElementId = record.RawTagElementId.CreateElementId();
                    // Rendered text is read from the measurement result itself, not the merged
                    // dictionary, so tags recovered by the off-crop retry have no rendered text
                    // here and are counted as unreadable.
                    var renderedTag = measurementResult.RenderedTextValues.TryGetValue(
                        renderedTagElementId, out var renderedRows)
                        ? RenderedTagText.Join(renderedRows)
                        : null;
                    if (renderedTag is not null)
                    {
                        renderedTagTexts[record.Candidate.Id] = renderedTag;
                    }
                    else
                    {
                        // Unreadable text does not stop measurement; it is only counted and traced
                        // after the loop.
                        unreadableTextCandidateIds.Add(record.Candidate.Id);
                    }

                    if (!measurements.TryGetValue(renderedTagElementId, out var preciseMeasurement))
                    {
                        missingFootprintCandidateIds.Add(record.Candidate.Id);
                        // Attaches the text-node rows collected for this tag, or a marker saying
                        // the export never reported a text node for it.
                        var skipReasonDetail = textNodeDiagnostics.TryGetValue(renderedTagElementId, out var skipDetailRows)
                            ? "; " + string.Join("; ", skipDetailRows)
                            : "; no TextNode callbacks";
                        missingFootprintReasons[record.Candidate.Id] =
                            "export returned no footprint" + skipReasonDetail;
                        continue;
                    }

                    // Checked before the footprint checks so a tag missing its values becomes a
                    // MissingValues skip rather than a missing footprint.
                    if (UnresolvedTagText.ShouldSuppress(
                            preciseMeasurement.ExportedTextValues,
                            record.Candidate.TagBinding.AllowIncompleteTag))
                    {
                        // Tags whose rendered text lacks its values are skipped
                        // unless the binding allows incomplete tags.
                        unresolvedRenderedTagCandidateIds.Add(record.Candidate.Id);
                        AddStructuredSkip(
                            skippedReasons,
                            skippedCandidates,
                            record.Candidate,
                            record.AttemptedTagFamilyName,
                            record.AttemptedTagTypeName,
                            TaggingReviewReasons.MissingValues.Message,
                            TaggingReviewReasons.MissingValues);
                        continue;
                    }

                    var hasDrawingFrame = viewFrame is not null;
                    // With a drawing frame the profile is built from exact visual points, so a
                    // measurement without them cannot be used.
                    if (hasDrawingFrame && preciseMeasurement.ExactVisualPoints.Count == 0)
                    {
                        missingFootprintCandidateIds.Add(record.Candidate.Id);
                        missingFootprintReasons[record.Candidate.Id] = "no exact visual points in drawing space";
                        continue;
                    }

                    // With a drawing frame the exact visual bounds are already in drawing space;
                    // without it the export's own bounds are used and later projected onto the
                    // view axes.
                    var bounds = ToMeasuredTagBoundsMm(hasDrawingFrame
                        ? preciseMeasurement.ExactVisualBounds
                        : preciseMeasurement.Bounds);
                    // Rejects footprints under 0.1 mm in either direction; for example a 12.00 ×
                    // 0.05 mm footprint is recorded as implausible.
                    if (bounds.Width < 0.1 || bounds.Height < 0.1)
                    {
                        missingFootprintCandidateIds.Add(record.Candidate.Id);
                        missingFootprintReasons[record.Candidate.Id] =
                            $"implausible footprint {bounds.Width:F2}x{bounds.Height:F2} mm";
                        continue;
                    }

                    // A tag moved by the off-crop retry uses the head position it was measured at;
                    // other tags read their current head. Moved heads only exist without a drawing
                    // frame, where projection keeps the model X and Y in millimetres.
                    var tagHeadPositionMm = ProjectTagHeadForMeasurement(
                        movedTagHeads.TryGetValue(renderedTagElementId, out var movedTagHead)
                            ? movedTagHead
                            : Timed("measure.profiles.tag-head", () => measuredTag!.TagHeadPosition),
                        viewFrame);

                    // Calibrated candidates store a profile with a rotation correction and never
                    // reach the reading-frame size below.
                    if (record.AttemptedOrientationCalibration)
                    {
                        bool calibrated;
                        MeasuredTagProfile calibratedProfile;
                        string? calibrationFailure;
                        Rect2D? calibratedLeaderBox;
                        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.profiles.calibrate"))
                        {
                            // allowIncompleteTag doubles as permission for the zero-rotation
                            // fallback of the calibration resolver.
                            calibrated = TryBuildOrientationCalibratedMeasuredProfile(
                                measuredTag!,
                                preciseMeasurement,
                                tagHeadPositionMm,
                                view,
                                viewFrame,
                                record.Candidate.TagBinding.AllowIncompleteTag,
                                measureNativeLeaderBoxes,
                                out calibratedProfile,
                                out calibrationFailure,
                                out calibratedLeaderBox);
                        }

                        if (!calibrated)
                        {
                            missingFootprintCandidateIds.Add(record.Candidate.Id);
                            missingFootprintReasons[record.Candidate.Id] =
                                $"orientation calibration failed: {calibrationFailure}";
                            continue;
                        }

                        if (measureNativeLeaderBoxes)
                        {
                            // When leader boxes are requested, a calibrated profile without one is
                            // treated as a broken contract and ends the whole run.
                            if (calibratedLeaderBox is not { } leaderBox)
                            {
                                throw new InvalidOperationException(
                                    "A calibrated profile must come with a leader box when one is requested.");
                            }
                            measuredNativeLeaderBoxes[record.Candidate.Id] = leaderBox;
                        }
                        measuredSizes[record.Candidate.Id] = calibratedProfile;
                        continue;
                    }

                    // Uncalibrated path: the bounds centre is the tag centre, rotation correction
                    // is zero and the reading axis is fixed to the view's horizontal.
                    var boundsCenter = new Point2D(
                        (bounds.MinX + bounds.MaxX) / 2d,
                        (bounds.MinY + bounds.MaxY) / 2d);
                    // Reading-frame size uses exact visual bounds with a drawing frame and the
                    // export's visual bounds without one, which may differ from the body bounds
                    // above.
                    var visualBounds = ToMeasuredTagBoundsMm(hasDrawingFrame
                        ? preciseMeasurement.ExactVisualBounds
                        : preciseMeasurement.VisualBounds);
                    var centerToAnchorOffset = BuildMeasuredTagCenterToAnchorOffset(
                        tagHeadPositionMm,
                        boundsCenter,
                        view,
                        hasDrawingFrame);
                    var readingAxis = new Vector2D(1d, 0d);
                    // Without a drawing frame the centre is projected onto the view axes so it
                    // lies in the same space as the drawn outline points.
                    var drawnOutline = DrawnLeaderOutline.Resolve(
                        ToPointsMm(preciseMeasurement.DrawnLeaderOutlineVisualPoints),
                        hasDrawingFrame ? boundsCenter : ProjectModelPointOntoViewAxes(boundsCenter, view),
                        readingAxis);
                    var textInsets = LeaderOutlineInsets.Resolve(
                        ToPointsMm(preciseMeasurement.StaticTextVisualPoints),
                        ToPointsMm(preciseMeasurement.LeaderOutlineVisualPoints),
                        readingAxis);
                    // When an outline is found its centre takes precedence in the leader attach
                    // offset; otherwise the offset falls back to the tag's bounding box.
                    Vector2D? drawnOutlineCenter = drawnOutline is { } outline
                        ? DrawnLeaderOutline.CenterInView(outline, readingAxis)
                        : null;
                    measuredSizes[record.Candidate.Id] = new MeasuredTagProfile(
                        new TagSize(bounds.Width, bounds.Height),
                        0d,
                        centerToAnchorOffset,
                        BuildMeasuredTagCenterToLeaderAttachOffset(
                            measuredTag!,
                            centerToAnchorOffset,
                            drawnOutlineCenter,
                            textInsets.CenterShiftInView(readingAxis),
                            view,
                            viewFrame,
                            out _));
                    readingFrameSizes[record.Candidate.Id] = new TagSize(visualBounds.Width, visualBounds.Height);
                }
            }

            // Only the first 20 ids are written to keep the checkpoint short.
            if (unreadableTextCandidateIds.Count > 0)
            {
                Trail.Checkpoint(
                    "Measure.UnreadableText",
                    $"count={unreadableTextCandidateIds.Count} ids={string.Join(",", unreadableTextCandidateIds.Take(20))}");
            }

            if (missingFootprintCandidateIds.Count > 0)
            {
                TraceMissingFootprints(doc, view, rawTagRecords, missingFootprintReasons);
            }

            // Every map here is keyed by candidate id; candidates missing from measuredSizes were
            // skipped, dropped or left without a footprint.
            var measuredSizeMap = new TagSizeMap(measuredSizes)
            {
                TagTexts = renderedTagTexts,
                ReadingFrameSizes = readingFrameSizes,
                NativeLeaderBoxes = measuredNativeLeaderBoxes,
                ReadingNoteSizes = readingNoteSizeByCandidate,
                MinimumArrowLegsMm = arrowMinimumByCandidate
            };

            return new TagMeasurementResult
            {
                TagSizes = measuredSizeMap,
                ReadingNotes = readingNoteMeasurement,
                RawTagRecords = rawTagRecords,
                SkippedReasons = skippedReasons,
                SkippedCandidates = skippedCandidates,
                MarkerObstacles = markerObstacles,
                MissingFootprintCandidateIds = ReadOnlySetHelper.Create(missingFootprintCandidateIds),
                MissingFootprintReasons = missingFootprintReasons,
                UnresolvedRenderedTagCandidateIds = ReadOnlySetHelper.Create(unresolvedRenderedTagCandidateIds)
            };
        }
        finally
        {
            // Disposal runs on every exit path, including exceptions thrown while T1 is still
            // open.
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Traces the view state and, per tag family/type, the category, hidden state and
    /// first reason of the tags that produced no usable footprint.
    /// </summary>
    private static void TraceMissingFootprints(
        Document doc,
        View view,
        IReadOnlyList<RawTagRecord> rawTagRecords,
        IReadOnlyDictionary<string, string> missingFootprintReasons)
    {
        // Any failure while gathering diagnostics is logged as a note and swallowed, so tracing
        // can never abort a measurement that otherwise succeeded.
        try
        {
            // Writes "none" when the view has no template and "unresolved" when its template id no
            // longer resolves to an element.
            var templateName = view.ViewTemplateId == ElementId.InvalidElementId
                ? "none"
                : doc.GetElement(view.ViewTemplateId)?.Name ?? "unresolved";
            Trail.Checkpoint(
                "Measure.MissingFootprint.View",
                string.Concat(
                    $"count={missingFootprintReasons.Count} view={view.Id.GetIdValue()} template='{templateName}'" +
                    $" annotationsHidden={view.AreAnnotationCategoriesHidden} tempHideIsolate={view.IsTemporaryHideIsolateActive()}" +
                    $" filters={view.GetFilters().Count} cropActive={view.CropBoxActive}"));

            // One trace line per (family, type) group keeps the log scannable.
            var groups = rawTagRecords
                .Where(record => missingFootprintReasons.ContainsKey(record.Candidate.Id))
                .GroupBy(record => (record.AttemptedTagFamilyName, record.AttemptedTagTypeName));
            foreach (var group in groups)
            {
                var tags = group
                    .Select(record => doc.GetElement(record.RawTagElementId.CreateElementId()))
                    .ToList();
                // The category is taken from the first tag in the group that still exists and has
                // one; if none does, categoryHidden is "unknown".
                var firstTag = tags.FirstOrDefault(tag => tag?.Category is not null);
                var category = firstTag?.Category;
                // "n/a" marks categories the view does not allow to be hidden, where
                // GetCategoryHidden is not asked.
                var categoryHidden = category is null
                    ? "unknown"
                    : view.CanCategoryBeHidden(category.Id)
                        ? view.GetCategoryHidden(category.Id).ToString()
                        : "n/a";
                // Only the first record's reason is shown, cut to 300 characters plus "..." when
                // longer; "gone" counts group tags that no longer resolve.
                var firstReason = missingFootprintReasons[group.First().Candidate.Id];
                Trail.Checkpoint(
                    "Measure.MissingFootprint",
                    string.Concat(
                        $"family='{group.Key.AttemptedTagFamilyName}' type='{group.Key.AttemptedTagTypeName}'" +
                        $" count={group.Count()} category='{category?.Name}' categoryHidden={categoryHidden}" +
                        $" elementHidden={tags.Count(tag => tag is not null && tag.IsHidden(view))} gone={tags.Count(tag => tag is null)}" +
                        $" reason='{(firstReason.Length > 300 ? firstReason[..300] + "..." : firstReason)}'" +
                        $" ids={string.Join(",", group.Take(10).Select(record => record.Candidate.Id))}"));
            }
        }
        catch (Exception ex)
        {
            Trail.Note(
                "Measure.MissingFootprint",
                $"diagnostics failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the work inside a named timing scope; the scope closes even when the work throws, and
    /// the result passes through unchanged.
    /// </summary>
    private static T Timed<T>(string name, Func<T> work)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming(name);
        return work();
    }

    /// <param name="openTransaction">The live transaction to roll back before
    /// propagating a cancellation, or null.</param>
    private static void ThrowIfCancelRequestedRollingBack(
        Transaction? openTransaction)
    {
        // Only cancellation is intercepted; the rollback happens before the rethrow, which keeps
        // the original exception and stack.
        try
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
        }
        catch (OperationCanceledException)
        {
            RevitTransactionSafety.TryRollBack(openTransaction);
            throw;
        }
    }

    /// <summary>
    /// Moves the tags the export omitted to the view's annotation probe point,
    /// regenerates once, re-measures those that are now drawn and merges the results
    /// into <paramref name="measurements"/>. Returns the moved tag head positions of
    /// the recovered tags; the transaction is always rolled back.
    /// </summary>
    private static IReadOnlyDictionary<ElementId, XYZ> MeasureTagsOmittedByCrop(
        Document doc,
        View view,
        IReadOnlyList<ElementId> rawTagIds,
        Dictionary<ElementId, TagFootprintMeasurement> measurements)
    {
        var moved = new Dictionary<ElementId, XYZ>();
        // Omitted means absent from the measurements after the first export; tags that were
        // measured are left untouched.
        var omitted = rawTagIds.Where(id => !measurements.ContainsKey(id)).ToList();
        if (omitted.Count == 0)
        {
            return moved;
        }

        // One probe point serves every omitted tag, so all of them are moved onto the same X and
        // Y.
        var movableProbe = ViewCropExtractor.GetAnnotationProbePoint(view);

        using var movedTagTransaction = new Transaction(doc, "Galvoto: Off-crop tag measurement");
        movedTagTransaction.Start();
        try
        {
            foreach (var tagId in omitted)
            {
                if (!RevitApiObjectGuard.TryGetValidElement<IndependentTag>(doc, tagId, out var tag))
                {
                    continue;
                }

                var oldTagHead = tag.TagHeadPosition;
                // Only X and Y move to the probe point; the tag keeps its own Z.
                var newTagHead = new XYZ(movableProbe.X, movableProbe.Y, oldTagHead.Z);
                tag.TagHeadPosition = newTagHead;
                // Tags that are no longer valid are skipped and never enter moved.
                moved[tagId] = newTagHead;
            }

            // Returning inside try still runs the rollback in finally.
            if (moved.Count == 0)
            {
                return moved;
            }

            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.off-crop-retry.regenerate"))
            {
                // Regeneration makes the new head positions take effect before bounding boxes are
                // read and the export runs.
                doc.Regenerate();
            }

            // Only tags that now have a bounding box in the view are exported, avoiding a second
            // export of tags that still are not drawn.
            var moveMeasurable = moved.Keys
                .Where(id => doc.GetElement(id)?.get_BoundingBox(view) is not null)
                .ToList();
            IReadOnlyDictionary<ElementId, TagFootprintMeasurement> recovered = moveMeasurable.Count > 0
                ? new TagFootprintMeasurementExporter()
                    .Measure(doc, view, moveMeasurable, new TemporaryTagMeasurementProgress(), null, null, false)
                    .Measurements
                : new Dictionary<ElementId, TagFootprintMeasurement>();

            foreach (var pair in recovered)
            {
                // Recovered entries overwrite by tag id, which is safe here since all of them were
                // absent before.
                measurements[pair.Key] = pair.Value;
            }

            AutoTagPerformanceDiagnosticsLogger.Write(
                FormattableString.Invariant(
                    $"OFF_CROP_RETRY omitted={omitted.Count} moved={moved.Count} drawn={moveMeasurable.Count} recovered={recovered.Count}"));
            PlacementTraceLogger.Write(
                FormattableString.Invariant(
                    $"OFF_CROP_TAG_REMEASURE omitted={omitted.Count} moved={moved.Count} recovered={recovered.Count}"));

            // Drops heads of tags that were moved but not recovered, so the caller only replaces
            // the head position of tags actually measured at the probe point.
            foreach (var id in moved.Keys.Where(id => !recovered.ContainsKey(id)).ToList())
            {
                moved.Remove(id);
            }

            return moved;
        }
        finally
        {
            // Rolling back undoes the moves in the document; the measurements and head positions
            // survive only in the returned and merged dictionaries.
            RevitTransactionSafety.TryRollBack(movedTagTransaction);
        }
    }

    private static MeasuredTagBoundsMm ToMeasuredTagBoundsMm(TagFootprintBounds2D bounds)
    {
        // Converts each edge separately, so width and height are in millimetres as MaxX − MinX and
        // MaxY − MinY.
        return new MeasuredTagBoundsMm(
            MinX: RevitUnitConverter.ToMm(bounds.MinX),
            MinY: RevitUnitConverter.ToMm(bounds.MinY),
            MaxX: RevitUnitConverter.ToMm(bounds.MaxX),
            MaxY: RevitUnitConverter.ToMm(bounds.MaxY));
    }

    private static Dictionary<ElementKey, Point3D> BuildMidpointLookup(PipelineModel model)
    {
        // Keyed by element key; when two collections hold the same key, the later Add wins.
        var lookup = new Dictionary<ElementKey, Point3D>();

        static void Add<T>(IReadOnlyList<T> elements, Dictionary<ElementKey, Point3D> lookup)
            where T : NormalizedElement
        {
            foreach (var element in elements)
            {
                // Elements whose type has no midpoint case, or whose midpoint is null, are left
                // out, and GetRawPosition then falls back to the host bounding box.
                var midpoint = GetMidpoint(element);
                if (midpoint is not null)
                {
                    lookup[element.ElementId] = midpoint;
                }
            }
        }

        Add(model.Ducts, lookup);
        Add(model.FlexDucts, lookup);
        Add(model.DuctFittings, lookup);
        Add(model.DuctAccessories, lookup);
        Add(model.AirTerminals, lookup);
        Add(model.MechanicalEquipment, lookup);
        Add(model.GenericModels, lookup);
        Add(model.Pipes, lookup);
        Add(model.PipeFittings, lookup);
        Add(model.PipeAccessories, lookup);

        return lookup;
    }

    private static Point3D? GetMidpoint(NormalizedElement element)
    {
        // Ten element types are mapped to their geometry midpoint; any other NormalizedElement
        // yields null.
        return element switch
        {
            NormalizedDuct duct => duct.Geometry.Midpoint,
            NormalizedFlexDuct flexDuct => flexDuct.Geometry.Midpoint,
            NormalizedDuctFitting fitting => fitting.Geometry.Midpoint,
            NormalizedDuctAccessory accessory => accessory.Geometry.Midpoint,
            NormalizedAirTerminal terminal => terminal.Geometry.Midpoint,
            NormalizedMechanicalEquipment equipment => equipment.Geometry.Midpoint,
            NormalizedGenericModel model => model.Geometry.Midpoint,
            NormalizedPipe pipe => pipe.Geometry.Midpoint,
            NormalizedPipeFitting fitting => fitting.Geometry.Midpoint,
            NormalizedPipeAccessory accessory => accessory.Geometry.Midpoint,
            _ => null
        };
    }

    private static Dictionary<string, ResolvedTagAttempt> BuildResolvedTagAttempts(
        IReadOnlyList<PhysicalTagCandidate> candidates)
    {
        // Duplicate candidate ids overwrite, leaving the attempt built from the last such
        // candidate.
        var attempts = new Dictionary<string, ResolvedTagAttempt>();
        foreach (var candidate in candidates)
        {
            attempts[candidate.Id] = BuildResolvedTagAttempt(candidate);
        }

        return attempts;
    }

    private static ResolvedTagAttempt BuildResolvedTagAttempt(PhysicalTagCandidate candidate)
    {
        // A null, empty or whitespace family or type name becomes an error attempt with no tag
        // family/type, which the raw-tag loop reports as NoTagTypeChosen.
        if (string.IsNullOrWhiteSpace(candidate.TagBinding.TagFamilyName)
            || string.IsNullOrWhiteSpace(candidate.TagBinding.TagFamilyTypeName))
        {
            return new ResolvedTagAttempt(
                candidate,
                candidate.ElementGroup,
                candidate.HostFamilyName,
                candidate.HostTypeName,
                null,
                null,
                $"tag rule '{candidate.TagBinding.Id.Value}' has no configured family/type");
        }

        return new ResolvedTagAttempt(
            candidate,
            candidate.ElementGroup,
            candidate.HostFamilyName,
            candidate.HostTypeName,
            candidate.TagBinding.TagFamilyName!,
            candidate.TagBinding.TagFamilyTypeName!,
            null);
    }

    private static Dictionary<string, string> ActivateRequiredSymbols(
        IReadOnlyCollection<ResolvedTagAttempt> resolvedTagAttempts,
        Dictionary<(string FamilyName, string TypeName), ElementId> symbolLookup,
        Document doc)
    {
        var failures = new Dictionary<string, string>();

        // Grouping by family/type activates each symbol once, however many candidates use it;
        // attempts with an error are excluded.
        var groups = resolvedTagAttempts
            .Where(attempt =>
                attempt.Error == null &&
                attempt.AttemptedTagFamilyName != null &&
                attempt.AttemptedTagTypeName != null)
            .GroupBy(attempt => (FamilyName: attempt.AttemptedTagFamilyName!, TypeName: attempt.AttemptedTagTypeName!));

        foreach (var group in groups)
        {
            // A family/type not in the lookup is left out of the failures; the raw-tag loop then
            // reports it as not loaded.
            if (!symbolLookup.TryGetValue(group.Key, out var symbolId))
            {
                continue;
            }

            // Invalid symbols and symbols that are already active are skipped without a failure
            // entry.
            if (RevitApiObjectGuard.TryGetValidElement<FamilySymbol>(
                    doc, symbolId, out var symbol)
                && !symbol.IsActive)
            {
                // A sub-transaction per symbol lets one failed activation roll back alone while
                // the others stay inside T1.
                using var subTransaction = new SubTransaction(doc);
                subTransaction.Start();
                try
                {
                    symbol.Activate();
                    subTransaction.Commit();
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is caught; the failure is copied to every
                    // candidate in the group, which are then skipped as not activated.
                    subTransaction.RollBack();
                    var failureReason = $"failed to activate tag symbol '{group.Key.FamilyName}/{group.Key.TypeName}': {ex.Message}";
                    foreach (var attempt in group)
                    {
                        failures[attempt.Candidate.Id] = failureReason;
                    }
                }
            }
        }

        return failures;
    }

    /// <summary>
    /// Builds a lookup of every family symbol in the project, keyed by
    /// (family name, type name) as produced by
    /// <see cref="RevitTypeNames.Identity(string,string)"/>.
    /// </summary>
    internal static Dictionary<(string FamilyName, string TypeName), ElementId> BuildFamilySymbolLookup(Document doc)
    {
        // Keys that collide after RevitTypeNames.Identity keep the last symbol id seen.
        var lookup = new Dictionary<(string, string), ElementId>();

        void AddSymbols(FilteredElementCollector collector)
        {
            foreach (var family in collector.Cast<Family>())
            {
                foreach (var id in family.GetFamilySymbolIds())
                {
                    // Symbol ids that do not resolve to a valid FamilySymbol are left out of the
                    // lookup.
                    if (RevitApiObjectGuard.TryGetValidElement<FamilySymbol>(doc, id, out var symbol))
                    {
                        lookup[RevitTypeNames.Identity(family.Name, symbol.Name)] = id;
                    }
                }
            }
        }

        AddSymbols(new FilteredElementCollector(doc).OfClass(typeof(Family)));

        return lookup;
    }

    private static (string AnchorReason, TaggingReviewReason ReviewReason) DescribeMissingAnchor(
        PipelineModel model,
        ElementKey elementId)
    {
        // When the provider has geometry for the element but no body regions in
        // this view, and its extraction did not fail, the element lies outside the
        // view's crop region or beyond its far clip plane.
        if (model.ViewPlacementGeometry is { } geometry
            && geometry.ElementGeometryById.TryGetValue(elementId, out var elementGeometry)
            && elementGeometry.BodyRegions.Count == 0
            && !geometry.ExtractionFailuresByElementId.ContainsKey(elementId))
        {
            return (
                $"element {elementId} is not drawn in this view - its geometry lies outside "
                + "the view's crop region or beyond its far clip plane, so there is nothing to tag.",
                TaggingReviewReasons.NotDrawnInView);
        }

        // Any other missing anchor, including runs without view placement geometry, is reported as
        // an unreadable shape.
        return (
            $"could not determine midpoint for element {elementId}.",
            TaggingReviewReasons.ShapeUnreadable);
    }

    private static void AddStructuredSkip(
        List<string> skippedReasons,
        List<TagMeasurementSkippedCandidate> skippedCandidates,
        ResolvedTagAttempt tagResolution,
        string reason,
        TaggingReviewReason userReason)
    {
        // Unpacks the attempt so both overloads write the same entries.
        AddStructuredSkip(
            skippedReasons,
            skippedCandidates,
            tagResolution.Candidate,
            tagResolution.AttemptedTagFamilyName,
            tagResolution.AttemptedTagTypeName,
            reason,
            userReason);
    }

    private static void AddStructuredSkip(
        List<string> skippedReasons,
        List<TagMeasurementSkippedCandidate> skippedCandidates,
        PhysicalTagCandidate candidate,
        string? attemptedTagFamilyName,
        string? attemptedTagTypeName,
        string reason,
        TaggingReviewReason userReason)
    {
        // placedLike shows the candidate's placement content type next to its id and host element
        // in the text line.
        skippedReasons.Add(
            $"Candidate '{candidate.Id}' (element {candidate.ElementId}, placedLike={candidate.PlacementContentType}): {reason}");
        skippedCandidates.Add(
            new TagMeasurementSkippedCandidate(
                candidate,
                attemptedTagFamilyName,
                attemptedTagTypeName,
                reason)
            {
                UserReason = userReason
            });
    }

    private static Point3D? GetRawPosition(
        ElementKey elementId,
        Dictionary<ElementKey, Point3D> midpointLookup,
        Document doc,
        View view)
    {
        // A model midpoint takes precedence; the host bounding box is only used for elements
        // without one.
        if (midpointLookup.TryGetValue(elementId, out var midpoint))
        {
            return midpoint;
        }

        // An invalid view cannot produce a bounding box, so null is returned and the candidate is
        // skipped as missing an anchor.
        if (!RevitApiObjectGuard.IsValid(view))
        {
            return null;
        }

        var bounds = RevitElementKeyResolver.TryResolveHostBoundingBox(doc, view, elementId);
        if (bounds is null)
        {
            return null;
        }

        // The box centre is converted to millimetres to match the Point3D midpoints from the
        // model.
        var center = (bounds.Min + bounds.Max) / 2;
        return new Point3D(
            RevitUnitConverter.ToMm(center.X),
            RevitUnitConverter.ToMm(center.Y),
            RevitUnitConverter.ToMm(center.Z));
    }

    private static bool TryCreateRawTag(
        Document doc,
        View view,
        ElementId typeId,
        Reference hostReference,
        Point3D positionMm,
        TagOrientation orientation,
        out long? createdTagElementId,
        out string? error)
    {
        createdTagElementId = null;
        // Each tag is created in its own sub-transaction, so a rejected tag rolls back alone
        // without ending T1.
        using var subTransaction = new SubTransaction(doc);
        subTransaction.Start();
        try
        {
            var x = RevitUnitConverter.ToInternalLength(positionMm.X);
            var y = RevitUnitConverter.ToInternalLength(positionMm.Y);
            // In plan views Z is set to 0; other views use the anchor's converted Z.
            var z = view is ViewPlan ? 0.0 : RevitUnitConverter.ToInternalLength(positionMm.Z);
            var xyz = new XYZ(x, y, z);
            IndependentTag tag;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.create.tag"))
            {
                // The tag is created without a leader; the false argument is the addLeader flag of
                // IndependentTag.Create.
                tag = IndependentTag.Create(
                    doc,
                    typeId,
                    view.Id,
                    hostReference,
                    false,
                    TagOrientationAdapter.ToRevitOrientation(orientation, 0d),
                    xyz);
            }

            // Model-direction tags get their rotation angle reset to zero.
            if (orientation.IsModelDirection())
            {
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.create.rotate"))
                {
                    tag.TrySetRotationAngle(0d);
                }
            }

            // The id is captured before the commit; if the commit throws, the method still returns
            // false and the caller ignores the id.
            createdTagElementId = tag.Id.GetIdValue();

            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.create.subtx-commit"))
            {
                subTransaction.Commit();
            }
            error = null;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Revit's InvalidOperationException is reported separately from any other exception,
            // but both roll back and return false with an error message.
            subTransaction.RollBack();
            error = $"Revit rejected raw tag creation: {ex.Message}";
            return false;
        }
        catch (Exception ex)
        {
            subTransaction.RollBack();
            error = $"Unexpected error creating raw tag: {ex.Message}";
            return false;
        }
    }

    private static bool TryBuildOrientationCalibratedMeasuredProfile(
        IndependentTag measuredTag,
        TagFootprintMeasurement preciseMeasurement,
        Point2D measuredAnchorPositionMm,
        View view,
        ViewCoordinateFrame? drawingFrame,
        bool allowZeroRotationFallback,
        bool measureNativeLeaderBox,
        out MeasuredTagProfile profile,
        out string? failureReason,
        out Rect2D? nativeLeaderBox)
    {
        profile = default;
        nativeLeaderBox = null;
        // Exact visual points are converted to millimetres for the calibration resolver.
        var visualPointsMm = preciseMeasurement.ExactVisualPoints
            .Select(point => new Point2D(
                RevitUnitConverter.ToMm(point.X),
                RevitUnitConverter.ToMm(point.Y)))
            .ToList();

        // The exported reading direction is passed when available; otherwise the resolver works
        // from the points alone.
        Vector2D? measuredReadingDirection = preciseMeasurement.ReadingDirectionInView is { } exportedDirection
            ? new Vector2D(exportedDirection.X, exportedDirection.Y)
            : null;
        // On failure the resolver supplies the reason and the caller records it as a missing
        // footprint.
        if (!TagOrientationCalibrationResolver.TryResolve(
                visualPointsMm,
                measuredReadingDirection,
                out var calibration,
                out failureReason,
                allowZeroRotationFallback))
        {
            profile = default;
            return false;
        }

        var viewRight = new Vector2D(view.RightDirection.X, view.RightDirection.Y).Normalize();
        var viewUp = new Vector2D(view.UpDirection.X, view.UpDirection.Y).Normalize();
        // Without a drawing frame the anchor is in model millimetres and is projected onto the
        // view axes to share a space with the calibrated centre.
        var anchorPositionInView = drawingFrame is null
            ? ProjectModelPointOntoViewAxes(measuredAnchorPositionMm, view)
            : measuredAnchorPositionMm;
        // Anchor relative to the calibrated centre, in view space.
        var centerToAnchorOffset = anchorPositionInView - calibration.CenterInView;

        var nativeOutline = DrawnLeaderOutline.Resolve(
            ToPointsMm(preciseMeasurement.DrawnLeaderOutlineVisualPoints),
            calibration.CenterInView,
            calibration.ReadingAxisInView);
        var textInsets = LeaderOutlineInsets.Resolve(
            ToPointsMm(preciseMeasurement.StaticTextVisualPoints),
            ToPointsMm(preciseMeasurement.LeaderOutlineVisualPoints),
            calibration.ReadingAxisInView);
        Vector2D? drawnOutlineCenter = nativeOutline is { } drawnOutline
            ? DrawnLeaderOutline.CenterInView(drawnOutline, calibration.ReadingAxisInView)
            : null;
        profile = new MeasuredTagProfile(
            calibration.Size,
            calibration.RotationCorrectionRadians,
            centerToAnchorOffset,
            BuildMeasuredTagCenterToLeaderAttachOffset(
                measuredTag,
                centerToAnchorOffset,
                drawnOutlineCenter,
                textInsets.CenterShiftInView(calibration.ReadingAxisInView),
                view,
                drawingFrame,
                out var tagBounds));
        // Three sources for the leader box, in order: the drawn leader outline, the tag's bounding
        // box from the attach-offset step, then a box of the calibrated size centred on the
        // origin.
        if (measureNativeLeaderBox && nativeOutline is { } outline)
        {
            nativeLeaderBox = outline;
        }
        else if (measureNativeLeaderBox && tagBounds is not null)
        {
            // Without a drawn leader outline, the tag's bounding box is projected
            // onto the calibrated reading axes and shrunk by the static-text insets.
            var headPositionMmLocal = ToModelPointMm(measuredTag.TagHeadPosition);
            var readingAxisLocal = calibration.ReadingAxisInView;
            var acrossAxisLocal = readingAxisLocal.Rotate90CCW();
            // Each corner is taken relative to the tag head, projected into view space, shifted by
            // the centre-to-anchor offset into centre-relative coordinates, then expressed along
            // the reading and across axes. For example, with the reading axis (0,1), a view offset
            // of (10,0) gives local (0,−10).
            Point2D TransformCorner(XYZ corner)
            {
                var cornerMm = ToModelPointMm(corner);
                var delta = new Vector3D(
                    cornerMm.X - headPositionMmLocal.X,
                    cornerMm.Y - headPositionMmLocal.Y,
                    cornerMm.Z - headPositionMmLocal.Z);
                var deltaXy = new Vector2D(delta.X, delta.Y);
                var viewOffset = drawingFrame is not null
                    ? drawingFrame.ProjectModelDirectionToView(delta)
                    : new Vector2D(deltaXy.DotProduct(viewRight), deltaXy.DotProduct(viewUp));
                var inView = viewOffset + centerToAnchorOffset;
                return new Point2D(
                    inView.DotProduct(readingAxisLocal),
                    inView.DotProduct(acrossAxisLocal));
            }

            // The local box spans the minimum and maximum of the eight projected corners on each
            // axis.
            var localCorners = BoundingBoxCorners(tagBounds)
                .Select(TransformCorner)
                .ToArray();
            var localBody = new Rect2D(
                localCorners.Min(p => p.X),
                localCorners.Min(p => p.Y),
                localCorners.Max(p => p.X),
                localCorners.Max(p => p.Y));
            nativeLeaderBox = textInsets.Shrink(localBody);
        }
        else if (measureNativeLeaderBox)
        {
            // Without a bounding box, a box centred on the calibrated size is
            // shrunk by the static-text insets.
            var halfWidth = calibration.Size.WidthMm / 2d;
            var halfHeight = calibration.Size.HeightMm / 2d;
            nativeLeaderBox = textInsets.Shrink(new Rect2D(
                -halfWidth, -halfHeight, halfWidth, halfHeight));
        }
        return true;
    }

    private static IReadOnlyList<Point2D> ToPointsMm(
        IReadOnlyList<TagFootprintVisualPoint2D> points)
        => [.. points.Select(point => new Point2D(
            RevitUnitConverter.ToMm(point.X),
            RevitUnitConverter.ToMm(point.Y)))];

    /// <summary>
    /// Without a drawing frame the result stays in model X and Y millimetres, which later
    /// projections onto the view axes expect.
    /// </summary>
    private static Point2D ProjectTagHeadForMeasurement(XYZ modelPointFeet, ViewCoordinateFrame? drawingFrame)
    {
        return drawingFrame is null
            ? new Point2D(
                RevitUnitConverter.ToMm(modelPointFeet.X),
                RevitUnitConverter.ToMm(modelPointFeet.Y))
            : drawingFrame.ProjectModelPointToViewMm(ToModelPointMm(modelPointFeet));
    }

    /// <summary>
    /// Takes the dot product of the point with the normalised view right and up directions. For
    /// example, with right (0,1) and up (−1,0), the point (100, 50) becomes (50, −100).
    /// </summary>
    private static Point2D ProjectModelPointOntoViewAxes(Point2D modelPointMm, View view)
    {
        var viewRight = new Vector2D(view.RightDirection.X, view.RightDirection.Y).Normalize();
        var viewUp = new Vector2D(view.UpDirection.X, view.UpDirection.Y).Normalize();

        return new Point2D(
           (modelPointMm.X * viewRight.X) + (modelPointMm.Y * viewRight.Y),
           (modelPointMm.X * viewUp.X) + (modelPointMm.Y * viewUp.Y));
    }

    private static Point3D ToModelPointMm(XYZ pointFeet)
    {
        return new Point3D(
           RevitUnitConverter.ToMm(pointFeet.X),
           RevitUnitConverter.ToMm(pointFeet.Y),
           RevitUnitConverter.ToMm(pointFeet.Z));
    }

    /// <summary>
    /// Centre of the projected extent of all eight corners, which can differ from the projected box
    /// centre when the frame rotates the box.
    /// </summary>
    private static Point2D ProjectBoundingBoxCenterForMeasurement(
        BoundingBoxXYZ bounds,
        ViewCoordinateFrame drawingFrame)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        foreach (var corner in BoundingBoxCorners(bounds))
        {
            var projected = drawingFrame.ProjectModelPointToViewMm(ToModelPointMm(corner));
            var x = projected.X;
            var y = projected.Y;
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        return new Point2D((minX + maxX) / 2d, (minY + maxY) / 2d);
    }

    /// <summary>
    /// Yields the eight corners of the box, each passed through the box's own transform so they are
    /// in model coordinates.
    /// </summary>
    private static IEnumerable<XYZ> BoundingBoxCorners(BoundingBoxXYZ bounds)
    {
        for (int xIndex = 0; xIndex < 2; xIndex++)
        for (int yIndex = 0; yIndex < 2; yIndex++)
        for (int zIndex = 0; zIndex < 2; zIndex++)
        {
            yield return bounds.Transform.OfPoint(new XYZ(
                xIndex == 0 ? bounds.Min.X : bounds.Max.X,
                yIndex == 0 ? bounds.Min.Y : bounds.Max.Y,
                zIndex == 0 ? bounds.Min.Z : bounds.Max.Z));
        }
    }

    /// <summary>
    /// Offset from the measured tag centre to its leader attach point in view space:
    /// from the drawn leader outline when one was measured, otherwise from the tag's
    /// bounding box shifted by the leader-outline insets. <paramref name="bounds"/>
    /// returns the bounding box used, if any.
    /// </summary>
    private static Vector2D? BuildMeasuredTagCenterToLeaderAttachOffset(
        IndependentTag measuredTag,
        Vector2D centerToAnchorOffsetInView,
        Vector2D? centerToDrawnLeaderOutlineCenterInView,
        Vector2D leaderOutlineCenterShiftInView,
        View view,
        ViewCoordinateFrame? drawingFrame,
        out BoundingBoxXYZ? bounds)
    {
        // With a drawing frame, view space is the frame's own X and Y; without one, the view's
        // right and up directions, flattened to model X and Y and normalised, serve as the axes.
        var monikerXInViewSpace = drawingFrame is null
            ? new Vector2D(view.RightDirection.X, view.RightDirection.Y).Normalize()
            : new Vector2D(1d, 0d);
        var monikerYInViewSpace = drawingFrame is null
            ? new Vector2D(view.UpDirection.X, view.UpDirection.Y).Normalize()
            : new Vector2D(0d, 1d);

        // A drawn outline centre makes the bounding box unnecessary, so bounds is returned as null
        // even when the tag has one.
        if (centerToDrawnLeaderOutlineCenterInView is { } drawnOutlineCenterToAnchor)
        {
            bounds = null;
            return TagAnchorOffsetTransform.ToLeaderJoinContract(
                drawnOutlineCenterToAnchor,
                monikerXInViewSpace,
                monikerYInViewSpace);
        }

        BoundingBoxXYZ? measuredBounds;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("measure.profiles.leader-attach-bbox"))
        {
            measuredBounds = measuredTag.get_BoundingBox(view);
        }

        // A tag with no bounding box in the view gets no leader attach offset, and the calibrated
        // path then falls back to the calibrated size for its leader box.
        if (measuredBounds is null)
        {
            bounds = null;
            return null;
        }

        // Without a drawing frame the box centre is taken from model X and Y in millimetres,
        // matching the tag head projection below.
        Point2D boundsCenterInView = drawingFrame is null
            ? new Point2D(
                RevitUnitConverter.ToMm((measuredBounds.Min.X + measuredBounds.Max.X) / 2d),
                RevitUnitConverter.ToMm((measuredBounds.Min.Y + measuredBounds.Max.Y) / 2d))
            : ProjectBoundingBoxCenterForMeasurement(measuredBounds, drawingFrame);

        var tagHeadPositionInView = ProjectTagHeadForMeasurement(measuredTag.TagHeadPosition, drawingFrame);

        // The box centre is shifted along the view axes by the leader-outline insets before the
        // join offset is resolved against the tag head and anchor offset.
        var measuredBodyCenterToAnchor = TagAnchorOffsetTransform.ResolveMeasuredLeaderJoinOffset(
            boundsCenterInView
                + (monikerXInViewSpace * leaderOutlineCenterShiftInView.X)
                + (monikerYInViewSpace * leaderOutlineCenterShiftInView.Y),
            tagHeadPositionInView,
            centerToAnchorOffsetInView,
            monikerXInViewSpace,
            monikerYInViewSpace);

        bounds = measuredBounds;
        return measuredBodyCenterToAnchor;
    }

    /// <summary>
    /// Offset from the measured tag centre to the anchor. Coordinates already in view
    /// space are subtracted directly; otherwise the model-space difference is projected
    /// onto the view's right and up axes.
    /// </summary>
    private static Vector2D BuildMeasuredTagCenterToAnchorOffset(
        Point2D anchorPositionMm,
        Point2D tagCenterMm,
        View view,
        bool coordinatesAlreadyInView)
    {
        // For example, anchor (10, 0) and centre (0, 0) with view right (0,1) and up (−1,0) give
        // (0, −10); when the coordinates are already in view space the result is (10, 0).
        var anchorMinusCenterInWorld = anchorPositionMm - tagCenterMm;
        if (coordinatesAlreadyInView)
        {
            return anchorMinusCenterInWorld;
        }

        var viewRight = new Vector2D(view.RightDirection.X, view.RightDirection.Y).Normalize();
        var viewUp = new Vector2D(view.UpDirection.X, view.UpDirection.Y).Normalize();

        return new Vector2D(
            (anchorMinusCenterInWorld.X * viewRight.X) + (anchorMinusCenterInWorld.Y * viewRight.Y),
            (anchorMinusCenterInWorld.X * viewUp.X) + (anchorMinusCenterInWorld.Y * viewUp.Y));
    }

    /// <summary>
    /// A resolved tag attempt: either both attempted tag names are set and Error is null, or both
    /// names are null and Error holds the reason.
    /// </summary>
    private sealed record ResolvedTagAttempt(
        PhysicalTagCandidate Candidate,
        ElementGroup? ElementGroup,
        string? HostFamilyName,
        string? HostTypeName,
        string? AttemptedTagFamilyName,
        string? AttemptedTagTypeName,
        string? Error);

    /// <summary>
    /// Tag footprint edges in millimetres; width and height are derived, so an inverted box would
    /// give negative sizes that the 0.1 mm check rejects.
    /// </summary>
    private readonly record struct MeasuredTagBoundsMm(
        double MinX,
        double MinY,
        double MaxX,
        double MaxY)
    {
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
    }
}
