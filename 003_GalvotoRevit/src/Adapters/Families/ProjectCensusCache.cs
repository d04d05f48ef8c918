/*
 * Caches per-document census objects that callers produce through the read delegates they pass in,
 * and invalidates them from Revit application events. Each getter goes through EntryFor, which
 * hooks the document's Application events on first use and reconciles recorded ids before
 * returning the cached value. The DocumentChanged handler only records added, modified and deleted
 * ids into the entry's pending sets, or drops the entry outright, so deciding which census is
 * stale happens lazily in Reconcile on the next read. Closing, reloading latest and synchronizing
 * with central remove the document's entry. One lock, Sync, guards all shared state, and read
 * delegates run outside it.
 */
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>
/// The read-only censuses of a project, kept per document (found by path,
/// or by title for an unsaved one) and reconciled with the changes
/// Document.DocumentChanged reports. A change that touches what a census
/// was read from drops that census; closing, reloading latest or
/// synchronizing with central forgets the whole document.
/// </summary>
internal static class ProjectCensusCache
{
    /// <summary>
    /// Guards Documents, the subscription fields, the diagnostics string and the handler
    /// statistics; EntryFor, EnsureSubscribed and Reconcile run with it already held.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keys come from DocumentKey, and because case is ignored, two paths that differ only in
    /// letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, DocumentEntry> Documents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The application whose events are hooked; EnsureSubscribed compares against it so it
    /// subscribes once, and Unsubscribe resets it together with the handler fields.
    /// </summary>
    private static Application? _subscribedApp;
    /// <summary>
    /// The handler delegates are kept so the same instances can be removed later, because a freshly
    /// created lambda would not match in a -= call.
    /// </summary>
    private static EventHandler<DocumentChangedEventArgs>? _changedHandler;
    private static EventHandler<DocumentClosingEventArgs>? _closingHandler;
    private static EventHandler<DocumentReloadedLatestEventArgs>? _reloadedHandler;
    private static EventHandler<DocumentSynchronizedWithCentralEventArgs>? _syncedHandler;
    /// <summary>
    /// Overwritten by the change handler, Reconcile and Forget, so only the latest outcome is kept.
    /// </summary>
    private static string _lastChangeDiag = "(none)";

    /// <summary>Cumulative time and count of the main-thread change handler since Reset, for overhead attribution.</summary>
    public static string HandlerStats
    {
        get
        {
            lock (Sync)
            {
                // Ticks convert to milliseconds through Frequency; for example, 2,000,000 ticks at
                // 10,000,000 per second gives 200.000 ms.
                var hz = Stopwatch.Frequency;
                return FormattableString.Invariant($"calls={_handlerCalls} totalMs={(_handlerTicks * 1000.0 / hz):F3} maxMs={(_handlerMaxTicks * 1000.0 / hz):F3}");
            }
        }
    }
    /// <summary>
    /// Updated in the change handler's finally block, so calls whose core threw are still counted
    /// and timed.
    /// </summary>
    private static long _handlerCalls;
    private static long _handlerTicks;
    private static long _handlerMaxTicks;
    public static void ResetHandlerStats() { lock (Sync) { _handlerCalls = _handlerTicks = _handlerMaxTicks = 0; } }

    /// <summary>What happened to the cache on the last change seen, for diagnostics.</summary>
    public static string LastChangeDiag { get { lock (Sync) return _lastChangeDiag; } }
    /// <summary>
    /// A combined cap on pending changed plus deleted ids for one entry; exceeding it drops the
    /// whole entry.
    /// </summary>
    private const int MaxPendingIds = 20000;

    /// <summary>
    /// The document's fabrication census, read once per document and kept
    /// while no change has touched it.
    /// </summary>
    public static FabricationCensus GetFabrication(Document document, Func<FabricationCensus> read)
    {
        // The check and the store are separate locked sections with read() between them, so the
        // lock is not held while a census is read; two callers that miss at the same time both
        // call read, and the later store wins.
        lock (Sync)
            if (EntryFor(document).Fabrication is { } cached)
                return cached;

        var census = read();
        lock (Sync)
            EntryFor(document).Fabrication = census;
        return census;
    }

