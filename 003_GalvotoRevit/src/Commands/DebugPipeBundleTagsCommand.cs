/*
 * Lets the user pick elements in a floor or ceiling plan, reads the pipes among them, groups them
 * into bundles and asks the leader placement planner for one tag block per bundle stretch. Each
 * planned block is drawn inside one transaction as detail lines, a two-arc oval and text notes,
 * all in one colour per bundle. Execute fills the request list and the colour list in step, so the
 * planner's entry.Key indexes both. The drawing helpers catch and log their own failures, so one
 * bad curve does not abort the run. A log line and a summary dialog then report the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Revit.Runtime;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using InvalidOperationException = System.InvalidOperationException;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// DEBUG: pick pipes, the pipes are grouped, and every bundle's planned tag
    /// block is drawn in the view — the leader, the stacked tag boxes and the
    /// oval that frames the bundle — in one colour per bundle.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DebugPipeBundleTagsCommand : IExternalCommand
    {
        /// <summary>
        /// Revit works in feet internally, so every millimetre value is divided by this; for
        /// example, 609.6 mm / 304.8 gives 2 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>A pipe tag in paper millimetres — a stand-in until the real
        /// tag size is measured.</summary>
        private const double TagWidthPaperMm = 18.0;
        /// <summary>
        /// Paper sizes are multiplied by view.Scale to get model millimetres; at 1:50 a tag becomes
        /// 900 x 200 mm.
        /// </summary>
        private const double TagHeightPaperMm = 4.0;

        /// <summary>How heavily the debug lines are drawn — heavy enough to see.</summary>
        private const int DebugLineWeight = 6;

        // Colours are cycled per bundle so neighbours can be told apart.
        private static readonly Color[] Palette = new[]
        {
            new Color(230, 57, 70), new Color(42, 157, 143), new Color(233, 196, 106),
            new Color(38, 70, 83), new Color(244, 162, 97), new Color(142, 68, 173),
            new Color(61, 132, 138), new Color(214, 40, 40), new Color(0, 127, 95),
            new Color(188, 108, 37), new Color(29, 53, 87), new Color(156, 100, 76),
            new Color(106, 4, 15), new Color(2, 62, 138), new Color(255, 107, 107),
            new Color(78, 205, 196), new Color(199, 249, 204), new Color(87, 204, 153),
            new Color(56, 163, 165), new Color(239, 71, 111),
        };

        /// <summary>
        /// Returns Cancelled when the view is not a plan, when picking is aborted or when no pipes
        /// were picked, Failed with message set on any other exception, and Succeeded once the
        /// transaction has committed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();

                // The settings are read again on every run.
                var configService = services.GetRequiredService<Galvoto.Compute.Configuration.IConfigService>();
                configService.Reload();

                var contextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();

                // The using declaration keeps the scope open until Execute returns, so the
                // accessor below and the services used later see this command's context.
                using var scope = contextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
                var revitContext = contextAccessor.GetRequiredContext();
                var doc = revitContext.Document
                    ?? throw new InvalidOperationException("DebugPipeBundleTagsCommand: no active document.");
                var uiDoc = revitContext.UiDocument
                    ?? throw new InvalidOperationException("DebugPipeBundleTagsCommand: no active UI document.");

                // Non-plan views are rejected before any picking, so nothing is selected or drawn
                // in sections, elevations or 3D views.
                if (uiDoc.ActiveView is not ViewPlan view)
                {
                    TaskDialog.Show("Galvoto Debug Pipe Bundle Tags",
                        "This command only works in Floor Plan or Ceiling Plan views.");
                    return Result.Cancelled;
                }

                IList<Reference> picked;
                // Pressing Escape during PickObjects throws OperationCanceledException; catching
                // it here ends the command quietly, without the error dialog.
                try
                {
                    picked = uiDoc.Selection.PickObjects(ObjectType.Element,
                        "Select pipes to tag as bundles, then click Finish.");
                }
                catch (OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                var pipes = DebugPipeReader.ReadPipes(
                    doc,
                    picked,
                    configService.Current.GlobalSettings.PipeAngleLimits);

                if (pipes.Count == 0)
                {
                    TaskDialog.Show("Galvoto Debug Pipe Bundle Tags", "None of the selected elements were pipes.");
                    return Result.Cancelled;
                }

                // The flat-angle limit from the global settings also serves as the tolerance for
                // treating two pipes as having the same slope.
                var grouping = PipeGrouper.Group(pipes, new PipeGroupingSettings
                {
                    SameSlopeDegrees = configService.Current.GlobalSettings.PipeAngleLimits.FlatDegrees,
                });

                var viewScale = view.Scale;
                // The leader settings and the search settings are scaled with the same view scale,
                // so they match tag sizes that are also scaled from paper millimetres.
                var settings = new PipeLeaderSettings
                {
                    Convention = PipeLeaderConvention.OneLeaderPerGroup,
                }.ScaleToView(viewScale);
                var search = PipeLeaderPlacementSearchSettings.Default.ScaleToView(viewScale);

                // The obstacles in the view, built once for all bundles.
                var index = DebugPipeObstacleIndex.Build(
                    services,
                    configService.Current,
                    doc,
                    view,
                    picked.Select(pickedRef => pickedRef.ElementId).ToList());

                // Tag text per pipe, made up from system and diameter.
                var viewRight = new Vector2D(view.RightDirection.X, view.RightDirection.Y);
                // ToDictionary throws if two pipes share an ElementId, and that exception would
                // reach the general catch. A pipe with no system abbreviation and a 50.4 mm
                // diameter gets "PIPE ø50", because F0 rounds to a whole number.
                var tagTexts = pipes.ToDictionary(
                    pipe => pipe.ElementId,
                    pipe => $"{pipe.SystemAbbreviation ?? "PIPE"} ø{pipe.DiameterMm:F0}");

                // Every debug element is created inside this single transaction, so one undo
                // removes all of it; if an exception escapes before Commit, disposing the started
                // transaction rolls it back.
                using var transaction = new Transaction(doc, "Galvoto — Debug Pipe Bundle Tags");
                transaction.Start();

                // All drawn points sit at the elevation of the view's generating level, or at zero
                // when the view has none.
                var zFeet = view.GenLevel?.Elevation ?? 0.0;
                // This may return InvalidElementId, in which case TryCreateLabel skips every label
                // and note.
                var textNoteTypeId = DebugPipeReader.GetSmallestTextNoteTypeId(doc);
                var requests = new List<PipeLeaderRequest>();
                var colours = new List<(int GroupId, Color Colour)>();
                // The colour comes from the group's position in grouping.Groups, and skipped
                // groups still use up positions; with 20 palette entries, groups 0 and 20 share a
                // colour.
                for (var groupIndex = 0; groupIndex < grouping.Groups.Count; groupIndex++)
                {
                    var group = grouping.Groups[groupIndex];
                    // Through-view groups get no request and no colour, so they never appear in the
                    // plan or in the counts.
                    if (group.Kind == PipeGroupKind.ThroughView)
                    {
                        continue;
                    }

                    var colour = Palette[groupIndex % Palette.Length];
                    var bundleElementIds = group.AllMembers.Select(m => m.ElementId).ToList();
                    // A bundle gets one request per stretch, and each one adds a matching colour
                    // entry, so requests[i] and colours[i] always belong to the same group.
                    foreach (var stretch in group.Stretches)
                    {
                        requests.Add(ToLeaderRequest(group, stretch, viewRight, bundleElementIds, tagTexts, viewScale));
                        colours.Add((group.GroupId, colour));
                    }
                }

                // Each plan entry's Key is the index of its request, and the loop below uses it to
                // find the colour, the group id and the member count.
                var plan = PipeLeaderPlacementPlanner.PlaceAll(requests, index, settings, search);
                var layouts = new List<PipeLeaderLayout>();
                var didNotFit = new List<string>();
                var totalCrossings = 0;
                var collapsed = 0;
                foreach (var entry in plan)
                {
                    var (groupId, colour) = colours[entry.Key];
                    var placement = entry.Placement;
                    // A stretch the planner could not place is recorded with its group id and
                    // reason and is not drawn.
                    if (!placement.Succeeded)
                    {
                        didNotFit.Add($"G{groupId}: {placement.FailureReason}");
                        continue;
                    }

                    var layout = placement.Layout;
                    totalCrossings += placement.Crossings.Count;
                    // Tags collapsed into shared rows leave the stack shorter
                    // than the bundle.
                    var drawnRows = layout.Leaders[0].StackedTagBoxes.Count;
                    var memberCount = requests[entry.Key].Members.Count;
                    // A block is counted once however many rows merged; for example, 4 members
                    // drawn as 2 rows adds one to collapsed. Only Leaders[0] is inspected,
                    // matching the one-leader-per-group convention set above.
                    if (drawnRows < memberCount)
                    {
                        collapsed++;
                    }

                    DrawLayout(doc, view, layout, colour, zFeet, textNoteTypeId);
                    // The label is anchored at the top-left corner of the whole block: minimum
                    // right and maximum up in layout coordinates, converted to plan millimetres by
                    // ToPlan.
                    TryCreateLabel(
                        doc,
                        view,
                        layout.ToPlan(layout.TotalBox.RightMinMm, layout.TotalBox.UpMaxMm),
                        zFeet,
                        textNoteTypeId,
                        $"G{groupId}  {drawnRows} of {memberCount} rows  {layout.Shape}  " +
                        $"note '{layout.ReadingNote?.Text ?? "none"}'  " +
                        $"+{layout.Offsets.ExtraBlockOffsetMm:F0}mm  {placement.Crossings.Count} crossings  " +
                        $"cost {placement.Cost:F1} (best {entry.AloneCost:F1})");
                    layouts.Add(layout);
                }

                transaction.Commit();

                Logger.Info(
                    $"DebugPipeBundleTagsCommand: {pipes.Count} pipes in, {layouts.Count} blocks drawn, " +
                    $"{collapsed} collapsed to one row, {totalCrossings} leader crossings over elements, " +
                    $"{didNotFit.Count} stretches did not fit.");

                // Only the first five failures are listed in the dialog, but the full count is
                // still shown on its own line.
                var didNotFitText = didNotFit.Count == 0 ? string.Empty : "\nDid not fit:\n  " +
                    string.Join("\n  ", didNotFit.Take(5)) + "\n";
                // The tag size shown is the paper size times the view scale, the same product
                // ToLeaderRequest uses for each member.
                TaskDialog.Show("Galvoto Debug Pipe Bundle Tags",
                    $"Pipes read: {pipes.Count}\n" +
                    $"Blocks drawn: {layouts.Count}\n" +
                    $"Tag rows drawn: {layouts.Sum(l => l.Leaders[0].StackedTagBoxes.Count)}\n" +
                    $"Blocks collapsed to one row: {collapsed}\n" +
                    $"Blockers in the view: {index.GetStoredEntryCount()}\n" +
                    $"Leader crossings over elements (counted, allowed): {totalCrossings}\n" +
                    $"Stretches with nowhere to go: {didNotFit.Count}\n" +
                    didNotFitText +
                    $"\nTag size used: {TagWidthPaperMm * view.Scale:F0} x " +
                    $"{TagHeightPaperMm * view.Scale:F0} mm at 1:{view.Scale} " +
                    $"(a stand-in, not measured).\n" +
                    $"Tag text is made up from system and diameter, so collapsing is exercised.\n\n" +
                    $"Undo (Ctrl+Z) to remove all debug geometry.");

                return Result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                // This catches a cancellation raised anywhere inside the command, not only the one
                // raised during picking.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                // Any other exception is logged, copied into message for Revit and shown to the
                // user before the command returns Failed.
                Logger.Error("Debug Pipe Bundle Tags: " + exception.Message);
                message = "Debug Pipe Bundle Tags failed: " + exception.Message;
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the leader request for one stretch of a bundle.
        /// </summary>
        private static PipeLeaderRequest ToLeaderRequest(
            PipeGroup group,
            PipeStretch stretch,
            Vector2D viewRight,
            IReadOnlyCollection<ElementKey> bundleElementIds,
            IReadOnlyDictionary<ElementKey, string> tagTexts,
            double viewScale)
        {
            // Each stretch member becomes a leader member whose tag box is scaled from paper size;
            // TagText stays null when tagTexts has no entry for that element.
            var members = stretch.Members
                .Select(m => new PipeLeaderMember(
                    m.ElementId,
                    m.SidewaysPositionMm,
                    m.DiameterMm,
                    TagWidthPaperMm * viewScale,
                    TagHeightPaperMm * viewScale)
                {
                    InsulationThicknessMm = m.InsulationThicknessMm,
                    TagText = tagTexts.TryGetValue(m.ElementId, out var text) ? text : null,
                })
                .ToList();
            // BundleElementIds lists every member of the whole group across all its stretches, not
            // just the members of this stretch.
            return new PipeLeaderRequest(
                group.AlongDirection,
                group.SidewaysDirection,
                group.OriginMm,
                stretch.AlongStartMm,
                stretch.AlongEndMm,
                members,
                viewRight)
            {
                BundleElementIds = bundleElementIds,
            };
        }

        private static void DrawLayout(
            Document doc,
            View view,
            PipeLeaderLayout layout,
            Color color,
            double zFeet,
            ElementId textNoteTypeId)
        {
            // Only the first leader is drawn, which covers the whole block under the
            // one-leader-per-group convention chosen in Execute.
            var leader = layout.Leaders[0];

            // The ring first, so the lines and the tags land on top of it.
            if (layout.Oval is { } oval)
            {
                TryCreateOval(doc, view, oval, color, zFeet);
            }

            // Without an elbow, the first segment runs straight to the tag edge and the second has
            // zero length, so TryCreateDetailLine skips it.
            var elbowOrEdge = leader.ElbowPoint ?? leader.TagNearEdgePoint;
            TryCreateDetailLine(doc, view, leader.AttachPoint, elbowOrEdge, color, zFeet);
            TryCreateDetailLine(doc, view, elbowOrEdge, leader.TagNearEdgePoint, color, zFeet);
            foreach (var box in leader.StackedTagBoxes)
            {
                DrawBox(doc, view, layout, box, color, zFeet);
            }

            if (layout.ReadingNote is { } note)
            {
                // The reading note is anchored at the top-left of its own box, the same corner
                // used for the block label.
                TryCreateLabel(doc, view, layout.ToPlan(note.Box.RightMinMm, note.Box.UpMaxMm), zFeet, textNoteTypeId, note.Text);
            }
        }

        private static void DrawBox(
            Document doc,
            View view,
            PipeLeaderLayout layout,
            PipeLeaderBox box,
            Color color,
            double zFeet)
        {
            // The corners run counter-clockwise in the layout's right/up frame, from bottom-left
            // to top-left, and are closed by the segment from d back to a.
            var a = layout.ToPlan(box.RightMinMm, box.UpMinMm);
            var b = layout.ToPlan(box.RightMaxMm, box.UpMinMm);
            var c = layout.ToPlan(box.RightMaxMm, box.UpMaxMm);
            var d = layout.ToPlan(box.RightMinMm, box.UpMaxMm);

            TryCreateDetailLine(doc, view, a, b, color, zFeet);
            TryCreateDetailLine(doc, view, b, c, color, zFeet);
            TryCreateDetailLine(doc, view, c, d, color, zFeet);
            TryCreateDetailLine(doc, view, d, a, color, zFeet);
        }

        /// <summary>
        /// Draws the oval that frames the bundle's block as two half ellipses.
        /// </summary>
        private static void TryCreateOval(
            Document doc,
            View view,
            PipeLeaderOval oval,
            Color color,
            double zFeet)
        {
            try
            {
                var centre = ToRevitXYZ(oval.CentreMm, zFeet);
                // The across direction is flattened to the plan and normalised; crossing Z with it
                // gives an along axis turned 90° counter-clockwise in plan. An across radius of
                // 609.6 mm becomes a 2 ft semi-axis.
                var across = new XYZ(oval.AcrossDirection.X, oval.AcrossDirection.Y, 0.0).Normalize();
                var along = XYZ.BasisZ.CrossProduct(across);
                var acrossFeet = oval.AcrossRadiusMm / MmPerFoot;
                var alongFeet = oval.AlongRadiusMm / MmPerFoot;
                Curve[] halves =
                {
                    Ellipse.CreateCurve(centre, acrossFeet, alongFeet, across, along, 0.0, Math.PI),
                    Ellipse.CreateCurve(centre, acrossFeet, alongFeet, across, along, Math.PI, Math.PI * 2.0),
                };
                // Both halves share one try block, so if the first one fails the second is not
                // attempted and only one warning is logged.
                foreach (var half in halves)
                {
                    var detail = doc.Create.NewDetailCurve(view, half);
                    var overrides = new OverrideGraphicSettings();
                    overrides.SetProjectionLineColor(color);
                    overrides.SetProjectionLineWeight(DebugLineWeight);
                    view.SetElementOverrides(detail.Id, overrides);
                }
            }
            catch (Exception exception)
            {
                Logger.Warn("DebugPipeBundleTagsCommand: could not draw the bundle ring: " + exception.Message);
            }
        }

        private static void TryCreateDetailLine(
            Document doc,
            View view,
            Point2D from,
            Point2D to,
            Color color,
            double zFeet)
        {
            var start = ToRevitXYZ(from, zFeet);
            var end = ToRevitXYZ(to, zFeet);
            // Points closer than 0.001 ft, about 0.3 mm, are skipped without creating anything,
            // which removes the zero-length segments DrawLayout can produce.
            if (start.DistanceTo(end) < 0.001)
            {
                return;
            }

            try
            {
                var detail = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetProjectionLineWeight(DebugLineWeight);
                view.SetElementOverrides(detail.Id, overrides);
            }
            catch (Exception exception)
            {
                Logger.Warn("DebugPipeBundleTagsCommand: could not draw a debug line: " + exception.Message);
            }
        }

        /// <summary>
        /// Writes a text note in the view; skipped when no text note type exists.
        /// </summary>
        private static void TryCreateLabel(
            Document doc,
            View view,
            Point2D position,
            double zFeet,
            ElementId textNoteTypeId,
            string text)
        {
            // Without a text note type nothing is created and nothing is logged, so labels are
            // silently missing.
            if (textNoteTypeId == ElementId.InvalidElementId)
            {
                return;
            }

            try
            {
                // The text note's anchor is converted from plan millimetres to feet at the level
                // elevation, like every other drawn point.
                TextNote.Create(doc, view.Id, ToRevitXYZ(position, zFeet), text, textNoteTypeId);
            }
            catch (Exception exception)
            {
                Logger.Warn($"DebugPipeBundleTagsCommand: could not draw the label '{text}': " + exception.Message);
            }
        }

        private static XYZ ToRevitXYZ(Point2D point, double zFeet)
        {
            // Only X and Y are converted, and Z is already in feet; for example, (3048, 1524) mm
            // becomes (10, 5) ft.
            return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, zFeet);
        }
    }
}
