using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Converts normalized runtime collision elements into placement geometry.
/// </summary>
public static class CollisionGeometryBuilder
{
    /// <summary>
    /// Output keeps input order but can be shorter, because elements without an envelope are
    /// dropped. Empty input yields an empty list.
    /// </summary>
    public static IReadOnlyList<ElementPlacementGeometry> BuildAll(
        IReadOnlyList<RawCollisionElement> elements,
        IReadOnlyCollection<ElementKey>? nonBlockingElementIds = null)
    {
        var results = new List<ElementPlacementGeometry>(elements.Count);
        // The set is only built when ids are given. A null set makes every element blocking.
        // Duplicate ids collapse.
        var nonBlocking = nonBlockingElementIds is { Count: > 0 }
            ? new HashSet<ElementKey>(nonBlockingElementIds)
            : null;

        foreach (var element in elements)
        {
            var geometry = Build(element, nonBlocking);
            if (geometry is not null)
                results.Add(geometry);
        }

        return results;
    }

    private static ElementPlacementGeometry? Build(RawCollisionElement element, HashSet<ElementKey>? nonBlocking)
    {
        var footprint = ResolveFootprint(element);
        var footprintObbs = footprint.PrimaryObbs;
        var footprintPolygons = footprint.PrimaryPolygons;

        // Envelope priority is footprint OBBs, then footprint polygons, then a start→end OBB, then
        // the raw bounding box.
        var envelopeAabb = ResolveEnvelope(element, footprintObbs, footprintPolygons);
        var aabb = envelopeAabb.EnvelopeAabb;
        var envelopeObb = envelopeAabb.EnvelopeObb;

        // An element with no resolvable envelope is left out of the results entirely.
        if (aabb is null)
            return null;

        // The center is the envelope AABB's center, also for multi-OBB and polygon footprints.
        var center = aabb.Value.Center;
        var placementSemantics = ElementPlacementSemanticsResolver.Resolve(element.Group, element.InstanceName);
        var localFrame = ResolveLocalFrame(aabb.Value, envelopeObb);

        // The family name, visible lines, connectors, bend and run id are not filled by this
        // builder.
        return new ElementPlacementGeometry(
            ElementId: element.ElementId,
            ElementGroup: element.Group,
            InstanceName: element.InstanceName,
            FamilyName: string.Empty,
            Center: center,
            Rotation: localFrame.RotationRadians,
            BoundingBox: aabb.Value,
            OrientedBox: envelopeObb,
            PrimaryAxis: localFrame.AxisX,
            PrimaryExtent: localFrame.ExtentX,
            SecondaryExtent: localFrame.ExtentY,
            FootprintOBBs: footprintObbs!,
            FootprintPolygons: footprintPolygons!,
            VisibleLines: Array.Empty<ElementCollisionLine>(),
            Connectors: Array.Empty<ConnectorInfo>(),
            Semantics: placementSemantics,
            Bend: null,
            RunId: null,
            InsulationThicknessMm: element.InsulationThickness
            )
        {
            VisibleGraphics = SymbolicPlanGraphics.From(element.SymbolicGraphics),
            IsNonBlocking = nonBlocking?.Contains(element.ElementId) ?? false,
        };
    }

