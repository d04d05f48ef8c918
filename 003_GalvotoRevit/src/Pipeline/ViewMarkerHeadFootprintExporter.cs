/*
 * Turns the 2D drawing geometry of selected view marker elements into per-marker head footprints.
 * MultiMarkerHeadExportContext is driven as an IExportContext2D over the view and records each
 * target element's face edges, curves and polylines as MarkerCapture primitives, either as raw XY
 * or projected into a drawing frame. BuildMeasurements then reads the filled Captures dictionary
 * and scales paper-millimetre tolerances by the view scale. For each marker it clusters the
 * primitives into endpoints with ViewMarkerEndpointClusterer, attaches stubs with
 * ViewMarkerStubSelector, and stores hulls, boxes and stubs as millimetre points. The traversal
 * must be complete before BuildMeasurements runs, because only the captured primitives are read.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Galvoto.Revit.Pipeline;
public sealed class ViewMarkerHeadFootprintExporter
{
    /// <summary>
    /// Tolerances are given in paper millimetres and multiplied by the view scale in
    /// BuildMeasurements, so they keep the same size on the printed sheet at any scale.
    /// </summary>
    private const double PrimitiveMergeTolerancePaperMm = 1.0;
    /// <summary>
    /// Passed on both as the clusterer's span limit and as the stub selector's stub length, which
    /// is how far past the hull's box a stub may reach.
    /// </summary>
    private const double MaximumEndpointPrimitiveSpanPaperMm = 20.0;

    /// <summary>
    /// Stops the caller's stopwatch once all footprints are built, so Elapsed covers whatever the
    /// caller timed before the call plus this pass. Markers whose capture yields no endpoint
    /// cluster are left out, so the footprint count can be lower than the capture count, and the
    /// capture count can be lower than targetIds.Count when targets produced no 2D geometry.
    /// </summary>
    internal static ViewMarkerHeadFootprintBatch BuildMeasurements(
        View view,
        HashSet<ElementId> targetIds,
        MultiMarkerHeadExportContext exportContext,
        Stopwatch stopwatch,
        AnnotationScanProgress progress = null,
        bool coordinatesAreDrawingMillimetres = false)
    {
        // Example: at view scale 100, the 1 mm merge tolerance becomes 100 and the 20 mm span
        // becomes 2000 drawing-space millimetres.
        var mergeTolerance = PrimitiveMergeTolerancePaperMm * view.Scale;
        var maximumEndpointPrimitiveSpan = MaximumEndpointPrimitiveSpanPaperMm * view.Scale;
        // When coordinates are already drawing millimetres, which is the form AddPrimitive
        // produces when the context has a drawing frame, the scaled values are used as they are.
        // Otherwise they are converted to Revit internal length to match raw model XY captures.
        var convertedMergeTolerance = coordinatesAreDrawingMillimetres
            ? mergeTolerance
            : RevitUnitConverter.ToInternalLength(mergeTolerance);
        var convertedMaximumEndpointPrimitiveSpan = coordinatesAreDrawingMillimetres
            ? maximumEndpointPrimitiveSpan
            : RevitUnitConverter.ToInternalLength(maximumEndpointPrimitiveSpan);
        // Stub thickness is always in millimetres, whatever the flag, and has a floor of 1: scale
        // 100 gives 18, and scale 5 gives 0.9, which is raised to 1.0.
        var stubThicknessMm = Math.Max(1.0, 0.18 * view.Scale);
        var footprintsById = new Dictionary<ElementId, ViewMarkerHeadFootprint>();

        // Progress advances once per capture, whether or not that capture yields a footprint.
        foreach (var marker in exportContext.Captures)
        {
            progress?.ReportUnit();
            if (TryBuildFootprint(
                marker.Key,
                marker.Value,
                convertedMergeTolerance,
                convertedMaximumEndpointPrimitiveSpan,
                stubThicknessMm,
                coordinatesAreDrawingMillimetres,
                out var footprint))
            {
                footprintsById[marker.Key] = footprint;
            }
        }

        stopwatch.Stop();
        // Total endpoint clusters across all kept markers, one per ViewMarkerEndpointFootprint.
        var endpointCount = footprintsById.Values.Sum(footprint =>
            footprint.EndpointFootprints.Count);
        return new ViewMarkerHeadFootprintBatch(
            footprintsById,
            targetIds.Count,
            exportContext.Captures.Count,
            footprintsById.Count,
            endpointCount,
            stopwatch.Elapsed);
    }

    /// <summary>
    /// Returns false with a null footprint when clustering finds no endpoints. Clustering and stub
    /// selection work in the units of the captured coordinates, and only their results are
    /// converted to stored millimetre points afterwards.
    /// </summary>
    private static bool TryBuildFootprint(
        ElementId markerId,
        MarkerCapture capture,
        double mergeTolerance,
        double maximumEndpointPrimitiveSpan,
        double stubThicknessMm,
        bool coordinatesAreDrawingMillimetres,
        out ViewMarkerHeadFootprint footprint)
    {
        footprint = null;
        var clusteringResult = ViewMarkerEndpointClusterer.Build(
            capture.Primitives,
            mergeTolerance,
            maximumEndpointPrimitiveSpan);
        if (clusteringResult.Clusters.Count == 0) return false;
        // SelectStubs returns one list per cluster in cluster order, which is what lets
        // endpointStubs[i] below pair with Clusters[i]. Only primitives that the clusterer
        // rejected are stub candidates.
        var endpointStubs = ViewMarkerStubSelector.SelectStubs(
            clusteringResult.Clusters,
            clusteringResult.RejectedPrimitives,
            mergeTolerance,
            maximumEndpointPrimitiveSpan);
        var endpointFootprints = new List<ViewMarkerEndpointFootprint>(
            clusteringResult.Clusters.Count);

        for (var i = 0; i < clusteringResult.Clusters.Count; i++)
        {
            var cluster = clusteringResult.Clusters[i];
            var convexHull = cluster.ConvexHull
                .Select(point => ToStoredPoint(point, coordinatesAreDrawingMillimetres))
                .ToList();
            var stubs = endpointStubs[i]
                .Select(stub => new RawLineSegment(
                    ToStoredPoint(stub.Start, coordinatesAreDrawingMillimetres),
                    ToStoredPoint(stub.End, coordinatesAreDrawingMillimetres),
                    stubThicknessMm))
                .ToList();
            // The box is computed from the converted hull, so it is in the same stored units as
            // the hull points.
            endpointFootprints.Add(new ViewMarkerEndpointFootprint(
                convexHull,
                BoundingBoxFromPoints(convexHull),
                cluster.KeptPrimitiveCount,
                cluster.KeptSegmentCount,
                stubs));
        }

        footprint = new ViewMarkerHeadFootprint(
            markerId,
            endpointFootprints,
            clusteringResult.RejectedPrimitiveCount,
            clusteringResult.RejectedSegmentCount);
        return true;
    }

    /// <summary>
    /// Without drawing coordinates the point is a model XY in internal units and goes through
    /// ToMmPoint with Z set to 0. Otherwise it is already a drawing point and is only repackaged.
    /// </summary>
    private static RawPoint ToStoredPoint(MarkerPoint2D point, bool coordinatesAreDrawingMillimetres)
    {
        if (!coordinatesAreDrawingMillimetres)
            return RevitUnitConverter.ToMmPoint(new XYZ(point.X, point.Y, 0));
        return DrawingSpaceObstacleProjection.ToDrawingRawPoint(point);
    }

    /// <summary>
    /// With an empty list the bounds stay at positive and negative infinity, which gives an
    /// inverted box.
    /// </summary>
    private static RawBoundingBox BoundingBoxFromPoints(IReadOnlyList<RawPoint> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        return new RawBoundingBox(new RawPoint(minX, minY, 0), new RawPoint(maxX, maxY, 0));
    }

    /// <summary>
    /// Collects 2D geometry only for elements in the target set. _depth rises on every target
    /// OnElementBegin2D and falls only when the ending element is the current one, and geometry
    /// callbacks record primitives only while it is above zero. When it returns to zero the element
    /// is added to _completedIds, so revisits of the same element report progress only the first
    /// time.
    /// </summary>
    internal sealed class MultiMarkerHeadExportContext : IExportContext2D
    {
        private readonly HashSet<ElementId> _targetIds;
        private readonly HashSet<ElementId> _completedIds = new();
        private ElementId _currentId;
        private int _depth;
        private readonly AnnotationScanProgress _progress;
        private readonly ViewCoordinateFrame _drawingFrame;

        internal IReadOnlyCollection<ElementId> TargetIds => _targetIds;

        internal ViewCoordinateFrame DrawingFrame => _drawingFrame;

        public MultiMarkerHeadExportContext(
            HashSet<ElementId> targetIds,
            AnnotationScanProgress progress = null,
            ViewCoordinateFrame drawingFrame = null)
        {
            _targetIds = targetIds;
            _progress = progress;
            _drawingFrame = drawingFrame;
        }
        public Dictionary<ElementId, MarkerCapture> Captures { get; } = new();

        public bool Start() => true;
        public void Finish() { }
        /// <summary>
        /// Cancellation is polled from the progress object; with no progress object the export is
        /// never cancelled.
        /// </summary>
        public bool IsCanceled() => _progress?.IsCanceled == true;
        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }
        public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
        public void OnElementEnd(ElementId elementId) { }

        /// <summary>
        /// Non-target elements are skipped, so their geometry is never visited. A target that is
        /// seen again reuses its existing capture, so primitives from repeated visits accumulate in
        /// one list.
        /// </summary>
        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            if (!_targetIds.Contains(node.ElementId))
                return RenderNodeAction.Skip;

            _currentId = node.ElementId;
            _depth++;
            if (!Captures.ContainsKey(node.ElementId))
                Captures[node.ElementId] = new MarkerCapture();
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            if (_currentId == node.ElementId && _depth > 0)
            {
                _depth--;
                if (_depth == 0)
                {
                    _currentId = null;
                    if (_completedIds.Add(node.ElementId))
                        _progress?.ReportUnit();
                }
            }
        }

        /// <summary>
        /// Faces are entered only inside a target, which is what lets OnFaceEdge2D be reached for
        /// the target's edges.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node) =>
            _depth > 0 ? RenderNodeAction.Proceed : RenderNodeAction.Skip;
        public void OnFaceEnd(FaceNode node) { }

        /// <summary>
        /// The edge is tessellated, and its points are moved by the instance transform and then the
        /// link transform before capture. An exception drops only this edge. Skip is returned
        /// because the edge has already been recorded.
        /// </summary>
        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            if (!TryGetCurrentCapture(out var capture))
                return RenderNodeAction.Skip;
            try
            {
                var points = TransformPoints(
                    node.GetFaceEdge().AsCurve().Tessellate(),
                    node.GetInstanceTransform(),
                    node.GetLinkTransform());
                capture.AddPrimitive(MarkerExportPrimitiveKind.FaceEdge, points, _drawingFrame);
            }
            catch (Exception)
            {
            }
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) =>
            RenderNodeAction.Skip;
        public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;
        public void OnInstanceEnd(InstanceNode node) { }
        public void OnLight(LightNode node) { }
        public void OnLineSegment(LineSegment segment) { }
        /// <summary>
        /// Linked documents are not traversed, so their geometry never reaches a capture.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Skip;
        public void OnLinkEnd(LinkNode node) { }
        public void OnMaterial(MaterialNode node) { }

        /// <summary>
        /// An arc becomes Circle when it is closed and Arc otherwise, and every other curve type
        /// becomes Curve. Curve points are captured without instance or link transforms. Stub
        /// selection later accepts Arc, Curve and Polyline, but not Circle.
        /// </summary>
        public RenderNodeAction OnCurve(CurveNode node)
        {
            if (!TryGetCurrentCapture(out var capture))
                return RenderNodeAction.Skip;
            try
            {
                var curve = node.GetCurve();
                var kind = curve is Arc
                    ? (curve.IsCyclic ? MarkerExportPrimitiveKind.Circle : MarkerExportPrimitiveKind.Arc)
                    : MarkerExportPrimitiveKind.Curve;
                capture.AddPrimitive(kind, curve.Tessellate(), _drawingFrame);
            }
            catch (Exception)
            {
            }
            return RenderNodeAction.Skip;
        }

        /// <summary>
        /// Proceeding inside a target is what makes the export deliver OnPolylineSegments for it.
        /// </summary>
        public RenderNodeAction OnPolyline(PolylineNode node) =>
            _depth > 0 ? RenderNodeAction.Proceed : RenderNodeAction.Skip;

        public void OnPolylineSegments(PolylineSegments segments)
        {
            if (!TryGetCurrentCapture(out var capture))
                return;
            try
            {
                capture.AddPrimitive(
                    MarkerExportPrimitiveKind.Polyline,
                    segments.GetVertices(),
                    _drawingFrame);
            }
            catch (Exception)
            {
            }
        }

        public void OnPolymesh(PolymeshTopology node) { }
        public void OnRPC(RPCNode node) { }
        public void OnText(TextNode node) { }

        /// <summary>
        /// All three checks are needed: the depth shows a target is open, _currentId names it, and
        /// the dictionary lookup supplies its capture.
        /// </summary>
        private bool TryGetCurrentCapture(out MarkerCapture capture)
        {
            capture = null;
            return _depth > 0 &&
                _currentId is not null &&
                Captures.TryGetValue(_currentId, out capture);
        }

        /// <summary>
        /// Applies the instance transform first and the link transform second. Geometry is placed
        /// correctly only in that order when both transforms are non-identity.
        /// </summary>
        private static IList<XYZ> TransformPoints(
            IList<XYZ> points,
            Transform instanceTransform,
            Transform linkTransform)
        {
            var transformed = new List<XYZ>(points.Count);
            foreach (var point in points)
            {
                var instancePoint = instanceTransform.OfPoint(point);
                var modelPoint = linkTransform.OfPoint(instancePoint);
                transformed.Add(modelPoint);
            }
            return transformed;
        }
    }

    /// <summary>
    /// Holds one marker's primitives in the order the export callbacks reported them.
    /// </summary>
    internal sealed class MarkerCapture
    {
        public List<MarkerExportPrimitive2D> Primitives { get; } = new();

        public void AddPrimitive(
            MarkerExportPrimitiveKind kind,
            IList<XYZ> points,
            ViewCoordinateFrame drawingFrame = null)
        {
            // Fewer than two points cannot form a segment, so such input adds nothing.
            if (points.Count < 2) return;
            var primitivePoints = new List<MarkerPoint2D>(points.Count);
            // Without a frame, Z is dropped and the raw XY is kept. With a frame, each point is
            // projected into drawing coordinates, which is the form BuildMeasurements expects when
            // coordinatesAreDrawingMillimetres is true.
            if (drawingFrame is null)
            {
                foreach (var point in points)
                    primitivePoints.Add(new MarkerPoint2D(point.X, point.Y));
            }
            else
            {
                foreach (var point in points)
                {
                    var drawingPoint = DrawingSpaceObstacleProjection
                        .ProjectModelFeet(point, drawingFrame);
                    primitivePoints.Add(new MarkerPoint2D(
                        drawingPoint.X,
                        drawingPoint.Y));
                }
            }
            Primitives.Add(new MarkerExportPrimitive2D(kind, primitivePoints));
        }
    }
}