    /// <summary>
    /// The document's standard type census in those categories, read
    /// once per document and kept while no change has touched it.
    /// </summary>
    public static StandardTypeCensus GetStandardTypes(Document document, string categoriesKey, Func<StandardTypeCensus> read)
    {
        // Each distinct categoriesKey is cached on its own, but any standard-type invalidation
        // clears every key at once through DropStandardTypes.
        lock (Sync)
            if (EntryFor(document).StandardTypesByCategories.TryGetValue(categoriesKey, out var cached))
                return cached;

        var census = read();
        lock (Sync)
            EntryFor(document).StandardTypesByCategories[categoriesKey] = census;
        return census;
    }

    /// <summary>
    /// The document's cached type names by id.
    /// </summary>
    public static Dictionary<ElementId, (string Family, string Type)> TypeNames(Document document)
    {
        // Returns the entry's own dictionary after the lock is released, so callers read or fill
        // it outside Sync, and DropStandardTypes clears this same instance.
        lock (Sync)
            return EntryFor(document).TypeNamesById;
    }

    /// <summary>
    /// The document's family census, read once per document and kept
    /// while no change has touched it.
    /// </summary>
    public static FamilyCensus GetFamilies(Document document, Func<FamilyCensus> read)
    {
        lock (Sync)
            if (EntryFor(document).Families is { } cached)
                return cached;
        var census = read();
        lock (Sync)
            EntryFor(document).Families = census;
        return census;
    }


