/*
 * Exports the lines a view draws for the requested element ids and returns them grouped per
 * element, in millimetres of a view coordinate frame. CaptureDrawnPoints registers the ids as
 * export targets, runs the view export, then hands each kept element's packed segment buffer to
 * AddSegments. AddSegments decodes each segment's paper coordinates, lifts them into model space
 * in feet, scales them back to millimetres and projects them into the frame. Requested ids that
 * end with no segments are counted as unreadable.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Adapters.Geometry
{
    internal static partial class CachedDrawnViewBody
    {
        /// <summary>
        /// Turns a captured element's paper segments (paper millimetres of the visuals frame) into segments and
        /// points in millimetres of <paramref name="frame"/>, through the frame's plane.
        /// </summary>
        internal static void AddSegments(
            ViewVisualSegmentBuffer buffer,
            ViewVisualsFrame visualsFrame,
            ViewCoordinateFrame frame,
            List<DrawnSegment> segments,
            List<Point2D> points)
        {
            // The frame's model origin is converted from millimetres to feet (304.8 mm per foot)
            // and passed to PaperToModel as the plane point used to lift paper coordinates into
            // the model.
            var plane = new XYZ(
                frame.ModelOriginMm.X / 304.8,
                frame.ModelOriginMm.Y / 304.8,
                frame.ModelOriginMm.Z / 304.8);
            var bytes = buffer.RawBytes;
            for (var i = 0; i < buffer.SegmentCount; i++)
            {
                // Each segment holds four single floats in its slot: start x and y at offsets 0
                // and 4, end x and y at offsets 8 and 12.
                var offset = i * ViewVisualSegmentBuffer.BytesPerSegment;
                var start = ToFrame(visualsFrame, frame, plane, BitConverter.ToSingle(bytes, offset), BitConverter.ToSingle(bytes, offset + 4));
                var end = ToFrame(visualsFrame, frame, plane, BitConverter.ToSingle(bytes, offset + 8), BitConverter.ToSingle(bytes, offset + 12));
                segments.Add(new DrawnSegment(start, end));
                // Both endpoints go into the point list, so it gains two points per segment, with
                // repeats where segments share an endpoint.
                points.Add(start);
                points.Add(end);
            }
        }

        private static Point2D ToFrame(ViewVisualsFrame visualsFrame, ViewCoordinateFrame frame, XYZ plane, float x, float y)
        {
            var model = visualsFrame.PaperToModel(x, y, plane);
            // PaperToModel works in feet, so the model point is scaled back to millimetres before
            // projecting into the frame.
            return frame.ProjectModelPointToViewMm(new Point3D(model.X * 304.8, model.Y * 304.8, model.Z * 304.8));
        }
    }

    /// <summary>
    /// Exports the lines the view draws for the given elements (host elements only) and returns them in the frame's
    /// millimetres, per element. Elements the export draws nothing for are counted as unreadable.
    /// </summary>
    internal static class RevitDrawnViewBodyExporter
    {
        public static DrawnViewBodyCapture CaptureDrawnPoints(
            Document document,
            View view,
            IReadOnlyCollection<long> elementIds,
            ViewCoordinateFrame frame,
            bool boundsExtension = true,
            bool includeAnnotations = false,
            bool includeModelCategories = true)
        {
            var visualsFrame = new ViewVisualsFrame(view);
            var targets = new ViewVisualsTargets();
            foreach (var id in elementIds)
            {
                targets.Add(-1, id);
            }

            var context = new ViewVisualsExportContext(visualsFrame, document, null, targets);
            // The export fills context.Elements, which the loop below reads, so it must run first.
            ViewVisualsCapture.NewExporter(document, context, includeAnnotations).Export(view);

            var points = new Dictionary<long, List<Point2D>>();
            var segments = new Dictionary<long, List<DrawnSegment>>();
            foreach (var element in context.Elements)
            {
                // Linked elements (LinkInstanceId of 0 or more), annotations when they are not
                // requested, and empty buffers are skipped, so an element with only such entries
                // gets no key and is counted unreadable.
                if (element.LinkInstanceId >= 0 || (!includeAnnotations && element.IsAnnotation) || element.Segments.SegmentCount == 0)
                {
                    continue;
                }

                // The segment and point dictionaries gain keys together, so
                // points[element.ElementId] exists whenever segments has the key, and repeated
                // entries for one id append to the same lists.
                if (!segments.TryGetValue(element.ElementId, out var elementSegments))
                {
                    segments[element.ElementId] = elementSegments = new List<DrawnSegment>();
                    points[element.ElementId] = new List<Point2D>();
                }

                CachedDrawnViewBody.AddSegments(element.Segments, visualsFrame, frame, elementSegments, points[element.ElementId]);
            }

            // Counts every listed id without segments, duplicates included: ids 1, 2, 3 with
            // segments for 1 and 3 give 1.
            var unreadable = 0;
            foreach (var id in elementIds)
            {
                if (!segments.ContainsKey(id))
                {
                    unreadable++;
                }
            }

            return new DrawnViewBodyCapture(points, segments, unreadable);
        }
    }
}
