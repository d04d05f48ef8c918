/*
 * Captures what Revit draws for a 2D view as ViewVisualElement records, each holding line segments
 * and text in paper coordinates produced by ViewVisualsFrame. Revit drives the class through its
 * export callbacks. Element begin and end calls nest on a stack whose top is the element receiving
 * geometry. Link and instance begins push transforms, and curve, polyline, segment and text
 * callbacks add primitives to that element. A circular arc reported by OnCurve is held as a
 * pending arc, so the segment callbacks that follow can redraw Revit's chords with a finer
 * tessellation. An optional link cache lets whole link subtrees be skipped and replayed from
 * earlier captures, and StoreLinks writes newly captured links back. Timing counters and gap
 * statistics accumulate alongside for the diagnostic strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Galvoto.Compute.Progress;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// The export context is meant for one export run. Nothing in it resets its counters, stacks,
/// caches or element lists.
/// </summary>
internal sealed class ViewVisualsExportContext : IExportContext2D, IExportContextBase
{
    // Fallback stroke colour + width (mm) per ViewVisualKind, used when Revit supplies no valid colour.
    private static readonly (byte r, byte g, byte b, float width)[] KindStyle =
    {
        (0x18, 0x18, 0x1b, 0.18f), // Model
        (0x25, 0x63, 0xeb, 0.13f), // LinkedModel
        (0x93, 0x33, 0xea, 0.13f), // Annotation
        (0x6b, 0x72, 0x80, 0.13f), // LinkedAnnotation
        (0x0e, 0xa5, 0xe9, 0.13f), // ImportedCad
        (0xea, 0x58, 0x0c, 0.13f), // Other
    };

    /// <summary>
    /// Largest allowed distance, in paper mm, between a refinement chord and the true arc.
    /// TryAddRefinedCurve turns it into an angular step from the arc's paper radius.
    /// </summary>
    private const double CurveChordToleranceMm = 0.01;
    /// <summary>
    /// Largest paper-mm distance allowed between a pending arc's evaluated endpoint and the
    /// endpoint Revit exported before the two are treated as the same curve.
    /// </summary>
    private const double CurveMatchToleranceMm = 0.02;
    /// <summary>
    /// Upper bound on the segments one refined arc may produce, whatever its radius or sweep.
    /// </summary>
    private const int MaxCurveSegments = 256;
    /// <summary>
    /// Caps how many mismatch description strings are kept for diagnostics. Mismatches past the cap
    /// are still counted in the tally.
    /// </summary>
    private const int MismatchSampleLimit = 8;
    /// <summary>
    /// OnLinkBegin compares the active element's CategoryId with this value to decide whether that
    /// element's id can key the link cache.
    /// </summary>
    private const long RvtLinksCategoryId = -2001352L;

    private readonly ViewVisualsFrame _frame;
    private readonly Document _hostDocument;
    /// <summary>
    /// Element that receives incoming primitives. It mirrors the element on top of _stack, or is
    /// null when no element is open.
    /// </summary>
    private ViewVisualElement? _active;
    /// <summary>
    /// Kind of node that most recently announced geometry. It indexes _segmentsBySource and decides
    /// whether segments also count as face segments.
    /// </summary>
    private ViewVisualSource _source;
    /// <summary>
    /// Set while Revit is inside an element or link that was skipped. Segment and text callbacks
    /// return without recording anything during that time.
    /// </summary>
    private bool _inSkippedLink;
    /// <summary>
    /// Arc captured by OnCurve. Every other node callback and each element begin and end clear it,
    /// so it only applies to primitives that follow the curve directly.
    /// </summary>
    private PendingArc? _pendingArc;
    private long _linkBegin;
    /// <summary>
    /// Nesting depth of OnLinkBegin calls that were allowed to proceed. Timing and cache keys are
    /// handled only at depth 0.
    /// </summary>
    private int _linkDepth;
    /// <summary>
    /// Cache key of the outermost link being traversed, or 0 when there is no key. Resolve stamps
    /// it onto each new element as CacheLinkKey.
    /// </summary>
    private long _currentLinkKey;
    private readonly ViewVisualsCache.Session? _linkCache;
    private readonly ViewVisualsTargets? _targets;
    private long _topLevelTicks;
    private long _linkTicks;
    private long _startTs;
    private long _viewBeginTs;
    private long _firstElementTs;
    private long _lastTopEndTs;
    private long _finishTs;
    private long _gapTicks;
    private int _gapCount;
    private long _pendingGap;
    private long _lastTopId;
    private long _firstRepeatTs;
    private int _viewEnds, _plainElementBegins, _outsideSegments, _outsideTexts;
    private long _beginTs;

    /// <summary>
    /// Memo of resolved elements. The link part of the key is -1 for host elements, so the same id
    /// in host and link stays separate.
    /// </summary>
    private readonly Dictionary<(long link, long id), ViewVisualElement> _elements = new();
    private readonly List<ViewVisualElement> _order = new();
    /// <summary>
    /// Open element begins, innermost on top. The id is kept so OnElementEnd2D can tell whether an
    /// end call matches a pushed begin.
    /// </summary>
    private readonly Stack<(long id, ViewVisualElement? element)> _stack = new();
    /// <summary>
    /// Keyed by document as well as id, because linked documents each have their own categories.
    /// </summary>
    private readonly Dictionary<(Document doc, long id), (long id, string name, CategoryType type)> _categoryCache = new();
    /// <summary>
    /// Segment counts indexed by the integer value of ViewVisualSource.
    /// </summary>
    private readonly long[] _segmentsBySource = new long[8];
    /// <summary>
    /// Transforms pushed by link and instance begins, innermost on top. When Revit cannot supply a
    /// transform, identity is pushed, so pushes and pops stay paired.
    /// </summary>
    private readonly Stack<Transform> _instanceTransforms = new();
    private readonly List<string> _mismatchSamples = new();
    /// <summary>
    /// Accumulated Stopwatch ticks per callback, indexed by CallbackKind.
    /// </summary>
    private readonly long[] _ticks = new long[5];
    /// <summary>
    /// Begin timestamps kept in step with _stack, so each pop of one pairs with a pop of the other.
    /// </summary>
    private readonly Stack<long> _elementBegins = new();
    /// <summary>
    /// Link keys whose cached elements were already appended to _order. Later encounters of these
    /// links are skipped without appending again.
    /// </summary>
    private readonly HashSet<long> _hitLinks = new();
    private readonly Dictionary<long, long> _linkTicksByKey = new();
    private readonly Dictionary<string, CurveRefineTally> _curveTally = new();
    /// <summary>
    /// The six largest idle gaps between top-level elements, kept as an unordered set in which the
    /// smallest slot is replaced.
    /// </summary>
    private readonly (long gap, long nextId, string nextCategory, long prevId, string prevCategory)[] _biggestGaps = new (long, long, string, long, string)[6];
    private string _lastTopCategory = "";
    private readonly List<long> _viewBeginTimes = new();
    private readonly Dictionary<string, (long ticks, int count)> _gapByCategory = new();
    /// <summary>
    /// Number of begins per top-level element id, used to detect Revit visiting the same element
    /// more than once.
    /// </summary>
    private readonly Dictionary<long, int> _topVisits = new();

    public ViewVisualsExportContext(ViewVisualsFrame frame, Document hostDocument, ViewVisualsCache.Session? linkCache = null, ViewVisualsTargets? targets = null)
    {
        // With targets present the link cache is dropped. Targeted exports then neither read
        // cached links nor store new ones, because StoreLinks returns early.
        _linkCache = targets == null ? linkCache : null;
        _targets = targets;
        _frame = frame;
        _hostDocument = hostDocument;
    }

    public int LinkCacheSkips { get; private set; }
    /// <summary>
    /// Counts distinct link keys served from the cache, not individual skip events.
    /// </summary>
    public int LinkCacheReused => _hitLinks.Count;
    public double LinkCacheSavedMs { get; private set; }
    public int LinkVisitsWithoutInstance { get; private set; }
    public int LinkKeyMismatches { get; private set; }
    public double TopLevelElementMs => TicksToMs(_topLevelTicks);
    public double LinkMs => TicksToMs(_linkTicks);

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 25,000,000 ticks at a frequency of
    /// 10,000,000 gives 2500 ms.
    /// </summary>
    public static double TicksToMs(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Milliseconds rounded to whole numbers for the diagnostic strings.
    /// </summary>
    internal static string cpt(long ticks) => TicksToMs(ticks).ToString("F0");

    public IReadOnlyList<string> CurveMismatchSamples => _mismatchSamples;

    /// <summary>
    /// Yields one name and millisecond pair per CallbackKind value, in enum order.
    /// </summary>
    public IEnumerable<(string, double)> CallbackTimes()
    {
        for (int i = 0; i < _ticks.Length; i++)
            yield return (((CallbackKind)i).ToString(), TicksToMs(_ticks[i]));
    }

    public IReadOnlyList<ViewVisualElement> Elements => _order;
    public IReadOnlyList<long> SegmentsBySource => _segmentsBySource;
    public int ElementVisits { get; private set; }
    public int LinkVisits { get; private set; }
    public int SkippedOutsideElement { get; private set; }
    public int NonTargetSkips { get; private set; }
    public IReadOnlyDictionary<string, CurveRefineTally> CurveTally => _curveTally;

    /// <summary>
    /// Only records the start time. Returning true lets Revit go on with the export.
    /// </summary>
    public bool Start()
    {
        _startTs = Stopwatch.GetTimestamp();
        return true;
    }

    public void Finish()
    {
        _finishTs = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Builds a one-line timeline summary. startToView measures to the last OnViewBegin, because
    /// each view overwrites _viewBeginTs. When no element began, viewToFirst falls back to the
    /// finish time. The gap figures are idle time between the end of one top-level element and the
    /// begin of the next.
    /// </summary>
    public string TimelineDiag()
    {
        // A zero timestamp means no top-level element ever began.
        long firstTs = _firstElementTs == 0L ? _finishTs : _firstElementTs;
        string biggest = string.Join(",", _biggestGaps
            .Where(g => g.gap > 0L)
            .OrderByDescending(g => g.gap)
            .Select(g => $"{cpt(g.gap)}@{g.prevId}:{g.prevCategory}->{g.nextId}:{g.nextCategory}"));
        string byNext = string.Join(",", _gapByCategory
            .OrderByDescending(g => g.Value.ticks)
            .Take(6)
            .Select(g => $"{g.Key}={cpt(g.Value.ticks)}/{g.Value.count}"));
        string views = string.Join(",", _viewBeginTimes.Take(8).Select(t => cpt(t - _startTs)));
        int maxVisits = _topVisits.Count == 0 ? 0 : _topVisits.Values.Max();
        return $"startToView={cpt(_viewBeginTs - _startTs)} viewToFirst={cpt(firstTs - _viewBeginTs)} "
             + $"gaps={cpt(_gapTicks)} (n={_gapCount} biggest=[{biggest}] byNext=[{byNext}]) "
             + $"lastToFinish={cpt(_finishTs - _lastTopEndTs)} views={_viewBeginTimes.Count}@[{views}] viewEnds={_viewEnds} "
             + $"plainElementBegins={_plainElementBegins} outsideSegments={_outsideSegments} outsideTexts={_outsideTexts} "
             + $"topIds={_topVisits.Count} maxVisits={maxVisits} "
             + $"firstRepeat={(_firstRepeatTs == 0L ? "none" : cpt(_firstRepeatTs - _startTs))}";
    }

    /// <summary>
    /// The first top-level begin only records its time. Every later one adds the time since the
    /// last top-level end to the gap total. Skipped elements also pass through here, so their time
    /// is counted. Their gap is later overwritten by the next begin without being assigned to a
    /// category.
    /// </summary>
    private void NoteTopLevelBegin(long now)
    {
        if (_firstElementTs == 0L)
        {
            _firstElementTs = now;
            return;
        }
        _pendingGap = now - _lastTopEndTs;
        _gapTicks += _pendingGap;
        _gapCount++;
    }

    /// <summary>
    /// TryGetValue leaves visits at 0 for a new id, so visits above 0 marks a repeat visit. Only
    /// the first repeat's time is kept.
    /// </summary>
    private void NoteGapOwner(long nextId, string category, long now)
    {
        _topVisits[nextId] = _topVisits.TryGetValue(nextId, out int visits) ? visits + 1 : 1;
        if (visits > 0 && _firstRepeatTs == 0L)
            _firstRepeatTs = now;
        // A gap is assigned only once, to the element that ended it, and is then cleared.
        if (_pendingGap <= 0L)
            return;

        var current = _gapByCategory.TryGetValue(category, out var existing) ? existing : default;
        _gapByCategory[category] = (current.ticks + _pendingGap, current.count + 1);

        // Finds the smallest of the six slots. With all slots at zero, the first positive gap
        // replaces slot 0.
        int smallest = 0;
        for (int i = 1; i < _biggestGaps.Length; i++)
        {
            if (_biggestGaps[i].gap < _biggestGaps[smallest].gap)
                smallest = i;
        }
        if (_pendingGap > _biggestGaps[smallest].gap)
            _biggestGaps[smallest] = (_pendingGap, nextId, category, _lastTopId, _lastTopCategory);
        _pendingGap = 0L;
    }

    /// <summary>
    /// Polls a shared cancellation flag. Revit stops the export when it returns true.
    /// </summary>
    public bool IsCanceled() => AutoTagLiveProgress.IsCancellationRequested;

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        _viewBeginTs = Stopwatch.GetTimestamp();
        _viewBeginTimes.Add(_viewBeginTs);
        return RenderNodeAction.Proceed;
    }

    public void OnViewEnd(ElementId elementId)
    {
        _viewEnds++;
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
        _plainElementBegins++;
        return RenderNodeAction.Proceed;
    }

    public void OnElementEnd(ElementId elementId)
    {
    }

    /// <summary>
    /// At depth 0 the link key comes from the active element, but only a host element in the links
    /// category provides one. A key already served from the cache, or a keyless link met while a
    /// skip is in force, is skipped. A keyless link is otherwise walked normally and counted. A key
    /// found in the cache appends the cached elements once and skips. Skips leave depth and the
    /// transform stack unchanged, which is why OnLinkEnd ignores calls at depth 0.
    /// </summary>
    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        LinkVisits++;
        if (_linkDepth == 0)
        {
            ViewVisualElement? active = _active;
            long linkKey = active != null && active.LinkInstanceId < 0L && active.CategoryId == RvtLinksCategoryId
                ? active.ElementId
                : 0L;
            if (linkKey != 0L && _hitLinks.Contains(linkKey))
            {
                LinkCacheSkips++;
                return RenderNodeAction.Skip;
            }
            if (linkKey == 0L)
            {
                if (_inSkippedLink)
                {
                    LinkCacheSkips++;
                    return RenderNodeAction.Skip;
                }
                LinkVisitsWithoutInstance++;
            }
            else if (_linkCache != null && _linkCache.TryHit(linkKey, out ViewVisualsCache.LinkEntry entry))
            {
                // Add fails when the key was served earlier, so cached elements are never appended
                // twice.
                if (_hitLinks.Add(linkKey))
                {
                    _order.AddRange(entry.Elements);
                    LinkCacheSavedMs += entry.CapturedMs;
                }
                LinkCacheSkips++;
                return RenderNodeAction.Skip;
            }
            // Only an outermost link that is actually walked gets a key and a start time. Nested
            // links only push their transforms.
            _currentLinkKey = linkKey;
            _linkBegin = Stopwatch.GetTimestamp();
        }
        try
        {
            _instanceTransforms.Push(node.GetTransform());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            _instanceTransforms.Push(Transform.Identity);
        }
        _linkDepth++;
        return RenderNodeAction.Proceed;
    }

    public void OnLinkEnd(LinkNode node)
    {
        // Depth 0 here means the matching begin was skipped or never counted, so there is nothing
        // to undo.
        if (_linkDepth == 0)
            return;
        if (_instanceTransforms.Count > 0)
            _instanceTransforms.Pop();
        if (--_linkDepth > 0)
            return;

        // Timing is charged once, when the outermost link closes, to the total and to its key when
        // it has one.
        long elapsed = Stopwatch.GetTimestamp() - _linkBegin;
        _linkTicks += elapsed;
        if (_currentLinkKey != 0L)
            _linkTicksByKey[_currentLinkKey] = (_linkTicksByKey.TryGetValue(_currentLinkKey, out long prior) ? prior : 0L) + elapsed;
        _currentLinkKey = 0L;
        _linkBegin = 0L;
    }

    /// <summary>
    /// Call after the export has finished. Elements are grouped by the link key stamped on them by
    /// Resolve. Elements with key 0 are left out, and so are links that were served from the cache.
    /// Each group is stored with the time measured for that link.
    /// </summary>
    public void StoreLinks()
    {
        if (_linkCache == null)
            return;
        foreach (var group in _order
                     .Where(e => e.CacheLinkKey != 0L && !_hitLinks.Contains(e.CacheLinkKey))
                     .GroupBy(e => e.CacheLinkKey))
        {
            _linkCache.Store(group.Key, group.ToList(), TicksToMs(_linkTicksByKey.TryGetValue(group.Key, out long ticks) ? ticks : 0L));
        }
    }

    /// <summary>
    /// Times the core handler, including early skips. _beginTs is shared so the gap bookkeeping
    /// uses the same timestamp as this callback.
    /// </summary>
    public RenderNodeAction OnElementBegin2D(ElementNode node)
    {
        long start = Stopwatch.GetTimestamp();
        _beginTs = start;
        try
        {
            return OnElementBegin2DCore(node);
        }
        finally
        {
            _ticks[(int)CallbackKind.ElementBegin2D] += Stopwatch.GetTimestamp() - start;
        }
    }

    private RenderNodeAction OnElementBegin2DCore(ElementNode node)
    {
        // A new element starts a fresh primitive sequence, so no arc from earlier geometry may
        // carry over.
        ElementVisits++;
        _pendingArc = null;
        long elementId = node.ElementId.GetIdValue();
        ElementId linkId = node.LinkInstanceId;
        // A null link id becomes -1. Host elements therefore always have a non-positive rawLink.
        long rawLink = linkId is null ? -1L : linkId.GetIdValue();

        // The gap is noted before the skip checks, so skipped top-level elements still close the
        // current gap.
        if (_stack.Count == 0 && _linkDepth == 0)
            NoteTopLevelBegin(_beginTs);

        // Targets filter only top-level elements. Children of a kept element are never filtered.
        if (_targets != null && IsTopLevel(rawLink) && !_targets.Keeps(rawLink, elementId))
        {
            NonTargetSkips++;
            _inSkippedLink = true;
            return RenderNodeAction.Skip;
        }
        // An element inside a link already replayed from the cache is dropped. Its end call then
        // clears _inSkippedLink.
        if (rawLink > 0L && _hitLinks.Contains(rawLink))
        {
            _inSkippedLink = true;
            return RenderNodeAction.Skip;
        }
        // A host element whose own id is a cache key stands for a whole cached link. Its cached
        // elements are appended once and its subtree is skipped.
        if (rawLink <= 0L && _linkCache != null && _linkCache.TryHit(elementId, out ViewVisualsCache.LinkEntry entry))
        {
            if (_hitLinks.Add(elementId))
            {
                _order.AddRange(entry.Elements);
                LinkCacheSavedMs += entry.CapturedMs;
            }
            LinkCacheSkips++;
            _inSkippedLink = true;
            return RenderNodeAction.Skip;
        }

        // Only elements that reach this point are pushed, so OnElementEnd2D can tell skipped ends
        // apart by their id.
        _inSkippedLink = false;
        ViewVisualElement? element = Resolve(node);
        if (_stack.Count == 0 && _linkDepth == 0)
            NoteGapOwner(elementId, element?.CategoryName ?? "?", _beginTs);
        _stack.Push((elementId, element));
        _elementBegins.Push(Stopwatch.GetTimestamp());
        _active = element;
        _source = ViewVisualSource.Element;
        return RenderNodeAction.Proceed;
    }

    /// <summary>
    /// A host element is top-level only when no element is open. A linked element is top-level when
    /// no open element reports the same link instance id. That makes the first element begun inside
    /// a link the top-level one, even under a host element.
    /// </summary>
    private bool IsTopLevel(long rawLink)
    {
        if (rawLink <= 0L)
            return _stack.Count == 0;
        foreach (var (_, element) in _stack)
        {
            if (element != null && element.LinkInstanceId == rawLink)
                return false;
        }
        return true;
    }

    /// <summary>
    /// An end whose id matches the stack top closes that element and adds its elapsed time. Any
    /// other end, when a skip is in force, lifts it. Afterwards the parent element becomes active
    /// again.
    /// </summary>
    public void OnElementEnd2D(ElementNode node)
    {
        _pendingArc = null;
        long elementId = node.ElementId.GetIdValue();
        if (_stack.Count > 0 && _stack.Peek().id == elementId)
        {
            ViewVisualElement? element = _stack.Pop().element;
            long elapsed = Stopwatch.GetTimestamp() - _elementBegins.Pop();
            if (element != null)
                element.Ticks += elapsed;
            // Only closing an outermost host-level element updates the top-level time and the gap
            // reference point.
            if (_stack.Count == 0 && _linkDepth == 0)
            {
                _topLevelTicks += elapsed;
                _lastTopEndTs = Stopwatch.GetTimestamp();
                _lastTopId = elementId;
                _lastTopCategory = element?.CategoryName ?? "?";
            }
        }
        else if (_inSkippedLink)
        {
            _inSkippedLink = false;
        }
        _active = _stack.Count > 0 ? _stack.Peek().element : null;
        _source = ViewVisualSource.Element;
    }

    /// <summary>
    /// Instance transforms share a stack with link transforms, so TryMatchArc can compose the full
    /// chain down to the current geometry.
    /// </summary>
    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        _pendingArc = null;
        _source = ViewVisualSource.Instance;
        try
        {
            _instanceTransforms.Push(node.GetTransform());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            _instanceTransforms.Push(Transform.Identity);
        }
        return RenderNodeAction.Proceed;
    }

    public void OnInstanceEnd(InstanceNode node)
    {
        // The count check keeps a stray end from throwing on an empty stack.
        if (_instanceTransforms.Count > 0)
            _instanceTransforms.Pop();
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
        _pendingArc = null;
        _source = ViewVisualSource.Face;
        return RenderNodeAction.Proceed;
    }

    public void OnFaceEnd(FaceNode node)
    {
    }

    public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
    {
        _pendingArc = null;
        _source = ViewVisualSource.FaceEdge;
        return RenderNodeAction.Proceed;
    }

    public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
    {
        _pendingArc = null;
        _source = ViewVisualSource.FaceSilhouette;
        return RenderNodeAction.Proceed;
    }

    /// <summary>
    /// Times the arc capture under CallbackKind.Curve.
    /// </summary>
    public RenderNodeAction OnCurve(CurveNode node)
    {
        long start = Stopwatch.GetTimestamp();
        try
        {
            return OnCurveCore(node);
        }
        finally
        {
            _ticks[(int)CallbackKind.Curve] += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// The arc's centre, axes, radius and parameter range are copied into plain doubles so they
    /// remain usable after the Curve is disposed. Any curve that is not an arc, or a failed read,
    /// leaves no pending arc.
    /// </summary>
    private RenderNodeAction OnCurveCore(CurveNode node)
    {
        _source = ViewVisualSource.Curve;
        _pendingArc = null;
        try
        {
            using Curve curve = node.GetCurve();
            if (curve is Arc arc)
            {
                XYZ center = arc.Center;
                XYZ xDir = arc.XDirection;
                XYZ yDir = arc.YDirection;
                bool isBound = arc.IsBound;
                // An unbound arc is a full circle, so its parameter range is taken as 0 to 2π.
                double startParam = isBound ? arc.GetEndParameter(0) : 0d;
                double endParam = isBound ? arc.GetEndParameter(1) : 2 * Math.PI;
                _pendingArc = new PendingArc(center.X, center.Y, center.Z, xDir.X, xDir.Y, xDir.Z, yDir.X, yDir.Y, yDir.Z, arc.Radius, isBound, startParam, endParam);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
        }
        return RenderNodeAction.Proceed;
    }

    public RenderNodeAction OnPolyline(PolylineNode node)
    {
        _pendingArc = null;
        _source = ViewVisualSource.Polyline;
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

    /// <summary>
    /// Disposes both the properties and the colour. A null properties object or an invalid colour
    /// gives the kind's fallback RGB. The width is never taken from Revit.
    /// </summary>
    private static (byte r, byte g, byte b) RevitColor(LineProperties? properties, (byte r, byte g, byte b, float width) fallback)
    {
        if (properties is null)
            return (fallback.r, fallback.g, fallback.b);
        using (properties)
        {
            using Color color = properties.Color;
            return color is not null && color.IsValid
                ? (color.Red, color.Green, color.Blue)
                : (fallback.r, fallback.g, fallback.b);
        }
    }

    /// <summary>
    /// Segments arriving with no open element are counted before any other check, including those
    /// inside skipped links.
    /// </summary>
    public void OnLineSegment(LineSegment segment)
    {
        long start = Stopwatch.GetTimestamp();
        if (_stack.Count == 0)
            _outsideSegments++;
        try
        {
            OnLineSegmentCore(segment);
        }
        finally
        {
            _ticks[(int)CallbackKind.LineSegment] += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// Inside a skipped element or link nothing is recorded. Without an active element, the segment
    /// is only counted. Any failure while reading or adding the segment increments the element's
    /// Skipped count.
    /// </summary>
    private void OnLineSegmentCore(LineSegment segment)
    {
        if (_inSkippedLink)
            return;
        ViewVisualElement? element = _active;
        if (element == null)
        {
            SkippedOutsideElement++;
            return;
        }
        try
        {
            // KindStyle is indexed by the integer value of ViewVisualKind. It always supplies the
            // width, and supplies the colour only as a fallback.
            var style = KindStyle[(int)element.Kind];
            var (r, g, b) = RevitColor(segment.LineProperties, style);
            // A single segment counts as one Revit chord. When it matches the pending arc it is
            // replaced by the refined chain.
            if (TryAddRefinedCurve(element, segment.StartParameter, segment.EndParameter, segment.StartPoint, segment.EndPoint, 1, r, g, b, style.width))
                return;
            var (x0, y0) = _frame.ToPaperFloat(segment.StartPoint);
            var (x1, y1) = _frame.ToPaperFloat(segment.EndPoint);
            element.Segments.AddSegment(x0, y0, x1, y1, r, g, b, 255, style.width);
            _segmentsBySource[(int)_source]++;
            if (_source == ViewVisualSource.Face)
                element.FaceSegments++;
        }
        catch
        {
            element.Skipped++;
        }
    }

    public void OnPolylineSegments(PolylineSegments segments)
    {
        long start = Stopwatch.GetTimestamp();
        if (_stack.Count == 0)
            _outsideSegments++;
        try
        {
            OnPolylineSegmentsCore(segments);
        }
        finally
        {
            _ticks[(int)CallbackKind.PolylineSegments] += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// Polylines with fewer than two vertices are dropped. Filled polylines are counted and then
    /// drawn as their vertex chain. They are never refined.
    /// </summary>
    private void OnPolylineSegmentsCore(PolylineSegments segments)
    {
        if (_inSkippedLink)
            return;
        ViewVisualElement? element = _active;
        if (element == null)
        {
            SkippedOutsideElement++;
            return;
        }
        try
        {
            IList<XYZ> vertices = segments.GetVertices();
            int count = vertices.Count;
            if (count < 2)
                return;
            if (segments.IsFilled)
                element.FilledPolylines++;

            var style = KindStyle[(int)element.Kind];
            var (r, g, b) = RevitColor(segments.LineProperties, style);
            // A polyline of n vertices is n−1 chords, which is the count that refinement must
            // exceed.
            if (!segments.IsFilled && TryAddRefinedCurve(element, segments.StartParameter, segments.EndParameter, vertices[0], vertices[count - 1], count - 1, r, g, b, style.width))
                return;
            // Polylines of six or more vertices that have no arc behind them are tallied for the
            // element's category.
            if (!_pendingArc.HasValue && count >= 6)
                Tally(element).UncurvedPolylines++;

            var (px, py) = _frame.ToPaperFloat(vertices[0]);
            // Each vertex is converted once and reused as the start of the next segment. For
            // example, 4 vertices give 3 segments.
            for (int i = 1; i < count; i++)
            {
                var (nx, ny) = _frame.ToPaperFloat(vertices[i]);
                element.Segments.AddSegment(px, py, nx, ny, r, g, b, 255, style.width);
                px = nx;
                py = ny;
            }
            _segmentsBySource[(int)_source] += count - 1;
            if (_source == ViewVisualSource.Face)
                element.FaceSegments += count - 1;
        }
        catch
        {
            element.Skipped++;
        }
    }

    /// <summary>
    /// Creates the per-category tally the first time a category is seen.
    /// </summary>
    private CurveRefineTally Tally(ViewVisualElement element)
    {
        if (!_curveTally.TryGetValue(element.CategoryName, out CurveRefineTally? tally))
            _curveTally[element.CategoryName] = tally = new CurveRefineTally();
        return tally;
    }

    // Replaces Revit's chords of a known arc with a finer tessellation, but only once the arc's
    // evaluated endpoints agree with the exported ones.
    private bool TryAddRefinedCurve(ViewVisualElement element, double startParameter, double endParameter, XYZ revitStart, XYZ revitEnd, int chordCount, byte r, byte g, byte b, float width)
    {
        // Returns false when it adds nothing, so the caller can draw Revit's own chords instead.
        // Tally is fetched before the checks, so a category entry exists even when the method
        // returns early.
        if (_pendingArc is not { } rawArc)
            return false;
        CurveRefineTally tally = Tally(element);
        // The negated comparison rejects a zero parameter span and also a NaN span.
        if (!(Math.Abs(endParameter - startParameter) > 1e-12))
            return false;
        if (!TryMatchArc(rawArc, startParameter, endParameter, revitStart, revitEnd, out PendingArc arc, out double t0, out double t1))
        {
            tally.Mismatched++;
            if (_mismatchSamples.Count < MismatchSampleLimit)
                _mismatchSamples.Add(DescribeMismatch(element, rawArc, startParameter, endParameter, revitStart, revitEnd));
            return false;
        }

        // The step angle follows from the chord tolerance. For a 10 mm paper radius, acos(1 −
        // 0.01/10) ≈ 0.0447, so the step is ≈ 0.0894 rad. A quarter circle (1.5708 rad) then needs
        // ceil(17.56) = 18 segments.
        double sweep = Math.Abs(t1 - t0);
        double radiusMm = _frame.FeetToPaperMm(arc.Radius);
        if (!(radiusMm > CurveChordToleranceMm) || !(sweep > 1e-06))
        {
            tally.AlreadyFine++;
            return false;
        }
        double stepAngle = 2d * Math.Acos(1d - CurveChordToleranceMm / radiusMm);
        // The count is clamped between Revit's chord count and MaxCurveSegments. In the
        // quarter-circle example, 8 chords from Revit would be refined to 18, adding 10.
        int segmentCount = Math.Min(MaxCurveSegments, Math.Max(chordCount, (int)Math.Ceiling(sweep / stepAngle)));
        if (segmentCount <= chordCount)
        {
            tally.AlreadyFine++;
            return false;
        }

        // The first and last points are Revit's own endpoints, so the refined chain joins
        // neighbouring geometry exactly. Only the points in between come from the arc.
        var (px, py) = _frame.ToPaperFloat(revitStart);
        for (int i = 1; i <= segmentCount; i++)
        {
            float nx, ny;
            if (i == segmentCount)
            {
                (nx, ny) = _frame.ToPaperFloat(revitEnd);
            }
            else
            {
                // Points are spaced evenly in angle across the matched range. For i = 9 of 18 on a
                // 0 to π/2 sweep, the angle is π/4.
                var (x, y, z) = arc.Evaluate(t0 + (t1 - t0) * i / segmentCount);
                (nx, ny) = _frame.ToPaperFloat(x, y, z);
            }
            element.Segments.AddSegment(px, py, nx, ny, r, g, b, 255, width);
            px = nx;
            py = ny;
        }
        _segmentsBySource[(int)_source] += segmentCount;
        if (_source == ViewVisualSource.Face)
            element.FaceSegments += segmentCount;
        element.RefinedCurves++;
        tally.Refined++;
        tally.SegmentsAdded += segmentCount - chordCount;
        return true;
    }

    /// <summary>
    /// Tries the arc as captured first. If that fails, the arc is mapped through the composed
    /// instance and link transforms and tried again.
    /// </summary>
    private bool TryMatchArc(PendingArc rawArc, double startParameter, double endParameter, XYZ revitStart, XYZ revitEnd, out PendingArc matched, out double t0, out double t1)
    {
        if (MatchesSpace(rawArc, startParameter, endParameter, revitStart, revitEnd, out t0, out t1))
        {
            matched = rawArc;
            return true;
        }
        if (_instanceTransforms.Count > 0)
        {
            Transform combined = Transform.Identity;
            // LINQ Reverse walks the stack from the outermost entry. The product is outer × … ×
            // inner, which maps innermost-local coordinates outward.
            foreach (Transform t in _instanceTransforms.Reverse())
                combined = combined.Multiply(t);
            PendingArc transformed = rawArc.TransformBy(combined);
            if (MatchesSpace(transformed, startParameter, endParameter, revitStart, revitEnd, out t0, out t1))
            {
                matched = transformed;
                return true;
            }
        }
        matched = default;
        t0 = t1 = 0d;
        return false;
    }

    /// <summary>
    /// Segment parameters are tried in two ways. First they are taken as arc angles directly. Then
    /// they are taken as fractions of the arc's own range. For example, on an arc from 0 to π/2,
    /// the fractions 0.25 and 0.75 become π/8 and 3π/8.
    /// </summary>
    private bool MatchesSpace(PendingArc arc, double startParameter, double endParameter, XYZ revitStart, XYZ revitEnd, out double t0, out double t1)
    {
        if (EndsMatch(arc, startParameter, endParameter, revitStart, revitEnd))
        {
            t0 = startParameter;
            t1 = endParameter;
            return true;
        }
        double normStart = arc.StartParam + (arc.EndParam - arc.StartParam) * startParameter;
        double normEnd = arc.StartParam + (arc.EndParam - arc.StartParam) * endParameter;
        if (EndsMatch(arc, normStart, normEnd, revitStart, revitEnd))
        {
            t0 = normStart;
            t1 = normEnd;
            return true;
        }
        t0 = t1 = 0d;
        return false;
    }

    /// <summary>
    /// Both ends must lie within CurveMatchToleranceMm on paper. The end point is evaluated only
    /// when the start point already matches.
    /// </summary>
    private bool EndsMatch(PendingArc arc, double t0, double t1, XYZ revitStart, XYZ revitEnd)
    {
        var (sx, sy, sz) = arc.Evaluate(t0);
        if (_frame.PaperDistanceMm(sx, sy, sz, revitStart) > CurveMatchToleranceMm)
            return false;
        var (ex, ey, ez) = arc.Evaluate(t1);
        return _frame.PaperDistanceMm(ex, ey, ez, revitEnd) <= CurveMatchToleranceMm;
    }

    /// <summary>
    /// Each part reports the start/end paper errors for one interpretation: raw angles, normalized
    /// fractions, and the transformed variants when transforms are present. This shows which
    /// interpretation came closest.
    /// </summary>
    private string DescribeMismatch(ViewVisualElement element, PendingArc rawArc, double p0, double p1, XYZ rs, XYZ re)
    {
        string Err(PendingArc arc, double t0, double t1)
        {
            var (sx, sy, sz) = arc.Evaluate(t0);
            var (ex, ey, ez) = arc.Evaluate(t1);
            return $"{_frame.PaperDistanceMm(sx, sy, sz, rs):0.###}/{_frame.PaperDistanceMm(ex, ey, ez, re):0.###}";
        }

        double n0 = rawArc.StartParam + (rawArc.EndParam - rawArc.StartParam) * p0;
        double n1 = rawArc.StartParam + (rawArc.EndParam - rawArc.StartParam) * p1;
        string bounds = rawArc.IsBound ? $"[{rawArc.StartParam:0.####}..{rawArc.EndParam:0.####}]" : "unbound";
        string transformed = "";
        if (_instanceTransforms.Count > 0)
        {
            Transform combined = Transform.Identity;
            foreach (Transform t in _instanceTransforms.Reverse())
                combined = combined.Multiply(t);
            PendingArc arc = rawArc.TransformBy(combined);
            transformed = " | xfRaw " + Err(arc, p0, p1) + " | xfNorm " + Err(arc, n0, n1);
        }
        return $"{element.ElementId} {element.CategoryName} Arc r={_frame.FeetToPaperMm(rawArc.Radius):0.###}mm params {p0:0.####}..{p1:0.####} bounds {bounds} xf={_instanceTransforms.Count} | raw {Err(rawArc, p0, p1)} | norm {Err(rawArc, n0, n1)}{transformed}";
    }

    /// <summary>
    /// Text arriving with no open element is counted before any other check, the same way segments
    /// are.
    /// </summary>
    public void OnText(TextNode node)
    {
        long start = Stopwatch.GetTimestamp();
        if (_stack.Count == 0)
            _outsideTexts++;
        try
        {
            OnTextCore(node);
        }
        finally
        {
            _ticks[(int)CallbackKind.Text] += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// Blank text is dropped. The colour falls back to the kind's RGB and is written as lowercase
    /// #rrggbb. A non-positive width scale becomes 1. Any failure increments the element's Skipped
    /// count.
    /// </summary>
    private void OnTextCore(TextNode node)
    {
        if (_inSkippedLink)
            return;
        ViewVisualElement? element = _active;
        if (element == null)
        {
            SkippedOutsideElement++;
            return;
        }
        try
        {
            string text = node.Text;
            if (string.IsNullOrWhiteSpace(text))
                return;
            var (x, y) = _frame.ToPaper(node.Position);
            var (r, g, b, _) = KindStyle[(int)element.Kind];
            using (Color color = node.Color)
            {
                if (color is not null && color.IsValid)
                {
                    r = color.Red;
                    g = color.Green;
                    b = color.Blue;
                }
            }
            element.Texts.Add(new ViewVisualText(
                x,
                y,
                text,
                _frame.FeetToPaperMm(node.FontHeight),
                _frame.AngleRad(node.BaseDirection),
                $"#{r:x2}{g:x2}{b:x2}",
                _frame.AngleRad(node.UpDirection),
                node.HorizontalAlignment.ToString(),
                node.VerticalAlignment.ToString(),
                node.WidthScale > 0d ? node.WidthScale : 1d,
                _frame.FeetToPaperMm(node.Width),
                _frame.FeetToPaperMm(node.Height),
                node.FontName,
                node.IsBold,
                node.IsItalic));
        }
        catch
        {
            element.Skipped++;
        }
    }

    /// <summary>
    /// Memoized per (link, id), so repeat visits share one record and _order lists each element
    /// once. Host elements use link −1. The node's document is used when present, otherwise the
    /// host document. Elements created outside a keyed link get CacheLinkKey 0.
    /// </summary>
    private ViewVisualElement Resolve(ElementNode node)
    {
        long elementId = node.ElementId.GetIdValue();
        ElementId linkId = node.LinkInstanceId;
        long rawLink = linkId is null ? -1L : linkId.GetIdValue();
        long link = rawLink > 0L ? rawLink : -1L;
        if (_elements.TryGetValue((link, elementId), out ViewVisualElement? existing))
            return existing;
        // Counts elements resolved while a keyed link is open whose own link id differs from that
        // key.
        if (_currentLinkKey != 0L && link != _currentLinkKey)
            LinkKeyMismatches++;

        Document doc = node.Document ?? _hostDocument;
        Element? revitElement = doc.GetElement(node.ElementId);
        var (categoryId, categoryName, categoryType) = ReadCategory(doc, revitElement);
        ViewVisualKind kind = Classify(revitElement, categoryType, link >= 0L);
        var element = new ViewVisualElement(elementId, link, categoryId, categoryName, kind) { CacheLinkKey = _currentLinkKey };
        _elements[(link, elementId)] = element;
        _order.Add(element);
        return element;
    }

    /// <summary>
    /// A missing element or category returns id −1 with a placeholder name, and that result is not
    /// cached. Real categories are cached per document and id.
    /// </summary>
    private (long id, string name, CategoryType type) ReadCategory(Document doc, Element? e)
    {
        Category? category = e?.Category;
        if (category is null)
            return (-1L, e is null ? "(no element)" : "(no category)", CategoryType.Invalid);
        long id = category.Id.GetIdValue();
        if (_categoryCache.TryGetValue((doc, id), out var cached))
            return cached;
        var result = (id, category.Name, category.CategoryType);
        _categoryCache[(doc, id)] = result;
        return result;
    }

    /// <summary>
    /// Import instances take priority over category. In a link, every category other than
    /// annotation maps to LinkedModel. In the host, categories outside the model-like types map to
    /// Other.
    /// </summary>
    private static ViewVisualKind Classify(Element? e, CategoryType categoryType, bool inLink)
    {
        if (e is ImportInstance)
            return ViewVisualKind.ImportedCad;
        return categoryType switch
        {
            CategoryType.Annotation => inLink ? ViewVisualKind.LinkedAnnotation : ViewVisualKind.Annotation,
            CategoryType.Model or CategoryType.AnalyticalModel or CategoryType.Internal => inLink ? ViewVisualKind.LinkedModel : ViewVisualKind.Model,
            _ => inLink ? ViewVisualKind.LinkedModel : ViewVisualKind.Other,
        };
    }

    // An arc seen in OnCurve, kept until the next primitive so its tessellation can be refined.
    private readonly record struct PendingArc(
        double Cx, double Cy, double Cz,
        double Xx, double Xy, double Xz,
        double Yx, double Yy, double Yz,
        double Radius, bool IsBound, double StartParam, double EndParam)
    {
        /// <summary>
        /// Computes centre + r·(cos θ·X + sin θ·Y) using the arc's own X and Y axes. For example, θ
        /// = 0 gives centre + r·X.
        /// </summary>
        public (double x, double y, double z) Evaluate(double angleRad)
        {
            double cos = Math.Cos(angleRad) * Radius;
            double sin = Math.Sin(angleRad) * Radius;
            return (Cx + Xx * cos + Yx * sin, Cy + Xy * cos + Yy * sin, Cz + Xz * cos + Yz * sin);
        }

        /// <summary>
        /// Moves the centre as a point and the axes as vectors. Radius and parameter range are
        /// copied unchanged.
        /// </summary>
        public PendingArc TransformBy(Transform t)
        {
            XYZ center = t.OfPoint(new XYZ(Cx, Cy, Cz));
            XYZ xDir = t.OfVector(new XYZ(Xx, Xy, Xz));
            XYZ yDir = t.OfVector(new XYZ(Yx, Yy, Yz));
            return new PendingArc(center.X, center.Y, center.Z, xDir.X, xDir.Y, xDir.Z, yDir.X, yDir.Y, yDir.Z, Radius, IsBound, StartParam, EndParam);
        }
    }

    /// <summary>
    /// Each value indexes _ticks, which has exactly five slots, and CallbackTimes reports them in
    /// this order.
    /// </summary>
    private enum CallbackKind
    {
        LineSegment = 0,
        PolylineSegments = 1,
        Text = 2,
        ElementBegin2D = 3,
        Curve = 4,
    }
}
