/*
 * Turns a Revit view into an EMZ drawing by running ViewVisualsCapture on a frame built from the
 * view, dropping drawn elements that produced nothing, and then attaching layer and trade data.
 * Capture checks its inputs and the transaction state, logs a timing breakdown that is only built
 * on demand, then calls ReadLayers to build one layer per host or link source and Classify to map
 * each drawn element back to a model element. LayerIdOf is the key shared by both steps:
 * ReadLayers fills the dictionary with it and Classify indexes that dictionary with it, so both
 * must derive ids the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Captures what a view actually displays (walls, grids, doors, labels -- every Revit
/// category, including linked models) for the EMZ viewer.
///
/// EMZ is only a picture, so this does not need element geometry: the view is exported
/// through Revit's own drawing path and what Revit drew is reported. The viewer draws
/// the same frame Revit drew.
/// </summary>
	internal static class EmzViewDrawingCapture
{
	/// <summary>
	/// The single host layer id; every other layer id is a number's string form, which ReadLayers
	/// parses back into a link instance id.
	/// </summary>
	public const string HostLayerId = "host";

	/// <summary>
	/// Passed to the logger through WriteLazy, so the grouping and summing here only run when the
	/// logger asks for the text.
	/// </summary>
	private static string ExportBreakdown(ViewVisualsCaptureResult result, double captureMs)
	{
		var sb = new StringBuilder();
		sb.Append($"EMZ_EXPORT mode={result.Mode} captureMs={captureMs:F0} exportMs={result.ExportMs:F0} " +
				$"visibleSetMs={result.VisibleSetMs:F0} signatureMs={result.SignatureMs:F0}");
		var context = result.FullContext;
		if (context != null)
		{
			sb.Append(
				$" topLevelElementMs={context.TopLevelElementMs:F0} linkMs={context.LinkMs:F0} " +
				$"visits={context.ElementVisits} linkVisits={context.LinkVisits} callbacks=[");
			sb.Append(string.Join(",", context.CallbackTimes().Select(c => $"{c.Item1}={c.Item2:F0}")));
			sb.Append(']');
			sb.Append($" timeline=[{context.TimelineDiag()}]");
		}

		// Groups drawn elements by category name and kind, sums ticks, segments and texts, and
		// keeps the 25 slowest groups; 40 groups give 25 lines, 3 groups give 3.
		foreach (var group in result.Elements
		         .GroupBy(e => (e.CategoryName, e.Kind))
		         .Select(g => new
		         {
			         g.Key,
			         Elements = g.Count(),
			         Milliseconds = ViewVisualsExportContext.TicksToMs(g.Sum(e => e.Ticks)),
			         Segments = g.Sum(e => e.Segments.SegmentCount),
			         Texts = g.Sum(e => e.Texts.Count),
		         })
		         .OrderByDescending(g => g.Milliseconds)
		         .Take(25))
		{
			sb.Append(
				$"\nEMZ_EXPORT_CATEGORY name=\"{group.Key.CategoryName}\" kind={group.Key.Kind} " +
				$"elements={group.Elements} ms={group.Milliseconds:F0} segments={group.Segments} texts={group.Texts}");
		}

		return sb.ToString();
	}

	/// <summary>
	/// Captures the drawing.
	/// </summary>
	/// <exception cref="ArgumentNullException"> When document or view are null.</exception>
		/// <exception cref="EmzViewDrawingException">When the drawing could not be captured or is empty.</exception>
	public static EmzViewDrawing Capture(Document document, View view)
	{
		if (document == null)
		{
			throw new ArgumentNullException(nameof(document));
		}

		if (view == null)
		{
			throw new ArgumentNullException(nameof(view));
		}

		// Capture is refused while the document is modifiable, that is, inside an open
		// transaction.
		if (document.IsModifiable)
		{
			// Export needs a committed model.
				throw new EmzViewDrawingException("The view drawing must be captured outside an open transaction.");
		}

			var total = System.Diagnostics.Stopwatch.StartNew();

			ViewVisualsFrame frame;
			ViewVisualsCaptureResult result;
			// Only Revit application, invalid-operation and argument exceptions are wrapped into
			// EmzViewDrawingException; any other exception propagates unchanged.
			try
			{
				frame = new ViewVisualsFrame(view);
				result = ViewVisualsCapture.Capture(document, view, frame, forceFull: false);
			}
			catch (Exception exception)
				when (exception is Autodesk.Revit.Exceptions.ApplicationException
				      or InvalidOperationException
				      or ArgumentException)
		{
				throw new EmzViewDrawingException("Revit could not export the view drawing: " + exception.Message, exception);
			}

			// captureMs covers both frame construction and the capture call; the stopwatch is
			// restarted below so that classifyMs measures layers and classification alone.
			var captureMs = total.Elapsed.TotalMilliseconds;
			AutoTagPerformanceDiagnosticsLogger.WriteLazy(
					() => ExportBreakdown(result, captureMs));

			// Elements that drew nothing are dropped first, so layers, classification and the
			// totals only reflect visible output.
			var kept = result.Elements.Where(e => e.HasAny).ToList();
		if (kept.Count == 0)
		{
				throw new EmzViewDrawingException("Revit drew nothing in this view.");
		}

		// Trade from the model, per link.
			total.Restart();
			var layers = ReadLayers(document, view, kept);
			var elements = Classify(document, view, kept, layers);

			var classifyMs = total.Elapsed.TotalMilliseconds;
			var segmentTotal = kept.Sum(e => e.Segments.SegmentCount);
			var textTotal = kept.Sum(e => e.Texts.Count);
			Trail.Checkpoint(
					"Emz.ViewDrawing",
					$"{result.Mode} capture={captureMs:F0}ms classify={classifyMs:F0}ms " +
					$"elements={kept.Count} segments={segmentTotal} texts={textTotal} layers={layers.Count}" +
					(result.FallbackReason == null ? "" : $" (full because: {result.FallbackReason})") +
					$"; last change: {ViewVisualsCache.LastChangeDiag}");

			return new EmzViewDrawing(
				frame,
				layers.Values.ToList(),
				elements,
				result.Mode,
				captureMs,
				classifyMs,
				segmentTotal,
				textTotal);
	}

	/// <summary>
	/// A positive CacheLinkKey wins; otherwise a negative LinkInstanceId means host. With
	/// CacheLinkKey 0 and LinkInstanceId -1 the result is "host"; with CacheLinkKey 0 and
	/// LinkInstanceId 7 it is "7".
	/// </summary>
	private static string LayerIdOf(ViewVisualElement e)
		=> e.CacheLinkKey > 0 ? e.CacheLinkKey.ToString()
			: e.LinkInstanceId < 0 ? HostLayerId
				: e.LinkInstanceId.ToString();

	/// <summary>Keyed by layer id.</summary>
		private static Dictionary<string, EmzViewDrawingLayer> ReadLayers(
			Document document,
			View view,
			IReadOnlyList<ViewVisualElement> visuals)
	{
		// The host layer is seeded even when no host element was drawn, so the result always
		// contains it, and it is never marked halftone here.
		var layers = new Dictionary<string, EmzViewDrawingLayer>(StringComparer.Ordinal)
		{
			[HostLayerId] = new(HostLayerId, document.Title, IsLink: false, IsHalftone: false),
		};

		var layerHidden = false;
		var layersResolved = false;
		foreach (var v in visuals)
		{
			var layerId = LayerIdOf(v);
			if (layers.ContainsKey(layerId))
			{
				continue;
			}

			// Any id that is not already in the dictionary came from LayerIdOf as a number's
			// string form, so it parses back to a long.
			var linkInstanceId = long.Parse(layerId);
			// The links-category check depends only on the document and the view, so it runs at
			// most once, and only when a link layer appears.
			if (!layersResolved)
			{
				layerHidden = HalftoneOverrideReader.IsRevitLinksCategoryHiddenOrHalftone(document, view);
				layersResolved = true;
			}

			var link = document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(linkInstanceId)) as RevitLinkInstance;
			var name = RevitElementKeyResolver.TryReadLinkName(document, linkInstanceId) ?? $"Link {linkInstanceId}";
			// A link layer is halftone when the links category is hidden or halftone, or when that
			// instance has its own halftone override; if the id does not resolve to a
			// RevitLinkInstance, only the category check applies.
			var isHalftone = layerHidden || link != null && HalftoneOverrideReader.IsLinkHalftone(document, view, link);
			layers[layerId] = new(layerId, name, IsLink: true, isHalftone);
		}

		return layers;
	}

	/// <summary>Resolve each drawn element in the model to its trade, in the model's own terms.</summary>
		private static List<EmzViewDrawingElement> Classify(
			Document document,
			View view,
			IReadOnlyList<ViewVisualElement> visuals,
			IReadOnlyDictionary<string, EmzViewDrawingLayer> layers)
	{
		var classifier = new RevitTradeClassifier();
		// Kept parallel to visuals by index, so that the second pass can pair each visual with its
		// element or with null.
		var resolvedElements = new Element[visuals.Count];
		// Grouping resolved elements by owning document lets HalftoneOverrideReader.Resolve run
		// once per document instead of once per element.
		var byDocument = new Dictionary<Document, List<Element>>();
		var unresolved = 0;
		for (var i = 0; i < visuals.Count; i++)
		{
			var v = visuals[i];
			// Host visuals carry a negative link id, which is clamped to 0 for the key.
			var key = new ElementKey(v.ElementId, Math.Max(v.LinkInstanceId, 0));
			if (!RevitElementKeyResolver.TryResolveElement(document, key, out var element, out _))
			{
				// Dimensions, elevation markers and levels are Revit annotation that will always
				// resolve to Other.
				if (!v.IsAnnotation)
				{
					// Only non-annotation misses are counted, for the checkpoint at the end.
					unresolved++;
				}

				continue;
			}

			resolvedElements[i] = element;
			if (!byDocument.TryGetValue(element.Document, out var group))
			{
				byDocument[element.Document] = group = [];
			}

			group.Add(element);
		}

		var hiddenByDocument = new Dictionary<Document, IReadOnlyCollection<long>>();
		foreach (var entry in byDocument)
		{
			hiddenByDocument[entry.Key] = HalftoneOverrideReader.Resolve(entry.Key, view, entry.Value);
		}

			var elements = new List<EmzViewDrawingElement>(visuals.Count);
		for (var i = 0; i < visuals.Count; i++)
		{
			var v = visuals[i];
			var element = resolvedElements[i];
			var layerId = LayerIdOf(v);

			var isDetailCurve = element is DetailCurve;
			// Annotations and detail curves become Annotation first, unresolved elements fall back
			// to Other, and only then does the category classifier decide.
			var trade = v.IsAnnotation || isDetailCurve
				? EmzTrade.Annotation
				: element == null
					? EmzTrade.Other
					: classifier.Classify(element.Category);
			// This lookup cannot miss, because ReadLayers added LayerIdOf for every visual in the
			// same list; hiddenByDocument also has an entry for every resolved element's document.
			var isHalftone = layers[layerId].IsHalftone
				|| (element != null && hiddenByDocument[element.Document].Contains(v.ElementId));
				// Halftone elements never block tags.
				var blocksTags = !isHalftone && BlocksTags(v, element);
				var info = new EmzViewDrawingElement(v, layerId, trade, isHalftone, blocksTags);
				elements.Add(info);
		}

		if (unresolved > 0)
		{
				Trail.Checkpoint(
					"Emz.ViewDrawing.Unresolved",
					$"{unresolved} drawn elements have trade Other (e.g. nested links)");
		}

		return elements;
	}

	/// <summary>
	/// Whether tags must keep clear of a drawn element: model geometry, text notes, host
	/// elements of one annotation category, and host detail lines that count as obstacles.
	/// </summary>
	private static bool BlocksTags(ViewVisualElement visual, Element? element)
	{
		// A curve element blocks only when it is a host detail curve that passes the obstacle
		// filter, so model curves never block.
		if (element is CurveElement curve)
		{
			return curve is DetailCurve
				&& visual.LinkInstanceId < 0
				&& RevitDataBuilder.ShouldIncludeDetailLineObstacle(curve);
		}

		// Non-annotation elements always block; among annotations, text notes block, and so do
		// host elements of the single category whose id is compared here.
		return !visual.IsAnnotation
			|| element is TextNote
			|| visual.LinkInstanceId < 0 && element?.Category is { } category && category.Id.GetIdValue() == -2000150L;
	}
}
