/*
 * Measures the drawn footprint of each target tag in a view. A 2D export context, or Revit's
 * stored drawings when they are allowed and every target has one, records per tag its text boxes,
 * exported line segments and node counts in a TagFootprintCapture. BuildMeasurements then turns
 * each capture into bounds, exact points and tallies. Measure runs the sequence and shares one
 * target set between the context and the builder. Text boxes stay at paper size until read, which
 * is after BuildMeasurements sets the capture's view scale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Measures what tags draw in a view: their text boxes and exported lines, read from the view's 2D export (or from
/// the stored drawings when Revit keeps them), turned into a footprint per tag. Points are model feet in plan
/// (X, Y), or drawing-frame coordinates in feet when a drawing frame is given.
/// </summary>
public sealed class TagFootprintMeasurementExporter
{
    /// <summary>
    /// Optional observer passed to every context this exporter builds; with the parameterless
    /// constructor it stays null and text nodes are only stored.
    /// </summary>
    private readonly Action<ElementId, TextNode, Transform>? _onText;

    public TagFootprintMeasurementExporter()
    {
    }

    /// <summary><paramref name="onText"/> sees every text node of a measured tag, with the instance transform.</summary>
    public TagFootprintMeasurementExporter(Action<ElementId, TextNode, Transform> onText)
    {
        _onText = onText;
    }

    /// <summary>
    /// Returns one batch for the given tags, with duplicate ids collapsed by the set so counts are
    /// per distinct tag. With no targets nothing is exported and every count is zero. Stored
    /// drawings are tried only when allowed and no marker context is given; otherwise, or when any
    /// target lacks a stored drawing or a drawing frame is set, the view is exported once.
    /// </summary>
    internal TagFootprintMeasurementBatch Measure(
        Document document,
        View view,
        IReadOnlyCollection<ElementId> tagIds,
        IFootprintMeasurementProgress? progress,
        ViewCoordinateFrame? drawingFrame = null,
        ViewMarkerHeadFootprintExporter.MultiMarkerHeadExportContext? markerContext = null,
        bool allowStoredDrawings = false)
    {
        var targets = new HashSet<ElementId>(tagIds);
        var context = new MultiTagFootprintExportContext(targets, progress, drawingFrame, _onText);
        var stopwatch = Stopwatch.StartNew();
        progress?.BeginExport(targets.Count);
        if (targets.Count > 0
            && !(allowStoredDrawings && markerContext is null
                 && TryPopulateFromStoredDrawings(document, view, context, null, progress)))
        {
            // When marker heads are collected too, the single export of the view is handed a
            // combined context instead of the tag context alone.
            IExportContext2D exportContext = markerContext is null
                ? context
                : new CombinedAnnotationExportContext(context, markerContext);
            ViewVisuals.ViewVisualsCapture.NewExporter(document, exportContext).Export(view);
        }

        // Cancellation is checked after the export, so a cancelled run stops before the per-tag
        // processing.
        progress?.CheckCancellation();
        return BuildMeasurements(document, view, targets, context, stopwatch, progress);
    }

    /// <summary>The text each tag shows, read from the view's export.</summary>
    public IReadOnlyDictionary<ElementId, IReadOnlyList<string>> MeasureRenderedText(
        Document document,
        View view,
        IReadOnlyCollection<ElementId> tagIds,
        Action<ElementId>? onTagExported = null)
    {
        // No progress or drawing frame is used, and OnCaptureCompleted fires once per tag when its
        // outermost element node ends. The result holds only tags the export actually drew, so an
        // undrawn tag is absent rather than mapped to an empty list. An empty id list returns an
        // empty dictionary without exporting.
        var context = new MultiTagFootprintExportContext(new HashSet<ElementId>(tagIds), null, null, _onText)
        {
            OnCaptureCompleted = onTagExported
        };
        if (tagIds.Count > 0)
        {
            ViewVisuals.ViewVisualsCapture.NewExporter(document, context).Export(view);
        }

        return context.Captures.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.ExportedTextValues.ToList());
    }

    /// <summary>
    /// Walks every target once and sorts it into counts. A tag with no capture, or whose text and
    /// geometry yield no bounds, counts as failed, while matched counts every tag with a capture,
    /// so a captured tag with no bounds counts in both. Example: three targets, one never drawn,
    /// one drawn with nothing measurable and one with text only give matched 2, failed 2 and
    /// textOnly 1. Rendered text is kept for every matched tag, even one that then fails.
    /// </summary>
    internal static TagFootprintMeasurementBatch BuildMeasurements(
        Document document,
        View view,
        HashSet<ElementId> targetIds,
        MultiTagFootprintExportContext context,
        Stopwatch stopwatch,
        IFootprintMeasurementProgress? progress = null)
    {
        progress?.BeginProcessing(targetIds.Count);
        var resolver = new TagFootprintSourceResolver();
        var measurements = new Dictionary<ElementId, TagFootprintMeasurement>();
        var renderedText = new Dictionary<ElementId, IReadOnlyList<string>>();
        int textOnly = 0, geometryOnly = 0, both = 0, failed = 0, matched = 0;
        foreach (var id in targetIds)
        {
            progress?.ReportUnit();
            if (!context.Captures.TryGetValue(id, out var capture))
            {
                failed++;
                continue;
            }

            matched++;
            renderedText[id] = capture.ExportedTextValues.ToList();
            // Text boxes are stored at paper size, so the scale must be set first for
            // TextPointSets to return model feet; a text 0.01 ft wide at scale 100 becomes 1 ft
            // wide.
            capture.ViewScale = view.Scale;
            // TextPointSets is rebuilt on every access, so it is read once here and reused for the
            // bounds, the exact points and the count.
            var textPoints = capture.TextPointSets;
            var textBounds = textPoints.Select(BoundsOf).ToList();
            var geometryBounds = capture.GeometryPointSets.Select(BoundsOf).ToList();
            var resolution = resolver.Resolve(textBounds, geometryBounds);
            if (resolution.Bounds is not { } bounds)
            {
                failed++;
                continue;
            }

            // Any source value outside these three still gets a measurement but raises no count.
            switch (resolution.Source)
            {
                case TagFootprintSource.TextOnly: textOnly++; break;
                case TagFootprintSource.ExportedGeometryOnly: geometryOnly++; break;
                case TagFootprintSource.TextAndExportedGeometry: both++; break;
            }

            // Exact points come only from the point sets of the source the resolver chose,
            // flattened into one list with Z dropped. When that list is empty the fine bounds fall
            // back to the resolved bounds.
            var exactPoints = TagFootprintSourceResolver
                .SelectBySource(resolution.Source, textPoints, capture.GeometryPointSets)
                .SelectMany(points => points)
                .Select(ToVisualPoint)
                .ToList();
            // Static text points keep every text corner, whichever source was chosen.
            var staticTextPoints = textPoints.SelectMany(points => points).Select(ToVisualPoint).ToList();
            measurements[id] = new TagFootprintMeasurement(
                id,
                bounds,
                bounds,
                exactPoints.Count > 0 ? BoundsOf(exactPoints) : bounds,
                exactPoints,
                resolution.Source,
                capture.TextNodeCount,
                textPoints.Count,
                capture.CurveNodeCount,
                capture.PolylineNodeCount,
                capture.FaceNodeCount,
                capture.FaceEdgeNodeCount,
                capture.FaceSilhouetteNodeCount,
                capture.PolymeshNodeCount)
            {
                ExportedSegments = capture.ExportedSegmentsMm(),
                ExportedTextValues = capture.ExportedTextValues.ToList(),
                ReadingDirectionInView = capture.ReadingDirection(view, context.DrawingFrame),
                StaticTextVisualPoints = staticTextPoints
            };
        }

        stopwatch.Stop();
        return new TagFootprintMeasurementBatch(
            measurements,
            targetIds.Count,
            matched,
            textOnly,
            geometryOnly,
            both,
            failed,
            stopwatch.Elapsed)
        {
            RenderedTextValues = renderedText
        };
    }

    /// <summary>
    /// Fills the tag captures from Revit's stored drawings when every target has one. Markers are left to the
    /// export, so a marker context with targets makes this return false.
    /// </summary>
    internal static bool TryPopulateFromStoredDrawings(
        Document document,
        View view,
        MultiTagFootprintExportContext tagContext,
        ViewMarkerHeadFootprintExporter.MultiMarkerHeadExportContext? markerContext,
        IFootprintMeasurementProgress? progress = null)
    {
        // A drawing frame forces the export path, because stored-drawing captures get no frame and
        // their points would stay in model feet.
        if (markerContext is { TargetIds.Count: > 0 } || tagContext.DrawingFrame is not null)
        {
            return false;
        }

        var reader = StoredDrawingReader.TryOpen(document, out _);
        if (reader is null)
        {
            return false;
        }

        // Captures are gathered aside and copied into the context only once every target has a
        // drawing. A single missing drawing therefore returns false with the context untouched,
        // and the export fills it from scratch.
        var captures = new Dictionary<ElementId, TagFootprintCapture>();
        foreach (var id in tagContext.TargetIds)
        {
            progress?.CheckCancellation();
            if (reader.ReadDrawing(view, id) is not { } drawing)
            {
                return false;
            }

            captures[id] = MultiTagFootprintExportContext.BuildCaptureFromStoredDrawing(drawing, view.Scale);
        }

        foreach (var pair in captures)
        {
            tagContext.Captures[pair.Key] = pair.Value;
        }

        return true;
    }

    /// <summary>
    /// Drops Z, leaving a plain 2D point in plan or drawing-frame coordinates.
    /// </summary>
    private static TagFootprintVisualPoint2D ToVisualPoint(XYZ point) => new(point.X, point.Y);

    /// <summary>
    /// Axis-aligned box around the points. The list must not be empty, since Min and Max throw on
    /// an empty sequence; every caller passes at least two points or checks the count first.
    /// </summary>
    private static TagFootprintBounds2D BoundsOf(IReadOnlyList<XYZ> points) =>
        new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    private static TagFootprintBounds2D BoundsOf(IReadOnlyList<TagFootprintVisualPoint2D> points) =>
        new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    /// <summary>The box a text node covers: its drawn width and height (paper feet) around its position.</summary>
    public static class TextBounds
    {
        /// <summary>
        /// Corners in model feet (paper size times <paramref name="viewScale"/>), after <paramref name="transform"/>;
        /// false for a text with no size.
        /// </summary>
        public static bool TryFrom(
            TextNode node,
            out TagFootprintBounds2D bounds,
            out IReadOnlyList<XYZ> corners,
            double viewScale = 1.0,
            Transform? transform = null)
        {
            // Width and height come in paper feet and are multiplied by the scale before the box
            // is built, so at scale 50 a text 0.02 ft wide spans 1 ft of model.
            return TryFromBox(
                node.Position,
                node.BaseDirection,
                node.UpDirection,
                node.Width * viewScale,
                node.Height * viewScale,
                node.HorizontalAlignment,
                node.VerticalAlignment,
                transform,
                out bounds,
                out corners);
        }

        /// <summary>A stored drawn text carries its box already, in model coordinates at the view's scale.</summary>
        internal static bool TryFromDrawnText(StoredDrawnText text, double viewScale, out TagFootprintBounds2D bounds, out IReadOnlyList<XYZ> corners)
        {
            // Corners are handed back even when the box is rejected. A box with fewer than two
            // points fails, while one collapsed to a line (zero width or zero height, not both)
            // still succeeds.
            corners = text.Box;
            bounds = default;
            if (text.Box.Count < 2)
            {
                return false;
            }

            bounds = BoundsOf(text.Box);
            return bounds.Width > 0 || bounds.Height > 0;
        }

        internal static bool TryFromBox(
            XYZ position,
            XYZ baseDirection,
            XYZ upDirection,
            double width,
            double height,
            HorizontalTextAlignment horizontal,
            VerticalTextAlignment vertical,
            Transform? transform,
            out TagFootprintBounds2D bounds,
            out IReadOnlyList<XYZ> corners)
        {
            bounds = default;
            corners = Array.Empty<XYZ>();
            // Rejects zero, negative and NaN sizes, because any comparison with NaN is false.
            if (!(width > 0) || !(height > 0))
            {
                return false;
            }

            // Directions are normalised so that width and height are true lengths along them,
            // whatever the lengths of the node's vectors.
            var along = baseDirection.Normalize();
            var up = upDirection.Normalize();
            // Offset from the anchor to the box's start along the base direction. Left-aligned
            // text starts at the anchor, right-aligned text ends there, and anything else is
            // centred; a centred text 4 ft wide gets left -2 and runs from 2 ft before the anchor
            // to 2 ft after it.
            var left = horizontal switch
            {
                HorizontalTextAlignment.Left => 0.0,
                HorizontalTextAlignment.Right => -width,
                _ => -width / 2.0
            };
            // The same rule on the up axis: bottom-aligned text rises from the anchor, top-aligned
            // text hangs below it, and any other alignment is centred on it.
            var bottom = vertical switch
            {
                VerticalTextAlignment.Bottom => 0.0,
                VerticalTextAlignment.Top => -height,
                _ => -height / 2.0
            };
            var origin = position + along * left + up * bottom;
            // Corners in order around the box: the start, the end of the base, the far top corner,
            // then the top of the start.
            var box = new[]
            {
                origin,
                origin + along * width,
                origin + along * width + up * height,
                origin + up * height
            };
            // The transform is applied to the corners before the bounds are taken, so a rotated
            // text gets the axis-aligned box that encloses its turned corners.
            corners = transform is null ? box : box.Select(transform.OfPoint).ToArray();
            bounds = BoundsOf(corners);
            return true;
        }
    }

    /// <summary>What the export drew for one tag.</summary>
    public sealed class TagFootprintCapture
    {
        /// <summary>
        /// Raw text nodes at paper size, each with its instance transform, kept so TextPointSets
        /// can rebuild the boxes at whatever ViewScale is set when it is read.
        /// </summary>
        private readonly List<(XYZ Position, XYZ Base, XYZ Up, double Width, double Height, HorizontalTextAlignment Horizontal, VerticalTextAlignment Vertical, Transform Transform)> _texts = new();
        /// <summary>
        /// Boxes from stored drawings, already at model scale; they are neither rescaled nor
        /// projected into the drawing frame.
        /// </summary>
        private readonly List<IReadOnlyList<XYZ>> _storedTextBoxes = new();

        /// <summary>
        /// When set, geometry is projected as it is added and text corners and segments as they are
        /// read; a null frame leaves points in model feet.
        /// </summary>
        internal ViewCoordinateFrame? DrawingFrame { get; set; }

        /// <summary>
        /// One set per exported line or polyline, each with at least two points, projected when
        /// added.
        /// </summary>
        public List<IReadOnlyList<XYZ>> GeometryPointSets { get; } = new();

        /// <summary>The exported line segments, in model feet as drawn (not projected).</summary>
        public List<(XYZ Start, XYZ End)> ExportedModelSegments { get; } = new();

        /// <summary>
        /// Non-empty text of every exported text node, plus every visible stored text, in the order
        /// they are met.
        /// </summary>
        public List<string> ExportedTextValues { get; } = new();

        /// <summary>
        /// Tallies of every node visited for the tag, including texts without content, faces and
        /// polymeshes whose content is not kept.
        /// </summary>
        public int TextNodeCount { get; internal set; }
        public int CurveNodeCount { get; internal set; }
        public int PolylineNodeCount { get; internal set; }
        public int FaceNodeCount { get; internal set; }
        public int FaceEdgeNodeCount { get; internal set; }
        public int FaceSilhouetteNodeCount { get; internal set; }
        public int PolymeshNodeCount { get; internal set; }

        /// <summary>The view scale the text sizes (paper) are read at.</summary>
        public double ViewScale { get; internal set; } = 1.0;

        /// <summary>The text boxes' corners at the view's scale, one set per text node.</summary>
        public IReadOnlyList<IReadOnlyList<XYZ>> TextPointSets => TextPointSetsAt(ViewScale);

        /// <summary>
        /// Builds a fresh list on each call: stored boxes first, then one four-corner set per text
        /// node with a positive size. Zero-size texts drop out, so the number of sets can be below
        /// TextNodeCount.
        /// </summary>
        private IReadOnlyList<IReadOnlyList<XYZ>> TextPointSetsAt(double viewScale)
        {
            var sets = new List<IReadOnlyList<XYZ>>(_storedTextBoxes);
            foreach (var text in _texts)
            {
                if (TextBounds.TryFromBox(text.Position, text.Base, text.Up, text.Width * viewScale, text.Height * viewScale, text.Horizontal, text.Vertical, text.Transform, out _, out var corners))
                {
                    sets.Add(Project(corners));
                }
            }

            return sets;
        }

        internal void AddText(TextNode node, Transform transform)
        {
            // Every node is counted, but only non-empty text is recorded as a value, and the box
            // is kept whatever its text.
            TextNodeCount++;
            if (!string.IsNullOrEmpty(node.Text))
            {
                ExportedTextValues.Add(node.Text);
            }

            _texts.Add((node.Position, node.BaseDirection, node.UpDirection, node.Width, node.Height, node.HorizontalAlignment, node.VerticalAlignment, transform));
        }

        internal void AddStoredText(IReadOnlyList<XYZ> box) => _storedTextBoxes.Add(box);

        /// <summary>
        /// Fewer than two points draw nothing and are ignored. Otherwise the projected points
        /// become one geometry set and the raw points become consecutive segments, so four polyline
        /// vertices give one set and three segments.
        /// </summary>
        internal void AddGeometry(IList<XYZ> points)
        {
            if (points.Count < 2)
            {
                return;
            }

            GeometryPointSets.Add(Project(points.ToList()));
            for (var i = 0; i + 1 < points.Count; i++)
            {
                ExportedModelSegments.Add((points[i], points[i + 1]));
            }
        }

        /// <summary>The exported segments in tagger (or drawing-frame) millimetres.</summary>
        internal IReadOnlyList<LeaderSegment2D> ExportedSegmentsMm() => ExportedModelSegments
            .Select(segment => Project(new[] { segment.Start, segment.End }))
            .Select(points => new LeaderSegment2D(
                new Point2D(RevitUnitConverter.ToMm(points[0].X), RevitUnitConverter.ToMm(points[0].Y)),
                new Point2D(RevitUnitConverter.ToMm(points[1].X), RevitUnitConverter.ToMm(points[1].Y))))
            .ToList();

        /// <summary>The first text's reading direction in the view's right/up axes.</summary>
        internal TagFootprintDirection2D? ReadingDirection(View view, ViewCoordinateFrame? frame)
        {
            // Only exported text nodes count here; stored-drawing captures hold boxes but no
            // nodes, so they always yield null.
            if (_texts.Count == 0)
            {
                return null;
            }

            // The first text's base direction is taken through its instance transform and read
            // against the view's right and up vectors. Example: a base of (1,0,0) turned 90
            // degrees, in a plan view with right (1,0,0) and up (0,1,0), gives (0,1). No
            // normalisation is applied.
            var (_, baseDirection, _, _, _, _, _, transform) = _texts[0];
            var direction = transform.OfVector(baseDirection);
            return new TagFootprintDirection2D(
                direction.DotProduct(view.RightDirection),
                direction.DotProduct(view.UpDirection));
        }

        /// <summary>
        /// With no frame the same list instance is returned, not a copy. With a frame each point
        /// goes through ProjectModelFeet, its X and Y go through ToInternalLength, and Z becomes 0.
        /// </summary>
        private IReadOnlyList<XYZ> Project(IReadOnlyList<XYZ> points)
        {
            if (DrawingFrame is null)
            {
                return points;
            }

            return points
                .Select(point => DrawingSpaceObstacleProjection.ProjectModelFeet(point, DrawingFrame))
                .Select(point => new XYZ(RevitUnitConverter.ToInternalLength(point.X), RevitUnitConverter.ToInternalLength(point.Y), 0))
                .ToList();
        }
    }

    /// <summary>Collects, per target tag, the text and lines the view's 2D export draws for it.</summary>
    public sealed class MultiTagFootprintExportContext : IExportContext2D
    {
        /// <summary>
        /// The caller's set itself, not a copy; Measure hands the same set on to BuildMeasurements.
        /// </summary>
        private readonly HashSet<ElementId> _targetIds;
        private readonly IFootprintMeasurementProgress? _progress;
        private readonly Action<ElementId, TextNode, Transform>? _onText;
        /// <summary>
        /// Tags already reported, so progress and OnCaptureCompleted fire only once per tag even
        /// when the export visits it again.
        /// </summary>
        private readonly HashSet<ElementId> _completedIds = new();
        /// <summary>
        /// Transforms of open instance nodes; the top one belongs to the innermost instance and is
        /// applied to its texts.
        /// </summary>
        private readonly Stack<Transform> _instanceTransforms = new();
        /// <summary>
        /// The tag being recorded and how deeply its element nodes are nested; content is routed
        /// into a capture only while the depth is above zero.
        /// </summary>
        private ElementId? _currentId;
        private int _depth;

        public MultiTagFootprintExportContext(
            HashSet<ElementId> targetIds,
            IFootprintMeasurementProgress? progress = null,
            ViewCoordinateFrame? drawingFrame = null,
            Action<ElementId, TextNode, Transform>? onText = null)
        {
            _targetIds = targetIds;
            _progress = progress;
            DrawingFrame = drawingFrame;
            _onText = onText;
        }

        internal IReadOnlyCollection<ElementId> TargetIds => _targetIds;

        internal ViewCoordinateFrame? DrawingFrame { get; }

        internal Action<ElementId>? OnCaptureCompleted { get; set; }

        /// <summary>
        /// Filled during the export, or in one step from stored drawings; there is one capture per
        /// tag, however many times it is drawn.
        /// </summary>
        public Dictionary<ElementId, TagFootprintCapture> Captures { get; } = new();

        /// <summary>A capture from a stored drawing: its drawn parts as geometry and its text boxes.</summary>
        internal static TagFootprintCapture BuildCaptureFromStoredDrawing(StoredDrawing drawing, double viewScale, bool obstacleInk = false)
        {
            // Body parts become geometry, and Outside parts are added too only for obstacle ink.
            // No drawing frame is set, so the points stay in model feet.
            var capture = new TagFootprintCapture { ViewScale = viewScale };
            var parts = obstacleInk ? drawing.Body.Concat(drawing.Outside) : drawing.Body;
            foreach (var part in parts)
            {
                capture.AddGeometry(part.Points.ToList());
            }

            // Unseen texts are left out completely. A visible text is counted and its value kept
            // even when empty, but its box is kept only when it has at least two points.
            foreach (var text in drawing.Texts.Where(text => !text.Unseen))
            {
                capture.TextNodeCount++;
                capture.ExportedTextValues.Add(text.Text);
                if (text.Box.Count >= 2)
                {
                    capture.AddStoredText(text.Box);
                }
            }

            return capture;
        }

        public bool Start() => true;
        public void Finish() { }
        /// <summary>
        /// Lets the export stop early once the progress reports cancellation.
        /// </summary>
        public bool IsCanceled() => _progress?.IsCanceled == true;
        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }
        public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
        public void OnElementEnd(ElementId elementId) { }

        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            // Non-target elements are skipped together with their content, and so are top-level
            // elements that come through a link. A linked target nested inside one already being
            // recorded is kept.
            if (!_targetIds.Contains(node.ElementId) || node.LinkInstanceId != ElementId.InvalidElementId && _depth == 0)
            {
                return RenderNodeAction.Skip;
            }

            _currentId = node.ElementId;
            _depth++;
            // A tag drawn more than once keeps adding to its first capture.
            if (!Captures.ContainsKey(node.ElementId))
            {
                Captures[node.ElementId] = new TagFootprintCapture { DrawingFrame = DrawingFrame };
            }

            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            // Only the end that matches the tag being recorded unwinds the depth. When the depth
            // reaches zero the capture is complete, and progress and OnCaptureCompleted are
            // notified the first time only.
            if (_currentId == node.ElementId && _depth > 0)
            {
                _depth--;
                if (_depth == 0)
                {
                    _currentId = null;
                    if (_completedIds.Add(node.ElementId))
                    {
                        _progress?.ReportUnit();
                        OnCaptureCompleted?.Invoke(node.ElementId);
                    }
                }
            }
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Every instance is pushed, whether or not it belongs to a target, so the stack stays
            // paired with OnInstanceEnd.
            _instanceTransforms.Push(node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            // The guard leaves an empty stack alone when an end arrives without a matching begin.
            if (_instanceTransforms.Count > 0)
            {
                _instanceTransforms.Pop();
            }
        }

        /// <summary>
        /// Linked model content is never exported into captures.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Skip;
        public void OnLinkEnd(LinkNode node) { }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Faces are tallied but always skipped, so no face content reaches the footprint.
            if (TryGetCurrentCapture(out var capture))
            {
                capture.FaceNodeCount++;
            }

            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node) { }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            // Proceeding inside a capture lets the export deliver the edge as line or polyline
            // segments to the handlers below; outside a capture the node is skipped.
            if (TryGetCurrentCapture(out var capture))
            {
                capture.FaceEdgeNodeCount++;
                return RenderNodeAction.Proceed;
            }

            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                capture.FaceSilhouetteNodeCount++;
                return RenderNodeAction.Proceed;
            }

            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                capture.CurveNodeCount++;
                return RenderNodeAction.Proceed;
            }

            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                capture.PolylineNodeCount++;
                return RenderNodeAction.Proceed;
            }

            return RenderNodeAction.Skip;
        }

        public void OnLineSegment(LineSegment segment)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                // A single segment becomes a two-point geometry set and one exported segment.
                capture.AddGeometry(new[] { segment.StartPoint, segment.EndPoint });
            }
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                capture.AddGeometry(segments.GetVertices());
            }
        }

        public void OnText(TextNode node)
        {
            if (!TryGetCurrentCapture(out var capture))
            {
                return;
            }

            // Uses the innermost open instance's transform, or identity outside any instance; the
            // observer sees the node before the capture stores it.
            var transform = _instanceTransforms.Count > 0 ? _instanceTransforms.Peek() : Transform.Identity;
            // _currentId cannot be null here, because TryGetCurrentCapture has just checked it.
            _onText?.Invoke(_currentId!, node, transform);
            capture.AddText(node, transform);
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            if (TryGetCurrentCapture(out var capture))
            {
                // Polymeshes are only tallied; their points never reach the footprint.
                capture.PolymeshNodeCount++;
            }
        }

        public void OnLight(LightNode node) { }
        public void OnMaterial(MaterialNode node) { }
        public void OnRPC(RPCNode node) { }

        /// <summary>
        /// True only inside a target's element (depth above zero) that already has a capture.
        /// </summary>
        private bool TryGetCurrentCapture(out TagFootprintCapture capture)
        {
            capture = null!;
            return _depth > 0
                && _currentId is not null
                && Captures.TryGetValue(_currentId, out capture!);
        }
    }
}
