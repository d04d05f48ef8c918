/*
 * Projects Revit model points, in feet, onto a view's paper plane in millimetres, and maps paper
 * points back into the model. The constructor picks a right/up basis. Section views take the full
 * 3D frame and the model origin from RevitViewContextReader, converted from mm to feet. Other
 * views use the normalised plan components of the view's directions, leaving the origin and Z
 * terms at zero. Each projection dots the offset from the origin with each axis and multiplies by
 * 304.8 divided by the view scale. "Relative" results also subtract an anchor near the crop box
 * centre.
 */
using System;
using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed class ViewVisualsFrame
{
    /// <summary>
    /// Model coordinates are in feet and paper coordinates in millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;

    private readonly double _ox;
    private readonly double _oy;
    private readonly double _oz;
    private readonly double _rx;
    private readonly double _ry;
    private readonly double _rz;
    private readonly double _ux;
    private readonly double _uy;
    private readonly double _uz;
    /// <summary>
    /// Paper millimetres per model foot at the view scale.
    /// </summary>
    private readonly double _scaleFactor;

    public ViewVisualsFrame(View view)
    {
        if (view is null)
        {
            throw new ArgumentNullException(nameof(view));
        }

        var viewScale = view.Scale;
        if (viewScale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(view), viewScale, "View scale must be positive.");
        }

        IsSectionFrame = view.ViewType == ViewType.Section;
        if (IsSectionFrame)
        {
            // Sections use the full 3D axes because their drawing plane is not horizontal; the
            // origin arrives in millimetres and is converted to feet here.
            var frame = RevitViewContextReader.ReadCoordinateFrame(view);
            _ox = frame.ModelOriginMm.X / MmPerFoot;
            _oy = frame.ModelOriginMm.Y / MmPerFoot;
            _oz = frame.ModelOriginMm.Z / MmPerFoot;
            (_rx, _ry, _rz) = (frame.RightDirection.X, frame.RightDirection.Y, frame.RightDirection.Z);
            (_ux, _uy, _uz) = (frame.UpDirection.X, frame.UpDirection.Y, frame.UpDirection.Z);
        }
        else
        {
            (_rx, _ry) = UnitXY(view.RightDirection, nameof(View.RightDirection));
            (_ux, _uy) = UnitXY(view.UpDirection, nameof(View.UpDirection));
        }

        // For example, scale 100 gives 3.048 mm per foot. This must be set before ReadAnchor runs,
        // because the anchor is projected through ToPaperAbsolute, which needs both the scale and
        // the axes.
        _scaleFactor = MmPerFoot / view.Scale;

        (AnchorX, AnchorY) = ReadAnchor(view);
    }

    public bool IsSectionFrame { get; }

    public double AnchorX { get; }

    public double AnchorY { get; }

    /// <summary>
    /// Same as ToPaper but narrowed to float without rounding.
    /// </summary>
    public (float X, float Y) ToPaperFloat(XYZ pt)
    {
        var (x, y) = ToPaperRelative(pt);
        return ((float)x, (float)y);
    }

    /// <summary>
    /// Inlines ToPaperRelative on raw coordinates so callers need not allocate an XYZ.
    /// </summary>
    public (float X, float Y) ToPaperFloat(double px, double py, double pz)
    {
        var dx = px - _ox;
        var dy = py - _oy;
        var dz = pz - _oz;
        return (
            (float)((dx * _rx + dy * _ry + dz * _rz) * _scaleFactor - AnchorX),
            (float)((dx * _ux + dy * _uy + dz * _uz) * _scaleFactor - AnchorY));
    }

    /// <summary>
    /// Rounded to 0.001 mm.
    /// </summary>
    public (double X, double Y) ToPaper(XYZ pt)
    {
        var (x, y) = ToPaperRelative(pt);
        return (Math.Round(x, 3), Math.Round(y, 3));
    }

    /// <summary>
    /// Inverts the projection onto the plane through planePoint spanned by right and up. It undoes
    /// the anchor and scale to get target axis coordinates, subtracts planePoint's own axis
    /// coordinates, and moves planePoint by the remainder. With scale 100, a zero anchor and
    /// planePoint at the origin, x = 3.048 gives a point one foot along right.
    /// </summary>
    public XYZ PaperToModel(double x, double y, XYZ planePoint)
    {
        var rx = (x + AnchorX) / _scaleFactor;
        var ry = (y + AnchorY) / _scaleFactor;

        var dx = planePoint.X - _ox;
        var dy = planePoint.Y - _oy;
        var dz = planePoint.Z - _oz;
        var cr = rx - (dx * _rx + dy * _ry + dz * _rz);
        var cu = ry - (dx * _ux + dy * _uy + dz * _uz);

        return new XYZ(
            planePoint.X + _rx * cr + _ux * cu,
            planePoint.Y + _ry * cr + _uy * cu,
            planePoint.Z + _rz * cr + _uz * cu);
    }

    /// <summary>Converts a length in model feet to paper millimetres at the view scale.</summary>
    public double FeetToPaperMm(double feet) => Math.Round(feet * _scaleFactor, 3);

    /// <summary>
    /// Rotation that takes the view's right axis onto <paramref name="dir"/>, in radians.
    /// </summary>
    public double AngleRad(XYZ dir)
    {
        // Only the direction matters, not its length. Atan2 gives an angle in (-π, π], rounded to
        // four decimals.
        var px = dir.X * _rx + dir.Y * _ry + dir.Z * _rz;
        var py = dir.X * _ux + dir.Y * _uy + dir.Z * _uz;
        return Math.Round(Math.Atan2(py, px), 4);
    }

    /// <summary>
    /// Absolute coordinates are used because the anchor cancels in the difference; the result is
    /// not rounded.
    /// </summary>
    public double PaperDistanceMm(XYZ a, XYZ b)
    {
        var (ax, ay) = ToPaperAbsolute(a);
        var (bx, by) = ToPaperAbsolute(b);
        var dx = bx - ax;
        var dy = by - ay;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Same as the XYZ overload, but takes the first point as raw coordinates.
    /// </summary>
    public double PaperDistanceMm(double ax, double ay, double az, XYZ b)
    {
        var dx = ax - _ox;
        var dy = ay - _oy;
        var dz = az - _oz;
        var pax = (dx * _rx + dy * _ry + dz * _rz) * _scaleFactor;
        var pay = (dx * _ux + dy * _uy + dz * _uz) * _scaleFactor;

        var (bx, by) = ToPaperAbsolute(b);
        var ex = bx - pax;
        var ey = by - pay;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Unsigned turning angle at b on paper: 0 when straight, π when reversing. For a(0,0), b(1,0),
    /// c(1,1), e1 = (1,0) and e2 = (0,1), so cross = 1, dot = 0 and the result is π/2.
    /// </summary>
    public double PaperTurnRad(XYZ a, XYZ b, XYZ c)
    {
        var (ax, ay) = ToPaperAbsolute(a);
        var (bx, by) = ToPaperAbsolute(b);
        var (cx, cy) = ToPaperAbsolute(c);
        var e1x = bx - ax;
        var e1y = by - ay;
        var e2x = cx - bx;
        var e2y = cy - by;
        var cross = e1x * e2y - e1y * e2x;
        var dot = e1x * e2x + e1y * e2y;
        return Math.Abs(Math.Atan2(cross, dot));
    }

    private (double X, double Y) ToPaperRelative(XYZ pt)
    {
        var (x, y) = ToPaperAbsolute(pt);
        return (x - AnchorX, y - AnchorY);
    }

    private (double X, double Y) ToPaperAbsolute(XYZ pt)
    {
        var dx = pt.X - _ox;
        var dy = pt.Y - _oy;
        var dz = pt.Z - _oz;
        return ((dx * _rx + dy * _ry + dz * _rz) * _scaleFactor, (dx * _ux + dy * _uy + dz * _uz) * _scaleFactor);
    }

    private (double X, double Y) ReadAnchor(View view)
    {
        // Falls back to the view origin when there is no crop box or reading it throws. Otherwise
        // the crop box centre is mapped into model space by its transform.
        var anchor = view.Origin;
        try
        {
            if (view.CropBox is { } crop)
            {
                anchor = crop.Transform.OfPoint((crop.Min + crop.Max) * 0.5);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // No crop box — anchor on the view origin.
        }

        var (x, y) = ToPaperAbsolute(anchor);
        // Rounded to whole millimetres so relative coordinates share a stable origin.
        return (Math.Round(x), Math.Round(y));
    }

    /// <summary>
    /// Drops Z and normalises the XY part, so a direction pointing straight up or down cannot serve
    /// a plan frame.
    /// </summary>
    private static (double X, double Y) UnitXY(XYZ axis, string name)
    {
        var length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
        // The negated test also throws when length is NaN.
        if (!(length > 1e-9))
        {
            throw new InvalidOperationException($"View {name} has no plan component; this view needs a drawing frame.");
        }

        return (axis.X / length, axis.Y / length);
    }
}
