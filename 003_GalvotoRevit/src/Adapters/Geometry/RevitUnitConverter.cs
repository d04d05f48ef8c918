using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Statically-typed unit conversion helpers. Revit's internal length unit
/// is US decimal feet; Galvoto's internal unit is millimetres. Kept as
/// static methods so callers need no converter instance.
/// </summary>
public static class RevitUnitConverter
{
    // 1 foot = 304.8 mm. Revit stores everything in decimal feet.
    private const double FeetPerMillimetre = 1.0 / 304.8;

    /// <summary>Convert a scalar from decimal feet (Revit API) to millimetres.</summary>
    public static double ToMm(this double decimalFeet) => decimalFeet / FeetPerMillimetre;

    /// <summary>Convert millimetres to decimal feet for Revit API calls (e.g. SetRadius).</summary>
    public static double ToInternalLength(double mm) =>
        UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

    /// <summary>Convert an (x, y, z) triple from decimal feet to millimetres.</summary>
    public static RawPoint ToMmPoint(this XYZ pt) =>
        new(ToMm(pt.X), ToMm(pt.Y), ToMm(pt.Z));

    /// <summary>Convert a Revit bounding box from decimal feet to millimetres.</summary>
    public static RawBoundingBox? ToMmBoundingBox(this BoundingBoxXYZ? bbox) =>
        bbox == null ? null : new RawBoundingBox(ToMmPoint(bbox.Min), ToMmPoint(bbox.Max));

    /// <summary>Convert a flow value stored in cubic-feet-per-second internally to litres per second.</summary>
    public static double ToLitersPerSecond(double internalFlow) =>
        UnitUtils.ConvertFromInternalUnits(internalFlow, UnitTypeId.LitersPerSecond);
}
