using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Galvoto.Compute.Review;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// Keeps one tagging-review session per host document and view, tracks the window that shows it,
/// and persists its model to a per-user review-session file.
/// </summary>
public static class TaggingReviewSessionStore
{
    /// <summary>
    /// Guards every read and write of Sessions.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly List<TaggingReviewSession> Sessions = [];

    /// <summary>
    /// Stores the model the user just produced (Find or Re-run), replacing any earlier session for
    /// the same view and closing its window, so exactly one review window exists per document view.
    /// </summary>
    public static void Store(TaggingReviewSource source, string viewName, TaggingReviewModel model)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(model);

        lock (Lock)
        {
            var existing = Find(source.Document, source.ViewId);
            if (existing is not null)
            {
                // The close is only queued. When it runs later, ClearOpenWindow matches by
                // reference and no longer finds this removed session, so the new session is left
                // alone.
                CloseWindow(existing.OpenWindow);
                Sessions.Remove(existing);
            }

            Sessions.Add(new TaggingReviewSession(source, model));
        }

        // File I/O runs outside the lock. The in-memory session is already replaced even if the
        // save fails.
        PersistToDisk(source, viewName, model, newRun: true);
    }

    /// <summary>Attaches a realised window to the session pushed by <see cref="Store"/>.</summary>
    public static void RegisterOpenWindow(TaggingReviewSource source, TaggingReviewWindow window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));
        // Unhooking first means that registering the same window twice still leaves one handler.
        // When no session exists, the window stays untracked.
        window.Closed -= OnTrackedWindowClosed;
        lock (Lock)
        {
            var existing = Find(source.Document, source.ViewId);
            if (existing is null) return;
            Replace(existing, existing with { OpenWindow = window });
        }

        window.Closed += OnTrackedWindowClosed;
    }

    /// <summary>
    /// Writes a window's latest model back into its session and the review-session file, so a
    /// re-open shows the user's edits instead of the model generated at find time.
    /// </summary>
    internal static void UpdateSessionModel(TaggingReviewSource source, TaggingReviewWindow window, TaggingReviewModel updatedModel)
    {
        if (updatedModel is null) throw new ArgumentNullException(nameof(updatedModel));

        string? viewName;
        lock (Lock)
        {
            var session = Find(source.Document, source.ViewId);

            // Only the window currently tracked by the session may save its edits; otherwise whichever
            // window saved last would clobber the other.
            if (session?.OpenWindow != window) return;

            Replace(session, session with { Model = updatedModel });
            // Yields an empty name when the view is no longer valid.
            viewName = TryGetViewName(source);
        }

        PersistToDisk(source, viewName, updatedModel, newRun: false);
    }

    /// <summary>
    /// Releases the window reference from its session and stops tracking the window's close.
    /// </summary>
    public static void DetachOpenWindow(TaggingReviewWindow window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));
        window.Closed -= OnTrackedWindowClosed;
        ClearOpenWindow(window);
    }

    /// <summary>
    /// Returns the review model for a view, restoring it from disk when the in-memory session is gone.
    /// </summary>
    public static TaggingReviewSession? TryGet(Document document, long viewId)
    {
        lock (Lock)
        {
            // Drop sessions whose host document has since closed.
            Sessions.RemoveAll(session => !RevitApiObjectGuard.IsValid(session.Source.Document));

            var existing = Find(document, viewId);
            if (existing is not null) return existing;

            var source = new TaggingReviewSource(document, viewId);
            var restored = LoadFromDisk(source);
            if (restored is null) return null;

            // A session restored from disk starts with no window attached.
            var session = new TaggingReviewSession(source, restored);
            Sessions.Add(session);
            return session;
        }
    }

    /// <summary>
    /// Closes every tracked review window and drops all sessions before the pack unloads.
    /// </summary>
    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        List<TaggingReviewWindow> windows;
        lock (Lock)
        {
            windows = Sessions
                .Select(session => session.OpenWindow)
                .OfType<TaggingReviewWindow>()
                .ToList();

            foreach (var window in windows)
            {
                window.Closed -= OnTrackedWindowClosed;
            }
        }

        foreach (var window in windows)
        {
            CloseTrackedWindowForPackUnload(window);
        }

        lock (Lock)
        {
            // Only the in-memory sessions go; the files on disk remain and TryGet can restore
            // them.
            Sessions.Clear();
        }
    }

    private static TaggingReviewSession? Find(Document document, long viewId) =>
        Sessions.FirstOrDefault(session =>
            session.Source.ViewId == viewId && RevitApiObjectGuard.IsSameDocument(session.Source.Document, document));

    private static void Replace(TaggingReviewSession oldSession, TaggingReviewSession newSession)
    {
        // Callers must hold Lock and pass a session taken from the list; otherwise IndexOf returns
        // -1 and the indexer throws. Records are immutable, so each change swaps a copy into the
        // same slot.
        Sessions[Sessions.IndexOf(oldSession)] = newSession;
    }

    private static string TryGetViewName(TaggingReviewSource source)
    {
        if (!RevitApiObjectGuard.TryGetValidElement<View>(source.Document, source.ViewId, out var view))
        {
            return string.Empty;
        }

        return view.Name;
    }

    private static void ClearOpenWindow(TaggingReviewWindow window)
    {
        lock (Lock)
        {
            var existing = Sessions.FirstOrDefault(candidate => ReferenceEquals(candidate.OpenWindow, window));
            if (existing is not null)
            {
                Replace(existing, existing with { OpenWindow = null });
            }
        }
    }

    private static void CloseTrackedWindowForPackUnload(TaggingReviewWindow existingWindow)
    {
        try
        {
            // Unload is synchronous, so each window is closed, blocking if needed, before the
            // sessions are cleared.
            if (existingWindow.Dispatcher.CheckAccess())
            {
                existingWindow.CloseForSession();
            }
            else
            {
                existingWindow.Dispatcher.Invoke(existingWindow.CloseForSession);
            }
        }
        catch (Exception)
        {
            // If closing fails, disposing still releases the window's view model.
            try
            {
                existingWindow.Dispose();
            }
            catch (Exception)
            {
                // Best effort during unload.
            }
        }
    }

    private static void CloseWindow(TaggingReviewWindow? existingWindow)
    {
        if (existingWindow is null) return;

        // Store is called on the Revit API thread. A blocking Invoke can deadlock when the review UI
        // thread is waiting for an ExternalEvent that must be raised from this same API thread.
        try
        {
            existingWindow.Dispatcher.BeginInvoke((Action)existingWindow.CloseForSession);
        }
        catch (Exception)
        {
            // The window may already be shut down.
        }
    }

    private static void OnTrackedWindowClosed(object? sender, EventArgs eventArgs)
    {
        if (sender is not TaggingReviewWindow window) return;
        window.Closed -= OnTrackedWindowClosed;
        ClearOpenWindow(window);
    }

    private static string? GetSessionFilePath(TaggingReviewSource source)
    {
        var documentPath = source.Document.PathName;
        // An unsaved document has no path, so its session lives only in memory.
        if (string.IsNullOrWhiteSpace(documentPath)) return null;

        using var sha = SHA256.Create();
        // The path is upper-cased, so paths differing only in case share a file. Only the first 8
        // hash bytes are kept, giving 16 hex characters; view 12345 becomes "<16 hex>_12345.json".
        var pathHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(documentPath.ToUpperInvariant())), 0, 8)
            .Replace("-", string.Empty);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Galvoto", "AutoTag", "review-sessions", $"{pathHash}_{source.ViewId}.json");
    }

    private static void PersistToDisk(TaggingReviewSource source, string? viewName, TaggingReviewModel model, bool newRun)
    {
        try
        {
            var sessionPath = GetSessionFilePath(source);
            if (sessionPath is null) return;

            if (newRun)
            {
                ReviewSessionFile.SaveNewRun(
                    sessionPath,
                    () => TaggingReviewSessionFileData.Serialize(source.Document.Title, source.Document.PathName, source.ViewId, viewName, model));
            }
            else
            {
                ReviewSessionFile.Save(
                    sessionPath,
                    () => TaggingReviewSessionFileData.Serialize(source.Document.Title, source.Document.PathName, source.ViewId, viewName, model));
            }
        }
        catch (Exception ex)
        {
            // Save failures are reported here and never reach the caller.
            ReviewSaveDiagnostics.Report(
                $"{nameof(TaggingReviewSessionStore)}.Persist",
                ex,
                model.ReviewEntries.Select(entry => entry.NavigationTarget));
        }
    }

    private static TaggingReviewModel? LoadFromDisk(TaggingReviewSource source) =>
        TaggingReviewSessionFileData.TryLoadFromFile(GetSessionFilePath(source), source.Document.PathName);
}

/// <summary>
/// Identifies a review window by the Revit document and view it reviews.
/// </summary>
public sealed record TaggingReviewSource(Document Document, long ViewId);

/// <summary>
/// One tagging-review run retained for the lifetime of the process. <see cref="OpenWindow"/> tracks
/// whether a window currently realises <see cref="Model"/>; the session itself survives the window
/// being closed.
/// </summary>
public sealed record TaggingReviewSession(
    TaggingReviewSource Source,
    TaggingReviewModel Model,
    TaggingReviewWindow? OpenWindow = null);