    /// <summary>
    /// Resolves the primary footprint strategy: OBB, polygon, elbow centerline strip,
    /// or flex-duct multi-segment OBBs.
    /// </summary>
    private static (
        IReadOnlyList<OBB>? PrimaryObbs,
        IReadOnlyList<Point2D[]>? PrimaryPolygons) ResolveFootprint(
        RawCollisionElement element)
    {
        // The unfiltered connector list is captured before the elbow selector may replace
        // element.Connectors. The radius strip builder later receives the selected pair as its two
        // ends and this full list as extra context.
        var sourceConnectors = element.Connectors;

        // --- Elbows with more than two connectors: let the selector pick the bend's connectors ---
        if (element.Group is ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting
            && ResolveElbowBehavior(element) is
                InstanceGeometryBehavior.DuctFittingElbowRadius
                or InstanceGeometryBehavior.DuctFittingElbowMitered
            && element.Connectors is { Count: > 2 } allConnectors)
        {
            var selected = ElbowConnectorSelector.Select(
                allConnectors,
                c => new Point3D(c.Origin.X, c.Origin.Y, c.Origin.Z),
                c => c.Direction is { } direction ? new Point3D(direction.X, direction.Y, direction.Z) : null);
            // If the selector returns null, more than two connectors remain. The mitered and
            // radius builders then return null because they require exactly two, and the fitting
            // falls through to its plan outline.
            if (selected is not null)
                element = element with { Connectors = selected };
        }

        // --- Flex-duct multi-segment OBBs when path points exist ------------
        if (element.Group == ElementGroup.FlexDuct && element.PathPoints is { Count: >= 2 })
        {
            var flexWidth = element.Diameter ?? element.Width ?? 0;
            return (BuildFlexDuctSegmentOBBs(element.PathPoints, flexWidth), null);
        }

        // --- Duct accessories whose footprint is the body between their connectors ---
        if (element.Group is ElementGroup.FabricationDuctAccessory or ElementGroup.DuctAccessory
            && DuctAccessoryTraits.FootprintIsConnectorPairBody(element.InstanceName))
        {
            // If no body can be built, the accessory falls through to its plan outline below.
            var accessoryBody = TryBuildPipeAccessoryBody(element);
            if (accessoryBody is not null)
                return ([accessoryBody.Value], null);
        }

        // --- Air terminals → OBB around the convex plan outline ---
        if (element.Group == ElementGroup.AirTerminal && element.PlanOutline is { Count: >= 3 } terminalOutline)
        {
            // Only X and Y are kept. The whole outline is reduced to one OBB.
            var terminalPolygon = terminalOutline.Select(p => new Point2D(p.X, p.Y)).ToArray();
            return ([OBB.FromConvexPolygon(terminalPolygon)], null);
        }

        // --- Duct accessories → plan outline polygon ---
        if (element.Group is ElementGroup.FabricationDuctAccessory or ElementGroup.DuctAccessory
            && element.PlanOutline is { Count: >= 3 } accessoryOutline)
        {
            return (null, [accessoryOutline.Select(p => new Point2D(p.X, p.Y)).ToArray()]);
        }

        // --- Mitered elbows → mitred outline polygon ---
        if (element.Group is ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting
            && ResolveElbowBehavior(element) == InstanceGeometryBehavior.DuctFittingElbowMitered)
        {
            // A failed mitered outline falls through to the generic fitting outline, because the
            // radius branch does not match mitered elbows.
            var miteredOutline = TryBuildMiteredOutline(element);
            if (miteredOutline is not null)
                return (null, [miteredOutline]);
        }

        // --- Radius elbows → connector strip ---
        if (element.Group is ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting
            && ResolveElbowBehavior(element) is InstanceGeometryBehavior.DuctFittingElbowRadius)
        {
            var elbowFootprintObbs = TryBuildElbowFootprint(element, sourceConnectors);
            if (elbowFootprintObbs is { Count: > 0 })
                return (elbowFootprintObbs, null);
        }

        // --- Other fittings → plan outline polygon ---
        if (element.Group is ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting
            && element.PlanOutline is { Count: >= 3 } fittingOutline)
        {
            return (null, [fittingOutline.Select(p => new Point2D(p.X, p.Y)).ToArray()]);
        }

        // --- Ducts without start/end points → plan outline polygon ---
        if (element.Group == ElementGroup.Duct
            && element.StartPoint is null
            && element.EndPoint is null
            && element.PlanOutline is { Count: >= 3 } ductOutline)
        {
            return (null, [ductOutline.Select(p => new Point2D(p.X, p.Y)).ToArray()]);
        }

        // --- Mechanical equipment (except sensors) → plan outline polygon ---
        if (element.Group == ElementGroup.MechanicalEquipment
            && element.InstanceName != "Sensor"
            && element.PlanOutline is { Count: >= 3 } equipmentOutline)
        {
            return (null, [equipmentOutline.Select(p => new Point2D(p.X, p.Y)).ToArray()]);
        }

        // --- GenericModel with both points AND explicit width → OBB chain ------------
        if (element.Group == ElementGroup.GenericModel
            && element.PathPoints is { Count: >= 2 })
        {
            // Unlike flex ducts, Height is also a fallback here. A width of zero falls through to
            // the outline.
            var itemWidth = element.Diameter ?? element.Width ?? element.Height ?? 0;
            if (itemWidth > 0)
            {
                var obbs = BuildFlexDuctSegmentOBBs(element.PathPoints, itemWidth);
                if (obbs.Count > 0)
                    return (obbs, null);
            }
        }

        // --- GenericModel → plan outline polygon ---------------
        if (element.Group == ElementGroup.GenericModel)
        {
            if (element.PlanOutline is { Count: >= 3 } go)
                return (null, [go.Select(p => new Point2D(p.X, p.Y)).ToArray()]);
        }

        // --- Pipe accessories: body OBB built from connectors and plan outline ---
        if (element.Group == ElementGroup.PipeAccessory)
        {
            var body = TryBuildPipeAccessoryBody(element);
            if (body is not null)
                return ([body.Value], null);
        }

        // With no footprint, the envelope is taken from the linear OBB or the bounding box.
        return (null, null);
    }

