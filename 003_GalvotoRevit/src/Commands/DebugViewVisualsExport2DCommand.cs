/*
 * Turns the active Revit view into a 2D drawing page and writes diagnostic logs about that
 * capture. Execute opens a Revit context scope and captures the view through ViewVisualsCapture.
 * Pack flattens the captured elements into one segment buffer, one text list and a table of
 * fixed-width rows. PocViewVisualsHost writes and opens the page. When the capture was a full
 * export, WriteLog writes a detailed log, including a check for silent elements. Otherwise
 * WriteReuseLog records the stored-view or region-patch path. Both logs end by rewriting the
 * per-element extents file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands;

// POC (pass 11): the "stored view" design.
[Transaction(TransactionMode.ReadOnly)]
public sealed class DebugViewVisualsExport2DCommand : IExternalCommand
{
    /// <summary>
    /// Title for the error dialog that Execute's catch block shows.
    /// </summary>
    private const string DialogTitle = "Galvoto POC — View Visuals (Export2D)";

    private const bool MeasureRevitFloor = false;
    /// <summary>
    /// Number of longs Pack writes per drawn element. It must equal the count of data.Add calls in
    /// Pack's loop, or readers of the table will misalign every row after the first.
    /// </summary>
    private const int ElementRowWidth = 8;
    private const bool VerifyPatches = false;
    /// <summary>
    /// Upper bound on the text lines AppendTextSamples writes. The font summary above them still
    /// covers every text.
    /// </summary>
    private const int TextSampleCount = 20;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // The scope must be open before GetRequiredContext is called. The accessor only sees
            // the context of the command while the using scope is alive, so the scope is released
            // when Execute returns or throws.
            IServiceProvider services = GalvotoApplication.EnsureServices();
            IRevitContextScopeFactory scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
            IRevitContextAccessor contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
            using var scope = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
            UIDocument uidoc = contextAccessor.GetRequiredContext().UiDocument ?? throw new InvalidOperationException("No active document.");
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView ?? throw new InvalidOperationException("No active view.");

            // sw starts before capture, so the total it reports covers capture, pack, the silent
            // check and page writing. It is read again after WriteAndOpen for the log.
            Stopwatch sw = Stopwatch.StartNew();
            var frame = new ViewVisualsFrame(view);
            // FullContext is only read as the signal for the full-export branches below. When it
            // is null, the run reused stored results and has no per-callback statistics to report.
            ViewVisualsCaptureResult result = ViewVisualsCapture.Capture(doc, view, frame, captureAnnotations: false);
            IReadOnlyList<ViewVisualElement> elementsList = result.Elements;
            ViewVisualsExportContext? capture = result.FullContext;
            // No code in this command ever changes these two values. As a result, WriteLog prints
            // revitFloor=-1 and derives ours~=-1 from them.
            long floorMs = -1;
            int floorCallbacks = 0;
            IReadOnlyList<IReadOnlyList<double[]>> cropLoops = PocViewVisualsHost.ReadCropLoops(view, frame);

            Stopwatch packWatch = Stopwatch.StartNew();
            Packed packed = Pack(elementsList);
            packWatch.Stop();
            Stopwatch collectWatch = Stopwatch.StartNew();
            // The silent-element cross-check needs a full export to compare against, so a reused
            // capture gets an empty list. It also still gets its own timer reading.
            List<SilentGroup> silent = capture == null ? new List<SilentGroup>() : FindSilentElements(doc, view, elementsList);
            collectWatch.Stop();
            string contextNote;
            switch (result.Mode)
            {
                case ViewVisualsCaptureMode.CachedView:
                    contextNote = "stored view (no edits)";
                    break;

                case ViewVisualsCaptureMode.RegionPatch:
                    // Host and link targets are summed into one count of redone elements. For
                    // example, 4 host plus 2 link targets shows "patch (6 elements redone)".
                    string patchNote = $"patch ({result.Patch!.HostTargets + result.Patch.LinkTargets} elements redone)";
                    // With no verify report nothing is added. A failed verify shows the sum of
                    // missing, extra and different elements, so 1 missing and 2 different gives
                    // "VERIFY FAILED (3)".
                    patchNote += result.Verify == null
                        ? ""
                        : (result.Verify.Matches ? "; verified" : $"; VERIFY FAILED ({result.Verify.Missing + result.Verify.Extra + result.Verify.Different})");
                    contextNote = patchNote;
                    break;

                default:
                    // Any mode other than the two above is treated as a full export. The note then
                    // reports either the link-cache bypass or how many links came from the cache.
                    contextNote = result.CacheBypassed ? "links not cached (temporary hide/isolate)" : $"full export; links: {capture!.LinkCacheReused} reused from cache";
                    break;
            }

            string dialogNote = contextNote;
            // When there is no full-export context, the visit count falls back to the number of
            // captured elements, and outside-element skips count as 0. The pack and collect times
            // come from the stopwatches above.
            string dialog = PocViewVisualsHost.WriteAndOpen(
                "IExportContext2D (CustomExporter)",
                dialogNote,
                doc,
                view,
                collectWatch.ElapsedMilliseconds,
                (long)result.ExportMs,
                packWatch.ElapsedMilliseconds,
                capture?.ElementVisits ?? elementsList.Count,
                packed.DrawnElements,
                packed.Skipped + (capture?.SkippedOutsideElement ?? 0),
                packed.Segments,
                packed.Texts,
                cropLoops,
                sw,
                packed.Table,
                new PocPaperAnchor(frame.AnchorX, frame.AnchorY, frame.IsSectionFrame));

            // A full export gets the detailed log with callback timings and the silent check. A
            // reused capture gets the shorter log that describes the patch or stored view.
            if (capture != null)
            {
                WriteLog(doc, view, frame, result, capture, packed, silent, new Timings((long)result.ExportMs, floorMs, floorCallbacks, packWatch.ElapsedMilliseconds, collectWatch.ElapsedMilliseconds, sw.ElapsedMilliseconds), dialog);
            }
            else
            {
                WriteReuseLog(doc, view, frame, result, packed, packWatch.ElapsedMilliseconds, sw.ElapsedMilliseconds, dialog);
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception, including the stack trace, goes to the log. Revit gets only the
            // message through the ref parameter, and the user sees it in a dialog before the
            // command reports Failed.
            Logger.Error($"DebugViewVisualsExport2DCommand failed: {ex}");
            message = ex.Message;
            TaskDialog.Show(DialogTitle, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Output of Pack. Segments and Texts are concatenated across the drawn elements, and Table
    /// indexes into both by offset. Skipped totals the skipped nodes of every element, including
    /// elements that drew nothing.
    /// </summary>
    private sealed record Packed(ViewVisualSegmentBuffer Segments, List<ViewVisualText> Texts, PocElementTable Table, int DrawnElements, int Skipped);

    /// <summary>
    /// Millisecond figures passed to WriteLog. FloorMs below zero means the floor was not measured.
    /// </summary>
    private readonly record struct Timings(long ExportMs, long FloorMs, int FloorCallbacks, long PackMs, long CollectMs, long TotalMs);

    /// <summary>
    /// Sizes the buffers with a first pass, then makes one row per element that drew anything. A
    /// row holds the element id, link instance id, category index, kind byte, segment offset,
    /// segment count, text offset and text count. For example, a first element with 5 segments and
    /// 2 texts gets offsets 0 and 0. A second element with 3 segments then gets segment offset 5
    /// and text offset 2.
    /// </summary>
    private static Packed Pack(IReadOnlyList<ViewVisualElement> elements)
    {
        int segmentCount = 0;
        int textCount = 0;
        foreach (ViewVisualElement e in elements)
        {
            segmentCount += e.Segments.SegmentCount;
            textCount += e.Texts.Count;
        }

        // At least 64 segments of capacity are reserved, even when the view drew fewer or none.
        var buffer = new ViewVisualSegmentBuffer(Math.Max(64, segmentCount));
        var texts = new List<ViewVisualText>(textCount);
        var categories = new List<string>();
        // Category names are interned in the order they are first seen, with ordinal comparison.
        // Rows therefore store a small index into categories, and names differing only in case
        // stay separate.
        var categoryIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var data = new List<long>(elements.Count * ElementRowWidth);
        int drawn = 0;
        int skipped = 0;
        foreach (ViewVisualElement element in elements)
        {
            // Skipped nodes are counted before the HasAny check, so elements that drew nothing
            // still add to the total.
            skipped += element.Skipped;
            if (!element.HasAny)
            {
                continue;
            }

            drawn++;
            if (!categoryIndex.TryGetValue(element.CategoryName, out int categoryId))
            {
                categoryId = categories.Count;
                categories.Add(element.CategoryName);
                categoryIndex[element.CategoryName] = categoryId;
            }

            data.Add(element.ElementId);
            data.Add(element.LinkInstanceId);
            data.Add(categoryId);
            data.Add((byte)element.Kind);
            // The offset is read before AppendFrom, so it is the index at which this element's
            // segments start. The text offset works the same way before AddRange.
            data.Add(buffer.SegmentCount);
            data.Add(element.Segments.SegmentCount);
            data.Add(texts.Count);
            data.Add(element.Texts.Count);
            buffer.AppendFrom(element.Segments);
            texts.AddRange(element.Texts);
        }

        // Enum.GetNames lists the kind names in the order of their underlying values, and this
        // list is stored alongside the rows that hold the kind as a byte.
        string[] kinds = Enum.GetNames(typeof(ViewVisualKind));
        return new Packed(buffer, texts, new PocElementTable(ElementRowWidth, kinds, categories, data), drawn, skipped);
    }

    // Cross-check for a full export: model elements still in the view's collector that drew nothing.
    private static List<SilentGroup> FindSilentElements(Document doc, View view, IReadOnlyList<ViewVisualElement> drawn)
    {
        // Only host-document elements that drew something count as seen. Linked elements have
        // other ids, and host elements that were visited but drew nothing still show up below as
        // silent.
        var seen = new HashSet<long>(drawn.Where(e => e.LinkInstanceId < 0 && e.HasAny).Select(e => e.ElementId));
        var groups = new Dictionary<string, (int Count, List<long> Samples)>(StringComparer.Ordinal);
        foreach (Element element in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
        {
            long id = element.Id.GetIdValue();
            if (seen.Contains(id))
            {
                continue;
            }

            // Elements without a category are grouped under their runtime type name in
            // parentheses, for example "(ElementType)".
            string category = element.Category?.Name ?? $"({element.GetType().Name})";
            if (!groups.TryGetValue(category, out (int Count, List<long> Samples) group))
            {
                group = (0, new List<long>());
            }

            // At most three sample ids are kept per category, while the count keeps growing.
            if (group.Samples.Count < 3)
            {
                group.Samples.Add(id);
            }

            // The group is a value tuple, so the incremented count must be written back to the
            // dictionary. The sample list is a shared reference and needs no write-back.
            groups[category] = (group.Count + 1, group.Samples);
        }

        // Groups are returned largest first, so the log's Take(30) keeps the biggest categories.
        return groups.Select(kv => new SilentGroup(kv.Key, kv.Value.Count, kv.Value.Samples)).OrderByDescending(g => g.Count).ToList();
    }

    private sealed record SilentGroup(string Category, int Count, IReadOnlyList<long> SampleIds);

    private static void AppendTextSamples(StringBuilder sb, IReadOnlyList<ViewVisualElement> els)
    {
        // Texts are flattened in element order and keep their owning element, so each sample line
        // can print its id and category.
        var all = els.SelectMany(e => e.Texts.Select(t => (Element: e, Text: t))).ToList();
        // The font summary counts every text, grouped by font name, bold and italic, most common
        // first. For example, "Arial bold x12" means twelve texts share that style.
        sb.AppendLine("fonts (name / bold / italic / texts): " + string.Join(", ",
            all.GroupBy(x => (x.Text.Font, x.Text.Bold, x.Text.Italic)).OrderByDescending(g => g.Count()).Select(g => $"{g.Key.Font}{(g.Key.Bold ? " bold" : "")}{(g.Key.Italic ? " italic" : "")} x{g.Count()}")));

        sb.AppendLine($"text samples ({Math.Min(TextSampleCount, all.Count)} of {all.Count}; elementId / category / h,v align / font mm / box w x h mm / base, up deg / widthScale / lines / text):");
        foreach ((ViewVisualElement el, ViewVisualText t) in all.Take(TextSampleCount))
        {
            // Splitting on '\n' counts lines. "a\nb" gives 2, and an empty text still counts as 1.
            int lines = t.Text.Split('\n').Length;
            // CR and LF are escaped so each sample stays on a single log line.
            string snippet = t.Text.Replace("\r", "\\r").Replace("\n", "\\n");
            double baseDeg = t.AngleRad * 180.0 / Math.PI;
            // When a text has no up angle, it prints as 0 degrees.
            double upDeg = (t.UpAngleRad ?? 0.0) * 180.0 / Math.PI;
            sb.AppendLine($"  {el.ElementId,9} {el.CategoryName,-16} {t.HAlign},{t.VAlign} font={t.HeightMm:0.###} box={t.BoxWidthMm:0.###}x{t.BoxHeightMm:0.###} base={baseDeg:0.#} up={upDeg:0.#} ws={t.WidthScale:0.###} lines={lines} \"{snippet}\"");
        }
    }

    // Size-vs-content diagnosis: per-element extents as TSV.
    private static unsafe void WriteElementBoxes(string path, ViewVisualsFrame frame, IReadOnlyList<ViewVisualElement> els)
    {
        // The file is rewritten on every run, unlike the log, which appends. It has one header row
        // and one row per element that has at least one segment, so text-only elements are left
        // out.
        var sb = new StringBuilder("elementId\tlinkInstanceId\tcategory\tkind\tminX\tminY\tmaxX\tmaxY\n");
        // Invariant culture keeps '.' as the decimal separator, so the columns parse the same on
        // any locale.
        var invariant = CultureInfo.InvariantCulture;
        foreach (ViewVisualElement el in els)
        {
            int count = el.Segments.SegmentCount;
            if (count == 0)
            {
                continue;
            }

            // Starting from the extreme float values means the first segment sets all four bounds.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            fixed (byte* p = el.Segments.RawBytes)
            {
                for (int i = 0; i < count; i++)
                {
                    // Segments are read with a 24-byte stride. The first four floats of each
                    // record are taken as the two end points (x1, y1, x2, y2). Any bytes after
                    // them are not read here.
                    float* f = (float*)(p + i * 24);
                    minX = Math.Min(minX, Math.Min(f[0], f[2]));
                    maxX = Math.Max(maxX, Math.Max(f[0], f[2]));
                    minY = Math.Min(minY, Math.Min(f[1], f[3]));
                    maxY = Math.Max(maxY, Math.Max(f[1], f[3]));
                }
            }

            sb.Append(el.ElementId).Append('\t')
                .Append(el.LinkInstanceId).Append('\t')
                .Append(el.CategoryName).Append('\t')
                .Append(el.Kind).Append('\t')
                .Append((minX + frame.AnchorX).ToString("0.###", invariant)).Append('\t')
                .Append((minY + frame.AnchorY).ToString("0.###", invariant)).Append('\t')
                .Append((maxX + frame.AnchorX).ToString("0.###", invariant)).Append('\t')
                .Append((maxY + frame.AnchorY).ToString("0.###", invariant)).Append('\n');
        }

        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Appends the full-export report to export2d.log and then rewrites the boxes file. Most of the
    /// figures come from the export context's counters, the per-element ticks and the packed
    /// totals.
    /// </summary>
    private static void WriteLog(Document doc, View view, ViewVisualsFrame frame, ViewVisualsCaptureResult result, ViewVisualsExportContext capture, Packed packed, List<SilentGroup> silent, Timings t, string pagePath)
    {
        var sb = new StringBuilder();
        IReadOnlyList<ViewVisualElement> elementsList = capture.Elements;
        bool bypassed = result.CacheBypassed;
        int cachedInView = result.CachedLinkCount;
        sb.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} export2d pass 11 (FULL EXPORT) ===");
        // With no fallback reason from the capture, the full export is reported as caused by the
        // absence of a stored view.
        sb.AppendLine($"why full: {result.FallbackReason ?? "no stored view"}; viewSignature={result.SignatureMs:0}ms visibleSet={result.VisibleSetMs:0}ms");
        if (result.VisibleDiff != null)
        {
            sb.AppendLine($"visible-set diff vs stored: {result.VisibleDiff}");
        }

        if (result.CollectorDrift != null)
        {
            sb.AppendLine($"view collector changed across this export: {result.CollectorDrift}");
        }

        sb.AppendLine($"lastDocChange: {ViewVisualsCache.LastChangeDiag}");
        sb.AppendLine($"revit={doc.Application.VersionNumber} build={doc.Application.VersionBuild}");
        sb.AppendLine($"doc={doc.Title} view={view.Name} id={view.Id.GetIdValue()} type={view.ViewType} scale=1:{view.Scale} detail={view.DetailLevel} crop={view.CropBoxActive}");
        sb.AppendLine($"frame: {(frame.IsSectionFrame ? "section drawing frame (origin-relative)" : "model XY on view axes (EMZ plan rule)")}; anchor paper mm=({frame.AnchorX}, {frame.AnchorY}); EMZ paper = page + anchor");
        sb.AppendLine("settings: annotations=on patternLines=on geometricObjects=on (off silences text)");
        // ours~ subtracts the Revit floor only when one was measured. Otherwise it prints -1.
        sb.AppendLine($"timing ms: export={t.ExportMs} revitFloor={t.FloorMs} ours~={(t.FloorMs >= 0 ? t.ExportMs - t.FloorMs : -1)} pack={t.PackMs} silentCheck={t.CollectMs} total={t.TotalMs}");
        sb.AppendLine("  (floor runs second, so Revit's own caches may make it a little low)");
        // Time spent outside top-level elements and links is the remainder of the export. For
        // example, export=900, elements=600 and links=200 leaves outsideElements~=100.
        sb.AppendLine($"where export time goes ms: topLevelElements={capture.TopLevelElementMs:0} links={capture.LinkMs:0} outsideElements~={t.ExportMs - capture.TopLevelElementMs - capture.LinkMs:0}");
        sb.AppendLine($"  link cache: {(bypassed ? "bypassed (temporary hide/isolate)" : "on")}; cachedInView={cachedInView} reused={capture.LinkCacheReused} skippedVisits={capture.LinkCacheSkips} savedMs~={capture.LinkCacheSavedMs:0} linkVisitsWithoutInstance={capture.LinkVisitsWithoutInstance} nestedLinkElements={capture.LinkKeyMismatches}");
        sb.AppendLine("  our callbacks ms: " + string.Join(", ", capture.CallbackTimes().Select(c => $"{c.Item1}={c.Item2:0}")));
        sb.AppendLine("  slowest categories (category / ms / elements / segments):");
        // Ticks are summed per category and converted once. The twelve categories with the most
        // time are listed, along with their element and segment totals.
        foreach (var g in capture.Elements.GroupBy(e => e.CategoryName).Select(g => (Category: g.Key, Ms: ViewVisualsExportContext.TicksToMs(g.Sum(e => e.Ticks)), Count: g.Count(), Segments: g.Sum(e => (long)e.Segments.SegmentCount))).OrderByDescending(g => g.Ms).Take(12))
        {
            sb.AppendLine($"    {g.Category,-34} {g.Ms,8:0} {g.Count,6} {g.Segments,9}");
        }

        sb.AppendLine("  slowest elements (id / link / category / ms / segments):");
        foreach (ViewVisualElement slow in capture.Elements.OrderByDescending(e => e.Ticks).Take(10))
        {
            sb.AppendLine($"    {slow.ElementId} {slow.LinkInstanceId} {slow.CategoryName} {ViewVisualsExportContext.TicksToMs(slow.Ticks):0} {slow.Segments.SegmentCount}");
        }

        sb.AppendLine($"counts: elementVisits={capture.ElementVisits} linkVisits={capture.LinkVisits} elements={elementsList.Count} drawn={packed.DrawnElements} segments={packed.Segments.SegmentCount} texts={packed.Texts.Count} floorSegmentCallbacks={t.FloorCallbacks}");
        sb.AppendLine($"skipped: inElement={packed.Skipped} outsideAnyElement={capture.SkippedOutsideElement} filledPolylines={elementsList.Sum(e => e.FilledPolylines)}");
        // At 24 bytes per segment with integer division, 1000 segments report as 23 KB.
        sb.AppendLine($"payload: {packed.Segments.SegmentCount * 24 / 1024} KB segments; page={pagePath}");
        sb.AppendLine("segments by source callback:");
        IReadOnlyList<long> sourceCounts = capture.SegmentsBySource;
        // Each index in the list is cast to ViewVisualSource through a byte, so position i names
        // the source whose underlying value is i. Sources with no segments are omitted.
        for (int i = 0; i < sourceCounts.Count; i++)
        {
            if (sourceCounts[i] > 0)
            {
                sb.AppendLine($"  {(ViewVisualSource)(byte)i,-15} {sourceCounts[i]}");
            }
        }

        sb.AppendLine("by kind (elements / segments / texts):");
        foreach (IGrouping<ViewVisualKind, ViewVisualElement> g in elementsList.Where(e => e.HasAny).GroupBy(e => e.Kind).OrderBy(g => g.Key))
        {
            sb.AppendLine($"  {g.Key,-17} {g.Count(),6} {g.Sum(e => e.Segments.SegmentCount),9} {g.Sum(e => e.Texts.Count),6}");
        }

        sb.AppendLine("links (instance id / name / elements / segments):");
        foreach (IGrouping<long, ViewVisualElement> g in elementsList.Where(e => e.LinkInstanceId >= 0).GroupBy(e => e.LinkInstanceId))
        {
            // The link instance id is looked up in the host document to get a name. An id that no
            // longer resolves prints as "?".
            string name = doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(g.Key))?.Name ?? "?";
            sb.AppendLine($"  {g.Key} {name} {g.Count(e => e.HasAny)} {g.Sum(e => e.Segments.SegmentCount)}");
        }

        sb.AppendLine("top categories by segments (kind / category / elements / segments / texts):");
        foreach (IGrouping<(ViewVisualKind, string), ViewVisualElement> g in elementsList.Where(e => e.HasAny).GroupBy(e => (e.Kind, e.CategoryName)).OrderByDescending(g => g.Sum(e => e.Segments.SegmentCount)).Take(30))
        {
            sb.AppendLine($"  {g.Key.Item1,-17} {g.Key.Item2,-34} {g.Count(),6} {g.Sum(e => e.Segments.SegmentCount),9} {g.Sum(e => e.Texts.Count),6}");
        }

        List<IGrouping<string, ViewVisualElement>> drewNothing = [.. elementsList.Where(e => !e.HasAny)
            .GroupBy(e => e.CategoryName)
            .OrderByDescending(g => g.Count())
            .Take(15)];
        sb.AppendLine("visited but drew nothing (category / count / sample ids):");
        foreach (IGrouping<string, ViewVisualElement> g in drewNothing)
        {
            sb.AppendLine($"  {g.Key,-34} {g.Count(),5}  {string.Join(",", g.Take(3).Select(e => e.ElementId))}");
        }

        // The total counts every silent element across all groups, though only the first 30
        // groups, which are the largest, are listed.
        sb.AppendLine($"host elements in view collector that drew nothing ({silent.Sum(g => g.Count)} total; category / count / sample ids):");
        foreach (SilentGroup g in silent.Take(30))
        {
            sb.AppendLine($"  {g.Category,-34} {g.Count,5}  {string.Join(",", g.SampleIds)}");
        }

        // Only the first 10 elements with skipped nodes are listed, and the heading is written
        // only if there is at least one.
        List<ViewVisualElement> skippedEls = [.. elementsList.Where(e => e.Skipped > 0).Take(10)];
        if (skippedEls.Count > 0)
        {
            sb.AppendLine("elements with skipped nodes (id / link / category / skipped):");
            foreach (ViewVisualElement el in skippedEls)
            {
                sb.AppendLine($"  {el.ElementId} {el.LinkInstanceId} {el.CategoryName} {el.Skipped}");
            }
        }

        sb.AppendLine();
        // The output folder is created before anything is written, so the append below and the
        // boxes file both have a directory to go into.
        string dir = Path.Combine(TrailPaths.AppDataDirectory, "poc-view-visuals");
        Directory.CreateDirectory(dir);
        sb.AppendLine("exact curves (category / resampled / already fine / ends mismatched / 6+pt polylines with no curve / segments added):");
        // Categories are ordered by how much curve work they saw: resampled, mismatched and
        // uncurved polylines together.
        foreach (KeyValuePair<string, CurveRefineTally> kv in capture.CurveTally.OrderByDescending(kv => kv.Value.Refined + kv.Value.Mismatched + kv.Value.UncurvedPolylines))
        {
            CurveRefineTally tally = kv.Value;
            sb.AppendLine($"  {kv.Key,-34} {tally.Refined,7} {tally.AlreadyFine,7} {tally.Mismatched,7} {tally.UncurvedPolylines,7} {tally.SegmentsAdded,9}");
        }

        if (capture.CurveMismatchSamples.Count > 0)
        {
            sb.AppendLine("round-tag diagnostic, parked (curve vs Revit segment ends, paper mm start/end):");
            foreach (string sample in capture.CurveMismatchSamples)
            {
                sb.AppendLine("  " + sample);
            }
        }

        AppendTextSamples(sb, elementsList);
        File.AppendAllText(Path.Combine(dir, "export2d.log"), sb.ToString());
        WriteElementBoxes(Path.Combine(dir, "export2d-boxes.tsv"), frame, elementsList);
    }

    /// <summary>
    /// Short report for captures without a full export context. It covers the stored view or region
    /// patch, optional verification against a full export, and the packed totals. It also rewrites
    /// the boxes file from the result's elements.
    /// </summary>
    private static void WriteReuseLog(Document doc, View view, ViewVisualsFrame frame, ViewVisualsCaptureResult result, Packed packed, long packMs, long totalMs, string pagePath)
    {
        var sb = new StringBuilder();
        // Any mode other than RegionPatch is labelled as the stored view.
        sb.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} export2d pass 11 ({(result.Mode == ViewVisualsCaptureMode.RegionPatch ? "REGION PATCH" : "STORED VIEW")}) ===");
        sb.AppendLine($"lastDocChange: {ViewVisualsCache.LastChangeDiag}");
        sb.AppendLine($"revit={doc.Application.VersionNumber} build={doc.Application.VersionBuild}");
        sb.AppendLine($"doc={doc.Title} view={view.Name} id={view.Id.GetIdValue()} type={view.ViewType} scale=1:{view.Scale} detail={view.DetailLevel} crop={view.CropBoxActive}");
        sb.AppendLine($"anchor paper mm=({frame.AnchorX}, {frame.AnchorY})");
        double fullMs = result.Verify?.FullExportMs ?? 0;
        // When a verify export ran, its time is part of the total, so it is subtracted to estimate
        // the cost without it. For example, total=1200 with verify 900 shows "without it ~300".
        sb.AppendLine($"timing ms: viewSignature={result.SignatureMs:0} visibleSet={result.VisibleSetMs:0} capture={result.ExportMs:0} pack={packMs} total={totalMs}" + (fullMs > 0 ? $" (of which verify {fullMs:0}; without it ~{totalMs - fullMs:0})" : ""));
        ViewVisualsPatchReport? patch = result.Patch;
        if (patch != null)
        {
            PaperRect rect = patch.Bounds;
            sb.AppendLine($"patch: dirty={patch.Dirty} deleted={patch.Deleted} newlyHidden={patch.NewlyHidden} newlyVisible={patch.NewlyVisible}");
            // An empty bounds rectangle means none of the changed elements drew in this view. In
            // that case only removed elements were dropped, and no area figures are printed.
            sb.AppendLine(rect.IsEmpty ? "  areas: none (nothing changed drew in this view); removed elements dropped only" : $"  areas: {patch.Areas} covering {patch.AreaPercent:0.#}% of view, bounds paper mm ({rect.MinX:0.#}, {rect.MinY:0.#}) - ({rect.MaxX:0.#}, {rect.MaxY:0.#})");
            sb.AppendLine($"  targets: host={patch.HostTargets} link={patch.LinkTargets} (box query hits={patch.QueryHits}); select={patch.SelectMs:0}ms export={patch.ExportMs:0}ms merge={patch.MergeMs:0}ms");
            sb.AppendLine($"  fresh elements={patch.FreshElements} (link {patch.FreshLinkElements}) segments={patch.FreshSegments}");
            ViewVisualsPatchExportStats? patchSplit = patch.Split;
            if (patchSplit != null)
            {
                // The share of patch export time outside elements is derived the same way as in
                // the full log: patch export minus top-level and link time.
                sb.AppendLine($"  patch export split ms: topLevelElements={patchSplit.TopLevelElementMs:0} links={patchSplit.LinkMs:0} outsideElements~={patch.ExportMs - patchSplit.TopLevelElementMs - patchSplit.LinkMs:0}; elementVisits={patchSplit.ElementVisits} skippedNonTargets={patchSplit.NonTargetSkips} linkVisits={patchSplit.LinkVisits}");
            }

            if (result.CollectorDrift != null)
            {
                sb.AppendLine($"  view collector changed across this export: {result.CollectorDrift}");
            }

            if (patch.NewlyHiddenSample.Length > 0)
            {
                sb.AppendLine($"  newly hidden: {patch.NewlyHiddenSample}");
            }

            if (patch.NewlyVisibleSample.Length > 0)
            {
                sb.AppendLine($"  newly visible: {patch.NewlyVisibleSample}");
            }
        }

        ViewVisualsVerifyReport? verify = result.Verify;
        if (verify != null)
        {
            sb.AppendLine($"verify vs full export ({verify.FullExportMs:0}ms): {(verify.Matches ? "MATCH" : "MISMATCH")} compared={verify.Compared} missing={verify.Missing} extra={verify.Extra} different={verify.Different}");
            foreach (string sample in verify.Samples)
            {
                sb.AppendLine("  " + sample);
            }

            // The geometry dump goes to its own TSV, which is overwritten each time, and the log
            // only names the file.
            if (verify.GeometryDump.Length > 0)
            {
                string verifyDir = Path.Combine(TrailPaths.AppDataDirectory, "poc-view-visuals");
                Directory.CreateDirectory(verifyDir);
                File.WriteAllText(Path.Combine(verifyDir, "export2d-verify.tsv"), verify.GeometryDump);
                sb.AppendLine("  segment dump of the first differing elements: export2d-verify.tsv");
            }
        }

        sb.AppendLine($"counts: drawn={packed.DrawnElements} segments={packed.Segments.SegmentCount} texts={packed.Texts.Count}");
        sb.AppendLine($"payload: {packed.Segments.SegmentCount * 24 / 1024} KB segments; page={pagePath}");
        sb.AppendLine();
        string dir = Path.Combine(TrailPaths.AppDataDirectory, "poc-view-visuals");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, "export2d.log"), sb.ToString());
        // The extents come from result.Elements, because there is no export context here to supply
        // them.
        WriteElementBoxes(Path.Combine(dir, "export2d-boxes.tsv"), frame, result.Elements);
    }
}
