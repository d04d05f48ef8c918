using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// A silhouette of the designated elements with the rest of the view hidden.
/// </summary>
/// <remarks>
/// <para>
/// The view's own graphics are untouched; only what the view <i>shows</i> changes.
/// Inside a <see cref="TransactionGroup"/>, inside its own <see cref="RolledBackWork"/>,
/// the driver isolates the section's elements in a transaction, captures them, and
/// rolls every change back again — the inner transaction first, then the group.
/// </para>
/// <para>
/// Refused (and the caller falls back): linked documents,
/// <c>IsReadOnly</c>/<c>IsModifiable</c> documents, templates, any view that is not a
/// plan, and a view the user has already isolated elements in (that pre-existing mode
/// is not this driver's to end).
/// </para>
/// </remarks>
internal static class IsolatedDrawnViewBody
{
    /// <summary>
    /// The drawn silhouette of <paramref name="elementIds"/> with the rest of
    /// <paramref name="view"/> hidden, or <c>null</c> when it cannot be made
    /// properly — the caller then captures the view whole.
    /// </summary>
    /// <param name="elementIds">
    /// The section's own members, as instance ids on <paramref name="view"/>: the
    /// scope the silhouette must stay inside, and the set to isolate.
    /// </param>
    public static DrawnViewBodyCapture? TryCapture(
        Document document,
        View view,
        IReadOnlyCollection<long> elementIds,
        ViewCoordinateFrame frame,
        string purpose)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (elementIds is null) throw new ArgumentNullException(nameof(elementIds));
        if (frame is null) throw new ArgumentNullException(nameof(frame));

        // An empty set has nothing to isolate. IsModifiable means a transaction is already open,
        // and the group and transaction below cannot be started inside it.
        if (elementIds.Count == 0 || document.IsLinked || document.IsReadOnly ||
            document.IsModifiable || view is not ViewPlan || view.IsTemplate ||
            // A pre-existing isolate belongs to the user; removing it would be
            // this driver mutating state it does not own.
            view.IsTemporaryHideIsolateActive()) return null;

        using var scope = AutoTagPerformanceDiagnosticsLogger.BeginTiming("drawn.isolated-export");
        var stopwatch = Stopwatch.StartNew();
        DrawnViewBodyCapture? capture = null;

        try
        {
            // Declared first, so it is disposed last, after the group; it is handed the group's
            // final status at the end.
            using var outer = RolledBackWork.Begin(document);
            using var group = new TransactionGroup(document, "Galvoto: read drawn lines");
            group.Start();
            try
            {
                using var transaction = new Transaction(document, "Galvoto: isolate for drawn lines");
                transaction.Start();
                try
                {
                    // Ids are converted to ElementIds only here, at the Revit boundary.
                    view.IsolateElementsTemporary(
                        elementIds.Select(static id => id.CreateElementId()).ToList());
                    // Nothing is extended: the boxes are the sections' own, so the
                    // scope stays theirs and there is no section boundary to test.
                    capture = RevitDrawnViewBodyExporter.CaptureDrawnPoints(
                        document, view, elementIds, frame, boundsExtension: false);
                }
                finally
                {
                    // Always rolled back, even after a successful capture: the isolation only has
                    // to last for the capture itself.
                    transaction.RollBack();
                }
            }
            finally
            {
                // Before the group ends: an isolation still active after the rollback
                // is ended here, while a transaction can still be opened.
                if (view.IsTemporaryHideIsolateActive())
                {
                    using var end = new Transaction(document, "Galvoto: end isolate for drawn lines");
                    end.Start();
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    end.Commit();
                }

                // Rolled back only while still Started; a group already ended elsewhere keeps its
                // status and is not rolled back a second time.
                var status = group.GetStatus() == TransactionStatus.Started
                    ? group.RollBack()
                    : group.GetStatus();
                outer.RolledBack(status);
                // A failed rollback is logged but does not discard the capture, which is still
                // returned.
                if (status != TransactionStatus.RolledBack)
                {
                    Logger.Warn($"IsolatedDrawnViewBody: {purpose}: the isolation did not roll back (status: {status}).");
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Cancellation propagates rather than falling back to the whole view.
            throw;
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.Warn($"IsolatedDrawnViewBody: {purpose}: could not export with the elements isolated, " +
                        $"exporting the whole view instead. {e.GetType().Name}: {e.Message}");
            // Every other failure, including one during the isolate or the rollback, gives null,
            // and any capture already made is dropped.
            return null;
        }

        // The count is the elements that produced segments, which can be fewer than were isolated;
        // a null capture counts as zero.
        Logger.Info($"IsolatedDrawnViewBody: {purpose}: {capture?.SegmentsByElementId.Count ?? 0} of " +
                    $"{elementIds.Count} element(s) exported isolated ({stopwatch.ElapsedMilliseconds} ms).");
        return capture;
    }
}
