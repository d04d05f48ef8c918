/*
 * Carries plan geometry in a flat millimetre UV system. PlanFrame converts between Revit world
 * points in feet and that system using an origin and two plan axes. MetalMask keeps a grid of
 * flagged cells as per-row prefix sums, so it can test whether a quadrilateral covers any flagged
 * cell without visiting each cell. PlanGeometry gathers triangles and strokes in UV and grows a
 * bounding box as it goes. A snapshot of that box, taken with MarkModelBoundsComplete, is later
 * compared with the final box to report how far later additions reached beyond it.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// The plan projection result: the frame, stats, outline loops, exact loops, rectangles and metal mask
/// of one extraction, read by every downstream consumer.
/// </summary>
internal sealed record PlanSilhouette(PlanFrame Frame, PlanSilhouetteStats Stats,
    IReadOnlyList<UvPoint[]> Loops, IReadOnlyList<UvPoint[]> ExactLoops,
    IReadOnlyList<UvRect> Rectangles, MetalMask Metal);

internal sealed class PlanFrame
{
    private const double MmPerFoot = 304.8;

    private readonly Autodesk.Revit.DB.XYZ _origin;
    private readonly Autodesk.Revit.DB.XYZ _axisX;
    private readonly Autodesk.Revit.DB.XYZ _axisY;

    public PlanFrame(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ axisX,
        Autodesk.Revit.DB.XYZ axisY)
    {
        _origin = origin;
        _axisX = axisX;
        _axisY = axisY;
    }

    /// <summary>
    /// Projects only the plan offset from the origin onto each axis, so Z is ignored, then scales
    /// feet to millimetres. For example, with origin at zero and axisX (1,0), a point at X = 1 ft
    /// gives U = 304.8.
    /// </summary>
    public UvPoint ToUv(Autodesk.Revit.DB.XYZ point)
    {
        double dx = point.X - _origin.X;
        double dy = point.Y - _origin.Y;
        return new UvPoint(
            (dx * _axisX.X + dy * _axisX.Y) * MmPerFoot,
            (dx * _axisY.X + dy * _axisY.Y) * MmPerFoot);
    }

    /// <summary>
    /// Converts model millimetres back to feet first, so with a zero origin and unit axes, (304.8,
    /// 0) maps to U = 304.8.
    /// </summary>
    public UvPoint ToUvFromMm(double xMm, double yMm)
        => ToUv(new Autodesk.Revit.DB.XYZ(xMm / MmPerFoot, yMm / MmPerFoot, _origin.Z));

    /// <summary>
    /// Builds the world point as a sum of axis multiples at the origin's height. This reverses ToUv
    /// when the axes are unit length and perpendicular in plan.
    /// </summary>
    public Autodesk.Revit.DB.XYZ ToWorld(UvPoint uv)
    {
        double uFeet = uv.U / MmPerFoot;
        double vFeet = uv.V / MmPerFoot;
        return new Autodesk.Revit.DB.XYZ(
            _origin.X + _axisX.X * uFeet + _axisY.X * vFeet,
            _origin.Y + _axisX.Y * uFeet + _axisY.Y * vFeet,
            _origin.Z);
    }

    public (double X, double Y) ToModelMm(UvPoint uv)
    {
        Autodesk.Revit.DB.XYZ world = ToWorld(uv);
        return (world.X * MmPerFoot, world.Y * MmPerFoot);
    }
}

internal sealed class MetalMask
{
    /// <summary>
    /// The grid is width columns by height rows of square cells, each _cellMm wide, starting at
    /// (_originU, _originV).
    /// </summary>
    private readonly int _width;
    private readonly int _height;
    private readonly double _originU;
    private readonly double _originV;
    private readonly double _cellMm;
    /// <summary>
    /// Each row holds width + 1 entries: entry 0 is zero and entry i + 1 counts the set cells in
    /// columns 0..i. For example, row cells 1,0,1 give 0,1,1,2.
    /// </summary>
    private readonly int[] _rowSums;

    public MetalMask(bool[] cells, int width, int height,
        double originU, double originV, double cellMm)
    {
        _width = width;
        _height = height;
        _originU = originU;
        _originV = originV;
        _cellMm = cellMm;
        _rowSums = new int[(width + 1) * height];
        for (int j = 0; j < height; j++)
        {
            int rowBase = j * (width + 1);
            for (int i = 0; i < width; i++)
            {
                _rowSums[rowBase + i + 1] =
                    _rowSums[rowBase + i] + (cells[i * height + j] ? 1 : 0);
            }
        }
    }

    public int MetalCellCount
    {
        get
        {
            int metal = 0;
            for (int j = 0; j < _height; j++)
            {
                // The last entry of each row is that row's total.
                metal += _rowSums[j * (_width + 1) + _width];
            }
            return metal;
        }
    }

    public double CellAreaMm2 => _cellMm * _cellMm;

    /// <summary>
    /// For each grid row the quad's V range overlaps, this clips the row to that range and finds
    /// the quad's U extent there. A prefix-sum difference then counts the set cells in that column
    /// run, and any nonzero count returns true.
    /// </summary>
    public bool TouchesMetal(UvPoint[] quad)
    {
        double quadMinV = double.PositiveInfinity, quadMaxV = double.NegativeInfinity;
        for (int i = 0; i < quad.Length; i++)
        {
            if (quad[i].V < quadMinV) quadMinV = quad[i].V;
            if (quad[i].V > quadMaxV) quadMaxV = quad[i].V;
        }

        int jFirst = FirstOverlappedCell(quadMinV, _originV);
        int jLast = LastOverlappedCell(quadMaxV, _originV, _height);
        // A quad lying wholly above or below the grid leaves this range empty.
        if (jLast < jFirst) return false;

        for (int j = jFirst; j <= jLast; j++)
        {
            double rowLow = _originV + j * _cellMm;
            double rowHigh = rowLow + _cellMm;
            double bandLow = Math.Max(quadMinV, rowLow);
            double bandHigh = Math.Min(quadMaxV, rowHigh);
            if (!TryColumnSpan(quad, bandLow, bandHigh, out double minU, out double maxU)) continue;

            int iFirst = FirstOverlappedCell(minU, _originU);
            int iLast = LastOverlappedCell(maxU, _originU, _width);
            if (iLast < iFirst) continue;

            int rowBase = j * (_width + 1);
            // Set cells in columns iFirst..iLast of row j.
            int stampedRun = _rowSums[rowBase + iLast + 1] - _rowSums[rowBase + iFirst];
            if (stampedRun > 0) return true;
        }

        return false;
    }

    /// <summary>
    /// With cellMm 10 and origin 0, low = 25 gives cell 2. Values below the grid clamp to cell 0.
    /// </summary>
    private int FirstOverlappedCell(double low, double origin)
        => Math.Max(0, (int)Math.Floor((low - origin) / _cellMm));

    /// <summary>
    /// With cellMm 10, high = 30 gives cell 2, so a cell that only starts at 30 is not counted,
    /// while high = 31 gives cell 3. The result is capped at the last cell.
    /// </summary>
    private int LastOverlappedCell(double high, double origin, int count)
        => Math.Min(count - 1, (int)Math.Ceiling((high - origin) / _cellMm) - 1);

    // The quad's u-span over [bandLow, bandHigh]: every edge's intersection with the two
    // boundary lines of the row, plus each vertex inside the band.
    private static bool TryColumnSpan(UvPoint[] quad, double bandLow, double bandHigh,
        out double minU, out double maxU)
    {
        minU = double.PositiveInfinity;
        maxU = double.NegativeInfinity;
        // The band is empty when the quad's V range misses this row.
        if (bandHigh < bandLow) return false;

        for (int i = 0; i < quad.Length; i++)
        {
            UvPoint a = quad[i];
            UvPoint b = quad[(i + 1) % quad.Length];
            if (a.V >= bandLow && a.V <= bandHigh) Accumulate(a.U, ref minU, ref maxU);

            double dv = b.V - a.V;
            // Edges with no V change are skipped for crossings. Their endpoints are still added as
            // vertices when the loop reaches them.
            if (Math.Abs(dv) < 1e-9) continue;
            AccumulateBandCrossing(a, b, dv, bandLow, ref minU, ref maxU);
            AccumulateBandCrossing(a, b, dv, bandHigh, ref minU, ref maxU);
        }

        // False when no vertex or crossing fell inside the band.
        return maxU >= minU;
    }

    private static void AccumulateBandCrossing(UvPoint a, UvPoint b, double dv, double band,
        ref double minU, ref double maxU)
    {
        double t = (band - a.V) / dv;
        // Only crossings within the edge itself, where t is between 0 and 1, count.
        if (t < 0.0 || t > 1.0) return;
        Accumulate(a.U + (b.U - a.U) * t, ref minU, ref maxU);
    }

    private static void Accumulate(double value, ref double min, ref double max)
    {
        if (value < min) min = value;
        if (value > max) max = value;
    }
}

internal sealed class PlanGeometry
{
    public List<UvTriangle> Triangles { get; } = new();
    public List<UvSegment> Strokes { get; } = new();
    /// <summary>
    /// Bounds start inverted at the infinities, so HasBounds stays false until the first point is
    /// added.
    /// </summary>
    public double MinU { get; private set; } = double.PositiveInfinity;
    public double MinV { get; private set; } = double.PositiveInfinity;
    public double MaxU { get; private set; } = double.NegativeInfinity;
    public double MaxV { get; private set; } = double.NegativeInfinity;
    /// <summary>
    /// SolidCount and FaceCount are set from outside and never read or updated in this class.
    /// </summary>
    public int SolidCount { get; set; }
    public int FaceCount { get; set; }

    public bool HasBounds => MaxU >= MinU && MaxV >= MinV;

    public void AddTriangle(UvPoint a, UvPoint b, UvPoint c)
    {
        Triangles.Add(new UvTriangle(a, b, c));
        Grow(a);
        Grow(b);
        Grow(c);
    }

    public void AddStroke(UvPoint a, UvPoint b)
    {
        Strokes.Add(new UvSegment(a, b));
        Grow(a);
        Grow(b);
    }

    private double _modelMinU = double.PositiveInfinity;
    private double _modelMinV = double.PositiveInfinity;
    private double _modelMaxU = double.NegativeInfinity;
    private double _modelMaxV = double.NegativeInfinity;
    private bool _modelBoundsComplete;

    /// <summary>
    /// Lift the union bounds built up to now as the real-model span.
    /// </summary>
    public void MarkModelBoundsComplete()
    {
        _modelMinU = MinU;
        _modelMinV = MinV;
        _modelMaxU = MaxU;
        _modelMaxV = MaxV;
        _modelBoundsComplete = true;
    }

    /// <summary>
    /// Gives the snapshot's width by height, rounded to whole millimetres.
    /// </summary>
    public string FormatModelSpan()
        => _modelBoundsComplete && _modelMaxU >= _modelMinU
            ? $"{(_modelMaxU - _modelMinU):F0}x{(_modelMaxV - _modelMinV):F0}mm"
            : "<none>";

    /// <summary>
    /// Reports how far the current bounds extend past the snapshot on each side. For example, a
    /// snapshot spanning U 0..1000 followed by a stroke reaching U = -20 gives "-u20 +u0 -v0 +v0
    /// mm".
    /// </summary>
    public string FormatSymbolicGrowth()
    {
        if (!_modelBoundsComplete
            || _modelMaxU < _modelMinU
            || !HasBounds)
        {
            return "<none>";
        }

        double left = _modelMinU - MinU;
        double right = MaxU - _modelMaxU;
        double bottom = _modelMinV - MinV;
        double top = MaxV - _modelMaxV;
        // Growth under half a millimetre on every side would round to zero, so it reports
        // "nothing" instead.
        if (left < 0.5 && right < 0.5 && bottom < 0.5 && top < 0.5)
        {
            return "nothing";
        }

        return $"-u{left:F0} +u{right:F0} -v{bottom:F0} +v{top:F0} mm";
    }

    private void Grow(UvPoint point)
    {
        if (point.U < MinU) MinU = point.U;
        if (point.V < MinV) MinV = point.V;
        if (point.U > MaxU) MaxU = point.U;
        if (point.V > MaxV) MaxV = point.V;
    }
}
