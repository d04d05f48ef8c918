using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;
using static System.RevitApiCompatibilityExtensions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Dev diagnostic: shows how the plugin groups pipes — and why it leaves
    /// the rest ungrouped — without generating anything. Pick pipes; it draws a
    /// coloured rectangle around every stretch of every horizontal group and
    /// reports the pipes that were left out and why. Everything is created in
    /// ONE transaction, so a single Undo (Ctrl+Z) clears it all.
    ///
    /// A label is drawn on every drawn stretch ("G3  4 pipes  2400mm") so you
    /// can tell overlapping colours apart on a busy screenshot.
    ///
    /// Runs in a Floor Plan or Ceiling Plan view; pick pipes in one selection,
    /// then press Finish.
    ///
    /// Resolves IConfigService for the pipe angle limits and uses the same
    /// grouping engine as the live pipeline.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DebugPipeGroupingCommand : IExternalCommand
    {
        /// <summary>Revit stores every length in feet; drawing is in mm.</summary>
        private const double MmPerFoot = 304.8;

        /// <summary>How far past each pipe's true outer edge the rectangle sits — clearly outside it so the
        /// pipe's diameter/size label stays readable on top. Along the pipe too, so the rectangle's ends are
        /// visible even on a single full-length pipe.</summary>
        private const double RectanglePaddingMm = 150.0;

        /// <summary>Thick enough to see at screen resolution without zooming until the label loses the pipe numbers.</summary>
        private const int DebugLineWeight = 3;

        /// <summary>
        /// One colour per pipe group, cycling through the list and then
        /// wrapping. Chosen to stay distinguishable on a crowded plan.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(0xE6, 0x39, 0x46),
            new Color(0x2A, 0x9D, 0x8F),
            new Color(0xE9, 0xC4, 0x6A),
            new Color(0x26, 0x46, 0x53),
            new Color(0xF4, 0xA2, 0x61),
            new Color(0x8E, 0x44, 0xAD),
            new Color(0x3D, 0x84, 0x8A),
            new Color(0xD6, 0x28, 0x28),
            new Color(0x00, 0x7F, 0x5F),
            new Color(0xBC, 0x6C, 0x25),
            new Color(0x1D, 0x35, 0x57),
            new Color(0x9C, 0x64, 0x4C),
            new Color(0x6A, 0x04, 0x0F),
            new Color(0x02, 0x3E, 0x8A),
            new Color(0xFF, 0x6B, 0x6B),
            new Color(0x4E, 0xCD, 0xC4),
            new Color(0xC7, 0xF9, 0xCC),
            new Color(0x57, 0xCC, 0x99),
            new Color(0x38, 0xA3, 0xA5),
            new Color(0xEF, 0x47, 0x6F)
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var scopes = services.GetRequiredService<IRevitContextScopeFactory>();
                var accessor = services.GetRequiredService<IRevitContextAccessor>();

                using var scope = scopes.BeginScope(new RevitCommandContext(commandData.Application));
                var ctx = accessor.GetRequiredContext();
                var doc = ctx.Document ?? throw new System.InvalidOperationException("DebugPipeGroupingCommand: no active document.");
                var uiDoc = ctx.UiDocument ?? throw new System.InvalidOperationException("DebugPipeGroupingCommand: no active UI document.");

                if (uiDoc.ActiveView is not ViewPlan floorPlan)
                {
                    TaskDialog.Show("Galvoto Debug Pipe Grouping",
                        "This command only works in Floor Plan or Ceiling Plan views.");
                    return Result.Cancelled;
                }

                IList<Reference> pickedRefs;
                try
                {
                    // Pressing Esc during the pick throws OperationCanceledException, which is
                    // treated as a cancel rather than a failure.
                    pickedRefs = uiDoc.Selection.PickObjects(ObjectType.Element, "Select pipes to group, then click Finish.");
                }
                catch (OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                var pipeAngles = services.GetRequiredService<IConfigService>().Current.GlobalSettings.PipeAngleLimits;
                var pipes = ReadPipes(doc, pickedRefs, pipeAngles, out var notPipeCount);
                // Cancelled is returned before any transaction is started, so nothing is drawn and
                // no undo entry is created.
                if (pipes.Count == 0)
                {
                    TaskDialog.Show("Galvoto Debug Pipe Grouping", "None of the selected elements were pipes.");
                    return Result.Cancelled;
                }

                // Grouping treats pipes as having the same slope using the same flat-angle limit
                // that the riser and slope tests use.
                var settings = new PipeGroupingSettings { SameSlopeDegrees = pipeAngles.FlatDegrees };
                var result = PipeGrouper.Group(pipes, settings);

                // The same layout written out for inspection outside Revit.
                var playground = PipeGrouper.ExportPlayground(pipes, settings, floorPlan.Name);
                // The dump is written before the transaction, so it exists even if the drawing
                // fails later. A null path means the write failed.
                var dumpPath = PipePlaygroundDump.Write(playground);

                using var transaction = new Transaction(doc, "Galvoto — Debug Pipe Grouping");
                // Every line and label below is created inside this one transaction, which is why
                // a single undo removes them all.
                transaction.Start();

                // All debug geometry sits at the plan's level elevation in feet. A plan with no
                // associated level uses 0.
                var zFeet = floorPlan.GenLevel?.Elevation ?? 0.0;

                // The single smallest type, so the labels sit over the pipes
                // instead of towering above them.
                var textNoteTypeId = GetSmallestTextNoteTypeId(doc);

                for (var groupIndex = 0; groupIndex < result.Groups.Count; groupIndex++)
                {
                    // Riser groups are counted in the summary but get no rectangle or label.
                    if (result.Groups[groupIndex].Kind == PipeGroupKind.Riser)
                    {
                        continue;
                    }

                    // The colour index is the group's position in result.Groups, counting the
                    // riser groups that are skipped. A riser therefore uses up a palette slot, and
                    // colours repeat after 20: group 21 gets the same colour as group 1.
                    DrawGroup(doc, floorPlan, result.Groups[groupIndex],
                        Palette[groupIndex % Palette.Length], zFeet, textNoteTypeId);
                }

                // Only the horizontal pipes that did not end up grouped are reported.
                var ungrouped = result.Notes
                    .Where(note => note.Outcome != PipeGroupingOutcome.InAStretch
                        && note.Kind == PipeGroupKind.Horizontal)
                    .ToList();

                // The commit comes before the dialog, so the drawing is already in the view while
                // the report is on screen.
                transaction.Commit();

                var groups = result.Groups.Where(g => g.Kind == PipeGroupKind.Horizontal).ToList();
                var stretchCount = groups.Sum(g => g.Stretches.Count);
                // This counts every group whose kind is not Horizontal.
                var risersSkipped = result.Groups.Count - groups.Count;
                // This count covers every note that is not InAStretch, riser notes included. It
                // can therefore be larger than the ungrouped list that is logged below and shown
                // in the dialog.
                Logger.Info($"DebugPipeGroupingCommand: {pipes.Count} pipes in, {groups.Count} horizontal groups, {stretchCount} stretches, {risersSkipped} riser groups skipped, {result.Notes.Count(note => note.Outcome != PipeGroupingOutcome.InAStretch)} ungrouped.");
                foreach (var note in ungrouped)
                {
                    Logger.Info($"DebugPipeGroupingCommand: pipe {note.ElementId} {note.Outcome} — {note.Reason}");
                }

                // NoNeighbour is reported as unmatched, and every other outcome that is not
                // InAStretch counts as dropped.
                var unmatched = ungrouped.Count(n => n.Outcome == PipeGroupingOutcome.NoNeighbour);
                var dropped = ungrouped.Count - unmatched;

                // Only the first 8 reasons go into the dialog. All of them were logged in the loop
                // above.
                var details = ungrouped.Count == 0
                    ? string.Empty
                    : $"\nWhy pipes got no rectangle:\n  "
                      + string.Join("\n  ", ungrouped.Take(8).Select(n => $"{n.ElementId}: {n.Reason}"))
                      + (ungrouped.Count > 8 ? $"\n  ... and {ungrouped.Count - 8} more, all in the log." : string.Empty) + "\n";

                var playgroundLine = dumpPath == null
                    ? "Playground dump failed — see the log.\n"
                    : $"Playground: {playground.Buckets.Count} bucket(s) written to\n{dumpPath}\n";

                TaskDialog.Show("Galvoto Debug Pipe Grouping",
                    $"Selected elements that were not pipes: {notPipeCount}\n" +
                    $"Pipes read: {pipes.Count}\n" +
                    $"Groups: {groups.Count}\n" +
                    $"Stretches drawn: {stretchCount}\n" +
                    $"Riser groups (not drawn): {risersSkipped}\n" +
                    $"No neighbour (red): {unmatched}\n" +
                    $"No surviving stretch (orange): {dropped}\n" +
                    details +
                    playgroundLine +
                    "\nUndo (Ctrl+Z) to remove all debug geometry.");

                return Result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (System.Exception exception)
            {
                // Only the exception message is logged and shown. The same text is also handed
                // back to Revit through message.
                Logger.Error("Debug Pipe Grouping: " + exception.Message);
                message = "Debug Pipe Grouping failed: " + exception.Message;
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static List<PipeGroupingInput> ReadPipes(Document doc, IList<Reference> pickedRefs, PipeAngleLimits pipeAngles, out int notPipeCount)
        {
            var pipes = new List<PipeGroupingInput>();
            notPipeCount = 0;

            // The riser test needs a view context; only the active view's
            // viewing direction is filled in.
            var viewDirection = doc.ActiveView.ViewDirection;
            // Only the scale and viewing direction are taken from the view. The riser test in
            // ReadPipes relies on the viewing direction.
            var viewTestContext = new RawViewContext(
                0, string.Empty, doc.ActiveView.Scale, false, null, null,
                new RawPoint(viewDirection.X, viewDirection.Y, viewDirection.Z),
                null, null);

            foreach (var reference in pickedRefs)
            {
                // A picked pipe without a location curve is counted with the non-pipes, so the
                // dialog's "not pipes" figure includes such pipes.
                if (doc.GetElement(reference.ElementId) is not Pipe pipe)
                {
                    notPipeCount++;
                    continue;
                }

                if (pipe.Location is not LocationCurve locationCurve)
                {
                    notPipeCount++;
                    continue;
                }

                var curve = locationCurve.Curve;
                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);
                var insulationThicknessMm = TryGetPipeInsulationThicknessMm(doc, pipe.Id);

                // A missing diameter or slope parameter becomes 0. A missing system classification
                // stays null.
                pipes.Add(new PipeGroupingInput(
                    ElementKey.Host(pipe.Id.GetIdValue()),
                    ToMmPoint(start),
                    ToMmPoint(end),
                    RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0.0),
                    pipe.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString(),
                    RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE)?.AsDouble() ?? 0.0))
                {
                    InsulationThicknessMm = insulationThicknessMm,
                    IsThroughViewContinuation = pipeAngles.IsRiser(
                        new RawPoint(RevitUnitConverter.ToMm(start.X), RevitUnitConverter.ToMm(start.Y), RevitUnitConverter.ToMm(start.Z)),
                        new RawPoint(RevitUnitConverter.ToMm(end.X), RevitUnitConverter.ToMm(end.Y), RevitUnitConverter.ToMm(end.Z)),
                        viewTestContext),
                    IsSloped = pipeAngles.IsSloped(
                        new RawPoint(RevitUnitConverter.ToMm(start.X), RevitUnitConverter.ToMm(start.Y), RevitUnitConverter.ToMm(start.Z)),
                        new RawPoint(RevitUnitConverter.ToMm(end.X), RevitUnitConverter.ToMm(end.Y), RevitUnitConverter.ToMm(end.Z)))
                });
            }

            return pipes;
        }

        private static double? TryGetPipeInsulationThicknessMm(Document doc, ElementId hostId)
        {
            try
            {
                // Only the first PipeInsulation found is used. Any exception from the lookup ends
                // in the catch, and the method returns null.
                foreach (var insulationId in InsulationLiningBase.GetInsulationIds(doc, hostId))
                {
                    if (doc.GetElement(insulationId) is PipeInsulation pipeInsulation)
                    {
                        return RevitUnitConverter.ToMm(pipeInsulation.Thickness);
                    }
                }
            }
            catch
            {
                // No insulation layer, or the host isn't one of the kinds that
                // carries it — either way there is no thickness to report.
            }

            return null;
        }

        private static Point3D ToMmPoint(XYZ point)
        {
            return new Point3D(
                RevitUnitConverter.ToMm(point.X),
                RevitUnitConverter.ToMm(point.Y),
                RevitUnitConverter.ToMm(point.Z));
        }

        private static void DrawGroup(Document doc, View view, PipeGroup group, Color color, double zFeet, ElementId textNoteTypeId)
        {
            foreach (var stretch in group.Stretches)
            {
                // Each member's outer radius is added before padding, so the rectangle clears the
                // pipe's outer edge. For members at sideways 0 and 300 mm with outer radius 50 mm,
                // this gives min = 0 - 50 - 150 = -200 and max = 300 + 50 + 150 = 500.
                var minSideways = stretch.Members.Min(m => m.SidewaysPositionMm - m.OuterRadiusMm) - RectanglePaddingMm;
                var maxSideways = stretch.Members.Max(m => m.SidewaysPositionMm + m.OuterRadiusMm) + RectanglePaddingMm;
                var minAlong = stretch.AlongStartMm - RectanglePaddingMm;
                var maxAlong = stretch.AlongEndMm + RectanglePaddingMm;

                // Rectangle bounds are defined in the group's own
                // frame and mapped through its origin and basis back
                // to world mm before becoming Revit XYZ.
                var worldA = InGroupFrame(group, minAlong, minSideways);
                var worldB = InGroupFrame(group, maxAlong, minSideways);
                var worldC = InGroupFrame(group, maxAlong, maxSideways);
                var worldD = InGroupFrame(group, minAlong, maxSideways);

                DrawRectangle(doc, view, worldA, worldB, worldC, worldD, color, zFeet);

                // The along-centre uses the unpadded stretch ends and the sideways centre uses the
                // padded bounds. Padding is equal on both sides, so both give the true middle:
                // (-200 + 500) / 2 = 150.
                var centreAlong = (stretch.AlongStartMm + stretch.AlongEndMm) / 2.0;
                var centreSideways = (minSideways + maxSideways) / 2.0;
                var labelPosition = InGroupFrame(group, centreAlong, centreSideways);
                TryCreateLabel(doc, view, labelPosition, zFeet, textNoteTypeId,
                    $"G{group.GroupId}  {stretch.Members.Count} pipes  {stretch.LengthMm:F0}mm");
            }
        }

        /// <summary>
        /// World-space planar mm position of a point a given group-frame
        /// distance along the run and at a given sideways offset.
        /// </summary>
        private static Point2D InGroupFrame(PipeGroup group, double alongMm, double sidewaysMm)
        {
            // With origin (1000, 2000), along (1, 0) and sideways (0, 1), along 500 and sideways
            // -200 map to (1500, 1800).
            return group.OriginMm + group.AlongDirection * alongMm + group.SidewaysDirection * sidewaysMm;
        }

        /// <summary>
        /// A closed rectangle as four straight detail lines. Detail lines (not
        /// model lines) on purpose: a diagnostic drawing must never look like
        /// part of the building and must not be picked up by anything that
        /// reads model geometry.
        /// </summary>
        private static void DrawRectangle(Document doc, View view, Point2D a, Point2D b, Point2D c, Point2D d, Color color, double zFeet)
        {
            TryCreateDetailLine(doc, view, a, b, color, zFeet);
            TryCreateDetailLine(doc, view, b, c, color, zFeet);
            TryCreateDetailLine(doc, view, c, d, color, zFeet);
            TryCreateDetailLine(doc, view, d, a, color, zFeet);
        }

        private static void TryCreateDetailLine(Document doc, View view, Point2D from, Point2D to, Color color, double zFeet)
        {
            var start = ToRevitXYZ(from, zFeet);
            var end = ToRevitXYZ(to, zFeet);
            // 0.001 ft is about 0.3 mm. Line.CreateBound rejects points that are too close
            // together, so near-zero edges are dropped here instead of ending up in the catch.
            if (start.DistanceTo(end) < 0.001)
            {
                return;
            }

            // A failed line is logged and skipped rather than rethrown. The other edges and labels
            // are still drawn, and the transaction still commits.
            try
            {
                var line = Line.CreateBound(start, end);
                var detailCurve = doc.Create.NewDetailCurve(view, line);

                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetProjectionLineWeight(DebugLineWeight);
                // The override is set on this element in this view only, so each line keeps its
                // group's colour and weight without touching any category style.
                view.SetElementOverrides(detailCurve.Id, overrides);
            }
            catch (System.Exception exception)
            {
                Logger.Warn("DebugPipeGroupingCommand: could not draw a debug line: " + exception.Message);
            }
        }

        /// <summary>
        /// The smallest text type in the document — the label only needs to be
        /// readable, and the widest generic text type towers over the pipes.
        /// </summary>
        private static ElementId GetSmallestTextNoteTypeId(Document doc)
        {
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .ToList();
            // An empty result gives InvalidElementId, and TryCreateLabel then draws no labels
            // while the rectangles are still drawn.
            if (types.Count == 0)
            {
                return ElementId.InvalidElementId;
            }
            // Types without a TEXT_SIZE value sort last through double.MaxValue. First() cannot
            // throw here because the empty case has already returned.
            return types
                .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                .First().Id;
        }

        private static void TryCreateLabel(Document doc, View view, Point2D position, double zFeet, ElementId textNoteTypeId, string text)
        {
            if (textNoteTypeId == ElementId.InvalidElementId)
            {
                return;
            }
            try
            {
                TextNote.Create(doc, view.Id, ToRevitXYZ(position, zFeet), text, textNoteTypeId);
            }
            catch (System.Exception exception)
            {
                Logger.Warn("DebugPipeGroupingCommand: could not draw the label '" + text + "': " + exception.Message);
            }
        }

        /// <summary>
        /// Converts a planar mm point (the engine's 2D result frame) back into
        /// a Revit XYZ at the given feet elevation.
        /// </summary>
        private static XYZ ToRevitXYZ(Point2D point, double zFeet)
        {
            // X and Y are converted from mm to feet, for example 3048 mm to 10 ft. zFeet is
            // already in feet and is passed through unchanged.
            return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, zFeet);
        }
    }
}
