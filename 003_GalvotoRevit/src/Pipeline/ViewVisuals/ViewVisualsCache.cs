/*
 * Caches the visual elements an export pass captured for a Revit view so a later pass can reuse
 * them. Entries are keyed by document, view id and a view signature string. Begin looks up the
 * cached view and returns a Session holding copied link entries plus, when few enough host edits
 * are pending, a snapshot of the stored full view and its edit sets. The Session serves link hits,
 * offers pending edits and writes new captures back under the shared lock. Revit application
 * events keep the cached view entries current: DocumentChanged records dirty, deleted and added
 * host ids or drops entries, and closing, reload and synchronize events forget the whole document.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

// Smart cache for the "Xuất hình ảnh" 3D scan.
//
//   * Key: host document + view + everything about the view that decides
//     what it draws (scale, detail level, display style, anchor, crop).
//   * Revit document changes still patch the current view, even when another
//     add-in writes in a background transaction. Visibility and view
//     setting changes perform a full comparison before the next use. Display
//     style and secondary detail-level changes are part of the signature.
//   * One signed entry is stored per link instance in the current view.
//     Switching back to an unchanged position is a cheap hit; moving a link
//     leaves other linked models on the same page cached.
//   * Disabled while the user hides/unhides/isolates elements, whose visible
//     set changes while Revit reports no document change.
internal static class ViewVisualsCache
{
    /// <summary>
    /// Guards Documents, the handler fields and the diagnostic text, because Revit events and
    /// Session writes both reach this state.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Dictionary<string, DocumentEntry> Documents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Views kept per document; Trim evicts the least recently used view past this count.
    /// </summary>
    private const int MaxViewsPerDocument = 4;
    /// <summary>
    /// Cap on dirty plus deleted ids for which a stored full view is still offered as pending
    /// edits. Between this and MaxTrackedHostEdits edits are still tracked but not offered, so the
    /// caller does a full capture.
    /// </summary>
    private const int MaxPendingHostEdits = 400;
    /// <summary>
    /// Above this many dirty plus deleted ids, OnDocumentChanged drops the full view and its edits
    /// entirely.
    /// </summary>
    private const int MaxTrackedHostEdits = 50000;

    private static Autodesk.Revit.ApplicationServices.Application? _subscribedApp;
    private static EventHandler<DocumentChangedEventArgs>? _changedHandler;
    private static EventHandler<DocumentClosingEventArgs>? _closingHandler;
    private static EventHandler<DocumentReloadedLatestEventArgs>? _reloadedHandler;
    private static EventHandler<DocumentSynchronizedWithCentralEventArgs>? _syncedHandler;

    /// <summary>
    /// Short text describing what the last document event, forget or clear did to the cache, read
    /// through LastChangeDiag.
    /// </summary>
    private static string _lastChangeDiag = "(none)";
    public static string LastChangeDiag { get { lock (Sync) return _lastChangeDiag; } }

    /// <summary>
    /// Signature is the link instance's LinkSignature at store time; a later session reuses
    /// Elements only if the freshly computed signature is equal.
    /// </summary>
    internal sealed record LinkEntry(
        string Signature,
        IReadOnlyList<ViewVisualElement> Elements,
        double CapturedMs);

    /// <summary>
    /// Snapshot handed to a Session: the stored full view plus the host ids changed or removed
    /// since it was captured and the host ids visible at capture.
    /// </summary>
    internal sealed record PendingEdits(
        IReadOnlyList<ViewVisualElement> FullView,
        IReadOnlyCollection<long> DirtyHostIds,
        IReadOnlyCollection<long> DeletedHostIds,
        IReadOnlyCollection<long> VisibleHostIds);

    private sealed class DocumentEntry
    {
        /// <summary>
        /// Logical LRU counter for this document, incremented on every touch and written to
        /// ViewEntry.LastUsed.
        /// </summary>
        public long Clock { get; set; }
        public Dictionary<long, ViewEntry> Views { get; } = new();
    }

    private sealed class ViewEntry
    {
        /// <summary>
        /// Entry is valid only while this equals the signature computed for the current view state;
        /// ViewFor replaces the entry when they differ.
        /// </summary>
        public string ViewSignature { get; set; } = "";
        public long LastUsed { get; set; }
        public Dictionary<long, LinkEntry> Links { get; } = new();
        /// <summary>
        /// Full captured host view; null means no usable capture, and edit sets are only maintained
        /// while it is set.
        /// </summary>
        public IReadOnlyList<ViewVisualElement>? FullView { get; set; }
        public HashSet<long> VisibleHostIds { get; set; } = new();
        /// <summary>
        /// Host ids modified or added since FullView was captured.
        /// </summary>
        public HashSet<long> DirtyHostIds { get; } = new();
        /// <summary>
        /// Host ids removed since capture that existed in the capture; an id added after capture
        /// and then removed is dropped from AddedHostIds instead of landing here.
        /// </summary>
        public HashSet<long> DeletedHostIds { get; } = new();
        /// <summary>
        /// Ids added since capture and never in FullView, so a later delete of one leaves no
        /// pending edit.
        /// </summary>
        public HashSet<long> AddedHostIds { get; } = new();
        /// <summary>
        /// Whether the capture was taken while temporary hide/isolate was active; a later view
        /// change then only counts as visibility-only.
        /// </summary>
        public bool TemporaryHideAtCapture { get; set; }

        public void ClearEdits()
        {
            DirtyHostIds.Clear();
            DeletedHostIds.Clear();
            AddedHostIds.Clear();
        }

        /// <summary>
        /// Used when the capture can no longer be patched; link entries stay unless the caller
        /// clears them.
        /// </summary>
        public void ForgetFullView()
        {
            FullView = null;
            ClearEdits();
        }
    }

    /// <summary>
    /// Read-only check matching Begin's pending condition, without touching LRU or checking link
    /// signatures, which TryGetPending does later.
    /// </summary>
    public static bool HoldsFullView(Document host, View view, ViewVisualsFrame frame)
    {
        if (view.IsTemporaryHideIsolateActive())
            return false;

        var docKey = DocumentKey(host);
        var viewId = view.Id.GetIdValue();
        var viewSignature = ViewSignature(host, view, frame);

        lock (Sync)
        {
            return Documents.TryGetValue(docKey, out var doc)
                && doc.Views.TryGetValue(viewId, out var cached)
                && cached.ViewSignature == viewSignature
                && cached.FullView is not null
                && cached.DirtyHostIds.Count + cached.DeletedHostIds.Count
                    <= MaxPendingHostEdits;
        }
    }

    /// <summary>
    /// Subscribes to application events first, then times the view signature build so the cost
    /// reaches the caller as Session.SignatureMs.
    /// </summary>
    public static Session Begin(Document host, View view, ViewVisualsFrame frame)
    {
        EnsureSubscribed(host.Application);

        var docKey = DocumentKey(host);
        var viewId = view.Id.GetIdValue();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var viewSignature = ViewSignature(host, view, frame);
        sw.Stop();
        var temporaryHideActive = view.IsTemporaryHideIsolateActive();
        // Copied under the lock so the Session reads links without holding Sync.
        var links = new Dictionary<long, LinkEntry>();
        PendingEdits? pending = null;
        lock (Sync)
        {
            if (Documents.TryGetValue(docKey, out var doc)
                && doc.Views.TryGetValue(viewId, out var cached)
                && cached.ViewSignature == viewSignature)
            {
                // Touch for LRU.
                cached.LastUsed = ++doc.Clock;
                // During temporary hide/isolate no link entry is offered, so every link is
                // captured again.
                if (!temporaryHideActive)
                    foreach (var kv in cached.Links)
                        links[kv.Key] = kv.Value;
                // Dirty and deleted ids are copied with ToList; the visible set is passed as the
                // same instance, which StoreFullView replaces rather than mutates.
                if (cached.FullView is not null
                    && cached.DirtyHostIds.Count + cached.DeletedHostIds.Count <= MaxPendingHostEdits)
                    pending = new PendingEdits(
                        cached.FullView,
                        cached.DirtyHostIds.ToList(),
                        cached.DeletedHostIds.ToList(),
                        cached.VisibleHostIds);
            }
        }

        return new Session(
            host,
            view,
            docKey,
            viewId,
            viewSignature,
            links,
            pending,
            temporaryHideActive,
            sw.Elapsed.TotalMilliseconds);
    }

    // Shutdown without closing Revit: stop and release every captured Revit
    // object immediately. Re-subscription is cheap when the add-in is reloaded.
    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        // Unsubscribe runs under the same lock as event handling, so no handler sees a
        // half-cleared cache.
        lock (Sync)
        {
            Unsubscribe();
            Documents.Clear();
        }
    }

    // Everything that can change what the view draws WITHOUT touching a single
    // element.
    private static string ViewSignature(Document doc, View view, ViewVisualsFrame frame)
    {
        // Fields are joined with '|' and doubles use invariant culture or round-trip format, so
        // equal view states give identical text across runs.
        var b = new StringBuilder();
        b.Append(view.Scale).Append('|')
         .Append(view.DetailLevel).Append('|')
         .Append(view.DisplayStyle).Append('|')
         .Append(view.ViewTemplateId.GetIdValue()).Append('|')
         .Append(frame.AnchorX.ToString(CultureInfo.InvariantCulture)).Append('|')
         .Append(frame.AnchorY.ToString(CultureInfo.InvariantCulture)).Append('|')
         .Append(view.CropBoxActive);

        var crop = view.CropBox;
        if (crop is not null)
            b.Append('|').Append(Xyz(crop.Min)).Append('|')
             .Append(Xyz(crop.Max)).Append('|')
             .Append(Xyz(crop.Transform.Origin));

        // For an active non-rectangular crop, only the start point of each curve is appended.
        if (view.CropBoxActive)
        {
            var shape = view.GetCropRegionShapeManager();
            if (shape is not null && shape.ShapeSet)
                foreach (var loop in shape.GetCropShape())
                    foreach (var curve in loop)
                        b.Append("|c ").Append(Xyz(curve.GetEndPoint(0)));
        }

        // Plan views add level id and offset for each of the four view range planes.
        if (view is ViewPlan plan && plan.GetViewRange() is { } range)
            foreach (var p in new[]
                     {
                         PlanViewPlane.CutPlane,
                         PlanViewPlane.TopClipPlane,
                         PlanViewPlane.BottomClipPlane,
                         PlanViewPlane.ViewDepthPlane
                     })
                b.Append("|r ").Append(range.GetLevelId(p).GetIdValue()).Append(' ')
                 .Append(range.GetOffset(p).ToString(CultureInfo.InvariantCulture));

        // Phases change the drawing without touching any element.
        foreach (var bip in new[]
                 {
                     BuiltInParameter.VIEW_PHASE,
                     BuiltInParameter.VIEW_PHASE_FILTER
                 })
            if (view.get_Parameter(bip)?.AsElementId() is { } idValue && idValue != ElementId.InvalidElementId)
                b.Append("|ph ").Append(idValue.GetIdValue());

        return b.ToString();
    }

    // Everything a view can override, flattened to primitives. Default
    // (all-unset) settings map to an empty string.
    private static string Overrides(OverrideGraphicSettings? o)
    {
        // A null settings object gives the same empty text as unset defaults.
        if (o is null) return "";
        const string c = ",";
        var s = string.Join(c,
            o.Halftone ? "H" : "",
            Rgb(o.ProjectionLineColor),
            o.ProjectionLineWeight,
            o.ProjectionLinePatternId.GetIdValue(),
            Rgb(o.CutLineColor),
            o.CutLineWeight,
            o.CutLinePatternId.GetIdValue(),
            o.SurfaceForegroundPatternId.GetIdValue(),
            o.CutForegroundPatternId.GetIdValue(),
            o.Transparency,
            o.DetailLevel);
        // The literal is the joined text of all-unset settings; adding or reordering fields in the
        // join changes it too.
        return s == ",,-1,-1,,-1,-1,-1,-1,0,Undefined" ? "" : s;
    }

    private static string Rgb(Color? c)
        => c is not null && c.IsValid ? $"{c.Red}.{c.Green}.{c.Blue}" : "";

    // %R: round-trip a double, so no two distinct values can share text.
    private static string Xyz(XYZ p)
        => string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}",
            p.X, p.Y, p.Z);

    /// <summary>
    /// Unsaved documents have an empty path, so the title plus the Document object's hash code keys
    /// them instead.
    /// </summary>
    private static string DocumentKey(Document doc)
        => string.IsNullOrWhiteSpace(doc.PathName)
            ? $"{doc.Title}#{doc.GetHashCode()}"
            : doc.PathName;

    private static DocumentEntry DocumentFor(string docKey)
    {
        if (!Documents.TryGetValue(docKey, out var doc))
        {
            doc = new DocumentEntry();
            Documents[docKey] = doc;
        }
        return doc;
    }

    /// <summary>
    /// ViewFor stamps the current view with the newest Clock before calling this, so the view just
    /// used is never the one evicted. Example: five views with LastUsed 3, 7, 8, 9, 10 lose the one
    /// at 3.
    /// </summary>
    private static void Trim(DocumentEntry doc)
    {
        while (doc.Views.Count > MaxViewsPerDocument)
            doc.Views.Remove(doc.Views.OrderBy(kv => kv.Value.LastUsed).First().Key);
    }

    /// <summary>
    /// Only one application is subscribed at a time; a different Application instance detaches the
    /// old handlers before attaching new ones.
    /// </summary>
    private static void EnsureSubscribed(Autodesk.Revit.ApplicationServices.Application app)
    {
        lock (Sync)
        {
            if (ReferenceEquals(_subscribedApp, app))
                return;

            Unsubscribe();
            // Handlers are kept in fields so Unsubscribe removes the exact delegate instances that
            // were added.
            _changedHandler = OnDocumentChanged;
            _closingHandler = (_, e) => Forget(e.Document, "closing");
            _reloadedHandler = (_, e) => Forget(e.Document, "reloaded latest");
            _syncedHandler = (_, e) => Forget(e.Document, "synchronized with central");
            app.DocumentChanged += _changedHandler;
            app.DocumentClosing += _closingHandler;
            app.DocumentReloadedLatest += _reloadedHandler;
            app.DocumentSynchronizedWithCentral += _syncedHandler;
            _subscribedApp = app;
        }
    }

    /// <summary>
    /// Callers hold Sync. The finally block clears every field even when detaching throws, so a
    /// later EnsureSubscribed attaches again.
    /// </summary>
    private static void Unsubscribe()
    {
        if (_subscribedApp is null)
            return;
        try
        {
            if (_changedHandler is not null)
                _subscribedApp.DocumentChanged -= _changedHandler;
            if (_closingHandler is not null)
                _subscribedApp.DocumentClosing -= _closingHandler;
            if (_reloadedHandler is not null)
                _subscribedApp.DocumentReloadedLatest -= _reloadedHandler;
            if (_syncedHandler is not null)
                _subscribedApp.DocumentSynchronizedWithCentral -= _syncedHandler;
        }
        catch
        {
            // Revit is closing; releasing our references is enough.
        }
        finally
        {
            _subscribedApp = null;
            _changedHandler = null;
            _closingHandler = null;
            _reloadedHandler = null;
            _syncedHandler = null;
        }
    }

    internal static void Forget(Document? doc, string why)
    {
        if (doc is null) return;
        var key = DocumentKey(doc);
        lock (Sync)
        {
            // The diagnostic changes only when an entry for the document existed.
            if (Documents.Remove(key))
                _lastChangeDiag = "FORGOT document (" + why + ")";
        }
    }

    /// <summary>
    /// Turns one Revit change set into edits on every cached view of that document, or clears all
    /// views when a change can alter every drawing.
    /// </summary>
    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        var doc = e.GetDocument();
        lock (Sync)
        {
            var docKey = DocumentKey(doc);
            // Events for which RolledBackWork.Covers reports the document leave the cache
            // untouched.
            if (RolledBackWork.Covers(doc))
                return;
            if (!Documents.TryGetValue(docKey, out var documentEntry) || documentEntry.Views.Count == 0)
                return;

            var deleted = e.GetDeletedElementIds();
            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var diagHead = $"tx=[{string.Join(",", e.GetTransactionNames())}] add={added.Count} mod={modified.Count} del={deleted.Count}";
            // A deleted id may be a view (its entry goes), a link instance (its link entries go)
            // or a host element. Example: an element added and then deleted before the next export
            // is removed from DirtyHostIds and AddedHostIds and never enters DeletedHostIds, so no
            // pending edit remains.
            foreach (var deletedId in deleted)
            {
                var deletedIdValue = deletedId.GetIdValue();
                documentEntry.Views.Remove(deletedIdValue);

                foreach (var cached in documentEntry.Views.Values)
                {
                    cached.Links.Remove(deletedIdValue);
                    if (cached.FullView is not null)
                    {
                        cached.DirtyHostIds.Remove(deletedIdValue);
                        if (!cached.AddedHostIds.Remove(deletedIdValue))
                            cached.DeletedHostIds.Add(deletedIdValue);
                    }
                }
            }

            // Set of added ids for the membership test below.
            var addedIds = new HashSet<long>(added.Select(id => id.GetIdValue()));
            var dirty = 0;
            var visibilityOnly = 0;
            // Modified and added ids share one loop; a view element is handled as a settings
            // change and is never marked dirty.
            foreach (var changedId in modified.Concat(added))
            {
                var hostId = changedId.GetIdValue();
                var element = doc.GetElement(changedId);
                if (element is View changedView)
                {
                    // A template can drive any number of views, so every view of the document is
                    // dropped.
                    if (changedView.IsTemplate)
                    {
                        documentEntry.Views.Clear();
                        _lastChangeDiag = $"CLEARED view template {hostId} {diagHead}";
                        return;
                    }

                    // Settings changes count only in change sets with no additions or deletions,
                    // and only for a view holding a full capture.
                    if (added.Count == 0 && deleted.Count == 0
                        && documentEntry.Views.TryGetValue(hostId, out var cachedView)
                        && cachedView.FullView is not null)
                    {
                        if (changedView.IsTemporaryHideIsolateActive()
                            || cachedView.TemporaryHideAtCapture)
                        {
                            // The next export compares the actual visible set.
                            visibilityOnly++;
                        }
                        else
                        {
                            // Any other setting change drops the full view, its edits and the link
                            // entries, whose signatures do not cover category visibility or filters.
                            cachedView.ForgetFullView();
                            cachedView.Links.Clear();
                            dirty++;
                        }
                    }
                    continue;
                }
                // These element kinds reach every view, so the whole document cache is cleared and
                // the rest of the change set is skipped.
                if (AffectsEveryView(element))
                {
                    documentEntry.Views.Clear();
                    _lastChangeDiag = $"CLEARED {element.GetType().Name} {hostId} {diagHead}";
                    return;
                }

                foreach (var cached in documentEntry.Views.Values)
                {
                    if (cached.FullView is not null)
                    {
                        // An id deleted after capture and now changed again existed in the
                        // capture, so it becomes dirty but not added. Example: removed then
                        // restored by an undo, it ends in DirtyHostIds only.
                        var wasDeleted = cached.DeletedHostIds.Remove(hostId);
                        cached.DirtyHostIds.Add(hostId);
                        if (!wasDeleted && addedIds.Contains(hostId))
                            cached.AddedHostIds.Add(hostId);
                    }
                }
            }

            // Example: a view reaching 50,001 dirty plus deleted ids loses its capture here; one
            // at 450 keeps tracking but Begin offers no pending edits.
            var trackedOverflow = 0;
            foreach (var cached in documentEntry.Views.Values)
            {
                if (cached.FullView is not null
                    && cached.DirtyHostIds.Count + cached.DeletedHostIds.Count
                        > MaxTrackedHostEdits)
                {
                    cached.ForgetFullView();
                    trackedOverflow++;
                }
            }

            var withEdits = documentEntry.Views.Values.Where(v => v.FullView is not null).ToList();
            _lastChangeDiag = $"TRACKED {diagHead}; views with pending edits={withEdits.Count}"
                + (withEdits.Count > 0 ? $" (max dirty={withEdits.Max(v => v.DirtyHostIds.Count)} deleted={withEdits.Max(v => v.DeletedHostIds.Count)})" : "")
                + (visibilityOnly > 0 ? "; temporary hide/isolate, visible-set diff next" : "")
                + (dirty > 0 ? $"; {dirty} view(s) changed settings only, full re-export next" : "")
                + (trackedOverflow > 0 ? $"; {trackedOverflow} view(s) over {MaxTrackedHostEdits} edits, full re-export next" : "");
        }
    }

    // Elements whose change can alter what every view draws.
    private static bool AffectsEveryView(Element e)
        => e is RevitLinkType
        or RevitLinkInstance
        or ParameterFilterElement
        or GraphicsStyle
        or LinePatternElement
        or FillPatternElement
        or Phase
        or PhaseFilter;

    // One export pass over a view: cached link geometry, each entry keyed by
    // its link instance's signature, plus the pending host edits.
    internal sealed class Session
    {
        /// <summary>
        /// Session state is fixed at Begin; only _linkSignatures fills in lazily during the pass.
        /// </summary>
        private readonly Document _host;
        private readonly View _view;
        private readonly string _docKey;
        private readonly long _viewId;
        private readonly string _viewSignature;
        private readonly Dictionary<long, LinkEntry> _links;
        private readonly PendingEdits? _pending;
        /// <summary>
        /// Memoizes LinkSignature per instance, so each link's transform and overrides are read at
        /// most once per session.
        /// </summary>
        private readonly Dictionary<long, string> _linkSignatures = new();

        internal Session(
            Document host,
            View view,
            string docKey,
            long viewId,
            string viewSignature,
            Dictionary<long, LinkEntry> links,
            PendingEdits? pending,
            bool bypassed,
            double signatureMs)
        {
            _host = host;
            _view = view;
            _docKey = docKey;
            _viewId = viewId;
            _viewSignature = viewSignature;
            _links = links;
            _pending = pending;
            // True when temporary hide/isolate was active at Begin; link hits and link stores are
            // then disabled.
            Bypassed = bypassed;
            SignatureMs = signatureMs;
        }

        public bool Bypassed { get; }
        /// <summary>
        /// Milliseconds spent building the view signature in Begin.
        /// </summary>
        public double SignatureMs { get; }
        public int CachedLinkCount => _links.Count;

        /// <summary>
        /// Pending edits are offered only if every copied link entry still matches its link's
        /// current signature; otherwise the caller must scan fully.
        /// </summary>
        public bool TryGetPending(out PendingEdits pending)
        {
            pending = null!;
            if (_pending is null)
                return false;

            // A changed or moved cached link still needs the normal full scan.
            foreach (var kv in _links)
                if (kv.Value.Signature != LinkSignature(kv.Key))
                    return false;

            pending = _pending;
            return true;
        }

        /// <summary>
        /// Copies inputs before taking the lock. The new capture reflects the current model, so
        /// edit sets reset, and TemporaryHideAtCapture records the hide state it was taken under.
        /// </summary>
        public void StoreFullView(
            IReadOnlyList<ViewVisualElement> elements,
            IEnumerable<long> visibleHostIds)
        {
            var stored = elements.ToList();
            var visible = new HashSet<long>(visibleHostIds);
            lock (Sync)
            {
                // Creates or replaces the view entry when its signature differs from this
                // session's, discarding old links and capture.
                var cached = ViewFor();
                cached.FullView = stored;
                cached.VisibleHostIds = visible;
                cached.TemporaryHideAtCapture = Bypassed;
                cached.ClearEdits();
            }
        }

        /// <summary>
        /// Hit only when not bypassed, an entry was copied at Begin, and the link's signature now
        /// equals the stored one.
        /// </summary>
        public bool TryHit(long linkInstanceId, out LinkEntry entry)
        {
            entry = null!;
            // Caching is bypassed entirely while the temporary
            // hide/isolate state is active: a changed visible set does not
            // always change the link's content signature.
            if (Bypassed || !_links.TryGetValue(linkInstanceId, out var cached))
                return false;
            if (cached.Signature != LinkSignature(linkInstanceId))
                return false;

            entry = cached;
            return true;
        }

        /// <summary>
        /// Stores under the signature computed now, which stays memoized for the rest of this
        /// session.
        /// </summary>
        public void Store(
            long linkInstanceId,
            IReadOnlyList<ViewVisualElement> elements,
            double capturedMs)
        {
            if (Bypassed)
                return;

            var entry = new LinkEntry(LinkSignature(linkInstanceId), elements, capturedMs);
            lock (Sync)
                ViewFor().Links[linkInstanceId] = entry;
        }

        /// <summary>
        /// Touches the entry for LRU and trims the document after each write.
        /// </summary>
        private ViewEntry ViewFor()
        {
            var doc = DocumentFor(_docKey);
            if (!doc.Views.TryGetValue(_viewId, out var cached)
                || cached.ViewSignature != _viewSignature)
            {
                cached = new ViewEntry { ViewSignature = _viewSignature };
                doc.Views[_viewId] = cached;
            }
            cached.LastUsed = ++doc.Clock;
            Trim(doc);
            return cached;
        }

        /// <summary>
        /// Built from link type id, the total transform's origin and basis vectors, linked document
        /// path or title, hidden state in this view, and this view's overrides for the instance.
        /// Any move, rotation, reload or visibility override thus changes it.
        /// </summary>
        private string LinkSignature(long linkInstanceId)
        {
            if (_linkSignatures.TryGetValue(linkInstanceId, out var sig))
                return sig;

            var id = linkInstanceId.CreateElementId();
            string s;
            // An id that no longer resolves to a link instance gets fixed text.
            if (_host.GetElement(id) is not RevitLinkInstance link)
            {
                s = "(not a link instance)";
            }
            else
            {
                var total = link.GetTotalTransform();
                var linkedDoc = link.GetLinkDocument();
                s = string.Join("|",
                    link.GetTypeId().GetIdValue().ToString(CultureInfo.InvariantCulture),
                    Xyz(total.Origin),
                    Xyz(total.BasisX),
                    Xyz(total.BasisY),
                    Xyz(total.BasisZ),
                    (linkedDoc?.PathName ?? linkedDoc?.Title ?? "(unloaded)"),
                    link.IsHidden(_view) ? "hidden" : "shown",
                    Overrides(_view.GetElementOverrides(id)));
            }
            _linkSignatures[linkInstanceId] = s;
            return s;
        }
    }
}
