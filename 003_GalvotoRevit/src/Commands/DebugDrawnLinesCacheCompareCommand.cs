/*
 * Compares, for the active plan or section, the drawn lines of duct fittings, accessories, air
 * terminals and non-straight fabrication parts as a fresh export produces them with the lines the
 * view-visuals capture keeps for the same elements. The cached drawn body is read twice, cold then
 * warm, only to time it and record whether it was used or refused; the geometric comparison runs
 * between the export and the kept capture. Each element's verdict is counted as accepted, or as
 * refused when its kept capture carried refined, pattern, filled or unread flags. One summary
 * block per run is appended to a log under the application data folder, and any exception is shown
 * in a dialog instead.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using static Galvoto.Revit.Pipeline.RevitDataBuilder;
using Galvoto.Revit.Pipeline.ViewVisuals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
namespace Galvoto.Revit.Commands;

/// <summary>
/// Checks whether the cached Drawn View Body can replace a fresh export.
///
/// Both are read from the same view and compared geometrically. The log
/// also records the cache hit/miss and time of each read, so the saving
/// is measured rather than assumed.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class DebugDrawnLinesCacheCompareCommand : IExternalCommand
{
    private const string DialogTitle = "Galvoto — Drawn Lines vs Kept Drawing";

    /// <summary>
    /// Tolerance in millimetres handed to the interior-line reduction that runs on both sides
    /// before comparing.
    /// </summary>
    private const double ShapeToleranceMm = 1.0;

    /// <summary>
    /// Both directional maximum distances must fall below this, with equal line counts, for a
    /// "floatClose" verdict.
    /// </summary>
    private const double CloseMm = 0.01;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDocument = commandData.Application.ActiveUIDocument
                ?? throw new InvalidOperationException("No active document.");
            var doc = uiDocument.Document;
            var view = uiDocument.ActiveView
                ?? throw new InvalidOperationException("No active view.");
            // Elements paired with their group label; an empty list stops the command before any
            // export or timing runs.
            var targets = Targets(doc, view);
            if (targets.Count == 0)
                throw new InvalidOperationException(
                    "No duct fittings, accessories or air terminals in this view.");

            ViewCoordinateFrame frame;
            // Sections need their own placement frame, and a missing context aborts with the
            // reader's failure text.
            if (view.ViewType == ViewType.Section)
            {
                var read = RevitViewContextReader.ReadSectionPlacementContext(view);
                frame = read.Context?.CoordinateFrame
                    ?? throw new InvalidOperationException(
                        $"Section placement context unavailable: {read.Failure}");
            }
            else if (view is ViewPlan)
            {
                // Plans use an identity frame at the origin with the X, Y and Z axes unchanged.
                frame = new ViewCoordinateFrame(
                    new Point3D(0, 0, 0), new Vector3D(1, 0, 0),
                    new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));
            }
            else
                throw new InvalidOperationException("Open a plan or a section.");

            var ids = targets.Select(t => t.Element.Id.GetIdValue()).ToList();

            // The export, cold read and warm read are timed in sequence with one stopwatch,
            // restarted before each step so each figure covers only its own call.
            var timer = Stopwatch.StartNew();
            var exported = RevitDrawnViewBodyExporter.CaptureDrawnPoints(doc, view, ids, frame);
            long exportMs = timer.ElapsedMilliseconds;

            timer.Restart();
            // A null result is logged as "refused". The second call repeats the same arguments, so
            // its time shows a warm read.
            var first = CachedDrawnViewBody.TryRead(doc, view, ids, frame, "compare");
            long firstMs = timer.ElapsedMilliseconds;

            timer.Restart();
            var warm = CachedDrawnViewBody.TryRead(doc, view, ids, frame, "compare");
            long warmMs = timer.ElapsedMilliseconds;

            // The lines the kept drawing is actually drawn with.
            var visuals = new ViewVisualsFrame(view);
            var keptCapture = ViewVisualsCapture.Capture(doc, view, visuals);
            var wanted = new HashSet<long>(ids);
            var keptByElement = new Dictionary<long, List<DrawnSegment>>();
            var keptTruncated = new Dictionary<long, string>();
            foreach (var element in keptCapture.Elements)
            {
                // Linked elements, annotations and elements outside the target set are left out of
                // the comparison.
                if (element.LinkInstanceId > 0 || element.IsAnnotation || !wanted.Contains(element.ElementId))
                    continue;
                // Builds a flag string from any nonzero counts. Any flag at all later moves the
                // element's verdict into the refused tally.
                string detail = (element.RefinedCurves > 0 ? $" refined={element.RefinedCurves}" : "")
                    + (element.FaceSegments > 0 ? $" pattern={element.FaceSegments}" : "")
                    + (element.FilledPolylines > 0 ? $" filled={element.FilledPolylines}" : "")
                    + (element.Skipped > 0 ? $" unread={element.Skipped}" : "");
                // An element can appear in several capture entries, so flags are appended to the
                // ones already collected rather than replacing them.
                if (detail.Length > 0)
                    keptTruncated[element.ElementId] = keptTruncated.TryGetValue(element.ElementId, out var previous)
                        ? previous + detail
                        : detail;
                // Segments from every entry of the same element accumulate in one list, converted
                // to paper coordinates with the view frame.
                if (!keptByElement.TryGetValue(element.ElementId, out var list))
                    keptByElement[element.ElementId] = list = new List<DrawnSegment>();
                AddPaperSegments(element.Segments, visuals, frame, list);
            }

            var report = new StringBuilder();
            report.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} view={view.Id.GetIdValue()} \"{view.Name}\" type={view.ViewType} " +
                $"scale={view.Scale} detail={view.DetailLevel} elements={targets.Count} exportMs={exportMs} " +
                $"exportUnreadable={exported.UnreadableElementCount} reader: first=" +
                $"{(first == null ? "refused" : "used")} {firstMs}ms " +
                $"warm={(warm == null ? "refused" : "used")} {warmMs}ms keptMode={keptCapture.Mode} " +
                $"flagged={keptTruncated.Count}");

            var accepted = new Dictionary<string, int>();
            var refused = new Dictionary<string, int>();
            var mismatches = new StringBuilder();
            // Elements missing from either capture arrive at Compare as null, which it treats as
            // empty.
            foreach (var (element, group) in targets)
            {
                long id = element.Id.GetIdValue();
                exported.SegmentsByElementId.TryGetValue(id, out var exportedSegments);
                keptByElement.TryGetValue(id, out var keptSegments);
                string verdict = Compare(exportedSegments, keptSegments, out string detail);
                bool truncated = keptTruncated.TryGetValue(id, out string flags);
                // Tally key is "group:verdict", for example "DuctFitting:sameShape", split by
                // whether the element was flagged.
                Count(truncated ? refused : accepted, $"{group}:{verdict}");
                // Only disagreeing elements are listed in detail; "identical" and "bothEmpty" are
                // counted but not written.
                if (verdict != "identical" && verdict != "bothEmpty")
                    mismatches.AppendLine($"  {(truncated ? "refused" : "ACCEPTED")} {id} {group} \"{Name(doc, element)}\" {verdict}{flags} {detail}");
            }

            report.AppendLine("accepted: " + string.Join(", ",
                accepted.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}")));
            report.AppendLine("refused:  " + string.Join(", ",
                refused.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}")));
            report.Append(mismatches);

            // The log is created on first use and appended on each run, so earlier runs stay in
            // the file.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Galvoto", "poc-view-visuals");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "drawn-lines-cache-compare.log"), report.ToString());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show(DialogTitle, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Gathers the target elements visible in the view. Fabrication parts are kept only when they
    /// are not straight and are labelled "FabricationFitting"; other elements are kept only when
    /// the group resolver returns a group.
    /// </summary>
    private static List<(Element Element, string Group)> Targets(Document doc, View view)
    {
        var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_FabricationDuctwork
        });

        var result = new List<(Element, string)>();
        foreach (var element in new FilteredElementCollector(doc, view.Id)
            .WherePasses(filter).WhereElementIsNotElementType())
        {
            if (element is FabricationPart part)
            {
                if (!part.IsAStraight())
                    result.Add((element, "FabricationFitting"));
            }
            else
            {
                var group = ElementGroupResolver.GetGroup(element);
                if (group != null)
                    result.Add((element, group.Value.ToString()));
            }
        }
        return result;
    }

    /// <summary>
    /// Compares two captures of the same elements.
    ///
    /// Both are reduced to interior lines first; the verdict names how the
    /// cached side differs from the export.
    /// </summary>
    private static string Compare(List<DrawnSegment> exported, List<DrawnSegment> cached, out string detail)
    {
        detail = "";
        cached ??= new List<DrawnSegment>();
        // A null export list becomes empty; a null kept list was already replaced on the line
        // above.
        var exportedLines = exported == null ? new List<PlanLine2D>() : RevitViewGeometryExtractor.ToInteriorLines(exported, ShapeToleranceMm).ToList();
        var cachedLines = RevitViewGeometryExtractor.ToInteriorLines(cached, ShapeToleranceMm).ToList();

        // Empty cases are settled first, which also guarantees MaxDistance gets a non-empty "from"
        // list.
        if (exportedLines.Count == 0 && cachedLines.Count == 0)
            return "bothEmpty";
        if (exportedLines.Count == 0)
        {
            detail = $"export=0 cached={cachedLines.Count}";
            return "exportEmpty";
        }
        if (cachedLines.Count == 0)
        {
            detail = $"export={exportedLines.Count} cached=0";
            return "cachedEmpty";
        }

        // Endpoint keys make reversed or float-noisy copies of the same line compare equal as set
        // members.
        var exportedKeys = new HashSet<(long, long, long, long)>(exportedLines.Select(Key));
        var cachedKeys = new HashSet<(long, long, long, long)>(cachedLines.Select(Key));
        bool sameLines = exportedKeys.SetEquals(cachedKeys);
        int sharedLines = exportedKeys.Intersect(cachedKeys).Count();
        // Distances are measured in both directions, because one side can contain the other yet
        // add extra lines.
        double exportToCached = MaxDistance(exportedLines, cachedLines, out var worstExported, out int farExportLines);
        double cachedToExport = MaxDistance(cachedLines, exportedLines, out var worstCached, out int farCachedLines);

        detail = $"export={exportedLines.Count} cached={cachedLines.Count} sameKeys={sharedLines} "
            + $"exportToCached={exportToCached:0.###}mm (far {farExportLines}) "
            + $"cachedToExport={cachedToExport:0.###}mm (far {farCachedLines})";
        // The line that strays, so the log says which side it is on.
        if (farExportLines > 0)
            detail += " worstExport=" + Describe(worstExported);
        if (farCachedLines > 0)
            detail += " worstCached=" + Describe(worstCached);

        // Verdicts go from strictest to loosest. If MaxDistance gave up, the far count is -1 and
        // NaN fails every comparison, so the result falls through to "differs". Example: 10 export
        // lines all within 1 mm of the cached side, but 2 cached lines farther away, gives
        // farExport=0 and farCached=2, so "cachedHasExtra".
        if (sameLines)
            return "identical";
        if (exportedLines.Count == cachedLines.Count
            && exportToCached < CloseMm && cachedToExport < CloseMm)
            return "floatClose";
        if (farExportLines == 0 && farCachedLines == 0)
            return "sameShape";
        if (farExportLines == 0)
            return "cachedHasExtra";
        if (farCachedLines == 0)
            return "cachedMissesSome";
        return "differs";
    }

    /// <summary>
    /// Makes an order-free key for a line by scaling its coordinates by 1000 and rounding.
    /// </summary>
    private static (long, long, long, long) Key(PlanLine2D line)
    {
        // Rounded to a micron so a float pair reads identical.
        long sx = (long)Math.Round(line.Start.X * 1000), sy = (long)Math.Round(line.Start.Y * 1000);
        long ex = (long)Math.Round(line.End.X * 1000), ey = (long)Math.Round(line.End.Y * 1000);
        // Chooses the smaller of the two endpoint orders so a line and its reverse share a key.
        // Example: (1.0004,2)-(0,0) rounds to (1000,2000,0,0), and (0,0,1000,2000) is chosen.
        return (sx, sy, ex, ey).CompareTo((ex, ey, sx, sy)) <= 0 ? (sx, sy, ex, ey) : (ex, ey, sx, sy);
    }

    /// <summary>
    /// For each "from" line, samples five points at t = 0, 0.25, 0.5, 0.75 and 1, finds each
    /// point's nearest "to" segment, and keeps the largest of the five distances. It returns the
    /// overall worst, the line that produced it, and how many lines exceed 1 mm. "from" must not be
    /// empty.
    /// </summary>
    private static double MaxDistance(List<PlanLine2D> from, List<PlanLine2D> to, out PlanLine2D worst, out int farLines)
    {
        double worstDistance = 0;
        worst = from[0];
        farLines = 0;
        // Above four million line pairs the search is skipped; NaN and a far count of -1 mark that
        // in the log. Example: 2000 × 2001 = 4,002,000 pairs exceeds the limit.
        if ((long)from.Count * to.Count > 4_000_000)
        {
            farLines = -1;
            return double.NaN;
        }
        foreach (var line in from)
        {
            // The middle as well as the ends, so a line the other side
            // bows out from is not missed.
            double lineFar = 0;
            for (int i = 0; i <= 4; i++)
            {
                double t = i / 4.0;
                double x = line.Start.X + (line.End.X - line.Start.X) * t;
                double y = line.Start.Y + (line.End.Y - line.Start.Y) * t;
                double nearest = double.MaxValue;
                foreach (var candidate in to)
                    nearest = Math.Min(nearest, PointToSegment(x, y, candidate));
                lineFar = Math.Max(lineFar, nearest);
            }
            // More than a millimetre away is a different line, not a wobble.
            if (lineFar > 1.0)
                farLines++;
            if (lineFar > worstDistance)
            {
                worstDistance = lineFar;
                worst = line;
            }
        }
        return worstDistance;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the parameter to [0,1], and returns the distance
    /// to that closest point. A zero-length segment measures to its start. Example: point (5,3)
    /// against (0,0)-(10,0) gives u=0.5 and a distance of 3.
    /// </summary>
    private static double PointToSegment(double x, double y, PlanLine2D line)
    {
        double dx = line.End.X - line.Start.X, dy = line.End.Y - line.Start.Y;
        double lengthSq = dx * dx + dy * dy;
        double u = lengthSq == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - line.Start.X) * dx + (y - line.Start.Y) * dy) / lengthSq));
        double px = line.Start.X + u * dx - x, py = line.Start.Y + u * dy - y;
        return Math.Sqrt(px * px + py * py);
    }

    /// <summary>
    /// Writes endpoints with at most one decimal, so the log shows roughly where the worst line
    /// lies.
    /// </summary>
    private static string Describe(PlanLine2D line)
    {
        return $"({line.Start.X:0.#},{line.Start.Y:0.#})-({line.End.X:0.#},{line.End.Y:0.#})";
    }

    private static string Name(Document doc, Element element)
    {
        // Prefers "family: type" from the element type, else the element's own name. Double quotes
        // become apostrophes because the log wraps names in double quotes.
        return (doc.GetElement(element.GetTypeId()) is ElementType type
            ? type.FamilyName + ": " + type.Name
            : element.Name).Replace("\"", "'");
    }

    private static void Count(Dictionary<string, int> counts, string key)
    {
        // Starts a missing key at 1 and increments an existing one.
        counts[key] = counts.TryGetValue(key, out int value) ? value + 1 : 1;
    }
}