    /// <summary>
    /// Resolves the axis-aligned envelope and, for linear elements, the oriented envelope.
    /// </summary>
    private static (
        Rect2D? EnvelopeAabb,
        OBB? EnvelopeObb) ResolveEnvelope(RawCollisionElement element,
        IReadOnlyList<OBB>? footprintObbs,
        IReadOnlyList<Point2D[]>? footprintPolygons)
    {
        // A non-null OBB list wins even when it is empty. UnionAABB then returns null and the
        // element is dropped rather than falling back to the bounding box. This happens, for
        // example, when every flex-duct segment is shorter than 0.001.
        if (footprintObbs is not null)
            return (UnionAABB(footprintObbs), null);

        if (footprintPolygons is not null)
            return (UnionPolygonAABB(footprintPolygons), null);

        var linearObb = TryBuildLinearOBB(element);
        return linearObb is not null
            ? (linearObb.Value.ToAABB(), linearObb)
            : (ToRect2D(element.BoundingBox), null);
    }

    /// <summary>
    /// Computes local-frame axes, extents, and rotation from the AABB and optional oriented envelope.
    /// </summary>
    private static (
        Vector2D AxisX,
        double ExtentX,
        double ExtentY,
        double RotationRadians) ResolveLocalFrame(Rect2D aabb, OBB? envelopeObb)
    {
        if (envelopeObb is { } obb)
        {
            // Atan2 gives the rotation of the oriented envelope's X axis in radians, within (-π,
            // π].
            return (obb.AxisX, obb.ExtentX, obb.ExtentY, System.Math.Atan2(obb.AxisX.Y, obb.AxisX.X));
        }

        // A square box counts as horizontal. Rotation stays 0 even when the axis is vertical.
        // Example: a 200×400 box gives AxisX (0,1), ExtentX 200, ExtentY 100.
        var isHorizontal = aabb.Width >= aabb.Height;
        var axisX = isHorizontal ? new Vector2D(1, 0) : new Vector2D(0, 1);
        var extentX = (isHorizontal ? aabb.Width : aabb.Height) / 2.0;
        var extentY = (isHorizontal ? aabb.Height : aabb.Width) / 2.0;
        return (axisX, extentX, extentY, 0);
    }

    /// <summary>Resolves the elbow connector behavior for a raw collision element.</summary>
    private static InstanceGeometryBehavior? ResolveElbowBehavior(RawCollisionElement element)
    {
        // Any behavior other than the two elbow kinds maps to null, so callers only compare
        // against those two.
        var definition = InstanceBehaviorRegistry.GetDefinition(element.Group, element.InstanceName);
        return definition?.GeometryBehavior is InstanceGeometryBehavior.DuctFittingElbowRadius
            or InstanceGeometryBehavior.DuctFittingElbowMitered
            ? definition.GeometryBehavior
            : null;
    }

    /// <summary>Builds a mitred polygon for two-connector elbow elements, or null if unavailable.</summary>
    private static Point2D[]? TryBuildMiteredOutline(RawCollisionElement element)
    {
        var connectors = element.Connectors;
        // Exactly two connectors are required. Any other count yields null.
        if (connectors is not { Count: 2 })
            return null;

        var originA = new Point2D(connectors[0].Origin.X, connectors[0].Origin.Y);
        var originB = new Point2D(connectors[1].Origin.X, connectors[1].Origin.Y);
        var dirA = TryGetConnectorPlanDirection(connectors[0]);
        var dirB = TryGetConnectorPlanDirection(connectors[1]);

        return MiteredElbowOutlineBuilder.Build(
            originA, dirA, ResolveConnectorCoverWidth(connectors[0], element.BoundingBox),
            originB, dirB, ResolveConnectorCoverWidth(connectors[1], element.BoundingBox));
    }

