/*
 * Re-exports the active Revit view once for each option combination through CustomExporter, timing
 * each pass and gathering callback statistics with a nested IExportContext2D. It then appends a
 * detailed log to a file under the roaming application-data folder and shows a summary dialog.
 * Each combination gets a fresh ProbeContext, so counters and signatures are never carried from
 * one pass to the next. ProbeContext keeps a stack of open elements to decide which elements are
 * top-level, measures idle gaps between consecutive top-level elements, and hashes delivered
 * points per element so ModelSignature can be compared across passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Probes CustomExporter cost drivers by re-exporting the active view under
/// different option combinations and skip policies.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class DebugViewExportOptionsProbeCommand : IExternalCommand
{
    private const string DialogTitle = "Galvoto — Export Options Probe";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uidoc = commandData.Application.ActiveUIDocument ?? throw new InvalidOperationException("No active document.");
            var hostDocument = uidoc.Document;
            var probedView = uidoc.ActiveView ?? throw new InvalidOperationException("No active view.");

            // Annotations and Patterns go straight onto the exporter flags, and Skip goes to the
            // context. The last entry repeats the first settings, giving a second timing and
            // signature for identical options.
            var combos = new (string Name, bool Annotations, bool Patterns, ProbeSkip Skip)[]
            {
                ("current", true, true, ProbeSkip.None),
                ("noAnnotations", false, true, ProbeSkip.None),
                ("skipAnnotationElements", true, true, ProbeSkip.Annotation),
                ("skipAllElements", true, true, ProbeSkip.All),
                ("noPatterns", true, false, ProbeSkip.None),
                ("noAnnotationsNoPatterns", false, false, ProbeSkip.None),
                ("current-again", true, true, ProbeSkip.None),
            };

            var log = new StringBuilder();
            // The header carries the view id, name and scale so runs appended to the same file can
            // be told apart.
            log.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} view={probedView.Id.GetIdValue()} \"{probedView.Name}\" scale={probedView.Scale}");

            var summary = new StringBuilder();
            foreach (var combo in combos)
            {
                // A new context per pass makes every counter, cache and clock start from zero.
                var context = new ProbeContext(hostDocument, combo.Skip);
                // The stopwatch spans exporter construction, the export and disposal, so the
                // reported milliseconds include all three.
                var watch = Stopwatch.StartNew();
                using (var exporter = new CustomExporter(hostDocument, context))
                {
                    exporter.Export2DIncludingAnnotationObjects = combo.Annotations;
                    exporter.Export2DGeometricObjectsIncludingPatternLines = combo.Patterns;
                    exporter.IncludeGeometricObjects = true;
                    // With this false the export continues past a failing element rather than
                    // aborting the pass.
                    exporter.ShouldStopOnError = false;
                    exporter.Export(probedView);
                }
                watch.Stop();

                var description = context.Describe();
                log.AppendLine($"{combo.Name}: ms={watch.ElapsedMilliseconds} {description}");
                // The dialog shows only time and model signature; the full Describe output goes to
                // the log file.
                summary.AppendLine($"{combo.Name}: {watch.ElapsedMilliseconds} ms, model {context.ModelSignature()}");
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galvoto", "poc-view-visuals");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "export-options-probe.log");
            // Appends, so repeated runs accumulate in one file, which is created if missing.
            File.AppendAllText(path, log.ToString());

            TaskDialog.Show(DialogTitle, summary + "\nLog: " + path);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while Revit and the dialog get only the message.
            Logger.Error($"DebugViewExportOptionsProbeCommand failed: {ex}");
            message = ex.Message;
            TaskDialog.Show(DialogTitle, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Selects which elements OnElementBegin2D cancels with RenderNodeAction.Skip.
    /// </summary>
    private enum ProbeSkip
    {
        /// <summary>Export everything (current behavior).</summary>
        None,

        /// <summary>Cancel OnElementBegin2D for annotation categories (dimensions, tags, etc.).</summary>
        Annotation,

        /// <summary>Cancel OnElementBegin2D for every top-level element.</summary>
        All,
    }

    /// <summary>
    /// Measures callback structure and a content signature: a hash of the points delivered inside
    /// non-annotation elements, keyed by link instance and element id.
    /// </summary>
    private sealed class ProbeContext : IExportContext2D
    {
        private readonly Document _host;
        private readonly ProbeSkip _skip;

        /// <summary>
        /// _begins counts every OnElementBegin2D call; _topBegins, _skipped and _annotationBegins
        /// count subsets of those calls.
        /// </summary>
        private int _begins, _topBegins, _skipped, _annotationBegins, _links, _texts;
        private long _segmentCallbacks;
        /// <summary>
        /// Documents of the links currently being exported, pushed in OnLinkBegin and popped in
        /// OnLinkEnd, so the innermost link is on top.
        /// </summary>
        private readonly Stack<Document> _linkDocs = new();
        /// <summary>
        /// Elements whose begin returned Proceed and have not yet ended; Local is the link instance
        /// id, or -1 for host elements.
        /// </summary>
        private readonly Stack<(long Local, long Element, bool Annotation)> _open = new();
        /// <summary>
        /// Cache of annotation flag and category name, keyed by document and category id.
        /// </summary>
        private readonly Dictionary<(Document, long), (bool Annotation, string Category)> _kinds = new();

        // Signature: per (link, element) point counts and point hashes, and the annotation ids.
        private readonly HashSet<(long Top, long Element)> _annotationIds = new();
        /// <summary>
        /// Per (link, element) key: number of points delivered and the sum of their point hashes.
        /// </summary>
        private readonly Dictionary<(long Top, long Element), (long Count, long Hash)> _segments = new();

        // Gap accounting between consecutive top-level elements.
        private readonly Dictionary<string, (int Count, double Ms)> _gapsByNext = new();
        private readonly List<double> _views = new();
        /// <summary>
        /// Holds only gaps longer than 50 ms, with their neighbouring categories and the time they
        /// ended.
        /// </summary>
        private readonly List<(double Ms, string From, string To, double At)> _gaps = new();
        /// <summary>
        /// -1 means no top-level element has ended yet, so the first top-level begin records no
        /// gap.
        /// </summary>
        private double _lastTopEnd = -1;
        private string _lastTopCategory = "";

        /// <summary>
        /// Started in Start and stopped in Finish; every timestamp is milliseconds since the export
        /// started.
        /// </summary>
        private readonly Stopwatch _clock = new();

        public ProbeContext(Document host, ProbeSkip skip)
        {
            _host = host;
            _skip = skip;
        }

        private double Now => _clock.Elapsed.TotalMilliseconds;

        public bool Start()
        {
            _clock.Start();
            return true;
        }

        public void Finish()
        {
            _clock.Stop();
        }

        /// <summary>
        /// Returning false lets every pass run to completion.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            _views.Add(Now);
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            _links++;
            _linkDocs.Push(node.GetDocument());
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            if (_linkDocs.Count > 0)
            {
                _linkDocs.Pop();
            }
        }

        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            _begins++;
            var element = node.ElementId.GetIdValue();
            var linkId = node.LinkInstanceId;
            var linkValue = linkId?.GetIdValue() ?? -1L;
            var link = linkValue > 0 ? linkValue : -1L;
            // Link elements resolve through the innermost open link document; everything else
            // resolves through the host.
            var doc = link > 0 && _linkDocs.Count > 0 ? _linkDocs.Peek() : _host;
            var kind = Kind(doc, node.ElementId);

            // Top-level = not nested under another element; for link elements, not nested under
            // any element of the same link instance.
            var topLevel = _open.Count == 0 || (link > 0 && _open.All(o => o.Local != link));

            // Example: a host element with nothing open is top-level. A link element of instance 5
            // is also top-level while _open holds only host entries, because no open entry has
            // Local 5.
            if (topLevel)
            {
                _topBegins++;
                var now = Now;
                if (_lastTopEnd >= 0)
                {
                    // The gap runs from the previous top-level end to this begin and is charged to
                    // the category of the element that follows. Example: last end at 120 ms and
                    // now 190 ms give a gap of 70, which is added to the totals and, being over
                    // 50, to _gaps.
                    var gap = now - _lastTopEnd;
                    if (!_gapsByNext.TryGetValue(kind.Category, out var existing))
                    {
                        existing = default;
                    }

                    _gapsByNext[kind.Category] = (existing.Count + 1, existing.Ms + gap);
                    if (gap > 50)
                    {
                        _gaps.Add((gap, _lastTopCategory, kind.Category, now));
                    }
                }
            }

            // Annotation ids are recorded even when the element is then skipped, so ModelSignature
            // can exclude them in every pass.
            if (kind.Annotation)
            {
                _annotationBegins++;
                _annotationIds.Add((link, element));
            }

            // All cancels only top-level elements, while Annotation cancels any annotation-kind
            // element, including nested ones.
            var cancel = (_skip == ProbeSkip.All && topLevel) ||
                         (_skip == ProbeSkip.Annotation && kind.Annotation);
            if (cancel)
            {
                _skipped++;
                // A skipped element is never pushed onto _open, so its end time is stamped here
                // rather than in OnElementEnd2D.
                if (topLevel)
                {
                    _lastTopEnd = Now;
                    _lastTopCategory = kind.Category;
                }

                return RenderNodeAction.Skip;
            }

            _open.Push((link, element, kind.Annotation));
            if (topLevel)
            {
                // This category becomes the "from" side of the next recorded gap.
                _lastTopCategory = kind.Category;
            }

            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            if (_open.Count == 0)
            {
                return;
            }

            var closed = _open.Pop();
            // The top-level test is repeated for the entry just popped, so only ends of top-level
            // elements move _lastTopEnd.
            var topLevel = _open.Count == 0 || (closed.Local > 0 && _open.All(o => o.Local != closed.Local));
            if (topLevel)
            {
                _lastTopEnd = Now;
            }
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        public void OnText(TextNode node)
        {
            _texts++;
        }

        public void OnLineSegment(LineSegment segment)
        {
            // Counts one callback per segment; both endpoints are hashed into the open element.
            _segmentCallbacks++;
            Add(segment.StartPoint);
            Add(segment.EndPoint);
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
            _segmentCallbacks++;
            foreach (var vertex in segments.GetVertices())
            {
                Add(vertex);
            }
        }

        private void Add(XYZ point)
        {
            // Points delivered while no element is open are not attributed anywhere.
            if (_open.Count == 0)
            {
                return;
            }

            // Points go to the innermost open element, not to its top-level ancestor.
            var top = _open.Peek();
            var key = (top.Local, top.Element);
            // Coordinates are rounded to 1e-4 and weighted 31, 17 and 1. Example: (0.5, 0.25, 0)
            // gives 5000*31 + 2500*17 = 197500. Hashes are summed, so point order within an
            // element does not change the result.
            var hash = (long)Math.Round(point.X * 10000) * 31 + (long)Math.Round(point.Y * 10000) * 17 + (long)Math.Round(point.Z * 10000);
            var prior = _segments.TryGetValue(key, out var existing) ? existing : default;
            _segments[key] = (prior.Count + 1, prior.Hash + hash);
        }

        private (bool Annotation, string Category) Kind(Document doc, ElementId elementId)
        {
            // Elements with no category share the long.MinValue key per document, so the label
            // cached first is reused for later ones.
            var element = doc.GetElement(elementId);
            var category = element?.Category;
            var key = (doc, category != null ? category.Id.GetIdValue() : long.MinValue);
            // Detail curves count as annotation whatever their category, and this result bypasses
            // the cache.
            if (element is DetailCurve)
            {
                return (true, category?.Name ?? "?");
            }

            if (_kinds.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var annotation = category != null && category.CategoryType == CategoryType.Annotation;
            var kind = (annotation, category?.Name ?? (element == null ? "(no element)" : "(no category)"));
            _kinds[key] = kind;
            return kind;
        }

        /// <summary>
        /// Fingerprint of the non-annotation content: element keys, point counts and point hashes.
        /// Sorted so callback order does not matter.
        /// Used to verify that two option combinations produce the same model content.
        /// </summary>
        public string ModelSignature()
        {
            // Entries are ordered by link and then element id, so the fold gives the same value
            // regardless of callback order.
            long hash = 17, points = 0;
            int elements = 0;
            foreach (var pair in _segments
                         .Where(p => !_annotationIds.Contains(p.Key))
                         .OrderBy(p => p.Key.Top)
                         .ThenBy(p => p.Key.Element))
            {
                // Multiplication by 1_000_003 mixes key and value into the running hash; overflow
                // wraps in C#'s default unchecked arithmetic.
                hash = hash * 1_000_003 + pair.Key.Top * 7919 + pair.Key.Element;
                hash = hash * 1_000_003 + pair.Value.Count * 31 + pair.Value.Hash;
                points += pair.Value.Count;
                elements++;
            }

            // Only the low 48 bits are kept, printed as 12 hex digits.
            return $"{hash & 0xFFFFFFFFFFFFL:X12} ({elements} elements, {points} points)";
        }

        public string Describe()
        {
            // Timestamps of each OnViewBegin, in whole milliseconds.
            var viewList = string.Join(",", _views.Select(v => v.ToString("F0")));
            // Up to five longest gaps, each formatted as milliseconds@time from->to.
            var worstGaps = string.Join(", ", _gaps.OrderByDescending(g => g.Ms).Take(5)
                .Select(g => $"{g.Ms:F0}@{g.At:F0} {g.From}->{g.To}"));
            // Up to six categories with the most gap time, formatted as category=ms/count.
            var gapSummary = string.Join(", ", _gapsByNext.OrderByDescending(p => p.Value.Ms).Take(6)
                .Select(p => $"{p.Key}={p.Value.Ms:F0}/{p.Value.Count}"));
            // The total includes gaps of any length, not only those over 50 ms.
            var gapTotal = _gapsByNext.Values.Sum(v => v.Ms);
            return $"begins={_begins} top={_topBegins} skipped={_skipped} annotationBegins={_annotationBegins} links={_links} " +
                   $"segmentCallbacks={_segmentCallbacks} texts={_texts} views={_views.Count}@[{viewList}] " +
                   $"gapsTotal={gapTotal:F0} biggestGaps=[{worstGaps}] byNext=[{gapSummary}] " +
                   $"model={ModelSignature()}";
        }
    }
}
