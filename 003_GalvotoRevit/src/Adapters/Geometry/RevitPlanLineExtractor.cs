/*
 * Converts one Revit element into flat plan line segments in millimetres, and, through
 * ExtractSymbolic, into view-specific lines plus filled triangles. Extract first tries a special
 * path for lined, non-round mechanical elbows. That path matches connector caps to boundary
 * segments, traces both outer sides as shortest paths in a segment graph, and insets them by the
 * lining thickness. Otherwise it collects fine solid edges, view curves, fabrication mesh borders
 * and insulation or lining outlines into one HashSet of SegmentKey, which merges segments whose
 * plan endpoints round to the same grid. Line weights are cached per graphics style in the
 * caller's PlanLineReadCache, and one static counter limits logging of connectors without
 * coordinates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Helpers;
using System.Runtime.CompilerServices;

namespace Galvoto.Revit.Adapters.Geometry;

public class RevitPlanLineExtractor : IPlanLineExtractor
{
    /// <summary>
    /// Floor for every computed line thickness. For example, a 0.18 mm paper weight at scale 5
    /// gives 0.9 mm, which is raised to 1 mm.
    /// </summary>
    private const double MinThicknessMm = 1;
    /// <summary>
    /// Compared against dx*dx + dy*dy, so it is a squared plan length. The connector-direction and
    /// cap-matching code also uses it as a plain length cutoff.
    /// </summary>
    private const double NearZeroPlanSegmentLengthSqFeet = 1e-6;
    /// <summary>
    /// Minimum cross-product magnitude for a mesh triangle to count. The 2D polyline and inset code
    /// reuses it as a length cutoff.
    /// </summary>
    private const double NearZeroMeshNormalLengthFeet = 1e-6;
    /// <summary>
    /// Volume at or below which a Solid is treated as a flat fill. It is also reused as the cutoff
    /// for a duct's plan direction, a round connector radius and the parallel-line denominator.
    /// </summary>
    private const double FlatSolidVolumeToleranceCubicFeet = 1e-9;
    /// <summary>
    /// Minimum |Z| of a face normal for the face to count as horizontal. Crease detection reuses
    /// it: two triangle normals with |dot| below 0.999, an angle above about 2.6 degrees, make a
    /// crease.
    /// </summary>
    private const double HorizontalFaceNormalMinimumZ = 0.999;
    /// <summary>
    /// The triangle test compares the absolute XY cross product against this value, which is twice
    /// the plan area. Triangles under 5e-9 square feet of plan area are dropped.
    /// </summary>
    private const double MinimumFillDoubledAreaSquareFeet = 1e-8;

    /// <summary>
    /// Returns null rather than an empty list when no stage yields a segment. The caller receives
    /// the unwrapped contents of the shared SegmentKey set.
    /// </summary>
    public IReadOnlyList<RawLineSegment> Extract(
        Document doc,
        Element element,
        View activeView,
        double viewScale,
        PlanLineReadCache readCache)
    {
        // The timing scope lasts to the end of the method, so it also covers the specialized elbow
        // attempt.
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.plan-lines");
        // A non-empty specialized result is returned as is. The generic solid, fabrication and
        // insulation stages are then skipped entirely, so every line an elbow needs must already
        // be in that result.
        var specialized = TryExtractSpecializedFittingLiningLines(doc, element, activeView, viewScale, readCache);
        if (specialized is { Count: > 0 })
        {
            return specialized;
        }

        // HashSet.Add ignores a key that is already present. For duplicates, the thickness of the
        // stage that ran first is kept, so solid edges win over symbolic curves and insulation
        // lines.
        var lines = new HashSet<SegmentKey>();

        // === Solid edges for plan annotation lines ===
        CollectSolidAndSymbolicLines(doc, element, activeView, viewScale, lines, readCache);

        // === Native fabrication parts: add the flattened mesh border without interior diagonals ===
        if (element is FabricationPart fabricationPart)
            CollectFabricationMeshLines(fabricationPart, viewScale, lines);

        // === Insulation and lining boundaries for ducts, fabrication parts and duct-fitting
        // families. Dedup happens via the shared hashset. ===
        CollectInsulationAndLiningBoundaries(doc, element, lines, viewScale, readCache);

        if (lines.Count == 0)
        {
            return null;
        }

        return Deduplicate(lines);
    }

    /// <summary>
    /// Returns null in any of these cases: the element and the view belong to different documents,
    /// the element has no view geometry, nothing is found, or any exception is thrown. The caller
    /// cannot tell these cases apart.
    /// </summary>
    public RawSymbolicGraphics ExtractSymbolic(Document doc, Element element, View activeView, double viewScale, PlanLineReadCache readCache)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.symbolic");

        if (!activeView.Document.Equals(element.Document))
            return null;

        try
        {
            // Only the view is set here, so the geometry is what Revit shows in that view.
            var geomOptions = new Options { View = activeView };
            var geom = element.get_Geometry(geomOptions);
            if (geom == null)
                return null;

            var symbolicLines = new HashSet<SegmentKey>();
            var fills = new List<RawPlanFill>();
            // Passing the fill list enables the branch that turns flat Solids into triangle fills.
            // Plan-line extraction omits it, so flat solids contribute nothing there.
            CollectSymbolicCurves(doc, geom, symbolicLines, viewScale, readCache, fills);

            if (symbolicLines.Count == 0 && fills.Count == 0)
                return null;

            // A result may hold fills with an empty line array when the view geometry has only
            // flat solids.
            return new RawSymbolicGraphics(
                symbolicLines.Count == 0 ? Array.Empty<RawLineSegment>() : Deduplicate(symbolicLines),
                fills);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs two passes into the same set. The first reads fine model geometry without a view and
    /// takes every solid edge. The second reads the active view's geometry and takes its curves,
    /// but only when the element lives in the view's document.
    /// </summary>
    private void CollectSolidAndSymbolicLines(
        Document doc,
        Element element,
        View activeView,
        double viewScale,
        HashSet<SegmentKey> lines,
        PlanLineReadCache readCache)
    {
        using (var solidWalkTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.plan-lines.solid-walk"))
        {
            // With no View set, this geometry is independent of view visibility, so hidden and
            // vertical edges arrive too. Vertical edges are removed later by the plan-length
            // filter.
            var solidOptions = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            var geomSolid = element.get_Geometry(solidOptions);
            if (geomSolid != null)
                CollectSolidEdges(doc, geomSolid, lines, viewScale, readCache);
        }

        // === Symbolic/projected curves for plan annotation lines ===
        if (activeView.Document.Equals(element.Document))
        {
            using var symbolicWalkTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("geometry.plan-lines.symbolic-walk");
            var symOptions = new Options { View = activeView };
            var geomSym = element.get_Geometry(symOptions);
            if (geomSym != null)
                CollectSymbolicCurves(doc, geomSym, lines, viewScale, readCache);
        }
    }

    /// <summary>
    /// Walks the geometry tree recursively. Solids give every edge, instances recurse into
    /// GetInstanceGeometry, which Revit returns in model coordinates, and PolyLines are split into
    /// segments. Free Curves and Meshes are ignored in this walk.
    /// </summary>
    private void CollectSolidEdges(
        Document doc, GeometryElement geo,
        HashSet<SegmentKey> lines, double viewScale, PlanLineReadCache readCache)
    {
        foreach (var obj in geo)
        {
            if (obj is Solid solid)
            {
                foreach (Edge edge in solid.Edges)
                {
                    var curve = edge.AsCurve();
                    AddCurveSegments(doc, curve, lines, viewScale, readCache);
                }
            }
            else if (obj is GeometryInstance gi)
            {
                var instGeo = gi.GetInstanceGeometry();
                if (instGeo != null)
                    CollectSolidEdges(doc, instGeo, lines, viewScale, readCache);
            }
            else if (obj is PolyLine pl)
            {
                AddPolylineSegments(pl, lines, viewScale);
            }
        }
    }

    /// <summary>
    /// Mirrors CollectSolidEdges for view geometry. Free Curves are taken directly, instances
    /// recurse with the same fill list, and Solids are considered only when a fill list is
    /// supplied.
    /// </summary>
    private void CollectSymbolicCurves(
        Document doc, GeometryElement geo,
        HashSet<SegmentKey> lines, double viewScale, PlanLineReadCache readCache,
        List<RawPlanFill> fills = null)
    {
        foreach (var obj in geo)
        {
            if (obj is Curve curve)
            {
                AddCurveSegments(doc, curve, lines, viewScale, readCache);
            }
            else if (obj is GeometryInstance gi)
            {
                var instGeo = gi.GetInstanceGeometry();
                if (instGeo != null)
                    CollectSymbolicCurves(doc, instGeo, lines, viewScale, readCache, fills);
            }
            else if (obj is PolyLine pl)
            {
                AddPolylineSegments(pl, lines, viewScale);
            }
            else if (fills != null && obj is Solid solid)
            {
                // Weld housings, flanges and end plates are flat filled Solids, not Curves.
                // Triangulate each horizontal face (down faces included) and emit every
                // triangle as a fill.
                AddFlatFillTriangles(solid, fills);
            }
        }
    }

    // Convert a flat filled Solid (volume below tolerance) into per-triangle fills.
    // Only steel-thickness solids pass: ducts, damper bodies and equipment have real volume.
    // Downward-facing planes are emitted too, so a weld housing painted across multiple
    // surface graphic styles composes into one gap-free fill.
    private static void AddFlatFillTriangles(Solid solid, List<RawPlanFill> fills)
    {
        // A solid with no faces, or with a volume above 1e-9 cubic feet, is left alone, so only
        // zero-thickness sheets become fills.
        if (solid.Faces.Size == 0 || Math.Abs(solid.Volume) > FlatSolidVolumeToleranceCubicFeet)
            return;

        foreach (Face face in solid.Faces)
        {
            // Using the absolute Z admits both upward and downward faces. Side faces, and any
            // curved face even if it is horizontal, are skipped.
            if (face is not PlanarFace planarFace || Math.Abs(planarFace.FaceNormal.Z) < HorizontalFaceNormalMinimumZ)
                continue;

            var mesh = face.Triangulate();
            for (var i = 0; i < mesh.NumTriangles; i++)
            {
                var tri = mesh.get_Triangle(i);
                var a = tri.get_Vertex(0);
                var b = tri.get_Vertex(1);
                var c = tri.get_Vertex(2);

                // This is the Z component of (b-a)×(c-a), which is twice the plan area. For
                // example, a(0,0), b(1,0) and c(0,1) give 1*1 - 0*0 = 1, so the area is 0.5.
                var doubledArea = Math.Abs(
                    (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y));
                if (doubledArea < MinimumFillDoubledAreaSquareFeet)
                    continue;

                // Each triangle becomes its own fill in millimetres, keeping its Z. Adjacent
                // triangles are not merged here.
                fills.Add(new RawPlanFill(new[]
                {
                    RevitUnitConverter.ToMmPoint(a),
                    RevitUnitConverter.ToMmPoint(b),
                    RevitUnitConverter.ToMmPoint(c)
                }));
            }
        }
    }

    /// <summary>
    /// Adds the outline of a fabrication part's render mesh. Any exception ends the walk silently,
    /// and segments already added stay in the set.
    /// </summary>
    private void CollectFabricationMeshLines(
        FabricationPart part, double viewScale, HashSet<SegmentKey> lines)
    {
        var options = new Options
        {
            ComputeReferences = false,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };

        try
        {
            var geometry = part.get_Geometry(options);
            if (geometry == null)
            {
                return;
            }

            // Keep the flattened border, but drop interior diagonals.
            var thicknessMm = Math.Max(MinThicknessMm, 0.18 * viewScale);
            CollectFabricationMeshGeometry(geometry, thicknessMm, lines);
        }
        catch (System.Exception)
        {
            // Some fabrication conditions do not expose model geometry to the normal public API.
        }
    }

    /// <summary>
    /// Recurses through instances and reads only Mesh objects. Solids in fabrication geometry are
    /// already covered by CollectSolidEdges.
    /// </summary>
    private void CollectFabricationMeshGeometry(
        GeometryElement geometry,
        double thicknessMm,
        HashSet<SegmentKey> lines)
    {
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                case Mesh mesh:
                    CollectFabricationMeshEdges(mesh, thicknessMm, lines);
                    break;
                case GeometryInstance instance:
                    var instanceGeometry = instance.GetInstanceGeometry();
                    if (instanceGeometry != null)
                    {
                        CollectFabricationMeshGeometry(instanceGeometry, thicknessMm, lines);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Builds a map from each unordered mesh edge to the triangles that use it. An edge is kept
    /// only if exactly one triangle uses it (an open border) or if its triangles' normals differ (a
    /// crease). The diagonal shared by two coplanar triangles of a flat face is therefore dropped.
    /// </summary>
    private void CollectFabricationMeshEdges(Mesh mesh, double thicknessMm, HashSet<SegmentKey> lines)
    {
        var edges = new Dictionary<MeshEdgeKey, MeshEdgeAccumulator>();

        for (var triangleIndex = 0; triangleIndex < mesh.NumTriangles; triangleIndex++)
        {
            var triangle = mesh.get_Triangle(triangleIndex);
            var a = triangle.get_Vertex(0);
            var b = triangle.get_Vertex(1);
            var c = triangle.get_Vertex(2);
            // The cross product's length is twice the triangle's area, so tiny or collinear
            // triangles fall under the 1e-6 cutoff and never contribute edges.
            var normal = (b - a).CrossProduct(c - a);

            if (normal.GetLength() < NearZeroMeshNormalLengthFeet)
            {
                continue;
            }

            normal = normal.Normalize();
            AddFabricationMeshEdge(edges, a, b, normal);
            AddFabricationMeshEdge(edges, b, c, normal);
            AddFabricationMeshEdge(edges, c, a, normal);
        }

        foreach (var edge in edges.Values)
        {
            // For example, two triangles of a flat rectangle share their diagonal with equal
            // normals, so the count is 2 with no crease, and the diagonal is dropped.
            if (edge.TriangleUseCount == 1 || IsFabricationMeshCreaseEdge(edge))
            {
                var planSegment = ProjectFabricationMeshEdgeToPlan(edge.Start, edge.End, thicknessMm);
                if (planSegment != null)
                {
                    lines.Add(new SegmentKey(planSegment));
                }
            }
        }
    }

    /// <summary>
    /// Orders the two rounded endpoint keys so that A→B and B→A map to the same entry. The stored
    /// Start and End keep the unrounded points of the first triangle that used the edge.
    /// </summary>
    private static void AddFabricationMeshEdge(
        IDictionary<MeshEdgeKey, MeshEdgeAccumulator> edges,
        XYZ start,
        XYZ end,
        XYZ faceNormal)
    {
        var startKey = MeshPointKey.Create(start);
        var endKey = MeshPointKey.Create(end);
        var key = startKey.CompareTo(endKey) <= 0
            ? new MeshEdgeKey(startKey, endKey)
            : new MeshEdgeKey(endKey, startKey);

        if (edges.TryGetValue(key, out var existing))
        {
            existing.TriangleUseCount++;
            existing.FaceNormals.Add(faceNormal);
            return;
        }

        edges[key] = new MeshEdgeAccumulator(start, end, faceNormal);
    }

    /// <summary>
    /// Compares every pair of recorded normals. Because the dot product is taken as an absolute
    /// value, opposite normals from flipped winding count as aligned. For example, (0,0,1) against
    /// (0,1,0) gives 0, which is below 0.999, so the edge is a crease.
    /// </summary>
    private static bool IsFabricationMeshCreaseEdge(MeshEdgeAccumulator edge)
    {
        for (var firstIndex = 0; firstIndex < edge.FaceNormals.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < edge.FaceNormals.Count; secondIndex++)
            {
                var alignment = Math.Abs(edge.FaceNormals[firstIndex].DotProduct(edge.FaceNormals[secondIndex]));
                if (alignment < HorizontalFaceNormalMinimumZ)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only the plan footprint of the edge. The endpoints are converted to millimetres, and Z
    /// is carried along but ignored by the SegmentKey equality.
    /// </summary>
    private static RawLineSegment ProjectFabricationMeshEdgeToPlan(XYZ start, XYZ end, double thicknessMm)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if ((dx * dx) + (dy * dy) < NearZeroPlanSegmentLengthSqFeet)
        {
            return null;
        }

        // Vertical edges collapse to a point in plan and are dropped above.
        return new RawLineSegment(
            RevitUnitConverter.ToMmPoint(start),
            RevitUnitConverter.ToMmPoint(end),
            thicknessMm);
    }

    /// <summary>
    /// Tessellates the curve and writes each chord as one segment. Thickness is the style's paper
    /// weight times the view scale, floored at 1 mm. For example, a 0.5 mm weight at scale 50 gives
    /// 25 mm.
    /// </summary>
    private void AddCurveSegments(
        Document doc, Curve curve, HashSet<SegmentKey> lines, double viewScale,
        PlanLineReadCache readCache)
    {
        var tessellated = curve.Tessellate();
        var paperMm = ReadLineWeightPaperMm(doc, curve, readCache);
        var thicknessMm = ComputeThickness(paperMm, viewScale);
        // A tessellation with fewer than two points produces no segments. Chords that are short in
        // plan, including every chord of a vertical edge, are skipped.
        for (var i = 0; i < tessellated.Count - 1; i++)
        {
            var p0 = tessellated[i];
            var p1 = tessellated[i + 1];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            if (dx * dx + dy * dy < NearZeroPlanSegmentLengthSqFeet) continue;

            var seg = new RawLineSegment(
                RevitUnitConverter.ToMmPoint(p0),
                RevitUnitConverter.ToMmPoint(p1),
                thicknessMm);
            lines.Add(new SegmentKey(seg));
        }
    }

    /// <summary>
    /// PolyLines have no graphics style here, so they get the same 0.18 mm default that unstyled
    /// curves get.
    /// </summary>
    private static void AddPolylineSegments(PolyLine pl, HashSet<SegmentKey> lines, double viewScale)
    {
        var coords = pl.GetCoordinates();
        var thicknessMm = Math.Max(MinThicknessMm, 0.18 * viewScale);
        for (var i = 0; i < coords.Count - 1; i++)
        {
            var p0 = coords[i];
            var p1 = coords[i + 1];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            if (dx * dx + dy * dy < NearZeroPlanSegmentLengthSqFeet) continue;

            var seg = new RawLineSegment(
                RevitUnitConverter.ToMmPoint(p0),
                RevitUnitConverter.ToMmPoint(p1),
                thicknessMm);
            lines.Add(new SegmentKey(seg));
        }
    }

    /// <summary>
    /// Returns 0.18 mm in several cases: the style id is invalid, the element is not a
    /// GraphicsStyle, it has no category, the projection weight is outside 1–16, or any exception
    /// is thrown. Only mapped results for positive ids are cached, so fallbacks are read again each
    /// time.
    /// </summary>
    private double ReadLineWeightPaperMm(Document doc, Curve curve, PlanLineReadCache readCache)
    {
        var styleId = curve.GraphicsStyleId;
        if (styleId == ElementId.InvalidElementId)
            return 0.18;

        try
        {
            var styleIdValue = styleId.GetIdValue();
            if (styleIdValue > 0L && readCache.TryGetLineWeightPaperMm(styleIdValue, out var cachedPaperMm))
                return cachedPaperMm;

            if (doc.GetElement(styleId) is not GraphicsStyle style || style.GraphicsStyleCategory == null)
                return 0.18;

            // The projection weight is used, not the cut weight. Revit numbers its line weights 1
            // through 16.
            var lwNum = style.GraphicsStyleCategory.GetLineWeight(GraphicsStyleType.Projection);
            if (lwNum == null || lwNum.Value < 1 || lwNum.Value > 16)
                return 0.18;

            var mappedMm = RevitLineWeightTable.GetPaperMm(lwNum.Value);
            if (styleIdValue > 0L)
                readCache.StoreLineWeightPaperMm(styleIdValue, mappedMm);
            return mappedMm;
        }
        catch
        {
            return 0.18;
        }
    }

    private static double ComputeThickness(double paperMm, double viewScale)
    {
        return Math.Max(MinThicknessMm, paperMm * viewScale);
    }

    // Insulation / lining boundary lines. The hashset is local to one Extract call, and
    // equal segments hash to equal SegmentKeys so re-running is safe.
    private void CollectInsulationAndLiningBoundaries(
        Document doc, Element element, HashSet<SegmentKey> lines, double viewScale,
        PlanLineReadCache readCache)
    {
        // Straight Ducts and all FabricationParts return early. Only family instances in the
        // accepted host categories reach the native fitting path.
        if (element is Duct straightDuct)
        {
            CollectStraightDuctInsulationAndLiningBoundaries(doc, straightDuct, lines);
            return;
        }

        if (element is FabricationPart fab)
        {
            if (fab.IsAStraight())
            {
                CollectStraightFabricationDuctInsulationAndLiningBoundaries(fab, lines);
            }
            else
            {
                CollectFabricationFittingArcInsulationAndLining(fab, lines);
            }

            return;
        }

        // The category id value is cast directly to BuiltInCategory. IsNativeHostFamilyCategory
        // decides which categories count.
        if (element is FamilyInstance && element.Category != null && DuctInsulationHostCategories.IsNativeHostFamilyCategory((BuiltInCategory)element.Category.Id.GetIdValue()))
        {
            CollectNativeFittingInsulationAndLining(doc, element, lines, viewScale, readCache);
        }
    }

    /// <summary>
    /// Reads the first positive insulation and lining thicknesses hosted on the element. It tries
    /// the analytic elbow outline first. It falls back to the edges of the hosted insulation and
    /// lining elements only when a thickness exists but the arc cannot be built.
    /// </summary>
    private void CollectNativeFittingInsulationAndLining(
        Document doc,
        Element element,
        HashSet<SegmentKey> lines,
        double viewScale,
        PlanLineReadCache readCache)
    {
        var hostInsulationMm = TryGetHostInsulationThicknessMm(doc, element.Id);
        var hostLiningMm = TryGetHostLiningThicknessMm(doc, element.Id);

        if (EmitFittingArcInsulationAndLining(element, lines, hostInsulationMm, hostLiningMm))
        {
            return;
        }

        CollectHostedInsulationAndLiningEdges(doc, element.Id, lines, viewScale, readCache);
    }

    /// <summary>
    /// An ArgumentException from the host lookup ends the method with nothing added. Each hosted
    /// element's fine model geometry is walked like any solid, keeping its own line weights.
    /// </summary>
    private void CollectHostedInsulationAndLiningEdges(
        Document doc,
        ElementId hostId,
        HashSet<SegmentKey> lines,
        double viewScale,
        PlanLineReadCache readCache)
    {
        IEnumerable<ElementId> insulationIds;
        try
        {
            insulationIds = InsulationLiningBase.GetInsulationIds(doc, hostId)
                .Concat(InsulationLiningBase.GetLiningIds(doc, hostId))
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return;
        }

        foreach (var insulationId in insulationIds)
        {
            var member = doc.GetElement(insulationId);
            var insulationGeometry = member?.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            });
            if (insulationGeometry != null)
            {
                CollectSolidEdges(doc, insulationGeometry, lines, viewScale, readCache);
            }
        }
    }

    private void CollectFabricationFittingArcInsulationAndLining(FabricationPart part, HashSet<SegmentKey> lines)
    {
        // A thickness counts only when its Has flag is set and the raw value is positive. The bool
        // result is ignored, so a fabrication fitting whose arc fails gets no outline at all.
        var insulationMm = part.HasInsulation && part.InsulationThickness > 0
            ? (double?) RevitUnitConverter.ToMm(part.InsulationThickness)
            : null;
        var liningMm = part.HasLining && part.LiningThickness > 0
            ? (double?) RevitUnitConverter.ToMm(part.LiningThickness)
            : null;

        EmitFittingArcInsulationAndLining(part, lines, insulationMm, liningMm);
    }

    /// <summary>
    /// Returns true when the element was handled, including when it has neither thickness and
    /// nothing is drawn. It returns false only when the elbow arc cannot be built, which is the
    /// signal for the caller to fall back.
    /// </summary>
    private bool EmitFittingArcInsulationAndLining(
        Element element,
        HashSet<SegmentKey> lines,
        double? insulationMm,
        double? liningMm)
    {
        if ((!insulationMm.HasValue || insulationMm.Value <= 0)
            && (!liningMm.HasValue || liningMm.Value <= 0))
        {
            return true;
        }

        var built = TryBuildFittingElbowArc(element);
        if (!built.HasValue)
        {
            return false;
        }

        var (arc, connectorA, connectorB, connectorHalfWidth) = built.Value;

        // Insulation offsets the elbow outline OUTWARD (duct width + thickness); lining
        // offsets it INWARD (duct width - thickness), exactly as the straight-duct
        // boundaries do, so both read as concentric outlines around the elbow body.
        if (insulationMm.HasValue && insulationMm.Value > 0)
        {
            // For example, a 150 mm half width with 25 mm insulation draws the boundary at a 175
            // mm offset.
            EmitFittingBoundary(lines, arc, connectorA, connectorB, connectorHalfWidth + insulationMm.Value);
        }

        // Lining is drawn only when it is thinner than the half width. For example, 25 mm lining
        // on a 150 mm half width gives a 125 mm offset, while 150 mm or more is skipped.
        if (liningMm.HasValue && liningMm.Value > 0 && liningMm.Value < connectorHalfWidth)
        {
            EmitFittingBoundary(lines, arc, connectorA, connectorB, connectorHalfWidth - liningMm.Value);
        }

        return true;
    }

    // Outer radial contour, inner radial contour, and the two legs from each tangent
    // point back to its connector. The radial contours run concentrically to the arc.
    private void EmitFittingBoundary(
        HashSet<SegmentKey> lines,
        ElbowArc arc,
        Point2D connectorA,
        Point2D connectorB,
        double offset)
    {
        // For example, a centreline radius of 300 with offset 175 gives arcs at 475 and 125. If
        // the offset reaches the radius, the inner arc is skipped by EmitFittingArc.
        EmitFittingArc(lines, arc.Center, arc.Radius + offset, arc.StartAngle, arc.SweepAngle);
        EmitFittingArc(lines, arc.Center, arc.Radius - offset, arc.StartAngle, arc.SweepAngle);
        EmitLegBoundary(lines, arc.TangentA, connectorA, offset);
        EmitLegBoundary(lines, arc.TangentB, connectorB, offset);
    }

    private void EmitLegBoundary(
        HashSet<SegmentKey> lines,
        Point2D tangentPoint,
        Point2D connector,
        double offset)
    {
        // Legs of 1 mm or less are skipped, so an elbow whose tangent points sit on its connectors
        // gets arcs only.
        var leg = connector - tangentPoint;
        if (leg.Length <= 1d)
        {
            return;
        }

        // The offset is applied along the leg's left normal in both signs. This gives two parallel
        // lines in millimetres at Z 0, each 0.1 thick.
        var normal = leg.Normalize().Rotate90CCW() * offset;
        foreach (var sign in new[] { 1d, -1d })
        {
            var from = tangentPoint + normal * sign;
            var to = connector + normal * sign;
            lines.Add(new SegmentKey(new RawLineSegment(
                new RawPoint(from.X, from.Y, 0),
                new RawPoint(to.X, to.Y, 0),
                0.1)));
        }
    }

    // Emits the arc in roughly 5-degree samples (at least 8). The samples are deduplicated
    // by the SegmentKey hashset, so shared edges are written only once.
    private void EmitFittingArc(
        HashSet<SegmentKey> lines, Point2D center, double arcRadius, double startAngle, double sweepAngle)
    {
        if (arcRadius <= 0)
        {
            return;
        }

        // The segment count is the sweep in degrees divided by 5, rounded up, with a minimum of 8.
        // For example, 90° gives 18 chords, and 30° gives 6, raised to 8. The step keeps the sign
        // of the sweep, so the chords follow its direction.
        var sweepMagnitude = Math.Abs(sweepAngle);
        var segments = Math.Max(
            8,
            (int)Math.Ceiling(sweepMagnitude * 180d / Math.PI / 5d));
        var step = sweepAngle / segments;

        for (var i = 0; i < segments; i++)
        {
            var from = startAngle + step * i;
            var to = startAngle + step * (i + 1);

            var p0 = new RawPoint(
                center.X + arcRadius * Math.Cos(from),
                center.Y + arcRadius * Math.Sin(from),
                0);
            var p1 = new RawPoint(
                center.X + arcRadius * Math.Cos(to),
                center.Y + arcRadius * Math.Sin(to),
                0);

            lines.Add(new SegmentKey(new RawLineSegment(
                p0,
                p1,
                0.1)));
        }
    }

    /// <summary>
    /// Finds the first two connectors that face a plan direction, in enumeration order, and
    /// resolves the apex frame from their mm positions and directions. It then picks a tangent
    /// distance and builds the arc. It returns null whenever an input is missing or a result falls
    /// outside the accepted ranges.
    /// </summary>
    private (ElbowArc Arc, Point2D ConnectorA, Point2D ConnectorB, double ConnectorHalfWidth)? TryBuildFittingElbowArc(Element element)
    {
        var apex = default(ElbowApexFrame);
        Connector connectorA = null;
        Connector connectorB = null;
        if (element is FamilyInstance instance &&
            instance.MEPModel is MechanicalFitting mechanicalFitting)
        {
            var connectors = new List<Connector>();
            foreach (Connector connector in mechanicalFitting.ConnectorManager?.Connectors ?? new ConnectorSet())
            {
                // Connectors facing straight up or down have no plan direction, so an elbow
                // turning vertically usually has fewer than two and returns null.
                if (TryGetPlanDirection(connector) != null)
                {
                    connectors.Add(connector);
                }
            }

            if (connectors.Count >= 2)
            {
                connectorA = connectors[0];
                connectorB = connectors[1];
            }
        }
        else if (element is FabricationPart fabricationPart)
        {
            var connectors = new List<Connector>();
            foreach (Connector connector in fabricationPart.ConnectorManager?.Connectors ?? new ConnectorSet())
            {
                if (TryGetPlanDirection(connector) != null)
                {
                    connectors.Add(connector);
                }
            }

            if (connectors.Count >= 2)
            {
                connectorA = connectors[0];
                connectorB = connectors[1];
            }
        }

        if (connectorA is null || connectorB is null)
        {
            // Only the case with no connector manager is logged. Other reasons for lacking two
            // usable connectors return null silently.
            if (element is FamilyInstance famInst && famInst.MEPModel is MechanicalFitting && famInst.MEPModel.ConnectorManager == null
                || element is FabricationPart fabPart && fabPart.ConnectorManager == null)
            {
                Trail.Note(
                    "Extract.PlanLines",
                    $"elbow {element.Id.GetIdValue()} has no connector manager; " +
                    "its insulation/lining outline was not drawn");
            }

            return null;
        }

        var directionA = TryGetPlanDirection(connectorA);
        var directionB = TryGetPlanDirection(connectorB);
        if (directionA == null || directionB == null)
        {
            return null;
        }

        var connectorPositionA = ToPoint2D(connectorA.Origin);
        var connectorPositionB = ToPoint2D(connectorB.Origin);
        var frameSolved = ElbowApexSolver.TryResolveFrame(
            connectorPositionA,
            directionA.Value,
            connectorPositionB,
            directionB.Value,
            out apex);
        if (!frameSolved)
        {
            return null;
        }

        var connectorHalfWidth = GetConnectorHalfWidthMm(connectorA, connectorB);
        if (connectorHalfWidth <= 0)
        {
            return null;
        }

        // Top/Bottom Extension are the names for the connector-to-tangent leg; accept the
        // Top/Bottom Ext spellings too.
        var topExtensionMm = ReadExtensionLengthParameterMm(element, new[] { "Top Extension", "Top Ext" });
        var bottomExtensionMm = ReadExtensionLengthParameterMm(element, new[] { "Bottom Extension", "Bottom Ext" });
        // If either extension parameter is present, a missing one counts as 0. With neither
        // present, the shorter apex leg is used, which places the tangent point on the nearer
        // connector.
        var tangentDistanceMm = topExtensionMm.HasValue || bottomExtensionMm.HasValue
            ? ElbowApexSolver.TangentDistanceFromExtensions(
                apex,
                topExtensionMm ?? 0d,
                bottomExtensionMm ?? 0d)
            : Math.Min(apex.LegLengthA, apex.LegLengthB);
        // The tangent distance must be positive and may exceed each apex leg by at most 1 mm.
        if (tangentDistanceMm <= 1e-6
            || tangentDistanceMm > apex.LegLengthA + 1d
            || tangentDistanceMm > apex.LegLengthB + 1d)
        {
            return null;
        }

        var arc = ElbowApexSolver.BuildArc(apex, tangentDistanceMm);

        // Arcs with a radius below 10 mm or above 10000 mm are rejected as unusable, as are arcs
        // with a near-zero sweep just below.
        if (arc.Radius < 10d
            || arc.Radius > 10000d)
        {
            return null;
        }

        if (Math.Abs(arc.SweepAngle) < 1e-6)
        {
            return null;
        }

        return (arc, connectorPositionA, connectorPositionB, connectorHalfWidth);
    }

    /// <summary>
    /// The first name whose parameter exists and whose raw value passes
    /// ElbowExtensionLengthValue.IsPresent wins. That value is converted from internal length to
    /// millimetres.
    /// </summary>
    private static double? ReadExtensionLengthParameterMm(Element element, string[] parameterNames)
    {
        foreach (var parameterName in parameterNames)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter != null)
            {
                var rawValue = parameter.AsDouble();
                if (ElbowExtensionLengthValue.IsPresent(rawValue))
                {
                    return RevitUnitConverter.ToMm(rawValue);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the wider of the two connectors. For example, widths of 400 and 300 give a half width
    /// of 200.
    /// </summary>
    private double GetConnectorHalfWidthMm(Connector connectorA, Connector connectorB)
    {
        var widthA = GetConnectorWidthMm(connectorA);
        var widthB = GetConnectorWidthMm(connectorB);
        return Math.Max(widthA, widthB) / 2;
    }

    /// <summary>
    /// Round connectors use twice the radius. Others use Width, falling back to Height when the
    /// width is not above 1e-6 mm or when reading it throws. A result of 0 makes
    /// TryBuildFittingElbowArc return null.
    /// </summary>
    private double GetConnectorWidthMm(Connector c)
    {
        if (c.Shape == ConnectorProfileType.Round && c.Radius > FlatSolidVolumeToleranceCubicFeet)
        {
            return RevitUnitConverter.ToMm(c.Radius * 2.0);
        }

        var w = 0.0;

        try
        {
            w = RevitUnitConverter.ToMm(c.Width);
        }
        catch { }

        if (w > 1e-6)
        {
            return w;
        }

        try
        {
            w = RevitUnitConverter.ToMm(c.Height);
        }
        catch { }

        return w;
    }

    /// <summary>
    /// Draws only the two side lines of each insulation and lining element along the duct axis,
    /// with no end caps. The axis is flattened to XY, while the endpoints keep their Z. A vertical
    /// duct, or a zero half width, produces nothing.
    /// </summary>
    private void CollectStraightDuctInsulationAndLiningBoundaries(
        Document doc, Duct duct, HashSet<SegmentKey> lines)
    {
        var lc = duct.Location as LocationCurve;
        var ductCurve = lc?.Curve;
        if (ductCurve == null) return;

        var p0 = ductCurve.GetEndPoint(0);
        var p1 = ductCurve.GetEndPoint(1);
        var dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
        if (dir.GetLength() < FlatSolidVolumeToleranceCubicFeet) return;
        dir = dir.Normalize();
        // The left-hand plan normal of the flattened axis. Adding and subtracting it in
        // EmitOffsetLines gives both sides.
        var perp = new XYZ(-dir.Y, dir.X, 0);

        // Duct half-width in plan (mm).
        var halfWidthMm = GetDuctHalfWidthMm(duct);
        if (halfWidthMm <= 0) return;

        // === Insulation outline: offset by halfWidth + insulationThickness ===
        foreach (var insId in InsulationLiningBase.GetInsulationIds(doc, duct.Id))
        {
            if (doc.GetElement(insId) is not DuctInsulation insulation)
                continue;

            var thicknessMm = RevitUnitConverter.ToMm(insulation.Thickness);
            var offset = halfWidthMm + thicknessMm;

            EmitOffsetLines(p0, p1, perp, offset, lines);
        }

        // === Lining outline: offset by halfWidth - liningThickness (smaller rectangle) ===
        foreach (var linId in InsulationLiningBase.GetLiningIds(doc, duct.Id))
        {
            if (doc.GetElement(linId) is not DuctLining lining)
                continue;

            var thicknessMm = RevitUnitConverter.ToMm(lining.Thickness);
            // A lining at least as thick as the half width would put the inner line on or past the
            // axis, so it is skipped.
            if (thicknessMm >= halfWidthMm) continue; // pathological - skip
            var inset = halfWidthMm - thicknessMm;
            EmitOffsetLines(p0, p1, perp, inset, lines);
        }
    }

    /// <summary>
    /// The fabrication counterpart of the duct routine. It reads thickness from the part's
    /// HasInsulation and HasLining flags, and half width from the part's named dimensions, instead
    /// of from hosted elements.
    /// </summary>
    private void CollectStraightFabricationDuctInsulationAndLiningBoundaries(
        FabricationPart part, HashSet<SegmentKey> lines)
    {
        if (!part.IsAStraight())
        {
            return;
        }

        var locationCurve = part.Location as LocationCurve;
        var ductCurve = locationCurve?.Curve;
        if (ductCurve == null)
        {
            return;
        }

        var start = ductCurve.GetEndPoint(0);
        var end = ductCurve.GetEndPoint(1);
        var direction = new XYZ(end.X - start.X, end.Y - start.Y, 0);
        if (direction.GetLength() < FlatSolidVolumeToleranceCubicFeet)
        {
            return;
        }

        direction = direction.Normalize();
        var perpendicular = new XYZ(-direction.Y, direction.X, 0);
        var halfWidthMm = GetFabricationHalfWidthMm(part);
        if (halfWidthMm <= 0)
        {
            return;
        }

        if (part.HasInsulation)
        {
            var insulationMm = RevitUnitConverter.ToMm(part.InsulationThickness);
            if (insulationMm > 0)
            {
                EmitOffsetLines(
                    start,
                    end,
                    perpendicular,
                    halfWidthMm + insulationMm,
                    lines);
            }
        }

        if (part.HasLining)
        {
            var liningMm = RevitUnitConverter.ToMm(part.LiningThickness);
            if (liningMm > 0 && liningMm < halfWidthMm)
            {
                EmitOffsetLines(start, end, perpendicular, halfWidthMm - liningMm, lines);
            }
        }
    }

    /// <summary>
    /// Used only for mechanical elbows whose connectors are not all round and that carry a positive
    /// lining. It builds the mitered outline, then merges in the symbolic lines. Returns null to
    /// let Extract take the generic path.
    /// </summary>
    private IReadOnlyList<RawLineSegment> TryExtractSpecializedFittingLiningLines(
        Document doc,
        Element element,
        View activeView,
        double viewScale,
        PlanLineReadCache readCache)
    {
        if (element is not FamilyInstance fittingInstance)
        {
            return null;
        }

        if (fittingInstance.MEPModel is not MechanicalFitting mechanicalFitting)
        {
            return null;
        }

        if (!IsNonRoundElbowCandidate(mechanicalFitting))
        {
            return null;
        }

        var liningThicknessMm = TryGetHostLiningThicknessMm(doc, fittingInstance.Id);
        if (!liningThicknessMm.HasValue || liningThicknessMm.Value <= 0)
        {
            return null;
        }

        var boundaryLines = CollectGenericBoundaryLines(
            doc,
            element,
            activeView,
            viewScale,
            readCache);
        if (boundaryLines is null || boundaryLines.Count == 0)
        {
            return null;
        }

        var mergedLines = TryBuildMiteredElbowVisibleLineSet(
            mechanicalFitting,
            boundaryLines,
            liningThicknessMm.Value,
            out var buildDiagnostics);

        if (mergedLines is null || mergedLines.Count == 0)
        {
            return null;
        }

        // When the symbolic pass yields nothing, the mitered lines are returned unchanged.
        // Otherwise both sets are merged below.
        var symbolicGraphics = ExtractSymbolic(
            doc,
            element,
            activeView,
            viewScale,
            readCache);
        var symbolicLines = symbolicGraphics?.Lines;
        if (symbolicLines is not { Count: > 0 })
        {
            return mergedLines;
        }

        // The mitered lines are added first, so they keep their thickness for any duplicate.
        // AddExistingSegment raises every thickness to at least 1 mm.
        var allLines = new HashSet<SegmentKey>();
        foreach (var line in mergedLines)
        {
            AddExistingSegment(line, allLines);
        }

        foreach (var line in symbolicLines)
        {
            AddExistingSegment(line, allLines);
        }

        return Deduplicate(allLines);
    }

    /// <summary>
    /// Takes only solid edges and view curves. No fabrication, insulation or lining lines are
    /// included, so the elbow outline is matched against the bare fitting.
    /// </summary>
    private IReadOnlyList<RawLineSegment> CollectGenericBoundaryLines(
        Document doc,
        Element element,
        View activeView,
        double viewScale,
        PlanLineReadCache readCache)
    {
        var lines = new HashSet<SegmentKey>();
        CollectSolidAndSymbolicLines(doc, element, activeView, viewScale, lines, readCache);

        if (lines.Count == 0)
        {
            return null;
        }

        return Deduplicate(lines);
    }

    /// <summary>
    /// Matches a boundary segment to each connector's cap and builds a graph of the other segments.
    /// It traces the two outer sides as shortest paths between cap endpoints, insets each side
    /// toward the other by the lining thickness, validates the result and returns caps, outer sides
    /// and inner sides.
    /// </summary>
    private IReadOnlyList<RawLineSegment> TryBuildMiteredElbowVisibleLineSet(
        MechanicalFitting fitting,
        IReadOnlyList<RawLineSegment> boundaryLines,
        double liningThicknessMm,
        out MiteredElbowBuildDiagnostics diagnostics)
    {
        var connectors = GetPlanConnectors(fitting);
        // GetPlanConnectors returns at most two, so this rejects elbows with fewer than two
        // plan-facing connectors.
        if (connectors.Count != 2)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(boundaryLines.Count, connectors.Count, "Expected exactly two plan connectors.");
            return null;
        }

        var firstConnector = connectors[0];
        var secondConnector = connectors[1];
        var startCapMatch = FindConnectorCapSegmentIndex(boundaryLines, firstConnector.Position, firstConnector.Direction, firstConnector.WidthMm);
        var endCapMatch = FindConnectorCapSegmentIndex(boundaryLines, secondConnector.Position, secondConnector.Direction, secondConnector.WidthMm);
        var startCapIndex = startCapMatch.SegmentIndex;
        var endCapIndex = endCapMatch.SegmentIndex;
        if (startCapIndex < 0 || endCapIndex < 0)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Could not match boundary segments to both connector caps.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        // One segment cannot close both ends, so a shared match is treated as a failure.
        if (startCapIndex == endCapIndex)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Both connectors matched the same cap segment.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        // The cap segments get nodes but no edges, so a path cannot cut across either end of the
        // elbow.
        var graph = BuildPlanLineGraph(boundaryLines, startCapIndex, endCapIndex);
        var startEndpoints = graph.SegmentEndpoints[startCapIndex];
        var endEndpoints = graph.SegmentEndpoints[endCapIndex];

        var firstEndpoints = new[] { startEndpoints.StartNode, startEndpoints.EndNode };
        var secondEndpoints = new[] { endEndpoints.StartNode, endEndpoints.EndNode };
        // A cap's endpoint order is arbitrary, so both pairings are tried: 0↔0 with 1↔1, and 0↔1
        // with 1↔0. The better-scoring pair is kept.
        var outlinePathPairs = new[]
        {
            TryFindShortestPath(graph, firstEndpoints[0], secondEndpoints[0]),
            TryFindShortestPath(graph, firstEndpoints[1], secondEndpoints[1]),
            TryFindShortestPath(graph, firstEndpoints[0], secondEndpoints[1]),
            TryFindShortestPath(graph, firstEndpoints[1], secondEndpoints[0])
        };

        BoundaryPathPair? bestPathPair = null;
        TryUpdateBestBoundaryPair(ref bestPathPair, graph, outlinePathPairs[0], outlinePathPairs[1]);
        TryUpdateBestBoundaryPair(ref bestPathPair, graph, outlinePathPairs[2], outlinePathPairs[3]);

        if (bestPathPair is null)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Could not trace two outer boundary paths between connector caps.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        var pathPair = bestPathPair.Value;
        var outerLeftPoints = pathPair.LeftPoints;
        var outerRightPoints = pathPair.RightPoints;
        // Each outer side is inset toward the opposite side, so both inner lines move into the
        // duct body.
        var innerLeftPoints = TryBuildInsetPolylineTowardGuide(outerLeftPoints, outerRightPoints, liningThicknessMm);
        var innerRightPoints = TryBuildInsetPolylineTowardGuide(outerRightPoints, outerLeftPoints, liningThicknessMm);
        if (innerLeftPoints is null || innerRightPoints is null || innerLeftPoints.Count < 2 || innerRightPoints.Count < 2)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Corner-preserving inset did not produce two usable inner lining paths.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        if (!AreInsetPolylinesValid(outerLeftPoints, outerRightPoints, innerLeftPoints, innerRightPoints))
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Inset lining paths left the elbow outline or crossed each other.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        // Only the caps, the outer sides and the inner sides are kept. Any other boundary segment,
        // such as internal geometry, is left out.
        var visibleLines = new HashSet<SegmentKey>();
        AddExistingSegment(boundaryLines[startCapIndex], visibleLines);
        AddExistingSegment(boundaryLines[endCapIndex], visibleLines);

        // The count starts at 2 for the caps. Each append adds only segments new to the set.
        var outerSegmentCount = 2;
        outerSegmentCount += AppendPolylineSegments(outerLeftPoints, visibleLines);
        outerSegmentCount += AppendPolylineSegments(outerRightPoints, visibleLines);

        var innerSegmentCount = 0;
        innerSegmentCount += AppendPolylineSegments(innerLeftPoints, visibleLines);
        innerSegmentCount += AppendPolylineSegments(innerRightPoints, visibleLines);

        var result = Deduplicate(visibleLines);
        if (result.Count == 0)
        {
            diagnostics = MiteredElbowBuildDiagnostics.Failed(
                boundaryLines.Count,
                connectors.Count,
                "Visible-line assembly produced zero output segments.",
                startCapIndex,
                endCapIndex,
                startCapMatch.Score,
                endCapMatch.Score,
                Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));
            return null;
        }

        diagnostics = MiteredElbowBuildDiagnostics.Succeeded(
            boundaryLines.Count,
            connectors.Count,
            startCapIndex,
            endCapIndex,
            outerSegmentCount,
            innerSegmentCount,
            startCapMatch.Score,
            endCapMatch.Score,
            Math.Max(startCapMatch.AcceptanceThreshold, endCapMatch.AcceptanceThreshold));

        return result;
    }

    private static bool IsNonRoundElbowCandidate(MechanicalFitting fitting)
    {
        // A fitting with no connector set counts as not only-round, so any elbow without
        // connectors still qualifies.
        return fitting.PartType == PartType.Elbow
            && !HasOnlyRoundConnectors(fitting);
    }

    private static bool HasOnlyRoundConnectors(MechanicalFitting fitting)
    {
        var hasRound = false;
        var hasNonRound = false;
        var connectors = fitting.ConnectorManager?.Connectors;
        if (connectors is null)
        {
            return false;
        }

        foreach (Connector connector in connectors)
        {
            switch (connector.Shape)
            {
                case ConnectorProfileType.Round:
                    hasRound = true;
                    break;
                case ConnectorProfileType.Rectangular:
                case ConnectorProfileType.Oval:
                    hasNonRound = true;
                    break;
            }
        }

        // Shapes other than round, rectangular or oval are ignored. An elbow whose connectors have
        // only such shapes therefore also qualifies.
        return hasRound && !hasNonRound;
    }

    /// <summary>
    /// Returns the thickness of the first hosted DuctLining above zero, in enumeration order.
    /// Returns null when the host cannot be queried or has no such lining.
    /// </summary>
    private static double? TryGetHostLiningThicknessMm(Document doc, ElementId hostId)
    {
        ICollection<ElementId> liningIds;
        try
        {
            liningIds = InsulationLiningBase.GetLiningIds(doc, hostId);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }

        foreach (var member in liningIds)
        {
            if (doc.GetElement(member) is not DuctLining lining)
            {
                continue;
            }

            var thicknessMm = RevitUnitConverter.ToMm(lining.Thickness);
            if (thicknessMm > 0)
            {
                return thicknessMm;
            }
        }

        return null;
    }

    private static List<PlanConnector> GetPlanConnectors(MechanicalFitting fitting)
    {
        var connectors = new List<PlanConnector>(capacity: 2);
        var connectorSet = fitting.ConnectorManager?.Connectors;
        if (connectorSet is null)
        {
            return connectors;
        }

        foreach (Connector connector in connectorSet)
        {
            var direction = TryGetPlanDirection(connector);
            if (direction.HasValue)
            {
                var width = GetConnectorEffectiveWidthMm(connector);
                connectors.Add(new PlanConnector(ToPoint2D(connector.Origin), direction.Value, width));
            }
        }

        // Keeps the two widest plan-facing connectors. LINQ ordering is stable, so equal widths
        // keep their enumeration order.
        return connectors
            .OrderByDescending(connector => connector.WidthMm)
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Takes the connector's BasisZ, its facing direction, projects it onto XY and normalises it.
    /// It returns null for vertical connectors, missing coordinate systems, or an
    /// InvalidOperationException when reading them.
    /// </summary>
    private static Vector2D? TryGetPlanDirection(Connector connector)
    {
        XYZ direction;
        try
        {
            direction = connector.CoordinateSystem?.BasisZ;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // Some connectors do not expose a coordinate system. Skip silently and log only
            // the first few occurrences so the log is not flooded on large models.
            if (Interlocked.Increment(ref _connectorsWithoutCoordinates) <= 5)
            {
                Trail.Note(
                    "Extract.PlanLines",
                    $"connector {connector.Id} of {connector.Owner?.Id.GetIdValue()} type={connector.ConnectorType} " +
                    $"domain={connector.Domain} has no coordinate system");
            }

            return null;
        }

        if (direction == null)
        {
            return null;
        }

        var vector = new Vector2D(direction.X, direction.Y);
        if (vector.Length <= NearZeroPlanSegmentLengthSqFeet)
        {
            return null;
        }

        return vector.Normalize();
    }

    /// <summary>
    /// Defaults to 50 mm when neither a radius nor a width or height is positive. This keeps cap
    /// matching working with an estimated width.
    /// </summary>
    private static double GetConnectorEffectiveWidthMm(Connector connector)
    {
        if (connector.Shape == ConnectorProfileType.Round && connector.Radius > 0)
        {
            return RevitUnitConverter.ToMm(connector.Radius * 2.0);
        }

        var width = connector.Width > 0 ? RevitUnitConverter.ToMm(connector.Width) : 0;
        var height = connector.Height > 0 ? RevitUnitConverter.ToMm(connector.Height) : 0;
        var result = Math.Max(width, height);
        return result > 0 ? result : 50;
    }

    /// <summary>
    /// Shared by all instances; it is read and incremented only through Interlocked in
    /// TryGetPlanDirection.
    /// </summary>
    private static int _connectorsWithoutCoordinates;

    /// <summary>
    /// Scores each segment by its midpoint distance from the connector and the along and across
    /// components of that distance. A length mismatch against the expected width counts half, and a
    /// parallel segment adds up to 100. The lowest score wins, and ties keep the earlier index.
    /// </summary>
    private static ConnectorCapMatchResult FindConnectorCapSegmentIndex(
        IReadOnlyList<RawLineSegment> planLines,
        Point2D connectorPosition,
        Vector2D connectorDirection,
        double connectorWidthMm)
    {
        var bestIndex = -1;
        var bestScore = double.MaxValue;
        var tolerance = Math.Max(connectorWidthMm, 50);
        var maximumAcceptableScore = ComputeMaximumAcceptableCapMatchScore(tolerance);
        // The normal is computed but the score uses only its absolute projection, so it does not
        // matter which side it points to.
        var normal = connectorDirection.Rotate90CCW();

        for (var i = 0; i < planLines.Count; i++)
        {
            var line = planLines[i];
            var lineStart = ToPoint2D(line.Start);
            var lineEnd = ToPoint2D(line.End);
            var lineVector = lineEnd - lineStart;
            var lineLength = lineVector.Length;
            if (lineLength < NearZeroPlanSegmentLengthSqFeet)
            {
                continue;
            }

            var lineDirection = lineVector.Normalize();
            var midpoint = Midpoint(lineStart, lineEnd);
            var distance = (midpoint - connectorPosition).Length;
            var alongDistance = Math.Abs((midpoint - connectorPosition).DotProduct(connectorDirection));
            var crossDistance = Math.Abs((midpoint - connectorPosition).DotProduct(normal));
            var directionMismatch = Math.Abs(lineDirection.DotProduct(connectorDirection));
            // The expected cap length is the connector width, floored at 50 mm.
            var lengthMismatch = Math.Abs(lineLength - tolerance);
            // Prefer the matching cap segment while also penalizing mitered false positives.
            var score = distance + alongDistance + crossDistance + (lengthMismatch * 0.5) + (directionMismatch * 100);
            if (score < bestScore)
            {
                bestScore = score;
                bestIndex = i;
            }
        }

        // A best score above the threshold yields index -1, but the score is still returned for
        // diagnostics.
        if (bestScore > maximumAcceptableScore)
        {
            return new ConnectorCapMatchResult(-1, bestScore, maximumAcceptableScore);
        }

        return new ConnectorCapMatchResult(bestIndex, bestScore, maximumAcceptableScore);
    }

    /// <summary>
    /// For example, width 300 allows 300 * 2.25 + 35 = 710. Any width under 50 is raised to 50,
    /// giving a minimum of 147.5.
    /// </summary>
    private static double ComputeMaximumAcceptableCapMatchScore(double expectedWidthMm)
    {
        var normalizedWidthMm = Math.Max(expectedWidthMm, 50);
        return (normalizedWidthMm * 2.25) + 35;
    }

    /// <summary>
    /// Merges endpoints within 2 mm into shared nodes. Each node reuses the first earlier node
    /// within range, found by a linear scan. Every segment except the two caps becomes an
    /// undirected edge weighted by its length.
    /// </summary>
    private static PlanLineGraph BuildPlanLineGraph(
        IReadOnlyList<RawLineSegment> planLines,
        int startCapIndex,
        int endCapIndex)
    {
        var nodes = new List<Point2D>();
        var adjacency = new List<List<GraphEdge>>();

        int GetOrCreateNode(Point2D point)
        {
            for (var index = 0; index < nodes.Count; index++)
            {
                if ((nodes[index] - point).Length <= 2)
                {
                    return index;
                }
            }

            nodes.Add(point);
            adjacency.Add(new List<GraphEdge>());
            return nodes.Count - 1;
        }

        var segmentEndpoints = new SegmentEndpointPair[planLines.Count];
        for (var index = 0; index < planLines.Count; index++)
        {
            var line = planLines[index];
            var startNode = GetOrCreateNode(ToPoint2D(line.Start));
            var endNode = GetOrCreateNode(ToPoint2D(line.End));
            segmentEndpoints[index] = new SegmentEndpointPair(startNode, endNode);

            if (index == startCapIndex || index == endCapIndex)
            {
                continue;
            }

            var length = (ToPoint2D(line.End) - ToPoint2D(line.Start)).Length;
            adjacency[startNode].Add(new GraphEdge(endNode, length));
            adjacency[endNode].Add(new GraphEdge(startNode, length));
        }

        return new PlanLineGraph(nodes, adjacency, segmentEndpoints);
    }

    /// <summary>
    /// Dijkstra's algorithm with lazy deletion: stale queue entries are skipped by the processed
    /// flag, and the search stops once the end node is settled. It returns null if the end is
    /// unreachable, and a one-node path when start and end are the same node.
    /// </summary>
    private static IReadOnlyList<int> TryFindShortestPath(
        PlanLineGraph graph,
        int startNode,
        int endNode)
    {
        var distances = new double[graph.Nodes.Count];
        var previous = new int[graph.Nodes.Count];
        var processed = new bool[graph.Nodes.Count];

        ArrayPolyfill.Fill(distances, double.MaxValue);
        ArrayPolyfill.Fill(previous, -1);

        var queue = new PriorityQueue<int, double>();
        distances[startNode] = 0;
        queue.Enqueue(startNode, 0);

        while (queue.Count > 0)
        {
            queue.TryDequeue(out var currentNode, out var currentDistance);
            if (processed[currentNode])
            {
                continue;
            }

            processed[currentNode] = true;
            if (currentNode == endNode)
            {
                break;
            }

            foreach (var edge in graph.Adjacency[currentNode])
            {
                var candidateDistance = distances[currentNode] + edge.Length;
                if (candidateDistance >= distances[edge.NextNode])
                {
                    continue;
                }

                distances[edge.NextNode] = candidateDistance;
                previous[edge.NextNode] = currentNode;
                queue.Enqueue(edge.NextNode, candidateDistance);
            }
        }

        if (!processed[endNode])
        {
            return null;
        }

        // The path is rebuilt by following the previous links from the end node back to the start
        // node (-1), then reversed.
        var pathNodes = new List<int>();
        var step = endNode;
        while (step != -1)
        {
            pathNodes.Add(step);
            step = previous[step];
        }

        pathNodes.Reverse();
        return pathNodes;
    }

    /// <summary>
    /// Keeps the pair with the lowest score. Pairs containing a missing path or a zero-length path
    /// are skipped.
    /// </summary>
    private static void TryUpdateBestBoundaryPair(
        ref BoundaryPathPair? bestPair,
        PlanLineGraph graph,
        IReadOnlyList<int> leftPathNodes,
        IReadOnlyList<int> rightPathNodes)
    {
        if (leftPathNodes is null || rightPathNodes is null)
        {
            return;
        }

        var leftPoints = leftPathNodes.Select(index => graph.Nodes[index]).ToList();
        var rightPoints = rightPathNodes.Select(index => graph.Nodes[index]).ToList();
        var leftLength = ComputePolylineLength(leftPoints);
        var rightLength = ComputePolylineLength(rightPoints);
        if (leftLength < NearZeroPlanSegmentLengthSqFeet || rightLength < NearZeroPlanSegmentLengthSqFeet)
        {
            return;
        }

        // Prefer the shortest pair, but keep the pair balanced in length so one side does not
        // regress to an overly long or zigzag path.
        var score = leftLength + rightLength + (Math.Abs(leftLength - rightLength) * 2);
        if (!bestPair.HasValue || score < bestPair.Value.Score)
        {
            bestPair = new BoundaryPathPair(leftPoints, rightPoints, leftLength, rightLength, score);
        }
    }

    private static double ComputePolylineLength(IReadOnlyList<Point2D> points)
    {
        var length = 0.0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            length += (points[i + 1] - points[i]).Length;
        }

        return length;
    }

    /// <summary>
    /// Accepts the insets only when each of their points and segment midpoints lies inside or on
    /// the outer outline, and when the two insets neither cross nor touch.
    /// </summary>
    private static bool AreInsetPolylinesValid(
        IReadOnlyList<Point2D> leftBoundaryPoints,
        IReadOnlyList<Point2D> rightBoundaryPoints,
        IReadOnlyList<Point2D> leftInsetPoints,
        IReadOnlyList<Point2D> rightInsetPoints)
    {
        var outlineLoop = BuildClosedOutlineLoop(leftBoundaryPoints, rightBoundaryPoints);
        if (outlineLoop is null || outlineLoop.Count < 3)
        {
            return false;
        }

        if (!IsPolylineInsideOutline(leftInsetPoints, outlineLoop))
        {
            return false;
        }

        if (!IsPolylineInsideOutline(rightInsetPoints, outlineLoop))
        {
            return false;
        }

        return !DoPolylinesCross(leftInsetPoints, rightInsetPoints);
    }

    /// <summary>
    /// Appends one side forward and the other reversed. The polygon test's wrap-around, together
    /// with the step between the two sides, closes the ring along the two cap lines.
    /// </summary>
    private static List<Point2D> BuildClosedOutlineLoop(
        IReadOnlyList<Point2D> leftBoundaryPoints,
        IReadOnlyList<Point2D> rightBoundaryPoints)
    {
        if (leftBoundaryPoints.Count < 2 || rightBoundaryPoints.Count < 2)
        {
            return null;
        }

        var loop = new List<Point2D>(leftBoundaryPoints.Count + rightBoundaryPoints.Count);
        loop.AddRange(leftBoundaryPoints);

        for (var i = rightBoundaryPoints.Count - 1; i >= 0; i--)
        {
            loop.Add(rightBoundaryPoints[i]);
        }

        return SimplifyConsecutiveDuplicates(loop);
    }

    /// <summary>
    /// Checks vertices and segment midpoints only. A segment that leaves the outline and returns
    /// between those samples is not detected.
    /// </summary>
    private static bool IsPolylineInsideOutline(
        IReadOnlyList<Point2D> polyline,
        IReadOnlyList<Point2D> outlineLoop)
    {
        if (polyline.Count < 2)
        {
            return false;
        }

        for (var i = 0; i < polyline.Count; i++)
        {
            if (!IsPointInsidePolygon(polyline[i], outlineLoop))
            {
                return false;
            }
        }

        for (var i = 0; i < polyline.Count - 1; i++)
        {
            var midpoint = Midpoint(polyline[i], polyline[i + 1]);
            if (!IsPointInsidePolygon(midpoint, outlineLoop))
            {
                return false;
            }
        }

        return true;
    }

    private static bool DoPolylinesCross(
        IReadOnlyList<Point2D> leftPolyline,
        IReadOnlyList<Point2D> rightPolyline)
    {
        for (var leftIndex = 0; leftIndex < leftPolyline.Count - 1; leftIndex++)
        {
            var leftStart = leftPolyline[leftIndex];
            var leftEnd = leftPolyline[leftIndex + 1];

            for (var rightIndex = 0; rightIndex < rightPolyline.Count - 1; rightIndex++)
            {
                var rightStart = rightPolyline[rightIndex];
                var rightEnd = rightPolyline[rightIndex + 1];
                if (DoSegmentsIntersect(leftStart, leftEnd, rightStart, rightEnd))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Even-odd ray casting toward +X, with any point on an edge counted as inside. The 1e-12 only
    /// guards the division, since horizontal edges never pass the straddle test.
    /// </summary>
    private static bool IsPointInsidePolygon(Point2D point, IReadOnlyList<Point2D> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var current = polygon[i];
            var previous = polygon[j];
            if (IsPointOnSegment(point, current, previous))
            {
                return true;
            }

            var intersects = (current.Y > point.Y) != (previous.Y > point.Y)
                && point.X < ((previous.X - current.X) * (point.Y - current.Y) / ((previous.Y - current.Y) + 1e-12)) + current.X;
            if (intersects)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// The collinearity tolerance applies to the unnormalised cross product. The allowed distance
    /// from the line is therefore 0.01 divided by the segment length, about 0.0001 mm for a 100 mm
    /// segment.
    /// </summary>
    private static bool IsPointOnSegment(Point2D point, Point2D start, Point2D end)
    {
        var cross = (point.Y - start.Y) * (end.X - start.X) - (point.X - start.X) * (end.Y - start.Y);
        if (Math.Abs(cross) > 0.01)
        {
            return false;
        }

        var dotProduct = (point.X - start.X) * (end.X - start.X) + (point.Y - start.Y) * (end.Y - start.Y);
        if (dotProduct < -0.01)
        {
            return false;
        }

        var squaredLength = (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y);
        return dotProduct <= squaredLength + 0.01;
    }

    /// <summary>
    /// Touching endpoints count as an intersection. Otherwise each segment's ends must lie strictly
    /// on opposite sides of the other's line, beyond a 0.01 margin.
    /// </summary>
    private static bool DoSegmentsIntersect(Point2D aStart, Point2D aEnd, Point2D bStart, Point2D bEnd)
    {
        if (IsPointOnSegment(aStart, bStart, bEnd)
            || IsPointOnSegment(aEnd, bStart, bEnd)
            || IsPointOnSegment(bStart, aStart, aEnd)
            || IsPointOnSegment(bEnd, aStart, aEnd))
        {
            return true;
        }

        var aStartSide = ComputeSignedAreaTwice(aStart, aEnd, bStart);
        var aEndSide = ComputeSignedAreaTwice(aStart, aEnd, bEnd);
        var bStartSide = ComputeSignedAreaTwice(bStart, bEnd, aStart);
        var bEndSide = ComputeSignedAreaTwice(bStart, bEnd, aEnd);

        var aCrosses = (aStartSide > 0.01 && aEndSide < -0.01)
            || (aStartSide < -0.01 && aEndSide > 0.01);
        var bCrosses = (bStartSide > 0.01 && bEndSide < -0.01)
            || (bStartSide < -0.01 && bEndSide > 0.01);

        return aCrosses && bCrosses;
    }

    /// <summary>
    /// Positive when the point lies to the left of start→end, negative to the right, and zero when
    /// collinear.
    /// </summary>
    private static double ComputeSignedAreaTwice(Point2D start, Point2D end, Point2D point)
    {
        return (end.X - start.X) * (point.Y - start.Y) - (end.Y - start.Y) * (point.X - start.X);
    }

    /// <summary>
    /// Offsets each source segment toward the guide line by the inset distance, then joins
    /// neighbours at the intersection of their offset lines to keep sharp mitered corners. For
    /// example, with source (0,0)-(1000,0)-(1000,1000) and the guide inside the corner, an inset of
    /// 25 gives y=25 and x=975, meeting at (975,25).
    /// </summary>
    private static List<Point2D> TryBuildInsetPolylineTowardGuide(
        IReadOnlyList<Point2D> sourcePoints,
        IReadOnlyList<Point2D> guidePoints,
        double insetDistanceMm)
    {
        if (sourcePoints.Count < 2 || guidePoints.Count < 2 || insetDistanceMm <= 0)
        {
            return null;
        }

        var totalLength = ComputePolylineLength(sourcePoints);
        if (totalLength <= NearZeroMeshNormalLengthFeet)
        {
            return null;
        }

        var offsetSegments = new List<OffsetSegment2D>(sourcePoints.Count - 1);
        var traversedLength = 0.0;
        for (var i = 0; i < sourcePoints.Count - 1; i++)
        {
            var start = sourcePoints[i];
            var end = sourcePoints[i + 1];
            var segmentVector = end - start;
            var segmentLength = segmentVector.Length;
            if (segmentLength <= NearZeroMeshNormalLengthFeet)
            {
                continue;
            }

            // The guide is sampled at the same relative arc length as this segment's midpoint. For
            // example, on a 2000 mm path, a first segment of 1000 mm samples at 0.25.
            var normalizedPosition = (traversedLength + (segmentLength * 0.5)) / totalLength;
            var guidePoint = SamplePolyline(guidePoints, normalizedPosition);
            if (!TryBuildInsetSegmentTowardGuide(start, end, guidePoint, insetDistanceMm, out var offsetSegment))
            {
                return null;
            }

            offsetSegments.Add(offsetSegment);
            traversedLength += segmentLength;
        }

        if (offsetSegments.Count == 0)
        {
            return null;
        }

        var result = new List<Point2D>(offsetSegments.Count + 1)
        {
            offsetSegments[0].StartPoint
        };

        for (var i = 0; i < offsetSegments.Count - 1; i++)
        {
            var currentSegment = offsetSegments[i];
            var nextSegment = offsetSegments[i + 1];
            if (TryIntersectInfiniteLines(
                    currentSegment.StartPoint,
                    currentSegment.Direction,
                    nextSegment.StartPoint,
                    nextSegment.Direction,
                    out var intersection))
            {
                // Preserve the elbow corner by extending the adjacent offset lines to
                // their intersection instead of clipping the corner with a short bevel.
                result.Add(intersection);
            }
            else
            {
                // Parallel neighbours have no intersection, so the current offset segment's own
                // end is used. Any step between offset lines stays visible.
                result.Add(currentSegment.EndPoint);
            }
        }

        result.Add(offsetSegments[offsetSegments.Count - 1].EndPoint);
        return SimplifyConsecutiveDuplicates(result);
    }

    /// <summary>
    /// Shifts the segment by the inset distance along whichever normal points more toward the guide
    /// point. A tie picks the left normal.
    /// </summary>
    private static bool TryBuildInsetSegmentTowardGuide(
        Point2D start,
        Point2D end,
        Point2D guidePoint,
        double insetDistanceMm,
        out OffsetSegment2D offsetSegment)
    {
        var segmentVector = end - start;
        if (segmentVector.Length <= NearZeroMeshNormalLengthFeet)
        {
            offsetSegment = default;
            return false;
        }

        var direction = segmentVector.Normalize();
        var leftNormal = direction.Rotate90CCW();
        var rightNormal = leftNormal * -1;
        var segmentMidpoint = Midpoint(start, end);
        var toGuide = guidePoint - segmentMidpoint;
        var normalToApply = (toGuide.DotProduct(leftNormal) >= toGuide.DotProduct(rightNormal)
            ? leftNormal
            : rightNormal) * insetDistanceMm;

        offsetSegment = new OffsetSegment2D(
            start + normalToApply,
            end + normalToApply,
            direction);
        return true;
    }

    private static bool TryIntersectInfiniteLines(
        Point2D lineAStart,
        Vector2D lineADirection,
        Point2D lineBStart,
        Vector2D lineBDirection,
        out Point2D intersection)
    {
        // The 2D cross product of the two directions. It is zero for parallel lines, and Cramer's
        // rule below then divides by it.
        var denominator = (lineADirection.X * lineBDirection.Y) - (lineADirection.Y * lineBDirection.X);
        if (Math.Abs(denominator) <= FlatSolidVolumeToleranceCubicFeet)
        {
            // Parallel lines have no stable mitered corner intersection.
            intersection = default;
            return false;
        }

        var deltaX = lineBStart.X - lineAStart.X;
        var deltaY = lineBStart.Y - lineAStart.Y;
        // For example, line A from (0,25) along (1,0) and line B from (975,0) along (0,1) give
        // denominator 1 and distance 975, so the intersection is (975,25).
        var distanceAlongA = ((deltaX * lineBDirection.Y) - (deltaY * lineBDirection.X)) / denominator;
        intersection = new Point2D(
            lineAStart.X + (lineADirection.X * distanceAlongA),
            lineAStart.Y + (lineADirection.Y * distanceAlongA));
        return true;
    }

    /// <summary>
    /// Returns the point at the given fraction of the polyline's length, clamped to 0–1. An empty
    /// list gives the default point, and a one-point or zero-length list gives its first point.
    /// </summary>
    private static Point2D SamplePolyline(IReadOnlyList<Point2D> points, double normalizedPosition)
    {
        if (points.Count == 0)
        {
            return default;
        }

        if (points.Count == 1)
        {
            return points[0];
        }

        var totalLength = ComputePolylineLength(points);
        if (totalLength <= NearZeroMeshNormalLengthFeet)
        {
            return points[0];
        }

        var targetLength = totalLength * FrameworkCompatibility.Clamp(normalizedPosition, 0.0, 1.0);
        var traversedLength = 0.0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var start = points[i];
            var end = points[i + 1];
            var segmentVector = end - start;
            var segmentLength = segmentVector.Length;
            if (segmentLength < NearZeroMeshNormalLengthFeet)
            {
                continue;
            }

            if (traversedLength + segmentLength >= targetLength)
            {
                var localT = (targetLength - traversedLength) / segmentLength;
                return Lerp(start, end, localT);
            }

            traversedLength += segmentLength;
        }

        return points[points.Count - 1];
    }

    /// <summary>
    /// Writes each step of the polyline that is not near zero length as a 1 mm segment at Z 0 into
    /// a plain collection. Unlike the HashSet overload, this one does not deduplicate.
    /// </summary>
    private static void AppendPolylineSegments(
        IReadOnlyList<Point2D> points,
        ICollection<RawLineSegment> output)
    {
        for (var i = 0; i < points.Count - 1; i++)
        {
            var length = (points[i + 1] - points[i]).Length;
            if (length < NearZeroMeshNormalLengthFeet)
            {
                continue;
            }

            output.Add(new RawLineSegment(
                new RawPoint(points[i].X, points[i].Y, 0),
                new RawPoint(points[i + 1].X, points[i + 1].Y, 0),
                1d));
        }
    }

    /// <summary>
    /// Counts only segments that actually enter the set. Duplicates and steps rejected by
    /// AddSegment are not counted.
    /// </summary>
    private int AppendPolylineSegments(IReadOnlyList<Point2D> points, HashSet<SegmentKey> lines)
    {
        var added = 0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var from = new RawPoint(points[i].X, points[i].Y, 0);
            var to = new RawPoint(points[i + 1].X, points[i + 1].Y, 0);
            var before = lines.Count;
            AddSegment(from, to, lines);
            if (lines.Count > before)
            {
                added++;
            }
        }

        return added;
    }

    /// <summary>
    /// Each point is compared with the last kept point, so a run of nearly identical points
    /// collapses to its first point.
    /// </summary>
    private static List<Point2D> SimplifyConsecutiveDuplicates(List<Point2D> points)
    {
        if (points.Count <= 1)
        {
            return points;
        }

        var result = new List<Point2D> { points[0] };
        for (var i = 1; i < points.Count; i++)
        {
            if ((points[i] - result[result.Count - 1]).Length < NearZeroMeshNormalLengthFeet)
            {
                continue;
            }

            result.Add(points[i]);
        }

        return result;
    }

    private static Point2D Lerp(Point2D start, Point2D end, double t)
        => new Point2D(
            start.X + ((end.X - start.X) * t),
            start.Y + ((end.Y - start.Y) * t));

    private static Point2D Midpoint(Point2D a, Point2D b)
        => new Point2D((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    /// <summary>
    /// RawPoint values are already in millimetres. The XYZ overload below converts from internal
    /// length.
    /// </summary>
    private static Point2D ToPoint2D(RawPoint point) => new Point2D(point.X, point.Y);

    private static Point2D ToPoint2D(XYZ point) => new Point2D(
        RevitUnitConverter.ToMm(point.X),
        RevitUnitConverter.ToMm(point.Y));

    /// <summary>
    /// Mirrors the lining lookup: the thickness of the first hosted DuctInsulation above zero, or
    /// null.
    /// </summary>
    private static double? TryGetHostInsulationThicknessMm(Document doc, ElementId hostId)
    {
        ICollection<ElementId> insulationIds;
        try
        {
            insulationIds = InsulationLiningBase.GetInsulationIds(doc, hostId);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }

        foreach (var member in insulationIds)
        {
            if (doc.GetElement(member) is not DuctInsulation insulation)
            {
                continue;
            }

            var thicknessMm = RevitUnitConverter.ToMm(insulation.Thickness);
            if (thicknessMm > 0)
            {
                return thicknessMm;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads two built-in parameters referenced by raw numeric id, the first taking precedence.
    /// Each must have Double storage and a positive value. The result is half of that value in
    /// millimetres, or 0, which makes the caller draw nothing.
    /// </summary>
    private static double GetDuctHalfWidthMm(Duct duct)
    {
        var primary = duct.get_Parameter((BuiltInParameter)(-1114101));
        if (primary != null && primary.StorageType == StorageType.Double)
        {
            var primaryMm = RevitUnitConverter.ToMm(primary.AsDouble());
            if (primaryMm > 0)
            {
                return primaryMm / 2;
            }
        }

        var fallback = duct.get_Parameter((BuiltInParameter)(-1114103));
        if (fallback != null && fallback.StorageType == StorageType.Double)
        {
            var fallbackMm = RevitUnitConverter.ToMm(fallback.AsDouble());
            if (fallbackMm > 0)
            {
                return fallbackMm / 2;
            }
        }

        return 0;
    }

    /// <summary>
    /// Dimension names are matched case-insensitively. "Width" is tried before "Diameter", and 0
    /// means neither is positive.
    /// </summary>
    private static double GetFabricationHalfWidthMm(FabricationPart part)
    {
        var dimensions = ReadFabricationDimensionsByNameMm(part);
        if (dimensions.TryGetValue("Width", out var widthMm) && widthMm > 0)
        {
            return widthMm / 2;
        }

        if (dimensions.TryGetValue("Diameter", out var diameterMm) && diameterMm > 0)
        {
            return diameterMm / 2;
        }

        return 0;
    }

    /// <summary>
    /// Skips unnamed and non-positive dimensions. A later dimension with the same name overwrites
    /// an earlier one. An InvalidOperationException returns whatever was read before it.
    /// </summary>
    private static Dictionary<string, double> ReadFabricationDimensionsByNameMm(FabricationPart part)
    {
        var dimensions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var definitions = part.GetDimensions();
            if (definitions == null)
            {
                return dimensions;
            }

            foreach (var definition in definitions)
            {
                if (string.IsNullOrWhiteSpace(definition.Name))
                {
                    continue;
                }

                var value = part.GetDimensionValue(definition);
                if (value <= 0)
                {
                    continue;
                }

                dimensions[definition.Name] = RevitUnitConverter.ToMm(value);
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return dimensions;
        }

        return dimensions;
    }

    // Emits the two side lines of a straight run, shifted by offsetMm to either side of the axis.
    private void EmitOffsetLines(XYZ start, XYZ end, XYZ perp, double offsetMm, HashSet<SegmentKey> lines)
    {
        // The points are still XYZ in internal units, so the offset is converted back from
        // millimetres before shifting. For example, 175 mm becomes about 0.574 feet.
        var shift = perp * RevitUnitConverter.ToInternalLength(offsetMm);
        AddSegment(RevitUnitConverter.ToMmPoint(start + shift), RevitUnitConverter.ToMmPoint(end + shift), lines);
        AddSegment(RevitUnitConverter.ToMmPoint(start - shift), RevitUnitConverter.ToMmPoint(end - shift), lines);
    }

    /// <summary>
    /// Every segment added this way gets a fixed 1 mm thickness. The squared-length test here runs
    /// on millimetre coordinates.
    /// </summary>
    private void AddSegment(RawPoint start, RawPoint end, HashSet<SegmentKey> lines)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if (dx * dx + dy * dy < NearZeroPlanSegmentLengthSqFeet)
        {
            return;
        }

        lines.Add(new SegmentKey(new RawLineSegment(start, end, 1d)));
    }

    /// <summary>
    /// Raises thin segments to at least 1 mm. For example, the 0.1 mm arc lines merged here come
    /// out as 1 mm.
    /// </summary>
    private void AddExistingSegment(RawLineSegment segment, HashSet<SegmentKey> lines)
    {
        var thicknessMm = Math.Max(segment.ThicknessMm, MinThicknessMm);
        lines.Add(new SegmentKey(new RawLineSegment(segment.Start, segment.End, thicknessMm)));
    }

    /// <summary>
    /// Duplicates were already removed by the set. This only unwraps the segments, in the set's
    /// enumeration order, which is not guaranteed to match insertion order.
    /// </summary>
    private IReadOnlyList<RawLineSegment> Deduplicate(HashSet<SegmentKey> lines)
    {
        var result = new List<RawLineSegment>(lines.Count);
        foreach (var key in lines)
        {
            result.Add(key.Segment);
        }

        return result;
    }

    /// <summary>
    /// The position is in millimetres, the direction is a unit plan vector, and the width is the
    /// effective width from GetConnectorEffectiveWidthMm.
    /// </summary>
    private readonly record struct PlanConnector(
        Point2D Position,
        Vector2D Direction,
        double WidthMm);

    /// <summary>
    /// SegmentIndex is -1 when the best score exceeds the threshold. The score and threshold are
    /// kept for diagnostics.
    /// </summary>
    private readonly record struct ConnectorCapMatchResult(
        int SegmentIndex,
        double Score,
        double AcceptanceThreshold);

    private readonly record struct GraphEdge(int NextNode, double Length);

    private readonly record struct SegmentEndpointPair(int StartNode, int EndNode);

    /// <summary>
    /// Left and Right only name the first and second path of a pairing, not sides in plan. Score is
    /// the balanced length score used for selection.
    /// </summary>
    private readonly record struct BoundaryPathPair(
        IReadOnlyList<Point2D> LeftPoints,
        IReadOnlyList<Point2D> RightPoints,
        double LeftLength,
        double RightLength,
        double Score);

    /// <summary>
    /// The direction is the unit vector of the source segment. Offsetting does not change it, and
    /// it is used to intersect neighbours.
    /// </summary>
    private readonly record struct OffsetSegment2D(
        Point2D StartPoint,
        Point2D EndPoint,
        Vector2D Direction);

    /// <summary>
    /// SegmentEndpoints is indexed like the boundary list, so cap indices map straight to their
    /// node ids.
    /// </summary>
    private readonly record struct PlanLineGraph(
        IReadOnlyList<Point2D> Nodes,
        IReadOnlyList<List<GraphEdge>> Adjacency,
        IReadOnlyList<SegmentEndpointPair> SegmentEndpoints);

    private readonly record struct MiteredElbowBuildDiagnostics(
        int BoundaryLineCount,
        int ConnectorCount,
        int StartCapIndex,
        int EndCapIndex,
        int OuterSegmentCount,
        int InnerSegmentCount,
        double StartCapScore,
        double EndCapScore,
        double CapScoreThreshold,
        string FailureReason)
    {
        /// <summary>
        /// Failures carry zero segment counts. Index and score fields left unknown default to -1
        /// and NaN.
        /// </summary>
        public static MiteredElbowBuildDiagnostics Failed(
            int boundaryLineCount,
            int connectorCount,
            string failureReason,
            int startCapIndex = -1,
            int endCapIndex = -1,
            double startCapScore = double.NaN,
            double endCapScore = double.NaN,
            double capScoreThreshold = double.NaN)
            => new(boundaryLineCount, connectorCount, startCapIndex, endCapIndex, 0, 0, startCapScore, endCapScore, capScoreThreshold, failureReason);

        public static MiteredElbowBuildDiagnostics Succeeded(
            int boundaryLineCount,
            int connectorCount,
            int startCapIndex,
            int endCapIndex,
            int outerSegmentCount,
            int innerSegmentCount,
            double startCapScore,
            double endCapScore,
            double capScoreThreshold)
            => new(boundaryLineCount, connectorCount, startCapIndex, endCapIndex, outerSegmentCount, innerSegmentCount, startCapScore, endCapScore, capScoreThreshold, string.Empty);
    }

    /// <summary>
    /// Rounds each internal-unit coordinate to a 1e-6 grid. Corners produced by different triangles
    /// then compare equal even with floating-point noise.
    /// </summary>
    private readonly record struct MeshPointKey(long X, long Y, long Z) : IComparable<MeshPointKey>
    {
        // Gridding at 1e-6 keeps coincident mesh corners hashable despite floating-point noise.
        private const double GridScale = 1000000.0;

        public static MeshPointKey Create(XYZ point) => new(
            (long)Math.Round(point.X * GridScale),
            (long)Math.Round(point.Y * GridScale),
            (long)Math.Round(point.Z * GridScale));

        /// <summary>
        /// Compares X, then Y, then Z lexicographically. AddFabricationMeshEdge only needs a
        /// consistent order to put edge endpoints in a canonical sequence.
        /// </summary>
        public int CompareTo(MeshPointKey other)
        {
            var xComparison = X.CompareTo(other.X);
            if (xComparison != 0)
            {
                return xComparison;
            }

            var yComparison = Y.CompareTo(other.Y);
            return yComparison != 0 ? yComparison : Z.CompareTo(other.Z);
        }
    }

    /// <summary>
    /// Stores the already ordered endpoint keys, so equality and hashing treat A→B and B→A as one
    /// edge.
    /// </summary>
    private readonly record struct MeshEdgeKey(long StartX, long StartY, long StartZ, long EndX, long EndY, long EndZ)
    {
        public MeshEdgeKey(MeshPointKey start, MeshPointKey end)
            : this(start.X, start.Y, start.Z, end.X, end.Y, end.Z)
        {
        }
    }

    /// <summary>
    /// Holds the first triangle's unrounded endpoints, one normal per triangle that uses the edge,
    /// and how many triangles used it, starting at 1.
    /// </summary>
    private sealed class MeshEdgeAccumulator
    {
        public MeshEdgeAccumulator(XYZ start, XYZ end, XYZ faceNormal)
        {
            Start = start;
            End = end;
            FaceNormals.Add(faceNormal);
        }

        public XYZ Start { get; }

        public XYZ End { get; }

        public List<XYZ> FaceNormals { get; } = new List<XYZ>();

        public int TriangleUseCount { get; set; } = 1;
    }

    /// <summary>
    /// Equality ignores Z and thickness. Coordinates are rounded to a 1e-5 grid in millimetres, so
    /// segments at different heights with the same plan footprint merge into the first one added.
    /// </summary>
    private readonly struct SegmentKey : IEquatable<SegmentKey>
    {
        public readonly RawLineSegment Segment;
        private readonly long _startKeyX;
        private readonly long _startKeyY;
        private readonly long _endKeyX;
        private readonly long _endKeyY;

        public SegmentKey(RawLineSegment segment)
        {
            Segment = segment;

            // For example, 12.3456789 mm becomes 1234568, so points closer than about 0.00001 mm
            // may fall into the same key.
            var x0 = (long)Math.Round(segment.Start.X * 100000);
            var y0 = (long)Math.Round(segment.Start.Y * 100000);
            var x1 = (long)Math.Round(segment.End.X * 100000);
            var y1 = (long)Math.Round(segment.End.Y * 100000);

            // Normalize endpoint ordering so the same line resolved from two directions
            // collapses to one entry in the hashset.
            if (x0 < x1 || (x0 == x1 && y0 <= y1))
            {
                _startKeyX = x0;
                _startKeyY = y0;
                _endKeyX = x1;
                _endKeyY = y1;
            }
            else
            {
                _startKeyX = x1;
                _startKeyY = y1;
                _endKeyX = x0;
                _endKeyY = y0;
            }
        }

        public bool Equals(SegmentKey other)
        {
            return _startKeyX == other._startKeyX
                && _startKeyY == other._startKeyY
                && _endKeyX == other._endKeyX
                && _endKeyY == other._endKeyY;
        }

        public override bool Equals(object obj)
        {
            return obj is SegmentKey other && Equals(other);
        }

        /// <summary>
        /// Combines the same four normalised values used by Equals, so keys that compare equal
        /// always hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(_startKeyX, _startKeyY, _endKeyX, _endKeyY);
        }
    }
}
