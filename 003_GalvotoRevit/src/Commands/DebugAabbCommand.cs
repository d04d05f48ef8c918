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
	/// Draws each element's bounding boxes as rectangles of detail lines in plan or section views.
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
			using (revitContextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
			{
				RevitCommandContext requiredContext = revitContextAccessor.GetRequiredContext();
				Document document = requiredContext.Document ?? throw new InvalidOperationException("DebugAabbCommand: no active document.");
				View activeView = requiredContext.UiDocument?.ActiveView;
				if (activeView is null)
				{
					throw new InvalidOperationException("DebugAabbCommand: no active view.");
				}
				if (!(activeView is ViewPlan) && activeView.ViewType != ViewType.Section)
				{
					TaskDialog.Show("Galvoto Debug AABB", "This command only works in Floor Plan, Ceiling Plan, or Section views.");
					return Result.Cancelled;
				}
				ViewCoordinateFrame sectionFrame = null;
				if (activeView.ViewType == ViewType.Section)
				{
					ViewPlacementContextReadResult viewPlacementContextReadResult = RevitViewContextReader.ReadSectionPlacementContext(activeView);
					if (viewPlacementContextReadResult.Context is null)
					{
						TaskDialog.Show("Galvoto Debug AABB", "Cannot run in this section view: " + DescribeSectionGateFailure(viewPlacementContextReadResult) + "\n\nUse an active, single, unsplit rectangular model crop with annotation crop disabled.");
						return Result.Cancelled;
					}
					sectionFrame = viewPlacementContextReadResult.Context.CoordinateFrame;
				}
				ICollection<ElementId> list;
				try
				{
					UIDocument obj = requiredContext.UiDocument ?? throw new InvalidOperationException("No active UI document.");
					// A non-empty preselection is used as-is; the pick prompt appears only when
					// nothing is preselected.
					list = obj.Selection.GetElementIds().ToList();
					if (list.Count == 0)
					{
						list = obj.Selection.PickObjects(ObjectType.Element, "Select elements to draw Revit bounding boxes, then click Finish.").Select((Reference r) => r.ElementId)
							.ToList();
					}
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					return Result.Cancelled;
				}
				if (list.Count == 0)
				{
					TaskDialog.Show("Galvoto Debug AABB", "No elements selected.");
					return Result.Cancelled;
				}
				// num counts rectangles, not elements: each element can add up to two, one per
				// box.
				int num = 0;
				using Transaction transaction = new Transaction(document, "Galvoto - Debug AABB");
				transaction.Start();
				foreach (ElementId item in list)
				{
					Element element = document.GetElement(item);
					if (!(element is null))
					{
						// View-specific box, drawn magenta. It can be null, and then nothing is
						// drawn for it.
						BoundingBoxXYZ boundingBox = element.get_BoundingBox(activeView);
						if (boundingBox != null && DrawBoundingBox(document, activeView, boundingBox, new Color(204, 0, 255), sectionFrame))
						{
							num++;
						}
						// Passing null asks for the model box, drawn cyan, so the two can be
						// compared.
						BoundingBoxXYZ boundingBox2 = element.get_BoundingBox(null);
						if (boundingBox2 != null && DrawBoundingBox(document, activeView, boundingBox2, new Color(0, 204, 255), sectionFrame))
						{
							num++;
						}
					}
				}
				transaction.Commit();
				TaskDialog.Show("Galvoto Debug AABB", $"Drew {num} bounding box loop(s).\n\n" + "Magenta = active-view bounding box\nCyan = model/global bounding box" + ((sectionFrame != null) ? "\n(Section: boxes projected to drawing right/up, drawn on the section plane)" : "") + "\n\nUndo (Ctrl+Z) to remove debug geometry.");
				return Result.Succeeded;
			}
		}

		private static bool DrawBoundingBox(Document doc, View view, BoundingBoxXYZ box, Color color, ViewCoordinateFrame? sectionFrame)
		{
			if (sectionFrame != null)
			{
				return DrawSectionBoundingBox(doc, view, sectionFrame, box, color);
			}
			XYZ min = box.Min;
			XYZ max = box.Max;
			// Z is set to 0 for all four corners, so they lie in one plane and only the XY extent
			// is outlined.
			XYZ a = new XYZ(min.X, min.Y, 0.0);
			XYZ xYZ = new XYZ(max.X, min.Y, 0.0);
			XYZ xYZ2 = new XYZ(max.X, max.Y, 0.0);
			XYZ xYZ3 = new XYZ(min.X, max.Y, 0.0);
			int num = 0;
			if (TryCreateDetailLine(doc, view, a, xYZ, color))
			{
				num++;
			}
			if (TryCreateDetailLine(doc, view, xYZ, xYZ2, color))
			{
				num++;
			}
			if (TryCreateDetailLine(doc, view, xYZ2, xYZ3, color))
			{
				num++;
			}
			if (TryCreateDetailLine(doc, view, xYZ3, a, color))
			{
				num++;
			}
			// True if at least one of the four edges was drawn.
			return num > 0;
		}

		/// <summary>
		/// Projects all eight box corners into view millimetres and draws their 2D min/max
		/// rectangle on the section plane. Corners projecting to X -500..1200 and Y 0..3000 give
		/// the rectangle (-500,0)-(1200,3000).
		/// </summary>
		private static bool DrawSectionBoundingBox(Document doc, View view, ViewCoordinateFrame frame, BoundingBoxXYZ box, Color color)
		{
			// These start at opposite infinities so the first corner always replaces them.
			double num = double.PositiveInfinity;
			double num2 = double.PositiveInfinity;
			double num3 = double.NegativeInfinity;
			double num4 = double.NegativeInfinity;
			double[] array = new double[2] { box.Min.X, box.Max.X };
			double[] array2 = new double[2] { box.Min.Y, box.Max.Y };
			double[] array3 = new double[2] { box.Min.Z, box.Max.Z };
			foreach (double inputFeet in array)
			{
				foreach (double inputFeet2 in array2)
				{
					foreach (double inputFeet3 in array3)
					{
						Point3D pointInModelMm = new Point3D(RevitUnitConverter.ToMm(inputFeet), RevitUnitConverter.ToMm(inputFeet2), RevitUnitConverter.ToMm(inputFeet3));
						Point2D point2DMm = frame.ProjectModelPointToViewMm(pointInModelMm);
						if (point2DMm.X < num)
						{
							num = point2DMm.X;
						}
						if (point2DMm.Y < num2)
						{
							num2 = point2DMm.Y;
						}
						if (point2DMm.X > num3)
						{
							num3 = point2DMm.X;
						}
						if (point2DMm.Y > num4)
						{
							num4 = point2DMm.Y;
						}
					}
				}
			}
			// NaN coordinates never win a comparison, so the bounds would keep their infinite
			// starts; this check rejects that case.
			if (num > num3 || num2 > num4)
			{
				return false;
			}
			XYZ a = ToSectionPlaneXYZ(frame, num, num2);
			XYZ xYZ = ToSectionPlaneXYZ(frame, num3, num2);
			XYZ xYZ2 = ToSectionPlaneXYZ(frame, num3, num4);
			XYZ xYZ3 = ToSectionPlaneXYZ(frame, num, num4);
			int num5 = 0;
			if (TryCreateDetailLine(doc, view, a, xYZ, color))
			{
				num5++;
			}
			if (TryCreateDetailLine(doc, view, xYZ, xYZ2, color))
			{
				num5++;
			}
			if (TryCreateDetailLine(doc, view, xYZ2, xYZ3, color))
			{
				num5++;
			}
			if (TryCreateDetailLine(doc, view, xYZ3, a, color))
			{
				num5++;
			}
			return num5 > 0;
		}

		private static XYZ ToSectionPlaneXYZ(ViewCoordinateFrame frame, double xMm, double yMm)
		{
			// Unprojecting at 0.0 puts the corner on the section plane, where the detail line is
			// created.
			Point3D point3D = frame.UnprojectViewPointToModelMm(new Point2D(xMm, yMm), 0.0);
			return new XYZ(RevitUnitConverter.ToInternalLength(point3D.X), RevitUnitConverter.ToInternalLength(point3D.Y), RevitUnitConverter.ToInternalLength(point3D.Z));
		}

		private static bool TryCreateDetailLine(Document doc, View view, XYZ a, XYZ b, Color color)
		{
			// Length is in internal feet; segments under about 0.3 mm are skipped.
			if (a.DistanceTo(b) < 0.001)
			{
				return false;
			}
			try
			{
				DetailCurve item = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
				OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
				overrideGraphicSettings.SetProjectionLineColor(color);
				view.SetElementOverrides(item.Id, overrideGraphicSettings);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The wording matches the line commands' version; the hint appended in the dialog assumes
		/// these cases.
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
