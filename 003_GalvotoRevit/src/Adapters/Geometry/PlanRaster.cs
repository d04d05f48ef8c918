using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// A square-cell occupancy grid over a plan frame's U/V: geometry is drawn into it, holes and narrow gaps are filled,
/// and the result is read back as corner loops, rectangles or a mask. Cell (i, j) covers
/// [OriginU + i·cell, OriginU + (i+1)·cell] × [OriginV + j·cell, OriginV + (j+1)·cell].
/// </summary>
internal sealed class PlanRaster
{
    private readonly double _originU;
    private readonly double _originV;
    private readonly double _cellMm;
    private bool[] _cells;

    private PlanRaster(double originU, double originV, double cellMm, int width, int height)
    {
        _originU = originU;
        _originV = originV;
        _cellMm = cellMm;
        Width = width;
        Height = height;
        _cells = new bool[width * height];
    }

    public int Width { get; }

    public int Height { get; }

    public int OnCount
    {
        get
        {
            var count = 0;
            foreach (var on in _cells)
                if (on) count++;
            return count;
        }
    }

    /// <summary>A grid over the geometry's bounds with <paramref name="marginCells"/> of background on every side.</summary>
    public static PlanRaster Create(PlanGeometry geometry, double cellMm, int marginCells)
    {
        var width = (int)Math.Ceiling((geometry.MaxU - geometry.MinU) / cellMm) + 1 + 2 * marginCells;
        var height = (int)Math.Ceiling((geometry.MaxV - geometry.MinV) / cellMm) + 1 + 2 * marginCells;
        return new PlanRaster(geometry.MinU - marginCells * cellMm, geometry.MinV - marginCells * cellMm, cellMm, width, height);
    }

    public UvPoint CornerToUv(int x, int y) => new(_originU + x * _cellMm, _originV + y * _cellMm);

    /// <summary>Turns on every cell whose centre lies in the triangle, and the cells its edges cross, so slivers stay.</summary>
    public void FillTriangle(UvTriangle triangle)
    {
        var (i0, j0) = Cell(Math.Min(triangle.A.U, Math.Min(triangle.B.U, triangle.C.U)), Math.Min(triangle.A.V, Math.Min(triangle.B.V, triangle.C.V)));
        var (i1, j1) = Cell(Math.Max(triangle.A.U, Math.Max(triangle.B.U, triangle.C.U)), Math.Max(triangle.A.V, Math.Max(triangle.B.V, triangle.C.V)));
        for (var j = j0; j <= j1; j++)
        {
            for (var i = i0; i <= i1; i++)
            {
                var p = new UvPoint(_originU + (i + 0.5) * _cellMm, _originV + (j + 0.5) * _cellMm);
                var d1 = Side(triangle.A, triangle.B, p);
                var d2 = Side(triangle.B, triangle.C, p);
                var d3 = Side(triangle.C, triangle.A, p);
                var hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
                var hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
                if (!(hasNegative && hasPositive))
                    Set(i, j);
            }
        }

        StrokeSegment(new UvSegment(triangle.A, triangle.B));
        StrokeSegment(new UvSegment(triangle.B, triangle.C));
        StrokeSegment(new UvSegment(triangle.C, triangle.A));
    }

