/*
 * Runs an interactive diagnostic that measures which way a tag's text actually reads after the tag
 * is rotated. Execute checks for an active plan and a single-host tag, and may pick a sheet
 * viewport to set the target frame. Inside one transaction group it creates a probe tag and
 * captures its exported text directions as baselines. For each usable baseline and target angle it
 * writes a calibrated rotation through SetOrientation and records the result with Capture. The
 * angle helpers project directions onto the view's right and up axes, or through a model-to-sheet
 * transform. The group is rolled back in a finally block, and the report goes to a temporary text
 * file.
 */
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Galvoto.Revit.Pipeline;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Creates a temporary copy of the selected independent tag, rotates it to
/// several target directions and reports the raw Base and Up directions of
/// every TextNode Revit exports. All document changes are rolled back.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugTagReadingDirectionProbeCommand : IExternalCommand
{
	/// <summary>
	/// Serves both as the dialog caption and as the transaction group name.
	/// </summary>
	private const string Title = "Galvoto Tag Reading Direction Probe";

	/// <summary>
	/// Returns Cancelled when the user backs out of the pick or the viewport dialog. Any other
	/// exception returns Failed, with the partial report saved. Succeeded is returned only after
	/// rollback is confirmed and the report file is written.
	/// </summary>
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var report = new StringBuilder();
		// The millisecond timestamp keeps repeated runs from overwriting earlier reports. The path
		// is fixed before the try so the failure handler writes to the same file.
		var reportPath = Path.Combine(Path.GetTempPath(), $"galvoto-tag-reading-direction-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
		try
		{
			if (commandData.Application.ActiveUIDocument is not UIDocument uiDocument ||
				uiDocument.ActiveView is not ViewPlan view)
			{
				TaskDialog.Show(Title, "Open a floor or ceiling plan containing the tag to test.");
				return Result.Cancelled;
			}

			var doc = uiDocument.Document;
			var selected = uiDocument.Selection.GetElementIds()
				.Select(doc.GetElement)
				.OfType<IndependentTag>()
				.ToList();
			// A single preselected tag is used as is; otherwise the user must pick one, and
			// TagFilter limits the pick to independent tags. Escaping the pick surfaces as Revit's
			// cancellation exception, which is caught below.
			var tag = selected.Count == 1
				? selected[0]
				: (IndependentTag)doc.GetElement(
					uiDocument.Selection.PickObject(
						ObjectType.Element,
						new TagFilter(),
						"Select the tag whose family and host should be tested."));
			// The probe tag is created in this view, so the source tag must belong to it.
			if (tag.OwnerViewId != view.Id)
			{
				throw new InvalidOperationException("Select a tag belonging to the active plan.");
			}

			var tags = tag.GetTaggedReferences();
			// IndependentTag.Create below takes exactly one host reference, so tags with several
			// hosts are rejected.
			if (tags.Count != 1)
			{
				throw new InvalidOperationException("This probe requires a tag with exactly one host reference.");
			}

			// A null result means every target angle is measured in the open view's own right/up
			// frame.
			var viewport = ChooseViewport(doc, view);
			Transform? targetTransform = null;
			if (viewport is not null)
			{
				var transforms = view.GetModelToProjectionTransforms();
				// Split crop regions give several model-to-projection transforms, and then there
				// is no single frame to map into.
				if (transforms.Count != 1)
				{
					throw new InvalidOperationException("For this probe, use a view without split crop regions.");
				}

				// The composed transform maps model vectors to the sheet: first projection, then
				// the viewport's placement on the sheet.
				targetTransform = viewport.GetProjectionToSheetTransform().Multiply(
					transforms[0].GetModelToProjectionTransform());
			}

			var family = (FamilySymbol)doc.GetElement(tag.GetTypeId());
			report.AppendLine($"Revit={commandData.Application.Application.VersionNumber} build={commandData.Application.Application.VersionBuild}");
			report.AppendLine($"Document={doc.Title} view={view.Name} id={view.Id.GetIdValue()} type={view.ViewType} scale={view.Scale} detail={view.DetailLevel}");
			report.AppendLine($"Right={Vector(view.RightDirection)} Up={Vector(view.UpDirection)} ViewDirection={Vector(view.ViewDirection)}");
			report.AppendLine($"CropActive={view.CropBoxActive} CropBasisX={Vector(view.CropBox.Transform.BasisX)} CropBasisY={Vector(view.CropBox.Transform.BasisY)}");
			report.AppendLine($"SourceTag={tag.Id.GetIdValue()} family={family.FamilyName} type={family.Name} category={tag.Category?.Name} orientation={tag.TagOrientation}");
			report.AppendLine($"RotateWithComponent={family.Family.get_Parameter(BuiltInParameter.FAMILY_ROTATE_WITH_COMPONENT)?.AsInteger().ToString() ?? "unavailable"}");
			report.AppendLine($"HostReference={tags[0].ConvertToStableRepresentation(doc)}");
			report.AppendLine(viewport is null
				? "TargetFrame=view"
				: $"TargetFrame=sheet viewport={viewport.Id.GetIdValue()} sheet={viewport.SheetId.GetIdValue()} rotation={viewport.Rotation}");
			report.AppendLine("Angles are degrees. AxisError ignores 180-degree reversal; DirectedError preserves it.");
			report.AppendLine("Sheet angles are transformed view-export observations, not an independent sheet export or screenshot.");
			report.AppendLine("Each baseline label drives a separate trial. Callback indices do not establish label identity across exports.");

			// Every transaction below runs inside this group, so one rollback removes the probe
			// tag and all its rotations.
			var transactionGroup = new TransactionGroup(doc, Title);
			try
			{
				transactionGroup.Start();
				try
				{
					ElementId trialTagId;
					using (var transaction = new Transaction(doc, "Create temporary rotation probe tag"))
					{
						transaction.Start();
						// The probe copies the source tag's type, host and head position but uses
						// AnyModelDirection at zero rotation. Its first export therefore shows the
						// family's unrotated text directions.
						var probe = IndependentTag.Create(
							doc,
							tag.GetTypeId(),
							view.Id,
							tags[0],
							addLeader: false,
							TagOrientation.AnyModelDirection,
							tag.TagHeadPosition);
						probe.RotationAngle = 0;
						trialTagId = probe.Id;
						doc.Regenerate();
						RequireCommit(transaction);
					}

					// Every exported text node becomes a candidate baseline, and each one is later
					// calibrated in a separate set of trials.
					var baselines = Capture(doc, view, trialTagId, targetTransform, report, "AnyModelDirection zero", null);
					// Target angles are in radians, in the target frame (sheet or view).
					var targets = new List<(string Name, double Angle)>
					{
						("horizontal", 0),
						("vertical", Math.PI / 2),
						("30 degrees", Math.PI / 6),
					};
					var hostElement = doc.GetElement(tags[0].ElementId);
					var hostCurve = hostElement.Location as LocationCurve;
					// Curve-based hosts use the vector between the curve's endpoints, and family
					// instances use their transform's X axis. Any other host yields null.
					var hostDirection = hostCurve is null
						? ((hostElement as FamilyInstance)?.GetTransform().BasisX)
						: hostCurve.Curve.GetEndPoint(1) - hostCurve.Curve.GetEndPoint(0);
					// A host axis along the view direction has no in-plane length, so host trials
					// are skipped for it.
					if (hostDirection is not null && TryViewAngle(hostDirection, view, out _))
					{
						// The host axis is expressed in the same target frame as the fixed
						// targets, and its perpendicular is tried too.
						var target = TargetAngle(hostDirection, view, targetTransform);
						targets.Add(("along local host axis", target));
						targets.Add(("across local host axis", target + Math.PI / 2));
						report.AppendLine($"HostAxis={Vector(hostDirection)} (LocationCurve endpoints or FamilyInstance transform X)");
					}
					else
					{
						report.AppendLine("Host alignment trials skipped: no supported local host axis.");
					}

					var trialCount = 0;
					for (var baselineIndex = 0; baselineIndex < baselines.Count; baselineIndex++)
					{
						// Blank labels, and labels whose baseline has no view-plane length, cannot
						// serve as calibration.
						if (string.IsNullOrWhiteSpace(baselines[baselineIndex].Text) ||
							!TryViewAngle(baselines[baselineIndex].Base, view, out var baseline))
						{
							continue;
						}

						foreach (var target in targets)
						{
							var requestedAngle = new XYZ(Math.Cos(target.Angle), Math.Sin(target.Angle), 0);
							// In a sheet frame the target unit vector is mapped back through the
							// inverse transform into model space and measured in the view. The
							// angle written to the tag is therefore always a view angle.
							var targetAngleForProbe = targetTransform is null
								? target.Angle
								: ViewAngle(targetTransform.Inverse.OfVector(requestedAngle), view);

							// Subtracting the label's own baseline offsets the family's built-in
							// text direction. Example: baseline 90° and target 0° give
							// Normalize(-90°) = -90° written.
							var writtenAngle = Normalize(targetAngleForProbe - baseline);
							SetOrientation(doc, trialTagId, TagOrientation.AnyModelDirection, writtenAngle);
							report.AppendLine(
								$"\nTrial={++trialCount} calibratedFromBaselineText={baselineIndex} target={target.Name} targetAngle={Degrees(target.Angle)} requestedViewAngle={Degrees(targetAngleForProbe)} angleWritten={Degrees(writtenAngle)}");
							// Passing the target makes Capture report DirectedError and AxisError
							// against it.
							Capture(doc, view, trialTagId, targetTransform, report, "after rotation", target.Angle);
						}
					}

					if (trialCount == 0)
					{
						report.AppendLine("INCONCLUSIVE: no nonempty text with a usable baseline was exported.");
					}

					// The native Horizontal and Vertical modes are captured without a written
					// angle, as reference points with targets of 0° and 90°.
					SetOrientation(doc, trialTagId, TagOrientation.Horizontal, null);
					Capture(doc, view, trialTagId, targetTransform, report, "native Horizontal", 0);
					SetOrientation(doc, trialTagId, TagOrientation.Vertical, null);
					Capture(doc, view, trialTagId, targetTransform, report, "native Vertical", Math.PI / 2);
				}
				finally
				{
					// This runs even when a trial throws. Unconfirmed rollback raises an
					// exception, so the report never records a removal that did not happen.
					var rollback = transactionGroup.RollBack();
					if (rollback != TransactionStatus.RolledBack)
					{
						throw new InvalidOperationException("Revit did not confirm rollback of the probe transaction group.");
					}

					report.AppendLine("\nRollback=confirmed; temporary document changes removed.");
				}
			}
			finally
			{
				transactionGroup.Dispose();
			}

			// The report file is written only after rollback has been confirmed.
			File.WriteAllText(reportPath, report.ToString());
			TaskDialog.Show(
				Title,
				$"Temporary changes were rolled back.\n\nReport: {reportPath}\n\nThe report contains every exported label before and after rotation. Compare with the visible family before changing production calibration.");
			return Result.Succeeded;
		}
		catch (Exception exception) when (exception is OperationCanceledException or Autodesk.Revit.Exceptions.OperationCanceledException)
		{
			return Result.Cancelled;
		}
		catch (Exception exception)
		{
			// The full exception goes into the report. A failed save is added to the message and
			// does not replace the original error.
			report.AppendLine($"\nFAILED: {exception}");
			message = $"Tag reading direction probe failed: {exception.Message}";
			try
			{
				File.WriteAllText(reportPath, report.ToString());
				message += $"\nReport: {reportPath}";
			}
			catch (Exception reportException)
			{
				message += $"\nCould not save the report: {reportException.Message}";
			}

			TaskDialog.Show(Title, message);
			return Result.Failed;
		}
	}

	/// <summary>
	/// Offers each viewport showing the view, in ascending id order, one dialog at a time. The
	/// first link returns that viewport, the third returns null, and the second moves on. Cancel or
	/// closing the dialog throws OperationCanceledException. Returns null when the list runs out,
	/// including when the view is on no sheet.
	/// </summary>
	private static Autodesk.Revit.DB.Viewport? ChooseViewport(Document doc, Autodesk.Revit.DB.View view)
	{
		var viewports = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>()
			.Where(v => v.ViewId == view.Id)
			.OrderBy(v => v.Id.GetIdValue());
		foreach (var viewport in viewports)
		{
			var sheet = (ViewSheet)doc.GetElement(viewport.SheetId);
			var dialog = new TaskDialog(Title)
			{
				MainInstruction = $"Test directions on sheet {sheet.SheetNumber}: {sheet.Name}?",
				MainContent = $"Viewport {viewport.Id.GetIdValue()}, rotation {viewport.Rotation}. Sheet results are calculated from the view export.",
				CommonButtons = TaskDialogCommonButtons.Cancel,
			};
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Use this viewport's sheet directions");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Show the next viewport, if any");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Use directions in the open view");
			var result = dialog.Show();
			if (result == TaskDialogResult.CommandLink1)
			{
				return viewport;
			}

			if (result == TaskDialogResult.CommandLink3)
			{
				return null;
			}

			if (result != TaskDialogResult.CommandLink2)
			{
				throw new OperationCanceledException("Viewport selection cancelled.");
			}
		}

		return null;
	}

	/// <summary>
	/// Exports only the given tag through TagFootprintMeasurementExporter, collects each text node
	/// its callback reports, and writes one report block per node. The direction vectors are copied
	/// component by component into new XYZ values. Observations are returned in callback order for
	/// use as baselines.
	/// </summary>
	private static List<TextObservation> Capture(Document doc, Autodesk.Revit.DB.View view, ElementId tagId, Transform? modelToSheet, StringBuilder report, string stage, double? target)
	{
		var texts = new List<TextObservation>();
		var exporter = new TagFootprintMeasurementExporter((_, node, _) =>
			texts.Add(new TextObservation(
				node.Text,
				new XYZ(node.BaseDirection.X, node.BaseDirection.Y, node.BaseDirection.Z),
				new XYZ(node.UpDirection.X, node.UpDirection.Y, node.UpDirection.Z),
				node.IsKeptReadable,
				node.Width,
				node.Height)));
		var batch = exporter.Measure(doc, view, new[] { tagId }, null);
		var tag = (IndependentTag)doc.GetElement(tagId);
		report.AppendLine($"Stage={stage} actualOrientation={tag.TagOrientation} angleReadBack={Degrees(tag.RotationAngle)} textCount={texts.Count}");
		// A missing footprint does not stop the per-text lines, which come from the callback list.
		if (batch.Measurements.TryGetValue(tagId, out var footprint))
		{
			report.AppendLine($"FootprintSource={footprint.Source} exactPointCount={footprint.ExactVisualPoints.Count}");
		}
		else
		{
			report.AppendLine("Footprint=unavailable; raw text observations follow independently.");
		}

		for (var index = 0; index < texts.Count; index++)
		{
			var text = texts[index];
			// Escaping line breaks keeps a multi-line label on one report line.
			report.AppendLine($"Text[{index}]={text.Text.Replace("\r", "\\r").Replace("\n", "\\n")} widthFeet={Number(text.Width)} heightFeet={Number(text.Height)} keptReadable={text.KeptReadable}");
			report.AppendLine($"  BaseModel={Vector(text.Base)} UpModel={Vector(text.Up)}");
			if (!TryViewAngle(text.Base, view, out var angle))
			{
				report.AppendLine("  Direction=unavailable (baseline has no view-plane length)");
				continue;
			}

			report.AppendLine($"  ViewAngle={Degrees(angle)} TargetFrameAngle={Degrees(TargetAngle(text.Base, view, modelToSheet))} UpTargetFrameAngle={Degrees(TargetAngle(text.Up, view, modelToSheet))}");
			if (target is { } requestedTargetAngle)
			{
				// DirectedError is the signed difference wrapped into (-180°, 180°].
				var directed = Normalize(TargetAngle(text.Base, view, modelToSheet) - requestedTargetAngle);
				// Doubling, wrapping and halving folds a reversed label onto the same axis.
				// Example: directed 170° → 340° → -20° → AxisError -10°.
				var axis = Math.Atan2(Math.Sin(2 * directed), Math.Cos(2 * directed)) / 2;
				report.AppendLine($"  DirectedError={Degrees(directed)} AxisError={Degrees(axis)}");
			}
		}

		return texts;
	}

	/// <summary>
	/// Each change gets its own committed transaction inside the group. Regenerating before commit
	/// means the next export sees the updated text. A null angle changes only the orientation mode.
	/// </summary>
	private static void SetOrientation(Document doc, ElementId id, TagOrientation orientation, double? angle)
	{
		using var tx = new Transaction(doc, "Rotate temporary probe tag");
		tx.Start();
		var tag = (IndependentTag)doc.GetElement(id);
		tag.TagOrientation = orientation;
		if (angle is { } value)
		{
			tag.RotationAngle = value;
		}

		doc.Regenerate();
		RequireCommit(tx);
	}

	/// <summary>
	/// Stops the probe when a commit fails, so no export runs against a state that was never
	/// applied.
	/// </summary>
	private static void RequireCommit(Transaction tx)
	{
		if (tx.Commit() != TransactionStatus.Committed)
		{
			throw new InvalidOperationException("Revit did not commit the probe transaction. Resolve its reported failure before repeating the probe.");
		}
	}

	/// <summary>
	/// Projects the direction onto the normalized right and up axes, then takes atan2, giving an
	/// angle counterclockwise from view right. The angle is always written out. The result is false
	/// when the squared in-plane length is at most 1e-18.
	/// </summary>
	private static bool TryViewAngle(XYZ direction, Autodesk.Revit.DB.View view, out double angle)
	{
		var right = direction.DotProduct(view.RightDirection.Normalize());
		var up = direction.DotProduct(view.UpDirection.Normalize());
		angle = Math.Atan2(up, right);
		return right * right + up * up > 1e-18;
	}

	/// <summary>
	/// Same as TryViewAngle, but it throws where that method would return false.
	/// </summary>
	private static double ViewAngle(XYZ direction, Autodesk.Revit.DB.View view)
	{
		return TryViewAngle(direction, view, out var angle)
			? angle
			: throw new InvalidOperationException("The requested direction has no measurable length in the view plane.");
	}

	/// <summary>
	/// Without a sheet transform, this is the view angle. With one, the vector is mapped to sheet
	/// coordinates and measured counterclockwise from sheet X.
	/// </summary>
	private static double TargetAngle(XYZ direction, Autodesk.Revit.DB.View view, Transform? modelToSheet)
	{
		if (modelToSheet is null)
		{
			return ViewAngle(direction, view);
		}

		var mapped = modelToSheet.OfVector(direction);
		return Math.Atan2(mapped.Y, mapped.X);
	}

	/// <summary>
	/// Wraps any angle into (-π, π] through atan2 of its sine and cosine. Example: 270° becomes
	/// -90°.
	/// </summary>
	private static double Normalize(double angle) => Math.Atan2(Math.Sin(angle), Math.Cos(angle));
	private static string Degrees(double angle) => Number(angle * 180 / Math.PI);
	/// <summary>
	/// Invariant culture with six decimals keeps the report's number format the same in every
	/// locale.
	/// </summary>
	private static string Number(double value) => value.ToString("F6", CultureInfo.InvariantCulture);
	private static string Vector(XYZ v) => $"({Number(v.X)},{Number(v.Y)},{Number(v.Z)})";

	/// <summary>
	/// Holds one exported text node: its text, its base and up directions in model coordinates, its
	/// readability flag and its width and height.
	/// </summary>
	private sealed record TextObservation(string Text, XYZ Base, XYZ Up, bool KeptReadable, double Width, double Height);

	/// <summary>
	/// Admits only independent tags during the interactive pick in Execute.
	/// </summary>
	private sealed class TagFilter : ISelectionFilter
	{
		public bool AllowElement(Element element) => element is IndependentTag;
		public bool AllowReference(Reference reference, XYZ position) => false;
	}
}
