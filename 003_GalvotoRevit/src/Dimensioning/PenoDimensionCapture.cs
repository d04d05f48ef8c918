/*
 * Finds penetration devices among family instances in the duct accessory, mechanical equipment and
 * generic model categories, and turns each into a dimension item placed in drawing space. Items
 * reads each instance's location and classification, works out a plan axis and the axis across it,
 * and measures the device along both. The measurement comes from the device's vertical reference
 * faces where two lie far enough apart, and otherwise from its bounding box. PickedItems also
 * pulls in unpicked penetrations whose view boxes meet a picked one in plan. FacesAcross and
 * CentreAcross return face and centre-plane references along a measured direction.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Reads penetration devices from the model for dimensioning: which instances are penetrations,
/// and where each sits and how large it measures in the drawing.
/// </summary>
internal static partial class PenoDimensionCapture
{
    /// <summary>
    /// Revit's internal lengths are in feet; multiplying by this turns them into millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// An axis whose Z component exceeds this in magnitude lies within about 8.1 degrees of
    /// vertical and is treated as rising.
    /// </summary>
    private const double RisingCosine = 0.99;

    public static readonly BuiltInCategory[] Categories =
        [
            BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_GenericModel,
        ];

    public static IEnumerable<FamilyInstance> Penos(FilteredElementCollector collector)
    {
        // A fresh dictionary for each call, handed to every IsPeno check in this query; the query
        // is lazy, so the checks run only when the result is enumerated.
        var bySymbol = new Dictionary<ElementId, bool>();

        return collector.OfClass(typeof(FamilyInstance))
            .WherePasses(new ElementMulticategoryFilter(Categories)).Cast<FamilyInstance>()
            .Where(instance => IsPeno(instance, bySymbol));
    }

    public static (PenoKind Kind, PenoMounting Mounting)? Classify(FamilyInstance instance)
    {
        // A null group means the category is none of the three handled ones, so there is no
        // classification.
        var group = Group(instance);

        return group is null
                   ? null
                   : PenoDimensionPlanner.Classify(
                       group.Value, instance.Symbol.FamilyName, instance.Symbol.Name
                   );
    }

    public static List<ElementId> Picked(IEnumerable<Element> picked)
    {
        var bySymbol = new Dictionary<ElementId, bool>();

        // Distinct drops an element that appears more than once in the picked set.
        return picked.OfType<FamilyInstance>().Where(instance => IsPeno(instance, bySymbol)).Select(instance => instance.Id)
            .Distinct().ToList();
    }

    /// <summary>
    /// The picked penetrations, paired with every other penetration in the view whose footprint
    /// touches one of them in plan.
    /// </summary>
    public static IReadOnlyList<PenoDimensionItem> PickedItems(Document document, View view, ViewCoordinateFrame frame,
                                                               ICollection<ElementId> ids)
    {
        var picked = Items(document, view, frame, ids);

        // Ids that no longer resolve, or that have no box in this view, drop out through OfType.
        var boxes = ids.Select(id => document.GetElement(id)?.get_BoundingBox(view)).OfType<BoundingBoxXYZ>().ToArray();

        if (picked.Count is 0 || boxes.Length is 0)
        {
            return picked;
        }

        var pickedIds = new HashSet<ElementId>(ids);

        // The collector is scoped to the view, so only penetrations in this view can become
        // neighbours.
        var neighbours = Penos(new FilteredElementCollector(document, view.Id))
                         .Where(
                             instance => !pickedIds.Contains(instance.Id)
                                         && instance.get_BoundingBox(view) is { } box
                                         && boxes.Any(other => TouchInPlan(box, other))
                         )
                         .Select(instance => instance.Id).ToList();

        return neighbours.Count is 0 ? picked : PenoDimensionPlanner.WithPartners(picked, Items(document, view, frame, neighbours));
    }

    /// <summary>
    /// Whether two footprints touch or overlap in plan.
    /// </summary>
    private static bool TouchInPlan(BoundingBoxXYZ a, BoundingBoxXYZ b)
    {
        // The comparisons are inclusive and ignore Z, so boxes spanning X 0–1 and X 1–2 with
        // overlapping Y count as touching.
        return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
    }

    public static IReadOnlyList<PenoDimensionItem> Items(Document document, View view, ViewCoordinateFrame frame,
                                                         IEnumerable<ElementId> ids)
    {
        var items = new List<PenoDimensionItem>();

        foreach (var id in ids)
        {
            // Only point-located family instances can be measured; anything else is skipped.
            if (document.GetElement(id) is not FamilyInstance instance || instance.Location is not LocationPoint { Point: var feet })
            {
                continue;
            }

            var classification = Classify(instance);

            if (classification is not var (kind, mounting))
            {
                continue;
            }

            var familyAxis = RunAxis(instance).Normalize();
            // A rising device is always given floor mounting, whatever the classifier returned.
            var vertical = Math.Abs(familyAxis.Z) > RisingCosine;

            if (vertical)
            {
                mounting = PenoMounting.Floor;
            }

            // A rising device runs along Z, so its axis in plan is whichever of its orientations lies flat.
            var axis = vertical
                           ? new[] { instance.HandOrientation, instance.FacingOrientation }.Select(Flat)
                              .FirstOrDefault(axis => axis.GetLength() > 0.5)
                           : Flat(familyAxis);

            // This null check only matters for rising devices, because neither orientation may lie
            // flat enough. A non-rising axis keeps a flat length of at least about 0.14, since its
            // Z component is at most 0.99.
            if (axis is null || axis.GetLength() < 1e-06)
            {
                continue;
            }

            axis = axis.Normalize();
            // Across is the axis turned a quarter turn anticlockwise in plan; for axis (1,0,0) it
            // is (0,1,0).
            var across = XYZ.BasisZ.CrossProduct(axis).Normalize();

            // Plain penetrations get no face geometry, so both measurements below fall back to the
            // bounding box.
            var faces = kind is PenoKind.Penetration ? [] : VerticalFaces(instance, view).ToArray();

            // Each offset moves the measured point to the middle of the faces. For example, faces
            // at −0.2 and +0.6 ft along the axis give depth 243.84 mm and offset 0.2 ft.
            var (depth, onAcross) = Axis(instance, faces, axis, feet);
            var (width, off) = Axis(instance, faces, across, feet);
            var measured = feet + (axis * onAcross) + (across * off);
            // The item is placed at the measured middle, not at the raw location point.
            var at = Drawing(measured, frame);

            items.Add(
                new PenoDimensionItem(
                    ElementKey.Host(instance.Id.GetIdValue()), kind, mounting, at,
                    depth with { Direction = Direction(measured, axis, at, frame) },
                    width with { Direction = Direction(measured, across, at, frame) }
                )
            );
        }

        return items;
    }

    /// <summary>
    /// Every vertical planar face of the device that carries a reference, in model coordinates.
    /// </summary>
    private static IEnumerable<VerticalFace> VerticalFaces(FamilyInstance instance, View view)
    {
        // References are computed so the faces can host dimensions, and the view is set so the
        // geometry matches what the view shows.
        var geometry = instance.get_Geometry(new Options { ComputeReferences = true, View = view });

        if (geometry is null)
        {
            yield break;
        }

        foreach (var (solid, transform) in Solids(geometry, Transform.Identity))
        {
            foreach (var face in solid.Faces.OfType<PlanarFace>())
            {
                var normal = transform.OfVector(face.FaceNormal);

                // A face counts as vertical when its transformed normal has no Z component; faces
                // without a reference are skipped.
                if (face.Reference is not null && Math.Abs(normal.Z) <= 1e-6)
                {
                    yield return new VerticalFace(face.Reference, normal.Normalize(), transform.OfPoint(face.Origin));
                }
            }
        }
    }

    private readonly record struct VerticalFace(Reference Reference, XYZ Normal, XYZ Origin);

    /// <summary>
    /// The outermost two faces across the measured direction, when they lie more than a
    /// millimetre apart.
    /// </summary>
    internal static (Reference A, Reference B)? FacesAcross(FamilyInstance peno, View view, XYZ measured)
    {
        // Only faces parallel or opposite to the measured direction are kept, ordered by their
        // position along it.
        var faces = VerticalFaces(peno, view).Where(face => Math.Abs(Math.Abs(face.Normal.DotProduct(measured)) - 1) < 1e-6)
            .OrderBy(face => face.Origin.DotProduct(measured)).ToArray();

        if (faces.Length < 2)
        {
            return null;
        }

        var first = faces[0];
        var last = faces[^1];

        // The span between the outermost faces must exceed 1 mm once converted, so coincident
        // faces yield no pair.
        return (last.Origin - first.Origin).DotProduct(measured) * MmPerFoot > 1 ? (first.Reference, last.Reference) : null;
    }

    /// <summary>
    /// Reference of the family's centre plane that lies most nearly across the measured
    /// direction, if any does.
    /// </summary>
    internal static Reference CentreAcross(FamilyInstance peno, XYZ measured)
    {
        var transform = peno.GetTransform();

        // Pairs each centre-plane reference type with the instance basis it runs along and keeps
        // the basis most aligned with the measured direction.
        var axis = new[]
                   {
                       (FamilyInstanceReferenceType.CenterLeftRight, transform.BasisX),
                       (FamilyInstanceReferenceType.CenterFrontBack, transform.BasisY), (FamilyInstanceReferenceType.CenterElevation, transform.BasisZ),
                   }.Select(axis => (axis.Item1, Depth: Math.Abs(axis.Item2.DotProduct(measured)))).OrderByDescending(axis => axis.Depth).First();

        // When both vectors are unit length, 0.5 accepts alignment within 60 degrees; otherwise no
        // reference is returned.
        return axis.Item2 > 0.5 ? peno.GetReferences(axis.Item1).FirstOrDefault() : null;
    }

    private static IEnumerable<(Solid Solid, Transform Transform)> Solids(GeometryElement geometry, Transform transform)
    {
        foreach (var geometryObject in geometry)
        {
            // Solids with no faces carry no usable geometry and are ignored.
            if (geometryObject is Solid { Faces.Size: > 0 } solid)
            {
                yield return (solid, transform);
            }
            else if (geometryObject is GeometryInstance nested && nested.GetSymbolGeometry() is { } nestedGeometry)
            {
                // Symbol geometry is in the nested instance's own coordinates, so its transform is
                // composed onto the parent's before recursing.
                foreach (var item in Solids(nestedGeometry, transform.Multiply(nested.Transform)))
                {
                    yield return item;
                }
            }
        }
    }

    private static ElementGroup? Group(FamilyInstance instance)
    {
        return instance.Category?.Id.GetIdValue() switch
               {
                   (long)BuiltInCategory.OST_DuctAccessory => ElementGroup.DuctAccessory,
                   (long)BuiltInCategory.OST_MechanicalEquipment => ElementGroup.MechanicalEquipment,
                   (long)BuiltInCategory.OST_GenericModel => ElementGroup.GenericModel,
                   _ => null,
               };
    }

    /// <summary>The direction the device runs in: its end connector's, else its facing orientation.</summary>
    private static XYZ RunAxis(FamilyInstance instance)
    {
        // The null-conditional steps cover instances without an MEP model or connector manager;
        // the first End connector is used.
        var connector = instance.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>()
                                .FirstOrDefault(c => c.ConnectorType == ConnectorType.End);

        // A connector's Z basis points along its flow, which serves as the run direction.
        return connector?.CoordinateSystem.BasisZ ?? instance.FacingOrientation;
    }

    /// <summary>
    /// The measurement along a device axis: between its two faces across that axis when it has
    /// them, with the offset of their middle from the location; else across its bounding box.
    /// </summary>
    private static (PenoAxis Axis, double Offset) Axis(FamilyInstance instance, IReadOnlyList<VerticalFace> faces, XYZ axis,
                                                       XYZ location)
    {
        // These are signed distances from the location to each face square to the axis, measured
        // along that axis.
        var distances = faces.Where(face => Math.Abs(Math.Abs(face.Normal.DotProduct(axis)) - 1) < 1e-6)
            .Select(face => (face.Origin - location).DotProduct(axis)).ToArray();

        // For example, distances −0.2 and 0.6 ft span 0.8 ft, giving 243.84 mm with a midpoint
        // offset of 0.2 ft. A span of 1 mm or less falls through to the box.
        if (distances.Length >= 2 && (distances.Max() - distances.Min()) * MmPerFoot > 1)
        {
            return (new PenoAxis(default, (distances.Max() - distances.Min()) * MmPerFoot, true), (distances.Max() + distances.Min()) / 2);
        }

        // A null view asks for the model bounding box, not the view's.
        var box = instance.get_BoundingBox(null);

        if (box is null)
        {
            // Without a box the size is zero and flagged as not measured from faces.
            return (new PenoAxis(default, 0, false), 0);
        }

        // The four plan corners are taken at the location's height and projected on the axis. A
        // box 2 ft by 1 ft measured along X spans 609.6 mm, and the offset stays zero.
        var corners = new[] { box.Min.X, box.Max.X }
                      .SelectMany(x => new[] { box.Min.Y, box.Max.Y }.Select(y => new XYZ(x, y, location.Z)))
                      .Select(corner => (corner - location).DotProduct(axis)).ToArray();

        return (new PenoAxis(default, (corners.Max() - corners.Min()) * MmPerFoot, false), 0);
    }

    private static Point2D Drawing(XYZ feet, ViewCoordinateFrame frame)
    {
        return DrawingSpaceObstacleProjection.ProjectModelFeet(feet, frame);
    }

    /// <summary>Unit vector along an axis in the drawing.</summary>
    private static Vector2D Direction(XYZ from, XYZ direction, Point2D fromMm, ViewCoordinateFrame frame)
    {
        // Projects a point one foot along the direction and takes the unit difference, so the
        // model direction is carried through the drawing projection.
        return (Drawing(from + direction, frame) - fromMm).Normalize();
    }

    private static XYZ Flat(XYZ value)
    {
        // Drops the vertical component; the result is not normalised.
        return new XYZ(value.X, value.Y, 0);
    }
}
