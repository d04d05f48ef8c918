/*
 * Annotates user-picked pipes and pipe accessories with debug text notes in the active plan or
 * section view, and draws axis marker lines for accessories. Execute resolves the Revit context
 * from the Galvoto service provider, filters and deduplicates the picked elements, then creates
 * every note and line inside one transaction, so a single undo removes them all. Pipes are
 * annotated first, then accessories. A shared running index raises each note further along the
 * view's up direction than the one before it. Each accessory's horizontal axis comes from
 * ComputeAccessoryPrimaryDirection, which feeds both the note text and DrawAccessoryAxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Debug command for validating the runtime data used by GALVOTO's
    /// <c>PipeAccessorySegment</c> and <c>PipeSegment</c> info.
    /// 
    /// Workflow:
    ///   1. Run the command.
    ///   2. Pick pipe runs and/or pipe accessories (Finish when done).
    ///   3. The command creates one text note for each selected pipe or accessory
    ///      in the active view.
    ///   4. For pipe accessories, two thin detail-curve axes are also drawn:
    ///      - PRIMARY (long axis, along the pipe run).
    ///      - SECONDARY (short axis, across the pipe run).
    /// 
    /// Pipe note includes diameter, insulation thickness, outer diameter,
    /// length, endpoints, slope, system, and centreline elevation.
    /// 
    /// Accessory note includes the family/type identity, Mark, origin, primary
    /// and secondary axis directions, bounding box, and a list of every
    /// connector's world position and direction.
    /// 
    /// Annotations are placed above the selected element along the active view's
    /// up direction so they remain readable in plan views.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugPipeDataCommand : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so millimetre values are divided by this before
        /// building geometry, and feet are multiplied by it for display.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// The first note sits this far above its element. Each later note adds LabelSpacingMm:
        /// index 2 gives 500 + 2 × 1200 = 2900 mm, which is 2900 / 304.8 ≈ 9.51 ft.
        /// </summary>
        private const double LabelOffsetMm = 500.0;
        private const double LabelSpacingMm = 1200.0;

        /// <summary>
        /// Restricts the interactive pick to Pipe elements and family instances in the pipe
        /// accessory category. Anything else cannot be highlighted or picked.
        /// </summary>
        private sealed class PipeSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                if (element is Pipe)
                {
                    return true;
                }

                // The category test mirrors the accessory filter in Execute, so every accessory
                // that passes the pick also survives the later OfType/Where split.
                if (element is FamilyInstance familyInstance
                    && familyInstance.Category?.Id.GetIdValue() == (long)BuiltInCategory.OST_PipeAccessory)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returning false rejects every sub-element reference. Only whole elements accepted by
            /// AllowElement can be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns Cancelled when the view type is wrong, the pick is aborted or nothing usable is
        /// picked. Returns Failed when no text note type exists or an exception escapes. Otherwise
        /// returns Succeeded, even if some individual notes could not be created.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The service provider supplies both the scope factory and the accessor.
                // GetRequiredContext only works inside the scope opened on the next lines, so
                // those two calls must stay in that order.
                IServiceProvider bootstrap = GalvotoApplication.EnsureServices();
                IRevitContextScopeFactory scopeFactory = bootstrap.GetRequiredService<IRevitContextScopeFactory>();
                IRevitContextAccessor contextAccessor = bootstrap.GetRequiredService<IRevitContextAccessor>();

                // The scope lives for the whole command and is disposed when the using block ends,
                // including on the early Cancelled and Failed returns.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    RevitCommandContext context = contextAccessor.GetRequiredContext();
                    Document document = context.Document ?? throw new InvalidOperationException(
                        $"{nameof(DebugPipeDataCommand)}: no active document.");
                    UIDocument uiDocument = context.UiDocument ?? throw new InvalidOperationException(
                        $"{nameof(DebugPipeDataCommand)}: no active UI document.");
                    View activeView = uiDocument.ActiveView ?? throw new InvalidOperationException(
                        $"{nameof(DebugPipeDataCommand)}: no active view.");

                    // In the Revit API, elevation views are ViewSection instances too, so this
                    // test admits plans, ceiling plans, sections and elevations. 3D views and
                    // sheets are rejected.
                    if (activeView is not ViewPlan && activeView is not ViewSection)
                    {
                        TaskDialog.Show(
                            "Galvoto Pipe Data",
                            "Open a floor plan, ceiling plan, section, or elevation view before " +
                            "running this command.");
                        return Result.Cancelled;
                    }

                    IList<Reference> selectedRefs;
                    try
                    {
                        // Pressing Escape makes PickObjects throw OperationCanceledException. That
                        // is treated as a normal cancel, not an error.
                        selectedRefs = uiDocument.Selection.PickObjects(
                            ObjectType.Element,
                            new PipeSelectionFilter(),
                            "Select pipes and pipe accessories to annotate, then click Finish.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    // Picked elements are deduplicated by id, keeping the first element in each
                    // group, so each element gets exactly one note.
                    List<Element> selectedElements = selectedRefs
                        .Select(reference => document.GetElement(reference.ElementId))
                        .Where(element => element != null)
                        .GroupBy(element => element.Id.GetIdValue())
                        .Select(group => group.First())
                        .ToList();

                    // Sorting by id makes the stacking order repeatable from run to run, whatever
                    // order the user picked in.
                    List<Pipe> pipes = selectedElements.OfType<Pipe>().OrderBy(pipe => pipe.Id.GetIdValue()).ToList();
                    List<FamilyInstance> accessories = selectedElements
                        .OfType<FamilyInstance>()
                        .Where(familyInstance => familyInstance.Category?.Id.GetIdValue() == (long)BuiltInCategory.OST_PipeAccessory)
                        .OrderBy(familyInstance => familyInstance.Id.GetIdValue())
                        .ToList();

                    if (pipes.Count == 0 && accessories.Count == 0)
                    {
                        TaskDialog.Show("Galvoto Pipe Data", "No pipes or pipe accessories were selected.");
                        return Result.Cancelled;
                    }

                    // The text type with the smallest TEXT_SIZE keeps multi-line notes as compact
                    // as possible.
                    ElementId textNoteTypeId = GetSmallestTextNoteTypeId(document);
                    if (textNoteTypeId == ElementId.InvalidElementId)
                    {
                        TaskDialog.Show("Galvoto Pipe Data", "No text note type was found in the project.");
                        return Result.Failed;
                    }

                    // Counts only notes that were actually created, so the final dialog can report
                    // fewer notes than selected elements.
                    int noteCount = 0;
                    using Transaction transaction = new Transaction(document, "Galvoto - Debug Pipe Data");
                    transaction.Start();

                    // Each pipe is wrapped in its own try/catch. A failure is logged and skipped,
                    // and the remaining elements are still annotated within the same transaction.
                    for (int index = 0; index < pipes.Count; index++)
                    {
                        Pipe pipe = pipes[index];
                        string noteText = BuildPipeNote(document, pipe);
                        // The pipe's list index drives the vertical offset, so its note is raised
                        // by 500 + index × 1200 mm.
                        XYZ position = ResolveNotePosition(pipe, activeView, index);

                        try
                        {
                            TextNote.Create(document, activeView.Id, position, noteText, textNoteTypeId);
                            noteCount++;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"{nameof(DebugPipeDataCommand)}: could not annotate pipe {pipe.Id.GetIdValue()}: {ex.Message}");
                        }
                    }

                    for (int index = 0; index < accessories.Count; index++)
                    {
                        FamilyInstance accessory = accessories[index];
                        XYZ primaryDir = ComputeAccessoryPrimaryDirection(accessory);
                        // The secondary direction is the primary rotated 90° counterclockwise in
                        // XY, (x, y) → (−y, x). For example, (1, 0) becomes (0, 1).
                        XYZ secondaryDir = primaryDir is null
                            ? null
                            : new XYZ(-primaryDir.Y, primaryDir.X, 0.0);

                        string noteText = BuildPipeAccessoryNote(accessory, activeView, primaryDir, secondaryDir);
                        // The offset index continues after the pipes. With 3 pipes, the first
                        // accessory uses index 3 and sits 500 + 3 × 1200 = 4100 mm above its
                        // origin.
                        XYZ position = ResolveAccessoryNotePosition(accessory, activeView, pipes.Count + index);

                        try
                        {
                            TextNote.Create(document, activeView.Id, position, noteText, textNoteTypeId);
                            noteCount++;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"{nameof(DebugPipeDataCommand)}: could not annotate accessory {accessory.Id.GetIdValue()}: {ex.Message}");
                        }

                        try
                        {
                            // Axes are drawn only when a direction was found. Their own try/catch
                            // means a drawing failure never removes the note already created for
                            // the same accessory.
                            if (primaryDir is not null && secondaryDir is not null)
                            {
                                DrawAccessoryAxes(document, activeView, accessory, primaryDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"{nameof(DebugPipeDataCommand)}: could not draw axes for accessory {accessory.Id.GetIdValue()}: {ex.Message}");
                        }
                    }

                    // Committing here keeps every note and curve as one undoable step, which the
                    // dialog below refers to.
                    transaction.Commit();

                    TaskDialog.Show(
                        "Galvoto Pipe Data",
                        $"Created {noteCount} pipe data note(s) in '{activeView.Name}' " +
                        $"({pipes.Count} pipe(s), {accessories.Count} accessory(s)).\n\n" +
                        $"Pipe notes include diameter, length, system, endpoints, slope, " +
                        $"insulation, outer diameter, and elevation datums. Accessory notes " +
                        $"include family/type, Mark, system, connectors, origin, and bounding box.\n\n" +
                        $"Undo (Ctrl+Z) to remove the notes.");

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other failure, including the missing document, UI document or view errors
                // thrown above, is logged and copied into message, and the command returns Failed.
                Logger.Error($"Debug Pipe Data: {ex.Message}");
                message = $"Debug Pipe Data failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds a newline-separated note: identity, system, sizes, slope, insulation and
        /// elevation lines first, then the start and end points. Internal feet are converted to
        /// millimetres for display.
        /// </summary>
        private static string BuildPipeNote(Document document, Pipe pipe)
        {
            LocationCurve location = pipe.Location as LocationCurve;
            XYZ start = location?.Curve.GetEndPoint(0);
            XYZ end = location?.Curve.GetEndPoint(1);

            double diameterMm = RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0.0);
            double lengthMm = RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0.0);
            // The centreline is the mean of the two endpoint Z values. Endpoints at 3000 and 3100
            // mm give 3050 mm. Without a location curve, the RBS_OFFSET_PARAM value is shown
            // instead.
            double averageCenterElevationMm = start != null && end != null
                ? RevitUnitConverter.ToMm((start.Z + end.Z) / 2.0)
                : RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM)?.AsDouble() ?? 0.0);
            double? insulationThicknessMm = RevitDataBuilder.ReadPipeInsulationThicknessMm(document, pipe.Id);
            double outerDiameterMm = diameterMm + 2.0 * insulationThicknessMm.GetValueOrDefault();
            string systemName = pipe.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString();

            List<string> lines = new List<string>
            {
                $"PIPE {pipe.Id.GetIdValue()}",
                $"System: {ValueOrNone(systemName)}",
                $"Diameter: {Format(diameterMm)} mm",
                $"Length: {Format(lengthMm)} mm",
                $"Slope: {Format(RevitDataBuilder.ReadPipeSlope(pipe))}",
                $"Insulation: {Format(insulationThicknessMm)} mm",
                $"Outer diameter: {Format(outerDiameterMm)} mm",
                $"Centreline: {Format(averageCenterElevationMm)} mm",
            };

            // Both points are needed for the coordinate lines. Without a location curve,
            // placeholders keep the note's line count fixed.
            if (start != null && end != null)
            {
                lines.Add($"Start: {FormatPoint(start)} mm");
                lines.Add($"End: {FormatPoint(end)} mm");
            }
            else
            {
                lines.Add("Start: <none>");
                lines.Add("End: <none>");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Builds the accessory note. It takes the directions already computed by Execute, so the
        /// printed axes match the ones drawn.
        /// </summary>
        private static string BuildPipeAccessoryNote(
            FamilyInstance accessory,
            View activeView,
            XYZ primaryDir,
            XYZ secondaryDir)
        {
            XYZ origin = (accessory.Location as LocationPoint)?.Point;
            // The view-specific bounding box is preferred. The model bounding box is used only
            // when the view returns none.
            BoundingBoxXYZ bbox = accessory.get_BoundingBox(activeView) ?? accessory.get_BoundingBox(null);

            string mark = accessory.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            string systemName = accessory.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString();
            string familyName = accessory.Symbol?.Family?.Name ?? "<none>";
            string typeName = accessory.Symbol?.Name ?? accessory.Name ?? "<none>";
            ConnectorManager connectorManager = accessory.MEPModel?.ConnectorManager;

            List<string> connectorLines = new List<string>();
            // Each connector line shows its world origin in mm, its BasisZ direction as a unitless
            // vector, its shape, and its diameter as twice the radius converted to mm.
            if (connectorManager != null)
            {
                foreach (Connector connector in connectorManager.Connectors)
                {
                    XYZ p = connector.Origin;
                    XYZ n = connector.CoordinateSystem.BasisZ;
                    connectorLines.Add(
                        $"  - ({Format(RevitUnitConverter.ToMm(p.X))}, {Format(RevitUnitConverter.ToMm(p.Y))}, {Format(RevitUnitConverter.ToMm(p.Z))}) dir " +
                        $"({Format(n.X)}, {Format(n.Y)}, {Format(n.Z)}) " +
                        $"shape {connector.Shape} dia {Format(RevitUnitConverter.ToMm(connector.Radius * 2.0))} mm");
                }
            }

            List<string> lines = new List<string>
            {
                $"PIPE ACCESSORY {accessory.Id.GetIdValue()}",
                $"Family: {ValueOrNone(familyName)}",
                $"Type: {ValueOrNone(typeName)}",
                $"Mark: {ValueOrNone(mark)}",
                $"System: {ValueOrNone(systemName)}",
                $"Origin: {(origin != null ? $"{FormatPoint(origin)} mm" : "<none>")}",
                $"Primary axis: {(primaryDir != null ? $"({Format(primaryDir.X)}, {Format(primaryDir.Y)}) len {Format(Math.Sqrt(primaryDir.X * primaryDir.X + primaryDir.Y * primaryDir.Y))}" : "<none>")}",
                $"Secondary axis: {(secondaryDir != null ? $"({Format(secondaryDir.X)}, {Format(secondaryDir.Y)})" : "<none>")}",
                $"BBox: {(bbox != null ? $"min {FormatPoint(bbox.Min)} max {FormatPoint(bbox.Max)} mm" : "<none>")}",
                $"Connectors: {connectorLines.Count}",
            };
            // Connector lines follow directly after the Connectors count line, so the count tells
            // how many indented lines come next.
            lines.AddRange(connectorLines);

            // Sizes are world-axis extents: width along X, height along Y, depth along Z. They are
            // not aligned to the accessory's own axes.
            if (bbox != null)
            {
                double width = RevitUnitConverter.ToMm(bbox.Max.X - bbox.Min.X);
                double height = RevitUnitConverter.ToMm(bbox.Max.Y - bbox.Min.Y);
                double depth = RevitUnitConverter.ToMm(bbox.Max.Z - bbox.Min.Z);
                lines.Add($"BBox size: {Format(width)} x {Format(height)} x {Format(depth)} mm");
            }

            // This line appears exactly when Execute would attempt DrawAccessoryAxes for the same
            // directions.
            if (primaryDir is not null && secondaryDir is not null)
            {
                lines.Add("Axes drawn: PRIMARY (long, along pipe) / SECONDARY (short, across pipe) as detail curves.");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Anchors the note at the accessory's location point, or at the model origin when it has
        /// none, then raises it along the view's up direction by the index-based offset.
        /// </summary>
        private static XYZ ResolveAccessoryNotePosition(FamilyInstance accessory, View view, int index)
        {
            XYZ basePoint = (accessory.Location as LocationPoint)?.Point ?? XYZ.Zero;

            if (view is ViewPlan plan)
            {
                // In plan views the Z is replaced by the view's level elevation, keeping the note
                // on the level's plane. A plan without a level keeps the element's Z.
                basePoint = new XYZ(basePoint.X, basePoint.Y, plan.GenLevel?.Elevation ?? basePoint.Z);
            }

            double offsetFeet = (LabelOffsetMm + index * LabelSpacingMm) / MmPerFoot;
            return basePoint + view.UpDirection * offsetFeet;
        }

        /// <summary>
        /// Same placement rule as ResolveAccessoryNotePosition, but anchored at the midpoint of the
        /// pipe's location curve. A pipe without one is anchored at the model origin.
        /// </summary>
        private static XYZ ResolveNotePosition(Pipe pipe, View view, int index)
        {
            LocationCurve location = pipe.Location as LocationCurve;
            // Example midpoint: endpoints (0, 0, 10) and (20, 0, 10) ft give (10, 0, 10) ft before
            // any offset.
            XYZ basePoint = location == null
                ? XYZ.Zero
                : (location.Curve.GetEndPoint(0) + location.Curve.GetEndPoint(1)) / 2.0;

            if (view is ViewPlan plan)
            {
                basePoint = new XYZ(
                    basePoint.X,
                    basePoint.Y,
                    plan.GenLevel?.Elevation ?? basePoint.Z);
            }

            double offsetFeet = (LabelOffsetMm + index * LabelSpacingMm) / MmPerFoot;
            return basePoint + view.UpDirection * offsetFeet;
        }

        /// <summary>
        /// G17 with the invariant culture prints round-trip precision with a dot decimal separator,
        /// so 0.1 appears as 0.10000000000000001.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        private static string Format(double? value)
        {
            return value.HasValue ? Format(value.Value) : "<none>";
        }

        /// <summary>
        /// Converts each coordinate from feet to millimetres before formatting. Callers append the
        /// mm unit themselves.
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            return $"({Format(RevitUnitConverter.ToMm(point.X))}, {Format(RevitUnitConverter.ToMm(point.Y))}, {Format(RevitUnitConverter.ToMm(point.Z))})";
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<none>" : value;
        }

        /// <summary>
        /// Computes the long axis (primary) direction of a pipe accessory, defined
        /// as the direction between the two connectors that lie farthest apart in
        /// the XY plane.
        /// 
        /// The search is constrained to XY-plane directions so the axis is always
        /// horizontal.
        /// </summary>
        private static XYZ ComputeAccessoryPrimaryDirection(FamilyInstance accessory)
        {
            // The connectors are copied into a list so they can be indexed for the pairwise search
            // below.
            ConnectorManager connectorManager = accessory.MEPModel?.ConnectorManager;
            List<Connector> connectors = new List<Connector>();

            if (connectorManager != null)
            {
                foreach (Connector connector in connectorManager.Connectors)
                {
                    connectors.Add(connector);
                }
            }

            // Find the pair of connectors with the largest XY displacement:
            // this is the primary run axis.
            if (connectors.Count >= 2)
            {
                // Starting at MinValue guarantees the first pair is taken, even when its XY
                // distance is zero.
                double bestMagSq = double.MinValue;
                Connector bestA = null;
                Connector bestB = null;

                // Every unordered pair is checked once. The strict > keeps the earliest pair on
                // ties. For connectors at (0,0), (2,0) and (1,3), pairs score 4, 10 and 10, so
                // (0,0)–(1,3) wins, giving ≈ (0.316, 0.949).
                for (int i = 0; i < connectors.Count - 1; i++)
                {
                    for (int j = i + 1; j < connectors.Count; j++)
                    {
                        double dx = connectors[j].Origin.X - connectors[i].Origin.X;
                        double dy = connectors[j].Origin.Y - connectors[i].Origin.Y;
                        double magSq = dx * dx + dy * dy;
                        if (magSq > bestMagSq)
                        {
                            bestMagSq = magSq;
                            bestA = connectors[i];
                            bestB = connectors[j];
                        }
                    }
                }

                // The sign follows connector enumeration order: the direction runs from the
                // earlier connector to the later one. That also decides which end gets the
                // arrowhead.
                if (bestA != null && bestB != null)
                {
                    double dx = bestB.Origin.X - bestA.Origin.X;
                    double dy = bestB.Origin.Y - bestA.Origin.Y;
                    double mag = Math.Sqrt(dx * dx + dy * dy);
                    // When every pair coincides in XY, such as stacked connectors, this test fails
                    // and the search falls through to FacingOrientation. The single-connector
                    // branch is skipped because the count is not 1.
                    if (mag > 1e-9)
                    {
                        return new XYZ(dx / mag, dy / mag, 0.0);
                    }
                }
            }

            // Fallback: use the single connector's flow direction in XY.
            if (connectors.Count == 1)
            {
                // A connector pointing straight up or down has no XY component, so its direction
                // is rejected and the facing orientation is tried next.
                XYZ dir = connectors[0].CoordinateSystem.BasisZ;
                double fx = dir.X;
                double fy = dir.Y;
                double flat = Math.Sqrt(fx * fx + fy * fy);
                if (flat > 1e-9)
                {
                    return new XYZ(fx / flat, fy / flat, 0.0);
                }
            }

            // Next fallback: family's FacingOrientation or HandOrientation, projected onto XY.
            XYZ facing = accessory.FacingOrientation;
            // Each orientation is flattened and normalised. For example, facing (0, 0.6, 0.8)
            // becomes (0, 1, 0).
            if (facing is not null)
            {
                double fx = facing.X;
                double fy = facing.Y;
                double flat = Math.Sqrt(fx * fx + fy * fy);
                if (flat > 1e-9)
                {
                    return new XYZ(fx / flat, fy / flat, 0.0);
                }
            }

            // HandOrientation is reached only when FacingOrientation is null or vertical.
            XYZ hand = accessory.HandOrientation;
            if (hand is not null)
            {
                double hx = hand.X;
                double hy = hand.Y;
                double flat = Math.Sqrt(hx * hx + hy * hy);
                if (flat > 1e-9)
                {
                    return new XYZ(hx / flat, hy / flat, 0.0);
                }
            }

            // Final fallback: bounding box longest XY axis.
            BoundingBoxXYZ bbox = accessory.get_BoundingBox(null);
            // Chooses the world axis of the larger XY extent, taking X on ties. A 300 × 300 box
            // yields (1, 0, 0). Null is returned only when no bounding box exists either.
            if (bbox is not null)
            {
                double width = bbox.Max.X - bbox.Min.X;
                double depth = bbox.Max.Y - bbox.Min.Y;
                if (Math.Abs(width) >= Math.Abs(depth))
                {
                    return new XYZ(1.0, 0.0, 0.0);
                }

                return new XYZ(0.0, 1.0, 0.0);
            }

            return null;
        }

        /// <summary>
        /// Draws two thin detail-curve axes through the accessory origin:
        ///   PRIMARY axis   — along the pipe run.
        ///   SECONDARY axis — perpendicular, shorter length.
        /// 
        /// The primary axis is drawn as a longer line than the secondary so they
        /// are visually distinguishable in plan views.
        /// </summary>
        private static void DrawAccessoryAxes(
            Document document,
            View view,
            FamilyInstance accessory,
            XYZ primaryDir)
        {
            // Accessories without a point location get no axes.
            XYZ origin = (accessory.Location as LocationPoint)?.Point;
            if (origin is null)
            {
                return;
            }

            // Primary axis: 600 mm each side.
            double primaryHalfLenFt = 600.0 / MmPerFoot;

            // Secondary axis: 350 mm each side — shorter, perpendicular.
            double secondaryHalfLenFt = 350.0 / MmPerFoot;

            // Removing the component along the view normal projects the direction into the view
            // plane. In a plan whose normal is +Z, a horizontal primary direction is unchanged.
            XYZ viewNormal = view.ViewDirection.Normalize();
            XYZ normPrimary = (primaryDir - viewNormal * primaryDir.DotProduct(viewNormal)).Normalize();
            // The cross product lies in the view plane, perpendicular to the primary axis. With
            // normal (0, 0, 1) and primary (1, 0, 0) it gives (0, 1, 0), matching the secondary
            // direction printed in the note.
            XYZ normSecondary = viewNormal.CrossProduct(normPrimary).Normalize();

            // The primary line is 2 × 600 = 1200 mm long and the secondary 2 × 350 = 700 mm, both
            // centred on the origin in the view's plane.
            XYZ p0 = origin - normPrimary * primaryHalfLenFt;
            XYZ p1 = origin + normPrimary * primaryHalfLenFt;
            XYZ s0 = origin - normSecondary * secondaryHalfLenFt;
            XYZ s1 = origin + normSecondary * secondaryHalfLenFt;

            document.Create.NewDetailCurve(view, Line.CreateBound(p0, p1));
            document.Create.NewDetailCurve(view, Line.CreateBound(s0, s1));

            // Direction arrowhead: small tick at the positive primary end.
            // Draws two short segments forming a chevron.
            double arrowSizeFt = 120.0 / MmPerFoot;
            // The chevron sits at the positive primary end. Both legs reach 120 mm back along the
            // axis and 0.6 × 120 = 72 mm to either side, so it points away from the origin in the
            // primary direction.
            XYZ arrowBase = p1;
            XYZ tangent = normPrimary;
            XYZ perp = normSecondary;
            XYZ arrowTip0 = arrowBase - tangent * arrowSizeFt + perp * (arrowSizeFt * 0.6);
            XYZ arrowTip1 = arrowBase - tangent * arrowSizeFt - perp * (arrowSizeFt * 0.6);
            document.Create.NewDetailCurve(view, Line.CreateBound(arrowBase, arrowTip0));
            document.Create.NewDetailCurve(view, Line.CreateBound(arrowBase, arrowTip1));
        }

        /// <summary>
        /// Sorts types by TEXT_SIZE ascending. Types lacking that parameter sort last via MaxValue.
        /// With no text note types at all, FirstOrDefault yields null, which becomes
        /// InvalidElementId and is checked by Execute.
        /// </summary>
        private static ElementId GetSmallestTextNoteTypeId(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .OrderBy(type => type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                .Select(type => type.Id)
                .FirstOrDefault() ?? ElementId.InvalidElementId;
        }
    }
}
