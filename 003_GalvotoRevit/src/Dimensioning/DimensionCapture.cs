using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Dimensioning
{
	/*
 * Captures the inputs dimension planning consumes from the active Revit view: the run data,
 * the selection, the view frame and crop, the pairs already dimensioned and the obstacles
 * already drawn in the view.
*/
	internal sealed class DimensionCapture
	{
		private readonly IRevitContextAccessor _contextAccessor;

		private readonly IRevitDataBuilder _revitDataBuilder;

		private readonly ICustomDataBuilder _customDataBuilder;

		private readonly IConfigService _configService;

		public DimensionCapture(IRevitContextAccessor contextAccessor, IRevitDataBuilder revitDataBuilder, ICustomDataBuilder customDataBuilder, IConfigService configService)
		{
			_contextAccessor = contextAccessor;
			_revitDataBuilder = revitDataBuilder;
			_customDataBuilder = customDataBuilder;
			_configService = configService;
		}

		public DimensionCaptureResult Capture(ICollection<ElementId>? selection, long? linkInstanceId, IReadOnlyList<DimensionGrid> grids, DimensionTargetCapture targets, double reachPastEndMm)
		{
			ViewPlan view = ActivePlan().view;
			ViewCoordinateFrame viewFrame = RevitViewContextReader.ReadCoordinateFrame(view);
			System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
			RawPipelineData rawPipelineData = _revitDataBuilder.BuildMappingFreeDuctRunData(selection, linkInstanceId, false);
			// Read time is taken before the restart so the two timings do not overlap.
			long readMs = stopwatch.ElapsedMilliseconds;
			stopwatch.Restart();
			PipelineModel pipelineModel = _customDataBuilder.Build(rawPipelineData, _configService.Current);
			Trail.Checkpoint("AutoDimension.DuctParts", $"readMs={readMs} buildMs={stopwatch.ElapsedMilliseconds}");
			// Without a selection, every host duct in the built model counts as selected. With
			// one, each id gets the link instance key, so the ids must belong to that link when
			// one is given.
			HashSet<ElementKey> selected = ((!(selection is null)) ? (from id in selection
			select Key(id, linkInstanceId)).ToHashSet() : (from duct in pipelineModel.Ducts
			where duct.ElementId.IsHost
			select duct.ElementId).ToHashSet());
			return new DimensionCaptureResult(new DimensionEmissionInput(pipelineModel, ReadOnlySetHelper.Create(selected), grids, viewFrame, reachPastEndMm), CropBounds(ViewCropExtractor.GetCropBoundaryMm(view), viewFrame), view.Scale, DimensionedPairs(targets, selected));
		}

		public PipeDimensionCaptureResult CapturePipes(ICollection<ElementId>? selection, long? linkInstanceId, IReadOnlyList<DimensionGrid> grids, DimensionTargetCapture targets, double reachPastEndMm)
		{
			ViewPlan view = ActivePlan().view;
			ViewCoordinateFrame viewFrame = RevitViewContextReader.ReadCoordinateFrame(view);
			RawPipelineData rawPipelineData = _revitDataBuilder.BuildMappingFreePipeRunData(selection, linkInstanceId);
			// The selected set is the pipe segments actually read, not the raw selection, so ids
			// that gave no segment never count.
			HashSet<ElementKey> selected = rawPipelineData.PipeSegments.Select((RawPipeSegment pipe) => pipe.ElementId).ToHashSet();
			return new PipeDimensionCaptureResult(new PipeDimensionEmissionInput(rawPipelineData, ReadOnlySetHelper.Create(selected), grids, viewFrame, _configService.Current.GlobalSettings.PipeAngleLimits, reachPastEndMm), CropBounds(ViewCropExtractor.GetCropBoundaryMm(view), viewFrame), view.Scale, DimensionedPairs(targets, selected));
		}

		/// <summary>
		/// Every body already visible in the active plan or section, projected to view-drawing
		/// space: pre-existing tags and their leaders, drawn model linework, existing dimensions
		/// and other annotation with text. Linework and leaders are split into pieces no longer
		/// than the given maximum.
		/// </summary>
		public IReadOnlyList<DimensionAvoidanceObstacle> CaptureObstacles(ViewCoordinateFrame frame, IReadOnlyCollection<Rect2D> regionsMm, double maximumPieceMm, DimensionViewDrawing drawing, DimensionAvoid avoid, ICollection<EmzTrade> dimensioned, long? runLink)
		{
			ArgumentNullException.ThrowIfNull(frame);
			var (document, view) = ActiveSupportedView();
			List<DimensionAvoidanceObstacle> obstacles = new List<DimensionAvoidanceObstacle>();
			// Each segment is split into pieces no longer than the maximum piece length.
			void AddSegment(string id, DimensionObstacleKind kind, Point2D start, Point2D end)
			{
				obstacles.AddRange(DimensionObstacleShapes.Segment(id, kind, start, end, maximumPieceMm));
			}
			// A non-null but empty region list means nothing is in scope, so no obstacles are
			// returned; a null list means the whole view is searched.
			if (regionsMm is not null && regionsMm.Count == 0)
			{
				return obstacles;
			}
			// Regions arrive in drawing-space mm and are turned back into model-frame footprints,
			// because the scope tests elements against model geometry.
			ViewLocalCollisionScope scope = regionsMm is null ? null : ViewLocalCollisionScope.FromPlanRegionsMm(view, regionsMm.Select((Rect2D region) => ToModelBounds(region, frame)).ToArray());
			System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
			// Progress steps 0, 1 and 2 follow the order tags, drawn linework, then annotation.
			AutoTagLiveProgress.BeginStep(0, 0);
			// Only host tag ids are recorded; the annotation pass skips these ids so a tag is not
			// counted twice, once as a tag and again as text.
			HashSet<long> tagIds = new HashSet<long>();
			foreach (PreExistingTagObstacle tag in PreExistingTagObstacleCollector.Collect(document, view, scope, frame))
			{
				if (tag.TagElementId.IsHost)
				{
					tagIds.Add(tag.TagElementId.ElementId);
				}
				obstacles.Add(new DimensionAvoidanceObstacle($"Tag {tag.TagElementId}", DimensionObstacleKind.Tag, tag.TagRect));
				foreach (LeaderSegment2D segment in tag.LeaderSegments)
				{
					AddSegment($"Tag {tag.TagElementId} leader", DimensionObstacleKind.LineSegment, segment.Start, segment.End);
				}
			}
			long tagsMs = stopwatch.ElapsedMilliseconds;
			stopwatch.Restart();
			AutoTagLiveProgress.BeginStep(1, 0);
			// Recording the count first lets the drawing's share be logged on its own.
			int modelBoxStart = obstacles.Count;
			obstacles.AddRange(drawing.Obstacles(avoid, dimensioned, runLink, regionsMm, maximumPieceMm));
			int modelBoxes = obstacles.Count - modelBoxStart;
			long modelMs = stopwatch.ElapsedMilliseconds;
			stopwatch.Restart();
			AutoTagLiveProgress.BeginStep(2, 0);
			var (dimensions, texts) = AddViewAnnotation(document, view, scope, frame, tagIds, obstacles, AddSegment);
			Trail.Checkpoint("AutoDimension.ObstacleParts", $"tags={tagIds.Count} tagsMs={tagsMs} model={modelBoxes} modelMs={modelMs} dimensions={dimensions} texts={texts} annotationMs={stopwatch.ElapsedMilliseconds}");
			Logger.Info($"DimensionCapture: {obstacles.Count} obstacle boxes from {tagIds.Count} tags, {modelBoxes} from drawn model linework ({avoid}), {dimensions} existing dimensions, {texts} other annotations with text.");
			return obstacles;
		}

		/// <summary>
		/// Dimensions and text-bearing annotation already visible in the plan, in the same frame
		/// as the placement boxes. Each element's stored drawing is read first; elements without
		/// one are exported from the view instead, and their text boxes and strokes are converted
		/// to view-drawing coordinates.
		/// </summary>
		private static (int dimensions, int texts) AddViewAnnotation(Document document, View view, ViewLocalCollisionScope scope, ViewCoordinateFrame frame, HashSet<long> tagIds, List<DimensionAvoidanceObstacle> obstacles, Action<string, DimensionObstacleKind, Point2D, Point2D> addStrokes)
		{
			AutoTagPerformanceDiagnosticsLogger.TimingScope collectTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.obstacles.annotation.collect");
			// Keeps dimensions and view-owned annotation, then drops imports, curve elements,
			// filled regions and tags already captured above. Elements outside the scoped regions
			// are dropped only when a scope exists.
			Element[] candidates = (from element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().WherePasses(new LogicalOrFilter(new ElementClassFilter(typeof(Dimension)), new ElementOwnerViewFilter(ElementId.InvalidElementId, true))).ToElements()
				where !(element is ImportInstance) && !(element is CurveElement) && !(element is FilledRegion) && !tagIds.Contains(element.Id.GetIdValue())
				where scope is null || scope.IntersectsAnnotationBox(BoxOrNull(element, view), out var _)
				select element).ToArray();
			// Disposed before the count is written, so this timing covers collection only.
			collectTiming.Dispose();
			AutoTagPerformanceDiagnosticsLogger.Write($"OBSTACLE_ANNOTATION elements={candidates.Length} scoped={scope != null}");
			if (candidates.Length == 0)
			{
				return (dimensions: 0, texts: 0);
			}
			int dimensions = 0;
			int texts = 0;
			Point2D ToPoint(XYZ feet)
			{
				return DrawingSpaceObstacleProjection.ProjectModelFeet(feet, frame);
			}
			void AddCapture(ElementId id, bool isDimension, IEnumerable<IReadOnlyList<XYZ>> textCorners, IEnumerable<(XYZ Start, XYZ End)> strokes)
			{
				// A dimension counts even without measured text; other annotation needs text.
				IReadOnlyList<XYZ>[] obstacleTextCorners = textCorners.Where((IReadOnlyList<XYZ> points) => points.Count > 0).ToArray();
				if (!isDimension && obstacleTextCorners.Length == 0)
				{
					return;
				}
				if (isDimension)
				{
					dimensions++;
				}
				else
				{
					texts++;
				}
				// Gives ids such as "Dimension 123"; text boxes add " text" and strokes reuse the
				// bare id.
				string baseId = $"{(isDimension ? "Dimension" : "Annotation")} {id.GetIdValue()}";
				foreach (IReadOnlyList<XYZ> textPoints in obstacleTextCorners)
				{
					Point2D[] drawnPoints = textPoints.Select(ToPoint).ToArray();
					// Text corners become an axis-aligned box in drawing space, so rotated text
					// takes its whole bounding rectangle.
					obstacles.Add(new DimensionAvoidanceObstacle(baseId + " text", isDimension ? DimensionObstacleKind.DimensionValue : DimensionObstacleKind.Text, new Rect2D(drawnPoints.Min((Point2D p) => p.X), drawnPoints.Min((Point2D p) => p.Y), drawnPoints.Max((Point2D p) => p.X), drawnPoints.Max((Point2D p) => p.Y))));
				}
				DimensionObstacleKind strokeKind = ((!isDimension) ? DimensionObstacleKind.LineSegment : DimensionObstacleKind.DimensionStroke);
				foreach (var (start, end) in strokes)
				{
					addStrokes(baseId, strokeKind, ToPoint(start), ToPoint(end));
				}
			}
			// The stored drawing is read first; only elements without one fall back to the exporter.
			StoredDrawingReader stored = StoredDrawingReader.TryOpen(document, out string _);
			HashSet<ElementId> exportFallback = new HashSet<ElementId>();
			foreach (Element element in candidates)
			{
				using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.obstacles.annotation.stored"))
				{
					// With no stored-drawing reader, every candidate falls back to the export
					// pass.
					StoredDrawing drawing = stored?.ReadDrawing(view, element.Id);
					if (drawing is null)
					{
						exportFallback.Add(element.Id);
						continue;
					}
					// Built with obstacle ink on, so the stored drawing's strokes and text sets
					// feed obstacles here.
					TagFootprintMeasurementExporter.TagFootprintCapture tag = TagFootprintMeasurementExporter.MultiTagFootprintExportContext.BuildCaptureFromStoredDrawing(drawing, view.Scale, obstacleInk: true);
					List<IReadOnlyList<XYZ>> textCoverage = new List<IReadOnlyList<XYZ>>();
					if (tag is not null)
					{
						textCoverage.AddRange(tag.TextPointSets);
					}
					// Value text ink is added only for dimensions whose type resolves to a
					// DimensionType; unseen text never becomes an obstacle.
					if (element is Dimension dimension && document.GetElement(dimension.GetTypeId()) is DimensionType dimensionType)
					{
						foreach (StoredPlainText text in drawing.PlainTexts)
						{
							if (!text.Unseen && DimensionValueSizes.InkCorners(text, dimensionType, view.Scale) is IReadOnlyList<XYZ> corners)
							{
								textCoverage.Add(corners);
							}
						}
					}
					AddCapture(element.Id, element is Dimension, textCoverage, tag?.ExportedModelSegments ?? Enumerable.Empty<(XYZ Start, XYZ End)>());
				}
			}
			AutoTagPerformanceDiagnosticsLogger.Write($"OBSTACLE_ANNOTATION stored={candidates.Length - exportFallback.Count} exportFallback={exportFallback.Count}");
			// When every candidate had a stored drawing, the view export is skipped entirely.
			if (exportFallback.Count == 0)
			{
				return (dimensions, texts);
			}
			using AutoTagPerformanceDiagnosticsLogger.TimingScope exportTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.obstacles.annotation.export");
			// The export context is limited to the fallback ids, so elements already read from
			// stored drawings are not captured again.
			TagFootprintMeasurementExporter.MultiTagFootprintExportContext exportContext = new TagFootprintMeasurementExporter.MultiTagFootprintExportContext(exportFallback, null, null, null);
			// With ShouldStopOnError off, an error on one element does not end the export for the
			// rest.
			CustomExporter exporter = new CustomExporter(document, exportContext)
			{
				Export2DIncludingAnnotationObjects = true,
				IncludeGeometricObjects = true,
				ShouldStopOnError = false
			};
			using (exporter)
			{
				exporter.Export(view);
			}
			foreach (var (elementId, capture) in exportContext.Captures)
			{
				// The element is looked up again here because the export captures carry only ids.
				AddCapture(elementId, document.GetElement(elementId) is Dimension, capture.TextPointSets, capture.ExportedModelSegments);
			}
			return (dimensions: dimensions, texts: texts);
		}

		private static ElementKey Key(ElementId id, long? linkInstanceId)
		{
			if (!linkInstanceId.HasValue)
			{
				return ElementKey.Host(id.GetIdValue());
			}
			// A linked key pairs the link instance id with the element id inside the link.
			return ElementKey.Linked(linkInstanceId.GetValueOrDefault(), id.GetIdValue());
		}

		internal static IReadOnlySet<(long First, long Second)> DimensionedPairs(DimensionTargetCapture capture, HashSet<ElementKey> selected)
		{
			// Only pairs whose second element is in the selection survive. The result holds the
			// planner id and the bare element id, so any link instance id is dropped.
			return ReadOnlySetHelper.Create((from p in capture.ExistingPairs
			where selected.Contains(p.Element)
			select (capture.PlannerIds[p.Target], p.Element.ElementId)).ToHashSet());
		}

		private (Document document, ViewPlan view) ActivePlan()
		{
			RevitCommandContext requiredContext = _contextAccessor.GetRequiredContext();
			Document document = requiredContext.Document ?? throw new InvalidOperationException("DimensionCapture: no active document.");
			View activeView = requiredContext.UiDocument?.ActiveView;
			// Duct and pipe capture accept only non-template floor plans; obstacle capture also
			// accepts sections.
			if (activeView is not ViewPlan view || activeView.ViewType != ViewType.FloorPlan || activeView.IsTemplate)
			{
				throw new InvalidOperationException("DimensionCapture: the active view must be a floor plan.");
			}
			return (document, view);
		}

		private (Document document, View view) ActiveSupportedView()
		{
			RevitCommandContext requiredContext = _contextAccessor.GetRequiredContext();
			Document document = requiredContext.Document ?? throw new InvalidOperationException("DimensionCapture: no active document.");
			View activeView = requiredContext.UiDocument?.ActiveView;
			if (activeView is not (ViewPlan { ViewType: ViewType.FloorPlan, IsTemplate: false }) && activeView is not (ViewSection { ViewType: ViewType.Section, IsTemplate: false }))
			{
				throw new InvalidOperationException("DimensionCapture: the active view must be a floor plan or section.");
			}
			return (document, activeView);
		}

		internal static Rect2D? ViewCrop(View view, ViewCoordinateFrame frame)
		{
			return CropBounds(ViewCropExtractor.GetCropBoundaryMm(view), frame);
		}

		/// <summary>
		/// The crop frame projected into the placer's view-drawing space, as an axis-aligned
		/// rectangle; an uncropped view has no bounds.
		/// </summary>
		private static Rect2D? CropBounds(PlacementCropBoundary crop, ViewCoordinateFrame frame)
		{
			if (crop.IsUncropped)
			{
				return null;
			}
			// All crop loops are flattened and placed at the frame origin height, so a
			// non-rectangular or multi-loop crop yields its single enclosing rectangle.
			Point2D[] projected = crop.Loops.SelectMany((IReadOnlyList<Point2D> loop) => loop).Select((Point2D point) => frame.ProjectModelPointToViewMm(new Point3D(point.X, point.Y, frame.ModelOriginMm.Z))).ToArray();
			return new Rect2D(projected.Min((Point2D p) => p.X), projected.Min((Point2D p) => p.Y), projected.Max((Point2D p) => p.X), projected.Max((Point2D p) => p.Y));
		}

		/// <summary>A drawing-space (mm) rectangle back to the model-frame footprint.</summary>
		private static Rect2D ToModelBounds(Rect2D drawingMm, ViewCoordinateFrame frame)
		{
			// All four corners are unprojected at depth zero and re-bounded. In a rotated view the
			// model footprint is larger than the drawing rectangle; a 45° turn of a 10 by 10
			// square gives about 14.1 by 14.1.
			Point3D[] corners = (from corner in new Point2D[4]
			{
				new Point2D(drawingMm.MinX, drawingMm.MinY),
				new Point2D(drawingMm.MaxX, drawingMm.MinY),
				new Point2D(drawingMm.MaxX, drawingMm.MaxY),
				new Point2D(drawingMm.MinX, drawingMm.MaxY)
			}
				select frame.UnprojectViewPointToModelMm(corner, 0d)).ToArray();
			return new Rect2D(corners.Min((Point3D p) => p.X), corners.Min((Point3D p) => p.Y), corners.Max((Point3D p) => p.X), corners.Max((Point3D p) => p.Y));
		}

		private static BoundingBoxXYZ BoxOrNull(Element element, View view)
		{
			try
			{
				return element.get_BoundingBox(view);
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException)
			{
				// An element without a box in this view gives no evidence of a conflict.
				return null;
			}
		}
	}
}
