using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// The live drawing of one view, restaged as a projection the round's obstacle set reads.
/// </summary>
internal sealed class DimensionViewDrawing
{
    private readonly EmzViewDrawing _drawing;
    private readonly ViewCoordinateFrame _frame;

    // The paper-to-drawing map, fitted from the view's own orientation.
    private readonly double _a, _b, _c, _d, _e, _f;

    private DimensionViewDrawing(EmzViewDrawing drawing, View view, ViewCoordinateFrame frame)
    {
        _drawing = drawing;
        _frame = frame;
        Drawn = drawing.Elements.Select(e => e.Visual.Key).ToHashSet();

        // An affine map fitted to three points of the view.
        XYZ origin = view.Origin;
        XYZ[] points = [origin, origin + view.RightDirection * SampleFeet, origin + view.UpDirection * SampleFeet];
        var paper = points.Select(p => drawing.Frame.ToPaper(p)).ToArray();
        var mapped = points.Select(p => DrawingSpaceObstacleProjection.ProjectModelFeet(p, frame)).ToArray();

        double p21 = paper[1].Item1 - paper[0].Item1, p31 = paper[2].Item1 - paper[0].Item1;
        double p22 = paper[1].Item2 - paper[0].Item2, p32 = paper[2].Item2 - paper[0].Item2;
        // The three paper points must not be collinear: a zero determinant makes every
        // coefficient, and so every mapped point, infinite or NaN.
        double determinant = p21 * p32 - p31 * p22;
        double m21 = mapped[1].X - mapped[0].X, m31 = mapped[2].X - mapped[0].X;
        double m22 = mapped[1].Y - mapped[0].Y, m32 = mapped[2].Y - mapped[0].Y;

        // Cramer's rule on the two offset pairs. With paper offsets (100, 0) and (0, 100) the
        // determinant is 10000, and with m21 = 50 and m31 = 0, _a is 5000 / 10000 = 0.5.
        _a = (m21 * p32 - m31 * p22) / determinant;
        _b = (m31 * p21 - m21 * p31) / determinant;
        _d = (m22 * p32 - m32 * p22) / determinant;
        _e = (m32 * p21 - m22 * p31) / determinant;
        // The translation lands the first sample, the view origin, exactly on its mapped point.
        _c = mapped[0].X - _a * paper[0].Item1 - _b * paper[0].Item2;
        _f = mapped[0].Y - _d * paper[0].Item1 - _e * paper[0].Item2;
    }

    /// <summary>The geometry keys of everything this view has drawn.</summary>
    public ICollection<(long, long)> Drawn { get; }

    /// <summary>Captures the drawing of one view for a dimensioning round.</summary>
    public static DimensionViewDrawing Read(Document document, View view, ViewCoordinateFrame frame)
        => new(EmzViewDrawingCapture.Capture(document, view), view, frame);

