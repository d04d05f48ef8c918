/*
 * Runs one dimensioning pass on a section view in five stages, in order: capture the view's
 * elements, plan dimension runs, gather drawing obstacles, lay out the requests around them, and
 * write the placed dimensions into the document. Before each stage it passes the stage name to the
 * caller's callback. One stopwatch is read and restarted after each stage, so each timing covers
 * only that stage. Later stages reuse the capture's view frame, crop and scale.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using System.Diagnostics;

namespace Galvoto.Revit.Dimensioning.Sections;

/// <summary>
/// Carries every intermediate product back to the caller; Layout and Timings are null when planning
/// produced no runs.
/// </summary>
internal sealed record SectionDimensionRunResult(
	SectionDimensionCaptureResult Capture,
	SectionDimensionPlan Plan,
	IReadOnlyList<DimensionAvoidanceObstacle> Obstacles,
	DimensionLayoutResult Layout,
	IReadOnlyList<DimensionUnplacedRequest> Unplaced,
	IReadOnlyList<DimensionWriteOutcome> Outcomes,
	DimensionTextStyle TextStyle,
	DimensionRunTimings Timings);

internal static class SectionDimensionRunner
{
	/// Capture → plan → obstacles → layout → write; <paramref name="setStage"/> names the stage being measured.
	public static SectionDimensionRunResult Run(
		IServiceProvider services,
		UIDocument uiDocument,
		ViewSection view,
		DimensionElementTypes types,
		double maximumExtensionMm,
		double minimumDuctLengthMm,
		ICollection<ElementId> selection,
		SectionRevitFanClassifier fanClassifier,
		Action<string> setStage)
	{
		var revitContext = services.GetRequiredService<IRevitContextAccessor>();
		var configService = services.GetRequiredService<IConfigService>();

		var clock = Stopwatch.StartNew();
		// Returns the milliseconds since the last restart, then restarts. For example, a 120 ms
		// capture followed by a 30 ms plan yields 120 and then 30.
		long Lap()
		{
			long measured = clock.ElapsedMilliseconds;
			clock.Restart();
			return measured;
		}

		setStage("Capture");
		AutoTagLiveProgress.OnPhaseBegin(PhaseKind.ElementExtraction);
		var capture = new SectionDimensionCapture(revitContext, fanClassifier).Capture(types, selection);
		var captureMs = Lap();

		setStage("Plan");
		var plan = SectionDimensionPlanner.Plan(capture.Emission, minimumDuctLengthMm);
		var planMs = Lap();

		// Read before the early return, so even an empty result carries the document's text style.
		var textStyle = DimensionWriter.TextStyle(uiDocument.Document);
		// With no runs there is nothing to lay out or write, so the obstacle, layout and write
		// stages are skipped entirely.
		if (plan.Runs.Count == 0)
			return new SectionDimensionRunResult(
				capture, plan, Array.Empty<DimensionAvoidanceObstacle>(), null,
				Array.Empty<DimensionUnplacedRequest>(), Array.Empty<DimensionWriteOutcome>(), textStyle, null);

		// Built from the view scale and text style; its text height also sizes the obstacle
		// capture below, so both stages use the same clearances.
		var settings = SectionDimensionPlanner.LayoutSettings(capture.ViewScale, textStyle, maximumExtensionMm);

		setStage("Obstacles");
		AutoTagLiveProgress.OnPhaseBegin(PhaseKind.ViewDrawing);
		var obstacleProvider = new DimensionCapture(
			revitContext, services.GetRequiredService<IRevitDataBuilder>(),
			services.GetRequiredService<ICustomDataBuilder>(), configService);
		var drawing = DimensionViewDrawing.Read(uiDocument.Document, view, capture.ViewFrame);
		var obstacles = obstacleProvider.CaptureObstacles(
			capture.ViewFrame, null, settings.Profile.TextHeightMm, drawing, DimensionAvoid.Default, new HashSet<Galvoto.Compute.Emz.EmzTrade>(), runLink: null);
		var obstaclesMs = Lap();

		setStage("Layout");
		AutoTagLiveProgress.OnPhaseBegin(PhaseKind.Placement);
		var layout = DimensionLayoutPlanner.Plan(
			new DimensionLayoutInput([.. plan.Runs.Select(run => run.Request)], obstacles, capture.CropMm, settings));
		// Collects the requests the layout could not place, which are reported alongside the write
		// outcomes.
		var unplaced = DimensionLayoutDiagnosis.Unplaced(layout);
		var layoutMs = Lap();

		setStage("Write");
		AutoTagLiveProgress.OnPhaseBegin(PhaseKind.WriteBack);
		var attempts = new DimensionPlacementAttempts(layout, settings);
		var outcomes = SectionDimensionWriter.Write(
			uiDocument.Document, view, capture.ViewFrame, plan, attempts,
			lockCancelBeforeCommit: true);
		var writeMs = Lap();

		// Timings are listed in stage order: capture, plan, obstacles, layout, write.
		return new(
			capture, plan, obstacles, layout, unplaced, outcomes, textStyle,
			new(captureMs, planMs, obstaclesMs, layoutMs, writeMs));
	}
}
