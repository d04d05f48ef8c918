/*
 * Turns the text notes and generic annotations visible in a view into raw placement obstacles:
 * polygons for their faces and thick line segments for leaders and drawn strokes.
 * CollectHostAnnotations walks the active view of the host document, and
 * CollectLinkedViewAnnotations walks a view of a linked document. Both run the same two
 * per-element builders, which take geometry in a fixed order of preference: leader curves, then
 * the stored drawing opened once per call, then computed rectangles or bounding-box corners. Every
 * point passes through ProjectPoint, which applies an optional link transform, converts feet to
 * millimetres and optionally projects onto a drawing frame. A cancellation check runs before each
 * element, so a cancel request aborts the whole collection by exception and no partial list is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Stateless helper; all working data lives in locals and in the lists passed between the private
/// methods, so calls from several pipelines do not share state.
/// </summary>
internal static class ViewAnnotationObstacleCollector
{
    // Segments whose squared length in feet is below this are skipped.
    private const double NearZeroSegmentLengthSqFeet = 1e-8d;

    /// <summary>
    /// Builds obstacles for host-document annotations owned by activeView; linked annotations are
    /// handled by CollectLinkedViewAnnotations.
    /// </summary>
    internal static IReadOnlyList<RawViewObstacle> CollectHostAnnotations(
        Document doc,
        View activeView,
        double viewScale,
        ViewLocalCollisionScope localCollisionScope,
        ViewCoordinateFrame? drawingFrame)
    {
        // Obstacles from every accepted element are appended here in collector order, text notes
        // first and generic annotations after them.
        var obstacles = new List<RawViewObstacle>();
        // Stroke thickness grows with the view scale but never drops below 1 mm: scale 100 gives
        // 0.18 × 100 = 18 mm, while scale 2 gives 0.36 and is clamped to 1.0.
        double lineThicknessMm = Math.Max(1.0, 0.18 * viewScale);
        // The tag must agree with ProjectPoint: with no frame, points stay in millimetre model
        // coordinates; with a frame, they are projected onto the drawing plane.
        var coordinateSpace = drawingFrame == null
            ? PlacementObstacleCoordinateSpace.TaggerMillimeters
            : PlacementObstacleCoordinateSpace.DrawingXy;

        // Null when the stored drawings are absent or unreadable; elements then fall back
        // to their bounding boxes.
        StoredDrawingReader? reader = StoredDrawingReader.TryOpen(doc, out string _);
        // These counters feed only the summary log and count only elements that produced at least
        // one obstacle.
        int textNoteCount = 0, textLeaderCount = 0, genericCount = 0;

        // The collector is limited to elements owned by the active view, and the using block
        // disposes it once iteration ends.
        using (var textNoteCollector = new FilteredElementCollector(doc, activeView.Id)
                   .OfClass(typeof(TextNote))
                   .WhereElementIsNotElementType())
        {
            foreach (TextNote note in textNoteCollector.OfType<TextNote>())
            {
                // Throws on cancellation, which abandons the obstacles gathered so far.
                AutoTagLiveProgress.ThrowIfCancelRequested();

                BoundingBoxXYZ? box = TryGetViewBoundingBox(note, activeView);
                // The scope filters only when both the box and the scope exist; an element with no
                // readable box is still built from its leaders and stored drawing.
                if (box != null
                    && localCollisionScope != null
                    && !localCollisionScope.IntersectsAnnotationBox(box, out _))
                {
                    continue;
                }

                // Host elements are already in host coordinates, so no link transform is passed; a
                // frame, when given, still projects them.
                IReadOnlyList<RawViewObstacle> textObstacles = BuildTextNoteObstacles(
                    ElementKey.Host(note.Id.GetIdValue()),
                    note,
                    activeView,
                    box,
                    viewScale,
                    lineThicknessMm,
                    coordinateSpace,
                    drawingFrame,
                    transform: null,
                    reader,
                    out int leaderSegmentCount);
                // Elements that yield nothing are neither added nor counted.
                if (textObstacles.Count > 0)
                {
                    obstacles.AddRange(textObstacles);
                    textNoteCount++;
                    textLeaderCount += leaderSegmentCount;
                }
            }
        }

        // Generic annotations form a second pass over the same view, using the same scope filter
        // as the text notes.
        using (var annotationCollector = new FilteredElementCollector(doc, activeView.Id)
                   .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                   .WhereElementIsNotElementType())
        {
            foreach (Element element in annotationCollector)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();

                // Guards against counting a text note twice in case the category filter also
                // returns it.
                if (element is TextNote)
                {
                    continue;
                }

                BoundingBoxXYZ? box = TryGetViewBoundingBox(element, activeView);
                if (box != null
                    && localCollisionScope != null
                    && !localCollisionScope.IntersectsAnnotationBox(box, out _))
                {
                    continue;
                }

                // Generic annotations need no view scale, because their only computed fallback is
                // the bounding box, not a sized text rectangle.
                IReadOnlyList<RawViewObstacle> generic = BuildGenericAnnotationObstacles(
                    ElementKey.Host(element.Id.GetIdValue()),
                    element,
                    activeView,
                    box,
                    lineThicknessMm,
                    coordinateSpace,
                    drawingFrame,
                    transform: null,
                    reader);
                if (generic.Count > 0)
                {
                    obstacles.AddRange(generic);
                    genericCount++;
                }
            }
        }

        // The summary shows how the total splits between text notes, their leader segments and
        // generic annotations.
        Logger.Info(
            $"ViewAnnotationObstacleCollector: collected {obstacles.Count} host annotation obstacle(s) " +
            $"({textNoteCount} text notes, {textLeaderCount} text leader segments, {genericCount} generic annotations).");

        return obstacles;
    }

    /// <summary>
    /// Same two passes as the host collector, but points go through toHost and are always tagged as
    /// millimetre model coordinates, since no drawing frame is applied. Elements need a box that
    /// passes both the scope and the host crop test.
    /// </summary>
    internal static IReadOnlyList<RawViewObstacle> CollectLinkedViewAnnotations(
        Document sourceDoc,
        View sourceView,
        long linkInstanceId,
        Transform toHost,
        double hostViewScale,
        ViewLocalCollisionScope? scope,
        Rect2D? hostCropBounds)
    {
        var obstacles = new List<RawViewObstacle>();
        // Thickness follows the host scale because the obstacles are placed in the host view, even
        // though the geometry comes from the linked view.
        double lineThicknessMm = Math.Max(1.0, 0.18 * hostViewScale);
        // The reader belongs to the linked document, because the stored drawings are read for the
        // linked view's elements.
        StoredDrawingReader? reader = StoredDrawingReader.TryOpen(sourceDoc, out string _);

        // Linked annotations are projected with the toHost transform into model coordinates;
        // the host view's drawing frame is never applied.
        using (var textNoteCollector = new FilteredElementCollector(sourceDoc, sourceView.Id)
                   .OfClass(typeof(TextNote))
                   .WhereElementIsNotElementType())
        {
            foreach (TextNote note in textNoteCollector.OfType<TextNote>())
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();

                BoundingBoxXYZ? box = TryGetViewBoundingBox(note, sourceView);
                // Unlike the host path, an element without a bounding box is skipped here, because
                // the scope and crop tests cannot run without it.
                if (box == null
                    || !IntersectsLinkedScopeAndCrop(box, toHost, scope, hostCropBounds))
                {
                    continue;
                }

                // The text fallback rectangle uses the linked view's own scale when it is
                // positive, and falls back to the host scale otherwise.
                IReadOnlyList<RawViewObstacle> textObstacles = BuildTextNoteObstacles(
                    ElementKey.Linked(linkInstanceId, note.Id.GetIdValue()),
                    note,
                    sourceView,
                    box,
                    sourceView.Scale > 0 ? sourceView.Scale : hostViewScale,
                    lineThicknessMm,
                    PlacementObstacleCoordinateSpace.TaggerMillimeters,
                    drawingFrame: null,
                    toHost,
                    reader,
                    out _);
                // Empty results are appended harmlessly; no counts are kept for linked elements.
                obstacles.AddRange(textObstacles);
            }
        }

        using (var annotationCollector = new FilteredElementCollector(sourceDoc, sourceView.Id)
                   .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                   .WhereElementIsNotElementType())
        {
            foreach (Element element in annotationCollector)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();

                if (element is TextNote)
                {
                    continue;
                }

                // Generic annotations pass the same box, scope and crop test as linked text notes.
                BoundingBoxXYZ? box = TryGetViewBoundingBox(element, sourceView);
                if (box == null
                    || !IntersectsLinkedScopeAndCrop(box, toHost, scope, hostCropBounds))
                {
                    continue;
                }

                IReadOnlyList<RawViewObstacle> generic = BuildGenericAnnotationObstacles(
                    ElementKey.Linked(linkInstanceId, element.Id.GetIdValue()),
                    element,
                    sourceView,
                    box,
                    lineThicknessMm,
                    PlacementObstacleCoordinateSpace.TaggerMillimeters,
                    drawingFrame: null,
                    toHost,
                    reader);
                obstacles.AddRange(generic);
            }
        }

        return obstacles;
    }

    /// <summary>
    /// Collects face polygons and line segments for one text note, choosing sources in priority
    /// order, and reports through leaderSegmentCount how many segments came from leaders alone.
    /// </summary>
    private static IReadOnlyList<RawViewObstacle> BuildTextNoteObstacles(
        ElementKey elementKey,
        TextNote note,
        View view,
        BoundingBoxXYZ? box,
        double viewScale,
        double lineThicknessMm,
        PlacementObstacleCoordinateSpace coordinateSpace,
        ViewCoordinateFrame? drawingFrame,
        Transform? transform,
        StoredDrawingReader? reader,
        out int leaderSegmentCount)
    {
        var faceCandidates = new List<IReadOnlyList<RawPoint>>();
        var lineSegments = new List<RawLineSegment>();

        // 1) The view-specific leader curves (when authored).
        System.Collections.Generic.IList<Leader>? leaders = TryGetLeaders(note);
        if (leaders != null && leaders.Count > 0)
        {
            AppendLeaderSegments(leaders, lineThicknessMm, drawingFrame, transform, lineSegments);
        }
        // Recorded before the stored-drawing strokes are appended, so the count covers leader
        // segments only.
        leaderSegmentCount = lineSegments.Count;

        // 2) The stored drawing: the boxes of the visible texts, then the drawn outside
        // parts other than face edges.
        StoredDrawing? stored = TryReadStoredDrawing(reader, view, note.Id);
        if (stored != null)
        {
            // The corners of every visible text box are pooled into one point list, so a
            // multi-part note gives a single face candidate rather than one per text.
            var glyphQuad = new List<RawPoint>();
            foreach (StoredDrawnText text in stored.Texts)
            {
                // Hidden texts and boxes with fewer than three corners cannot outline an area and
                // are ignored.
                if (text.Unseen || text.Box.Count < 3)
                {
                    continue;
                }

                foreach (XYZ corner in text.Box)
                {
                    glyphQuad.Add(ProjectPoint(corner, transform, drawingFrame));
                }
            }

            if (glyphQuad.Count >= 3)
            {
                faceCandidates.Add(glyphQuad);
            }

            // Drawn outside parts are used only when no leader segments were collected.
            if (lineSegments.Count == 0 && stored.Outside.Count > 0)
            {
                foreach (StoredDrawnPart part in stored.Outside)
                {
                    if (part.Kind != StoredDrawnPartKind.FaceEdge)
                    {
                        AppendPolylineSegments(part.Points, lineThicknessMm, drawingFrame, transform, lineSegments);
                    }
                }
            }
        }

        // 3) Fallbacks: the text rectangle when leaders exist, otherwise the view bounding box.
        if (faceCandidates.Count == 0)
        {
            // With leaders, the computed text rectangle is used instead of the view box; if that
            // rectangle cannot be built, the note gets no face even when a box exists.
            if (leaders != null && leaders.Count > 0)
            {
                IReadOnlyList<RawPoint>? fallback = TryBuildTextNoteFallbackPolygon(note, viewScale, transform, drawingFrame);
                if (fallback != null && fallback.Count >= 3)
                {
                    faceCandidates.Add(fallback);
                }
            }
            else if (box != null)
            {
                // The bounding-box fallback always yields eight points, so the count check passes
                // whenever a box is present.
                IReadOnlyList<RawPoint> projectedCorners = ProjectBoundingBoxCorners(box, transform, drawingFrame);
                if (projectedCorners.Count >= 3)
                {
                    faceCandidates.Add(projectedCorners);
                }
            }
        }

        // Leader and stroke segments are passed to AssembleObstacles even when no face candidate
        // was found.
        return ViewAnnotationObstacleGeometry.AssembleObstacles(
            elementKey,
            RawViewObstacleKind.TextNote,
            coordinateSpace,
            faceCandidates,
            lineSegments);
    }

    /// <summary>
    /// Builds obstacles for one generic annotation. Unlike text notes, each visible text box
    /// becomes its own face, face-edge strokes are clustered into face polygons, and the bounding
    /// box is used only when nothing else produced geometry.
    /// </summary>
    private static IReadOnlyList<RawViewObstacle> BuildGenericAnnotationObstacles(
        ElementKey elementKey,
        Element element,
        View view,
        BoundingBoxXYZ? box,
        double lineThicknessMm,
        PlacementObstacleCoordinateSpace coordinateSpace,
        ViewCoordinateFrame? drawingFrame,
        Transform? transform,
        StoredDrawingReader? reader)
    {
        var faceCandidates = new List<IReadOnlyList<RawPoint>>();
        var lineSegments = new List<RawLineSegment>();

        // 1) The symbol's own leaders when authored.
        System.Collections.Generic.IList<Leader>? leaders = element is AnnotationSymbol symbol ? TryGetLeaders(symbol) : null;
        if (leaders != null && leaders.Count > 0)
        {
            AppendLeaderSegments(leaders, lineThicknessMm, drawingFrame, transform, lineSegments);
        }

        // Set once the stored drawing contributes a text face, a non-degenerate stroke segment or
        // a clustered face. Leader segments alone do not set it, but they still block the box
        // fallback through the segment count.
        bool hasGeometryCandidate = false;

        // 2) The stored drawing: visible text boxes, face-edge parts clustered into face
        // polygons, and the other drawn parts as line segments.
        StoredDrawing? stored = TryReadStoredDrawing(reader, view, element.Id);
        if (stored != null)
        {
            foreach (StoredDrawnText text in stored.Texts)
            {
                if (text.Unseen || text.Box.Count < 3)
                {
                    continue;
                }

                var quad = text.Box
                    .Select(corner => ProjectPoint(corner, transform, drawingFrame))
                    .ToList();
                faceCandidates.Add(quad);
                hasGeometryCandidate = true;
            }

            var bodyPolylines = new List<IReadOnlyList<RawPoint>>();
            foreach (StoredDrawnPart part in stored.Body)
            {
                if (part.Kind == StoredDrawnPartKind.FaceEdge)
                {
                    // Empty face-edge parts are dropped so the clustering receives only polylines
                    // with points.
                    if (part.Points.Count > 0)
                    {
                        bodyPolylines.Add(part.Points.Select(p => ProjectPoint(p, transform, drawingFrame)).ToList());
                    }
                }
                else
                {
                    // Comparing the count before and after shows whether the part added any
                    // segment, since AppendSegment silently drops degenerate ones.
                    int before = lineSegments.Count;
                    AppendPolylineSegments(part.Points, lineThicknessMm, drawingFrame, transform, lineSegments);
                    if (lineSegments.Count > before)
                    {
                        hasGeometryCandidate = true;
                    }
                }
            }

            // Outside parts other than face edges are used only when the symbol has no leaders.
            bool includeBody = leaders == null || leaders.Count == 0;
            foreach (StoredDrawnPart part in stored.Outside)
            {
                if (part.Kind == StoredDrawnPartKind.FaceEdge)
                {
                    if (part.Points.Count > 0)
                    {
                        bodyPolylines.Add(part.Points.Select(p => ProjectPoint(p, transform, drawingFrame)).ToList());
                    }
                }
                else if (includeBody)
                {
                    int before = lineSegments.Count;
                    AppendPolylineSegments(part.Points, lineThicknessMm, drawingFrame, transform, lineSegments);
                    if (lineSegments.Count > before)
                    {
                        hasGeometryCandidate = true;
                    }
                }
            }

            if (bodyPolylines.Count > 0)
            {
                IReadOnlyList<IReadOnlyList<RawPoint>> faces =
                    ViewAnnotationObstacleGeometry.BuildClusteredFacePolygons(bodyPolylines, 1.0);
                if (faces.Count > 0)
                {
                    faceCandidates.AddRange(faces);
                    hasGeometryCandidate = true;
                }
            }
        }

        // Example: a symbol with no stored drawing and no leaders falls back to its eight
        // projected box corners, while one whose only content is a leader keeps just the leader
        // segments.
        if (!hasGeometryCandidate && lineSegments.Count == 0 && box != null)
        {
            IReadOnlyList<RawPoint> projectedCorners = ProjectBoundingBoxCorners(box, transform, drawingFrame);
            if (projectedCorners.Count >= 3)
            {
                faceCandidates.Add(projectedCorners);
            }
        }

        return ViewAnnotationObstacleGeometry.AssembleObstacles(
            elementKey,
            RawViewObstacleKind.GenericAnnotation,
            coordinateSpace,
            faceCandidates,
            lineSegments);
    }

    /// <summary>
    /// Converts each leader into projected segments: a straight leader becomes one segment from
    /// anchor to end, an arc leader becomes its tessellated chord segments, and any other shape
    /// becomes two segments through the elbow.
    /// </summary>
    private static void AppendLeaderSegments(
        System.Collections.Generic.IList<Leader> leaders,
        double lineThicknessMm,
        ViewCoordinateFrame? drawingFrame,
        Transform? transform,
        List<RawLineSegment> lines)
    {
        foreach (Leader leader in leaders)
        {
            // Null entries and leaders whose properties cannot be read are skipped individually,
            // so one bad leader does not drop the others.
            if (leader == null)
            {
                continue;
            }

            XYZ anchor;
            XYZ elbow;
            XYZ end;
            LeaderShape shape;
            try
            {
                anchor = leader.Anchor;
                elbow = leader.Elbow;
                end = leader.End;
                shape = leader.LeaderShape;
            }
            catch (Exception)
            {
                continue;
            }

            if (shape == LeaderShape.Straight)
            {
                // The elbow is ignored for straight leaders.
                AppendSegment(anchor, end, lineThicknessMm, drawingFrame, transform, lines);
                continue;
            }

            if (shape == LeaderShape.Arc)
            {
                try
                {
                    // Builds the arc from its two end points and a third point, the elbow, on the
                    // arc. If creation or tessellation throws, the catch below sends control to
                    // the two-segment elbow polyline.
                    using (var arc = Arc.Create(anchor, end, elbow))
                    {
                        System.Collections.Generic.IList<XYZ> points = arc.Tessellate();
                        // Consecutive tessellation points become segments, so n points give n − 1
                        // segments before degenerate ones are dropped.
                        for (int index = 0; index < points.Count - 1; index++)
                        {
                            AppendSegment(points[index], points[index + 1], lineThicknessMm, drawingFrame, transform, lines);
                        }

                        // Leaving here skips the elbow fallback once the arc succeeded.
                        continue;
                    }
                }
                catch (Exception)
                {
                    // Fall back to the elbow polyline below.
                }
            }

            // Reached for arc leaders whose arc failed and for every shape other than straight or
            // arc.
            AppendSegment(anchor, elbow, lineThicknessMm, drawingFrame, transform, lines);
            AppendSegment(elbow, end, lineThicknessMm, drawingFrame, transform, lines);
        }
    }

    /// <summary>
    /// Joins consecutive points into segments; lists with fewer than two points add nothing because
    /// the loop bound is then zero or negative.
    /// </summary>
    private static void AppendPolylineSegments(
        IReadOnlyList<XYZ> points,
        double lineThicknessMm,
        ViewCoordinateFrame? drawingFrame,
        Transform? transform,
        List<RawLineSegment> lines)
    {
        for (int index = 0; index < points.Count - 1; index++)
        {
            AppendSegment(points[index], points[index + 1], lineThicknessMm, drawingFrame, transform, lines);
        }
    }

    /// <summary>
    /// Adds one projected segment unless it is degenerate, either in model space or after
    /// projection.
    /// </summary>
    private static void AppendSegment(
        XYZ start,
        XYZ end,
        double lineThicknessMm,
        ViewCoordinateFrame? drawingFrame,
        Transform? transform,
        List<RawLineSegment> lines)
    {
        // Skip degenerate / near-zero-length segments before projecting.
        if (IsNearZeroLength(start, end))
        {
            // The 3D check uses feet: squared length below 1e-8, that is, length below 1e-4 ft.
            return;
        }

        RawPoint projectedStart = ProjectPoint(start, transform, drawingFrame);
        RawPoint projectedEnd = ProjectPoint(end, transform, drawingFrame);

        // Also drop segments that collapse under projection (e.g. pure-Z segments
        // that vanish in the 2D projection).
        double dx = projectedEnd.X - projectedStart.X;
        double dy = projectedEnd.Y - projectedStart.Y;
        // The 2D check runs on projected millimetre coordinates: a segment running straight along
        // the view depth keeps its 3D length but projects to nearly one point, so a squared length
        // up to 1e-6 (length up to 0.001) is dropped.
        if (dx * dx + dy * dy <= 1e-6)
        {
            return;
        }

        lines.Add(new RawLineSegment(projectedStart, projectedEnd, lineThicknessMm));
    }

    /// <summary>
    /// Rebuilds the note's text rectangle from its size, orientation and alignment, returning four
    /// corners ordered bottom-left, bottom-right, top-right, top-left. It returns null for zero
    /// size, zero-length directions or any exception while reading the note.
    /// </summary>
    private static IReadOnlyList<RawPoint>? TryBuildTextNoteFallbackPolygon(
        TextNote note,
        double viewScale,
        Transform? transform,
        ViewCoordinateFrame? drawingFrame)
    {
        try
        {
            // The note's width and height are multiplied by the view scale before the rectangle is
            // built around Coord.
            double width = note.Width * viewScale;
            double height = note.Height * viewScale;
            if (width <= 1e-6 || height <= 1e-6)
            {
                return null;
            }

            XYZ baseDirection = note.BaseDirection;
            XYZ upDirection = note.UpDirection;
            if (baseDirection.GetLength() <= 1e-6 || upDirection.GetLength() <= 1e-6)
            {
                return null;
            }

            baseDirection = baseDirection.Normalize();
            upDirection = upDirection.Normalize();

            XYZ origin = note.Coord;
            // The horizontal alignment sets where the rectangle starts relative to Coord along the
            // base direction: right-aligned text starts at −width, centred text at −width/2, and
            // any other alignment at 0.
            double left = note.HorizontalAlignment == HorizontalTextAlignment.Right
                ? -width
                : note.HorizontalAlignment == HorizontalTextAlignment.Center
                    ? -width * 0.5
                    : 0.0;
            double right = left + width;
            // The vertical alignment likewise sets the top edge along the up direction. Example:
            // width 2 and height 1 with centre and middle alignment give left −1, right 1, top
            // 0.5, bottom −0.5, a rectangle centred on Coord.
            double top = note.VerticalAlignment == VerticalTextAlignment.Bottom
                ? height
                : note.VerticalAlignment == VerticalTextAlignment.Middle
                    ? height * 0.5
                    : 0.0;
            double bottom = top - height;

            return new[]
            {
                ProjectPoint(origin + baseDirection * left + upDirection * bottom, transform, drawingFrame),
                ProjectPoint(origin + baseDirection * right + upDirection * bottom, transform, drawingFrame),
                ProjectPoint(origin + baseDirection * right + upDirection * top, transform, drawingFrame),
                ProjectPoint(origin + baseDirection * left + upDirection * top, transform, drawingFrame)
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Projects all eight corners of the box with no hull or deduplication, so a flat box gives
    /// repeated planar points.
    /// </summary>
    private static IReadOnlyList<RawPoint> ProjectBoundingBoxCorners(
        BoundingBoxXYZ box,
        Transform? transform,
        ViewCoordinateFrame? drawingFrame)
    {
        Transform localTransform = box.Transform ?? Transform.Identity;
        // The box's own transform is applied first, then the link transform; ProjectPoint below
        // receives a null transform so the link transform is not applied twice.
        Transform combined = transform == null ? localTransform : transform.Multiply(localTransform);

        XYZ min = box.Min;
        XYZ max = box.Max;
        var corners = new List<RawPoint>(8);
        foreach (double x in new[] { min.X, max.X })
        {
            foreach (double y in new[] { min.Y, max.Y })
            {
                foreach (double z in new[] { min.Z, max.Z })
                {
                    XYZ support = combined.OfPoint(new XYZ(x, y, z));
                    corners.Add(ProjectPoint(support, null, drawingFrame));
                }
            }
        }

        return corners;
    }

    /// <summary>
    /// Accepts a linked element only if its box, moved into host coordinates, meets the collision
    /// scope when one is given and meets the host crop when one is given.
    /// </summary>
    private static bool IntersectsLinkedScopeAndCrop(
        BoundingBoxXYZ box,
        Transform toHost,
        ViewLocalCollisionScope? scope,
        Rect2D? hostCropBounds)
    {
        // Box corners are local to the box's transform, so it is combined with toHost before
        // re-bounding.
        Transform hostSpace = toHost.Multiply(box.Transform ?? Transform.Identity);
        BoundingBoxXYZ transformed = TransformBounds(box.Min, box.Max, hostSpace);

        if (scope != null && !scope.IntersectsAnnotationBox(transformed, out _))
        {
            return false;
        }

        if (hostCropBounds.HasValue)
        {
            // The crop test compares only the XY extents in millimetres; a box the converter
            // cannot express is rejected.
            RawBoundingBox? mmBox = Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMmBoundingBox(transformed);
            if (mmBox == null || !hostCropBounds.Value.Intersects(new Rect2D(mmBox.Min.X, mmBox.Min.Y, mmBox.Max.X, mmBox.Max.Y)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the axis-aligned box enclosing the eight transformed corners, with the default
    /// transform. A rotation enlarges it: a unit square turned 45° about the origin spans X from
    /// −0.707 to 0.707 and Y from 0 to 1.414.
    /// </summary>
    private static BoundingBoxXYZ TransformBounds(XYZ min, XYZ max, Transform transform)
    {
        // Infinite seeds let the first corner set every bound; the nested loops always visit all
        // eight corners.
        double outputMinX = double.PositiveInfinity;
        double outputMinY = double.PositiveInfinity;
        double outputMinZ = double.PositiveInfinity;
        double outputMaxX = double.NegativeInfinity;
        double outputMaxY = double.NegativeInfinity;
        double outputMaxZ = double.NegativeInfinity;

        foreach (double x in new[] { min.X, max.X })
        {
            foreach (double y in new[] { min.Y, max.Y })
            {
                foreach (double z in new[] { min.Z, max.Z })
                {
                    XYZ support = transform.OfPoint(new XYZ(x, y, z));
                    outputMinX = Math.Min(outputMinX, support.X);
                    outputMinY = Math.Min(outputMinY, support.Y);
                    outputMinZ = Math.Min(outputMinZ, support.Z);
                    outputMaxX = Math.Max(outputMaxX, support.X);
                    outputMaxY = Math.Max(outputMaxY, support.Y);
                    outputMaxZ = Math.Max(outputMaxZ, support.Z);
                }
            }
        }

        return new BoundingBoxXYZ
        {
            Min = new XYZ(outputMinX, outputMinY, outputMinZ),
            Max = new XYZ(outputMaxX, outputMaxY, outputMaxZ)
        };
    }

    /// <summary>
    /// Applies the optional transform in feet, converts to millimetres, and with a drawing frame
    /// replaces the point by its view-plane position in millimetres, keeping the view depth as Z.
    /// </summary>
    private static RawPoint ProjectPoint(XYZ pointFeet, Transform? transform, ViewCoordinateFrame? drawingFrame)
    {
        RawPoint mmPoint = Galvoto.Revit.Adapters.Geometry.RevitUnitConverter.ToMmPoint(transform == null ? pointFeet : transform.OfPoint(pointFeet));
        if (drawingFrame == null)
        {
            return mmPoint;
        }

        Point3D worldPoint = new Point3D(mmPoint.X, mmPoint.Y, mmPoint.Z);
        Point2D drawPoint = drawingFrame.ProjectModelPointToViewMm(worldPoint);
        return new RawPoint(drawPoint.X, drawPoint.Y, drawingFrame.GetViewDepthMm(worldPoint));
    }

    /// <summary>
    /// A missing reader or a failed read both give null, which sends the builders to their computed
    /// fallbacks.
    /// </summary>
    private static StoredDrawing? TryReadStoredDrawing(StoredDrawingReader? reader, View view, ElementId elementId)
    {
        if (reader == null)
        {
            return null;
        }

        try
        {
            return reader.ReadDrawing(view, elementId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Failure to read the box is treated the same as having no box in the view.
    /// </summary>
    private static BoundingBoxXYZ? TryGetViewBoundingBox(Element element, View view)
    {
        try
        {
            return element.get_BoundingBox(view);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A failure to read leaders is treated as having none.
    /// </summary>
    private static System.Collections.Generic.IList<Leader>? TryGetLeaders(TextNote note)
    {
        try
        {
            return note.GetLeaders();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Same failure handling as the text-note overload.
    /// </summary>
    private static System.Collections.Generic.IList<Leader>? TryGetLeaders(AnnotationSymbol symbol)
    {
        try
        {
            return symbol.GetLeaders();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Measures the squared 3D distance in feet, avoiding a square root; the threshold is compared
    /// against the squared value.
    /// </summary>
    private static bool IsNearZeroLength(XYZ start, XYZ end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double dz = end.Z - start.Z;
        return (dx * dx) + (dy * dy) + (dz * dz) < NearZeroSegmentLengthSqFeet;
    }
}
