/*
 * Draws each selected element's Revit bounding boxes as detail-line rectangles in the active plan
 * or section view. Each element gets up to two rectangles: its view-specific box in magenta and
 * its model box in cyan. The command uses the current selection if there is one, and otherwise
 * prompts the user to pick. It then draws every rectangle inside one transaction. Plan views
 * flatten the box onto the XY plane. Section views project the box into the section's 2D frame,
 * take the extents there and map the rectangle back onto the section plane.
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
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
	/// <summary>
	/// Manual mode lets Execute open and commit its own transaction, so all debug lines land in one
	/// undo step.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public sealed class DebugAabbCommand : IExternalCommand
	{
		private const double MmPerFoot = 304.8;

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			IServiceProvider serviceProvider = GalvotoApplication.EnsureServices();
			IRevitContextScopeFactory revitContextScopeFactory = serviceProvider.GetRequiredService<IRevitContextScopeFactory>();
			IRevitContextAccessor revitContextAccessor = serviceProvider.GetRequiredService<IRevitContextAccessor>();
			// GetRequiredContext below reads the context registered by this scope, so it must run
			// inside the using block.
			using (revitContextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
			{
				RevitCommandContext requiredContext = revitContextAccessor.GetRequiredContext();
				Document document = requiredContext.Document ?? throw new InvalidOperationException("DebugAabbCommand: no active document.");
				View activeView = requiredContext.UiDocument?.ActiveView;
				if (activeView is null)
				{
					throw new InvalidOperationException("DebugAabbCommand: no active view.");
				}
				// Any ViewPlan passes, as does any view whose ViewType is Section; every other
				// view cancels before anything is drawn.
				if (!(activeView is ViewPlan) && activeView.ViewType != ViewType.Section)
				{
					TaskDialog.Show("Galvoto Debug AABB", "This command only works in Floor Plan, Ceiling Plan, or Section views.");
					return Result.Cancelled;
				}
				// A null frame sends DrawBoundingBox down the plan path; a non-null frame sends it
				// down the section-projection path.
				ViewCoordinateFrame sectionFrame = null;
				if (activeView.ViewType == ViewType.Section)
				{
					// The section view is usable only if a placement context can be read from it;
					// the failure code is turned into text for the dialog.
					ViewPlacementContextReadResult viewPlacementContextReadResult = RevitViewContextReader.ReadSectionPlacementContext(activeView);
					if (viewPlacementContextReadResult.Context is null)
					{
						TaskDialog.Show("Galvoto Debug AABB", "Cannot run in this section view: " + DescribeSectionGateFailure(viewPlacementContextReadResult) + "\n\nUse an active, single, unsplit rectangular model crop with annotation crop disabled.");
						return Result.Cancelled;
					}
					sectionFrame = viewPlacementContextReadResult.Context.CoordinateFrame;
				}
				ICollection<ElementId> selectedIds;
				try
				{
					UIDocument uiDocument = requiredContext.UiDocument ?? throw new InvalidOperationException("No active UI document.");
					// An existing selection is used as is, and the picker opens only when nothing
					// is preselected.
					selectedIds = uiDocument.Selection.GetElementIds().ToList();
					if (selectedIds.Count == 0)
					{
						// Pressing Escape in the picker throws OperationCanceledException, which
						// is caught below and treated as a cancel.
						selectedIds = uiDocument.Selection.PickObjects(ObjectType.Element, "Select elements to draw Revit bounding boxes, then click Finish.").Select((Reference r) => r.ElementId)
							.ToList();
					}
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					return Result.Cancelled;
				}
				// The picker can still return an empty list if the user clicks Finish without
				// picking anything.
				if (selectedIds.Count == 0)
				{
					TaskDialog.Show("Galvoto Debug AABB", "No elements selected.");
					return Result.Cancelled;
				}
				// The count is of rectangles, not elements: each element can add up to two, one per
				// box.
				int drawnCount = 0;
				using Transaction transaction = new Transaction(document, "Galvoto - Debug AABB");
				transaction.Start();
				foreach (ElementId item in selectedIds)
				{
					Element element = document.GetElement(item);
					if (!(element is null))
					{
						// The view-specific box can be null, for example when the element has no
						// extent in this view; that rectangle is then skipped.
						BoundingBoxXYZ viewBox = element.get_BoundingBox(activeView);
						if (viewBox != null && DrawBoundingBox(document, activeView, viewBox, new Color(204, 0, 255), sectionFrame))
						{
							drawnCount++;
						}
						// Passing null asks for the model box, independent of the view.
						BoundingBoxXYZ modelBox = element.get_BoundingBox(null);
						if (modelBox != null && DrawBoundingBox(document, activeView, modelBox, new Color(0, 204, 255), sectionFrame))
						{
							drawnCount++;
						}
					}
				}
				transaction.Commit();
				TaskDialog.Show("Galvoto Debug AABB", $"Drew {drawnCount} bounding box loop(s).\n\n" + "Magenta = active-view bounding box\nCyan = model/global bounding box" + ((sectionFrame != null) ? "\n(Section: boxes projected to drawing right/up, drawn on the section plane)" : "") + "\n\nUndo (Ctrl+Z) to remove debug geometry.");
				return Result.Succeeded;
			}
		}

		/// <summary>
		/// On the plan path this flattens the box to z = 0 and draws four edges. For example, Min
		/// (1,2,5) and Max (3,4,9) give corners (1,2,0), (3,2,0), (3,4,0) and (1,4,0). If min.X
		/// equals max.X, the bottom and top edges are too short and are skipped, so only two
		/// overlapping sides are drawn. The method returns true if at least one edge was created.
		/// </summary>
		private static bool DrawBoundingBox(Document doc, View view, BoundingBoxXYZ box, Color color, ViewCoordinateFrame? sectionFrame)
		{
			if (sectionFrame != null)
			{
				return DrawSectionBoundingBox(doc, view, sectionFrame, box, color);
			}
			XYZ min = box.Min;
			XYZ max = box.Max;
			XYZ bottomLeft = new XYZ(min.X, min.Y, 0.0);
			XYZ bottomRight = new XYZ(max.X, min.Y, 0.0);
			XYZ topRight = new XYZ(max.X, max.Y, 0.0);
			XYZ topLeft = new XYZ(min.X, max.Y, 0.0);
			int drawnEdges = 0;
			if (TryCreateDetailLine(doc, view, bottomLeft, bottomRight, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, bottomRight, topRight, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, topRight, topLeft, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, topLeft, bottomLeft, color))
			{
				drawnEdges++;
			}
			return drawnEdges > 0;
		}

		/// <summary>
		/// Projects all eight box corners into the view frame in millimetres and keeps their 2D min
		/// and max, giving the smallest drawing-aligned rectangle that encloses the box.
		/// </summary>
		private static bool DrawSectionBoundingBox(Document doc, View view, ViewCoordinateFrame frame, BoundingBoxXYZ box, Color color)
		{
			double minX = double.PositiveInfinity;
			double minY = double.PositiveInfinity;
			double maxX = double.NegativeInfinity;
			double maxY = double.NegativeInfinity;
			double[] xs = new double[2] { box.Min.X, box.Max.X };
			double[] ys = new double[2] { box.Min.Y, box.Max.Y };
			double[] zs = new double[2] { box.Min.Z, box.Max.Z };
			foreach (double xFeet in xs)
			{
				foreach (double yFeet in ys)
				{
					foreach (double zFeet in zs)
					{
						// Revit coordinates are in feet and the frame works in millimetres, so
						// each corner is converted before projection.
						Point3D pointInModelMm = new Point3D(RevitUnitConverter.ToMm(xFeet), RevitUnitConverter.ToMm(yFeet), RevitUnitConverter.ToMm(zFeet));
						Point2D point2DMm = frame.ProjectModelPointToViewMm(pointInModelMm);
						if (point2DMm.X < minX)
						{
							minX = point2DMm.X;
						}
						if (point2DMm.Y < minY)
						{
							minY = point2DMm.Y;
						}
						if (point2DMm.X > maxX)
						{
							maxX = point2DMm.X;
						}
						if (point2DMm.Y > maxY)
						{
							maxY = point2DMm.Y;
						}
					}
				}
			}
			// All eight corners always update the extents unless every projected coordinate is
			// NaN, which makes every comparison false and leaves min above max.
			if (minX > maxX || minY > maxY)
			{
				return false;
			}
			XYZ bottomLeft = ToSectionPlaneXYZ(frame, minX, minY);
			XYZ bottomRight = ToSectionPlaneXYZ(frame, maxX, minY);
			XYZ topRight = ToSectionPlaneXYZ(frame, maxX, maxY);
			XYZ topLeft = ToSectionPlaneXYZ(frame, minX, maxY);
			int drawnEdges = 0;
			if (TryCreateDetailLine(doc, view, bottomLeft, bottomRight, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, bottomRight, topRight, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, topRight, topLeft, color))
			{
				drawnEdges++;
			}
			if (TryCreateDetailLine(doc, view, topLeft, bottomLeft, color))
			{
				drawnEdges++;
			}
			return drawnEdges > 0;
		}

		/// <summary>
		/// Maps a 2D view point in millimetres back to a model point and converts it to Revit
		/// internal feet for NewDetailCurve.
		/// </summary>
		private static XYZ ToSectionPlaneXYZ(ViewCoordinateFrame frame, double xMm, double yMm)
		{
			Point3D point3D = frame.UnprojectViewPointToModelMm(new Point2D(xMm, yMm), 0.0);
			return new XYZ(RevitUnitConverter.ToInternalLength(point3D.X), RevitUnitConverter.ToInternalLength(point3D.Y), RevitUnitConverter.ToInternalLength(point3D.Z));
		}

		private static bool TryCreateDetailLine(Document doc, View view, XYZ a, XYZ b, Color color)
		{
			// Revit internal lengths are feet, so 0.001 is about 0.3 mm; shorter edges are skipped
			// rather than sent to NewDetailCurve.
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

		/// <summary>
		/// Turns the section-gate failure code into a phrase for the cancel dialog; codes not
		/// listed fall back to a generic phrase.
		/// </summary>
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
	}
}