    /// <summary>
    /// The piece geometry of one round, in the drawing's coordinates.
    /// </summary>
    public IEnumerable<DimensionAvoidanceObstacle> Obstacles(DimensionAvoid avoid,
        ICollection<EmzTrade> dimensioned, long? runLink, IReadOnlyCollection<Rect2D>? regionsMm,
        double maximumPieceMm)
    {
        // With no run link, only elements whose LinkInstanceId is -1 can take the halftone
        // exception below.
        long runLayer = runLink ?? -1;
        // One span touches a handful of candidates most of the time, so the index pays for itself
        // whenever it is not simply one big region.
        var regions = regionsMm is null ? null : new RegionGrid(regionsMm);
        foreach (EmzViewDrawingElement element in _drawing.Elements)
        {
            ViewVisualElement visual = element.Visual;
            if (visual.IsAnnotation || element.Trade == EmzTrade.Other || visual.Segments.SegmentCount == 0)
                continue;

            bool tested = dimensioned.Contains(element.Trade);
            // A non-blocking element is kept only when it is halftone, of a dimensioned trade and
            // in the run's own link layer.
            if (!element.MayBlock && !(element.IsHalftone && tested && visual.LinkInstanceId == runLayer))
                continue;
            // A dimensioned trade is kept whatever its avoid flag says.
            if (!tested && !avoid.Avoids(element.Trade))
                continue;

            ViewVisualSegmentBuffer batch = visual.Segments;
            if (regions is not null)
            {
                Rect2D batchBounds = Rect2D.FromPoints(ToDrawing(batch.MinX, batch.MinY),
                    ToDrawing(batch.MaxX, batch.MaxY));
                // The whole batch is dropped before any segment is decoded. The per-segment test
                // below then narrows further.
                if (!regions.Touches(batchBounds))
                    continue;
            }

            // Gives "Model 345" for host geometry and "Model 12:345" for geometry from link
            // instance 12.
            string id = $"Model {(visual.LinkInstanceId < 0 ? "" : $"{visual.LinkInstanceId}:")}{visual.ElementId}";
            byte[] raw = batch.RawBytes;
            int offset = 0;
            // Each segment takes 24 bytes. Floats at offsets 0, 4, 8 and 12 give start X, start Y,
            // end X and end Y in paper coordinates, and the last 8 bytes are not read here.
            for (int i = 0; i < batch.SegmentCount; i++, offset += 24)
            {
                Point2D start = ToDrawing(BitConverter.ToSingle(raw, offset),
                    BitConverter.ToSingle(raw, offset + 4));
                Point2D end = ToDrawing(BitConverter.ToSingle(raw, offset + 8),
                    BitConverter.ToSingle(raw, offset + 12));
                if (regions is not null && !regions.Touches(Rect2D.FromPoints(start, end)))
                    continue;
                foreach (DimensionAvoidanceObstacle part in DimensionObstacleShapes.Segment(id,
                             DimensionObstacleKind.SegmentLine, start, end, maximumPieceMm))
                    yield return part;
            }
        }
    }

    private Point2D ToDrawing(double x, double y) => new(_a * x + _b * y + _c, _d * x + _e * y + _f);

    // How far the two sample points lie from the view origin, in model feet. Far enough that the
    // division is well conditioned, well inside any plan a grid is placed on.
    private const double SampleFeet = 10;

    /// <summary>
    /// Regions grouped into uniform cells, so a drawing is not tested against every one of them.
    /// </summary>
    private sealed class RegionGrid
    {
        private readonly Rect2D[] _regions;
        private readonly Dictionary<(int, int), List<int>> _cells = [];
        private readonly double _cell;

        public RegionGrid(IReadOnlyCollection<Rect2D> regions)
        {
            _regions = [.. regions];
            double total = 0;
            foreach (Rect2D region in _regions)
                total += System.Math.Max(region.MaxX - region.MinX, region.MaxY - region.MinY);
            // The cell size is the mean of each region's larger side, never under 100. Regions 300
            // and 500 across give 400.
            _cell = System.Math.Max(100, _regions.Length == 0 ? 1 : total / _regions.Length);

            for (int index = 0; index < _regions.Length; index++)
            {
                var (first, second, last, far) = Cells(_regions[index]);
                for (int x = first; x <= last; x++)
                    for (int y = second; y <= far; y++)
                    {
                        if (!_cells.TryGetValue((x, y), out List<int>? members))
                            _cells[(x, y)] = members = [];
                        members.Add(index);
                    }
            }
        }

        /// <summary>Whether any region overlaps the given, touching edges included.</summary>
        public bool Touches(Rect2D bounds)
        {
            var (first, second, last, far) = Cells(bounds);
            // When the bounds cover more cells than there are regions, scanning every region costs
            // less than walking the cells.
            if ((long)(last - first + 1) * (far - second + 1) > _regions.Length)
                return _regions.Any(bounds.Intersects);
            for (int x = first; x <= last; x++)
                for (int y = second; y <= far; y++)
                {
                    if (!_cells.TryGetValue((x, y), out List<int>? members))
                        continue;
                    foreach (int index in members)
                        if (_regions[index].Intersects(bounds))
                            return true;
                }
            return false;
        }

        private (int FirstX, int FirstY, int LastX, int LastY) Cells(Rect2D r) =>
            (Cell(r.MinX), Cell(r.MinY), Cell(r.MaxX), Cell(r.MaxY));

        // A cell is an integer, so a coordinate the planner can produce as far out as it likes is clamped
        // first.
        private int Cell(double v) => (int)System.Math.Floor(System.Math.Max(int.MinValue / 2.0,
            System.Math.Min(int.MaxValue / 2.0, v / _cell)));
    }
}
