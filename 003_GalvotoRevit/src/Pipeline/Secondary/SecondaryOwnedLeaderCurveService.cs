/*
 * Lists the curve elements in a view that carry secondary leader ownership, and later deletes a
 * planned set of them. Deletion looks up each planned id again in the current document. It then
 * asks SecondaryOwnedCurveSelection whether the element's kind, its ownership, the view id and the
 * re-tagged hosts allow deleting it. Ids collected earlier whose elements are gone, or that no
 * longer qualify, are skipped rather than breaking the delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Revit.Pipeline.Secondary
{
    /// <summary>
    /// Finds and deletes the secondary leader detail curves whose stored ownership names a view and a host.
    /// </summary>
    internal static class SecondaryOwnedLeaderCurveService
    {
        public static IReadOnlyList<OwnedSecondaryLeaderCurve> CollectOwnedCurvesInView(Document doc, View view)
        {
            List<OwnedSecondaryLeaderCurve> owned = new();
            foreach (Element element in new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)))
            {
                // Curve elements without readable ownership are left out.
                SecondaryLeaderOwnershipMetadata ownership = SecondaryLeaderOwnershipStore.TryRead(element);
                if (ownership != null)
                {
                    owned.Add(new OwnedSecondaryLeaderCurve(element.Id.GetIdValue(), ownership));
                }
            }
            return owned;
        }

        /// <summary>
        /// Deletes the planned curves that are still detail curves owned by a re-tagged host in this view, in its own
        /// transaction; returns how many were deleted.
        /// </summary>
        public static int DeleteOwnedCurves(
            Document doc,
            IReadOnlyList<long> plannedCurveElementIds,
            long viewId,
            IReadOnlyCollection<ElementKey> retaggedHostIds)
        {
            // With nothing planned, no transaction is opened.
            if (plannedCurveElementIds.Count == 0)
            {
                return 0;
            }
            HashSet<ElementKey> hostSet = new(retaggedHostIds);
            // Duplicate ids are removed first, so no element is requested for deletion twice and
            // the returned count stays accurate.
            List<ElementId> toDelete = plannedCurveElementIds
                .Distinct()
                .Select(id => doc.GetElement(id.CreateElementId()))
                .Where(element => element != null && SecondaryOwnedCurveSelection.MayDeleteOwnedCurve(
                    element is DetailCurve,
                    SecondaryLeaderOwnershipStore.TryRead(element),
                    viewId,
                    hostSet))
                .Select(element => element.Id)
                .ToList();
            // When nothing qualifies, the document is not touched.
            if (toDelete.Count == 0)
            {
                return 0;
            }

            using Transaction transaction = new(doc, "Galvoto: Delete Owned Leader Curves for Retag");
            transaction.Start();
            try
            {
                doc.Delete(toDelete);
                TransactionStatus commitStatus = transaction.Commit();
                // A commit that does not reach Committed is raised as an error. The catch block
                // below rolls back any transaction still started and rethrows.
                if (commitStatus != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        $"Owned leader curve delete transaction was not committed. Status: {commitStatus}.");
                }
            }
            catch
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                throw;
            }
            // The count covers the requested curves only, not any elements Revit removes along
            // with them.
            return toDelete.Count;
        }
    }
}
