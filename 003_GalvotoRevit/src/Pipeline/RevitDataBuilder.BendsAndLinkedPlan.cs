/*
 * Derives bend geometry for MEP fittings and resolves the sources needed to read elements through
 * a linked model. TryReadBendRadiusMm measures a fitting's bend radius from the revolved and
 * cylindrical faces that EnumerateSolidFaces pulls out of its solids. TrySample3DBendPath turns
 * the two connectors of a bend, plus an optional known radius such as that measurement, into a
 * polyline in millimetres. ResolveLinkedPlan gathers the linked document, its views and a
 * collector factory for one link instance, or throws when they cannot be read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Reads the bend radius (mm) of a two-connector fitting from the revolved or
    /// cylindrical faces of its geometry whose axis is perpendicular to both connector
    /// directions. Returns <c>null</c> when the connectors lack directions, the
    /// geometry cannot be read, or no suitable face is found.
    /// </summary>
    private static double? TryReadBendRadiusMm(
        Autodesk.Revit.DB.FamilyInstance fitting,
        IReadOnlyList<Galvoto.Compute.Pipeline.RawConnector> connectors)
    {
        // A radius is only measured for a plain two-port bend whose two connectors both carry a
        // direction.
        if (connectors.Count != 2
            || connectors[0].Direction is not { } fromPoint
            || connectors[1].Direction is not { } toPoint)
        {
            return null;
        }

        // The first connector's origin is the reference point, so each candidate radius is
        // measured from the first connector's axis line.
        var center = connectors[0].Origin;
        XYZ from = new(fromPoint.X, fromPoint.Y, fromPoint.Z),
            to = new(toPoint.X, toPoint.Y, toPoint.Z);
        // Zero-length directions cannot be normalized, so they make the radius unknown.
        if (from.GetLength() < NearZeroSegmentLengthSqFeet
            || to.GetLength() < NearZeroSegmentLengthSqFeet)
        {
            return null;
        }

        from = from.Normalize();
        to = to.Normalize();

        GeometryElement? geometry;
        try
        {
            // Geometry extraction can throw for a degenerate fitting body; treat the
            // radius as unknown instead of failing.
            geometry = fitting.get_Geometry(new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            });
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }

        double? radiusMm = null;
        // The smallest qualifying radius among all faces wins.
        foreach (Autodesk.Revit.DB.Face face in EnumerateSolidFaces(geometry))
        {
            XYZ origin, axis;
            // Only revolved and cylindrical faces have a rotation axis; every other face type is
            // skipped.
            switch (face)
            {
                case RevolvedFace revolved:
                    origin = revolved.Origin;
                    axis = revolved.Axis;
                    break;
                case CylindricalFace cylindrical:
                    origin = cylindrical.Origin;
                    axis = cylindrical.Axis;
                    break;
                default:
                    continue;
            }

            // A degenerate axis has no usable direction and cannot be normalized.
            if (axis.GetLength() < 1e-9)
            {
                continue;
            }

            axis = axis.Normalize();
            // The face axis must be within about 1.15 degrees of perpendicular to both connector
            // directions, which is the orientation of a bend's sweep axis; faces such as the
            // straight cuffs, whose axes run along a connector, are rejected here.
            if (Math.Abs(axis.DotProduct(from)) > 0.02
                || Math.Abs(axis.DotProduct(to)) > 0.02)
            {
                continue;
            }

            // Face origins are converted to millimetres to match the connector origin, so the
            // radius comes out in millimetres.
            var originMm = RevitUnitConverter.ToMmPoint(origin);
            XYZ offset = new(
                originMm.X - center.X,
                originMm.Y - center.Y,
                originMm.Z - center.Z);
            // Removing the components along the first connector direction and along the face axis
            // leaves only the in-plane distance from the connector's axis to the face origin; for
            // example from (1,0,0), axis (0,0,1) and offset (30,150,10) leave (0,150,0), a radius
            // of 150 mm.
            offset -= from.Multiply(offset.DotProduct(from));
            offset -= axis.Multiply(offset.DotProduct(axis));
            double candidateRadius = offset.GetLength();
            // Candidates under 5 mm are treated as noise, such as a face whose origin lies on the
            // connector axis.
            if (candidateRadius < 5)
            {
                continue;
            }

            radiusMm = radiusMm is { } known
                ? Math.Min(known, candidateRadius)
                : candidateRadius;
        }
        return radiusMm;
    }

    /// <summary>
    /// Walks <paramref name="geometry"/> depth-first, yielding every face of each
    /// non-empty solid, descending into geometry instances.
    /// </summary>
    private static IEnumerable<Autodesk.Revit.DB.Face> EnumerateSolidFaces(GeometryElement? geometry)
    {
        // Missing geometry yields no faces rather than failing.
        if (geometry is null) yield break;
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                // Empty solids are skipped; curves, meshes and other geometry objects match no
                // case and are ignored.
                case Autodesk.Revit.DB.Solid solid when solid.Faces.Size > 0:
                    foreach (Autodesk.Revit.DB.Face face in solid.Faces)
                    {
                        yield return face;
                    }
                    break;
                // Nested family geometry is walked recursively through its instance geometry, so
                // faces of nested components are included.
                case Autodesk.Revit.DB.GeometryInstance instance:
                    foreach (var face in EnumerateSolidFaces(instance.GetInstanceGeometry()))
                    {
                        yield return face;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Samples a circular arc between the two connectors of a bend, tangent to both
    /// connector directions, with straight lead-ins where a connector lies away from
    /// the arc. The radius comes from <paramref name="knownRadiusMm"/> when it fits
    /// the connector geometry, otherwise from the shorter run to the corner.
    /// Returns <c>false</c> when the connectors do not describe a usable bend.
    /// </summary>
    private static bool TrySample3DBendPath(
        IReadOnlyList<RawConnector> connectors,
        double? knownRadiusMm,
        out IReadOnlyList<RawPoint> pathPoints,
        out double? widthMm,
        out double? diameterMm)
    {
        // These outputs are set first so every false return leaves them defined; once the sizes
        // are read below, they stay set even if a later check fails.
        pathPoints = Array.Empty<RawPoint>();
        widthMm = null;
        diameterMm = null;
        if (connectors.Count != 2)
        {
            return false;
        }

        var first = connectors[0];
        var second = connectors[1];
        if (first.Direction is null || second.Direction is null)
        {
            return false;
        }

        // Connector origins are used as millimetres, matching the 1 mm, 5 mm and 25 mm tolerances
        // below.
        XYZ firstOrigin = new(first.Origin.X, first.Origin.Y, first.Origin.Z);
        XYZ secondOrigin = new(second.Origin.X, second.Origin.Y, second.Origin.Z);
        XYZ firstDirection = new(first.Direction.X, first.Direction.Y, first.Direction.Z);
        XYZ secondDirection = new(second.Direction.X, second.Direction.Y, second.Direction.Z);
        if (firstDirection.GetLength() < NearZeroSegmentLengthSqFeet
            || secondDirection.GetLength() < NearZeroSegmentLengthSqFeet)
        {
            return false;
        }

        XYZ firstAxis = firstDirection.Normalize();
        XYZ secondAxis = secondDirection.Normalize();
        // The dot product is clamped so rounding cannot push Math.Acos outside its domain.
        double cosAngle = Math.Max(-1, Math.Min(1, firstAxis.DotProduct(secondAxis)));
        // Directions within about 1.8 degrees of parallel or opposite describe a straight run, not
        // a bend.
        if (Math.Abs(cosAngle) > 0.9995)
        {
            return false;
        }

        // Round sizes take precedence over rectangular ones; the resulting size only gates the
        // check and the tolerance below.
        diameterMm = first.Diameter ?? second.Diameter;
        widthMm = first.Width ?? second.Width;
        double sizeMm = diameterMm ?? widthMm.GetValueOrDefault();
        if (sizeMm <= 0)
        {
            return false;
        }

        // Closest points between the two connector axes, walking inward from each connector.
        XYZ inwardFirst = -firstAxis;
        XYZ inwardSecond = -secondAxis;
        // Standard closest-points solution for two lines with unit directions: firstRun and
        // secondRun are the distances walked inward from each connector to the points where the
        // two axis lines come nearest.
        XYZ between = firstOrigin - secondOrigin;
        double axisDot = inwardFirst.DotProduct(inwardSecond);
        double denominator = 1 - axisDot * axisDot;
        if (denominator < NearZeroSegmentLengthSqFeet)
        {
            return false;
        }

        double firstProjection = inwardFirst.DotProduct(between);
        double secondProjection = inwardSecond.DotProduct(between);
        double firstRun = (axisDot * secondProjection - firstProjection) / denominator;
        double secondRun = (secondProjection - axisDot * firstProjection) / denominator;
        // Both corner points must lie more than 1 mm inside the fitting, otherwise the axes meet
        // behind a connector.
        if (firstRun <= 1 || secondRun <= 1)
        {
            return false;
        }

        XYZ firstClosest = firstOrigin + inwardFirst.Multiply(firstRun);
        XYZ secondClosest = secondOrigin + inwardSecond.Multiply(secondRun);
        // The axis lines must nearly intersect, within the duct size or 25 mm, whichever is
        // larger, for the corner to be meaningful.
        if (firstClosest.DistanceTo(secondClosest) > Math.Max(sizeMm, 25))
        {
            return false;
        }

        // The corner is the midpoint of the two closest points, which absorbs small skew between
        // the axes.
        XYZ corner = (firstClosest + secondClosest).Multiply(0.5);
        // The angle is between the outward directions as seen from the corner, so a 90 degree
        // elbow gives 90 degrees and a gentle 30 degree bend gives 150 degrees.
        double angle = Math.Acos(cosAngle);
        double halfAngle = angle * 0.5;
        double tanHalf = Math.Tan(halfAngle);
        double cosHalf = Math.Cos(halfAngle);
        if (tanHalf < 0.0001 || cosHalf < 0.0001)
        {
            return false;
        }

        // A fillet of radius r touches each leg at r / tan(angle/2) from the corner; the known
        // radius is used only if that distance fits the shorter run plus 1 mm, otherwise the arc
        // is stretched to the shorter run. For a 90 degree bend with runs 200 and 300, a known
        // radius of 150 gives tangent length 150 and radius 150, while no known radius gives 200
        // and 200.
        double tangentLength = knownRadiusMm is { } radius
            && radius / tanHalf <= Math.Min(firstRun, secondRun) + 1
            ? radius / tanHalf
            : Math.Min(firstRun, secondRun);
        double arcRadius = tangentLength * tanHalf;
        // Radii outside 5 mm to 25 m are rejected as implausible for a fitting.
        if (arcRadius < 5 || arcRadius > 25000)
        {
            return false;
        }

        XYZ bisector = firstAxis + secondAxis;
        if (bisector.GetLength() < NearZeroSegmentLengthSqFeet)
        {
            return false;
        }

        XYZ bisectorAxis = bisector.Normalize();
        XYZ arcStart = corner + firstAxis.Multiply(tangentLength);
        // The arc centre lies on the bisector at r / sin(angle/2) from the corner, written here as
        // tangentLength / cosHalf.
        XYZ arcCenter = corner + bisectorAxis.Multiply(tangentLength / cosHalf);
        XYZ startRadial = arcStart - arcCenter;
        if (startRadial.GetLength() < NearZeroSegmentLengthSqFeet)
        {
            return false;
        }

        XYZ radialAxis = startRadial.Normalize();
        // At the arc start the path heads along the first leg toward the corner, so the arc is
        // parametrised by the start radial and this inward direction.
        XYZ sweepAxis = -firstAxis;
        // The turn of the path is the supplement of the angle between the legs, 90 degrees for a
        // right-angle elbow.
        double sweep = Math.PI - angle;
        // This is the angular step whose chord stays within 1 mm of the true arc, because the
        // sagitta r(1 - cos(step/2)) equals 1; for r = 150 it is about 0.231 rad, which gives 7
        // segments over 90 degrees when that step is below BendMaxStepRadians.
        double chordStep = 2 * Math.Acos(Math.Max(-1, 1 - 1 / arcRadius));
        double step = Math.Min(BendMaxStepRadians, chordStep);
        // At least four segments keep small arcs visibly curved, and BendMaxSegments caps the
        // point count for large ones.
        int segments = Math.Max(4, Math.Min(BendMaxSegments, (int)Math.Ceiling(sweep / step)));

        // Capacity covers the segments + 1 arc points and the two possible lead-in points.
        var points = new List<RawPoint>(segments + 3);
        // A straight lead-in from the connector is added only when the connector lies more than 1
        // mm beyond the arc's tangent point; the second leg is handled the same way.
        if (firstRun - tangentLength > 1)
        {
            points.Add(new RawPoint(firstOrigin.X, firstOrigin.Y, firstOrigin.Z));
        }

        for (int i = 0; i <= segments; i++)
        {
            double theta = sweep * i / segments;
            XYZ point = arcCenter
                + radialAxis.Multiply(arcRadius * Math.Cos(theta))
                + sweepAxis.Multiply(arcRadius * Math.Sin(theta));
            points.Add(new RawPoint(point.X, point.Y, point.Z));
        }

        if (secondRun - tangentLength > 1)
        {
            points.Add(new RawPoint(secondOrigin.X, secondOrigin.Y, secondOrigin.Z));
        }

        pathPoints = points;
        return points.Count >= 2;
    }

    /// <summary>
    /// Resolves the linked document, its linked view, the optional override view and the
    /// collector factory for a linked-model instance shown in <paramref name="hostView"/>.
    /// When <paramref name="checkExpectedLinkedView"/> is set, the linked view must still be
    /// <paramref name="expectedLinkedViewId"/>. Throws when the plan can no longer be read.
    /// </summary>
    private static (Autodesk.Revit.DB.Document Source,
        Autodesk.Revit.DB.View CollectionView,
        Autodesk.Revit.DB.View? OverrideView,
        Func<Autodesk.Revit.DB.FilteredElementCollector> Collect)
        ResolveLinkedPlan(
            Autodesk.Revit.DB.Document host,
            Autodesk.Revit.DB.View hostView,
            Autodesk.Revit.DB.ElementId instanceId,
            bool checkExpectedLinkedView = false,
            Autodesk.Revit.DB.ElementId? expectedLinkedViewId = null)
    {
        // The conditions short-circuit, so the plan is read only for a link instance in a
        // supported host view, and the linked-view check only runs when requested.
        if (host.GetElement(instanceId) is Autodesk.Revit.DB.RevitLinkInstance link
            && LinkedDuctPlan.SupportsHost(hostView)
            && LinkedDuctPlan.TryRead(link, hostView, out var linkedPlan)
            && (!checkExpectedLinkedView
                || ((Autodesk.Revit.DB.Element?)linkedPlan.LinkedView)?.Id == expectedLinkedViewId))
        {
            return (linkedPlan.Source,
                linkedPlan.LinkedView,
                linkedPlan.OverrideView,
                linkedPlan.Collect);
        }
        // Every failed condition ends in the same exception, so callers cannot tell which check
        // rejected the plan.
        throw new InvalidOperationException(
            "A linked plan changed before Auto Tag could read the selected elements.");
    }
}
