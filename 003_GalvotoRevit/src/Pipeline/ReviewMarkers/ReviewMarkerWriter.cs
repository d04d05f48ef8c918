using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.Pipeline.ReviewMarkers
{
    /// <summary>
    /// Draws each planned review marker as an owned detail line in the view. Needs an open transaction.
    /// </summary>
    internal static class ReviewMarkerWriter
    {
        /// <summary>Returns, per review entry id, the id of the marker line drawn for it.</summary>
        public static IReadOnlyDictionary<string, long> Draw(
            Document document,
            View view,
            IReadOnlyList<ReviewMarkerLine> lines,
            ViewCoordinateFrame? drawingFrame)
        {
            Dictionary<string, long> markerIds = new(System.StringComparer.Ordinal);
            long viewId = view.Id.GetIdValue();
            foreach (ReviewMarkerLine line in lines)
            {
                XYZ start = TagPositionWriter.ToRevitPoint(line.StartMm, drawingFrame);
                XYZ end = TagPositionWriter.ToRevitPoint(line.EndMm, drawingFrame);
                if (start.DistanceTo(end) < document.Application.ShortCurveTolerance)
                {
                    continue;
                }
                DetailCurve curve = document.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                ReviewMarkerOwnershipStore.Write(curve, viewId, line.ReviewEntryIds, line.HostElementIds);
                long curveId = curve.Id.GetIdValue();
                foreach (string entryId in line.ReviewEntryIds)
                {
                    markerIds[entryId] = curveId;
                }
            }
            return markerIds;
        }
    }
}
