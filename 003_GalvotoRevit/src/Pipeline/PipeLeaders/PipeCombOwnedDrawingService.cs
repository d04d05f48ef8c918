using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline.PipeLeaders
{
    /// <summary>
    /// Deletes the comb drawings in a view whose stored ownership names this
    /// view and any of the given host elements.
    /// </summary>
    internal static class PipeCombOwnedDrawingService
    {
        public static IReadOnlyList<long> DeleteOwnedDrawings(
            Document doc,
            View view,
            IReadOnlyCollection<ElementKey> eligibleHostIds)
        {
            // With no eligible hosts nothing can match, so no element is read or deleted.
            if (eligibleHostIds.Count == 0)
            {
                return System.Array.Empty<long>();
            }
            // Must match the value the writer stored: drawings are owned by
            // id value.
            long viewId = view.Id.GetIdValue();
            HashSet<ElementKey> hostIds = new(eligibleHostIds);
            List<ElementId> toDelete = new();
            // Only view-owned detail curves and text notes are candidates, the same kinds the
            // writer creates.
            foreach (Element element in new FilteredElementCollector(
                doc,
                view.Id)
                .WhereElementIsNotElementType()
                .Where(element => element is
                DetailCurve or TextNote))
            {
                PipeCombDrawingOwnership ownership
                    = PipeCombDrawingOwnershipStore.TryRead(element);
                // One eligible host is enough. A drawing that also names other hosts is deleted as
                // well.
                if (ownership != null
                    && ownership.ViewId == viewId
                    && ownership.HostElementIds.Any(
                        hostIds.Contains))
                {
                    toDelete.Add(element.Id);
                }
            }
            if (toDelete.Count == 0)
            {
                return System.Array.Empty<long>();
            }
            // Deletion needs an open transaction.
            doc.Delete(toDelete);
            // These are the ids that were requested for deletion, captured before it.
            return toDelete.Select(
                id => id.GetIdValue()).ToArray();
        }
    }
}