    /// <summary>Releases target-host references held by this static cache before pack unload.</summary>
    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        // Unhooks the events, then clears every entry, so no Document, Application or ElementId
        // stays referenced from static state.
        lock (Sync)
        {
            Unsubscribe();
            Documents.Clear();
        }
    }

    /// <summary>Drops one document's entry.</summary>
    public static void Forget(Document document) => Forget(document, "requested");

    /// <summary>
    /// Creates an empty entry on first use and reconciles pending ids before returning, so a caller
    /// never gets a census that a recorded change has invalidated.
    /// </summary>
    private static DocumentEntry EntryFor(Document document)
    {
        // Subscribes lazily on the first access to any document, and moves the subscription if a
        // different Application instance shows up.
        EnsureSubscribed(document.Application);
        var key = DocumentKey(document);
        if (!Documents.TryGetValue(key, out var entry))
        {
            entry = new DocumentEntry();
            Documents[key] = entry;
        }
        Reconcile(document, entry);
        return entry;
    }

    /// <summary>
    /// Notes the element ids a committed change touched, for the next read
    /// to reconcile, or drops the document's entry when the change cannot
    /// be reconciled.
    /// </summary>
    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        // The timing wraps the core so that the statistics include runs whose exceptions the core
        // caught.
        var start = Stopwatch.GetTimestamp();
        try { OnDocumentChangedCore(e); }
        finally
        {
            var dt = Stopwatch.GetTimestamp() - start;
            lock (Sync) { _handlerCalls++; _handlerTicks += dt; _handlerMaxTicks = Math.Max(_handlerMaxTicks, dt); }
        }
    }

    private static void OnDocumentChangedCore(DocumentChangedEventArgs e)
    {
        try
        {
            lock (Sync)
            {
                // When no document has an entry, the event is ignored without reading it.
                if (Documents.Count == 0) return;
                var doc = e.GetDocument();
                var key = DocumentKey(doc);
                if (!Documents.TryGetValue(key, out var entry)) return;
                // When RolledBackWork.Covers reports true, the change is ignored entirely, and
                // none of its ids are recorded.
                if (RolledBackWork.Covers(doc))
                {
                    _lastChangeDiag = "KEPT (Galvoto work that rolls back)";
                    return;
                }
                // An entry that holds no census is removed instead of tracked, so it stops
                // collecting ids; the next read recreates it.
                if (entry.IsEmpty) { Documents.Remove(key); return; }
                if (e.Operation == UndoOperation.TransactionRolledBack)
                {
                    _lastChangeDiag = "KEPT (TransactionRolledBack: nothing committed)";
                    return;
                }
                // Any operation other than a commit or a rollback, such as an undo or a redo,
                // cannot be reconciled by ids, so it drops the whole entry.
                if (e.Operation != UndoOperation.TransactionCommitted)
                {
                    Documents.Remove(key);
                    _lastChangeDiag = $"DROPPED all ({e.Operation})";
                    return;
                }
                // Ids build up across commits until the next read, and the sets absorb duplicates,
                // so an id modified twice counts once.
                entry.PendingDeleted.UnionWith(e.GetDeletedElementIds());
                entry.PendingChanged.UnionWith(e.GetAddedElementIds());
                entry.PendingChanged.UnionWith(e.GetModifiedElementIds());
                // For example, 15,000 changed ids plus 5,001 deleted ids make 20,001, which is
                // over the cap, so the entry is removed.
                if (entry.PendingChanged.Count + entry.PendingDeleted.Count > MaxPendingIds)
                {
                    // Pending sets are a safety valve, not a substitute for
                    // reconciliation, so a pathological change drops rather than accumulates.
                    Documents.Remove(key);
                    _lastChangeDiag = $"DROPPED all (more than {MaxPendingIds} changed ids)";
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception while reading the change clears every document's entry, not only this
            // one.
            lock (Sync) { Documents.Clear(); _lastChangeDiag = "DROPPED all (change could not be read: " + exception.GetType().Name + ")"; }
        }
    }

    /// <summary>
    /// Applies the pending changed and deleted ids to <paramref name="entry"/>,
    /// dropping each census they touch, then clears them.
    /// </summary>
    private static void Reconcile(Document document, DocumentEntry entry)
    {
        // With nothing pending, this returns at once and leaves _lastChangeDiag as it was.
        if (entry.PendingChanged.Count == 0 && entry.PendingDeleted.Count == 0) return;

        var reasons = new List<string>();
        var changedKinds = new Dictionary<string, int>(StringComparer.Ordinal);

        // Deleted ids are checked against the ids each census recorded while reading, and a hit
        // drops only that census; standard-type data always drops as a unit.
        foreach (var deletedId in entry.PendingDeleted)
        {
            var idValue = deletedId.GetIdValue();
            if (entry.Fabrication is { } fabrication && (fabrication.ReadIds.Contains(idValue) || fabrication.TypeIds.Contains(idValue)))
            {
                entry.Fabrication = null;
                reasons.Add("fabrication part or its type deleted");
            }
            if (ReadByStandardTypes(entry, deletedId))
            {
                entry.DropStandardTypes();
                reasons.Add("element type deleted");
            }
            if (entry.Families?.ReadIds.Contains(idValue) == true)
            {
                entry.Families = null;
                reasons.Add("family or family type deleted");
            }
        }

        foreach (var changedId in entry.PendingChanged)
        {
            // Ids that are also pending as deleted were already handled by the deletion pass.
            if (entry.PendingDeleted.Contains(changedId)) continue;
            var element = document.GetElement(changedId);
            var kind = element?.GetType().Name ?? "unreadable";
            // Counts by runtime type name for the diagnostic; for example, two walls and one
            // fabrication part sort ordinally to "FabricationPartx1 Wallx2".
            changedKinds[kind] = changedKinds.TryGetValue(kind, out var count) ? count + 1 : 1;

            switch (element)
            {
                // A changed element that cannot be fetched drops every census, because its kind is
                // unknown.
                case null:
                    entry.Fabrication = null;
                    entry.DropStandardTypes();
                    entry.Families = null;
                    reasons.Add($"changed element {changedId.GetIdValue()} unreadable");
                    break;
                // The part is compared against the fabrication census through IsUnchanged, and the
                // census survives only if that returns true.
                case FabricationPart part:
                    if (entry.Fabrication is { } fabrication && !fabrication.IsUnchanged(part))
                    {
                        entry.Fabrication = null;
                        reasons.Add("fabrication part added or no longer reads the same");
                    }
                    break;
                // Any family change drops the family census, while standard types drop only if one
                // of the family's symbol ids was read by a standard census.
                case Family family:
                    entry.Families = null;
                    reasons.Add("family added or changed");
                    if (family.GetFamilySymbolIds().Any(symbolId => ReadByStandardTypes(entry, symbolId)))
                    {
                        entry.DropStandardTypes();
                        reasons.Add("family of a read type changed");
                    }
                    break;
                // A type drops standard censuses if it was read directly or if its category is one
                // that a cached census covers, which also catches newly added types that the
                // census never saw.
                case ElementType type:
                    if (type is FamilySymbol)
                    {
                        entry.Families = null;
                        reasons.Add("family type added or changed");
                    }
                    // A type without a category leaves only the direct-id check.
                    long? categoryId = type.Category?.Id?.GetIdValue();
                    if (ReadByStandardTypes(entry, changedId)
                        || (categoryId is { } category && entry.StandardTypesByCategories.Values.Any(census => census.CategoryIds.Contains(category))))
                    {
                        entry.DropStandardTypes();
                        reasons.Add("element type in a read category added or changed");
                    }
                    // Every changed ElementType, not only fabrication ones, is also checked
                    // through IsTypeUnchanged.
                    if (entry.Fabrication is { } fabricationTypes && !fabricationTypes.IsTypeUnchanged(changedId.GetIdValue()))
                    {
                        entry.Fabrication = null;
                        reasons.Add("fabrication part type no longer reads the same");
                    }
                    break;
            }
        }

        var changed = string.Join(" ", changedKinds
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}x{pair.Value}"));
        // Distinct collapses repeats from many ids; for example, one changed family gives "DROPPED
        // family added or changed [changed: Familyx1; deleted: 0]".
        _lastChangeDiag = reasons.Count > 0
            ? $"DROPPED {string.Join(", ", reasons.Distinct())} [changed: {changed}; deleted: {entry.PendingDeleted.Count}]"
            : $"KEPT [changed: {changed}; deleted: {entry.PendingDeleted.Count}]";
        // Cleared only after the message, because the message uses the deleted count.
        entry.PendingChanged.Clear();
        entry.PendingDeleted.Clear();
    }

    /// <summary>
    /// An id counts as read if either the type-name map or any category census recorded it.
    /// </summary>
    private static bool ReadByStandardTypes(DocumentEntry entry, ElementId id) =>
        entry.TypeNamesById.ContainsKey(id)
        || entry.StandardTypesByCategories.Values.Any(census => census.ReadIds.Contains(id.GetIdValue()));

    internal static void Forget(Document document, string why)
    {
        if (document is null) return;
        lock (Sync) if (Documents.Remove(DocumentKey(document))) _lastChangeDiag = "FORGOT document (" + why + ")";
    }

    /// <summary>
    /// Saved documents are keyed by path; unsaved ones by title plus hash code, so two unsaved
    /// documents with the same title get separate entries when their hash codes differ.
    /// </summary>
    private static string DocumentKey(Document document) => string.IsNullOrWhiteSpace(document.PathName) ? document.Title + "#" + document.GetHashCode() : document.PathName;

    private static void EnsureSubscribed(Application app)
    {
        // The same application returns at once, so its events are hooked a single time.
        if (_subscribedApp == app) return;
        Unsubscribe();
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

    private static void Unsubscribe()
    {
        if (_subscribedApp is null) return;
        // Failures while unhooking are swallowed, and the finally block clears the fields
        // regardless, so a later EnsureSubscribed starts afresh.
        try
        {
            if (_changedHandler is not null) _subscribedApp.DocumentChanged -= _changedHandler;
            if (_closingHandler is not null) _subscribedApp.DocumentClosing -= _closingHandler;
            if (_reloadedHandler is not null) _subscribedApp.DocumentReloadedLatest -= _reloadedHandler;
            if (_syncedHandler is not null) _subscribedApp.DocumentSynchronizedWithCentral -= _syncedHandler;
        }
        catch (Exception) { }
        finally { _subscribedApp = null; _changedHandler = null; _closingHandler = null; _reloadedHandler = null; _syncedHandler = null; }
    }

    /// <summary>What the compute services remember about one document.</summary>
    private sealed class DocumentEntry
    {
        public Dictionary<string, StandardTypeCensus> StandardTypesByCategories { get; } = new(StringComparer.Ordinal);
        public Dictionary<ElementId, (string Family, string Type)> TypeNamesById { get; } = new();
        public FabricationCensus? Fabrication { get; set; }
        public HashSet<ElementId> PendingChanged { get; } = new();
        public HashSet<ElementId> PendingDeleted { get; } = new();
        public FamilyCensus? Families { get; set; }
        /// <summary>
        /// Type names and per-category censuses are invalidated together as one unit.
        /// </summary>
        public void DropStandardTypes() { StandardTypesByCategories.Clear(); TypeNamesById.Clear(); }

        /// <summary>Whether no census is cached for the document.</summary>
        public bool IsEmpty => Fabrication is null && StandardTypesByCategories.Count == 0 && TypeNamesById.Count == 0 && Families is null;
    }
}

/// <summary>
/// A standard Type in the project's installed families, by category.
/// </summary>
/// <param name="CategoryId">The category the Type is installed in.</param>
/// <param name="FamilyName">Its family.</param>
/// <param name="TypeName">Its Type name.</param>
internal sealed record StandardTypeEntry(ElementId CategoryId, string FamilyName, string TypeName);
