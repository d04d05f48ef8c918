using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Exceptions = Autodesk.Revit.Exceptions;

namespace Galvoto.Revit.Adapters.Geometry
{
    /// <summary>
    /// Reads a drawn-body export's cut lines from the <c>view visuals</c> drawing the view's cache
    /// already paid for instead of exporting them again.
    /// </summary>
    /// <remarks>
    /// The read is deliberately conservative. It returns <c>null</c> — and the caller falls back to the
    /// export it always had — unless every one of these conditions holds:
    ///
    /// - the host view is a plan or section view;
    /// - the view's drawing can be captured, and, when only a kept drawing is wanted, the cache holds
    ///   the full view;
    /// - none of the requested elements drew refined curves, pattern segments, filled polylines, or
    ///   lines that were left unread.
    ///
    /// Linked elements, annotations and elements outside the request are ignored.
    /// </remarks>
    internal static partial class CachedDrawnViewBody
    {
        /// <summary>
        /// Reads the cut lines of the given elements from this view's cached drawing.
        /// </summary>
        /// <param name="frame">
        /// The frame of <paramref name="view"/> the returned lines are expressed in.
        /// </param>
        /// <param name="onlyIfKept">
        /// Read only while the cache holds the complete drawing rather than building it.
        /// </param>
        /// <returns>
        /// The cut lines each element contributed, or <c>null</c> when the view's own cached
        /// drawing cannot stand in for the export — see the class remarks. <c>null</c> is a
        /// statement about this read, not a verdict that the cut is degenerate: the caller falls
        /// back to exporting.
        /// </returns>
        public static DrawnViewBodyCapture TryRead(
            Document document,
            View view,
            IReadOnlyCollection<long> elementIds,
            ViewCoordinateFrame frame,
            string purpose,
            bool onlyIfKept = false)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (view is null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            if (elementIds is null)
            {
                throw new ArgumentNullException(nameof(elementIds));
            }
            if (frame is null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            // Other view types return null before any capture is attempted.
            if (view is not ViewPlan && view.ViewType != ViewType.Section)
            {
                return null;
            }

            // The timing covers both the capture and the conversion of segments below.
            var captureStarted = Stopwatch.StartNew();
            ViewVisualsCaptureResult captured;
            ViewVisualsFrame visualsFrame;
            try
            {
                visualsFrame = new ViewVisualsFrame(view);
                // Checked before capturing, so with onlyIfKept the read never builds a drawing of
                // its own.
                if (onlyIfKept && !ViewVisualsCache.HoldsFullView(document, view, visualsFrame))
                {
                    return null;
                }

                captured = ViewVisualsCapture.Capture(document, view, visualsFrame, false);
            }
            catch (Exceptions.OperationCanceledException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                Logger.Warn(
                    $"{nameof(CachedDrawnViewBody)}: {purpose}: the kept view drawing is unavailable, " +
                    $"exporting instead. {exception.GetType().Name}: {exception.Message}");
                return null;
            }

            // Reuses the caller's set when it already is one. Otherwise it copies once so each
            // lookup below is a hash probe, and duplicate ids collapse.
            var requested = elementIds as ISet<long> ?? new HashSet<long>(elementIds);
            var visuals = new Dictionary<long, List<Point2D>>();
            var segments = new Dictionary<long, List<DrawnSegment>>();
            foreach (var element in captured.Elements)
            {
                if (element.LinkInstanceId > 0 || element.IsAnnotation || !requested.Contains(element.ElementId))
                {
                    continue;
                }

                // One disqualified element abandons the whole read, not just its own lines, so the
                // result is never a mix of read and missing elements.
                if (element.RefinedCurves > 0 || element.FaceSegments > 0 || element.FilledPolylines > 0 ||
                    element.Skipped > 0)
                {
                    Logger.Info(
                        $"{nameof(CachedDrawnViewBody)}: {purpose}: element {element.ElementId} drew lines the " +
                        $"drawn-body export does not (refined={element.RefinedCurves} " +
                        $"pattern={element.FaceSegments} filled={element.FilledPolylines} " +
                        $"unread={element.Skipped}); exporting instead.");
                    return null;
                }

                // Elements that drew nothing get no entry, so the logged count can be lower than
                // the number requested.
                if (element.Segments.SegmentCount == 0)
                {
                    continue;
                }

                // If the same element id occurs in several captured entries, later entries append
                // to the lists made for the first.
                if (!segments.TryGetValue(element.ElementId, out var elementSegments))
                {
                    elementSegments = new List<DrawnSegment>(element.Segments.SegmentCount);
                    segments[element.ElementId] = elementSegments;
                    // Reserves room for two points per segment, so 12 segments reserve 24 points.
                    visuals[element.ElementId] = new List<Point2D>(2 * element.Segments.SegmentCount);
                }

                AddSegments(element.Segments, visualsFrame, frame, elementSegments, visuals[element.ElementId]);
            }

            var elapsedMs = captureStarted.ElapsedMilliseconds;
            // Timings are keyed by capture mode, so each mode's cost is recorded separately.
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(
                "drawn.cached-view." + captured.Mode, captureStarted.ElapsedTicks);
            Logger.Info(
                $"{nameof(CachedDrawnViewBody)}: {purpose}: {segments.Count} of {requested.Count} element(s) read " +
                $"from the kept view drawing ({captured.Mode}, {elapsedMs} ms).");

            return new DrawnViewBodyCapture(visuals, segments, 0);
        }
    }
}
