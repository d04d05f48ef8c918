/*
 * Lets the user pick mechanical equipment or air terminals in a plan view, extracts each one's raw
 * plan geometry and connectors, runs it alone through the custom data builder, and draws both
 * results as coloured detail lines with a text label. Execute reloads configuration, opens a Revit
 * context scope, checks the view and the concrete data builder, and prompts for a selection. It
 * then draws every element inside one transaction. For each element, extraction, normalization,
 * name mapping, drawing and a text summary run in that order. The draw helpers take millimetre
 * plan coordinates, convert them to feet at the level elevation, and return how many segments were
 * actually created. A report built from the summaries and the segment total is logged and shown in
 * a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// DEBUG — hull → Rect2D AABB wrap on MEP equipment and air terminals.
    /// Red = raw plan hull. Magenta = working AABB. Blue = fitted OBB. Green = connectors.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugMechanicalEquipmentExtractionCommand : IExternalCommand
    {
        /// <summary>
        /// Raw extraction coordinates are in millimetres and Revit works in feet, so ToRevitXYZ
        /// divides by this value; for example, 609.6 mm becomes 2 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Full span of the connector cross. DrawConnectorCross halves it, so each arm reaches 40
        /// mm either side of the connector origin.
        /// </summary>
        private const double ConnectorCrossMm = 80d;
        /// <summary>
        /// Length in millimetres of the plan arrow drawn from a connector origin along its
        /// normalized plan direction.
        /// </summary>
        private const double ConnectorArrowMm = 200d;
        /// <summary>
        /// Applied as per-element projection-line overrides in TryCreateDetailLine. The colour
        /// legend in BuildReport describes these four colours.
        /// </summary>
        private static readonly Color HullColor = new(255, 34, 34);
        private static readonly Color BoxColor = new(204, 0, 255);
        private static readonly Color ObbColor = new(0, 136, 255);
        private static readonly Color ConnectorColor = new(0, 204, 102);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var configService = services.GetRequiredService<IConfigService>();
                // Reloading before resolving anything else makes MappingIndex and Current reflect
                // the latest settings for this run.
                configService.Reload();

                var scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
                // The accessor only returns a context while this scope is open, so every lookup of
                // document, view and selection happens inside the using block.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var context = contextAccessor.GetRequiredContext();

                    var doc = context.Document ?? throw new InvalidOperationException(
                        "DebugMechanicalEquipmentExtractionCommand: no active document.");
                    var activeView = context.UiDocument?.ActiveView
                        ?? throw new InvalidOperationException(
                            "DebugMechanicalEquipmentExtractionCommand: no active view.");
                    // Only ViewPlan views continue, because every line and label is placed at the
                    // generating level's elevation in that plan.
                    if (activeView is not ViewPlan plan)
                    {
                        TaskDialog.Show("Galvoto Debug ME Extract",
                            "This command only works in Floor Plan or Ceiling Plan views.");
                        return Result.Cancelled;
                    }

                    // The debug extraction methods and resolvers used below belong to the concrete
                    // RevitDataBuilder, so any other registered implementation ends the command
                    // with Failed.
                    if (services.GetRequiredService<IRevitDataBuilder>() is not RevitDataBuilder dataBuilder)
                    {
                        TaskDialog.Show("Galvoto Debug ME Extract",
                            "RevitDataBuilder is not the active data builder.");
                        return Result.Failed;
                    }

                    ICollection<ElementId> pickedIds;
                    // Pressing Escape during PickObjects throws OperationCanceledException, which
                    // is turned into Cancelled here without showing a dialog.
                    try
                    {
                        pickedIds = (context.UiDocument ?? throw new InvalidOperationException("No active UI document.")).Selection
                            .PickObjects(ObjectType.Element, new MechanicalEquipmentOrAirTerminalFilter(),
                                "Select mechanical equipment (air terminals allowed for hull comparison), then click Finish.")
                            .Select(r => r.ElementId)
                            .ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    if (pickedIds.Count == 0)
                    {
                        TaskDialog.Show("Galvoto Debug ME Extract", "No elements selected.");
                        return Result.Cancelled;
                    }

                    // Every drawn point uses this Z in feet: the level elevation, or 0 when the
                    // plan has no generating level.
                    var viewZ = plan.GenLevel?.Elevation ?? 0;
                    // Can be InvalidElementId when the document has no text note types; DrawLabel
                    // then draws nothing.
                    var textNoteTypeId = GetSmallestTextNoteTypeId(doc);
                    var mappingIndex = configService.MappingIndex;
                    var customBuilder = services.GetRequiredService<ICustomDataBuilder>();
                    var runtimeConfig = configService.Current;

                    var summaries = new List<string>();
                    var drawnTotal = 0;

                    // A single transaction wraps all elements, so one undo removes every debug
                    // line. If an exception leaves before Commit, disposing the started
                    // transaction rolls it back.
                    using var tx = new Transaction(doc, "Galvoto - Debug ME Equipment Extract");
                    tx.Start();
                    foreach (var id in pickedIds)
                    {
                        // Picked elements that are not family instances are skipped silently and
                        // add no summary.
                        if (doc.GetElement(id) is not FamilyInstance instance)
                            continue;

                        // The group comes from the resolver, not from the selection filter's
                        // category, so an instance that resolves to any other group is skipped.
                        var group = RevitDataBuilder.ElementGroupResolver.GetGroup(instance);
                        if (group == ElementGroup.MechanicalEquipment)
                        {
                            var raw = dataBuilder.ExtractMechanicalEquipmentForDebug(instance, doc, plan);
                            // Null when the custom builder produces no mechanical equipment from
                            // the single-element input; drawing and summary then show no AABB or
                            // OBB.
                            var normalized = NormalizeEquipment(customBuilder, runtimeConfig, plan, raw);
                            var mappedName = ResolveMappedName(ElementGroup.MechanicalEquipment, instance, doc, mappingIndex);
                            // drawnTotal counts line segments only; labels are not included.
                            drawnTotal += DrawHost(doc, plan,
                                raw.PlanOutline,
                                raw.Connectors,
                                raw.Origin,
                                normalized,
                                viewZ, textNoteTypeId,
                                $"ME {raw.ElementId} {raw.InstanceName}");
                            summaries.Add(FormatEquipmentSummary(raw, normalized, mappedName));
                        }
                        else if (group == ElementGroup.AirTerminal)
                        {
                            var rawAt = dataBuilder.ExtractAirTerminalForDebug(instance, doc, plan);
                            var normalizedAt = NormalizeAirTerminal(customBuilder, runtimeConfig, plan, rawAt);
                            var mappedAt = ResolveMappedName(ElementGroup.AirTerminal, instance, doc, mappingIndex);
                            drawnTotal += DrawHost(doc, plan,
                                rawAt.PlanOutline,
                                rawAt.Connectors,
                                rawAt.Origin,
                                normalizedAt,
                                viewZ, textNoteTypeId,
                                $"AT {rawAt.ElementId} {rawAt.InstanceName}");
                            summaries.Add(FormatAirTerminalSummary(rawAt, normalizedAt, mappedAt));
                        }
                    }

                    tx.Commit();

                    var report = BuildReport(summaries, drawnTotal);
                    // Newlines are replaced so the report is written as a single log line, while
                    // the dialog keeps the multi-line form.
                    Logger.Info(report.Replace("\n", " | "));
                    TaskDialog.Show("Galvoto Debug ME Extract", report);
                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Catches cancellation raised anywhere outside the pick itself, such as inside
                // service or context calls.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, returned through message, and shown, and the
                // command reports Failed.
                Logger.Error($"Debug ME Equipment Extract: {ex.Message}");
                message = $"Debug ME Equipment Extract failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static int DrawHost(
            Document doc,
            View view,
            IReadOnlyList<RawPoint> planOutline,
            IReadOnlyList<RawConnector> connectors,
            RawPoint origin,
            GeometryFacts? normalized,
            double zFeet,
            ElementId textNoteTypeId,
            string title)
        {
            var drawn = DrawHull(doc, view, planOutline, zFeet);

            if (normalized?.AABB is { } box)
                drawn += DrawRect(doc, view, box, zFeet, BoxColor);

            if (normalized?.OBB is { } obb)
                drawn += DrawObb(doc, view, obb, zFeet);

            drawn += DrawConnectors(doc, view, connectors, zFeet);
            DrawLabel(doc, view, normalized?.AABB, origin, zFeet, textNoteTypeId, $"{title}\nhull={FormatHullCount(planOutline)} conn={connectors.Count}");
            return drawn;
        }

        private static int DrawHull(Document doc, View view, IReadOnlyList<RawPoint> outline, double zFeet)
        {
            // At least two points are needed. With exactly two points the loop draws 0→1 and then
            // 1→0, which are two overlapping segments.
            if (outline == null || outline.Count < 2)
                return 0;

            var drawn = 0;
            for (var i = 0; i < outline.Count; i++)
            {
                var start = ToRevitXYZ(outline[i].X, outline[i].Y, zFeet);
                // The modulo joins the last point back to the first, so an outline of n points
                // gives n segments; for example, 4 points give 4 sides.
                var end = ToRevitXYZ(outline[(i + 1) % outline.Count].X, outline[(i + 1) % outline.Count].Y, zFeet);
                if (TryCreateDetailLine(doc, view, start, end, HullColor))
                    drawn++;
            }

            return drawn;
        }

        /// <summary>
        /// Builds the four corners in order (MinX,MinY) → (MaxX,MinY) → (MaxX,MaxY) → (MinX,MaxY).
        /// For a zero-width box two sides collapse and TryCreateDetailLine skips them.
        /// </summary>
        private static int DrawRect(Document doc, View view, Rect2D box, double zFeet, Color color)
        {
            var min = ToRevitXYZ(box.MinX, box.MinY, zFeet);
            var maxX = ToRevitXYZ(box.MaxX, box.MinY, zFeet);
            var maxXY = ToRevitXYZ(box.MaxX, box.MaxY, zFeet);
            var maxY = ToRevitXYZ(box.MinX, box.MaxY, zFeet);

            var drawn = 0;
            if (TryCreateDetailLine(doc, view, min, maxX, color)) drawn++;
            if (TryCreateDetailLine(doc, view, maxX, maxXY, color)) drawn++;
            if (TryCreateDetailLine(doc, view, maxXY, maxY, color)) drawn++;
            if (TryCreateDetailLine(doc, view, maxY, min, color)) drawn++;
            return drawn;
        }

        private static int DrawObb(Document doc, View view, OBB obb, double zFeet)
        {
            // Walks the first four returned corners as a closed loop, with the modulo joining
            // corner 3 back to corner 0.
            var corners = obb.GetCorners();
            var drawn = 0;
            for (var i = 0; i < 4; i++)
            {
                var a = ToRevitXYZ(corners[i].X, corners[i].Y, zFeet);
                var b = ToRevitXYZ(corners[(i + 1) % 4].X, corners[(i + 1) % 4].Y, zFeet);
                if (TryCreateDetailLine(doc, view, a, b, ObbColor))
                    drawn++;
            }

            return drawn;
        }

        private static int DrawConnectors(Document doc, View view, IReadOnlyList<RawConnector> connectors, double zFeet)
        {
            var drawn = 0;
            foreach (var connector in connectors)
            {
                var origin = ToRevitXYZ(connector.Origin.X, connector.Origin.Y, zFeet);
                drawn += DrawConnectorCross(doc, view, origin, zFeet);

                var direction = connector.Direction;
                // A null direction, or one whose plan length squared is below 1e-6 (a vertical
                // connector), gets only the cross. IsVerticalConnector uses the same threshold.
                if (direction == null)
                    continue;

                var lenSq = direction.X * direction.X + direction.Y * direction.Y;
                if (lenSq < 1e-6)
                    continue;

                // Dividing by the length makes every arrow ConnectorArrowMm long whatever the
                // input magnitude. For example, direction (3,4) has length 5, so the tip offset is
                // (120,160) mm.
                var len = Math.Sqrt(lenSq);
                var tip = ToRevitXYZ(
                    connector.Origin.X + direction.X / len * ConnectorArrowMm,
                    connector.Origin.Y + direction.Y / len * ConnectorArrowMm,
                    zFeet);
                if (TryCreateDetailLine(doc, view, origin, tip, ConnectorColor))
                    drawn++;
            }

            return drawn;
        }

        private static int DrawConnectorCross(Document doc, View view, XYZ origin, double zFeet)
        {
            // Half of 80 mm over 304.8 gives about 0.131 ft. The offset is applied in feet because
            // origin has already been converted.
            var crossFeet = ConnectorCrossMm * 0.5 / MmPerFoot;
            var h0 = new XYZ(origin.X - crossFeet, origin.Y, zFeet);
            var h1 = new XYZ(origin.X + crossFeet, origin.Y, zFeet);
            var v0 = new XYZ(origin.X, origin.Y - crossFeet, zFeet);
            var v1 = new XYZ(origin.X, origin.Y + crossFeet, zFeet);

            var drawn = 0;
            if (TryCreateDetailLine(doc, view, h0, h1, ConnectorColor))
                drawn++;
            if (TryCreateDetailLine(doc, view, v0, v1, ConnectorColor))
                drawn++;
            return drawn;
        }

        private static void DrawLabel(
            Document doc,
            View view,
            Rect2D? box,
            RawPoint origin,
            double zFeet,
            ElementId textNoteTypeId,
            string text)
        {
            // With no usable text type, no label is created and no error is raised.
            if (textNoteTypeId == ElementId.InvalidElementId)
                return;

            // The label sits at the working AABB's max corner (upper right in plan) when one
            // exists; otherwise it sits at the element origin, both in millimetres.
            var x = box?.MaxX ?? origin.X;
            var y = box?.MaxY ?? origin.Y;

            // Label failures are swallowed, so a text problem never aborts the transaction or
            // changes the segment count.
            try
            {
                TextNote.Create(doc, view.Id, ToRevitXYZ(x, y, zFeet), text, textNoteTypeId);
            }
            catch
            {
                // Best-effort label only.
            }
        }

        private static string FormatEquipmentSummary(
            RawMechanicalEquipment raw,
            GeometryFacts? normalized,
            string? mappedName)
        {
            // Equipment whose instance name is exactly "Sensor" is reported as skipped instead of
            // showing a point count. This affects only the text; its outline is still drawn.
            var hullSkipped = raw.InstanceName == "Sensor" ? "skipped (Sensor)" : FormatHullCount(raw.PlanOutline);
            return FormatSummary(
                "MechanicalEquipment",
                raw.ElementId.ElementId,
                raw.InstanceName,
                mappedName,
                hullSkipped,
                "merged solids+symbols",
                raw.BoundingBox,
                normalized,
                raw.Connectors);
        }

        private static string FormatAirTerminalSummary(
            RawAirTerminal raw,
            GeometryFacts? normalized,
            string? mappedName)
        {
            return FormatSummary(
                "AirTerminal",
                raw.ElementId.ElementId,
                raw.InstanceName,
                mappedName,
                FormatHullCount(raw.PlanOutline),
                "physical solids only",
                raw.BoundingBox,
                normalized,
                raw.Connectors);
        }

        private static string FormatSummary(
            string group,
            long elementId,
            string instanceName,
            string? mappedName,
            string hull,
            string hullSource,
            RawBoundingBox? rawBoundingBox,
            GeometryFacts? normalized,
            IReadOnlyList<RawConnector> connectors)
        {
            // Null shapes appear as "?". They are de-duplicated and sorted ordinally so the shape
            // list has a stable order.
            var connected = connectors.Count(c => c.IsConnected);
            var shapes = connectors
                .Select(c => c.ConnectorShape ?? "?")
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            // Connectors with a null direction are not counted as vertical.
            var verticalCount = connectors.Count(IsVerticalConnector);

            return new StringBuilder()
                .Append(group)
                .Append(' ')
                .Append(elementId)
                .Append(" instance=")
                .Append(instanceName)
                .Append(" mapped=")
                .Append(mappedName ?? "<none>")
                .Append('\n')
                .Append($"  hull={hull} ({hullSource})\n")
                .Append($"  rawBox={FormatRawBox(rawBoundingBox)}\n")
                .Append($"  workingBox={FormatRect(normalized?.AABB)} obb={(normalized?.OBB is null ? "no" : "yes")}\n")
                .Append($"  connectors={connectors.Count} connected={connected} vertical={verticalCount} shapes=[{string.Join(",", shapes)}]")
                .ToString();
        }

        private static bool IsVerticalConnector(RawConnector connector)
        {
            var dir = connector.Direction;
            if (dir == null)
                return false;
            // Vertical means the plan projection is almost zero; for example, (0,0,1) gives 0 and
            // counts, while (0.01,0,1) gives 1e-4 and does not.
            return dir.X * dir.X + dir.Y * dir.Y < 1e-6;
        }

        private static string FormatHullCount(IReadOnlyList<RawPoint> outline)
        {
            if (outline == null || outline.Count < 3)
                return "<none>";
            return $"{outline.Count} pts";
        }

        private static string FormatRawBox(RawBoundingBox? box)
        {
            if (box == null)
                return "<none>";
            // Abs keeps the size positive even if Min and Max are swapped. F0 rounds to whole
            // millimetres, so 1199.6 prints as 1200.
            var w = Math.Abs(box.Max.X - box.Min.X);
            var h = Math.Abs(box.Max.Y - box.Min.Y);
            return $"{w:F0}x{h:F0}mm";
        }

        private static string FormatRect(Rect2D? box)
        {
            if (box == null)
                return "<none>";
            return $"{box.Value.Width:F0}x{box.Value.Height:F0}mm";
        }

        /// <summary>
        /// Normalizes by running the whole custom builder on pipeline data that holds only this
        /// equipment, then taking the first equipment result's geometry. The result is null if the
        /// builder drops the element.
        /// </summary>
        private static GeometryFacts? NormalizeEquipment(
            ICustomDataBuilder customBuilder,
            RuntimeGalvotoSettings config,
            View activeView,
            RawMechanicalEquipment raw)
        {
            var empty = EmptyRaw(activeView,
                new[] { raw },
                Array.Empty<RawAirTerminal>());

            var data = customBuilder.Build(empty, config);
            // Reads the mechanical equipment output only, because the air terminal list passed in
            // is empty.
            return data.MechanicalEquipment.FirstOrDefault()?.Geometry;
        }

        private static GeometryFacts? NormalizeAirTerminal(
            ICustomDataBuilder customBuilder,
            RuntimeGalvotoSettings config,
            View activeView,
            RawAirTerminal raw)
        {
            var empty = EmptyRaw(activeView,
                Array.Empty<RawMechanicalEquipment>(),
                new[] { raw });

            var data = customBuilder.Build(empty, config);
            return data.AirTerminals.FirstOrDefault()?.Geometry;
        }

        /// <summary>
        /// The only populated lists are the two passed in; every other category is an empty array.
        /// The view type string is fixed as "FloorPlan" for any plan, with the scale taken from the
        /// view and the remaining context arguments false or null.
        /// </summary>
        private static RawPipelineData EmptyRaw(
            View activeView,
            IReadOnlyList<RawMechanicalEquipment> mechanical,
            IReadOnlyList<RawAirTerminal> terminals)
        {
            return new RawPipelineData
            {
                ViewContext = new RawViewContext(
                    activeView.Id.GetIdValue(),
                    "FloorPlan",
                    activeView.Scale,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null),
                DuctSegments = Array.Empty<RawDuctSegment>(),
                AirTerminals = terminals,
                MechanicalEquipment = mechanical,
                DuctFittings = Array.Empty<RawDuctFitting>(),
                DuctAccessories = Array.Empty<RawDuctAccessory>(),
                PipeSegments = Array.Empty<RawPipeSegment>(),
                PipeFittings = Array.Empty<RawPipeFitting>(),
                PipeAccessories = Array.Empty<RawPipeAccessory>(),
                FlexDucts = Array.Empty<RawFlexDuct>()
            };
        }

        private static string? ResolveMappedName(
            ElementGroup group,
            FamilyInstance instance,
            Document doc,
            IReadOnlyDictionary<(ElementGroup Group, string Family, string Type), ResolvedMapping> mappingIndex)
        {
            var (family, type) = RevitDataBuilder.NameResolver.GetFamilyAndTypeName(instance, doc);
            return RevitDataBuilder.NameResolver.ResolveMappedInstanceName(group, family, type, mappingIndex);
        }

        /// <summary>
        /// Starts with the segment and element totals, follows with one blank-line-separated block
        /// per summary, and ends with the colour legend and pass/fail hints.
        /// </summary>
        private static string BuildReport(IReadOnlyList<string> summaries, int drawnSegments)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Drew {drawnSegments} segment(s) for {summaries.Count} element(s).");
            sb.AppendLine();
            foreach (var summary in summaries)
            {
                sb.AppendLine(summary);
                sb.AppendLine();
            }

            // This legend describes the HullColor, ObbColor, BoxColor and ConnectorColor
            // constants.
            sb.AppendLine("Red = production plan outline (convex hull)");
            sb.AppendLine("Blue = hull-fitted OBB (working envelope)");
            sb.AppendLine("Magenta = working AABB from that OBB (Revit family box only if hull is missing)");
            sb.AppendLine("Green = connectors (cross = origin, line = plan direction)");
            sb.AppendLine("Vertical connectors have a cross and no plan arrow.");
            sb.AppendLine();
            sb.AppendLine("Pass: hull hugs the body, magenta/blue wrap the hull, not the fat family box.");
            sb.AppendLine("Fail: no hull on a non-sensor, workingBox still matches rawBox, or no OBB.");
            sb.AppendLine();
            sb.AppendLine("Undo (Ctrl+Z) to remove debug geometry.");
            return sb.ToString();
        }

        private static bool TryCreateDetailLine(Document doc, View view, XYZ a, XYZ b, Color color)
        {
            // Point pairs closer than 0.001 ft (about 0.3 mm) are rejected before calling Revit.
            // Any exception during creation or override also returns false, so the caller's counts
            // include only lines that were made.
            if (a.DistanceTo(b) < 0.001)
                return false;

            try
            {
                var line = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                // The override applies only to this line in this view, and sets only the
                // projection line colour.
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(color);
                view.SetElementOverrides(line.Id, ogs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts plan x and y from millimetres to feet; z is passed through because callers
        /// already supply it in feet.
        /// </summary>
        private static XYZ ToRevitXYZ(double xMm, double yMm, double zFeet) =>
            new(xMm / MmPerFoot, yMm / MmPerFoot, zFeet);

        private static ElementId GetSmallestTextNoteTypeId(Document doc)
        {
            return new FilteredElementCollector(doc)
                       .OfClass(typeof(TextNoteType))
                       .Cast<TextNoteType>()
                       .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                       .Select(t => t.Id)
                       .FirstOrDefault()
                   ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Restricts picking to the mechanical equipment and duct terminal categories. Elements
        /// with no category yield a null id and are rejected.
        /// </summary>
        private sealed class MechanicalEquipmentOrAirTerminalFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                var categoryId = element.Category?.Id?.GetIdValue();
                return categoryId == (long)BuiltInCategory.OST_MechanicalEquipment
                    || categoryId == (long)BuiltInCategory.OST_DuctTerminal;
            }

            /// <summary>
            /// Returning false for references means only whole elements can be picked, never faces
            /// or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
