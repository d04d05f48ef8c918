using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Collects the analytic edges of a solid's faces that are missing from
/// <c>solid.Edges</c>, such as the seams where two faces meet tangentially.
/// </summary>
internal static class SolidTangentEdges
{
    /// <summary>
    /// Revit stores lengths in feet; keys are built in millimetres, so 1.0 ft becomes "304.8".
    /// </summary>
    private const double FeetToMm = 304.8;

    /// <summary>
    /// Unique curves on the apparent profile of the solid, deduped across faces
    /// that separately trace the same analytic seam.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Curve> Collect(Solid solid)
    {
        // Seeding with solid.Edges means only face-loop curves absent from that list are returned.
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (Edge edge in solid.Edges)
            seen.Add(CurveKey(edge.AsCurve()));

        var curves = new System.Collections.Generic.List<Curve>();
        foreach (Face face in solid.Faces)
        {
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    Curve curve = edge.AsCurve();
                    // Each face in a tangential join traces the same seam, so the first copy wins
                    // and later ones are skipped.
                    if (seen.Add(CurveKey(curve)))
                        curves.Add(curve);
                }
            }
        }

        return curves;
    }

    private static string CurveKey(Curve curve)
    {
        string start = PointKey(curve.GetEndPoint(0));
        string end = PointKey(curve.GetEndPoint(1));
        // The midpoint separates curves with shared endpoints, such as an arc and its chord; an
        // unbound curve reuses its start point.
        string mid = PointKey(curve.IsBound ? curve.Evaluate(0.5, normalized: true) : curve.GetEndPoint(0));
        // Endpoints are ordered so a curve and its reverse give the same key.
        return string.CompareOrdinal(start, end) <= 0
            ? $"{start}|{end}|{mid}"
            : $"{end}|{start}|{mid}";
    }

    /// <summary>
    /// Coordinates that round to the same 0.1 mm share a key.
    /// </summary>
    private static string PointKey(XYZ point) =>
        $"{System.Math.Round(point.X * FeetToMm, 1):0.0},{System.Math.Round(point.Y * FeetToMm, 1):0.0},{System.Math.Round(point.Z * FeetToMm, 1):0.0}";
}