    /// <summary>Builds elbow radius footprint OBBs from two connectors, or null on failure.</summary>
    private static IReadOnlyList<OBB>? TryBuildElbowFootprint(
        RawCollisionElement element,
        IReadOnlyList<RawConnector>? sourceConnectors)
    {
        var connectors = element.Connectors;
        if (connectors is not { Count: 2 })
            return null;

        var connectorA = connectors[0];
        var connectorB = connectors[1];
        // The larger end width is used so a reducing elbow covers its bigger connector. Example:
        // 300 and 200 give 300.
        var cpWidth = System.Math.Max(
            ResolveConnectorCoverWidth(connectorA, element.BoundingBox),
            ResolveConnectorCoverWidth(connectorB, element.BoundingBox));
        // A zero width means no strip can be built, so the caller falls back to the outline.
        if (cpWidth <= 0)
            return null;

        var originA = new Point2D(connectorA.Origin.X, connectorA.Origin.Y);
        var originB = new Point2D(connectorB.Origin.X, connectorB.Origin.Y);

        var strip = ElementGeometryBuilder.TryBuildElbowStripFromConnectors(
            originA, TryGetConnectorPlanDirection(connectorA),
            originB, TryGetConnectorPlanDirection(connectorB),
            cpWidth,
            element.TopExtensionMm, element.BottomExtensionMm,
            sourceConnectors is not null
                ? sourceConnectors.Select(c => (new Point2D(c.Origin.X, c.Origin.Y), TryGetConnectorPlanDirection(c))).ToArray()
                : null,
            MapPlanLines(element.PlanLines),
            element.CenterlineRadiusMm);

        return strip;
    }

    /// <summary>Builds a single body OBB for an accessory from its connectors, plan outline and bounding box.</summary>
    private static OBB? TryBuildPipeAccessoryBody(RawCollisionElement element)
    {
        var connectors = element.Connectors;
        // Without connectors no body is built, and the element falls through to later rules.
        if (connectors is not { Count: > 0 })
            return null;

        var covers = new List<PipeAccessoryBodyBuilder.ConnectorCover>(connectors.Count);
        foreach (var connector in connectors)
        {
            covers.Add(new PipeAccessoryBodyBuilder.ConnectorCover(
                new Point2D(connector.Origin.X, connector.Origin.Y),
                TryGetConnectorPlanDirection(connector),
                ResolveConnectorCoverWidth(connector, element.BoundingBox)));
        }

        var polygon = element.PlanOutline is { Count: >= 3 } outline
            ? outline.Select(point => new Point2D(point.X, point.Y)).ToArray()
            : null;

        return PipeAccessoryBodyBuilder.BuildBody(
            covers,
            polygon,
            ToRect2D(element.BoundingBox));
    }

    /// <summary>
    /// Builds an oriented envelope along the element's start→end line using its cross-section size.
    /// Returns null if the line or the size is missing or degenerate.
    /// </summary>
    private static OBB? TryBuildLinearOBB(RawCollisionElement element)
    {
        if (element.StartPoint is null || element.EndPoint is null) return null;
        var start = new Point2D(element.StartPoint.X, element.StartPoint.Y);
        var end = new Point2D(element.EndPoint.X, element.EndPoint.Y);

        // Diameter takes precedence over width, then height.
        var width = element.Diameter ?? element.Width ?? element.Height ?? 0;
        if (width <= 0) return null;

        Vector2D dir = end - start;
        // The 0.001 threshold is in the same units as the points. Shorter lines get no oriented
        // envelope.
        if (dir.Length < 0.001) return null;

        return OBB.FromLineAndWidth(start, end, width);
    }

    /// <summary>
    /// Resolves the plan width used for connector cover footprint OBBs.
    /// Prefers connector diameter, then connector width/height, then the smaller bounding-box extent.
    /// </summary>
    private static double ResolveConnectorCoverWidth(RawConnector connector, RawBoundingBox? boundingBox)
    {
        // A zero or negative diameter is ignored and the next source is tried.
        if (connector.Diameter is > 0)
        {
            return connector.Diameter.Value;
        }

        // Once either size is set, the bounding box is not consulted, even if the result is 0.
        if (connector.Width is not null || connector.Height is not null)
        {
            return System.Math.Max(connector.Width ?? 0, connector.Height ?? 0);
        }

        if (boundingBox is not null)
        {
            // The smaller plan extent is used. Example: a 600×250 box gives 250.
            return System.Math.Min(
                boundingBox.Max.X - boundingBox.Min.X,
                boundingBox.Max.Y - boundingBox.Min.Y);
        }

        return 0;
    }

