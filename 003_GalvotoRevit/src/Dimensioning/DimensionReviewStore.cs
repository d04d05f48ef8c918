/*
 * Keeps one dimension review session per document and view in an in-memory list guarded by a
 * single lock, and writes each session to a JSON file under the user's application data folder so
 * it can be reloaded later. Store replaces any earlier session for the same view and closes its
 * window, while TryGet returns the cached session or loads it from disk. Show reuses an open
 * window or launches a new one and records it on the session. The window reports resolved flags
 * back through SaveResolved, which applies them only if the run still matches. A closed window
 * clears its reference, and pack unload closes every window and empties the list.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Galvoto.Compute.Review;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.TaggingReview;

namespace Galvoto.Revit.Dimensioning;

internal static class DimensionReviewStore
{
    /// <summary>
    /// Written into each file; Load ignores files whose version differs.
    /// </summary>
    private const int SchemaVersion = 1;
    private static readonly object Lock = new();
    /// <summary>
    /// Sessions are immutable records, so every change replaces the list entry by index with a new
    /// copy.
    /// </summary>
    private static readonly List<DimensionReviewSession> Sessions = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private sealed record FileData(
        int SchemaVersion,
        Guid RunId,
        string? DocumentPath,
        long ViewId,
        ReviewPanelContent Content,
        Dictionary<long, string> ElementUniqueIds);

    public static DimensionReviewSession Store(TaggingReviewSource source, ReviewPanelContent content,
        IReadOnlyDictionary<long, string> elementUniqueIds)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(content);
        // The window starts as null; Show attaches it later through RegisterOpenWindow.
        var session = new DimensionReviewSession(Guid.NewGuid(), source, content, elementUniqueIds, null);
        lock (Lock)
        {
            var old = Find(source.Document, source.ViewId);
            if (old is not null)
            {
                // The replaced run's window is closed through its dispatcher, not synchronously
                // inside the lock.
                CloseLater(old.OpenWindow);
                Sessions.Remove(old);
            }
            Sessions.Add(session);
        }

        // Persisted outside the lock; true marks the file write as a new run.
        Persist(session, true);
        return session;
    }

    public static DimensionReviewSession? TryGet(Document document, long viewId)
    {
        lock (Lock)
        {
            // Sessions whose Revit document is no longer valid are dropped before lookup, so they
            // are never returned.
            Sessions.RemoveAll(session => !RevitApiObjectGuard.IsValid(session.Source.Document));
            var existing = Find(document, viewId);
            if (existing is not null)
                return existing;

            // Falls back to disk when nothing is in memory, and a loaded session is cached so
            // later calls find it in the list.
            var loaded = Load(new TaggingReviewSource(document, viewId));
            if (loaded is null)
                return null;
            Sessions.Add(loaded);
            return loaded;
        }
    }

    private static void SaveResolved(TaggingReviewSource source, Guid runId, IReadOnlyList<bool> resolved)
    {
        DimensionReviewSession? saved;
        lock (Lock)
        {
            var current = Find(source.Document, source.ViewId);
            // Stale callbacks are ignored. A window from a replaced run carries a different RunId,
            // and a count mismatch would misalign the index-by-index copy; for example, 3 items
            // with 2 flags saves nothing.
            if (current is null || current.RunId != runId || current.Content.Items.Count != resolved.Count)
                return;
            var items = current.Content.Items
                .Select((item, index) => item with { IsResolved = resolved[index] })
                .ToArray();
            saved = current with { Content = current.Content with { Items = items } };
            Sessions[Sessions.IndexOf(current)] = saved;
        }

        Persist(saved, false);
    }

    public static void Show(DimensionReviewSession session, IntPtr revitWindowHandle)
    {
        if (session.OpenWindow is not null)
        {
            // If Activate throws, the exception is swallowed and a new window is opened instead.
            try
            {
                session.OpenWindow.Activate();
                return;
            }
            catch
            {
            }
        }

        var source = session.Source;
        var runId = session.RunId;
        // The callback captures source and runId rather than the session, so SaveResolved looks up
        // the current session and can reject the save once the run changes.
        var window = TaggingReviewWindowLauncher.ShowContent(
            session.Content,
            source,
            session.ElementUniqueIds,
            revitWindowHandle,
            resolved => SaveResolved(source, runId, resolved));
        RegisterOpenWindow(source, window);
    }

    private static void RegisterOpenWindow(TaggingReviewSource source, TaggingReviewWindow window)
    {
        lock (Lock)
        {
            var session = Find(source.Document, source.ViewId);
            // If no session exists for the view any more, the window is left unregistered and no
            // Closed handler is attached.
            if (session is null)
                return;
            Sessions[Sessions.IndexOf(session)] = session with { OpenWindow = window };
        }

        window.Closed += OnWindowClosed;
    }

    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        List<TaggingReviewWindow> windows;
        lock (Lock)
        {
            // Window references are collected and the list cleared under the lock; the windows are
            // closed afterwards, outside it.
            windows = Sessions.Select(session => session.OpenWindow).OfType<TaggingReviewWindow>().ToList();
            Sessions.Clear();
        }

        foreach (var window in windows)
        {
            // The handler is detached first so the closing window does not call back into the
            // store.
            window.Closed -= OnWindowClosed;
            try
            {
                // Closes directly when already on the window's thread, otherwise waits for the
                // close through Invoke.
                if (window.Dispatcher.CheckAccess())
                    window.CloseForSession();
                else
                    window.Dispatcher.Invoke(window.CloseForSession);
            }
            catch
            {
                // The WPF dispatcher may already be gone during teardown; dereferencing the window is sufficient.
            }
        }
    }

    /// <summary>
    /// Matches by view id plus the same-document check, not by reference to the Document object.
    /// </summary>
    private static DimensionReviewSession? Find(Document document, long viewId) =>
        Sessions.FirstOrDefault(session =>
            session.Source.ViewId == viewId
            && RevitApiObjectGuard.IsSameDocument(session.Source.Document, document));

    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not TaggingReviewWindow window)
            return;
        window.Closed -= OnWindowClosed;
        lock (Lock)
        {
            // Found by window reference, because the sender carries no document or view key.
            var session = Sessions.FirstOrDefault(candidate => ReferenceEquals(candidate.OpenWindow, window));
            if (session is not null)
                Sessions[Sessions.IndexOf(session)] = session with { OpenWindow = null };
        }
    }

    private static void CloseLater(TaggingReviewWindow? window)
    {
        if (window is null)
            return;
        try
        {
            // BeginInvoke queues the close without waiting, so Store does not block on the UI
            // thread while holding the lock.
            window.Dispatcher.BeginInvoke(new Action(window.CloseForSession));
        }
        catch
        {
        }
    }

    private static string? FilePath(TaggingReviewSource source)
    {
        // An unsaved document has no path, so its sessions get no file and live only in memory.
        var path = source.Document.PathName;
        if (string.IsNullOrWhiteSpace(path))
            return null;
        using var sha = SHA256.Create();
        // The path is upper-cased before hashing so case variants share a file. The first 8 hash
        // bytes become 16 hex characters, followed by an underscore and the view id.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvoto", "AutoDimension", "review-sessions",
            $"{BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty)}_{source.ViewId}.json");
    }

    private static void Persist(DimensionReviewSession session, bool newRun)
    {
        try
        {
            var path = FilePath(session.Source);
            if (path is null) return;
            // Serialization is passed as a delegate so ReviewSessionFile decides when to run it.
            string Serialize() => JsonSerializer.Serialize(new FileData(
                SchemaVersion, session.RunId, session.Source.Document.PathName,
                session.Source.ViewId, session.Content, session.ElementUniqueIds.ToDictionary(entry => entry.Key, entry => entry.Value)), Json);
            if (newRun)
                ReviewSessionFile.SaveNewRun(path, Serialize);
            else
                ReviewSessionFile.Save(path, Serialize);
        }
        catch (Exception ex)
        {
            // Save failures are reported with the item targets instead of being thrown to the
            // caller.
            ReviewSaveDiagnostics.Report(
                nameof(DimensionReviewStore) + "." + nameof(Persist),
                ex,
                session.Content.Items.Select(item => item.Target));
        }
    }

    private static DimensionReviewSession? Load(TaggingReviewSource source)
    {
        try
        {
            var path = FilePath(source);
            if (path is null || !File.Exists(path)) return null;
            var data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(path), Json);
            // The stored path is compared case-insensitively, matching the upper-cased hash, so a
            // file written for another document with the same hash prefix is not used.
            if (data is not null
                && data.SchemaVersion == SchemaVersion
                && string.Equals(data.DocumentPath, source.Document.PathName, StringComparison.OrdinalIgnoreCase))
            {
                return new DimensionReviewSession(data.RunId, source, data.Content,
                    data.ElementUniqueIds ?? new Dictionary<long, string>(), null);
            }
            return null;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and treated as no saved session.
            Compute.Logging.Trail.Fail(nameof(DimensionReviewStore) + "." + nameof(Load), ex);
            return null;
        }
    }
}
