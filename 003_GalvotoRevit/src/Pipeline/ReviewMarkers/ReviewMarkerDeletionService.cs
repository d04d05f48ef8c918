using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline.ReviewMarkers
{
    /// <summary>Deletes owned review marker lines of a view. Needs an open transaction.</summary>
    internal static class ReviewMarkerDeletionService
    {
        /// <summary>Deletes the view's marker lines that name any of the given hosts; returns how many.</summary>
        public static int DeleteMarkersForHosts(Document document, View view, IReadOnlyCollection<ElementKey> hostIds)
        {
            if (hostIds.Count == 0)
            {
                return 0;
            }
            HashSet<ElementKey> hosts = new(hostIds);
            long viewId = view.Id.GetIdValue();
            List<ElementId> toDelete = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(CurveElement))
                .Where(element =>
                {
                    ReviewMarkerOwnership? ownership = ReviewMarkerOwnershipStore.TryRead(element);
                    return ownership != null && ownership.ViewId == viewId && ownership.HostElementIds.Any(hosts.Contains);
                })
                .Select(element => element.Id)
                .ToList();
            if (toDelete.Count > 0)
            {
                document.Delete(toDelete);
            }
            return toDelete.Count;
        }

        /// <summary>Deletes the given marker lines that still exist and are owned markers of the view; returns how many.</summary>
        public static int DeleteMarkers(Document document, View view, IEnumerable<long> markerElementIds)
        {
            long viewId = view.Id.GetIdValue();
            List<ElementId> toDelete = new();
            foreach (long id in markerElementIds.Distinct())
            {
                Element? element = document.GetElement(new ElementId(id));
                if (element is CurveElement && ReviewMarkerOwnershipStore.TryRead(element)?.ViewId == viewId)
                {
                    toDelete.Add(element.Id);
                }
            }
            if (toDelete.Count > 0)
            {
                document.Delete(toDelete);
            }
            return toDelete.Count;
        }
    }
}
