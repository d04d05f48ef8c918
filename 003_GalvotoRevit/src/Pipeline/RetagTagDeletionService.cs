/*
 * Bridges the deletion planner and the Revit document. CollectViewTagMemberships reads every
 * IndependentTag in a view along with the keys of the elements it tags, and DeleteTags removes a
 * list of tag ids inside a single transaction. Host keys come from the tag's reference list first:
 * a linked key when both the link instance and linked ids are valid, otherwise a host key. When
 * that path throws or yields nothing, the keys fall back to the tag's local element ids.
 */
using Autodesk.Revit.DB;
using Galvoto.Revit.Runtime;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline;

internal static class RetagTagDeletionService
{
    public static IReadOnlyList<TagHostMembership> CollectViewTagMemberships(Document doc, View view)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));
        if (view is null)
            throw new ArgumentNullException(nameof(view));

        var memberships = new List<TagHostMembership>();
        // Passing view.Id to the collector limits the search to tags in that view, not the whole
        // document.
        var tags = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>();

        foreach (var tag in tags)
        {
            // Tags whose hosts cannot be resolved, or whose host list is empty, are left out. They
            // can therefore never be selected for deletion.
            if (!TryGetAllTaggedHostKeys(tag, out var hostIds))
                continue;
            if (hostIds.Count == 0)
                continue;
            memberships.Add(new TagHostMembership(tag.Id.GetIdValue(), hostIds));
        }

        return memberships;
    }

    public static int DeleteTags(Document doc, IReadOnlyList<long> tagElementIds)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));
        if (tagElementIds is null)
            throw new ArgumentNullException(nameof(tagElementIds));
        if (tagElementIds.Count == 0)
            return 0;

        // Ids that no longer resolve to a valid element, or that resolve to something other than
        // an IndependentTag, are silently dropped. The returned count covers only the ids that
        // were actually deleted.
        var validIds = new List<ElementId>(tagElementIds.Count);
        foreach (var id in tagElementIds)
        {
            var elementId = id.CreateElementId();
            if (RevitApiObjectGuard.TryGetValidElement(doc, elementId, out var element) && element is IndependentTag)
                validIds.Add(elementId);
        }

        if (validIds.Count == 0)
            return 0;

        using var transaction = new Transaction(doc, "Galvoto: Delete Tags for Retag");
        transaction.Start();
        try
        {
            doc.Delete(validIds);
            var commitStatus = transaction.Commit();
            // Commit can return a status other than Committed without throwing. That status is
            // turned into an exception so the catch below reports it the same way as a Delete
            // failure.
            if (commitStatus != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(
                    $"Retag delete transaction was not committed by Revit. Status: {commitStatus}.");
            }
        }
        catch (Exception ex)
        {
            // Rollback is attempted only while the transaction is still Started. After a failed
            // commit the status has already moved on, so only the wrapping exception is thrown.
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();

            throw new InvalidOperationException(
                $"Retag could not delete {validIds.Count} existing tag(s). {ex.Message}",
                ex);
        }

        return validIds.Count;
    }

    /// <summary>
    /// Any exception raised while reading tagged references is swallowed. The local-id fallback is
    /// then tried instead.
    /// </summary>
    private static bool TryGetAllTaggedHostKeys(IndependentTag tag, out IReadOnlyList<ElementKey> keys)
    {
        try
        {
            var linkedKeys = new List<ElementKey>();

            foreach (var link in tag.GetTaggedElementIds())
            {
                var linkInstanceId = link.LinkInstanceId;
                var linkedElementId = link.LinkedElementId;
                var hostElementId = link.HostElementId;

                // A reference with neither valid link ids nor a valid host id adds no key.
                if (linkInstanceId != ElementId.InvalidElementId &&
                    linkedElementId != ElementId.InvalidElementId)
                {
                    linkedKeys.Add(ElementKey.Linked(
                        linkInstanceId.GetIdValue(),
                        linkedElementId.GetIdValue()));
                    continue;
                }

                if (hostElementId != ElementId.InvalidElementId)
                    linkedKeys.Add(ElementKey.Host(hostElementId.GetIdValue()));
            }

            if (linkedKeys.Count > 0)
            {
                keys = linkedKeys;
                return true;
            }
        }
        catch (Exception)
        {
        }

        return TryGetAllTaggedHostElementIds(tag, out keys);
    }

    /// <summary>
    /// Returns false with an empty list when the local ids are null or empty, or when reading them
    /// throws.
    /// </summary>
    internal static bool TryGetAllTaggedHostElementIds(IndependentTag tag, out IReadOnlyList<ElementKey> hostElementIds)
    {
        hostElementIds = Array.Empty<ElementKey>();

        try
        {
            var localIds = tag.GetTaggedLocalElementIdsCompat();
            if (localIds is null || localIds.Count == 0)
                return false;

            hostElementIds = localIds.Select(id => ElementKey.Host(id.GetIdValue())).ToList();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
