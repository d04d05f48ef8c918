/*
 * Computes the plan outline of a Revit element as a convex hull of XY points in millimetres, with
 * Z always set to 0. The public extractors differ only in which geometry feeds the hull. Extract
 * uses every solid edge, curve, polyline and mesh vertex, plus the view's symbolic geometry when
 * the view belongs to the element's document. ExtractPhysical uses solid edges only.
 * ExtractVisiblePlanFace uses the nearest faces turned toward the viewer. Points are flattened by
 * dropping Z, converted to millimetres and passed to BuildHull, which returns null whenever fewer
 * than three hull vertices remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Adapters.Geometry;

public class ConvexHullOutlineExtractor : IPlanOutlineExtractor
{
    /// <summary>
    /// Minimum absolute cosine between a face normal and the view direction for the face to count
    /// as plan-facing; 0.9 admits normals within about 25.8 degrees of the view axis, on either
    /// side.
    /// </summary>
    private const double PlanFacingNormalTolerance = 0.9;
    /// <summary>
    /// Faces whose depth lies within this many millimetres of the nearest view-facing face are
    /// merged into the visible outline.
    /// </summary>
    private const double VisibleFaceDepthToleranceMm = 5.0;
    /// <summary>
    /// The view bounding box must stick out past the model bounding box by more than this many
    /// millimetres on some side before its corners join the hull.
    /// </summary>
    private const double ViewOnlyExtentToleranceMm = 10.0;

    public IReadOnlyList<RawPoint> Extract(Element element, View planView)
    {
        // The timing scope is disposed when the method returns, so it measures both point
        // collection and hull building.
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.outline");
        return BuildHull(CollectPoints(element, planView));
    }

    public IReadOnlyList<RawPoint> ExtractPhysical(Element element, View planView)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.outline-physical");
        return BuildHull(CollectPhysicalSolidPoints(element));
    }

    public IReadOnlyList<RawPoint> ExtractVisiblePlanFace(Element element, View planView)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.outline-visible-face");
        return BuildHull(CollectVisiblePlanFacePoints(element, planView));
    }

    /// <summary>
    /// Like <see cref="Extract"/>, but when the element's bounding box in the plan view extends
    /// beyond its model bounding box, the corners of the view bounding box are added to the hull.
    /// </summary>
    public IReadOnlyList<RawPoint> ExtractWithViewOnlyExtent(Element element, View planView)
    {
        // A null hull here means fewer than three non-collinear points were found; it is returned
        // as is, without view-box corners. The view box is queried only when the view belongs to
        // the element's own document.
        IReadOnlyList<RawPoint> hull = Extract(element, planView);
        if (hull == null || !planView.Document.Equals(element.Document))
        {
            return hull;
        }

        var viewBox = element.get_BoundingBox(planView);
        var modelBox = element.get_BoundingBox(null);
        if (viewBox == null || modelBox == null)
        {
            return hull;
        }

        // Only X and Y are compared, in the document's internal length unit, so a view box that is
        // merely taller than the model box does not count as extending it.
        double toleranceInternal = RevitUnitConverter.ToInternalLength(ViewOnlyExtentToleranceMm);
        var isViewOnly = false
            || viewBox.Min.X < modelBox.Min.X - toleranceInternal
            || viewBox.Min.Y < modelBox.Min.Y - toleranceInternal
            || viewBox.Max.X > modelBox.Max.X + toleranceInternal
            || viewBox.Max.Y > modelBox.Max.Y + toleranceInternal;
        if (!isViewOnly)
        {
            return hull;
        }

        // The four view-box corners are added to the existing hull vertices, so the result
        // encloses both. If hull building somehow fails, the original hull is kept through the
        // null-coalescing fallback.
        var points = new List<RawPoint>(hull);
        foreach (var x in new[] { viewBox.Min.X, viewBox.Max.X })
        {
            foreach (var y in new[] { viewBox.Min.Y, viewBox.Max.Y })
            {
                points.Add(new RawPoint(RevitUnitConverter.ToMm(x), RevitUnitConverter.ToMm(y), 0));
            }
        }

        return BuildHull(points) ?? hull;
    }

    /// <summary>
    /// MonotoneChain sorts the passed list in place, so callers must not rely on its order
    /// afterward. Three or more input points can still give null when they are collinear.
    /// </summary>
    private static IReadOnlyList<RawPoint> BuildHull(List<RawPoint> points)
    {
        if (points.Count < 3)
        {
            return null;
        }

        var hull = MonotoneChain(points);
        return hull.Count >= 3 ? hull : null;
    }

    private static List<RawPoint> CollectPoints(Element element, View planView)
    {
        // The set of millimetre tuples drops exact duplicates, for example shared edge endpoints,
        // before hull building. Values that differ only by rounding are both kept.
        var points = new HashSet<(double X, double Y)>();

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.outline.solid-walk"))
        {
            // No view is set, so Revit returns model geometry at fine detail, independent of the
            // plan view's own detail level.
            var solidOptions = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
            };
            var solidGeometry = element.get_Geometry(solidOptions);
            if (solidGeometry != null)
            {
                CollectFromGeometry(solidGeometry, points);
            }
        }

        // The symbolic pass runs only for an element in the view's own document, such as a host
        // element, and not for a linked one. It adds view-specific curves that the model geometry
        // lacks.
        if (planView.Document.Equals(element.Document))
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.outline.symbolic-walk"))
            {
                // Options with View set return the geometry as drawn in that plan, including
                // symbolic lines of family instances.
                var symbolicOptions = new Options { View = planView };
                var symbolicGeometry = element.get_Geometry(symbolicOptions);
                if (symbolicGeometry != null)
                {
                    CollectSymbolicCurves(symbolicGeometry, points);
                }
            }
        }

        return ToRawPoints(points);
    }

    private static List<RawPoint> CollectPhysicalSolidPoints(Element element)
    {
        var points = new HashSet<(double X, double Y)>();
        var solidOptions = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
        };
        var solidGeometry = element.get_Geometry(solidOptions);
        if (solidGeometry != null)
        {
            CollectSolidOnlyFromGeometry(solidGeometry, points);
        }

        return ToRawPoints(points);
    }

    private static List<RawPoint> CollectVisiblePlanFacePoints(Element element, View planView)
    {
        // Unlike the other collectors, this path keeps whole faces rather than points, because
        // each face is judged on its own orientation and depth.
        var faces = new List<Face>();
        var solidOptions = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false,
        };
        var solidGeometry = element.get_Geometry(solidOptions);
        if (solidGeometry != null)
        {
            CollectSolidFaces(solidGeometry, faces, depth: 0);
        }

        var viewDirection = planView.ViewDirection.Normalize();
        var planFacingFaces = new List<Face>();
        var fallbackFaces = new List<Face>();
        // Faces are split by orientation. The absolute value means a face pointing away from the
        // viewer also counts as plan-facing, for example a slab's bottom face.
        foreach (var face in faces)
        {
            var faceAlignment = ResolveNormalAlignment(face, viewDirection);
            (faceAlignment >= PlanFacingNormalTolerance ? planFacingFaces : fallbackFaces).Add(face);
        }

        var candidates = BuildPlanFaceCandidates(planFacingFaces, viewDirection);
        // Other faces are used only when no plan-facing face produced a usable candidate. Those
        // candidates all fall below the 0.9 alignment, so selection then falls back to the largest
        // projected area.
        if (candidates.Count == 0)
        {
            candidates = BuildPlanFaceCandidates(fallbackFaces, viewDirection);
        }

        return SelectVisiblePlanFacePoints(candidates);
    }

    private static List<PlanFaceCandidate> BuildPlanFaceCandidates(IEnumerable<Face> faces, XYZ viewDirection)
    {
        var candidates = new List<PlanFaceCandidate>();
        foreach (var face in faces)
        {
            var candidate = TryBuildPlanFaceCandidate(face, viewDirection);
            if (candidate != null)
            {
                candidates.Add(candidate);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Returns the absolute cosine between the face normal and the view direction, from 0 for
    /// edge-on to 1 for square-on. When no usable normal can be found, it returns 0, so the face
    /// lands in the fallback group.
    /// </summary>
    private static double ResolveNormalAlignment(Face face, XYZ viewDirection)
    {
        var rawNormal = ResolveFaceNormal(face);
        return rawNormal.GetLength() > 1e-9
            ? Math.Abs(rawNormal.Normalize().DotProduct(viewDirection))
            : 0.0;
    }

    private static List<RawPoint> ToRawPoints(HashSet<(double X, double Y)> points)
    {
        var rawPoints = new List<RawPoint>(points.Count);
        foreach (var point in points)
        {
            rawPoints.Add(new RawPoint(point.X, point.Y, 0));
        }

        return rawPoints;
    }

    /// <summary>
    /// Recurses into every nested geometry instance with no depth limit, using instance geometry,
    /// which is already placed in model coordinates.
    /// </summary>
    private static void CollectFromGeometry(GeometryElement geometry, HashSet<(double X, double Y)> points)
    {
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                CollectSolidEdges(solid, points);
                continue;
            }

            if (obj is Curve curve)
            {
                AddPoints(curve.Tessellate(), points);
                continue;
            }

            if (obj is PolyLine polyline)
            {
                AddPoints(polyline.GetCoordinates(), points);
                continue;
            }

            if (obj is Mesh mesh)
            {
                AddMeshPoints(mesh, points);
                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectFromGeometry(instanceGeometry, points);
                }
            }
        }
    }

    /// <summary>
    /// Collects every face of every solid, including nested instances. Nesting deeper than 8 levels
    /// is skipped: depth 0 is the element's own geometry, and calls beyond depth 8 return at once.
    /// </summary>
    private static void CollectSolidFaces(GeometryElement geometry, ICollection<Face> faces, int depth)
    {
        if (depth > 8)
        {
            return;
        }

        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    faces.Add(face);
                }

                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectSolidFaces(instanceGeometry, faces, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Solid edges only. Curves, polylines and meshes are ignored at every nesting level, so
    /// annotation-like lines never widen the physical outline.
    /// </summary>
    private static void CollectSolidOnlyFromGeometry(GeometryElement geometry, HashSet<(double X, double Y)> points)
    {
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                CollectSolidEdges(solid, points);
                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectSolidOnlyFromGeometry(instanceGeometry, points);
                }
            }
        }
    }

    /// <summary>
    /// Builds one candidate from a face. It tessellates the face's edge loops, projects the points
    /// to millimetre XY and hulls them. A vertical face projects onto a line, so its hull collapses
    /// to two points and the face is rejected. Revit's InvalidOperationException, raised while
    /// reading edges or the normal, also rejects the face instead of aborting the whole extraction.
    /// </summary>
    private static PlanFaceCandidate TryBuildPlanFaceCandidate(Face face, XYZ viewDirection)
    {
        try
        {
            var sampledPoints = new List<XYZ>();
            foreach (var curveLoop in face.GetEdgesAsCurveLoops())
            {
                foreach (var curve in curveLoop)
                {
                    sampledPoints.AddRange(curve.Tessellate());
                }
            }

            if (sampledPoints.Count < 3)
            {
                return null;
            }

            var hullPoints = BuildHull(sampledPoints.Select(ToRawPoint).ToList());
            if (hullPoints is not { Count: >= 3 })
            {
                return null;
            }

            // The area is in square millimetres, because the hull points are already converted.
            var projectedArea = ComputeProjectedArea(hullPoints);
            if (projectedArea <= 0)
            {
                return null;
            }

            var normal = ResolveFaceNormal(face);
            if (normal.GetLength() <= 1e-9)
            {
                return null;
            }

            normal = normal.Normalize();
            // Depth stays in internal units, computed from the unconverted XYZ samples, so it is
            // compared against a tolerance converted to the same unit.
            var depth = sampledPoints.Min(point => point.DotProduct(viewDirection));
            var normalAlignment = Math.Abs(normal.DotProduct(viewDirection));
            return new PlanFaceCandidate(hullPoints, projectedArea, depth, normalAlignment);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Planar faces report their normal directly. Other faces are evaluated at the centre of their
    /// UV bounding box. On failure the zero vector is returned, which both callers treat as having
    /// no normal.
    /// </summary>
    private static XYZ ResolveFaceNormal(Face face)
    {
        if (face is PlanarFace planar)
        {
            return planar.FaceNormal;
        }

        try
        {
            var bbox = face.GetBoundingBox();
            return face.ComputeNormal(new UV((bbox.Min.U + bbox.Max.U) / 2.0, (bbox.Min.V + bbox.Max.V) / 2.0));
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return XYZ.Zero;
        }
    }

    /// <summary>
    /// An empty list here flows into BuildHull, which returns null. Every visible-face extraction
    /// with no candidates therefore ends in null.
    /// </summary>
    private static List<RawPoint> SelectVisiblePlanFacePoints(IReadOnlyList<PlanFaceCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return new List<RawPoint>();
        }

        var viewFacing = candidates
            .Where(candidate => candidate.NormalAlignment >= PlanFacingNormalTolerance)
            .ToList();
        if (viewFacing.Count > 0)
        {
            // Depth is the smallest dot product of a face's sampled points with the view
            // direction, in internal units. The view direction points toward the viewer, so the
            // largest depth is nearest. Every view-facing face within 5 mm of the largest depth is
            // merged into one hull, so split faces at nearly the same level give one outline.
            var nearestDepth = viewFacing.Max(candidate => candidate.Depth);
            // The 5 mm tolerance is converted to internal units to match Depth.
            var depthTolerance = RevitUnitConverter.ToInternalLength(VisibleFaceDepthToleranceMm);
            var visibleOuterFace = BuildHull(viewFacing
                .Where(candidate => candidate.Depth >= nearestDepth - depthTolerance)
                .SelectMany(candidate => candidate.HullPoints)
                .ToList());
            if (visibleOuterFace != null)
            {
                return visibleOuterFace.ToList();
            }

            return new List<RawPoint>();
        }

        // No candidate faces the viewer, so the face covering the most plan area wins. On equal
        // areas, the stable ordering keeps the one found first.
        return candidates
            .OrderByDescending(candidate => candidate.ProjectedArea)
            .First()
            .HullPoints
            .ToList();
    }

    /// <summary>
    /// Shoelace formula over the closed polygon; the modulo wraps the last vertex back to the
    /// first. For the square (0,0), (1,0), (1,1), (0,1), the terms are 0, 1, 1 and 0, so the sum is
    /// 2 and the area is 1. Taking the absolute value makes the result independent of winding
    /// direction.
    /// </summary>
    private static double ComputeProjectedArea(IReadOnlyList<RawPoint> polygon)
    {
        var area = 0.0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return Math.Abs(area) / 2.0;
    }

    private static RawPoint ToRawPoint(XYZ point)
    {
        // Unlike AddPoints, this conversion does not deduplicate. Repeated points reach
        // MonotoneChain, where the zero cross product discards them.
        return new RawPoint(RevitUnitConverter.ToMm(point.X), RevitUnitConverter.ToMm(point.Y), 0);
    }

    /// <summary>
    /// Debug helper: returns the tessellated solid edge points of the element's first
    /// geometry instance in symbol space. Returns null when the element has no
    /// geometry instance.
    /// </summary>
    public static IReadOnlyList<XYZ> CollectSymbolSpaceSolidPointsForDebug(Element element)
    {
        // Only the first top-level geometry instance is used; any further instances are ignored.
        var instance = TryGetInstanceGeometry(element);
        var symbolGeometry = instance?.GetSymbolGeometry();
        if (symbolGeometry == null)
        {
            return null;
        }

        var points = new List<XYZ>();
        // Points are 3D, in internal units, and not deduplicated, so each shared edge endpoint
        // appears once per edge.
        CollectSolidOnlyPoints3D(symbolGeometry, points);
        return points;
    }

    /// <summary>
    /// Debug helper: the Transform that maps the symbol-space coordinates returned by
    /// <see cref="CollectSymbolSpaceSolidPointsForDebug"/> into model space.
    /// </summary>
    public static Transform TryGetSymbolToModelTransformForDebug(Element element)
    {
        var instance = TryGetInstanceGeometry(element);
        return instance?.Transform;
    }

    /// <summary>
    /// Debug helper: projects arbitrary model-space points to plan millimetres and builds
    /// their convex hull the same way <see cref="Extract"/> does.
    /// </summary>
    public static IReadOnlyList<RawPoint> BuildHullFromModelSpacePointsForDebug(IEnumerable<XYZ> modelSpacePoints)
    {
        var points = new HashSet<(double X, double Y)>();
        foreach (var pt in modelSpacePoints)
        {
            // Deduplicates in millimetres exactly as AddPoints does, so the result matches what
            // Extract would build from the same points.
            points.Add((RevitUnitConverter.ToMm(pt.X), RevitUnitConverter.ToMm(pt.Y)));
        }

        return BuildHull(ToRawPoints(points));
    }

    /// <summary>
    /// Reads model geometry at fine detail and returns the first GeometryInstance found at the top
    /// level, without descending. It returns null when there is no geometry or no instance.
    /// </summary>
    private static GeometryInstance TryGetInstanceGeometry(Element element)
    {
        var options = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
        };
        var geometry = element.get_Geometry(options);
        if (geometry == null)
        {
            return null;
        }

        foreach (var obj in geometry)
        {
            if (obj is GeometryInstance instance)
            {
                return instance;
            }
        }

        return null;
    }

    /// <summary>
    /// At the top level the geometry is symbol geometry, but nested instances are expanded with
    /// GetInstanceGeometry, so their points are transformed relative to that symbol.
    /// </summary>
    private static void CollectSolidOnlyPoints3D(GeometryElement geometry, List<XYZ> points)
    {
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                foreach (Edge edge in solid.Edges)
                {
                    points.AddRange(edge.AsCurve().Tessellate());
                }

                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectSolidOnlyPoints3D(instanceGeometry, points);
                }
            }
        }
    }

    /// <summary>
    /// Curved edges are tessellated, so an arc adds several points along its length and not just
    /// its endpoints. This keeps the hull close to the true curve.
    /// </summary>
    private static void CollectSolidEdges(Solid solid, HashSet<(double X, double Y)> points)
    {
        foreach (Edge edge in solid.Edges)
        {
            AddPoints(edge.AsCurve().Tessellate(), points);
        }
    }

    /// <summary>
    /// Top-level solids are skipped in the symbolic pass because the solid walk already covered
    /// them. Nested instances are handed to CollectCurvesFromGeometry, which likewise takes curves,
    /// polylines and meshes but never solids.
    /// </summary>
    private static void CollectSymbolicCurves(GeometryElement geometry, HashSet<(double X, double Y)> points)
    {
        foreach (var obj in geometry)
        {
            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectCurvesFromGeometry(instanceGeometry, points);
                }
            }
            else if (obj is Curve curve)
            {
                AddPoints(curve.Tessellate(), points);
            }
            else if (obj is PolyLine polyline)
            {
                AddPoints(polyline.GetCoordinates(), points);
            }
            else if (obj is Mesh mesh)
            {
                AddMeshPoints(mesh, points);
            }
        }
    }

    private static void CollectCurvesFromGeometry(GeometryElement geometry, HashSet<(double X, double Y)> points)
    {
        foreach (var obj in geometry)
        {
            if (obj is Curve curve)
            {
                AddPoints(curve.Tessellate(), points);
                continue;
            }

            if (obj is PolyLine polyline)
            {
                AddPoints(polyline.GetCoordinates(), points);
                continue;
            }

            if (obj is Mesh mesh)
            {
                AddMeshPoints(mesh, points);
                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectCurvesFromGeometry(instanceGeometry, points);
                }
            }
        }
    }

    /// <summary>
    /// Z is discarded, projecting every point straight down onto the XY plane. This matches a plan
    /// view whose view direction is vertical.
    /// </summary>
    private static void AddPoints(IList<XYZ> source, HashSet<(double X, double Y)> points)
    {
        foreach (var xyz in source)
        {
            points.Add((RevitUnitConverter.ToMm(xyz.X), RevitUnitConverter.ToMm(xyz.Y)));
        }
    }

    private static void AddMeshPoints(Mesh mesh, HashSet<(double X, double Y)> points)
    {
        foreach (var xyz in mesh.Vertices)
        {
            points.Add((RevitUnitConverter.ToMm(xyz.X), RevitUnitConverter.ToMm(xyz.Y)));
        }
    }

    /// <summary>
    /// Andrew's monotone chain. Points are sorted by X, then Y, and the lower and upper chains are
    /// built separately. A zero cross product also pops, so collinear and duplicate points never
    /// become hull vertices. For the collinear points (0,0), (1,1), (2,2), the lower chain ends as
    /// [(0,0), (2,2)] and the upper as [(2,2), (0,0)]. Dropping each chain's last point leaves 2
    /// vertices, which BuildHull rejects.
    /// </summary>
    private static List<RawPoint> MonotoneChain(List<RawPoint> points)
    {
        var n = points.Count;
        if (n < 3)
        {
            return new List<RawPoint>();
        }

        points.Sort((a, b) =>
        {
            var compare = a.X.CompareTo(b.X);
            return compare != 0 ? compare : a.Y.CompareTo(b.Y);
        });

        var hull = new List<RawPoint>();

        for (var i = 0; i < n; i++)
        {
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], points[i]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(points[i]);
        }

        var upper = new List<RawPoint>();

        for (var i = n - 1; i >= 0; i--)
        {
            while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], points[i]) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(points[i]);
        }

        // Each chain ends on the start point of the other. Removing the last entry of each avoids
        // listing the two extreme points twice. The result is counter-clockwise, with no repeated
        // closing vertex.
        hull.RemoveAt(hull.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        hull.AddRange(upper);

        return hull;
    }

    /// <summary>
    /// Z component of (b − a) × (c − b), which has the same sign as (b − a) × (c − a). It is
    /// positive for a counter-clockwise (left) turn at b, zero for collinear points and negative
    /// for a clockwise turn.
    /// </summary>
    private static double Cross(RawPoint a, RawPoint b, RawPoint c)
    {
        return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
    }

    /// <summary>
    /// Immutable per-face record. HullPoints are in millimetres, ProjectedArea in square
    /// millimetres, Depth in internal units, and NormalAlignment is an absolute cosine between 0
    /// and 1.
    /// </summary>
    private sealed class PlanFaceCandidate
    {
        public PlanFaceCandidate(
            IReadOnlyList<RawPoint> hullPoints,
            double projectedArea,
            double depth,
            double normalAlignment)
        {
            HullPoints = hullPoints;
            ProjectedArea = projectedArea;
            Depth = depth;
            NormalAlignment = normalAlignment;
        }

        public IReadOnlyList<RawPoint> HullPoints { get; }

        public double ProjectedArea { get; }

        public double Depth { get; }

        public double NormalAlignment { get; }
    }
}
