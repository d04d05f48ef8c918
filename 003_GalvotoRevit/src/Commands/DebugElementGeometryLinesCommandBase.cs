/*
 * Shared command logic that asks the user to pick elements and draws each element's extracted
 * polylines as coloured detail lines in a plan or section view. Subclasses supply four values:
 * which geometry to extract, the dialog title, the transaction name and the line colour. Execute
 * checks the view and, for sections, reads a coordinate frame. It then collects polylines for each
 * element and draws every segment inside one transaction. In sections, each point is projected
 * onto the section plane before the line is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
	public abstract class DebugElementGeometryLinesCommandBase : IExternalCommand
	{
		/// <summary>
		/// Selects the extractor in CollectPolylines, and its lower-cased name appears in the
		/// prompt and result text: Solid becomes "solid".
		/// </summary>
		protected abstract DebugGeometryLineSource LineSource { get; }

		protected abstract string DialogTitle { get; }

		protected abstract string TransactionName { get; }

		protected abstract Color LineColor { get; }

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			// Any exception other than a cancel is logged, copied into message and shown, and the
			// command returns Failed.
			try
			{
				IServiceProvider serviceProvider = GalvotoApplication.EnsureServices();
				IRevitContextScopeFactory revitContextScopeFactory = serviceProvider.GetRequiredService<IRevitContextScopeFactory>();
				IRevitContextAccessor revitContextAccessor = serviceProvider.GetRequiredService<IRevitContextAccessor>();
				using (revitContextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
				{
					RevitCommandContext requiredContext = revitContextAccessor.GetRequiredContext();
					Document document = requiredContext.Document ?? throw new InvalidOperationException(GetType().Name + ": no active document.");
					View activeView = requiredContext.UiDocument?.ActiveView;
					if (activeView is null)
					{
						throw new InvalidOperationException(GetType().Name + ": no active view.");
					}
					if (!(activeView is ViewPlan) && activeView.ViewType != ViewType.Section)
					{
						TaskDialog.Show(DialogTitle, "This command only works in Floor Plan, Ceiling Plan, or Section views.");
						return Result.Cancelled;
					}
					ViewCoordinateFrame sectionFrame = null;
					if (activeView.ViewType == ViewType.Section)
					{
						ViewPlacementContextReadResult viewPlacementContextReadResult = RevitViewContextReader.ReadSectionPlacementContext(activeView);
						if (viewPlacementContextReadResult.Context is null)
						{
							TaskDialog.Show(DialogTitle, "Cannot run in this section view: " + DescribeSectionGateFailure(viewPlacementContextReadResult) + "\n\nUse an active, single, unsplit rectangular model crop with annotation crop disabled.");
							return Result.Cancelled;
						}
						sectionFrame = viewPlacementContextReadResult.Context.CoordinateFrame;
					}
					IList<ElementId> selectedIds;
					try
					{
						// Unlike the bounding-box command, this always opens the picker and
						// ignores any preselection.
						selectedIds = (requiredContext.UiDocument ?? throw new InvalidOperationException("No active UI document.")).Selection.PickObjects(ObjectType.Element, "Select elements to draw " + LineSource.ToString().ToLowerInvariant() + " lines, then click Finish.").Select((Reference r) => r.ElementId)
							.ToList();
					}
					catch (Autodesk.Revit.Exceptions.OperationCanceledException)
					{
						return Result.Cancelled;
					}
					if (selectedIds.Count == 0)
					{
						TaskDialog.Show(DialogTitle, "No elements selected.");
						return Result.Cancelled;
					}
					// These count drawn segments, and elements that got at least one
					// segment.
					int segmentCount = 0;
					int drawnElementCount = 0;
					using Transaction transaction = new Transaction(document, TransactionName);
					transaction.Start();
					foreach (ElementId item in selectedIds)
					{
						// Ids that no longer resolve are skipped but still count in the selectedIds.Count
						// shown as the denominator.
						Element element = document.GetElement(item);
						if (!(element is null))
						{
							// Each inner list is one polyline in model feet, and its consecutive
							// points become segments.
							IReadOnlyList<IReadOnlyList<XYZ>> polylines = CollectPolylines(element, activeView);
							int elementSegments = 0;
							foreach (IReadOnlyList<XYZ> points in polylines)
							{
								elementSegments += DrawPolyline(document, activeView, points, LineColor, sectionFrame);
							}
							// Elements whose polylines yield no drawable segment are left out of
							// both totals.
							if (elementSegments > 0)
							{
								drawnElementCount++;
								segmentCount += elementSegments;
							}
						}
					}
					transaction.Commit();
					TaskDialog.Show(DialogTitle, $"Drew {segmentCount} {LineSource.ToString().ToLowerInvariant()} line segment(s)\n" + $"for {drawnElementCount}/{selectedIds.Count} selected element(s).\n\n" + "Undo (Ctrl+Z) to remove debug geometry.");
					return Result.Succeeded;
				}
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				return Result.Cancelled;
			}
			catch (Exception ex)
			{
				Logger.Error("Debug Element Geometry Lines: " + ex.Message);
				message = "Debug Element Geometry Lines failed: " + ex.Message;
				TaskDialog.Show("Galvoto", message);
				return Result.Failed;
			}
		}

		/// <summary>
		/// A LineSource value other than Solid or Symbol produces no polylines, so nothing is drawn
		/// for it.
		/// </summary>
		private IReadOnlyList<IReadOnlyList<XYZ>> CollectPolylines(Element element, View activeView)
		{
			return LineSource switch
			{
				DebugGeometryLineSource.Solid => RevitViewGeometryExtractor.CollectSolidEdgePolylines(element, false), 
				DebugGeometryLineSource.Symbol => RevitViewGeometryExtractor.CollectSymbolicPolylines(element, activeView), 
				_ => Array.Empty<IReadOnlyList<XYZ>>(), 
			};
		}

		/// <summary>
		/// A polyline of n points yields up to n − 1 segments; for example, 4 points give 3
		/// attempts. The return value counts only the segments actually created, so zero-length
		/// steps and failed creations reduce it.
		/// </summary>
		private static int DrawPolyline(Document doc, View view, IReadOnlyList<XYZ> points, Color color, ViewCoordinateFrame? sectionFrame)
		{
			if (points.Count < 2)
			{
				return 0;
			}
			int drawn = 0;
			for (int i = 0; i < points.Count - 1; i++)
			{
				XYZ a = ToPlotXYZ(points[i], sectionFrame);
				XYZ b = ToPlotXYZ(points[i + 1], sectionFrame);
				if (TryCreateDetailLine(doc, view, a, b, color))
				{
					drawn++;
				}
			}
			return drawn;
		}

		/// <summary>
		/// Returns a point suitable for placing a detail curve in the view.
		/// Plan views: returns as-is. Section views: projects onto the drawing plane.
		/// </summary>
		private static XYZ ToPlotXYZ(XYZ point, ViewCoordinateFrame? sectionFrame)
		{
			if (sectionFrame is null)
			{
				return point;
			}
			// Converts feet to millimetres, projects into the frame's 2D drawing coordinates, then
			// maps back to the model with 0.0 as the last argument and returns to feet. As a
			// result, points at different depths end up in the same plane.
			Point3D pointInModelMm = new Point3D(RevitUnitConverter.ToMm(point.X), RevitUnitConverter.ToMm(point.Y), RevitUnitConverter.ToMm(point.Z));
			Point2D point2DMm = sectionFrame.ProjectModelPointToViewMm(pointInModelMm);
			Point3D point3D = sectionFrame.UnprojectViewPointToModelMm(point2DMm, 0.0);
			return new XYZ(RevitUnitConverter.ToInternalLength(point3D.X), RevitUnitConverter.ToInternalLength(point3D.Y), RevitUnitConverter.ToInternalLength(point3D.Z));
		}

		private static string DescribeSectionGateFailure(ViewPlacementContextReadResult gate)
		{
			return gate.Failure switch
			{
				ViewPlacementContextFailure.AnnotationCropActiveUnsupported => "the annotation crop is active (turn annotation crop off)",
				ViewPlacementContextFailure.AnnotationCropReadFailed => "the annotation crop state could not be read",
				ViewPlacementContextFailure.InvalidViewScale => "the view scale is invalid",
				ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable => "the model crop is not an active, single, unsplit rectangle",
				_ => "the section placement context is unsupported",
			};
		}

		private static bool TryCreateDetailLine(Document doc, View view, XYZ a, XYZ b, Color color)
		{
			// The threshold is 0.001 ft, about 0.3 mm; tiny segments are skipped, so polyline
			// points that repeat or nearly repeat produce no line.
			if (a.DistanceTo(b) < 0.001)
			{
				return false;
			}
			try
			{
				DetailCurve detailCurve = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
				OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
				overrideGraphicSettings.SetProjectionLineColor(color);
				view.SetElementOverrides(detailCurve.Id, overrideGraphicSettings);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
