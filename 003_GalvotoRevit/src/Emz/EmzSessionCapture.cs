/*
 * Gathers everything an EMZ browser session needs from the active plan view and the current
 * selection, or returns a Stopped outcome that explains why it cannot. Capture checks its inputs
 * and settings, reads what the view draws, and extracts raw data through the shared tagging
 * pipeline. It then evaluates the tag rules, splits candidates into EMZ and standard sets, and
 * measures tag sizes inside a transaction group that is rolled back. Standard candidates are
 * placed, the scene frame is checked against the drawing frame, and the result is packed into a
 * scene payload and a Ready snapshot. The view drawing is read before extraction so that linked
 * elements can be filtered by what the view actually draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitView = Autodesk.Revit.DB.View;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Stateless helpers. Argument and setting errors throw before the document is touched, and most
/// later problems come back as Stopped outcomes. Failures to start or roll back the probe group
/// still throw.
/// </summary>
internal static class EmzSessionCapture
{
    /// <summary>
    /// Name of the transaction group that MeasureAndRollBack opens around the measurement probe.
    /// </summary>
    public const string ProbeTransactionGroupName = "Galvoto: EMZ Probe";
    // Absorbs floating-point round-trip noise through the feet<->paper conversions.
    private const double FrameToleranceMm = 0.01;

    /// <summary>
    /// Returns Ready with the session snapshot, or Stopped with the pipeline context and an outcome
    /// for cancel, nothing to tag, or failure.
    /// </summary>
    public static EmzCaptureOutcome Capture(IServiceProvider services, RuntimeGalvotoSettings config,
        Document document, RevitView view, ElementSelection selection)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (config is null) throw new ArgumentNullException(nameof(config));
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (selection is null) throw new ArgumentNullException(nameof(selection));
        // Only ViewPlan views of type FloorPlan or CeilingPlan pass; see IsSupportedView.
        if (!IsSupportedView(view))
            throw new InvalidOperationException("EMZ capture requires an active floor plan or ceiling plan.");
        if (selection.IsEmpty)
            throw new InvalidOperationException("EMZ capture needs at least one selected element.");

        // The loader's failure text is appended so the user sees why the mapping file did not
        // load.
        var mappingIndex = config.MappingIndex
            ?? throw new InvalidOperationException("EMZ capture: the tag mapping file did not load. " + config.TagMappingFailure);
        var autoMapping = config.AutoTagMapping
            ?? throw new InvalidOperationException("EMZ capture: the tag mapping file did not load.");
        if (PlacementStylePolicy.Resolve(autoMapping) != PlacementStyle.Emz)
            throw new InvalidOperationException(
                "EMZ capture: the active preset uses Standard placement. Switch the preset to EMZ first.");
        // The measurement probe later starts its own transaction group, so no transaction may
        // already be open.
        if (document.IsModifiable)
            throw new InvalidOperationException("EMZ capture must start outside an open transaction.");

        var profile = AutoTagPipelineProfile.Emz;
        // 'is not { } drawing' would say nothing on why the drawing could not be read.
        EmzViewDrawing? drawing = null;
        EmzViewDrawingException? drawingFailure = null;
        // A drawing failure is only recorded here. Cancel and nothing-to-tag outcomes from rule
        // evaluation take precedence, and the failure is reported after them.
        using (PipelineStopwatch.BeginPhase(PhaseKind.ViewDrawing))
        {
            try { drawing = EmzViewDrawingCapture.Capture(document, view); }
            catch (EmzViewDrawingException exception) { drawingFailure = exception; }
        }
        // Only linked elements the view actually draws are kept. Null only when the drawing
        // could not be read, in which case every linked element is kept and the failure is
        // reported below.
        var drawnLinked = drawing is null ? null : DrawnLinkedElements(drawing);
        // When drawnLinked is null, the ?? true keeps every linked key, so a failed drawing does
        // not filter anything out.
        var (raw, obstacleArea) = AutoTagPipelineRunner.ExtractRawData(
            services, config, document, view, selection, profile,
            linked => linked.Where(key => drawnLinked?.Contains(key) ?? true).ToHashSet());
        var model = AutoTagPipelineRunner.BuildPipelineModel(services, raw, config, profile);
        var context = new AtomicTaggingPipelineContext(profile, services,
            services.GetRequiredService<LicenseGate>(), config, document, view, raw, model,
            selection.HostElementIds, obstacleArea, Array.Empty<long>(), Array.Empty<long>(), Array.Empty<ElementKey>());

        var preExistingTags = AtomicTaggingPipeline.CollectPreExistingTags(context);
        var candidates = AtomicTaggingPipeline.EvaluateRules(context, preExistingTags);
        // A null candidate list from rule evaluation is treated as a user cancel.
        if (candidates is null) return Stopped(context, Result.Cancelled);
        if (candidates.Count == 0) return new EmzCaptureOutcome.Stopped(context, AtomicTaggingPipeline.NothingToTag(context));

        // Routing uses the mapping index to decide which candidates get EMZ handling and which
        // keep standard placement.
        var (emzCandidates, standardCandidates) = EmzCandidateRouting.Split(candidates, mappingIndex, PlacementStyle.Emz);
        // Unreadable view geometry fails before the measurement probe touches the document.
        if (drawing is null)
        {
            // The ! relies on the catch above having recorded the failure whenever drawing stayed
            // null.
            var exception = drawingFailure!;
            Trail.Fail("Emz.ViewDrawing", exception);
            return new EmzCaptureOutcome.Stopped(context, new TaggingPipelineOutcome(Result.Failed, true,
                "EMZ could not read what this view draws, so it did not open. " + exception.Message, null));
        }

        // Packing can raise the same exception type and is reported with the same message as a
        // failed read.
        EmzViewDrawingWirePack drawingPack;
        try { drawingPack = EmzViewDrawingWire.Pack(drawing); }
        catch (EmzViewDrawingException exception)
        {
            Trail.Fail("Emz.ViewDrawing", exception);
            return new EmzCaptureOutcome.Stopped(context, new TaggingPipelineOutcome(Result.Failed, true,
                "EMZ could not read what this view draws, so it did not open. " + exception.Message, null));
        }

        // Tag sizes are measured inside a transaction group that is always rolled back.
        var measurement = MeasureAndRollBack(context, candidates);
        // A failed measurement stops capture; the rollback has already happened inside
        // MeasureAndRollBack.
        if (measurement.Failure is { } measurementFailure)
            return new EmzCaptureOutcome.Stopped(context, measurementFailure);
        var measured = measurement.Result;

        // With no standard candidates, placement is skipped and an empty result is used.
        PlacementOutput standardPlacement;
        if (standardCandidates.Count == 0)
        {
            standardPlacement = new PlacementOutput(Array.Empty<PlacedTag>(), Array.Empty<PlacementCandidate>(),
                Array.Empty<PlacementSkippedCandidate>(), null);
        }
        else
        {
            // Standard candidates are placed with the measured sizes, and any failure outcome
            // stops capture.
            var (placed, failure) = AtomicTaggingPipeline.Place(context, standardCandidates, preExistingTags, measured, null);
            if (failure is not null) return new EmzCaptureOutcome.Stopped(context, failure);
            standardPlacement = placed;
        }
        var (cropBoundary, visualFrame) = AtomicTaggingPipeline.ResolvePlacementFrame(context);
        var scale = view.Scale;

        var unresolved = measured.UnresolvedRenderedTagCandidateIds;
        var frame = EmzDrawingFrame.From(visualFrame, scale);
        // Catches a scene frame and drawing that do not overlay on paper; only a deviation above
        // FrameToleranceMm returns a value.
        if (FrameMismatchMm(frame, drawing.Frame) is { } mismatch)
        {
            var exception = new EmzViewDrawingException($"The view drawing is {mismatch:0.###} mm off the EMZ drawing frame.", null);
            Trail.Fail("Emz.ViewDrawing", exception);
            return new EmzCaptureOutcome.Stopped(context, new TaggingPipelineOutcome(Result.Failed, true,
                "EMZ could not line up what this view draws, so it did not open. " + exception.Message, null));
        }

        // Only IntraTagPaddingMm from these settings is used below.
        var globalPlacement = GlobalPlacementSettings.FromConfig(
            autoMapping.GlobalPlacementSettings,
            scale,
            config.GlobalSettings.LeaderAttachmentSides);
        // The scene receives the filtered collision list, with halftone host elements dropped.
        var (collisionElements, tradeByElement) =
            ClassifyCollisionElements(document, view, raw.CollisionElements);

        // SessionId is a fresh GUID on each capture, formatted as 32 hex digits without hyphens.
        var scene = EmzSceneBuilder.Build(new EmzSceneInput
        {
            SessionId = Guid.NewGuid().ToString("N"),
            DocumentTitle = document.Title,
            ViewName = view.Name,
            ViewId = view.Id.GetIdValue(),
            SupportsFreeTagAngle = SupportsFreeTagAngle,
            Frame = frame,
            Model = model,
            CollisionElements = collisionElements,
            ViewObstacles = raw.ViewObstacles,
            PreExistingTags = preExistingTags,
            TagSizes = measured.TagSizes,
            StandardPlacement = standardPlacement,
            // Candidates whose rendered tag could not be resolved stay out of the scene.
            EmzCandidates = emzCandidates
                .Where(candidate => !unresolved.Contains(candidate.Id))
                .ToList(),
            EmzConventions = new ConventionResolver(
                DefaultConventionBundle.Build(),
                autoMapping,
                mappingIndex),
            SecondaryGroupLayout = config.SecondaryGroupLayout,
            IntraTagPaddingMm = globalPlacement.IntraTagPaddingMm,
            CropBoundary = cropBoundary,
            HostCategoryLabels = ReadCategoryLabels(document, candidates),
            LinkNames = RevitElementKeyResolver.CollectLinkNames(
                document, candidates.Select(candidate => candidate.ElementId)),
            ViewDrawing = drawingPack.Info,
            TradeByElement = tradeByElement,
        });
        // The snapshot keeps the intermediate data (drawing, frames, candidate sets, sizes,
        // standard placement) next to the scene payload.
        return new EmzCaptureOutcome.Ready(new EmzSessionSnapshot
        {
            Context = context,
            Payload = scene.Payload,
            SiteBindings = scene.SiteBindings,
            ViewScale = scale,
            Drawing = drawing,
            ViewLines = drawingPack.Lines,
            Frame = frame,
            VisualFrame = visualFrame,
            CropBoundary = cropBoundary,
            PreExistingTags = preExistingTags,
            StandardCandidates = standardCandidates,
            EmzCandidates = emzCandidates,
            TagSizes = measured.TagSizes,
            StandardPlacement = standardPlacement,
            MeasurementSkipped = measured.SkippedCandidates,
            UnmeasuredCandidates = scene.UnmeasuredCandidates,
            UnsupportedHostCandidates = scene.UnsupportedHostCandidates,
        });
    }

    /// <summary>
    /// Plain stop with the given result. The false flag and null message mean no failure text is
    /// shown.
    /// </summary>
    private static EmzCaptureOutcome.Stopped Stopped(AtomicTaggingPipelineContext context, Result result) =>
        new(context, new TaggingPipelineOutcome(result, false, null, null));

    /// <summary>
    /// Compares the scene frame with the view drawing's frame at three sample points given in
    /// feet and returns the largest deviation in paper millimetres when it exceeds the tolerance.
    /// </summary>
    private static double? FrameMismatchMm(EmzDrawingFrame scene, ViewVisualsFrame drawing)
    {
        // Exact number of millimetres in one international foot.
        const double feetToMillimetres = 304.8;
        var worst = 0d;
        // Samples the origin and one point along each axis. The origin exposes an offset, and the
        // two axis points expose differences in scale or rotation.
        foreach (var (xFeet, yFeet) in new[] { (0d, 0d), (328d, 0d), (0d, 328d) })
        {
            // The scene frame takes model millimetres, while the drawing frame takes model feet as
            // an XYZ.
            var onScene = scene.ToPaper(new Point2D(xFeet * feetToMillimetres, yFeet * feetToMillimetres));
            var (x, y) = drawing.ToPaper(new XYZ(xFeet, yFeet, 0));
            // Drawing paper coordinates are relative to its anchor, so the anchor is added back.
            // Example: x=10 with AnchorX=5 against a scene x of 15.02 gives 0.02 mm, which exceeds
            // 0.01.
            worst = Math.Max(worst, Math.Max(
                Math.Abs(x + drawing.AnchorX - onScene.X),
                Math.Abs(y + drawing.AnchorY - onScene.Y)));
        }
        return worst > FrameToleranceMm ? worst : null;
    }

    /// <summary>
    /// A null view fails the type test and returns false.
    /// </summary>
    internal static bool IsSupportedView(RevitView? view) =>
        view is ViewPlan && view.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan;

    /// <summary>
    /// Constant true, passed into the scene input.
    /// </summary>
    public static bool SupportsFreeTagAngle => true;

    // Measures the candidates inside a transaction group that is always rolled back, so the
    // document is left unchanged.
    private static (TagMeasurementResult Result, TaggingPipelineOutcome? Failure) MeasureAndRollBack(
        AtomicTaggingPipelineContext context, IReadOnlyList<PhysicalTagCandidate> candidates)
    {
        // Declared before the group, so the group is disposed first and the producer afterwards;
        // the producer judges the final rollback status.
        using var producer = RolledBackWork.Begin(context.Document);
        using var group = new TransactionGroup(context.Document, ProbeTransactionGroupName);
        // If the group fails to start, this throws instead of measuring outside a group.
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Could not start the EMZ measurement probe.");
        try { return AtomicTaggingPipeline.Measure(context, candidates, 0, true); }
        finally
        {
            // The group is rolled back only if it is still open. A status the inner work already
            // changed is passed on unchanged. A throw here replaces any exception from Measure.
            var status = group.GetStatus();
            if (status == TransactionStatus.Started) status = group.RollBack();
            if (!producer.RolledBack(status))
                throw new InvalidOperationException($"The EMZ measurement probe did not roll back (status: {status}).");
            // Logs how many document change events the caches ignored during the probe.
            Trail.Checkpoint("Emz.Probe", $"rolled back; caches ignored {producer.IgnoredChanges} change event(s)");
        }
    }

    // Keys of the linked elements that the view drawing actually contains.
    private static HashSet<ElementKey> DrawnLinkedElements(EmzViewDrawing drawing) =>
        new(drawing.Elements
            .Where(element => element.Visual.LinkInstanceId > 0)
            .Select(element => ElementKey.Linked(element.Visual.LinkInstanceId, element.Visual.ElementId)));

    /// <summary>
    /// Classifies each collision element's trade and drops host elements the view shows in
    /// halftone. Returns the collision elements actually kept and the per-element trade map.
    /// </summary>
    private static (IReadOnlyList<RawCollisionElement> Kept, IReadOnlyDictionary<ElementKey, EmzTrade> Trades)
        ClassifyCollisionElements(Document document, RevitView view, IReadOnlyList<RawCollisionElement> elements)
    {
        // Elements that cannot be resolved get no trade entry but stay in the returned list.
        var classifier = new RevitTradeClassifier();
        var trades = new Dictionary<ElementKey, EmzTrade>();
        var activeDocumentElements = new List<Element>();
        foreach (var raw in elements)
        {
            if (!RevitElementKeyResolver.TryResolveElement(document, raw.ElementId, out var element, out var link))
                continue;
            trades[raw.ElementId] = classifier.Classify(element!.Category);
            // Only active-document elements are checked for halftone; linked elements are always
            // kept.
            if (link is null) activeDocumentElements.Add(element);
        }

        var halftone = activeDocumentElements.Count > 0
            ? new HashSet<long>(HalftoneOverrideReader.Resolve(document, view, activeDocumentElements))
            : new HashSet<long>();
        // With nothing in halftone, the input list itself is returned.
        if (halftone.Count == 0) return (elements, trades);

        // Example: 10 elements, 3 of them halftone host elements, gives 7 kept and a log line for
        // 3.
        var kept = elements
            .Where(raw => raw.ElementId.IsLinked || !halftone.Contains(raw.ElementId.ElementId))
            .ToList();
        Logger.Info($"EMZ: {elements.Count - kept.Count} halftone host element(s) excluded from collision.");
        return (kept, trades);
    }

    /// <summary>
    /// Looks up each distinct candidate element once; null or empty category names are left out of
    /// the map.
    /// </summary>
    private static IReadOnlyDictionary<ElementKey, string> ReadCategoryLabels(
        Document document, IEnumerable<PhysicalTagCandidate> candidates)
    {
        var labels = new Dictionary<ElementKey, string>();
        foreach (var key in candidates.Select(candidate => candidate.ElementId).Distinct())
        {
            var label = RevitElementKeyResolver.TryReadCategoryName(document, key);
            if (!string.IsNullOrEmpty(label)) labels[key] = label!;
        }
        return labels;
    }
}
