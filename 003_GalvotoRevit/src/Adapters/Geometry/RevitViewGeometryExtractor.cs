/*
 * Reads a Revit element's geometry and turns it into view-space output: filled body regions from
 * solids and meshes, and deduplicated 2D line segments from solid edges and view-specific curves.
 * Every geometry walk recurses through nested GeometryInstance objects up to a fixed depth and
 * converts Revit coordinates to millimetres with ToModelPointMm before anything is projected. Body
 * extraction collects all triangle pieces first, because ResolveElementLimits needs their depths
 * to narrow the display limits for non-cuttable categories. Projection and clipping are done by
 * ViewGeometryBuilder. A separate bounding-box path builds a 12-triangle box and falls back to an
 * unclipped rectangle if clipping throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Converts host element geometry into projected/clipped Revit view geometry.
///
/// This extractor currently accepts Solid and Mesh primitives:
///   - Solid geometry is tessellated at Fine detail, projected to the view plane,
///     and clipped to the true view range;
///   - Mesh geometry has its open boundaries capped and is then projected to the
///     view plane and clipped.
///
/// Other primitive types (arcs, splines, etc.) are still not reduced into this body layer.
/// </summary>
public static class RevitViewGeometryExtractor
{
    /// <summary>
    /// Recursion returns once depth exceeds 8, so the root (depth 0) plus up to eight nested
    /// instance levels are read. Anything deeper is dropped without notice.
    /// </summary>
    private const int MaxGeometryDepth = 8;
    /// <summary>
    /// Passed to Face.Triangulate as its level-of-detail argument, which the Revit API takes in the
    /// 0..1 range, where higher values give finer triangulation.
    /// </summary>
    private const double FaceTessellationLod = 0.6;

    /// <summary>
    /// Null arguments throw, and a failed geometry read is rethrown with the element id. Null
    /// geometry yields an element with no regions. Limits are resolved once for the whole element,
    /// so every piece is clipped against the same depth window.
    /// </summary>
    public static ElementViewGeometry ExtractDisplayedBody(
        Autodesk.Revit.DB.Element element,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        if (limits is null) throw new ArgumentNullException(nameof(limits));

        var bodyRegions = new List<IReadOnlyList<ViewPointMm>>();

        Autodesk.Revit.DB.GeometryElement? geometry;
        try
        {
            // No View is set, so this is the element's model geometry at Fine detail rather than
            // its view-specific representation.
            geometry = element.get_Geometry(new Autodesk.Revit.DB.Options
            {
                ComputeReferences = false,
                DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"RevitViewGeometryExtractor: failed to read geometry for element {element.Id.GetIdValue()}. {ex.Message}", ex);
        }

        var pieces = new List<GeometryPiece>();
        if (geometry is not null)
        {
            // Collection must finish before ResolveElementLimits runs, since the non-cuttable
            // depth range is taken over every piece.
            CollectGeometry(geometry, pieces, 0);
        }

        var elementLimits = ResolveElementLimits(element, frame, limits, pieces);
        foreach (var piece in pieces)
        {
            ClipPiece(piece, frame, elementLimits, bodyRegions);
        }

        // The result is keyed by the host element id, and bodyRegions may be empty when nothing
        // survives clipping.
        return new ElementViewGeometry(ElementKey.Host(element.Id.GetIdValue()), bodyRegions);
    }

    /// <summary>
    /// Draws from two sources into one list: solid edges, including tangent edges, clipped to view
    /// depth, and view-specific symbolic curves clipped without depth. The limits are used as given
    /// here and are not narrowed per element as in ExtractDisplayedBody.
    /// </summary>
    public static IReadOnlyList<PlanLine2D> ExtractInteriorLines(
        Autodesk.Revit.DB.Element element,
        Autodesk.Revit.DB.View view,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits,
        double lineThicknessMm)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        if (limits is null) throw new ArgumentNullException(nameof(limits));

        var lines = new List<PlanLine2D>();
        var seen = new HashSet<(long, long, long, long)>();

        void Clip(IReadOnlyList<IReadOnlyList<Autodesk.Revit.DB.XYZ>> polylines, bool clipToDepth)
        {
            foreach (var polyline in polylines)
            {
                // Each consecutive vertex pair is one segment, so a polyline with fewer than two
                // points contributes nothing.
                for (var i = 0; i < polyline.Count - 1; i++)
                {
                    if (!ViewGeometryBuilder.TryProjectAndClipModelSegment(
                            ToModelPointMm(polyline[i]),
                            ToModelPointMm(polyline[i + 1]),
                            frame,
                            limits,
                            out var start,
                            out var end,
                            clipToDepth))
                    {
                        continue;
                    }

                    // The seen set is shared by both Clip calls, so a segment already produced by
                    // one source is skipped when the other source repeats it, in either direction.
                    if (!seen.Add(UndirectedKey(start, end)))
                    {
                        continue;
                    }

                    lines.Add(new PlanLine2D(start, end, lineThicknessMm));
                }
            }
        }

        // Solid edges go first, so where both sources yield the same segment, the copy from the
        // solid edges is the one kept, and solid lines come first in the output.
        Clip(CollectSolidEdgePolylines(element, includeTangentEdges: true), clipToDepth: true);
        Clip(CollectSymbolicPolylines(element, view), clipToDepth: false);

        return lines;
    }

    /// <summary>
    /// Deduplicates before testing for zero length, so a degenerate segment still claims its key.
    /// The zero-length test compares exact coordinates, not the 0.01 mm quantized ones.
    /// </summary>
    internal static IReadOnlyList<PlanLine2D> ToInteriorLines(IEnumerable<DrawnSegment> segments, double lineThicknessMm)
    {
        if (segments is null) throw new ArgumentNullException(nameof(segments));

        var lines = new List<PlanLine2D>();
        var seen = new HashSet<(long, long, long, long)>();

        foreach (var segment in segments)
        {
            if (!seen.Add(UndirectedKey(segment.Start, segment.End)))
            {
                continue;
            }

            if (segment.Start.X == segment.End.X && segment.Start.Y == segment.End.Y)
            {
                continue;
            }

            lines.Add(new PlanLine2D(segment.Start, segment.End, lineThicknessMm));
        }

        return lines;
    }

    /// <summary>
    /// Uses the same Options as the body path. The returned points stay in Revit internal units;
    /// conversion to millimetres happens only when a caller projects them.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<Autodesk.Revit.DB.XYZ>> CollectSolidEdgePolylines(
        Autodesk.Revit.DB.Element element,
        bool includeTangentEdges = false)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));

        var polylines = new List<IReadOnlyList<Autodesk.Revit.DB.XYZ>>();

        Autodesk.Revit.DB.GeometryElement? geometry;
        try
        {
            geometry = element.get_Geometry(new Autodesk.Revit.DB.Options
            {
                ComputeReferences = false,
                DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"RevitViewGeometryExtractor: failed to read geometry for element {element.Id.GetIdValue()}. {ex.Message}", ex);
        }

        if (geometry is not null)
        {
            CollectSolidEdgePolylines(geometry, polylines, includeTangentEdges, 0);
        }

        return polylines;
    }

    /// <summary>
    /// Setting Options.View returns the geometry as that view shows it, which is where
    /// view-specific symbolic curves come from.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<Autodesk.Revit.DB.XYZ>> CollectSymbolicPolylines(
        Autodesk.Revit.DB.Element element,
        Autodesk.Revit.DB.View view)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (view is null) throw new ArgumentNullException(nameof(view));

        var polylines = new List<IReadOnlyList<Autodesk.Revit.DB.XYZ>>();

        Autodesk.Revit.DB.GeometryElement? geometry;
        try
        {
            geometry = element.get_Geometry(new Autodesk.Revit.DB.Options
            {
                View = view,
                IncludeNonVisibleObjects = false
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"RevitViewGeometryExtractor: failed to read view geometry for element {element.Id.GetIdValue()}. {ex.Message}", ex);
        }

        if (geometry is not null)
        {
            CollectSymbolicPolylines(geometry, polylines, 0);
        }

        return polylines;
    }

    /// <summary>
    /// Only Solid and GeometryInstance objects are read. Loose curves and meshes at this level are
    /// skipped.
    /// </summary>
    private static void CollectSolidEdgePolylines(
        Autodesk.Revit.DB.GeometryElement geometry,
        List<IReadOnlyList<Autodesk.Revit.DB.XYZ>> polylines,
        bool includeTangentEdges,
        int depth)
    {
        if (depth > MaxGeometryDepth)
        {
            return;
        }

        foreach (var obj in geometry)
        {
            if (obj is Autodesk.Revit.DB.Solid solid)
            {
                // This solid branch exposes only edges; face outlines and open
                // profiles are intentionally not emitted as interior lines.
                foreach (Autodesk.Revit.DB.Edge edge in solid.Edges)
                {
                    // Each edge becomes its own polyline. Edges are not joined into longer chains,
                    // so shared vertices repeat across polylines.
                    polylines.Add(edge.AsCurve().Tessellate().ToArray());
                }

                if (includeTangentEdges)
                {
                    // Curves from SolidTangentEdges.Collect are tessellated and appended the same
                    // way as regular edges, as separate polylines.
                    foreach (var curve in SolidTangentEdges.Collect(solid))
                    {
                        polylines.Add(curve.Tessellate().ToArray());
                    }
                }
            }
            else if (obj is Autodesk.Revit.DB.GeometryInstance instance)
            {
                // GetInstanceGeometry returns the nested geometry already placed by the instance
                // transform, so the recursion needs no transform of its own.
                var nested = instance.GetInstanceGeometry();
                if (nested is not null)
                {
                    CollectSolidEdgePolylines(nested, polylines, includeTangentEdges, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Reads only Curve, PolyLine and nested instances. Solids are ignored here because their edges
    /// come from CollectSolidEdgePolylines.
    /// </summary>
    private static void CollectSymbolicPolylines(
        Autodesk.Revit.DB.GeometryElement geometry,
        List<IReadOnlyList<Autodesk.Revit.DB.XYZ>> polylines,
        int depth)
    {
        if (depth > MaxGeometryDepth)
        {
            return;
        }

        foreach (var obj in geometry)
        {
            if (obj is Autodesk.Revit.DB.Curve curve)
            {
                polylines.Add(curve.Tessellate().ToArray());
            }
            else if (obj is Autodesk.Revit.DB.PolyLine polyline)
            {
                polylines.Add(polyline.GetCoordinates().ToArray());
            }
            else if (obj is Autodesk.Revit.DB.GeometryInstance instance)
            {
                var nested = instance.GetInstanceGeometry();
                if (nested is not null)
                {
                    CollectSymbolicPolylines(nested, polylines, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Both endpoints are quantized to 0.01 mm, then ordered by tuple comparison (X, then Y), so
    /// A→B and B→A give the same key. Example: (10.004, 5) and (2, 3) become (1000, 500) and (200,
    /// 300); the second sorts first, giving key (200, 300, 1000, 500).
    /// </summary>
    private static (long, long, long, long) UndirectedKey(Point2D first, Point2D second)
    {
        var a = (Quantize(first.X), Quantize(first.Y));
        var b = (Quantize(second.X), Quantize(second.Y));

        return a.CompareTo(b) <= 0
            ? (a.Item1, a.Item2, b.Item1, b.Item2)
            : (b.Item1, b.Item2, a.Item1, a.Item2);
    }

    /// <summary>
    /// Scales by 100 and rounds to the nearest integer. For example, 12.3456 mm gives 1234.56,
    /// which becomes 1235, so points within about 0.005 mm share a grid cell.
    /// </summary>
    private static long Quantize(double millimetres) =>
        (long)Math.Round(millimetres * 100.0d);

    /// <summary>
    /// Returns the view limits unchanged for cuttable categories or when there are no pieces. A
    /// null category, or an exception while reading it, counts as cuttable. Otherwise the element's
    /// own view-depth span is passed to ViewElementDisplayLimits.ForElement.
    /// </summary>
    private static ViewModelDisplayLimits ResolveElementLimits(
        Autodesk.Revit.DB.Element element,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits,
        IReadOnlyList<GeometryPiece> pieces)
    {
        bool isCuttable;
        try
        {
            isCuttable = element.Category?.IsCuttable ?? true;
        }
        catch (Exception)
        {
            isCuttable = true;
        }

        if (isCuttable || pieces.Count == 0)
        {
            return limits;
        }

        // The infinities act as identities for Min and Max. Every piece added by the callers holds
        // at least one triangle, so both bounds are finite once the loops finish.
        var minDepthMm = double.PositiveInfinity;
        var maxDepthMm = double.NegativeInfinity;
        foreach (var piece in pieces)
        {
            foreach (var triangle in piece.Triangles)
            {
                foreach (var point in triangle)
                {
                    var depthMm = frame.GetViewDepthMm(point);
                    minDepthMm = Math.Min(minDepthMm, depthMm);
                    maxDepthMm = Math.Max(maxDepthMm, depthMm);
                }
            }
        }

        // isCuttable is always false at this point, because the true case returned earlier.
        return ViewElementDisplayLimits.ForElement(limits, isCuttable, minDepthMm, maxDepthMm);
    }

    /// <summary>
    /// Builds a body from the element's view bounding box instead of its real geometry. A missing
    /// box gives an element with no regions.
    /// </summary>
    public static ElementViewGeometry ExtractConservativeBoundingBody(
        Autodesk.Revit.DB.Element element,
        Autodesk.Revit.DB.View view,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        if (limits is null) throw new ArgumentNullException(nameof(limits));

        var bounds = element.get_BoundingBox(view);
        if (bounds is null)
        {
            return new ElementViewGeometry(ElementKey.Host(element.Id.GetIdValue()), Array.Empty<IReadOnlyList<ViewPointMm>>());
        }

        // Corners 0–3 are the Min.Z rectangle, in the order (min,min), (max,min), (max,max),
        // (min,max), and corners 4–7 repeat that order at Max.Z. These are box-local coordinates,
        // which is why each corner goes through bounds.Transform.
        var corners = new[]
        {
            new Autodesk.Revit.DB.XYZ(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Max.X, bounds.Min.Y, bounds.Min.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Max.X, bounds.Max.Y, bounds.Min.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Min.X, bounds.Max.Y, bounds.Min.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Min.X, bounds.Min.Y, bounds.Max.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Max.X, bounds.Min.Y, bounds.Max.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Max.X, bounds.Max.Y, bounds.Max.Z),
            new Autodesk.Revit.DB.XYZ(bounds.Min.X, bounds.Max.Y, bounds.Max.Z)
        };

        var modelCorners = corners
            .Select(corner => ToModelPointMm(bounds.Transform.OfPoint(corner)))
            .ToArray();

        // Two triangles per face, twelve in all. Each is wound so its normal points out of the box
        // in local coordinates; for example, 0,2,1 faces −Z and 4,5,6 faces +Z.
        var modelTriangles = new[]
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 },
            new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 },
            new[] { 1, 2, 6 }, new[] { 1, 6, 5 },
            new[] { 2, 3, 7 }, new[] { 2, 7, 6 },
            new[] { 3, 0, 4 }, new[] { 3, 4, 7 }
        }
        .Select(indices => (IReadOnlyList<Point3D>)new[]
        {
            modelCorners[indices[0]],
            modelCorners[indices[1]],
            modelCorners[indices[2]]
        })
        .ToList();

        // The box is treated as one solid piece, so a non-cuttable element gets a depth window
        // spanning the box's own extent.
        limits = ResolveElementLimits(element, frame, limits, [new GeometryPiece(modelTriangles, IsSolid: true)]);

        try
        {
            var projectedRegions = ViewGeometryBuilder.ProjectAndClipModelTriangleMesh(
                modelTriangles,
                frame,
                limits);

            return new ElementViewGeometry(ElementKey.Host(element.Id.GetIdValue()), projectedRegions);
        }
        catch (Exception)
        {
            // Any exception from clipping, not just InvalidOperationException, falls back to a
            // rectangle that is not clipped. An empty rectangle yields no regions.
            var boundingRectangle = ViewGeometryBuilder.BuildUnclippedBoundingRectangle(modelCorners, frame, limits);
            return new ElementViewGeometry(
                ElementKey.Host(element.Id.GetIdValue()),
                boundingRectangle.Count == 0 ? Array.Empty<IReadOnlyList<ViewPointMm>>() : new[] { boundingRectangle });
        }
    }

    /// <summary>
    /// Each solid becomes at most one solid piece, and each mesh becomes one non-solid piece if it
    /// has triangles. Instances recurse, and all other geometry types are skipped.
    /// </summary>
    private static void CollectGeometry(
        Autodesk.Revit.DB.GeometryElement geometry,
        List<GeometryPiece> pieces,
        int depth)
    {
        if (depth > MaxGeometryDepth)
        {
            return;
        }

        foreach (var obj in geometry)
        {
            if (obj is Autodesk.Revit.DB.Solid solid)
            {
                CollectSolid(solid, pieces);
                continue;
            }

            if (obj is Autodesk.Revit.DB.Mesh mesh)
            {
                var meshTriangles = new List<IReadOnlyList<Point3D>>();
                CollectMeshTriangles(mesh, meshTriangles);
                if (meshTriangles.Count > 0)
                {
                    pieces.Add(new GeometryPiece(meshTriangles, IsSolid: false));
                }

                continue;
            }

            if (obj is Autodesk.Revit.DB.GeometryInstance instance)
            {
                var nested = instance.GetInstanceGeometry();
                if (nested is not null)
                {
                    CollectGeometry(nested, pieces, depth + 1);
                }
            }
        }
    }

    private static void CollectSolid(Autodesk.Revit.DB.Solid solid, List<GeometryPiece> pieces)
    {
        // A solid with edges but no faces passes this check, yet produces no triangles, so no
        // piece is added for it.
        if (solid.Faces.Size == 0 && solid.Edges.Size == 0)
        {
            return;
        }

        var triangles = new List<IReadOnlyList<Point3D>>();
        foreach (Autodesk.Revit.DB.Face face in solid.Faces)
        {
            Autodesk.Revit.DB.Mesh? tessellated;
            try
            {
                tessellated = face.Triangulate(FaceTessellationLod);
            }
            catch (Exception)
            {
                // A face that fails to triangulate is skipped, and the remaining faces still form
                // the piece, which may then have gaps.
                continue;
            }

            if (tessellated is not null)
            {
                CollectMeshTriangles(tessellated, triangles);
            }
        }

        if (triangles.Count > 0)
        {
            pieces.Add(new GeometryPiece(triangles, IsSolid: true));
        }
    }

    /// <summary>
    /// Solids are clipped directly, and an InvalidOperationException is rethrown with added context
    /// while other exceptions pass through unchanged. Meshes first go through
    /// OpenMeshBoundaryCapper, and their clipping errors are not wrapped.
    /// </summary>
    private static void ClipPiece(
        GeometryPiece piece,
        ViewCoordinateFrame frame,
        ViewModelDisplayLimits limits,
        List<IReadOnlyList<ViewPointMm>> bodyRegions)
    {
        if (piece.IsSolid)
        {
            try
            {
                bodyRegions.AddRange(ViewGeometryBuilder.ProjectAndClipModelTriangleMesh(piece.Triangles, frame, limits));
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException(
                    $"RevitViewGeometryExtractor: volume clip of a solid failed. {ex.Message}",
                    ex);
            }
        }
        else
        {
            var capped = OpenMeshBoundaryCapper.CapOpenBoundaries(piece.Triangles);
            bodyRegions.AddRange(ViewGeometryBuilder.ProjectAndClipModelTriangleMesh(capped, frame, limits));
        }
    }

    /// <summary>
    /// Appends one three-point triangle per mesh triangle, converted to millimetres, without
    /// sharing or deduplicating vertices.
    /// </summary>
    private static void CollectMeshTriangles(
        Autodesk.Revit.DB.Mesh mesh,
        List<IReadOnlyList<Point3D>> modelTriangles)
    {
        for (var triangleIndex = 0; triangleIndex < mesh.NumTriangles; triangleIndex++)
        {
            var triangle = mesh.get_Triangle(triangleIndex);
            modelTriangles.Add(new[]
            {
                ToModelPointMm(triangle.get_Vertex(0)),
                ToModelPointMm(triangle.get_Vertex(1)),
                ToModelPointMm(triangle.get_Vertex(2))
            });
        }
    }

    /// <summary>
    /// Each axis is converted independently from Revit internal units to millimetres.
    /// </summary>
    private static Point3D ToModelPointMm(Autodesk.Revit.DB.XYZ point) =>
        new(
            RevitUnitConverter.ToMm(point.X),
            RevitUnitConverter.ToMm(point.Y),
            RevitUnitConverter.ToMm(point.Z));

    /// <summary>
    /// IsSolid decides which clipping path ClipPiece takes, and it is the only flag distinguishing
    /// solid-derived triangles from raw mesh triangles.
    /// </summary>
    private sealed record GeometryPiece(List<IReadOnlyList<Point3D>> Triangles, bool IsSolid);
}
