/*
 * Collects dimensionable faces of walls and columns that are visible in a plan view, first from
 * the host document and then from each link instance that LinkedDuctPlan accepts. Each face is
 * paired with a Revit reference that a dimension can attach to. Read picks categories from the two
 * measure modes, filters to visible elements and hands them to a local Targets iterator.
 * WallPlanes and ColumnPlanes turn each element into candidate planes with an origin, an in-plane
 * direction and boundary points. Targets projects these into view millimetres to build a grid
 * frame and a station range, and all results are produced lazily as the caller enumerates.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Wall and column faces in a plan view that can carry a dimension grid,
/// from the host model and from loaded links.
/// </summary>
internal static class VisibleBuildingReferences
{
    /// <summary>
    /// Nothing runs until the result is enumerated. When drawn is given, only elements whose
    /// (layer, element id) pair is in it are returned.
    /// </summary>
    internal static IEnumerable<(DimensionTarget Target, Reference Reference)> Read(
        Document host,
        ViewPlan view,
        ViewCoordinateFrame frame,
        WallMeasureTo walls,
        ColumnMeasureTo columns,
        ICollection<(long Layer, long Element)>? drawn = null)
    {
        var categories = new List<BuiltInCategory>();
        if (walls != WallMeasureTo.Off)
            categories.Add(BuiltInCategory.OST_Walls);
        if (columns != ColumnMeasureTo.Off)
            categories.AddRange(new[]
            {
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralColumns
            });
        // With both modes Off there is nothing to collect, and the filter constructor is never
        // reached with an empty list.
        if (categories.Count == 0)
            yield break;

        // The filter is shared by the host query and every link query, so it stays alive until
        // enumeration finishes or is abandoned.
        using var categoryFilter = new ElementMulticategoryFilter(categories);
        // Both element-level hiding and category hiding in the view exclude an element, and
        // Category is assumed non-null for these categories.
        var hostElements = new FilteredElementCollector(host, view.Id)
            .WherePasses(categoryFilter)
            .WhereElementIsNotElementType()
            .Where(element => !element.IsHidden(view)
                              && !view.GetCategoryHidden(element.Category!.Id));
        foreach (var item in Targets(hostElements, null))
            yield return item;

        foreach (RevitLinkInstance linked in new FilteredElementCollector(host, view.Id)
                     .OfClass(typeof(RevitLinkInstance)))
        {
            // Links that LinkedDuctPlan cannot read for this view are skipped; for the rest,
            // hiding is judged in the link's source through plan.
            if (!LinkedDuctPlan.TryRead(linked, view, out var plan))
                continue;

            var linkedElements = plan.Collect()
                .WherePasses(categoryFilter)
                .WhereElementIsNotElementType()
                .Where(element => !plan.IsElementHiddenInSource(element));
            foreach (var item in Targets(linkedElements, linked))
                yield return item;
        }

        IEnumerable<(DimensionTarget Target, Reference Face)> Targets(
            IEnumerable<Element> elements,
            RevitLinkInstance? link)
        {
            // The drawn filter keys host elements as layer -1, while the ElementKey built below
            // stores 0 as the link id for host elements.
            var layer = link?.Id.GetIdValue() ?? -1L;
            if (drawn is not null)
                elements = elements.Where(element => drawn.Contains((layer, element.Id.GetIdValue())));
            // Link geometry is in the link's own coordinates, and the total transform brings it
            // into host coordinates before projection.
            var transform = link?.GetTotalTransform() ?? Transform.Identity;

            foreach (var element in elements)
            {
                var planes = element switch
                {
                    Wall wall => WallPlanes(wall, walls),
                    FamilyInstance column => ColumnPlanes(column, columns),
                    _ => Array.Empty<Plane>()
                };

                // Counts only planes that pass the checks below, so an element's member indices
                // run 0, 1, 2 without gaps in the order its planes are produced.
                var memberIndex = 0;
                foreach (var plane in planes)
                {
                    var origin = Project(plane.Origin);
                    var along = Project(plane.Origin + plane.Along) - origin;
                    // A direction that projects to near zero length, such as one pointing along
                    // the view's depth, gives no usable axis.
                    if (along.Length < 1e-9 || plane.Ends.Count == 0)
                        continue;

                    var axes = new DimensionGridFrame(origin, along.Normalize());
                    // Each boundary point becomes a station along the axis; if the ends project to
                    // 1200 and 3400 mm, the range is 1200 to 3400.
                    var stations = plane.Ends
                        .Select(point => axes.Project(Project(point)).StationMm)
                        .ToArray();
                    var range = new DimensionStationRange(stations.Min(), stations.Max());
                    // A range under 1e-6 mm means the plane has no extent along its axis in this
                    // view, so it is dropped.
                    if (range.MaxMm - range.MinMm < 1e-6)
                        continue;

                    var key = new DimensionTargetKey(
                        new ElementKey(element.Id.GetIdValue(), link?.Id.GetIdValue() ?? 0L),
                        memberIndex++);
                    var noun = plane.Kind is DimensionTargetKind.WallFace or DimensionTargetKind.WallCenterline
                        ? "wall"
                        : "column";
                    // Faces from a link need a link reference so that a dimension in the host view
                    // can attach to them.
                    yield return (new DimensionTarget(
                            key, plane.Kind,
                            noun + " " + element.Name,
                            axes, range),
                        link is not null ? plane.Reference.CreateLinkReference(link) : plane.Reference);
                }
            }

            // Applies the link transform, converts each coordinate to millimetres and projects the
            // result into the view frame.
            Point2D Project(XYZ point)
            {
                var model = transform.OfPoint(point);
                return frame.ProjectModelPointToViewMm(new Point3D(
                    RevitUnitConverter.ToMm(model.X),
                    RevitUnitConverter.ToMm(model.Y),
                    RevitUnitConverter.ToMm(model.Z)));
            }
        }
    }

    /// <summary>
    /// Candidate measuring plane: Along is a direction lying in the plane, and Ends are the points
    /// whose stations bound it.
    /// </summary>
    private sealed record Plane(
        DimensionTargetKind Kind,
        Reference Reference,
        XYZ Origin,
        XYZ Along,
        IReadOnlyList<XYZ> Ends);

    private static IEnumerable<Plane> WallPlanes(Wall wall, WallMeasureTo mode)
    {
        // Only straight walls are handled; curved or unlocated walls give no planes.
        if (wall.Location is not LocationCurve { Curve: Line line })
            yield break;

        var sides = new List<PlanarFace>();
        foreach (var layer in new[]
                     { ShellLayerType.Exterior, ShellLayerType.Interior })
        {
            IList<Reference> references;
            try
            {
                references = HostObjectUtils.GetSideFaces(wall, layer);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // If reading either side fails, iteration stops; exterior faces already yielded in
                // NearestFace mode stay with the caller.
                yield break;
            }

            foreach (var reference in references)
            {
                if (wall.GetGeometryObjectFromReference(reference) is not PlanarFace side
                    || Math.Abs(side.FaceNormal.Z) > 1e-6)
                    continue; // a plan dimension measures vertical wall faces

                sides.Add(side);
                // BasisZ crossed with a horizontal normal gives the horizontal direction along the
                // face, which becomes its grid axis.
                if (mode == WallMeasureTo.NearestFace)
                    yield return new Plane(
                        DimensionTargetKind.WallFace, reference, side.Origin,
                        XYZ.BasisZ.CrossProduct(side.FaceNormal),
                        Corners(side, Transform.Identity));
            }
        }

        // The centerline lies midway between the first collected side face and the first face
        // whose normal opposes it to within 0.99999.
        if (mode == WallMeasureTo.Centerline)
        {
            if (sides.Count == 0)
                yield break;

            var exterior = sides[0];
            var interior = sides.FirstOrDefault(face
                => face.FaceNormal.DotProduct(exterior.FaceNormal) < -0.99999);
            if (interior is null)
                yield break;

            Reference virtualReference;
            try
            {
                // The centerline reference is parsed from a stable representation built on the
                // wall's unique id; if the parse fails, no centerline is produced.
                virtualReference = Reference.ParseFromStableRepresentation(
                    wall.Document, wall.UniqueId + ":-9999:1");
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                yield break;
            }

            // Unlike face planes, these ends are the endpoints of the location line rather than
            // tessellated face edges.
            yield return new Plane(
                DimensionTargetKind.WallCenterline, virtualReference,
                (exterior.Origin + interior.Origin) / 2.0,
                line.Direction,
                new[] { line.GetEndPoint(0), line.GetEndPoint(1) });
        }
    }

    private static IEnumerable<Plane> ColumnPlanes(FamilyInstance column, ColumnMeasureTo mode)
    {
        // Geometry is requested with references computed, because a face without a reference
        // cannot be dimensioned.
        if (column.Location is not LocationPoint location
            || column.get_Geometry(new Options { ComputeReferences = true })
                is not { } geometry)
        {
            yield break;
        }

        var outline = new List<XYZ>();
        foreach (var (solid, transform) in Solids(geometry, Transform.Identity))
        {
            // Center mode yields no faces. Instead, every tessellated edge point of every solid is
            // gathered in element coordinates to bound the centre planes.
            if (mode == ColumnMeasureTo.Center)
            {
                foreach (Edge edge in solid.Edges)
                    outline.AddRange(edge.Tessellate().Select(transform.OfPoint));
                continue;
            }

            foreach (var face in solid.Faces.OfType<PlanarFace>())
            {
                var globalNormal = transform.OfVector(face.FaceNormal);
                // Only faces with a reference and a horizontal normal after the instance transform
                // are vertical faces suited to a plan dimension.
                if (face.Reference is null || !(Math.Abs(globalNormal.Z) < 0.000001))
                    continue;

                yield return new Plane(
                    DimensionTargetKind.ColumnFace, face.Reference,
                    transform.OfPoint(face.Origin),
                    XYZ.BasisZ.CrossProduct(globalNormal),
                    Corners(face, transform));
            }
        }

        // Center mode needs at least one collected point, while the other modes end here after
        // their face planes.
        if (mode != ColumnMeasureTo.Center || outline.Count == 0)
            yield break;

        // Each centre reference is paired with an orientation used as its Along direction, and
        // both planes share the column's location point as origin.
        foreach (var item in new[]
                 {
                     (Type: FamilyInstanceReferenceType.CenterLeftRight,
                         Normal: column.FacingOrientation),
                     (Type: FamilyInstanceReferenceType.CenterFrontBack,
                         Normal: column.HandOrientation)
                 })
        {
            // If the family has no reference of the named centre type, that plane is simply
            // skipped.
            if (column.GetReferences(item.Type).FirstOrDefault() is not { } reference)
                continue;

            yield return new Plane(
                DimensionTargetKind.ColumnCenter, reference,
                location.Point, item.Normal, outline);
        }
    }

    /// <summary>
    /// Returns tessellated points along every edge of every loop, not only the vertices, mapped
    /// through transform.
    /// </summary>
    private static XYZ[] Corners(PlanarFace face, Transform transform)
        => face.EdgeLoops.Cast<EdgeArray>()
            .SelectMany(loop => loop.Cast<Edge>())
            .SelectMany(edge => edge.Tessellate())
            .Select(transform.OfPoint)
            .ToArray();

    /// <summary>
    /// Walks the geometry depth first and yields each solid that has faces, together with the
    /// transform from its coordinates to the element's.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(Solid Solid, Transform Transform)> Solids(
        GeometryElement geometry,
        Transform transform)
    {
        foreach (var item in geometry)
        {
            if (item is Solid { Faces.Size: > 0 } solid)
            {
                yield return (solid, transform);
                continue;
            }

            if (item is not GeometryInstance instance
                || instance.GetSymbolGeometry() is not { } symbol)
                continue;

            // Nested instance transforms compose outer first, so symbol geometry inside instances
            // lands in the element's coordinates.
            foreach (var nested in Solids(symbol, transform.Multiply(instance.Transform)))
                yield return nested;
        }
    }
}
