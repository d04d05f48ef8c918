/*
 * Builds a preview scene of two conduits and their joint from an open Revit model. It converts
 * both conduits to millimetre axes and asks NearbyFilter for focus axes. It widens their bounding
 * box by a 3 m margin to find nearby walls, floors, framing, columns, foundations, conduits and
 * cable trays, ordered nearest first. Each nearby element is tessellated into a flat millimetre
 * triangle list until a total triangle budget runs out. Rigidly placed family instances reuse one
 * tessellation per symbol through a dictionary passed down the recursive Collect/AddInstance walk,
 * and timings, counts and a fingerprint come back through the out string.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Galvoto.Compute.Conduit;
using Galvoto.Compute.Conduit.Join;

namespace Galvoto.Revit.ConduitConnect;

/// <summary>Reads the joint scene out of an open Revit model: the two conduits, the
/// focus around their joint and the tessellated elements nearby.</summary>
internal static class JoinSceneReader
{
    /// <summary>
    /// Revit stores lengths in feet; every conversion in and out of millimetres goes through this
    /// factor.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Margin added on every side of the query box, 3000 mm being about 9.84 ft.
    /// </summary>
    private const double MarginMm = 3000;
    /// <summary>
    /// Budget on the total triangles kept across all nearby meshes.
    /// </summary>
    private const int TriangleCap = 400_000;

    private static readonly BuiltInCategory[] NearbyCategories =
    [
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_Conduit,
        BuiltInCategory.OST_CableTray,
    ];

    internal static PreviewScene Read(Document document, Conduit first, Conduit second, JoinDetection detection,
        out string stats)
    {
        var clock = Stopwatch.StartNew();
        var conduits = new[] { Conduit(first), Conduit(second) };
        var focus = NearbyFilter.Focus(conduits[0], conduits[1], detection);
        // The detected joint segment from A to B is added to the focus axes, with a radius of half
        // the first conduit's diameter; this list drives the query box and the distance ordering,
        // while the scene stores only the focus axes.
        var join = focus
            .Append(new PreviewAxis(detection.A.Point, detection.B.Point, conduits[0].DiameterMm / 2))
            .ToList();
        var points = join.SelectMany(axis => new[] { axis.Start, axis.End }).ToList();
        const double relief = MarginMm / MmPerFoot;
        // Extremes are taken in millimetres, converted to feet and pushed out by the margin; for
        // example a minimum X of 1000 mm becomes 3.28 ft minus 9.84 ft, about -6.56 ft.
        var low = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) / MmPerFoot
                  - new XYZ(relief, relief, relief);
        var high = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) / MmPerFoot
                   + new XYZ(relief, relief, relief);

        // The two conduits being joined are conduits inside the box too, so they are left out of
        // the nearby set.
        var exclude = new HashSet<ElementId> { first.Id, second.Id };
        // Candidates are ordered by distance to the joint with a zero radius, so when the budget
        // runs out it is the farthest elements that are dropped.
        var candidates = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(NearbyCategories))
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(low, high)))
            .Where(element => !exclude.Contains(element.Id))
            .Select(element => (Element: element,
                Box: element.get_BoundingBox(view: null),
                Axis: (element.Location as LocationCurve)?.Curve as Line))
            .Where(candidate => candidate.Box is not null)
            .OrderBy(candidate => NearbyFilter.DistanceMm(Bounds(candidate.Box!, candidate.Axis, 0), join))
            .ToList();
        var collected = clock.ElapsedMilliseconds;

        var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
        var meshes = new List<PreviewMesh>();
        var shapes = new Dictionary<string, FootPoint[]>();
        // Reused for each element, so the points never carry over between elements.
        var scratch = new List<FootPoint>();
        var triangles = 0;
        var capped = false;
        foreach (var (element, box, axis) in candidates)
        {
            scratch.Clear();
            var geometry = element.get_Geometry(options);
            if (geometry is not null)
            {
                Collect(geometry, scratch, shapes);
            }

            // Elements that yield no triangles get no mesh at all.
            if (scratch.Count == 0)
            {
                continue;
            }

            var triangle = new List<MillimetrePoint>(scratch.Count);
            foreach (var (x, y, z) in scratch)
            {
                triangle.Add(new MillimetrePoint(x * MmPerFoot, y * MmPerFoot, z * MmPerFoot));
            }

            // The whole element is tested before it is added, so no mesh is ever partial; for
            // example at 399,000 triangles an element of 2,000 gives 401,000, which sets capped
            // and stops the loop without trying smaller elements after it.
            if (triangles + triangle.Count / 3 > TriangleCap)
            {
                capped = true;
                break;
            }

            triangles += triangle.Count / 3;
            // Bounds supplies the box and axis, with the radius measured from this element's own
            // vertices, and the with expression fills in identity and triangles.
            var mesh = Bounds(box!, axis, RadiusAround(axis, triangle));
            meshes.Add(mesh with
            {
                ElementId = element.Id.GetIdValue(),
                Category = element.Category?.Name ?? "",
                Triangles = triangle,
            });
        }

        var scene = new PreviewScene
        {
            First = conduits[0],
            Second = conduits[1],
            Focus = focus,
            Nearby = meshes,
            NearbyTruncated = capped,
        };
        stats = $"Scene: collect {collected} ms, geometry {clock.ElapsedMilliseconds - collected} ms, " +
                $"{candidates.Count} candidates, {shapes.Count} shared shapes, {meshes.Count} kept, " +
                $"{triangles} triangles{(capped ? " (capped)" : "")}, fingerprint {Fingerprint(meshes):x16}.";
        return scene;
    }

    /// <summary>FNV-1a over the triangles, in raw millimetre bits: two runs are
    /// byte-identical only when they tessellate the same way.</summary>
    private static ulong Fingerprint(List<PreviewMesh> meshes)
    {
        // These are the 64-bit FNV offset basis and prime; each step XORs a whole 64-bit value and
        // multiplies, wrapping on overflow.
        var hash = 14695981039346656037UL;
        void Mix(long value)
        {
            hash = (hash ^ (ulong)value) * 1099511628211UL;
        }

        foreach (var mesh in meshes)
        {
            Mix(mesh.ElementId);
            foreach (var point in mesh.Triangles)
            {
                Mix(BitConverter.DoubleToInt64Bits(point.X));
                Mix(BitConverter.DoubleToInt64Bits(point.Y));
                Mix(BitConverter.DoubleToInt64Bits(point.Z));
            }
        }

        return hash;
    }

    /// <summary>
    /// An axis is given only for elements whose location is a straight line; identity fields are
    /// left empty for the caller to fill.
    /// </summary>
    private static PreviewMesh Bounds(BoundingBoxXYZ box, Line? line, double radiusMm) =>
        new()
        {
            ElementId = 0,
            Category = "",
            Triangles = [],
            Min = ToMm(box.Min),
            Max = ToMm(box.Max),
            Axis = line is null ? null : new PreviewAxis(ToMm(line.GetEndPoint(0)), ToMm(line.GetEndPoint(1)), radiusMm),
        };

    /// <summary>
    /// Returns the largest perpendicular distance of any vertex from the infinite line through the
    /// location line, or 0 without a line; the caller only passes non-empty lists.
    /// </summary>
    private static double RadiusAround(Line? line, List<MillimetrePoint> triangles)
    {
        if (line is null)
        {
            return 0;
        }

        var start = ToMm(line.GetEndPoint(0));
        var direction = (ToMm(line.GetEndPoint(1)) - start).Normalize();
        return triangles.Max(point =>
        {
            // With a unit direction, the cross product's length is the distance from the line; for
            // example the point (0, 100, 0) against start (0, 0, 0) and direction (1, 0, 0) gives
            // 100.
            var offset = point - start;
            offset = offset.Cross(direction);
            return offset.Length;
        });
    }

    private static void Collect(GeometryElement geometry, List<FootPoint> points, Dictionary<string, FootPoint[]> shapes)
    {
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                // Zero-volume solids are skipped, and geometry that is neither solid, mesh nor
                // instance adds nothing.
                case Solid solid when solid.Volume > 0:
                    foreach (Face face in solid.Faces)
                    {
                        // Each face triangulates on its own, so vertices on shared edges repeat
                        // and every triangle stands alone.
                        Add(face.Triangulate(), points);
                    }
                    break;
                case Mesh mesh:
                    Add(mesh, points);
                    break;
                case GeometryInstance instance:
                    AddInstance(instance, points, shapes);
                    break;
            }
        }
    }

    /// <remarks>The same family placed a hundred times tessellates once and is
    /// placed by its transform; its shape's own transform is already inside it.
    /// A scaled or mirrored instance still reports its un-transformed shape, so
    /// those are expanded instead.</remarks>
    private static void AddInstance(GeometryInstance instance, List<FootPoint> points,
        Dictionary<string, FootPoint[]> shapes)
    {
        var transform = instance.Transform;
        // A mirrored, skewed or scaled transform is expanded into world geometry instead of going
        // through the shared-shape cache.
        if (!transform.IsConformal || Math.Abs(transform.Scale - 1d) > 1e-9)
        {
            var expanded = instance.GetInstanceGeometry();
            if (expanded is not null)
            {
                Collect(expanded, points, shapes);
            }

            return;
        }

        // The cache key is the symbol geometry's unique identifier, so instances of one symbol
        // share one tessellation.
        var symbol = instance.GetSymbolGeometryId().AsUniqueIdentifier();
        if (!shapes.TryGetValue(symbol, out var shape))
        {
            var fresh = new List<FootPoint>();
            var symbolGeometry = instance.GetSymbolGeometry();
            if (symbolGeometry is not null)
            {
                // Passing the same dictionary down lets nested instances inside the symbol reuse
                // cached shapes too.
                Collect(symbolGeometry, fresh, shapes);
            }

            shape = fresh.ToArray();
            // Empty shapes are cached as well, so a symbol without geometry is not read again.
            shapes.Add(symbol, shape);
        }

        Place(shape, transform, points);
    }

    private static void Place(FootPoint[] shape, Transform transform, List<FootPoint> points)
    {
        var origin = transform.Origin;
        var xAxis = transform.BasisX;
        var yAxis = transform.BasisY;
        var zAxis = transform.BasisZ;
        // The basis vectors form the matrix columns, so a point maps to origin + x·BasisX +
        // y·BasisY + z·BasisZ; for example (1, 0, 0) under a 90° turn about Z lands at origin +
        // (0, 1, 0).
        double m00 = xAxis.X, m01 = yAxis.X, m02 = zAxis.X,
            m10 = xAxis.Y, m11 = yAxis.Y, m12 = zAxis.Y,
            m20 = xAxis.Z, m21 = yAxis.Z, m22 = zAxis.Z,
            tx = origin.X, ty = origin.Y, tz = origin.Z;
        foreach (var (x, y, z) in shape)
        {
            points.Add(new FootPoint(tx + m00 * x + m01 * y + m02 * z,
                ty + m10 * x + m11 * y + m12 * z,
                tz + m20 * x + m21 * y + m22 * z));
        }
    }

    private static void Add(Mesh? mesh, List<FootPoint> points)
    {
        if (mesh is null)
        {
            return;
        }

        // Three vertices per triangle are appended in order, which is why the caller divides the
        // point count by three.
        for (var index = 0; index < mesh.NumTriangles; index++)
        {
            var triangle = mesh.get_Triangle(index);
            for (var vertex = 0; vertex < 3; vertex++)
            {
                var point = triangle.get_Vertex(vertex);
                points.Add(new FootPoint(point.X, point.Y, point.Z));
            }
        }
    }

    private static PreviewConduit Conduit(Conduit conduit)
    {
        // The conduit must have a straight line location; any other location makes these casts
        // throw.
        var line = (Line)((LocationCurve)conduit.Location).Curve;
        // Diameter is read in feet and converted to millimetres like the endpoints.
        return new PreviewConduit(ToMm(line.GetEndPoint(0)), ToMm(line.GetEndPoint(1)), conduit.Diameter * MmPerFoot);
    }

    private static MillimetrePoint ToMm(XYZ point) =>
        new(point.X * MmPerFoot, point.Y * MmPerFoot, point.Z * MmPerFoot);

    /// <summary>
    /// A point in Revit feet, kept apart from millimetre points until the conversion after
    /// collection.
    /// </summary>
    private readonly record struct FootPoint(double X, double Y, double Z);
}
