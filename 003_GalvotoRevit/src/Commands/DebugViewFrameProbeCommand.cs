/*
 * Builds a read-only text report on how the active Revit view's frame relates to model
 * coordinates, writes it to a file in the app-data directory, and shows its opening in a dialog.
 * Execute opens a Revit context scope, reads the document and active view, and hands both to
 * BuildReport. BuildReport appends sections to one StringBuilder in a fixed order. Frame sections
 * read the active view. Host-geometry and tag sections read a plan view chosen by
 * ResolveGeometryProbeView, which can differ from the active view. Most sections catch their own
 * exceptions and print an error line, so one failed read rarely stops the remaining sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Read-only diagnostic: dumps active view orientation, crop box transform,
    /// project-north basis, host geometry orientation sample, and tag placement
    /// data so the view-frame → model-frame conversion can be audited.
    /// No document changes; writes a report file and shows a short preview dialog.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class DebugViewFrameProbeCommand : IExternalCommand
    {
        /// <summary>
        /// The name is fixed and File.WriteAllText replaces existing contents, so each run
        /// overwrites the previous report.
        /// </summary>
        private const string ReportFileName = "view-frame-probe.log";
        /// <summary>
        /// Caps the per-tag detail sample in AppendSampleTags. Up to 8 duct tags are added after
        /// the cap, so a sample can reach 68 tags.
        /// </summary>
        private const int MaxSampleTags = 60;
        /// <summary>
        /// Shared cap for the number of selected elements dumped and the number of air terminals
        /// sampled in the probe view.
        /// </summary>
        private const int MaxSampleHosts = 20;

        /// <summary>
        /// Revit entry point. Returns Succeeded after the dialog closes, Cancelled on a Revit
        /// cancel, and Failed for any other exception after logging it and setting message.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                // GetRequiredService throws if a service is not registered. That exception ends up
                // in the generic catch below and is reported as a failure.
                var sp = GalvotoApplication.EnsureServices();
                var scopeFactory = sp.GetRequiredService<IRevitContextScopeFactory>();
                var accessor = sp.GetRequiredService<IRevitContextAccessor>();

                // The context is read and the whole report is built only while this scope is open.
                // The scope is disposed after the preview dialog closes.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var ctx = accessor.GetRequiredContext();
                    // A missing document or active view throws InvalidOperationException. The
                    // generic catch turns it into a Failed result that carries this text.
                    var doc = ctx.Document
                        ?? throw new InvalidOperationException("DebugViewFrameProbeCommand: no active document.");
                    var activeView = ctx.UiDocument?.ActiveView
                        ?? throw new InvalidOperationException("DebugViewFrameProbeCommand: no active view.");

                    // Order matters: the report is built, then written, then previewed. If writing
                    // the file throws, no preview appears, only the error dialog.
                    var report = BuildReport(doc, activeView, ctx.UiDocument);
                    var reportPath = WriteReport(report);

                    var preview = BuildPreview(report, reportPath);
                    TaskDialog.Show("Galvoto View Frame Probe", preview);
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The log gets ex.ToString(), which includes the stack trace. The user-facing
                // message below carries only ex.Message.
                Logger.Error($"Debug View Frame Probe: {ex}");
                // message is the ref parameter handed back to Revit together with the Failed
                // result.
                message = "Debug View Frame Probe failed: " + ex.Message;
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static string WriteReport(string report)
        {
            // CreateDirectory does nothing when the directory already exists, so repeated runs
            // need no check.
            Directory.CreateDirectory(TrailPaths.AppDataDirectory);
            var path = Path.Combine(TrailPaths.AppDataDirectory, ReportFileName);
            File.WriteAllText(path, report);
            return path;
        }

        /// <summary>
        /// Keeps the dialog short: the report path comes first, then at most 1400 report
        /// characters. For example, a 5000-character report is cut to its first 1400 characters
        /// plus a truncation note, while a report of exactly 1400 characters is shown whole.
        /// </summary>
        private static string BuildPreview(string report, string reportPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Full report: {reportPath}");
            sb.AppendLine();
            const int max = 1400;
            if (report.Length <= max)
                sb.Append(report);
            else
            {
                // The cut is by character count, so the last preview line may end mid-line.
                sb.Append(report.Substring(0, max));
                sb.AppendLine();
                sb.Append("... [truncated — see full report file]");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Assembles every section separated by blank lines. Frame sections get the active view.
        /// Host and tag sections get the resolved probe view, whose id is printed in the GEOMETRY
        /// PROBE VIEW block so readers know where those rows came from.
        /// </summary>
        private static string BuildReport(Document doc, View view, UIDocument? uiDoc)
        {
            var sb = new StringBuilder();
            // Invariant culture keeps '.' as the decimal separator in every number, whatever the
            // user's locale.
            var inv = CultureInfo.InvariantCulture;

            sb.AppendLine("=== GALVOTO VIEW FRAME PROBE ===");
            // Local time of the machine running Revit.
            sb.AppendLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Document: {doc.Title}");
            sb.AppendLine($"Path: {doc.PathName}");
            sb.AppendLine($"Revit version: {doc.Application.VersionNumber} ({doc.Application.VersionName})");
            sb.AppendLine();

            AppendViewBasics(sb, view, inv);
            sb.AppendLine();
            AppendViewBasis(sb, view, inv);
            sb.AppendLine();
            AppendCropBox(sb, view, inv);
            sb.AppendLine();
            AppendCropRegionShape(sb, view, inv);
            sb.AppendLine();
            AppendProjectNorth(sb, doc, inv);
            sb.AppendLine();
            AppendBaseAndSurveyPoints(sb, doc, inv);
            sb.AppendLine();
            AppendSheetViewport(sb, doc, view, inv);
            sb.AppendLine();
            AppendSelectedElements(sb, doc, uiDoc, inv);
            sb.AppendLine();

            // Resolved once and passed to both AppendViewHosts and AppendSampleTags, so host rows
            // and tag rows come from the same view. AppendDerivedChecks still uses the active
            // view.
            var geometryProbeView = ResolveGeometryProbeView(doc, view);
            sb.AppendLine("--- GEOMETRY PROBE VIEW ---");
            sb.AppendLine($"Active view used for frame report: id={view.Id.GetIdValue()} name={view.Name} type={view.ViewType}");
            sb.AppendLine($"View used for plan geometry comparison: id={geometryProbeView.Id.GetIdValue()} name={geometryProbeView.Name} type={geometryProbeView.ViewType}");
            sb.AppendLine();

            AppendViewHosts(sb, doc, geometryProbeView, inv);
            sb.AppendLine();
            AppendSampleTags(sb, doc, geometryProbeView, inv);
            sb.AppendLine();
            AppendDerivedChecks(sb, view, inv);

            return sb.ToString();
        }

        /// <summary>
        /// Picks a plan view that contains air terminals. Any non-template ViewPlan that is active
        /// is used as-is. Otherwise floor and ceiling plans are ranked by name: "HVAC" scores 2 and
        /// "FIRST FLOOR" scores 1. For example, "HVAC - FIRST FLOOR" scores 3, "HVAC LEVEL 2"
        /// scores 2 and "FIRST FLOOR LIGHTING" scores 1. The first ranked view with at least one
        /// duct-terminal instance wins.
        /// </summary>
        private static View ResolveGeometryProbeView(Document doc, View activeView)
        {
            // Any ViewPlan subtype qualifies here, not only floor and ceiling plans, as long as it
            // is not a template.
            if (activeView is ViewPlan && !activeView.IsTemplate)
                return activeView;

            // OrderByDescending is a stable sort, so views with equal scores keep the collector's
            // order.
            var planViews = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(candidate =>
                    !candidate.IsTemplate &&
                    (candidate.ViewType == ViewType.FloorPlan || candidate.ViewType == ViewType.CeilingPlan))
                .OrderByDescending(candidate =>
                    (candidate.Name.IndexOf("HVAC", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0) +
                    (candidate.Name.IndexOf("FIRST FLOOR", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                .ToList();

            foreach (var candidate in planViews)
            {
                try
                {
                    // The view-scoped collector sees only elements in that view. FirstElement
                    // gives null when there are none, which moves the loop on to the next
                    // candidate.
                    var airTerminal = new FilteredElementCollector(doc, candidate.Id)
                        .OfCategory(BuiltInCategory.OST_DuctTerminal)
                        .WhereElementIsNotElementType()
                        .FirstElement();
                    if (airTerminal != null)
                        return candidate;
                }
                catch
                {
                }
            }

            // The fallback may be a non-plan view, such as a section or a 3D view. Host and tag
            // sections then read that view.
            return activeView;
        }

        // ── Sections ─────────────────────────────────────────────────────────

        private static void AppendViewBasics(StringBuilder sb, View view, CultureInfo inv)
        {
            sb.AppendLine("--- VIEW BASICS ---");
            sb.AppendLine($"Id: {view.Id.GetIdValue()}");
            sb.AppendLine($"Name: {view.Name}");
            sb.AppendLine($"ViewType: {view.ViewType}");
            sb.AppendLine($"ViewClass: {view.GetType().FullName}");
            sb.AppendLine($"IsTemplate: {view.IsTemplate}");
            sb.AppendLine($"Scale: {view.Scale}");
            sb.AppendLine($"DetailLevel: {Safe(() => view.DetailLevel.ToString())}");
            sb.AppendLine($"ViewTemplateId: {Safe(() => view.ViewTemplateId?.GetIdValue().ToString() ?? "<none>")}");
            // Non-plan views, or plans without a generating level, print "<n/a>".
            sb.AppendLine($"GenLevel: {Safe(() => (view as ViewPlan)?.GenLevel?.Name ?? "<n/a>")}");
            sb.AppendLine($"CropBoxActive: {view.CropBoxActive}");
            sb.AppendLine($"CropBoxVisible: {Safe(() => view.CropBoxVisible.ToString())}");

            // Only plan views have a view range. The offsets are in feet, measured relative to
            // each plane's associated level.
            if (view is ViewPlan vp)
            {
                sb.AppendLine("ViewPlan.GetViewRange present: true");
                try
                {
                    var range = vp.GetViewRange();
                    sb.AppendLine($"  CutPlane offset ft: {F(range.GetOffset(PlanViewPlane.CutPlane), inv)}");
                    sb.AppendLine($"  TopClip offset ft: {F(range.GetOffset(PlanViewPlane.TopClipPlane), inv)}");
                    sb.AppendLine($"  BottomClip offset ft: {F(range.GetOffset(PlanViewPlane.BottomClipPlane), inv)}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  ViewRange read failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Dumps the view's basis vectors in model coordinates and checks that they form an
        /// orthonormal frame. Example: a plan rotated 30° has Right=(0.866,0.5,0) at 30° and
        /// Up=(-0.5,0.866,0) at 120°. Right·Up is 0, and Right×Up=(0,0,1), which dotted with the
        /// plan's ViewDirection (0,0,1) gives 1.
        /// </summary>
        private static void AppendViewBasis(StringBuilder sb, View view, CultureInfo inv)
        {
            sb.AppendLine("--- VIEW BASIS (model frame) ---");
            var right = view.RightDirection;
            var up = view.UpDirection;
            var dir = view.ViewDirection;
            var origin = view.Origin;

            AppendXyz(sb, "RightDirection", right, inv);
            AppendXyz(sb, "UpDirection", up, inv);
            AppendXyz(sb, "ViewDirection", dir, inv);
            AppendXyz(sb, "Origin", origin, inv);

            // Atan2 uses only the XY components and returns a value in (-π, π]. For a vertical Up
            // vector such as (0,0,1), Atan2(0,0) returns 0, so the printed angle carries no
            // meaning there.
            double rightAngleXY = Math.Atan2(right.Y, right.X);
            double upAngleXY = Math.Atan2(up.Y, up.X);
            sb.AppendLine($"RightDirection XY angle from +X: {Deg(rightAngleXY, inv)} deg ({F(rightAngleXY, inv)} rad)");
            sb.AppendLine($"UpDirection XY angle from +X: {Deg(upAngleXY, inv)} deg ({F(upAngleXY, inv)} rad)");
            sb.AppendLine($"Right·Up (should ~0): {F(right.DotProduct(up), inv)}");
            sb.AppendLine($"|Right|: {F(right.GetLength(), inv)}  |Up|: {F(up.GetLength(), inv)}  |ViewDir|: {F(dir.GetLength(), inv)}");
            sb.AppendLine($"Right×Up vs ViewDir check (R×U)·V: {F(right.CrossProduct(up).DotProduct(dir), inv)}");

            // A section or elevation has an Up vector with no XY component, which is not
            // near-cardinal. For such views the "rotated" line therefore prints True whatever the
            // plan rotation.
            bool rightIsCardinal = IsNearCardinalXY(right);
            bool upIsCardinal = IsNearCardinalXY(up);
            sb.AppendLine($"Right is near-cardinal XY: {rightIsCardinal}");
            sb.AppendLine($"Up is near-cardinal XY: {upIsCardinal}");
            sb.AppendLine($"View basis appears rotated vs model XY: {!(rightIsCardinal && upIsCardinal)}");
        }

        /// <summary>
        /// Prints the crop box extents, which are in the crop box's own frame, then its Transform,
        /// which maps that frame into model coordinates. The Transform bases are then compared with
        /// the view's Right and Up. A dot product near 1 together with an angle near 0 means they
        /// agree.
        /// </summary>
        private static void AppendCropBox(StringBuilder sb, View view, CultureInfo inv)
        {
            sb.AppendLine("--- CROP BOX ---");
            // Declared outside the try so that a failed read can return early without printing the
            // remaining lines.
            BoundingBoxXYZ? box = null;
            try
            {
                box = view.CropBox;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"CropBox read failed: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            if (box == null)
            {
                sb.AppendLine("CropBox: <null>");
                return;
            }

            sb.AppendLine($"CropBox.Min: ({F(box.Min.X, inv)}, {F(box.Min.Y, inv)}, {F(box.Min.Z, inv)})");
            sb.AppendLine($"CropBox.Max: ({F(box.Max.X, inv)}, {F(box.Max.Y, inv)}, {F(box.Max.Z, inv)})");
            sb.AppendLine($"CropBox.Enabled: {box.Enabled}");

            // BasisX and BasisY of this transform are the crop frame's in-plane axes expressed in
            // model coordinates. Their XY angles are directly comparable with the view basis
            // angles above.
            var t = box.Transform;
            sb.AppendLine("CropBox.Transform:");
            AppendXyz(sb, "  Origin", t.Origin, inv);
            AppendXyz(sb, "  BasisX", t.BasisX, inv);
            AppendXyz(sb, "  BasisY", t.BasisY, inv);
            AppendXyz(sb, "  BasisZ", t.BasisZ, inv);
            sb.AppendLine($"  HasReflection: {t.HasReflection}");
            sb.AppendLine($"  IsConformal: {t.IsConformal}");
            sb.AppendLine($"  IsTranslation: {t.IsTranslation}");
            sb.AppendLine($"  Determinant: {F(t.Determinant, inv)}");

            double cropAngleX = Math.Atan2(t.BasisX.Y, t.BasisX.X);
            double cropAngleY = Math.Atan2(t.BasisY.Y, t.BasisY.X);
            sb.AppendLine($"Crop BasisX XY angle from +X: {Deg(cropAngleX, inv)} deg");
            sb.AppendLine($"Crop BasisY XY angle from +X: {Deg(cropAngleY, inv)} deg");
            sb.AppendLine($"Crop BasisX near-cardinal XY: {IsNearCardinalXY(t.BasisX)}");
            sb.AppendLine($"Crop BasisY near-cardinal XY: {IsNearCardinalXY(t.BasisY)}");

            var viewRight = view.RightDirection;
            var viewUp = view.UpDirection;
            sb.AppendLine($"Crop.BasisX · View.Right: {F(t.BasisX.DotProduct(viewRight), inv)}");
            sb.AppendLine($"Crop.BasisY · View.Up: {F(t.BasisY.DotProduct(viewUp), inv)}");

            // These hold radians from AngleBetweenXY, which lie between 0 and π. Deg converts them
            // for printing.
            double dotX = AngleBetweenXY(t.BasisX, viewRight);
            double dotY = AngleBetweenXY(t.BasisY, viewUp);
            sb.AppendLine($"|angle(Crop.BasisX, View.Right)| deg: {Deg(dotX, inv)}");
            sb.AppendLine($"|angle(Crop.BasisY, View.Up)| deg: {Deg(dotY, inv)}");
        }

        /// <summary>
        /// Nested tries let CanHaveShape and ShapeSet print even when the split info or the crop
        /// shape read fails. The outer catch covers failure to get the manager at all.
        /// </summary>
        private static void AppendCropRegionShape(StringBuilder sb, View view, CultureInfo inv)
        {
            sb.AppendLine("--- CROP REGION SHAPE MANAGER ---");
            try
            {
                var mgr = view.GetCropRegionShapeManager();
                sb.AppendLine($"CanHaveShape: {mgr.CanHaveShape}");
                sb.AppendLine($"ShapeSet: {mgr.ShapeSet}");

                try
                {
                    sb.AppendLine($"Split: {mgr.Split}");
                    sb.AppendLine($"NumberOfSplitRegions: {mgr.NumberOfSplitRegions}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Split info unavailable: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    // Each loop's vertices are the start points of its curves. A closed rectangle
                    // of 4 lines therefore gives 4 vertices. Only the first 8 are printed, but the
                    // count covers all of them.
                    var loops = mgr.GetCropShape();
                    sb.AppendLine($"GetCropShape loop count: {loops?.Count ?? 0}");
                    if (loops != null)
                    {
                        int li = 0;
                        foreach (var loop in loops)
                        {
                            var verts = new List<XYZ>();
                            foreach (Curve c in loop)
                                verts.Add(c.GetEndPoint(0));

                            sb.AppendLine($"  Loop[{li}] vertices={verts.Count}");
                            for (int i = 0; i < verts.Count && i < 8; i++)
                            {
                                var v = verts[i];
                                AppendXyz(sb, $"    V[{i}]", v, inv);
                            }

                            // The angle of the edge from V[0] to V[1]. For a rectangular crop,
                            // this edge angle lines up with the crop's rotation or differs from it
                            // by a multiple of 90°.
                            if (verts.Count >= 2)
                            {
                                var e0 = verts[1] - verts[0];
                                double ang = Math.Atan2(e0.Y, e0.X);
                                sb.AppendLine($"    first-edge XY angle from +X: {Deg(ang, inv)} deg");
                            }

                            li++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"GetCropShape failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"GetCropRegionShapeManager failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports shared-coordinate data at the internal origin (XYZ.Zero). Separate tries keep
        /// the position lines when reading the site location or the total transform fails. The
        /// outer catch covers failure to get the location.
        /// </summary>
        private static void AppendProjectNorth(StringBuilder sb, Document doc, CultureInfo inv)
        {
            sb.AppendLine("--- PROJECT / TRUE NORTH ---");
            try
            {
                var location = doc.ActiveProjectLocation;
                sb.AppendLine($"ActiveProjectLocation: {location?.Name ?? "<null>"}");
                // Without a location, only the null line is printed, and the site and transform
                // reads are skipped.
                if (location == null)
                    return;

                var position = location.GetProjectPosition(XYZ.Zero);
                sb.AppendLine("ProjectPosition at origin:");
                sb.AppendLine($"  EastWest: {F(position.EastWest, inv)} ft");
                sb.AppendLine($"  NorthSouth: {F(position.NorthSouth, inv)} ft");
                sb.AppendLine($"  Elevation: {F(position.Elevation, inv)} ft");
                // Angle is printed both in degrees and in the radians Revit returns.
                sb.AppendLine($"  Angle (True North): {Deg(position.Angle, inv)} deg ({F(position.Angle, inv)} rad)");

                try
                {
                    var site = location.GetSiteLocation();
                    sb.AppendLine($"SiteLocation.PlaceName: {site?.PlaceName ?? "<null>"}");
                    if (site != null)
                    {
                        sb.AppendLine($"  Latitude rad: {F(site.Latitude, inv)}");
                        sb.AppendLine($"  Longitude rad: {F(site.Longitude, inv)}");
                        sb.AppendLine($"  TimeZone: {F(site.TimeZone, inv)}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"SiteLocation read failed: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    // The BasisX XY angle of this transform is printed next to the ProjectPosition
                    // angle above, so the two rotations can be compared.
                    var totalTransform = location.GetTotalTransform();
                    sb.AppendLine("ProjectLocation.GetTotalTransform:");
                    AppendXyz(sb, "  Origin", totalTransform.Origin, inv);
                    AppendXyz(sb, "  BasisX", totalTransform.BasisX, inv);
                    AppendXyz(sb, "  BasisY", totalTransform.BasisY, inv);
                    AppendXyz(sb, "  BasisZ", totalTransform.BasisZ, inv);
                    double bx = Math.Atan2(totalTransform.BasisX.Y, totalTransform.BasisX.X);
                    sb.AppendLine($"  BasisX XY angle from +X: {Deg(bx, inv)} deg");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"GetTotalTransform failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Project north probe failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists every BasePoint element in the document, labelled by IsShared. Each of the four
        /// coordinate parameters is printed only when the element has it, and a missing parameter
        /// is silently skipped.
        /// </summary>
        private static void AppendBaseAndSurveyPoints(StringBuilder sb, Document doc, CultureInfo inv)
        {
            sb.AppendLine("--- BASE / SURVEY POINTS ---");
            try
            {
                var points = new FilteredElementCollector(doc)
                    .OfClass(typeof(BasePoint))
                    .Cast<BasePoint>();

                foreach (var bp in points)
                {
                    // IsShared separates the survey point from the project base point.
                    var kind = bp.IsShared ? "SurveyPoint" : "ProjectBasePoint";
                    sb.AppendLine($"{kind} id={bp.Id.GetIdValue()}");
                    try
                    {
                        var pos = bp.Position;
                        AppendXyz(sb, "  Position", pos, inv);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  Position failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    try
                    {
                        var ewParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
                        var nsParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
                        var elevParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
                        var angleParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);

                        if (ewParam != null)
                            sb.AppendLine($"  East/West param: {F(ewParam.AsDouble(), inv)}");
                        if (nsParam != null)
                            sb.AppendLine($"  North/South param: {F(nsParam.AsDouble(), inv)}");
                        if (elevParam != null)
                            sb.AppendLine($"  Elev param: {F(elevParam.AsDouble(), inv)}");
                        if (angleParam != null)
                            sb.AppendLine($"  Angle to True North param: {Deg(angleParam.AsDouble(), inv)} deg ({F(angleParam.AsDouble(), inv)} rad)");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  BasePoint params failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Base/Survey probe failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans every viewport in the document for ones showing this view. An unplaced view prints
        /// only "count 0". Each placed viewport gets sheet, rotation, center and outline lines,
        /// each in its own try.
        /// </summary>
        private static void AppendSheetViewport(StringBuilder sb, Document doc, View view, CultureInfo inv)
        {
            sb.AppendLine("--- SHEET VIEWPORT (if placed) ---");
            try
            {
                var viewports = new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .Where(vp => vp.ViewId == view.Id)
                    .ToList();

                sb.AppendLine($"Viewport count for this view: {viewports.Count}");
                foreach (var vp in viewports)
                {
                    sb.AppendLine($"Viewport id={vp.Id.GetIdValue()}");
                    sb.AppendLine($"  SheetId: {vp.SheetId.GetIdValue()}");
                    try
                    {
                        // A failed sheet lookup is swallowed without a line, so the sheet number
                        // and name lines can both be absent.
                        var sheet = doc.GetElement(vp.SheetId) as ViewSheet;
                        sb.AppendLine($"  SheetNumber: {sheet?.SheetNumber ?? "<null>"}");
                        sb.AppendLine($"  SheetName: {sheet?.Name ?? "<null>"}");
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Rotation prints the enum name of the viewport's on-sheet rotation.
                        sb.AppendLine($"  Rotation: {vp.Rotation}");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  Rotation read failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    try
                    {
                        // The box center and outline are viewport positions on the sheet, not
                        // model coordinates.
                        var center = vp.GetBoxCenter();
                        AppendXyz(sb, "  BoxCenter", center, inv);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  BoxCenter failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    try
                    {
                        var box = vp.GetBoxOutline();
                        sb.AppendLine($"  BoxOutline.Min: ({F(box.MinimumPoint.X, inv)}, {F(box.MinimumPoint.Y, inv)}, {F(box.MinimumPoint.Z, inv)})");
                        sb.AppendLine($"  BoxOutline.Max: ({F(box.MaximumPoint.X, inv)}, {F(box.MaximumPoint.Y, inv)}, {F(box.MaximumPoint.Z, inv)})");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  BoxOutline failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Viewport probe failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Dumps up to MaxSampleHosts selected elements. Family instances get hand, facing and
        /// transform orientation plus flip flags. MEP curves get their start-to-end direction. Any
        /// other element gets only its header line.
        /// </summary>
        private static void AppendSelectedElements(
            StringBuilder sb,
            Document doc,
            UIDocument? uiDoc,
            CultureInfo inv)
        {
            sb.AppendLine("--- SELECTED HOSTS (optional orientation sample) ---");
            if (uiDoc == null)
            {
                sb.AppendLine("No UIDocument.");
                return;
            }

            // Take applies the cap to whatever order the selection collection returns.
            var selectedIds = uiDoc.Selection.GetElementIds().Take(MaxSampleHosts).ToList();
            sb.AppendLine($"Selected count (capped {MaxSampleHosts}): {selectedIds.Count}");

            foreach (var id in selectedIds)
            {
                var element = doc.GetElement(id);
                if (element == null)
                {
                    // The id no longer resolves to an element in this document.
                    sb.AppendLine($"  id={id.GetIdValue()} <missing>");
                    continue;
                }

                sb.AppendLine($"  id={id.GetIdValue()} cat={element.Category?.Name ?? "<none>"} " +
                              $"class={element.GetType().Name} name={Safe(() => element.Name)}");

                if (element is FamilyInstance fi)
                {
                    try
                    {
                        var hand = fi.HandOrientation;
                        AppendXyz(sb, "    HandOrientation", hand, inv);
                        // The XY angle ignores Z, so a vertical orientation reads as 0°.
                        double handAngle = Math.Atan2(hand.Y, hand.X);
                        sb.AppendLine($"    HandOrientation XY angle: {Deg(handAngle, inv)} deg");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    HandOrientation failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    try
                    {
                        var facing = fi.FacingOrientation;
                        AppendXyz(sb, "    FacingOrientation", facing, inv);
                        double facingAngle = Math.Atan2(facing.Y, facing.X);
                        sb.AppendLine($"    FacingOrientation XY angle: {Deg(facingAngle, inv)} deg");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    FacingOrientation failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    try
                    {
                        // BasisX of the instance transform is printed beside HandOrientation so
                        // the two can be compared when mirroring or flips are set.
                        var tr = fi.GetTransform();
                        AppendXyz(sb, "    Transform.BasisX", tr.BasisX, inv);
                        AppendXyz(sb, "    Transform.BasisY", tr.BasisY, inv);
                        double angX = Math.Atan2(tr.BasisX.Y, tr.BasisX.X);
                        sb.AppendLine($"    Transform.BasisX XY angle: {Deg(angX, inv)} deg");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    Transform failed: {ex.GetType().Name}: {ex.Message}");
                    }

                    // The null-conditional chain lets Safe print "<null>" when the symbol or
                    // family is missing.
                    sb.AppendLine($"    Family: {Safe(() => fi.Symbol?.Family?.Name)}");
                    sb.AppendLine($"    Type: {Safe(() => fi.Symbol?.Name)}");
                    sb.AppendLine($"    Mirrored: {Safe(() => fi.Mirrored.ToString())}");
                    sb.AppendLine($"    HandFlipped: {Safe(() => fi.HandFlipped.ToString())}");
                    sb.AppendLine($"    FacingFlipped: {Safe(() => fi.FacingFlipped.ToString())}");
                }
                else if (element is MEPCurve mepCurve)
                {
                    try
                    {
                        if (mepCurve.Location is LocationCurve loc && loc.Curve != null)
                        {
                            var p0 = loc.Curve.GetEndPoint(0);
                            var p1 = loc.Curve.GetEndPoint(1);
                            // The direction runs from end 0 to end 1. A duct drawn the other way
                            // reports an angle 180° different.
                            var dir = (p1 - p0).Normalize();
                            AppendXyz(sb, "    CurveDir", dir, inv);
                            sb.AppendLine($"    CurveDir XY angle: {Deg(Math.Atan2(dir.Y, dir.X), inv)} deg");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    MEP curve failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Samples host geometry in the probe view. Up to 20 air terminals each get an orientation
        /// line plus a plan-outline OBB. The first 3 of those also get a raw geometry source
        /// comparison. Up to 5 ducts get an orientation line only.
        /// </summary>
        private static void AppendViewHosts(
            StringBuilder sb,
            Document doc,
            View view,
            CultureInfo inv)
        {
            sb.AppendLine("--- VIEW HOSTS (air terminals + sample ducts) ---");
            try
            {
                // One extractor instance serves every terminal in this section.
                var outlineExtractor = new ConvexHullOutlineExtractor();

                // ToElements collects all matching elements before Take applies the cap.
                var terminals = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Take(MaxSampleHosts)
                    .ToList();

                sb.AppendLine($"Air terminal sample: {terminals.Count} (cap {MaxSampleHosts})");

                foreach (var element in terminals)
                {
                    AppendHostOrientationLine(sb, element, view, outlineExtractor, inv);
                }

                sb.AppendLine("--- RAW GEOMETRY SOURCE COMPARISON (first 3 air terminals) ---");
                foreach (var element in terminals.Take(3))
                {
                    AppendRawGeometrySourceComparison(sb, element, view, inv);
                }

                var ducts = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_DuctCurves)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Take(5)
                    .ToList();

                sb.AppendLine($"Duct sample: {ducts.Count}");
                foreach (var element in ducts)
                {
                    // Passing null makes AppendHostOrientationLine skip the plan-outline OBB step.
                    // Ducts are MEPCurve elements anyway, so they take the curve-direction branch.
                    AppendHostOrientationLine(sb, element, view, null, inv);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"View hosts probe failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// One compact block per host: the header, then orientation vectors with XY angles for
        /// family instances, or the curve direction for MEP curves.
        /// </summary>
        private static void AppendHostOrientationLine(
            StringBuilder sb,
            Element element,
            View view,
            ConvexHullOutlineExtractor outlineExtractor,
            CultureInfo inv)
        {
            sb.AppendLine($"  id={element.Id.GetIdValue()} cat={element.Category?.Name ?? "<none>"} " +
                          $"class={element.GetType().Name} name={Safe(() => element.Name)}");

            if (element is FamilyInstance fi)
            {
                try
                {
                    var hand = fi.HandOrientation;
                    sb.AppendLine($"    Hand=({F(hand.X, inv)},{F(hand.Y, inv)},{F(hand.Z, inv)}) " +
                                  $"xyAngle={Deg(Math.Atan2(hand.Y, hand.X), inv)} deg");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    Hand failed: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    var facing = fi.FacingOrientation;
                    sb.AppendLine($"    Facing=({F(facing.X, inv)},{F(facing.Y, inv)},{F(facing.Z, inv)}) " +
                                  $"xyAngle={Deg(Math.Atan2(facing.Y, facing.X), inv)} deg");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    Facing failed: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    var tr = fi.GetTransform();
                    sb.AppendLine($"    BasisX=({F(tr.BasisX.X, inv)},{F(tr.BasisX.Y, inv)},{F(tr.BasisX.Z, inv)}) " +
                                  $"xyAngle={Deg(Math.Atan2(tr.BasisX.Y, tr.BasisX.X), inv)} deg " +
                                  $"mirrored={fi.Mirrored} handFlip={fi.HandFlipped} faceFlip={fi.FacingFlipped}");
                    sb.AppendLine($"    Family={Safe(() => fi.Symbol?.Family?.Name)} Type={Safe(() => fi.Symbol?.Name)}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    Transform failed: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    // A null view gives the model bounding box, which is axis-aligned to model XY.
                    // A 2×2 ft square rotated 45° therefore reports w and h of about 2.83 ft, not
                    // 2. The model-frame AABB can thus differ from the OBB extents printed below.
                    var bbox = element.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        double w = bbox.Max.X - bbox.Min.X;
                        double h = bbox.Max.Y - bbox.Min.Y;
                        sb.AppendLine($"    ModelAABB w={F(w, inv)} h={F(h, inv)} ft");
                    }
                }
                catch
                {
                }

                // Null only for the duct sample, so outline and OBB output appears for air
                // terminals only.
                if (outlineExtractor != null)
                {
                    AppendPlanOutlineObb(sb, element, view, outlineExtractor, inv);
                }
            }
            else if (element is MEPCurve mepCurve)
            {
                try
                {
                    if (mepCurve.Location is LocationCurve loc && loc.Curve != null)
                    {
                        var p0 = loc.Curve.GetEndPoint(0);
                        var dir = (loc.Curve.GetEndPoint(1) - p0).Normalize();
                        sb.AppendLine($"    CurveDir=({F(dir.X, inv)},{F(dir.Y, inv)},{F(dir.Z, inv)}) " +
                                      $"xyAngle={Deg(Math.Atan2(dir.Y, dir.X), inv)} deg");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    Curve failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Extracts the element's plan outline in this view and prints its first 12 vertices with
        /// edge angle and length. It then fits an oriented bounding box to the outline. The box's
        /// main axis and the view's Right and Up XY components are passed to the air-terminal
        /// orientation resolver, and the resolved primary direction it returns is printed. The
        /// labels treat outline coordinates and extents as millimetres.
        /// </summary>
        private static void AppendPlanOutlineObb(
            StringBuilder sb,
            Element element,
            View view,
            ConvexHullOutlineExtractor outlineExtractor,
            CultureInfo inv)
        {
            try
            {
                var outline = outlineExtractor.Extract(element, view);
                // At least three points are needed to form a polygon for the OBB fit.
                if (outline == null || outline.Count < 3)
                {
                    sb.AppendLine("    PlanOutline: <null or <3 pts>");
                    return;
                }

                sb.AppendLine($"    PlanOutline vertices: {outline.Count}");
                int n = Math.Min(outline.Count, 12);
                for (int i = 0; i < n; i++)
                {
                    var a = outline[i];
                    // The modulo wraps the last edge back to vertex 0. With 4 vertices, V[3] pairs
                    // with V[0]. When there are more than 12 vertices, the printed edges stop at
                    // V[11]→V[12] without wrapping.
                    var b = outline[(i + 1) % outline.Count];
                    double edgeAngleRad = Math.Atan2(b.Y - a.Y, b.X - a.X);
                    double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    sb.AppendLine($"      V[{i}]=({F(a.X, inv)},{F(a.Y, inv)}) mm " +
                                  $"edgeToNext angle={Deg(edgeAngleRad, inv)} deg len={F(len, inv)} mm");
                }

                // The outline is converted to Point2D for the OBB routine. Only X and Y are kept.
                var obb = OBB.FromConvexPolygon(outline.Select(p => new Point2D(p.X, p.Y)).ToList());
                double axisAngleRad = Math.Atan2(obb.AxisX.Y, obb.AxisX.X);
                sb.AppendLine($"    PlanOutlineOBB AxisX=({F(obb.AxisX.X, inv)},{F(obb.AxisX.Y, inv)}) " +
                              $"angle={Deg(axisAngleRad, inv)} deg " +
                              $"extX={F(obb.ExtentX, inv)} extY={F(obb.ExtentY, inv)} mm " +
                              $"aspect={(obb.ExtentY > 1e-9 ? obb.ExtentX / obb.ExtentY : double.NaN).ToString("F3", inv)}");

                // The second element of the returned tuple is discarded. Only the primary
                // direction and the flag saying whether the element's axis was used are reported.
                var (resolvedPrimary, _, usedElementPrimary) = AirTerminalVisualOrientationResolver.ResolveFinalTagFrame(
                    obb.AxisX,
                    new Galvoto.Compute.Placement.Math.Vector2D(view.RightDirection.X, view.RightDirection.Y),
                    new Galvoto.Compute.Placement.Math.Vector2D(view.UpDirection.X, view.UpDirection.Y));
                double resolved = Math.Atan2(resolvedPrimary.Y, resolvedPrimary.X);
                sb.AppendLine($"    AirTerminalResolvedPrimary angle={Deg(resolved, inv)} deg " +
                              $"usedElementPrimary={usedElementPrimary}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    PlanOutlineOBB failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads an element's geometry twice to compare sources. The first pass is model geometry
        /// at Fine detail, with solid edges tessellated into points. The second pass is the view's
        /// geometry, where solids are counted but contribute no points. Each pass prints counts and
        /// point bounds, so differences between model and view geometry show up side by side.
        /// </summary>
        private static void AppendRawGeometrySourceComparison(
            StringBuilder sb,
            Element element,
            View view,
            CultureInfo inv)
        {
            sb.AppendLine($"  host={element.Id.GetIdValue()} family={Safe(() => (element as FamilyInstance)?.Symbol?.Family?.Name)}");

            try
            {
                // ComputeReferences and Fine detail apply only to this model pass.
                var solidOptions = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false,
                };
                var solidGeometry = element.get_Geometry(solidOptions);
                var solidStats = new GeometrySourceStats();
                if (solidGeometry != null)
                    CollectRawGeometryStats(solidGeometry, solidStats, collectSolidEdges: true);
                AppendGeometrySourceStats(sb, "SOLID/MODEL", solidStats, inv);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    SOLID/MODEL failed: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                // Revit does not allow both View and DetailLevel on one Options object, so this
                // pass uses the view's own detail level.
                var viewOptions = new Options
                {
                    View = view,
                    IncludeNonVisibleObjects = false,
                };
                var viewGeometry = element.get_Geometry(viewOptions);
                var viewStats = new GeometrySourceStats();
                if (viewGeometry != null)
                    CollectRawGeometryStats(viewGeometry, viewStats, collectSolidEdges: false);
                AppendGeometrySourceStats(sb, "VIEW/SYMBOLIC", viewStats, inv);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    VIEW/SYMBOLIC failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Per-pass tally of geometry objects by kind, plus a point list capped at 20000. Points
        /// past the cap are dropped while the counters keep rising, so points= never exceeds 20000
        /// even when edges and curves do.
        /// </summary>
        private sealed class GeometrySourceStats
        {
            private const int MaxPoints = 20000;

            public int GeometryInstanceCount { get; set; }
            public int SolidCount { get; set; }
            public int EdgeCount { get; set; }
            public int CurveCount { get; set; }
            public int PolyLineCount { get; set; }
            public int MeshCount { get; set; }
            public List<XYZ> Points { get; } = new List<XYZ>();

            public void AddPoint(XYZ point)
            {
                if (Points.Count < MaxPoints)
                    Points.Add(point);
            }
        }

        /// <summary>
        /// Walks a geometry element, counting each object by kind and collecting its points. It
        /// recurses into GeometryInstance contents. Solid faces are never visited, and kinds not
        /// listed here, such as Point, are ignored.
        /// </summary>
        private static void CollectRawGeometryStats(
            GeometryElement geometry,
            GeometrySourceStats stats,
            bool collectSolidEdges)
        {
            foreach (GeometryObject go in geometry)
            {
                switch (go)
                {
                    case Solid solid:
                        stats.SolidCount++;
                        // In the view pass, solids are only counted, so their bounds do not enter
                        // the point set.
                        if (!collectSolidEdges)
                            break;

                        // Each edge is tessellated separately, so a vertex shared by several edges
                        // is added once per edge.
                        foreach (Edge edge in solid.Edges)
                        {
                            stats.EdgeCount++;
                            AddCurvePoints(edge.AsCurve(), stats);
                        }
                        break;

                    case Curve curve:
                        stats.CurveCount++;
                        AddCurvePoints(curve, stats);
                        break;

                    case PolyLine polyLine:
                        stats.PolyLineCount++;
                        foreach (var point in polyLine.GetCoordinates())
                            stats.AddPoint(point);
                        break;

                    case Mesh mesh:
                        stats.MeshCount++;
                        foreach (var point in mesh.Vertices)
                            stats.AddPoint(point);
                        break;

                    case GeometryInstance instance:
                        stats.GeometryInstanceCount++;
                        // GetInstanceGeometry returns the symbol geometry already placed by the
                        // instance, so its points share the model coordinates of the outer level.
                        var symbolGeometry = instance.GetInstanceGeometry();
                        if (symbolGeometry != null)
                            CollectRawGeometryStats(symbolGeometry, stats, collectSolidEdges);
                        break;
                }
            }
        }

        /// <summary>
        /// Tessellate includes both end points, so a straight line adds exactly 2 points.
        /// </summary>
        private static void AddCurvePoints(Curve curve, GeometrySourceStats stats)
        {
            foreach (var point in curve.Tessellate())
                stats.AddPoint(point);
        }

        /// <summary>
        /// Prints the counters, the XYZ bounds in feet, the XY size in mm, and the four points that
        /// reach the XY extremes.
        /// </summary>
        private static void AppendGeometrySourceStats(
            StringBuilder sb,
            string source,
            GeometrySourceStats stats,
            CultureInfo inv)
        {
            sb.AppendLine($"    {source}: instances={stats.GeometryInstanceCount} solids={stats.SolidCount} " +
                          $"edges={stats.EdgeCount} curves={stats.CurveCount} polylines={stats.PolyLineCount} " +
                          $"meshes={stats.MeshCount} points={stats.Points.Count}");

            // This guard is required: Min, Max and First all throw on an empty sequence.
            if (stats.Points.Count == 0)
            {
                sb.AppendLine("      XY bounds: <none>");
                return;
            }

            double minX = stats.Points.Min(p => p.X);
            double maxX = stats.Points.Max(p => p.X);
            double minY = stats.Points.Min(p => p.Y);
            double maxY = stats.Points.Max(p => p.Y);
            double minZ = stats.Points.Min(p => p.Z);
            double maxZ = stats.Points.Max(p => p.Z);

            sb.AppendLine($"      bounds ft: X=[{F(minX, inv)},{F(maxX, inv)}] " +
                          $"Y=[{F(minY, inv)},{F(maxY, inv)}] Z=[{F(minZ, inv)},{F(maxZ, inv)}]");
            // The factor is 304.8 mm per foot; for example, an X span of 2 ft prints width=609.6.
            sb.AppendLine($"      bounds mm XY: width={F((maxX - minX) * 304.8, inv)} " +
                          $"height={F((maxY - minY) * 304.8, inv)}");

            // OrderBy is stable, so when several points tie on a coordinate, the earliest
            // collected one is reported.
            AppendExtremePoint(sb, "minX", stats.Points.OrderBy(p => p.X).First(), inv);
            AppendExtremePoint(sb, "maxX", stats.Points.OrderByDescending(p => p.X).First(), inv);
            AppendExtremePoint(sb, "minY", stats.Points.OrderBy(p => p.Y).First(), inv);
            AppendExtremePoint(sb, "maxY", stats.Points.OrderByDescending(p => p.Y).First(), inv);
        }

        private static void AppendExtremePoint(StringBuilder sb, string label, XYZ point, CultureInfo inv)
        {
            sb.AppendLine($"      {label}: ({F(point.X, inv)},{F(point.Y, inv)},{F(point.Z, inv)}) ft");
        }

        /// <summary>
        /// Collects every IndependentTag in the given view and prints a category histogram. It then
        /// builds a detail sample and prints orientation and rotation histograms followed by one
        /// line per sampled tag. The sample is up to 60 terminal-category tags, or up to 60 of all
        /// tags when there are none, plus up to 8 duct tags not already included.
        /// </summary>
        private static void AppendSampleTags(StringBuilder sb, Document doc, View view, CultureInfo inv)
        {
            sb.AppendLine("--- INDEPENDENT TAGS IN ACTIVE VIEW ---");
            try
            {
                var tags = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>()
                    .ToList();

                sb.AppendLine($"Total IndependentTags in view: {tags.Count}");

                // Safe substitutes "<null>" for a null name, so tags without a category name group
                // under "<null>".
                var byCategory = tags
                    .GroupBy(t => Safe(() => t.Category?.Name) ?? "<none>")
                    .OrderByDescending(g => g.Count())
                    .ToList();

                sb.AppendLine("Category histogram:");
                foreach (var g in byCategory)
                    sb.AppendLine($"  {g.Key}: {g.Count()}");

                var airTerminalLike = tags
                    .Where(t =>
                    {
                        var name = Safe(() => t.Category?.Name) ?? string.Empty;
                        // The bare "Terminal" test already matches every name the first two tests
                        // match, so any category name containing "Terminal" qualifies. Error
                        // strings from Safe never match.
                        return name.IndexOf("Air Terminal", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Duct Terminal", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Terminal", StringComparison.OrdinalIgnoreCase) >= 0;
                    })
                    .ToList();

                sb.AppendLine($"Preferred air-terminal-ish tags: {airTerminalLike.Count}");

                // With no terminal-like tags, the sample falls back to the first 60 tags of any
                // category.
                var sample = airTerminalLike.Count > 0
                    ? airTerminalLike.Take(MaxSampleTags).ToList()
                    : tags.Take(MaxSampleTags).ToList();

                var ductTags = tags
                    .Where(t => (Safe(() => t.Category?.Name) ?? string.Empty)
                        .IndexOf("Duct Tag", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(8)
                    .ToList();

                foreach (var dt in ductTags)
                {
                    // Duplicates are checked by element id, so a duct tag already in the sample is
                    // not added twice.
                    if (!sample.Any(s => s.Id == dt.Id))
                        sample.Add(dt);
                }

                sb.AppendLine($"Detail sample size: {sample.Count}");

                // An orientation read failure groups under its "ERR <type>" text from Safe.
                var byOrientation = sample
                    .GroupBy(t => Safe(() => t.TagOrientation.ToString()) ?? "<err>")
                    .OrderByDescending(g => g.Count())
                    .ToList();
                sb.AppendLine("TagOrientation histogram (sample):");
                foreach (var g in byOrientation)
                    sb.AppendLine($"  {g.Key}: {g.Count()}");

                // The three histograms use different sets: the detail sample, all terminal-like
                // tags without the 60 cap, and at most 8 duct tags.
                AppendRotationHistogram(sb, sample, "sample", inv);
                AppendRotationHistogram(sb, airTerminalLike, "air-terminal-ish", inv);
                AppendRotationHistogram(sb, ductTags, "duct-tags", inv);

                sb.AppendLine("Per-tag detail:");
                int n = 0;
                foreach (var tag in sample)
                {
                    n++;
                    AppendTagDetailLine(sb, doc, tag, n, inv);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Tag sample failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Counts rotation angles of the tags whose TagOrientation is AnyModelDirection. Each angle
        /// is converted to degrees and rounded to 2 decimals, so 0.5236 rad gives 30.00. The 25
        /// most frequent values are listed, ties ordered by angle ascending.
        /// </summary>
        private static void AppendRotationHistogram(
            StringBuilder sb,
            IReadOnlyList<IndependentTag> tags,
            string label,
            CultureInfo inv)
        {
            var anyDir = tags.Where(t =>
            {
                // A tag whose orientation cannot be read is treated as not AnyModelDirection and
                // is left out.
                try { return t.TagOrientation == TagOrientation.AnyModelDirection; }
                catch { return false; }
            }).ToList();

            sb.AppendLine($"RotationAngle histogram [{label}] AnyModelDirection={anyDir.Count}/{tags.Count}:");
            if (anyDir.Count == 0)
            {
                sb.AppendLine("  (none)");
                return;
            }

            var byDeg = anyDir
                .Select(t =>
                {
                    // Failed reads become NaN and are filtered out, so the listed counts can add
                    // up to less than the AnyModelDirection count.
                    try { return Math.Round(t.GetRotationAngleOrAxis() * 180.0 / Math.PI, 2); }
                    catch { return double.NaN; }
                })
                .Where(d => !double.IsNaN(d))
                .GroupBy(d => d)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Take(25);

            foreach (var g in byDeg)
                sb.AppendLine($"  {g.Key.ToString("F2", inv)} deg × {g.Count()}");
        }

        /// <summary>
        /// Produces exactly one line per tag. Each field is read in its own try and replaced by "?"
        /// or "ERR …" on failure, so one bad property never drops the line. Rotation here reads the
        /// RotationAngle property, while the histograms use GetRotationAngleOrAxis.
        /// </summary>
        private static void AppendTagDetailLine(
            StringBuilder sb,
            Document doc,
            IndependentTag tag,
            int n,
            CultureInfo inv)
        {
            string orient;
            try { orient = tag.TagOrientation.ToString(); }
            catch (Exception ex) { orient = "ERR " + ex.GetType().Name; }

            string rotation;
            try
            {
                // Horizontal and vertical tags print "<n/a for H/V>" instead of an angle.
                if (tag.TagOrientation == TagOrientation.AnyModelDirection)
                    rotation = $"{Deg(tag.RotationAngle, inv)} deg ({F(tag.RotationAngle, inv)} rad)";
                else
                    rotation = "<n/a for H/V>";
            }
            catch (Exception ex)
            {
                rotation = "ERR " + ex.GetType().Name + ": " + ex.Message;
            }

            string leader;
            try { leader = tag.HasLeader.ToString(); }
            catch { leader = "?"; }

            string text;
            // CR becomes a space and LF becomes '|', so multi-line tag text stays on one report
            // line. It is then cut to 80 characters plus an ellipsis.
            try { text = (tag.TagText ?? "").Replace('\r', ' ').Replace('\n', '|'); }
            catch { text = "?"; }

            string category;
            try { category = tag.Category?.Name ?? "<none>"; }
            catch { category = "?"; }

            string typeName;
            try { typeName = doc.GetElement(tag.GetTypeId())?.Name ?? "<null>"; }
            catch { typeName = "?"; }

            string hosts;
            try
            {
                var ids = tag.GetTaggedLocalElementIdsCompat();
                // Tagged host ids are joined with commas. A tag with no local hosts prints an
                // empty list.
                hosts = string.Join(",", ids.Select(id => id.GetIdValue()));
            }
            catch (Exception ex)
            {
                hosts = "<unreadable:" + ex.GetType().Name + ">";
            }

            string head = "?";
            try
            {
                var p = tag.TagHeadPosition;
                head = $"({F(p.X, inv)},{F(p.Y, inv)},{F(p.Z, inv)})";
            }
            catch
            {
            }

            sb.AppendLine($"  [{n}] id={tag.Id.GetIdValue()} cat={category} type={typeName} " +
                          $"orient={orient} rot={rotation} leader={leader} hosts={hosts} head={head} " +
                          $"text='{Truncate(text, 80)}'");
        }

        /// <summary>
        /// Prints fixed interpretation notes, then projects model +X and +Y onto the active view's
        /// Right and Up. Example with a view rotated 30°: Right=(0.866,0.5) and Up=(-0.5,0.866).
        /// Model +X in view is then (0.866,-0.5) at -30°, and model +Y is (0.5,0.866) at 60°. The
        /// view-right angle line prints +30°.
        /// </summary>
        private static void AppendDerivedChecks(StringBuilder sb, View view, CultureInfo inv)
        {
            sb.AppendLine("--- DERIVED DIAGNOSTICS ---");
            var viewRight = view.RightDirection;
            var viewUp = view.UpDirection;
            double viewFrameAngle = Math.Atan2(viewRight.Y, viewRight.X);

            sb.AppendLine("Interpretation helpers (not conclusions):");
            sb.AppendLine($"  If tags are tilted by ~{Deg(viewFrameAngle, inv)} deg consistently,");
            sb.AppendLine("  suspect missing or double-applied model→view projection of RotationAngle.");
            sb.AppendLine("  If RightDirection is near-cardinal but tags still tilt by a constant angle,");
            sb.AppendLine("  suspect family rotation correction, host primary-axis extraction, or");
            sb.AppendLine("  TagOrientation mode (H/V vs AnyModelDirection) mismatch.");
            sb.AppendLine("  If crop BasisX angle differs from RightDirection angle, crop rotation and");
            sb.AppendLine("  view basis have diverged — inspect crop shape manager.");

            // Project model +X/+Y into view frame
            var modelXInView = new XYZ(
                XYZ.BasisX.DotProduct(viewRight),
                XYZ.BasisX.DotProduct(viewUp),
                0);
            // The x component is the dot product with Right and the y component the dot product
            // with Up, which reduces to (Right.Y, Up.Y) for model +Y.
            var modelYInView = new XYZ(
                XYZ.BasisY.DotProduct(viewRight),
                XYZ.BasisY.DotProduct(viewUp),
                0);
            sb.AppendLine($"  model +X in view (x=·Right, y=·Up): " +
                          $"({F(modelXInView.X, inv)}, {F(modelXInView.Y, inv)}) " +
                          $"angle={Deg(Math.Atan2(modelXInView.Y, modelXInView.X), inv)} deg");
            sb.AppendLine($"  model +Y in view (x=·Right, y=·Up): " +
                          $"({F(modelYInView.X, inv)}, {F(modelYInView.Y, inv)}) " +
                          $"angle={Deg(Math.Atan2(modelYInView.Y, modelYInView.X), inv)} deg");
            sb.AppendLine($"  View-right as a model XY angle (wrong write if used as RotationAngle): " +
                          $"{Deg(viewFrameAngle, inv)} deg");
            sb.AppendLine("  Correct write for a model +X aligned tag (view-frame): " +
                          "angle of (modelX_inView) above.");
        }

        // ── Small utilities ──────────────────────────────────────────────────

        private static void AppendXyz(StringBuilder sb, string label, XYZ v, CultureInfo inv)
        {
            sb.AppendLine($"{label}: ({F(v.X, inv)}, {F(v.Y, inv)}, {F(v.Z, inv)})");
        }

        /// <summary>
        /// True when the XY components lie within eps of a ±X or ±Y unit direction. Z and overall
        /// length are ignored. (0.9995, 0.0004) passes, (0.7071, 0.7071) fails, and (1, 0, 5) would
        /// also pass.
        /// </summary>
        private static bool IsNearCardinalXY(XYZ v, double eps = 0.001)
        {
            double ax = Math.Abs(v.X);
            double ay = Math.Abs(v.Y);
            return (ax < eps && ay > 1.0 - eps) || (ay < eps && ax > 1.0 - eps);
        }

        /// <summary>
        /// Returns the absolute XY angle between two directions, wrapped into [0, π]. Example: 170°
        /// and -170° give a raw difference of -340°, which wraps to 20° (returned in radians). A
        /// zero XY vector counts as angle 0.
        /// </summary>
        private static double AngleBetweenXY(XYZ a, XYZ b)
        {
            double aa = Math.Atan2(a.Y, a.X);
            double ab = Math.Atan2(b.Y, b.X);
            double d = ab - aa;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            return Math.Abs(d);
        }

        /// <summary>
        /// G6 keeps up to 6 significant digits, so 0.123456789 prints 0.123457. Large values switch
        /// to exponent form, so 1234567 prints 1.23457E+06.
        /// </summary>
        private static string F(double v, CultureInfo inv) =>
            v.ToString("G6", inv);

        /// <summary>
        /// Converts radians to degrees with four decimals; π/6 prints 30.0000.
        /// </summary>
        private static string Deg(double radians, CultureInfo inv) =>
            (radians * 180.0 / Math.PI).ToString("F4", inv);

        /// <summary>
        /// Output is at most max characters plus the one-character ellipsis.
        /// </summary>
        private static string Truncate(string s, int max) =>
            s.Length <= max ? s : s.Substring(0, max) + "…";

        /// <summary>
        /// Never returns null: a null result becomes "&lt;null&gt;", and a thrown exception becomes
        /// "ERR" plus its type name. Callers can use the value directly in interpolation and
        /// grouping.
        /// </summary>
        private static string Safe(Func<string> read)
        {
            try
            {
                return read() ?? "<null>";
            }
            catch (Exception ex)
            {
                return "ERR " + ex.GetType().Name;
            }
        }
    }
}
