/*
 * Queues requests from the review panel and runs them later on the Revit API thread through an
 * ExternalEvent. Each request either moves to a tagged element or deletes review marker lines. The
 * public navigator adds each request to the nested handler's locked list and then raises the
 * event; if Revit neither accepts the raise nor leaves it pending, the request is taken back out
 * and the caller is told at once. When Revit calls Execute, the handler drains the whole list in
 * order, checks the active document and the stored review view, then selects and zooms, or deletes
 * inside a transaction. Results go back through each request's own callback, on the WPF dispatcher
 * thread when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Review;
using Galvoto.Compute.Elements;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ReviewMarkers;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry.TagAftercare;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// One handler and one ExternalEvent are created together per instance, so every request raised
/// here shares the same review source and the same recorded uniqueId maps.
/// </summary>
public sealed class TaggingReviewExternalEventNavigator : ITaggingReviewNavigator, IDisposable
{
    /// <summary>
    /// Owns the pending-request list. That list is written from the caller's thread by Enqueue and
    /// Remove, and drained on the Revit API thread by Execute.
    /// </summary>
    private readonly TaggingReviewNavigationHandler _handler;
    private readonly ExternalEvent _externalEvent;
    /// <summary>
    /// Set once by Dispose and never cleared; both Request methods check it before touching the
    /// disposed ExternalEvent.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// The source and the element uniqueId map are required. The link-instance map is optional.
    /// </summary>
    public TaggingReviewExternalEventNavigator(
        TaggingReviewSource source,
        IReadOnlyDictionary<ElementKey, string> elementUniqueIds,
        IReadOnlyDictionary<long, string>? linkInstanceUniqueIds = null)
    {
        if (source == null)
            throw new System.ArgumentNullException(nameof(source));
        if (elementUniqueIds == null)
            throw new System.ArgumentNullException(nameof(elementUniqueIds));

        // A missing link map becomes an empty one. Every linked key then fails the link-instance
        // uniqueId lookup in IsRecordedElement and is skipped during navigation.
        var linkInstanceUniqueIdSnapshot = linkInstanceUniqueIds ?? new Dictionary<long, string>();

        // ExternalEvent executes asynchronously on the Revit API thread, after the
        // originating modeless button command has already returned. Capturing the live
        // UIDocument there creates stale COM reads and COMException 2147417857.
        _handler = new TaggingReviewNavigationHandler(source, elementUniqueIds, linkInstanceUniqueIdSnapshot);
        // The event is bound to this one handler; each Raise asks Revit to call the handler's
        // Execute later, on its own API thread.
        _externalEvent = ExternalEvent.Create(_handler);
    }

    /// <summary>
    /// Returning true means only that the request was queued. The navigation outcome arrives later
    /// through reportStatus. On rejection, reportStatus is called at once on the caller's thread.
    /// </summary>
    public bool RequestNavigateTo(TaggingReviewNavigationTarget target, System.Action<string> reportStatus)
    {
        if (reportStatus == null)
            throw new System.ArgumentNullException(nameof(reportStatus));

        // After Dispose the ExternalEvent is gone, so the request is refused here with a message
        // instead of being raised.
        if (_isDisposed)
        {
            reportStatus(
                "NavigateToReviewItem: review window is closing. Open the panel again before navigating.");
            return false;
        }

        // The callback travels inside the request so the handler can report back after this method
        // has returned.
        var request = ReviewExternalEventRequest.Navigate(target, reportStatus);
        if (TryQueue(request, out var raiseResult))
            return true;

        reportStatus(BuildRejectedMessage("NavigateToReviewItem", raiseResult));
        return false;
    }

    /// <summary>
    /// Same contract as RequestNavigateTo, but results come back as ReviewResolvedStateResult. An
    /// empty id list is still queued and reports "removed 0 of 0".
    /// </summary>
    public bool RequestResolve(IReadOnlyList<long> markerElementIds, System.Action<ReviewResolvedStateResult> reportStatus)
    {
        if (reportStatus == null)
            throw new System.ArgumentNullException(nameof(reportStatus));
        if (markerElementIds == null)
            throw new System.ArgumentNullException(nameof(markerElementIds));

        if (_isDisposed)
        {
            reportStatus(ReviewResolvedStateResult.Failure(
                "ResolveReviewItems: review window is closing. Open the panel again before resolving review items."));
            return false;
        }

        var request = ReviewExternalEventRequest.Resolve(markerElementIds, reportStatus);
        if (TryQueue(request, out var raiseResult))
            return true;

        reportStatus(ReviewResolvedStateResult.Failure(
            BuildRejectedMessage("ResolveReviewItems", raiseResult)));
        return false;
    }

    /// <summary>
    /// Enqueue comes before Raise so the request is already in the list whenever the handler drains
    /// it. On failure the request is removed again so it cannot run on some later raise.
    /// </summary>
    private bool TryQueue(ReviewExternalEventRequest request, out ExternalEventRequest raiseResult)
    {
        _handler.Enqueue(request);
        try
        {
            raiseResult = _externalEvent.Raise();
        }
        catch (System.Exception ex)
        {
            // A throwing Raise is logged and treated as Denied, so the caller gets the normal
            // rejected-message path instead of an exception.
            Galvoto.Compute.Logging.Trail.Fail("TaggingReview.ExternalEvent.Raise", ex);
            raiseResult = ExternalEventRequest.Denied;
        }

        // Pending counts as queued: an earlier raise that has not run yet will drain this request
        // too, because Execute takes everything in the list.
        if (raiseResult is ExternalEventRequest.Accepted or ExternalEventRequest.Pending)
            return true;

        // Removal uses reference equality, so only this exact request object is dropped. Another
        // request with equal record values that is still pending stays in the list.
        _handler.Remove(request);
        return false;
    }

    private static string BuildRejectedMessage(
        string operationName,
        ExternalEventRequest raiseResult)
    {
        // For example, a denied raise yields "NavigateToReviewItem: Revit did not accept the
        // request. ExternalEvent returned Denied. …".
        return $"{operationName}: Revit did not accept the request. ExternalEvent returned {raiseResult}. Try again when Revit is idle.";
    }

    /// <summary>
    /// Calling this twice does nothing the second time. Requests already in the handler's list are
    /// not cleared.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _externalEvent.Dispose();
    }

    /// <summary>
    /// Runs on the Revit API thread when the event fires. It holds the review context captured at
    /// construction and the locked queue of requests waiting for the next Execute.
    /// </summary>
    private sealed class TaggingReviewNavigationHandler : IExternalEventHandler
    {
        private const string NavigateOperationName = "NavigateToReviewItem";
        private const string ResolveOperationName = "ResolveReviewItems";

        /// <summary>
        /// These three fields are set only by the constructor and are read by every queued request.
        /// </summary>
        private TaggingReviewSource _source;
        private IReadOnlyDictionary<ElementKey, string> _elementUniqueIds;
        private IReadOnlyDictionary<long, string> _linkInstanceUniqueIds;
        private readonly object _pendingRequestsLock = new();
        /// <summary>
        /// Every access goes through _pendingRequestsLock: Enqueue, Remove and TakePendingRequests.
        /// </summary>
        private readonly List<ReviewExternalEventRequest> _pendingRequests = new();

        public TaggingReviewNavigationHandler(
            TaggingReviewSource source,
            IReadOnlyDictionary<ElementKey, string> elementUniqueIds,
            IReadOnlyDictionary<long, string> linkInstanceUniqueIds)
        {
            _source = source;
            _elementUniqueIds = elementUniqueIds;
            _linkInstanceUniqueIds = linkInstanceUniqueIds;
        }

        public void Enqueue(ReviewExternalEventRequest request)
        {
            lock (_pendingRequestsLock)
            {
                _pendingRequests.Add(request);
            }
        }

        public void Remove(ReviewExternalEventRequest request)
        {
            lock (_pendingRequestsLock)
            {
                _pendingRequests.RemoveAll(pending => ReferenceEquals(pending, request));
            }
        }

        /// <summary>
        /// The queue is snapshotted first and the requests run outside the lock. A request enqueued
        /// while these run waits for the next raise instead of changing the list being iterated.
        /// </summary>
        public void Execute(UIApplication app)
        {
            foreach (var request in TakePendingRequests())
                ExecuteRequest(app, request);
        }

        /// <summary>
        /// The first delegate does the work and reports its result. The second receives a user
        /// message on failure and routes it to the callback type that matches the request's Kind,
        /// so a resolve caller always gets a ReviewResolvedStateResult.
        /// </summary>
        private void ExecuteRequest(UIApplication app, ReviewExternalEventRequest request)
        {
            SafeCallback.Run(
                "TaggingReview.ExternalEvent",
                () =>
                {
                    // The factory methods set NavigationTarget and ReportStatus only for Navigate,
                    // and MarkerElementIds and ReportResolvedStatus only for Resolve, which is
                    // what the null-forgiving operators rely on.
                    if (request.Kind == ReviewExternalEventRequestKind.Navigate)
                    {
                        var navigationResult = NavigateToReviewTarget(app, _source, _elementUniqueIds, _linkInstanceUniqueIds, request.NavigationTarget!);
                        ReportStatus(request.ReportStatus!, navigationResult);
                    }
                    else
                    {
                        var resolveResult = ResolveReviewItems(app, _source, request.MarkerElementIds!);
                        ReportResolvedStatus(request.ReportResolvedStatus!, resolveResult);
                    }
                },
                userMessage =>
                {
                    if (request.Kind == ReviewExternalEventRequestKind.Navigate)
                    {
                        ReportStatus(request.ReportStatus!, userMessage);
                    }
                    else
                    {
                        ReportResolvedStatus(
                            request.ReportResolvedStatus!,
                            ReviewResolvedStateResult.Failure(userMessage));
                    }
                });
        }

        public string GetName()
        {
            return "Galvoto Tagging Review Navigation";
        }

        /// <summary>
        /// Copying and clearing under one lock hands each queued request to exactly one Execute
        /// call, even when several raises were accepted.
        /// </summary>
        private List<ReviewExternalEventRequest> TakePendingRequests()
        {
            lock (_pendingRequestsLock)
            {
                var requests = _pendingRequests.ToList();
                _pendingRequests.Clear();
                return requests;
            }
        }

        /// <summary>
        /// Checks run in this order: an active document, that it is the review's document, that the
        /// stored view is valid, and that it is the active view. Only then are markers deleted in
        /// one transaction. Unlike navigation, this path does not switch views; it refuses instead.
        /// </summary>
        private static ReviewResolvedStateResult ResolveReviewItems(
            UIApplication app,
            TaggingReviewSource source,
            IReadOnlyList<long> markerElementIds)
        {
            var uiDocument = app.ActiveUIDocument;
            if (!RevitApiObjectGuard.TryGetValidDocument(uiDocument, out var document))
            {
                return ReviewResolvedStateResult.Failure(
                    "ResolveReviewItems: no active Revit document. Open a document before resolving review items.");
            }

            if (!TryValidateReviewDocument(document, source, ResolveOperationName, out var validationError))
                return ReviewResolvedStateResult.Failure(validationError);

            if (!TryGetSessionSourceView(document, source, ResolveOperationName, out var sourceView, out var sourceViewError))
                return ReviewResolvedStateResult.Failure(sourceViewError);

            // A null ActiveView compares unequal to the view's Id, so it also lands in this
            // failure.
            if (uiDocument.ActiveView?.Id != sourceView!.Id)
            {
                return ReviewResolvedStateResult.Failure(
                    $"{ResolveOperationName}: switch to the review view '{sourceView.Name}' before marking items resolved.");
            }

            // The suppression scope lasts until the method returns. Locals declared with using are
            // disposed in reverse order, so it is still active while the transaction is disposed.
            using var _ = TagAftercareWatch.SuppressSelfWrites();
            using var transaction = new Transaction(document, "Resolve Review Items");
            try
            {
                // If Start returns anything but Started, nothing has been deleted and the method
                // fails without committing.
                var startStatus = transaction.Start();
                if (startStatus != TransactionStatus.Started)
                {
                    return ReviewResolvedStateResult.Failure(
                        $"{ResolveOperationName}: transaction did not start (status={startStatus}). " +
                        "Review lines were not removed.");
                }

                // The deleted count can be lower than the number of requested ids. The success
                // message reports both, for example "removed 2 of 3 review line(s)".
                var deletedCount = ReviewMarkerDeletionService.DeleteMarkers(document, sourceView!, markerElementIds);
                var commitStatus = transaction.Commit();
                // A failed commit is followed by a rollback attempt, and both statuses go into the
                // message.
                if (commitStatus != TransactionStatus.Committed)
                {
                    var rollbackStatus = TryRollbackTransaction(transaction);
                    return ReviewResolvedStateResult.Failure(
                        $"{ResolveOperationName}: transaction was not committed " +
                        $"(commitStatus={commitStatus}, rollbackStatus={rollbackStatus}). " +
                        $"Review lines were not removed.");
                }

                return ReviewResolvedStateResult.Success(
                    $"{ResolveOperationName}: removed {deletedCount} of {markerElementIds.Count} review line(s).");
            }
            catch (System.Exception ex)
            {
                // Covers exceptions from Start, DeleteMarkers or Commit. The rollback helper
                // itself never throws, so this path always returns a Failure.
                var rollbackStatus = TryRollbackTransaction(transaction);
                return ReviewResolvedStateResult.Failure(
                    $"{ResolveOperationName}: failed to remove review lines. " +
                    $"rollbackStatus={rollbackStatus}. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Best-effort rollback that never throws. It leaves an already Committed or RolledBack
        /// transaction alone and otherwise calls RollBack. If RollBack throws, it reports the
        /// current status, and if even GetStatus throws, it reports Error.
        /// </summary>
        private static TransactionStatus TryRollbackTransaction(Transaction transaction)
        {
            try
            {
                var status = transaction.GetStatus();
                if (status is TransactionStatus.Committed or TransactionStatus.RolledBack)
                    return status;

                return transaction.RollBack();
            }
            catch
            {
                try
                {
                    return transaction.GetStatus();
                }
                catch
                {
                    return TransactionStatus.Error;
                }
            }
        }

        /// <summary>
        /// Returns a user-facing status string for every outcome and never throws from its own
        /// checks. It validates the document, activates the stored view, gathers the recorded
        /// elements, then selects and zooms.
        /// </summary>
        private static string NavigateToReviewTarget(
            UIApplication app,
            TaggingReviewSource source,
            IReadOnlyDictionary<ElementKey, string> elementUniqueIds,
            IReadOnlyDictionary<long, string> linkInstanceUniqueIds,
            TaggingReviewNavigationTarget target)
        {
            var uiDocument = app.ActiveUIDocument;
            if (!RevitApiObjectGuard.TryGetValidDocument(uiDocument, out var document))
            {
                return
                    "NavigateToReviewItem: no active Revit document. Open a document before navigating review items.";
            }

            if (!TryValidateReviewDocument(document, source, NavigateOperationName, out var validationError))
                return validationError;

            // This can switch the active view. It fails when the change has not taken effect yet,
            // and the caller is asked to retry.
            if (!TryActivateSessionSourceView(
                    uiDocument,
                    source,
                    NavigateOperationName,
                    out var sourceView,
                    out var sourceViewError))
            {
                return sourceViewError;
            }

            var (existingHostIds, existingLinkedKeys, linkedReferences) =
                GetExistingNavigationTargets(document, elementUniqueIds, linkInstanceUniqueIds, target);
            // The count is zero only when no candidate key passed IsRecordedElement: the host, its
            // tags and its related elements are all gone or were never recorded.
            if (existingHostIds.Count + linkedReferences.Count == 0)
            {
                return
                    $"{NavigateOperationName}: no matching Revit elements found for element {target.HostElementId}. It was deleted, or the run that found it was never saved.";
            }

            int selectedCount;
            bool zoomed;
            // Linked elements have no ElementId in the host document, so selection goes through
            // references. Host elements are turned into references too, so both kinds go into one
            // SetReferences call.
            if (linkedReferences.Count > 0)
            {
                var selectableReferences = new List<Reference>(existingHostIds.Count + linkedReferences.Count);
                foreach (var hostElementId in existingHostIds)
                {
                    var hostElement = document.GetElement(hostElementId);
                    if (hostElement != null)
                        selectableReferences.Add(new Reference(hostElement));
                }

                selectableReferences.AddRange(linkedReferences);
                selectedCount = selectableReferences.Count;
                if (selectableReferences.Count > 0)
                    uiDocument.Selection.SetReferences(selectableReferences);
                // Frames host and linked bounding boxes together in the review view. If no box is
                // found, ShowElements is tried on the host elements alone.
                zoomed = ZoomToElements(uiDocument, document, sourceView!, existingHostIds, existingLinkedKeys);
                if (!zoomed && existingHostIds.Count > 0)
                {
                    uiDocument.ShowElements(existingHostIds);
                    zoomed = true;
                }
            }
            else
            {
                // Host-only path: ShowElements is used directly and its result is counted as
                // zoomed.
                selectedCount = existingHostIds.Count;
                uiDocument.Selection.SetElementIds(existingHostIds);
                uiDocument.ShowElements(existingHostIds);
                zoomed = true;
            }

            if (selectedCount == 0 && !zoomed)
            {
                return
                    $"{NavigateOperationName}: could not select or zoom to element {target.HostElementId} in the active view.";
            }

            if (selectedCount == 0 && zoomed)
            {
                return
                    $"{NavigateOperationName}: zoomed to linked element {target.HostElementId} (linked element selection requires Revit 2023 or newer).";
            }

            // Selection succeeded but framing did not, so the success text gets a note appended.
            if (!zoomed)
                return $"{BuildSuccessMessage(target, selectedCount)} Could not zoom to its bounds in the active view.";

            return BuildSuccessMessage(target, selectedCount);
        }

        /// <summary>
        /// Three checks in order: the active document is valid, the review's document is still
        /// open, and both are the same document. The failure text names the operation.
        /// </summary>
        private static bool TryValidateReviewDocument(
            Document currentDocument,
            TaggingReviewSource source,
            string operationName,
            out string failureMessage)
        {
            failureMessage = string.Empty;

            if (!RevitApiObjectGuard.IsValid(currentDocument))
            {
                failureMessage =
                    $"{operationName}: the active Revit document is no longer valid. Re-open the project and run Auto Tag again.";
                return false;
            }

            if (!RevitApiObjectGuard.IsValid(source.Document))
            {
                failureMessage =
                    $"{operationName}: the document this review belongs to was closed. Open it and click Review Tags again.";
                return false;
            }

            if (!RevitApiObjectGuard.IsSameDocument(currentDocument, source.Document))
            {
                // The review document's Title is included so the user knows which document to
                // switch back to.
                failureMessage =
                    $"{operationName}: this review belongs to document '{source.Document.Title}'. " +
                    $"Switch back to that document before using the review panel.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the stored view and returns at once if it is already active. Otherwise it
        /// requests a view change and checks again; if the switch has not shown up in ActiveView
        /// yet, it fails and asks for a retry, which then takes the early-return path once the view
        /// is active.
        /// </summary>
        private static bool TryActivateSessionSourceView(
            UIDocument uiDocument,
            TaggingReviewSource source,
            string operationName,
            out View? sourceView,
            out string failureMessage)
        {
            sourceView = null;
            failureMessage = string.Empty;

            if (!TryGetSessionSourceView(uiDocument.Document, source, operationName, out var resolvedSourceView, out failureMessage))
                return false;

            if (uiDocument.ActiveView?.Id == resolvedSourceView!.Id)
            {
                sourceView = resolvedSourceView;
                return true;
            }

            try
            {
                uiDocument.RequestViewChange(resolvedSourceView);
            }
            catch (System.Exception ex)
            {
                failureMessage =
                    $"{operationName}: failed to switch to review source view '{resolvedSourceView.Name}'. " +
                    $"Revit rejected the view change. Error: {ex.Message}";
                return false;
            }

            if (uiDocument.ActiveView?.Id != resolvedSourceView.Id)
            {
                failureMessage =
                    $"{operationName}: Revit accepted the request to switch to review view '{resolvedSourceView.Name}', but the view is not active yet. Try the action again once Revit finishes the view change.";
                return false;
            }

            sourceView = resolvedSourceView;
            return true;
        }

        /// <summary>
        /// Turns the stored numeric ViewId back into an ElementId and rejects anything that cannot
        /// serve as an editable model view. The checks run in order: missing or invalid, sheet,
        /// template, internal.
        /// </summary>
        private static bool TryGetSessionSourceView(
            Document document,
            TaggingReviewSource source,
            string operationName,
            out View? sourceView,
            out string failureMessage)
        {
            sourceView = null;
            failureMessage = string.Empty;

            var sourceViewId = RevitApiCompatibilityExtensions.CreateElementId(source.ViewId);
            if (!RevitApiObjectGuard.TryGetValidElement<View>(document, sourceViewId, out var resolvedSourceView))
            {
                failureMessage =
                    $"{operationName}: the review source view no longer exists in this document. Re-run Auto Tag to refresh the review.";
                return false;
            }

            if (resolvedSourceView is ViewSheet)
            {
                failureMessage =
                    $"{operationName}: the stored review source view is a sheet, which is not a valid edit target. " +
                    "Re-run Auto Tag from a supported model view.";
                return false;
            }

            if (resolvedSourceView.IsTemplate)
            {
                failureMessage =
                    $"{operationName}: the stored review source view is a view template, not an editable model view. " +
                    "Re-run Auto Tag from a supported model view.";
                return false;
            }

            if (resolvedSourceView.ViewType == ViewType.Internal)
            {
                failureMessage =
                    $"{operationName}: the stored review source view is an internal Revit view and cannot be activated.";
                return false;
            }

            sourceView = resolvedSourceView;
            return true;
        }

        /// <summary>
        /// Builds an ordered, deduplicated candidate list: host, tag, leadered tags, intersected
        /// tags, then related elements. Each recorded match is split into host ids or linked keys.
        /// Linked keys and their references are added together, so they stay index-aligned.
        /// </summary>
        private static (List<ElementId> HostElementIds, List<ElementKey> LinkedKeys, List<Reference> LinkedReferences)
            GetExistingNavigationTargets(
                Document document,
                IReadOnlyDictionary<ElementKey, string> elementUniqueIds,
                IReadOnlyDictionary<long, string> linkInstanceUniqueIds,
                TaggingReviewNavigationTarget target)
        {
            // Host elements are shown by id; linked elements are selected through link references.
            var candidateKeys = new List<ElementKey> { target.HostElementId };
            // The tag and leadered-tag ids are plain numbers and are wrapped as host keys;
            // intersected and related ids are already ElementKeys and may be linked.
            if (target.TagElementId.HasValue)
                candidateKeys.Add(ElementKey.Host(target.TagElementId.Value));
            candidateKeys.AddRange(target.ResolvedLeaderedTagElementIds.Select(ElementKey.Host));
            candidateKeys.AddRange(target.ResolvedIntersectedTagElementIds);
            candidateKeys.AddRange(target.ResolvedRelatedElementIds);

            var hostElementIds = new List<ElementId>();
            var linkedKeys = new List<ElementKey>();
            var linkedReferences = new List<Reference>();
            var seenKeys = new HashSet<ElementKey>();
            foreach (var key in candidateKeys)
            {
                // seenKeys.Add returns false for a repeat, so an id that appears as both tag and
                // leadered tag is processed once.
                if (!key.IsValid || !seenKeys.Add(key))
                    continue;

                if (IsRecordedElement(
                        document,
                        elementUniqueIds,
                        linkInstanceUniqueIds,
                        key,
                        out var element,
                        out var linkInstance))
                {
                    if (linkInstance == null)
                    {
                        hostElementIds.Add(element!.Id);
                    }
                    else
                    {
                        linkedKeys.Add(key);
                        // The element's reference lives in the link document; CreateLinkReference
                        // converts it through the link instance so the host selection can address
                        // it.
                        linkedReferences.Add(new Reference(element!).CreateLinkReference(linkInstance));
                    }
                }
            }

            return (hostElementIds, linkedKeys, linkedReferences);
        }

        /// <summary>
        /// An element counts only if its key was recorded, it still resolves, and its UniqueId
        /// equals the recorded one. An id now held by a different element is therefore rejected.
        /// Linked keys must also match the recorded UniqueId of their link instance.
        /// </summary>
        private static bool IsRecordedElement(
            Document document,
            IReadOnlyDictionary<ElementKey, string> elementUniqueIds,
            IReadOnlyDictionary<long, string> linkInstanceUniqueIds,
            ElementKey key,
            out Element? element,
            out RevitLinkInstance? linkInstance)
        {
            element = null;
            linkInstance = null;

            if (!elementUniqueIds.TryGetValue(key, out var expectedUniqueId) ||
                !RevitElementKeyResolver.TryResolveElement(document, key, out element, out linkInstance) ||
                element!.UniqueId != expectedUniqueId)
            {
                return false;
            }

            if (key.IsLinked)
            {
                if (linkInstance == null ||
                    !linkInstanceUniqueIds.TryGetValue(key.LinkInstanceId, out var expectedLinkInstanceUniqueId) ||
                    linkInstance.UniqueId != expectedLinkInstanceUniqueId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Needs an open UIView for the review view, otherwise it returns false. It unions the
        /// bounding boxes of every target into one box and zooms to it with padding.
        /// </summary>
        private static bool ZoomToElements(
            UIDocument uiDocument,
            Document document,
            View sourceView,
            IReadOnlyList<ElementId> hostElementIds,
            IReadOnlyList<ElementKey> linkedKeys)
        {
            var uiView = uiDocument.GetOpenUIViews()
                .FirstOrDefault(v => v.ViewId == sourceView.Id);
            if (uiView == null)
                return false;

            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            double maxZ = double.NegativeInfinity;
            bool foundAny = false;

            // Null boxes are skipped, and foundAny records whether any box contributed, so the
            // infinite starting bounds are never used.
            void Include(BoundingBoxXYZ? box)
            {
                if (box == null)
                    return;
                foundAny = true;
                minX = Math.Min(minX, box.Min.X);
                minY = Math.Min(minY, box.Min.Y);
                minZ = Math.Min(minZ, box.Min.Z);
                maxX = Math.Max(maxX, box.Max.X);
                maxY = Math.Max(maxY, box.Max.Y);
                maxZ = Math.Max(maxZ, box.Max.Z);
            }

            foreach (var elementId in hostElementIds)
            {
                var element = document.GetElement(elementId);
                if (element == null)
                    continue;
                // The box as seen in the review view is preferred, with the model-wide box as a
                // fallback.
                Include(element.get_BoundingBox(sourceView) ?? element.get_BoundingBox(null));
            }

            // Boxes for linked keys come from the resolver and are merged the same way.
            foreach (var linkedKey in linkedKeys)
                Include(RevitElementKeyResolver.TryResolveHostBoundingBox(document, sourceView, linkedKey));

            // With no box at all, false lets the caller fall back to ShowElements.
            if (!foundAny)
                return false;

            // Padding is half the larger of the X and Y spans, but at least 5. A 30 by 4 box gets
            // 15 on each side; a 2 by 2 box gets 5. Z is not padded.
            var pad = Math.Max(5.0, Math.Max(maxX - minX, maxY - minY) * 0.5);
            uiView.ZoomAndCenterRectangle(
                new XYZ(minX - pad, minY - pad, minZ),
                new XYZ(maxX + pad, maxY + pad, maxZ));
            return true;
        }

        /// <summary>
        /// Produces one of three forms: with tag counts when the target has leadered or intersected
        /// tags, with the tag id alone, or the host alone.
        /// </summary>
        private static string BuildSuccessMessage(TaggingReviewNavigationTarget target, int selectedElementCount)
        {
            if (target.TagElementId.HasValue &&
                (target.HasLeaderedTag || target.HasIntersectedTags))
            {
                return
                    $"{NavigateOperationName}: selected {selectedElementCount} element(s) for host {target.HostElementId}, " +
                    $"tag {target.TagElementId!.Value}, leaderedTag={target.ResolvedLeaderedTagElementIds.Count}, " +
                    $"intersectedTags={target.ResolvedIntersectedTagElementIds.Count}.";
            }

            if (target.TagElementId.HasValue)
            {
                return
                    $"{NavigateOperationName}: selected {selectedElementCount} element(s) for host {target.HostElementId} and tag {target.TagElementId!.Value}.";
            }

            return $"{NavigateOperationName}: selected host {target.HostElementId}.";
        }

        /// <summary>
        /// Runs the callback directly when there is no WPF application or the current thread
        /// already owns its dispatcher. Otherwise BeginInvoke queues it without blocking the Revit
        /// thread. Callback exceptions are contained on both paths so they never reach the handler.
        /// </summary>
        private static void ReportStatus(System.Action<string> reportStatus, string message)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                try
                {
                    reportStatus(message);
                }
                catch (System.Exception ex)
                {
                    SafeCallback.ContainWithoutDialog("TaggingReview.ReportStatus", ex);
                }
            }
            else
            {
                dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        reportStatus(message);
                    }
                    catch (System.Exception ex)
                    {
                        SafeCallback.ContainWithoutDialog("TaggingReview.ReportStatus", ex);
                    }
                }));
            }
        }

        /// <summary>
        /// Same dispatch and containment as ReportStatus, for resolve results.
        /// </summary>
        private static void ReportResolvedStatus(System.Action<ReviewResolvedStateResult> reportStatus, ReviewResolvedStateResult result)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                try
                {
                    reportStatus(result);
                }
                catch (System.Exception ex)
                {
                    SafeCallback.ContainWithoutDialog("TaggingReview.ReportResolvedStatus", ex);
                }
            }
            else
            {
                dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        reportStatus(result);
                    }
                    catch (System.Exception ex)
                    {
                        SafeCallback.ContainWithoutDialog("TaggingReview.ReportResolvedStatus", ex);
                    }
                }));
            }
        }
    }

    private enum ReviewExternalEventRequestKind
    {
        Navigate,
        Resolve
    }

    /// <summary>
    /// Each request has exactly one pair of payload and callback set, chosen by Kind. The factory
    /// methods are the only places in this class that construct it.
    /// </summary>
    private sealed record ReviewExternalEventRequest(
        ReviewExternalEventRequestKind Kind,
        TaggingReviewNavigationTarget? NavigationTarget,
        IReadOnlyList<long>? MarkerElementIds,
        System.Action<string>? ReportStatus,
        System.Action<ReviewResolvedStateResult>? ReportResolvedStatus)
    {
        public static ReviewExternalEventRequest Navigate(
            TaggingReviewNavigationTarget target,
            System.Action<string> reportStatus)
        {
            return new ReviewExternalEventRequest(
                ReviewExternalEventRequestKind.Navigate,
                target,
                null,
                reportStatus,
                null);
        }

        public static ReviewExternalEventRequest Resolve(
            IReadOnlyList<long> markerElementIds,
            System.Action<ReviewResolvedStateResult> reportStatus)
        {
            return new ReviewExternalEventRequest(
                ReviewExternalEventRequestKind.Resolve,
                null,
                markerElementIds,
                null,
                reportStatus);
        }
    }
}
