/*
 * Follows the tags that a placement run just placed in one document. When the watch ends, it
 * counts how many still sit where they were placed, how many were moved and how many were deleted,
 * then queues a background telemetry update. Arm records each tag's head position in a WatchState,
 * adds it to the shared Active list and subscribes it to DocumentChanged, DocumentClosing and
 * Idling. DocumentChanged records the first transaction, the last tag touch and whether an undo
 * removed most of the run. Idling, throttled to two seconds, ends the watch on timeouts or a
 * closed document. Every ending goes through TryFinish, which detaches the watch, sweeps the tags
 * and adds the upload to Uploads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Telemetry.TagAftercare;

/// <summary>
/// Classifies each tracked tag by comparing its current head position with the one recorded at
/// placement.
/// </summary>
internal static class TagAftercareSweep
{
    /// <summary>
    /// This is in Revit's internal length unit, feet; a head within this distance of its placed
    /// spot counts as untouched.
    /// </summary>
    private const double MoveToleranceFeet = 0.01;

    public static (int Untouched, int Moved, int Deleted) Run(Document document, IReadOnlyDictionary<long, XYZ> placedHeads)
    {
        ArgumentNullException.ThrowIfNull(placedHeads);
        // A closed or invalid document yields all zeros rather than counting every tag as deleted.
        if (document is null || !document.IsValidObject)
        {
            return (0, 0, 0);
        }

        var untouched = 0;
        var moved = 0;
        var deleted = 0;
        foreach (var (id, placedHead) in placedHeads)
        {
            XYZ head;
            try
            {
                var element = document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id));
                // An id that no longer resolves to any element means the tag was deleted.
                if (element is null)
                {
                    deleted++;
                    continue;
                }

                // An id now held by another element kind, or an invalid tag, is counted nowhere,
                // so the three totals can add up to less than the tracked count.
                if (element is not IndependentTag tag || !tag.IsValidObject)
                {
                    continue;
                }

                head = tag.TagHeadPosition;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // A Revit API failure on one tag skips only that tag, and the sweep goes on.
                continue;
            }

            if (head is null)
            {
                continue;
            }

            // Example: a head shifted by 0.005 ft is untouched, while one shifted by 0.02 ft is
            // moved.
            if (head.DistanceTo(placedHead) <= MoveToleranceFeet)
            {
                untouched++;
            }
            else
            {
                moved++;
            }
        }

        return (untouched, moved, deleted);
    }
}

/// <summary>
/// Watches the tags of a placement run after they were placed, ends the
/// aftercare window on the Revit thread and reports what happened to the tags.
/// </summary>
internal static class TagAftercareWatch
{
    /// <summary>
    /// Example: with 20 tracked tags, an undo deleting 18 of them (18 &gt;= 18.0) marks the whole
    /// run undone, but 17 does not.
    /// </summary>
    private const double WholeRunUndoneShare = 0.9;

    /// <summary>
    /// After ten minutes with no tracked tag touched, counted from the last touch or else from the
    /// first transaction, the watch ends.
    /// </summary>
    private static readonly TimeSpan ObservationWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// If no transaction happens within an hour of arming, the watch ends as never returned.
    /// </summary>
    private static readonly TimeSpan ArmTimeout = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Idling fires often, so the checks run at most once per this interval for each watch.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Holds the watches still running across all documents; every handler and entry point reads
    /// and edits it.
    /// </summary>
    private static readonly List<WatchState> Active = new();
    /// <summary>
    /// Holds the upload tasks still in flight, so pack unload can wait for them or cancel them.
    /// </summary>
    private static readonly List<Task> Uploads = new();
    private static CancellationTokenSource _uploadCancellation = new();
    /// <summary>
    /// Counts the open SuppressSelfWrites scopes; while it is above zero, DocumentChanged ignores
    /// every change.
    /// </summary>
    private static int _selfWriteDepth;

    public static void Arm(
        UIApplication uiApplication,
        Document document,
        RevitTelemetryReporter reporter,
        string profile,
        Guid? telemetryEventId,
        IReadOnlyCollection<long> placedTagElementIds)
    {
        ArgumentNullException.ThrowIfNull(uiApplication);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentNullException.ThrowIfNull(placedTagElementIds);

        // This runs before the early returns, so an older watch on this document ends as NewRun
        // even when this run placed nothing or has no event id.
        ReportBeforeNewRun(document);
        if (placedTagElementIds.Count == 0)
        {
            return;
        }

        // Without a nonempty event id the upload has nothing to target, so no watch starts.
        if (telemetryEventId is not { } eventId || eventId == Guid.Empty)
        {
            return;
        }

        WatchState state = null;
        try
        {
            var heads = ReadHeads(document, placedTagElementIds);
            // None of the ids resolved to a tag with a head position, so there is nothing to
            // follow.
            if (heads.Count == 0)
            {
                return;
            }

            state = new WatchState(uiApplication, document, reporter, profile, eventId, heads);
            // The watch is added before subscribing; if Subscribe throws, Close below removes it
            // again and detaches any handler that did attach.
            Active.Add(state);
            state.Subscribe();
        }
        catch (Exception ex)
        {
            if (state is not null)
            {
                Close(state);
            }

            Trail.Fail("TagAftercare.Arm", ex);
        }
    }

    public static void ReportBeforeNewRun(Document document)
    {
        // The snapshot lets TryFinish remove entries from Active during the loop.
        foreach (var state in Active.ToArray())
        {
            if (RevitApiObjectGuard.IsSameDocument(document, state.Document))
            {
                TryFinish(state, TagAftercareEndReason.NewRun, DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// Changes made while the returned scope is open are not counted; scopes nest, and counting
    /// resumes once all are disposed.
    /// </summary>
    public static IDisposable SuppressSelfWrites() => new SelfWriteScope();

    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        foreach (var state in Active.ToArray())
        {
            // A watch whose document is still open is reported as Unloaded, and any other as
            // DocumentClosed.
            TryFinish(
                state,
                state.Document.IsValidObject ? TagAftercareEndReason.Unloaded : TagAftercareEndReason.DocumentClosed,
                DateTime.UtcNow);
        }

        try
        {
            // Uploads get five seconds, then are cancelled and given one more second before a
            // timeout is logged; WaitAll also throws if a task faulted or was cancelled, and the
            // catch logs that.
            if (!Task.WaitAll(Uploads.ToArray(), TimeSpan.FromSeconds(5)))
            {
                _uploadCancellation.Cancel();
                if (!Task.WaitAll(Uploads.ToArray(), TimeSpan.FromSeconds(1)))
                {
                    Trail.Fail("TagAftercare.Unload", new TimeoutException("Aftercare uploads did not stop before unload."));
                }
            }
        }
        catch (Exception ex)
        {
            Trail.Fail("TagAftercare.UnloadUploads", ex);
        }
        finally
        {
            // A fresh token source and a zero depth let a later load start uploads and count
            // changes normally.
            Uploads.Clear();
            _uploadCancellation.Dispose();
            _uploadCancellation = new CancellationTokenSource();
            _selfWriteDepth = 0;
        }
    }

    /// <summary>
    /// Keeps only ids that resolve to a valid IndependentTag with a head position, so the tracked
    /// count can be smaller than the number of ids passed in.
    /// </summary>
    private static Dictionary<long, XYZ> ReadHeads(Document document, IReadOnlyCollection<long> ids)
    {
        var heads = new Dictionary<long, XYZ>(ids.Count);
        foreach (var id in ids)
        {
            if (!RevitApiObjectGuard.TryGetValidElement<IndependentTag>(document, id, out var tag))
            {
                continue;
            }

            try
            {
                var head = tag.TagHeadPosition;
                if (head is not null)
                {
                    heads[id] = head;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
        }

        return heads;
    }

    private static void OnDocumentChanged(WatchState state, DocumentChangedEventArgs e)
    {
        if (_selfWriteDepth > 0)
        {
            return;
        }

        try
        {
            // DocumentChanged is raised for every open document, so changes to other documents are
            // dropped here.
            if (!RevitApiObjectGuard.IsSameDocument(e.GetDocument(), state.Document))
            {
                return;
            }

            if (e.Operation != UndoOperation.TransactionCommitted
                && e.Operation != UndoOperation.TransactionUndone
                && e.Operation != UndoOperation.TransactionRedone)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // This is set once, on the first qualifying transaction, whether or not that
            // transaction touched a tracked tag.
            state.CaptureStartedUtc ??= now;

            // Deleted ids are checked against the tracked set without a class filter.
            var deleted = CountTracked(state, e.GetDeletedElementIds());
            using var tagFilter = new ElementClassFilter(typeof(IndependentTag));
            var added = CountTracked(state, e.GetAddedElementIds(tagFilter));
            // Modified tags are checked only when no tracked tag was deleted or added, because the
            // condition short-circuits.
            if (deleted > 0 || added > 0 || CountTracked(state, e.GetModifiedElementIds(tagFilter)) > 0)
            {
                state.LastTagTouchUtc = now;
            }

            // An undo that removes at least 90% of the tracked tags marks the run undone; a
            // smaller undo leaves the flag as it was.
            if (e.Operation == UndoOperation.TransactionUndone && deleted > 0)
            {
                if (deleted >= state.PlacedHeads.Count * WholeRunUndoneShare)
                {
                    state.WholeRunUndone = true;
                }
            }
            else if (e.Operation == UndoOperation.TransactionRedone && added > 0)
            {
                // A redo that brings back any tracked tag clears the flag, whatever set it.
                state.WholeRunUndone = false;
            }
        }
        catch (Exception ex)
        {
            Trail.Fail("TagAftercare.DocumentChanged", ex);
        }
    }

    private static int CountTracked(WatchState state, ICollection<ElementId> ids)
    {
        var count = 0;
        foreach (var id in ids)
        {
            // An id counts when its numeric value is a key of the tracked head positions.
            if (state.PlacedHeads.ContainsKey(RevitApiCompatibilityExtensions.GetIdValue(id)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Sweeps while the document can still be read, because once it is closed TryFinish can no
    /// longer inspect the tags.
    /// </summary>
    private static void OnDocumentClosing(WatchState state, DocumentClosingEventArgs e)
    {
        try
        {
            if (!RevitApiObjectGuard.IsSameDocument(e.Document, state.Document))
            {
                return;
            }

            // The result is cleared first, so a sweep that throws leaves no stale result behind.
            state.PendingSweep = null;
            state.PendingSweep = TagAftercareSweep.Run(state.Document, state.PlacedHeads);
        }
        catch (Exception ex)
        {
            Trail.Fail("TagAftercare.DocumentClosing", ex);
        }
    }

    private static void OnIdling(WatchState state, IdlingEventArgs e)
    {
        var now = DateTime.UtcNow;
        // LastTickUtc starts at DateTime.MinValue, so the first Idling after arming always runs
        // the checks.
        if (now - state.LastTickUtc < TickInterval)
        {
            return;
        }

        state.LastTickUtc = now;
        try
        {
            if (!state.Document.IsValidObject)
            {
                // Ending here lets TryFinish use the sweep that DocumentClosing stored.
                TryFinish(state, TagAftercareEndReason.DocumentClosed, now);
                return;
            }

            // The document is still open, so any sweep stored by a DocumentClosing that did not
            // close it is stale.
            state.PendingSweep = null;
            if (state.CaptureStartedUtc is not { } captureStarted)
            {
                // Example: for a watch armed at minute 0 with no transaction yet, the first tick
                // from minute 60 on ends it.
                if (ArmTimeout - (now - state.ArmedAtUtc) <= TimeSpan.Zero)
                {
                    TryFinish(state, TagAftercareEndReason.NeverReturned, now);
                }

                return;
            }

            // Example: if capture started at minute 0 and the last tag touch came at minute 4, the
            // first tick from minute 14 on ends the watch.
            if (ObservationWindow - (now - (state.LastTagTouchUtc ?? captureStarted)) <= TimeSpan.Zero)
            {
                TryFinish(state, TagAftercareEndReason.WindowElapsed, now);
            }
        }
        catch (Exception ex)
        {
            Trail.Fail("TagAftercare.Idling", ex);
            // Detaches the watch without reporting, so a failing check does not repeat on every
            // tick.
            Close(state);
        }
    }

    private static void TryFinish(WatchState state, TagAftercareEndReason reason, DateTime now)
    {
        try
        {
            // Closing first takes the watch off Active and detaches its handlers, so nothing can
            // end it a second time.
            Close(state);

            // The stored sweep is used only when the document is gone; otherwise a fresh sweep
            // runs, which gives zeros for a closed document that has no stored sweep.
            var sweep = !state.Document.IsValidObject && state.PendingSweep is { } pending
                ? pending
                : TagAftercareSweep.Run(state.Document, state.PlacedHeads);

            // Example: armed at second 0, first transaction at second 42, finished at second 642,
            // this gives 42 seconds until first touch and 600 observed; both are 0 if no
            // transaction ever came.
            var result = new TagAftercareResult(
                state.TelemetryEventId,
                state.Profile,
                state.PlacedHeads.Count,
                sweep.Untouched,
                sweep.Moved,
                sweep.Deleted,
                state.WholeRunUndone,
                state.CaptureStartedUtc is { } started ? (int)(started - state.ArmedAtUtc).TotalSeconds : 0,
                state.CaptureStartedUtc is { } captured ? (int)(now - captured).TotalSeconds : 0,
                reason);

            // Completed uploads are pruned, so the list holds only pending ones.
            Uploads.RemoveAll(task => task.IsCompleted);
            Uploads.Add(state.Reporter.RecordTagAftercareInBackground(
                state.TelemetryEventId, result.ToUpdateRequest(), _uploadCancellation.Token));
        }
        catch (Exception ex)
        {
            Trail.Fail("TagAftercare.Finish", ex);
        }
    }

    private static void Close(WatchState state)
    {
        Active.Remove(state);
        state.Unsubscribe();
    }

    /// <summary>
    /// Holds one watch's data and its three handlers; the handlers are kept in fields so the same
    /// delegate instances can be removed in Unsubscribe.
    /// </summary>
    private sealed class WatchState
    {
        private readonly UIApplication _uiApplication;
        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        private readonly EventHandler<DocumentChangedEventArgs> _changed;
        private readonly EventHandler<DocumentClosingEventArgs> _closing;
        private readonly EventHandler<IdlingEventArgs> _idling;

        public WatchState(
            UIApplication uiApplication,
            Document document,
            RevitTelemetryReporter reporter,
            string profile,
            Guid eventId,
            Dictionary<long, XYZ> heads)
        {
            _uiApplication = uiApplication;
            _application = uiApplication.Application;
            Document = document;
            Reporter = reporter;
            Profile = profile;
            TelemetryEventId = eventId;
            PlacedHeads = heads;
            ArmedAtUtc = DateTime.UtcNow;
            _changed = (_, args) => OnDocumentChanged(this, args);
            _closing = (_, args) => OnDocumentClosing(this, args);
            _idling = (_, args) => OnIdling(this, args);
        }

        public Document Document { get; }

        public RevitTelemetryReporter Reporter { get; }

        public string Profile { get; }

        public Guid TelemetryEventId { get; }

        public Dictionary<long, XYZ> PlacedHeads { get; }

        public DateTime ArmedAtUtc { get; }

        public DateTime LastTickUtc { get; set; }

        public DateTime? CaptureStartedUtc { get; set; }

        public DateTime? LastTagTouchUtc { get; set; }

        public bool WholeRunUndone { get; set; }

        /// <summary>
        /// Holds the sweep taken during DocumentClosing, for use when the document is gone by the
        /// time the watch finishes.
        /// </summary>
        public (int Untouched, int Moved, int Deleted)? PendingSweep { get; set; }

        public void Subscribe()
        {
            _application.DocumentChanged += _changed;
            _application.DocumentClosing += _closing;
            _uiApplication.Idling += _idling;
        }

        public void Unsubscribe()
        {
            // Each removal is tried on its own, so one failure does not leave the other handlers
            // attached.
            Detach(() => _application.DocumentChanged -= _changed);
            Detach(() => _application.DocumentClosing -= _closing);
            Detach(() => _uiApplication.Idling -= _idling);
        }

        private static void Detach(Action detach)
        {
            try
            {
                detach();
            }
            catch (Exception ex)
            {
                Trail.Fail("TagAftercare.Unsubscribe", ex);
            }
        }
    }

    private sealed class SelfWriteScope : IDisposable
    {
        private bool _disposed;

        public SelfWriteScope()
        {
            _selfWriteDepth++;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so one scope never lowers the depth twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Unload resets the depth to zero, so a scope disposed after that must not push it
            // below zero.
            if (_selfWriteDepth > 0)
            {
                _selfWriteDepth--;
            }
        }
    }
}