    /// <summary>Turns on every cell the segment passes through, sampled at half a cell.</summary>
    public void StrokeSegment(UvSegment segment)
    {
        var du = segment.B.U - segment.A.U;
        var dv = segment.B.V - segment.A.V;
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(du * du + dv * dv) / (_cellMm / 2)));
        for (var s = 0; s <= steps; s++)
        {
            var (i, j) = Cell(segment.A.U + du * s / steps, segment.A.V + dv * s / steps);
            Set(i, j);
        }
    }

    /// <summary>Background that the border cannot reach (4-connected) is enclosed, and becomes on.</summary>
    public void FillEnclosedBackground()
    {
        var outside = new bool[_cells.Length];
        var stack = new Stack<int>();
        void Seed(int i, int j)
        {
            var index = j * Width + i;
            if (!_cells[index] && !outside[index])
            {
                outside[index] = true;
                stack.Push(index);
            }
        }

        for (var i = 0; i < Width; i++) { Seed(i, 0); Seed(i, Height - 1); }
        for (var j = 0; j < Height; j++) { Seed(0, j); Seed(Width - 1, j); }
        while (stack.Count > 0)
        {
            var index = stack.Pop();
            int i = index % Width, j = index / Width;
            if (i > 0) Seed(i - 1, j);
            if (i + 1 < Width) Seed(i + 1, j);
            if (j > 0) Seed(i, j - 1);
            if (j + 1 < Height) Seed(i, j + 1);
        }

        for (var index = 0; index < _cells.Length; index++)
            if (!outside[index]) _cells[index] = true;
    }

    public MetalMask SnapshotMask() => new((bool[])_cells.Clone(), Width, Height, _originU, _originV, _cellMm);

    /// <summary>Closes background gaps up to 2·<paramref name="radiusCells"/> wide: grow the shape by the radius, then shrink it back.</summary>
    public void CloseNarrowBackground(int radiusCells)
    {
        if (radiusCells <= 0) return;
        _cells = Grow(_cells, radiusCells, value: true);
        _cells = Grow(_cells, radiusCells, value: false);
    }

    /// <summary>
    /// Boxes short steps of the outline: a background run of at most <paramref name="jitterCells"/> cells that is closed by
    /// on cells at both ends, along a row or a column, and that lies within <paramref name="detailCells"/> of the shape's
    /// edge, is filled. Repeats until nothing changes or <paramref name="maxPasses"/> passes ran; returns the passes that
    /// changed the grid.
    /// </summary>
    public int BoxShortSteps(int detailCells, int jitterCells, int maxPasses)
    {
        var changedPasses = 0;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var changed = false;
            var near = Grow(_cells, Math.Max(1, detailCells), value: true);
            for (var j = 0; j < Height; j++)
                changed |= FillShortRuns(j * Width, 1, Width, jitterCells, near);
            for (var i = 0; i < Width; i++)
                changed |= FillShortRuns(i, Width, Height, jitterCells, near);
            if (!changed) break;
            changedPasses++;
        }

        return changedPasses;
    }

    /// <summary>
    /// The outlines of the on regions as grid-corner loops: outer loops run counter-clockwise (IsOuter), holes clockwise.
    /// Only the corners where the outline turns are kept.
    /// </summary>
    public IReadOnlyList<GridLoop> TraceLoops()
    {
        // Directed boundary edges keep the on cells on their left.
        var edges = new Dictionary<(int, int), List<(int, int)>>();
        void Add((int, int) from, (int, int) to)
        {
            if (!edges.TryGetValue(from, out var list)) edges[from] = list = new List<(int, int)>(1);
            list.Add(to);
        }

        for (var j = 0; j < Height; j++)
        {
            for (var i = 0; i < Width; i++)
            {
                if (!On(i, j)) continue;
                if (!On(i, j - 1)) Add((i, j), (i + 1, j));
                if (!On(i + 1, j)) Add((i + 1, j), (i + 1, j + 1));
                if (!On(i, j + 1)) Add((i + 1, j + 1), (i, j + 1));
                if (!On(i - 1, j)) Add((i, j + 1), (i, j));
            }
        }

        var loops = new List<GridLoop>();
        while (edges.Count > 0)
        {
            var start = First(edges);
            var path = new List<(int, int)> { start };
            var current = start;
            (int, int)? previous = null;
            while (true)
            {
                var next = Take(edges, current, previous);
                if (next == start) break;
                path.Add(next);
                previous = current;
                current = next;
            }

            var corners = Turns(path);
            loops.Add(new GridLoop(corners, SignedArea(corners) > 0));
        }

        return loops;
    }

    /// <summary>Covers the on cells with rectangles, greedily: each grows along its row, then over the rows above.</summary>
    public IReadOnlyList<UvRect> PartitionIntoRectangles()
    {
        var used = new bool[_cells.Length];
        var rectangles = new List<UvRect>();
        for (var j = 0; j < Height; j++)
        {
            for (var i = 0; i < Width; i++)
            {
                if (!_cells[j * Width + i] || used[j * Width + i]) continue;
                var right = i;
                while (right + 1 < Width && _cells[j * Width + right + 1] && !used[j * Width + right + 1]) right++;
                var top = j;
                while (top + 1 < Height && RowFree(top + 1, i, right, used)) top++;
                for (var y = j; y <= top; y++)
                    for (var x = i; x <= right; x++)
                        used[y * Width + x] = true;
                var min = CornerToUv(i, j);
                var max = CornerToUv(right + 1, top + 1);
                rectangles.Add(new UvRect(min.U, min.V, max.U, max.V));
            }
        }

        return rectangles;
    }

    private bool RowFree(int j, int from, int to, bool[] used)
    {
        for (var x = from; x <= to; x++)
            if (!_cells[j * Width + x] || used[j * Width + x]) return false;
        return true;
    }

    private bool FillShortRuns(int start, int stride, int count, int maxRun, bool[] near)
    {
        var changed = false;
        var lastOn = -1;
        for (var k = 0; k < count; k++)
        {
            var index = start + k * stride;
            if (!_cells[index]) continue;
            var run = k - lastOn - 1;
            if (lastOn >= 0 && run > 0 && run <= maxRun)
            {
                for (var f = lastOn + 1; f < k; f++)
                {
                    var fill = start + f * stride;
                    if (near[fill] && !_cells[fill])
                    {
                        _cells[fill] = true;
                        changed = true;
                    }
                }
            }

            lastOn = k;
        }

        return changed;
    }

    /// <summary>Chebyshev growth of the cells equal to <paramref name="value"/> by <paramref name="radius"/>; outside the grid counts as background.</summary>
    private bool[] Grow(bool[] cells, int radius, bool value)
    {
        var rows = new bool[cells.Length];
        for (var j = 0; j < Height; j++)
            for (var i = 0; i < Width; i++)
                rows[j * Width + i] = Any(cells, i, j, radius, 1, 0, value);
        var result = new bool[cells.Length];
        for (var j = 0; j < Height; j++)
            for (var i = 0; i < Width; i++)
                result[j * Width + i] = Any(rows, i, j, radius, 0, 1, value);
        return result;
    }

    private bool Any(bool[] cells, int i, int j, int radius, int di, int dj, bool value)
    {
        for (var r = -radius; r <= radius; r++)
        {
            int x = i + r * di, y = j + r * dj;
            var cell = x >= 0 && x < Width && y >= 0 && y < Height ? cells[y * Width + x] : false;
            if (cell == value) return value;
        }

        return !value;
    }

    private bool On(int i, int j) => i >= 0 && i < Width && j >= 0 && j < Height && _cells[j * Width + i];

    private void Set(int i, int j)
    {
        if (i >= 0 && i < Width && j >= 0 && j < Height) _cells[j * Width + i] = true;
    }

    private (int I, int J) Cell(double u, double v) =>
        ((int)Math.Floor((u - _originU) / _cellMm), (int)Math.Floor((v - _originV) / _cellMm));

    private static double Side(UvPoint a, UvPoint b, UvPoint p) => (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);

    private static (int, int) First(Dictionary<(int, int), List<(int, int)>> edges)
    {
        foreach (var pair in edges) return pair.Key;
        throw new InvalidOperationException();
    }

    /// <summary>Takes the edge leaving <paramref name="corner"/>; where two leave (cells touching diagonally) the left turn wins, so touching regions stay apart.</summary>
    private static (int, int) Take(Dictionary<(int, int), List<(int, int)>> edges, (int, int) corner, (int, int)? previous)
    {
        var list = edges[corner];
        var index = 0;
        if (list.Count > 1 && previous is { } from)
        {
            var inX = corner.Item1 - from.Item1;
            var inY = corner.Item2 - from.Item2;
            for (var k = 0; k < list.Count; k++)
            {
                var outX = list[k].Item1 - corner.Item1;
                var outY = list[k].Item2 - corner.Item2;
                if (inX * outY - inY * outX > 0) { index = k; break; }
            }
        }

        var next = list[index];
        list.RemoveAt(index);
        if (list.Count == 0) edges.Remove(corner);
        return next;
    }

    private static List<(int, int)> Turns(List<(int, int)> path)
    {
        var corners = new List<(int, int)>();
        for (var k = 0; k < path.Count; k++)
        {
            var before = path[(k + path.Count - 1) % path.Count];
            var at = path[k];
            var after = path[(k + 1) % path.Count];
            var cross = (at.Item1 - before.Item1) * (after.Item2 - at.Item2) - (at.Item2 - before.Item2) * (after.Item1 - at.Item1);
            if (cross != 0) corners.Add(at);
        }

        return corners;
    }

    private static long SignedArea(List<(int, int)> corners)
    {
        long twice = 0;
        for (var k = 0; k < corners.Count; k++)
        {
            var a = corners[k];
            var b = corners[(k + 1) % corners.Count];
            twice += (long)a.Item1 * b.Item2 - (long)b.Item1 * a.Item2;
        }

        return twice;
    }
}