    /// <summary>
    /// Builds per-segment OBBs from flex duct path points — one OBB per segment,
    /// each with exact width. Prevents diagonal segments from "cutting" across corners.
    /// </summary>
    private static IReadOnlyList<OBB> BuildFlexDuctSegmentOBBs(
        IReadOnlyList<RawPoint> pathPoints, double crossSection)
    {
        // Callers pass at least two points. With an empty list the capacity would be -1 and the
        // constructor would throw.
        var obbs = new List<OBB>(pathPoints.Count - 1);
        for (var i = 0; i < pathPoints.Count - 1; i++)
        {
            var p1 = new Point2D(pathPoints[i].X, pathPoints[i].Y);
            var p2 = new Point2D(pathPoints[i + 1].X, pathPoints[i + 1].Y);
            // Coincident points are skipped so no zero-length OBB is created. The result can
            // therefore be empty.
            if ((p2 - p1).Length < 0.001)
                continue;
            obbs.Add(OBB.FromLineAndWidth(p1, p2, crossSection));
        }

        return obbs;
    }

    /// <summary>
    /// Unions the AABBs of all supplied OBB footprints into one oriented-free rect.
    /// Used only as a representation of the overall envelope.
    /// </summary>
    private static Rect2D? UnionAABB(IReadOnlyList<OBB> obbs)
    {
        // An empty list gives no rect, which makes the element skipped.
        if (obbs.Count == 0)
            return null;

        var first = obbs[0].ToAABB();
        var minX = first.MinX;
        var minY = first.MinY;
        var maxX = first.MaxX;
        var maxY = first.MaxY;

        for (var i = 1; i < obbs.Count; i++)
        {
            var b = obbs[i].ToAABB();
            if (b.MinX < minX) minX = b.MinX;
            if (b.MinY < minY) minY = b.MinY;
            if (b.MaxX > maxX) maxX = b.MaxX;
            if (b.MaxY > maxY) maxY = b.MaxY;
        }

        return new Rect2D(minX, minY, maxX, maxY);
    }

    /// <summary>Converts a RawBoundingBox pair of RawPoint corners to a Rect2D.</summary>
    private static Rect2D? ToRect2D(RawBoundingBox? boundingBox)
    {
        if (boundingBox is null)
        {
            return null;
        }

        return Rect2D.FromPoints(
            new Point2D(boundingBox.Min.X, boundingBox.Min.Y),
            new Point2D(boundingBox.Max.X, boundingBox.Max.Y));
    }

    /// <summary>Resolves a 2-D plan-view direction from a raw connector, or null if absent/degenerate.</summary>
    private static Vector2D? TryGetConnectorPlanDirection(RawConnector connector)
    {
        if (connector.Direction == null)
        {
            return null;
        }

        var direction = new Vector2D(connector.Direction.X, connector.Direction.Y);
        // Near-zero directions return null so Normalize never divides by about zero.
        return direction.Length < 1e-9 ? null : direction.Normalize();
    }

    /// <summary>
    /// Unions the AABBs of a collection of vertex arrays and returns the combined rect.
    /// Returns null when polygons are absent or contain no valid coordinates.
    /// </summary>
    private static Rect2D? UnionPolygonAABB(IReadOnlyList<Point2D[]> polygons)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        foreach (var polygon in polygons)
        {
            foreach (var point in polygon)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }
        }

        // If no point was seen, minX is still infinite and null is returned.
        return !double.IsInfinity(minX) ? new Rect2D(minX, minY, maxX, maxY) : null;
    }

    /// <summary>
    /// Converts the exporter's flat <see cref="RawLineSegment"/> records into plan-view
    /// <see cref="PlanLine2D"/> segments consumed by the elbow strip builder.
    /// Returns null when segments is absent or empty so callers can pass it through uniformly.
    /// </summary>
    private static IReadOnlyList<PlanLine2D>? MapPlanLines(IReadOnlyList<RawLineSegment>? rawLines)
    {
        // Null and empty inputs both map to null.
        if (rawLines is not { Count: > 0 })
        {
            return null;
        }

        var lines = new List<PlanLine2D>(rawLines.Count);
        foreach (var raw in rawLines)
        {
            lines.Add(new PlanLine2D(
                new Point2D(raw.Start.X, raw.Start.Y),
                new Point2D(raw.End.X, raw.End.Y),
                raw.ThicknessMm));
        }

        return lines;
    }
}
