/*
 * For one plan view, groups family instances by symbol and keeps only symbols with at least two
 * instances. For each instance it compares the hull extracted from that instance with a hull built
 * from the first instance's symbol-space solid points moved by this instance's transform.
 * Agreement is the larger of the two one-way vertex-to-edge distances, in millimetres. Execute
 * opens a single transaction before any ProbeSymbol call, so DrawHull can create detail lines, and
 * commits it afterwards. The per-symbol SymbolReport records feed the summary that is logged and
 * shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;
using ExceptionOperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Diagnostic for a unit symbol-hull cache: answers whether
/// <c>hull(transform_i(S)) ≈ transform_i(hull(S))</c> for every instance of
/// every family symbol in one plan view.
/// <para>
/// A unit cache extracts each symbol's hull once and transforms it per instance, so
/// it is only sound when <c>T(hull(S)) = hull(T(S))</c>.
/// </para>
/// <para>
/// This probe compares two paths per instance: the extraction path
/// (<c>ExtractPhysical</c>) and the cached path
/// (<c>CollectSymbolSpaceSolidPointsForDebug</c> → instance transform → model space →
/// hull). Vertices of each hull are measured against the edges of the other.
/// </para>
/// <para>
/// DetailCurves are kept in the document (one transaction, commit); undo with Ctrl+Z.
/// Green = the two hulls agree; red = a cache would draw the wrong outline for that
/// instance, blue = the outline the extraction actually produces.
/// </para>
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugSymbolHullCacheProbeCommand : IExternalCommand
{
    /// <summary>
    /// Hull coordinates are in millimetres and Revit model coordinates are in feet; ToRevitXYZ
    /// divides by this factor, so 304.8 mm becomes 1 foot.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Largest mutual vertex-to-edge deviation, in millimetres, still treated as a match.
    /// </summary>
    private const double AgreementToleranceMm = 1.0;

    /// <summary>
    /// RGB colours used only as per-view projection line overrides on the drawn detail lines.
    /// </summary>
    private static readonly Color MatchColor = new(34, 204, 68);
    private static readonly Color MismatchCachedColor = new(255, 34, 34);
    private static readonly Color MismatchRealColor = new(0, 136, 255);

    /// <summary>
    /// Resolves services and a Revit context scope, probes every repeated symbol inside one
    /// transaction, then reports; returns Cancelled when there is nothing to probe or the user
    /// cancels.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            IServiceProvider services = GalvotoApplication.EnsureServices();
            IRevitContextScopeFactory scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
            IRevitContextAccessor contextAccessor = services.GetRequiredService<IRevitContextAccessor>();

            // The scope is disposed at the end of the using block, and the context read from the
            // accessor inside it is tied to that scope.
            using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
            {
                RevitCommandContext revitContext = contextAccessor.GetRequiredContext();
                Document doc = revitContext.Document
                    ?? throw new InvalidOperationException("DebugSymbolHullCacheProbeCommand: no active document.");
                View view = revitContext.UiDocument?.ActiveView
                    ?? throw new InvalidOperationException("DebugSymbolHullCacheProbeCommand: no active view.");

                // The pattern match also binds planView, which supplies GenLevel for the drawing
                // height.
                if (view is not ViewPlan planView)
                {
                    TaskDialog.Show("Galvoto Symbol Hull Cache", "This command only works in Floor Plan or Ceiling Plan views.");
                    return Result.Cancelled;
                }

                // A symbol with one instance has no second placement to compare, so it is dropped;
                // the rest are probed in order of most instances first.
                var bySymbol = CollectInstancesBySymbol(doc, planView)
                    .Where(entry => entry.Value.Count > 1)
                    .OrderByDescending(entry => entry.Value.Count)
                    .ToList();
                if (bySymbol.Count == 0)
                {
                    TaskDialog.Show(
                        "Galvoto Symbol Hull Cache",
                        "No family symbol in this view has more than one instance.");
                    return Result.Cancelled;
                }

                var extractor = new ConvexHullOutlineExtractor();
                // Every drawn line sits at the view level's elevation, in feet, or at 0 when the
                // plan has no generating level.
                double zFeet = planView.GenLevel?.Elevation ?? 0.0;

                var reports = new List<SymbolReport>();
                int drawnSegments = 0;

                // DetailCurve creation in DrawHull needs an open transaction, so it starts here
                // before the loop; an exception before Commit skips both Commit and the report and
                // goes to the catch blocks.
                using var transaction = new Transaction(doc, "Galvoto - Debug Symbol Hull Cache Probe");
                transaction.Start();

                foreach ((ElementId symbolId, List<FamilyInstance> instances) in bySymbol)
                {
                    SymbolReport report = ProbeSymbol(
                        doc, planView, extractor, symbolId, instances, zFeet, ref drawnSegments);
                    reports.Add(report);
                }

                transaction.Commit();

                string summary = BuildReport(reports, drawnSegments);
                // Separators replace newlines so the multi-line summary is logged as a single
                // entry.
                Logger.Info(summary.Replace("\n", " | "));
                TaskDialog.Show("Galvoto Symbol Hull Cache", summary);
                return Result.Succeeded;
            }
        }
        catch (ExceptionOperationCanceledException)
        {
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            // Any other failure is logged, copied into Revit's out message, and shown to the user.
            Logger.Error("Debug Symbol Hull Cache Probe: " + ex.Message);
            message = "Debug Symbol Hull Cache Probe failed: " + ex.Message;
            TaskDialog.Show("Galvoto", message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Builds symbol points once, then for each instance compares the extracted hull with the
    /// transformed symbol hull, counts the result, tracks the worst deviation and draws the
    /// outcome; drawnSegments accumulates across all symbols.
    /// </summary>
    private static SymbolReport ProbeSymbol(
        Document doc,
        View view,
        ConvexHullOutlineExtractor extractor,
        ElementId symbolId,
        IReadOnlyList<FamilyInstance> instances,
        double zFeet,
        ref int drawnSegments)
    {
        string name = DescribeSymbol(doc, symbolId);

        // Points come from instances[0] only and are reused for every instance, which is exactly
        // the per-symbol assumption under test.
        IReadOnlyList<XYZ>? symbolPoints =
            ConvexHullOutlineExtractor.CollectSymbolSpaceSolidPointsForDebug(instances[0]);
        if (symbolPoints is null || symbolPoints.Count == 0)
        {
            // With no symbol geometry, nothing is compared: the report is marked Skipped with NaN
            // deviation, and BuildReport prints a fixed line for it.
            return new SymbolReport(name, instances.Count, 0, 0, 0, double.NaN, Skipped: true);
        }

        int matched = 0;
        int mismatched = 0;
        int unusable = 0;
        double worstDeviationMm = 0.0;

        foreach (FamilyInstance instance in instances)
        {
            Transform? symbolToModel =
                ConvexHullOutlineExtractor.TryGetSymbolToModelTransformForDebug(instance);
            IReadOnlyList<RawPoint>? realHull = extractor.ExtractPhysical(instance, view);

            // An instance with no transform or an extracted hull of fewer than three points counts
            // as unusable and adds nothing to matched, mismatched or worst deviation.
            if (symbolToModel is null || realHull is null || realHull.Count < 3)
            {
                unusable++;
                continue;
            }

            // The cached path: symbol solid points -> transform -> 2D model space -> hull.
            var transformedModelPoints = symbolPoints.Select(symbolToModel.OfPoint);
            IReadOnlyList<RawPoint>? cachedHull =
                ConvexHullOutlineExtractor.BuildHullFromModelSpacePointsForDebug(transformedModelPoints);

            if (cachedHull is null || cachedHull.Count < 3)
            {
                unusable++;
                continue;
            }

            // Example: deviation 0.6 mm is a match, 1.4 mm is a mismatch, since the tolerance is
            // 1.0 mm inclusive.
            double deviationMm = MaxSymmetricVertexDistanceMm(cachedHull, realHull);
            bool match = deviationMm <= AgreementToleranceMm;

            if (match)
            {
                matched++;
            }
            else
            {
                mismatched++;
            }

            // The worst deviation covers matched and mismatched instances alike, so a symbol can
            // report matches with a nonzero worst value up to 1.0 mm.
            if (deviationMm > worstDeviationMm)
            {
                worstDeviationMm = deviationMm;
            }

            // A match draws only the cached hull; a mismatch draws both, with the cached hull
            // heavier so it stays visible where the two overlap.
            if (match)
            {
                drawnSegments += DrawHull(doc, view, cachedHull, zFeet, MatchColor);
            }
            else
            {
                drawnSegments += DrawHull(doc, view, realHull, zFeet, MismatchRealColor);
                drawnSegments += DrawHull(doc, view, cachedHull, zFeet, MismatchCachedColor, lineWeight: 6);
            }
        }

        return new SymbolReport(name, instances.Count, matched, mismatched, unusable, worstDeviationMm, Skipped: false);
    }

    /// <summary>
    /// Largest mutual vertex-to-segment distance between two hulls, in millimetres.
    /// Compares vertices against edges rather than vertex sets, so a hull split into
    /// collinear segments agrees with one whose edges are unbroken.
    /// </summary>
    private static double MaxSymmetricVertexDistanceMm(IReadOnlyList<RawPoint> first, IReadOnlyList<RawPoint> second)
    {
        // Both directions are needed. Example: if every cached vertex lies on an extracted edge
        // but the extracted hull has one vertex 5 mm outside the cached hull, one direction gives
        // 0 and the other 5, so the result is 5.
        return Math.Max(
            MaxVertexToPolygonDistanceMm(first, second),
            MaxVertexToPolygonDistanceMm(second, first));
    }

    private static double MaxVertexToPolygonDistanceMm(IReadOnlyList<RawPoint> vertices, IReadOnlyList<RawPoint> polygon)
    {
        // Each vertex takes its nearest distance over all edges of the closed polygon, wrapping
        // from the last vertex to the first via the modulo, and the largest of these is returned;
        // an empty vertex list returns 0.
        double worst = 0.0;
        foreach (RawPoint vertex in vertices)
        {
            double nearest = double.MaxValue;
            for (int i = 0; i < polygon.Count; i++)
            {
                RawPoint a = polygon[i];
                RawPoint b = polygon[(i + 1) % polygon.Count];
                nearest = Math.Min(nearest, DistanceToSegmentMm(vertex, a, b));
            }

            if (nearest > worst)
            {
                worst = nearest;
            }
        }

        return worst;
    }

    private static double DistanceToSegmentMm(RawPoint point, RawPoint a, RawPoint b)
    {
        double abX = b.X - a.X;
        double abY = b.Y - a.Y;
        double lengthSquared = (abX * abX) + (abY * abY);
        // A zero-length edge has no direction, so the distance falls back to the plain
        // point-to-point distance from a.
        if (lengthSquared < 1e-12)
        {
            return Math.Sqrt(((point.X - a.X) * (point.X - a.X)) + ((point.Y - a.Y) * (point.Y - a.Y)));
        }

        // t is the projection of the point onto the infinite line through a and b, clamped to the
        // segment. Example: a=(0,0), b=(10,0), point=(15,3) gives t=1.5, clamped to 1, so the
        // projection is (10,0) and the distance is sqrt(25+9)≈5.83.
        double t = (((point.X - a.X) * abX) + ((point.Y - a.Y) * abY)) / lengthSquared;
        t = Math.Max(0.0, Math.Min(1.0, t));
        double projectedX = a.X + (t * abX);
        double projectedY = a.Y + (t * abY);

        return Math.Sqrt(((point.X - projectedX) * (point.X - projectedX))
            + ((point.Y - projectedY) * (point.Y - projectedY)));
    }

    private static Dictionary<ElementId, List<FamilyInstance>> CollectInstancesBySymbol(
        Document doc, View view)
    {
        var byId = new Dictionary<ElementId, List<FamilyInstance>>();
        // The view-scoped collector returns only instances visible in this plan, excluding types.
        var collector = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType();

        foreach (Element element in collector)
        {
            if (element is not FamilyInstance instance)
            {
                continue;
            }

            // Instances without a valid symbol id cannot share a symbol hull and are skipped.
            ElementId? symbolId = instance.Symbol?.Id;
            if (symbolId is null || symbolId == ElementId.InvalidElementId)
            {
                continue;
            }

            // Each symbol id gets one list, created on first sight, so instances keep collector
            // order and instances[0] is the first one collected.
            if (!byId.TryGetValue(symbolId, out List<FamilyInstance>? list))
            {
                list = new List<FamilyInstance>();
                byId[symbolId] = list;
            }

            list.Add(instance);
        }

        return byId;
    }

    private static string DescribeSymbol(Document doc, ElementId symbolId)
    {
        if (doc.GetElement(symbolId) is not FamilySymbol symbol)
        {
            // Falls back to the raw id value when the element is missing or is not a FamilySymbol.
            return $"<symbol {symbolId.GetIdValue()}>";
        }

        return symbol.FamilyName + " : " + symbol.Name;
    }

    /// <summary>
    /// Draws the hull as a closed loop, including the edge from the last vertex back to the first,
    /// and returns how many segments were actually created.
    /// </summary>
    private static int DrawHull(
        Document doc,
        View view,
        IReadOnlyList<RawPoint> hull,
        double zFeet,
        Color color,
        int? lineWeight = null)
    {
        int drawn = 0;
        for (int i = 0; i < hull.Count; i++)
        {
            XYZ a = ToRevitXYZ(hull[i].X, hull[i].Y, zFeet);
            XYZ b = ToRevitXYZ(hull[(i + 1) % hull.Count].X, hull[(i + 1) % hull.Count].Y, zFeet);
            if (TryCreateDetailLine(doc, view, a, b, color, lineWeight))
            {
                drawn++;
            }
        }

        return drawn;
    }

    private static bool TryCreateDetailLine(
        Document doc,
        View view,
        XYZ a,
        XYZ b,
        Color color,
        int? lineWeight)
    {
        // Segments shorter than 0.001 ft are skipped, and a skipped segment is not counted.
        if (a.DistanceTo(b) < 1e-3)
        {
            return false;
        }

        try
        {
            Line line = Line.CreateBound(a, b);
            DetailCurve curve = doc.Create.NewDetailCurve(view, line);

            var overrides = new OverrideGraphicSettings();
            overrides.SetProjectionLineColor(color);
            if (lineWeight.HasValue)
            {
                overrides.SetProjectionLineWeight(lineWeight.Value);
            }

            // The colour and weight override applies only to this curve in this view.
            view.SetElementOverrides(curve.Id, overrides);
            return true;
        }
        catch
        {
            // Any failure creating or styling a line only leaves that segment uncounted, so one
            // bad edge does not abort the probe.
            return false;
        }
    }

    private static XYZ ToRevitXYZ(double xMm, double yMm, double zFeet)
    {
        // Only x and y are converted from millimetres; z is already in feet.
        return new XYZ(xMm / MmPerFoot, yMm / MmPerFoot, zFeet);
    }

    /// <summary>
    /// The headline depends only on the total mismatched count; unusable and skipped instances do
    /// not make it read UNSAFE.
    /// </summary>
    private static string BuildReport(IReadOnlyList<SymbolReport> reports, int drawnSegments)
    {
        int totalMismatched = reports.Sum(report => report.Mismatched);
        int totalMatched = reports.Sum(report => report.Matched);

        var sb = new StringBuilder();
        sb.AppendLine(totalMismatched == 0
            ? $"SAFE so far: {totalMatched} instance(s) across {reports.Count} symbol(s) all matched."
            : $"UNSAFE: {totalMismatched} instance(s) disagree with their symbol hull.");
        sb.AppendLine($"Drew {drawnSegments} segment(s).");
        sb.AppendLine();

        // Symbols with the most mismatches are listed first, with ties broken by instance count.
        foreach (SymbolReport report in reports.OrderByDescending(report => report.Mismatched)
            .ThenByDescending(report => report.InstanceCount))
        {
            if (report.Skipped)
            {
                sb.AppendLine($"{report.SymbolName}: {report.InstanceCount} instance(s) - no symbol geometry, cache cannot apply.");
                continue;
            }

            sb.AppendLine(
                $"{report.SymbolName}: {report.InstanceCount} instance(s), " +
                $"matched={report.Matched}, " +
                $"mismatched={report.Mismatched}, unusable={report.Unusable}, " +
                $"worstDeviation={report.WorstDeviationMm:F2}mm");
        }

        sb.AppendLine();
        sb.AppendLine("Green = cached hull matches the extracted hull for that instance.");
        sb.AppendLine("Red (thick) = hull a cache would produce; Blue = hull production actually extracts.");
        sb.AppendLine("Any red/blue pair is an instance a per-symbol cache would get wrong.");
        sb.AppendLine();
        sb.AppendLine("Undo (Ctrl+Z) to remove debug geometry.");

        return sb.ToString();
    }

    /// <summary>
    /// Per-symbol counts; Matched, Mismatched and Unusable add up to InstanceCount unless Skipped
    /// is set, in which case all three are zero.
    /// </summary>
    private sealed record SymbolReport(
        string SymbolName,
        int InstanceCount,
        int Matched,
        int Mismatched,
        int Unusable,
        double WorstDeviationMm,
        bool Skipped);
}
