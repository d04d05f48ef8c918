/*
 * Builds the plan placement geometry for one normalized element: bounding box, orientation frame,
 * connectors, footprint shapes, visible interior lines, elbow bend data and per-type attachment
 * values. Build is the entry point and resolves these in order: first the bounding box (no box
 * means no result), then the frame, then elbow connector selection and plan-oblique elbow
 * detection. An oblique elbow changes how the frame, connectors, footprint and bend are derived.
 * Footprints are chosen per element type, and radius elbows are drawn as a strip of boxes sampled
 * along a solved arc. The only instance state is the set of non-blocking ids fixed at
 * construction; every other member is static.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Transforms <see cref="NormalizedElement"/> into plan <see cref="ElementPlacementGeometry"/>.
/// </summary>
public sealed class ElementGeometryBuilder
{
    /// <summary>
    /// Element ids whose built geometry gets IsNonBlocking set to true; read only in Build.
    /// </summary>
    private readonly HashSet<ElementKey> _nonBlockingElementIds;

    /// <summary>
    /// Null or empty input leaves an empty set, so no element is marked non-blocking. A non-empty
    /// collection is copied into a new HashSet, so duplicate keys collapse and later changes to the
    /// caller's collection have no effect.
    /// </summary>
    public ElementGeometryBuilder(IReadOnlyCollection<ElementKey>? nonBlockingElementIds = null)
    {
        _nonBlockingElementIds = nonBlockingElementIds is { Count: > 0 }
            ? new HashSet<ElementKey>(nonBlockingElementIds)
            : [];
    }

    /// <summary>
    /// Lengths are in millimetres. Arc sampling uses one chord per 20 mm of arc length, clamped to
    /// 2 to 50 chords. Example: radius 300 and sweep π/2 give an arc of about 471.2 mm, and 471.2 /
    /// 20 = 23.56 rounds up to 24 chords.
    /// </summary>
    private static class Constants
    {
        /// <summary>
        /// Minimum straight-section length, between a connector and its arc tangent point, for that
        /// section to get its own box.
        /// </summary>
        internal const double Epsilon = 0.001;
        /// <summary>
        /// Vectors shorter than this are treated as having no direction.
        /// </summary>
        internal const double EpsilonTiny = 1e-6;
        internal const double SamplingIntervalMm = 20.0;
        internal const int MinSampleCount = 2;
        internal const int MaxSampleCount = 50;
    }

    /// <summary>
    /// Returns null only when no bounding box can be resolved, meaning no AABB, no OBB and no
    /// usable path. Every other step has a fallback.
    /// </summary>
    public ElementPlacementGeometry? Build(NormalizedElement element)
    {
        var boundingBoxResolution = ResolveBoundingBox(element);
        if (boundingBoxResolution == null)
            return null;

        // Air terminals put an explicit axis vector ahead of their OBB. Other elements use the OBB
        // axis first.
        var frame = element is NormalizedAirTerminal
            ? ResolveAirTerminalFrame(element.Geometry, boundingBoxResolution.BoundingBox)
            : ResolveFrame(element.Geometry, boundingBoxResolution.BoundingBox);

        var placementSemantics = ElementPlacementSemanticsResolver.Resolve(element.Group, element.InstanceName);
        IReadOnlyList<NormalizedConnector>? elbowConnectors = null;
        // Elbow connectors are picked only for duct fittings whose registry behavior is a radius
        // or mitered elbow, and only when the selector returns a result. Otherwise the value stays
        // null and later steps use the fitting's full connector list.
        if (element is NormalizedDuctFitting directFitting
            && ResolveGeometryBehavior(directFitting) is InstanceGeometryBehavior.DuctFittingElbowRadius
               or InstanceGeometryBehavior.DuctFittingElbowMitered
            && ElbowConnectorSelector.Select(
                directFitting.Connectors,
                static connector => connector.Origin,
                static connector => connector.Direction) is { } selected)
        {
            elbowConnectors = selected;
        }

        // True only for a two-connector elbow where exactly the view classifier's one-arm-in-plane
        // case holds. The frame is then rebuilt along the plan direction of that visible arm.
        var planObliqueResolved = TryResolvePlanObliqueElbow(elbowConnectors, out var planObliqueConnector, out var planObliqueAxis);
        if (planObliqueResolved)
            frame = ResolveFrameAlongAxis(element.Geometry, boundingBoxResolution.BoundingBox, planObliqueAxis);

        // For an oblique elbow only the visible connector is resolved, so at most one
        // ConnectorInfo results. Otherwise the elbow selection is passed on, and ResolveConnectors
        // falls back to the fitting's own connectors when it is null.
        var connectorResolutionSource = planObliqueResolved
            ? new[] { planObliqueConnector! }
            : elbowConnectors;

        // For fittings, ResolveConnectors measures directions from the geometry midpoint. This
        // center is used below for visible-line classification.
        var connectorResolution = ResolveConnectors(element,
            connectorResolutionSource!);

        // The midpoint is replaced by the bounding box center so an oblique elbow sits on its
        // displayed box.
        if (planObliqueResolved)
            connectorResolution = connectorResolution with { Center = boundingBoxResolution.BoundingBox.Center };

        var visibleLines = ResolveVisibleLines(element, placementSemantics, connectorResolution.Center, frame);
        var visibleGraphics = element.Geometry.SymbolicGraphics;
        // Oblique elbows use their displayed plan outline or OBB, not the elbow strip or mitered
        // outline, because their arc is not seen in plan.
        var footprintResolution = planObliqueResolved
            ? ResolveDisplayedPlanFootprint(element.Geometry)
            : ResolveFootprint(element, elbowConnectors);

        // Only the radius-elbow footprint path caches a centerline. Mitered, transition and all
        // other footprints leave it null, so bend is non-null only for non-oblique radius elbows
        // whose arc was solved.
        var bend = planObliqueResolved
            ? null
            : ResolveBendGeometry(footprintResolution.CachedElbowCenterline);

        string? runId = null;
        // Only plain ducts carry a run id; every other type gets null.
        if (element is NormalizedDuct duct)
            runId = duct.Run.RunId;

        ElementGroup? flexStartConnectedTo = null;
        ElementGroup? flexEndConnectedTo = null;
        Vector2D? flexStartConnectorPlanAxis = null;
        Vector2D? flexEndConnectorPlanAxis = null;
        double? flexInsulationThickness = null;
        // Flex duct attachment data is copied through unchanged. For other types these five values
        // stay null.
        if (element is NormalizedFlexDuct flexAttachment)
        {
            flexStartConnectedTo = flexAttachment.StartConnectedTo;
            flexEndConnectedTo = flexAttachment.EndConnectedTo;
            flexStartConnectorPlanAxis = flexAttachment.StartConnectorPlanAxis;
            flexEndConnectorPlanAxis = flexAttachment.EndConnectorPlanAxis;
            flexInsulationThickness = flexAttachment.InsulationThickness;
        }

        int? elbowTopExtensionConnectorIndex = null;
        int? elbowBottomExtensionConnectorIndex = null;
        // Needs exactly two resolved connectors. An oblique elbow has one, and connectors dropped
        // for lacking a direction can also lower the count, leaving both indices null.
        if (element is NormalizedDuctFitting elbowAttachment
            && connectorResolution.Connectors?.Count == 2)
        {
            (elbowTopExtensionConnectorIndex, elbowBottomExtensionConnectorIndex) = ResolveElbowExtensionConnectorIndices(
                elbowAttachment.TopExtensionMm,
                elbowAttachment.BottomExtensionMm,
                connectorResolution.Connectors,
                bend);
        }

        // Center comes from connector resolution (the midpoint, or the box center for oblique
        // elbows), not from the bounding box.
        return new ElementPlacementGeometry(
            element.ElementId,
            element.Group,
            element.InstanceName,
            element.FamilyName,
            connectorResolution.Center,
            frame.Rotation,
            boundingBoxResolution.BoundingBox,
            frame.OrientedBox,
            frame.PrimaryAxis,
            frame.PrimaryExtent,
            frame.SecondaryExtent,
            footprintResolution.FootprintObbs,
            footprintResolution.FootprintPolygons,
            visibleLines,
            connectorResolution.Connectors,
            placementSemantics,
            bend,
            runId,
            flexStartConnectedTo,
            flexEndConnectedTo,
            flexStartConnectorPlanAxis,
            flexEndConnectorPlanAxis,
            flexInsulationThickness,
            false,
            elbowTopExtensionConnectorIndex,
            elbowBottomExtensionConnectorIndex)
        {
            PrimaryAxisSource = frame.AxisSource,
            ShapeClassification = element.Geometry.ShapeClassification,
            TypeName = element.TypeName,
            VisibleGraphics = visibleGraphics,
            ConcaveOutline = footprintResolution.ConcaveOutline,
            InstanceFacingAxis = element.Geometry.FacingAxis2D,
            IsNonBlocking = _nonBlockingElementIds.Contains(element.ElementId),
            UsesObliqueElbowZones = planObliqueResolved
        };
    }

    /// <summary>
    /// Unions the corner rings of all boxes and keeps only the ring with the largest absolute area,
    /// so any smaller disjoint pieces of the union are dropped. Returns null for no boxes, or when
    /// the union yields no ring of at least three points with area above zero.
    /// </summary>
    private static IReadOnlyList<Point2D>? BuildOutlineFromObbs(IReadOnlyList<OBB> obbs)
    {
        if (obbs.Count == 0)
            return null;

        var rings = new List<IReadOnlyList<Point2D>>(obbs.Count);
        foreach (var obb in obbs)
            rings.Add(obb.GetCorners());

        IReadOnlyList<Point2D>? largestRing = null;
        double largestArea = 0;
        // Rings with fewer than three points cannot enclose area and are skipped.
        foreach (var ring in PolygonUnion2D.Union(rings))
        {
            if (ring.Count < 3)
                continue;
            var area = System.Math.Abs(SignedRingArea(ring));
            if (area > largestArea)
            {
                largestArea = area;
                largestRing = ring;
            }
        }

        return largestRing;
    }

    /// <summary>
    /// Shoelace formula; the sign follows winding order, positive for counter-clockwise. Example:
    /// (0,0),(1,0),(1,1),(0,1) gives cross terms 0, 1, 1, 0, whose sum of 2 halves to area 1.
    /// </summary>
    private static double SignedRingArea(IReadOnlyList<Point2D> ring)
    {
        double area = 0;
        for (var index = 0; index < ring.Count; index++)
        {
            var a = ring[index];
            // The modulo wraps the last vertex back to the first, closing the ring.
            var b = ring[(index + 1) % ring.Count];
            area += a.X * b.Y - b.X * a.Y;
        }

        return area * 0.5;
    }

    /// <summary>
    /// Priority order: stored AABB, then the axis-aligned box around the OBB, then a box around the
    /// path of a flex duct or duct accessory.
    /// </summary>
    private static BoundingBoxResolution? ResolveBoundingBox(NormalizedElement element)
    {
        var geometry = element.Geometry;
        if (geometry.AABB != null)
            return new BoundingBoxResolution(geometry.AABB.Value);

        if (geometry.OBB != null)
            return new BoundingBoxResolution(geometry.OBB.Value.ToAABB());

        if (TryResolvePathEnvelope(element, out var pathBbox))
            return new BoundingBoxResolution(pathBbox);

        return null;
    }

    /// <summary>
    /// With an explicit axis, extents are measured along that axis and its left perpendicular, from
    /// the OBB when present and otherwise from the bounding box. The OBB is still returned as the
    /// oriented box even if its axes differ from the explicit one.
    /// </summary>
    private static FrameResolution ResolveAirTerminalFrame(GeometryFacts geometry, Rect2D bbox)
    {
        var explicitAxis = TryGetPlacementAxisFromGeometry(geometry);
        if (explicitAxis != null)
        {
            var primaryAxis = explicitAxis.Value;
            var secondaryAxis = primaryAxis.Rotate90CCW();
            var primaryExtent = geometry.OBB != null
                ? ComputeObbExtentAlongAxis(geometry.OBB.Value, primaryAxis)
                : ComputeAabbExtentAlongAxis(bbox, primaryAxis);
            var secondaryExtent = geometry.OBB != null
                ? ComputeObbExtentAlongAxis(geometry.OBB.Value, secondaryAxis)
                : ComputeAabbExtentAlongAxis(bbox, secondaryAxis);

            return new FrameResolution(
                primaryAxis,
                primaryExtent,
                secondaryExtent,
                System.Math.Atan2(primaryAxis.Y, primaryAxis.X),
                geometry.OBB,
                PlacementAxisSource.ExplicitAxis);
        }

        // Without a usable axis, air terminals take the same path as every other element.
        return ResolveFrame(geometry, bbox);
    }

    /// <summary>
    /// With an OBB, its X axis and extents define the frame. The source is reported as ExplicitAxis
    /// only when the geometry's axis points the same way as that X axis, with a dot product above
    /// 0.999999999; an opposite axis counts as DerivedFromOBB.
    /// </summary>
    private static FrameResolution ResolveFrame(GeometryFacts geometry, Rect2D bbox)
    {
        if (geometry.OBB != null)
        {
            var obb = geometry.OBB.Value;
            var obbRotation = System.Math.Atan2(obb.AxisX.Y, obb.AxisX.X);
            var placementAxis = TryGetPlacementAxisFromGeometry(geometry);
            return new FrameResolution(
                obb.AxisX,
                obb.ExtentX,
                obb.ExtentY,
                obbRotation,
                obb,
                placementAxis != null && obb.AxisX.DotProduct(placementAxis.Value) > 0.999999999
                    ? PlacementAxisSource.ExplicitAxis
                    : PlacementAxisSource.DerivedFromOBB);
        }

        // Without an OBB, an explicit axis is used with extents projected from the axis-aligned
        // box.
        var alignedResolution = TryGetPlacementAxisFromGeometry(geometry);
        if (alignedResolution != null)
        {
            var aligned = alignedResolution.Value;
            return new FrameResolution(
                aligned,
                ComputeAabbExtentAlongAxis(bbox, aligned),
                ComputeAabbExtentAlongAxis(bbox, aligned.Rotate90CCW()),
                System.Math.Atan2(aligned.Y, aligned.X),
                null,
                PlacementAxisSource.ExplicitAxis);
        }

        // Last fallback takes the longer side as primary, with horizontal winning ties, and always
        // rotation 0. Example: a 400 × 200 box gives axis (1,0) with extents 200 and 100.
        var isHorizontal = bbox.Width >= bbox.Height;
        var primaryAxis = isHorizontal ? new Vector2D(1, 0) : new Vector2D(0, 1);
        var primaryExtent = (isHorizontal ? bbox.Width : bbox.Height) / 2.0;
        var secondaryExtent = (isHorizontal ? bbox.Height : bbox.Width) / 2.0;

        return new FrameResolution(
            primaryAxis,
            primaryExtent,
            secondaryExtent,
            0,
            null,
            PlacementAxisSource.BoundingBoxFallback);
    }

    /// <summary>
    /// Extents are measured from the bounding box center as the largest absolute projection of
    /// outline points onto the given axis and its perpendicular. A plan outline with at least three
    /// points is used first, then the OBB corners, then the axis-aligned box formula. The source is
    /// always labelled ExplicitAxis.
    /// </summary>
    private static FrameResolution ResolveFrameAlongAxis(GeometryFacts geometry, Rect2D bbox, Vector2D primaryAxis)
    {
        var secondaryAxis = primaryAxis.Rotate90CCW();
        IReadOnlyList<Point2D>? outline = geometry.PlanOutline;
        if (outline is not { Count: >= 3 } && geometry.OBB is { } obb)
            outline = obb.GetCorners();

        double primaryExtent;
        double secondaryExtent;
        if (outline is { Count: >= 3 })
        {
            var center = bbox.Center;
            primaryExtent = outline.Max(point => System.Math.Abs((point - center).DotProduct(primaryAxis)));
            secondaryExtent = outline.Max(point => System.Math.Abs((point - center).DotProduct(secondaryAxis)));
        }
        else
        {
            primaryExtent = ComputeAabbExtentAlongAxis(bbox, primaryAxis);
            secondaryExtent = ComputeAabbExtentAlongAxis(bbox, secondaryAxis);
        }

        return new FrameResolution(
            primaryAxis,
            primaryExtent,
            secondaryExtent,
            System.Math.Atan2(primaryAxis.Y, primaryAxis.X),
            geometry.OBB,
            PlacementAxisSource.ExplicitAxis);
    }

    /// <summary>
    /// An outline of at least three points becomes both the footprint polygon and the concave
    /// outline. Otherwise the OBB is used if present, and if neither exists the footprint is empty.
    /// </summary>
    private static FootprintResolution ResolveDisplayedPlanFootprint(GeometryFacts geometry)
    {
        if (geometry.PlanOutline is [_, _, _, ..] outline)
        {
            return new FootprintResolution(null, [outline]) { ConcaveOutline = outline };
        }

        if (geometry.OBB == null)
            return new FootprintResolution(null, null);

        return new FootprintResolution([geometry.OBB.Value], null);
    }

    /// <summary>
    /// Lines are classified only when the semantics report interior collision features and the
    /// geometry has at least one plan line; otherwise null.
    /// </summary>
    private static IReadOnlyList<ElementCollisionLine>? ResolveVisibleLines(
        NormalizedElement element,
        ElementPlacementSemantics semantics,
        Point2D center,
        FrameResolution frame)
    {
        if (!semantics.HasInteriorCollisionFeatures)
            return null;

        var planLines = element.Geometry.PlanLines;
        if (planLines is { Count: > 0 })
        {
            return ElementCollisionLineClassifier.Classify(
                element.Group,
                center,
                frame.PrimaryAxis,
                frame.PrimaryExtent,
                frame.SecondaryExtent,
                planLines);
        }

        return null;
    }

    /// <summary>
    /// Connector sources are chosen by element type. For fittings the elbow selection wins over the
    /// full list, and unlisted types have no connectors. With no source, only the center is
    /// returned.
    /// </summary>
    private static ConnectorResolution ResolveConnectors(
        NormalizedElement element,
        IReadOnlyList<NormalizedConnector>? elbowConnectors)
    {
        IReadOnlyList<NormalizedConnector>? sourceConnectors = element switch
        {
            NormalizedDuctFitting fitting => elbowConnectors ?? fitting.Connectors,
            NormalizedAirTerminal terminal => terminal.Connectors,
            NormalizedMechanicalEquipment equipment => equipment.Connectors,
            NormalizedGenericModel generic => generic.Connectors,
            _ => null,
        };

        var elementCenter = ResolveCenterFor(element);
        if (sourceConnectors == null || sourceConnectors.Count == 0)
            return new ConnectorResolution(elementCenter, null);

        var connectors = new List<ConnectorInfo>(sourceConnectors.Count);
        foreach (var connector in sourceConnectors)
        {
            var position = ToPoint2D(connector.Origin);
            // Falls back to the direction from the element center out to the connector when the
            // connector has no usable plan direction.
            var direction = TryGetConnectorPlanDirection(connector) ?? (position - elementCenter).Normalize();
            var length = direction.Length;
            // A connector with no plan direction that sits on the center has no direction at all
            // and is dropped. If every connector is dropped, the list becomes null.
            if (length < Constants.EpsilonTiny)
                continue;

            // Scales the direction to unit length.
            connectors.Add(new ConnectorInfo(position, direction * (1.0 / length)));
        }

        return new ConnectorResolution(elementCenter, connectors.Count == 0 ? null : connectors);
    }

    /// <summary>
    /// Footprint is chosen by runtime type; types not listed get an empty footprint. Fittings
    /// receive the elbow selection when one was made.
    /// </summary>
    private static FootprintResolution ResolveFootprint(
        NormalizedElement element,
        IReadOnlyList<NormalizedConnector>? elbowConnectors)
    {
        return element switch
        {
            NormalizedFlexDuct flex => new FootprintResolution(ResolveFlexDuctSegments(flex), null),
            NormalizedAirTerminal terminal => ResolveAirTerminalFootprint(terminal),
            NormalizedDuctAccessory accessory => ResolveAccessoryFootprint(accessory),
            NormalizedDuctFitting fitting => ResolveFittingFootprint(
                fitting,
                elbowConnectors ?? fitting.Connectors),
            NormalizedMechanicalEquipment equipment => ResolveEquipmentFootprint(equipment),
            NormalizedGenericModel generic => ResolveSolidPlanOutlineFootprint(generic),
            NormalizedPipeAccessory accessory => ResolvePipeAccessoryFootprint(accessory),
            _ => new FootprintResolution(null, null),
        };
    }

    /// <summary>
    /// Pipe accessories put their OBB ahead of the plan outline, unlike generic models and
    /// equipment, which use only the outline.
    /// </summary>
    private static FootprintResolution ResolvePipeAccessoryFootprint(NormalizedPipeAccessory accessory)
    {
        if (accessory.Geometry.OBB != null)
            return new FootprintResolution([accessory.Geometry.OBB.Value], null);

        var outline = accessory.Geometry.PlanOutline;
        if (outline is { Length: >= 3 })
            return new FootprintResolution(null, [outline]);

        return new FootprintResolution(null, null);
    }

    /// <summary>
    /// Equipment whose instance name is exactly "Sensor" (ordinal comparison) gets no footprint.
    /// All other equipment uses its plan outline.
    /// </summary>
    private static FootprintResolution ResolveEquipmentFootprint(NormalizedMechanicalEquipment equipment)
    {
        if (string.Equals(equipment.InstanceName, "Sensor", StringComparison.Ordinal))
            return new FootprintResolution(null, null);

        return ResolveSolidPlanOutlineFootprint(equipment);
    }

    private static FootprintResolution ResolveSolidPlanOutlineFootprint(NormalizedElement element)
    {
        if (element.Geometry.PlanOutline is { Length: >= 3 } outline)
            return new FootprintResolution(null, [outline]);

        return new FootprintResolution(null, null);
    }

    /// <summary>
    /// One box per consecutive pair of path points, so 3 points give 2 boxes. Width is the
    /// diameter, else the width, else 0. Fewer than two points returns null.
    /// </summary>
    private static IReadOnlyList<OBB>? ResolveFlexDuctSegments(NormalizedFlexDuct flex)
    {
        if (flex.PathPoints.Count < 2)
            return null;

        var boxes = new List<OBB>(flex.PathPoints.Count - 1);
        var width = flex.Diameter ?? flex.Width ?? 0;
        for (var index = 0; index < flex.PathPoints.Count - 1; index++)
        {
            boxes.Add(OBB.FromLineAndWidth(
                flex.PathPoints[index],
                flex.PathPoints[index + 1],
                width));
        }

        return boxes;
    }

    /// <summary>
    /// Air terminal footprints come only from the OBB; without one the footprint is empty.
    /// </summary>
    private static FootprintResolution ResolveAirTerminalFootprint(NormalizedAirTerminal terminal)
    {
        return terminal.Geometry.OBB == null
            ? new FootprintResolution(null, null)
            : new FootprintResolution([terminal.Geometry.OBB.Value], null);
    }

    /// <summary>
    /// Order: OBB for names the traits mark as connector-pair bodies, then a plan outline of at
    /// least three points, then path strips when width is positive, else empty.
    /// </summary>
    private static FootprintResolution ResolveAccessoryFootprint(NormalizedDuctAccessory accessory)
    {
        if (DuctAccessoryTraits.FootprintIsConnectorPairBody(accessory.InstanceName)
            && accessory.Geometry.OBB != null)
        {
            return new FootprintResolution([accessory.Geometry.OBB.Value], null);
        }

        var solidPlan = accessory.Geometry.PlanOutline;
        if (solidPlan is { Length: >= 3 })
            return new FootprintResolution(null, [solidPlan]);

        if (accessory.PathPoints.Count >= 2 && accessory.Width is > 0)
        {
            return new FootprintResolution(
                ResolvePathSegmentObbs(accessory.PathPoints, accessory.Width.Value),
                null);
        }

        return new FootprintResolution(null, null);
    }

    /// <summary>
    /// Flex ducts need at least two path points. Duct accessories also need a non-null width,
    /// though here that width may be zero or negative, unlike the footprint path, which requires it
    /// to be positive.
    /// </summary>
    private static bool TryResolvePathEnvelope(NormalizedElement element, out Rect2D boundingBox)
    {
        IReadOnlyList<Point2D>? pathPoints = null;
        double pathWidth = 0d;

        if (element is NormalizedFlexDuct flex && flex.PathPoints.Count >= 2)
        {
            pathPoints = flex.PathPoints;
            pathWidth = flex.Diameter ?? flex.Width ?? 0d;
        }
        else if (element is NormalizedDuctAccessory { PathPoints.Count: >= 2, Width: not null } accessory)
        {
            pathPoints = accessory.PathPoints;
            pathWidth = accessory.Width.Value;
        }
        else
        {
            boundingBox = default;
            return false;
        }

        boundingBox = BuildPathEnvelope(pathPoints, pathWidth);
        return true;
    }

    /// <summary>
    /// Callers guarantee at least one point. Example: points (0,0) and (1000,0) with width 200 give
    /// an envelope from x -100 to 1100 and y -100 to 100.
    /// </summary>
    private static Rect2D BuildPathEnvelope(IReadOnlyList<Point2D> pathPoints, double pathWidth)
    {
        var minX = pathPoints[0].X;
        var maxX = minX;
        var minY = pathPoints[0].Y;
        var maxY = minY;
        for (var index = 1; index < pathPoints.Count; index++)
        {
            var point = pathPoints[index];
            if (point.X < minX) minX = point.X;
            if (point.X > maxX) maxX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.Y > maxY) maxY = point.Y;
        }

        var halfWidth = pathWidth / 2;
        return new Rect2D(minX - halfWidth, minY - halfWidth, maxX + halfWidth, maxY + halfWidth);
    }

    /// <summary>
    /// Same per-segment strip as the flex duct footprint, with a width passed in by the caller.
    /// </summary>
    private static IReadOnlyList<OBB>? ResolvePathSegmentObbs(IReadOnlyList<Point2D> pathPoints, double pathWidth)
    {
        if (pathPoints.Count < 2)
            return null;

        var boxes = new List<OBB>(pathPoints.Count - 1);
        for (var index = 0; index < pathPoints.Count - 1; index++)
            boxes.Add(OBB.FromLineAndWidth(pathPoints[index], pathPoints[index + 1], pathWidth));

        return boxes;
    }

    /// <summary>
    /// Cap fittings with an OBB use that OBB directly. Radius and mitered elbows take dedicated
    /// paths that fall back to the plan outline. Every other fitting tries the plan outline first
    /// and then a behavior-specific construction.
    /// </summary>
    private static FootprintResolution ResolveFittingFootprint(
        NormalizedDuctFitting fitting,
        IReadOnlyList<NormalizedConnector> connectors)
    {
        var familyName = fitting.InstanceName;

        if (string.Equals(familyName, "Cap", StringComparison.Ordinal) && fitting.Geometry.OBB != null)
            return new FootprintResolution([fitting.Geometry.OBB.Value], null);

        var geometryBehavior = ResolveGeometryBehavior(fitting);
        var usesAxisAlignedConnectorInference = geometryBehavior is InstanceGeometryBehavior.DuctFittingElbowRadius
            or InstanceGeometryBehavior.DuctFittingElbowMitered;

        if (usesAxisAlignedConnectorInference)
        {
            // Mitered elbows need exactly two connectors to build an outline. The outline also
            // becomes the concave outline.
            if (geometryBehavior == InstanceGeometryBehavior.DuctFittingElbowMitered)
            {
                Point2D[]? miteredOutline = null;
                if (connectors.Count == 2)
                {
                    var armA = connectors[0];
                    var armB = connectors[1];
                    miteredOutline = MiteredElbowOutlineBuilder.Build(
                        ToPoint2D(armA.Origin),
                        TryGetConnectorPlanDirection(armA),
                        GetConnectorEffectiveWidth(armA, fitting),
                        ToPoint2D(armB.Origin),
                        TryGetConnectorPlanDirection(armB),
                        GetConnectorEffectiveWidth(armB, fitting));
                }

                if (miteredOutline != null)
                {
                    return new FootprintResolution(
                        null,
                        [miteredOutline],
                        null)
                    {
                        ConcaveOutline = miteredOutline,
                    };
                }

                var solidPlan = fitting.Geometry.PlanOutline;
                if (solidPlan is { Length: >= 3 })
                    return new FootprintResolution(null, [solidPlan]);

                return new FootprintResolution(null, null);
            }

            // Radius elbows sample the solved arc into boxes. The union of those boxes forms the
            // concave outline, and the centerline is cached for bend geometry.
            var (obbs, cachedCenterline) = ResolveElbowSegments(fitting, connectors);
            if (obbs != null)
            {
                return new FootprintResolution(obbs, null, cachedCenterline)
                {
                    ConcaveOutline = BuildOutlineFromObbs(obbs),
                };
            }

            var fallbackOutline = fitting.Geometry.PlanOutline;
            if (fallbackOutline is { Length: >= 3 })
                return new FootprintResolution(null, [fallbackOutline]);

            return new FootprintResolution(null, null);
        }

        var outline = fitting.Geometry.PlanOutline;
        if (outline is { Length: >= 3 })
            return new FootprintResolution(null, [outline]);

        // Reached only when no outline of at least three points exists.
        return geometryBehavior switch
        {
            InstanceGeometryBehavior.DuctFittingTransition => ResolveTransitionFittingFootprint(fitting),
            InstanceGeometryBehavior.DuctFittingMultiPortDefault => ResolveMultiPortFittingFootprint(fitting),
            InstanceGeometryBehavior.DuctFittingTap => ResolveTapFittingFootprint(fitting),
            InstanceGeometryBehavior.DuctFittingCapOrUnion => ResolveCapOrUnionFittingFootprint(fitting),
            _ => ResolveDefaultFittingFootprint(fitting),
        };
    }

    /// <summary>
    /// Fittings with no registry definition get Default behavior, which leads to
    /// ResolveDefaultFittingFootprint.
    /// </summary>
    private static InstanceGeometryBehavior ResolveGeometryBehavior(NormalizedDuctFitting fitting)
    {
        var definition = InstanceBehaviorRegistry.GetDefinition(fitting.Group, fitting.InstanceName);
        return definition?.GeometryBehavior ?? InstanceGeometryBehavior.Default;
    }

    /// <summary>
    /// Passes the geometry's axis vector so the quad's width direction follows the run.
    /// </summary>
    private static FootprintResolution ResolveTransitionFittingFootprint(NormalizedDuctFitting fitting)
    {
        var (obbs, polygons, cachedCenterline) = ResolveTransitionFootprint(
            fitting,
            fitting.Geometry.AxisVector2D);
        return new FootprintResolution(obbs, polygons, cachedCenterline);
    }

    private static FootprintResolution ResolveMultiPortFittingFootprint(NormalizedDuctFitting fitting)
    {
        var obbs = ResolveArmObbs(fitting);
        return new FootprintResolution(obbs, null);
    }

    private static FootprintResolution ResolveTapFittingFootprint(NormalizedDuctFitting fitting)
    {
        var obbs = ResolveTapStub(fitting);
        return new FootprintResolution(obbs, null);
    }

    /// <summary>
    /// Arm boxes are built only when the fitting has at least one connector; otherwise the
    /// footprint is empty.
    /// </summary>
    private static FootprintResolution ResolveCapOrUnionFittingFootprint(NormalizedDuctFitting fitting)
    {
        var obbs = fitting.Connectors.Count > 0 ? ResolveArmObbs(fitting) : null;
        return new FootprintResolution(obbs, null);
    }

    /// <summary>
    /// Only two-connector fittings try the connector-to-connector quad. If that yields nothing, or
    /// the count differs, arm boxes from the center are used.
    /// </summary>
    private static FootprintResolution ResolveDefaultFittingFootprint(NormalizedDuctFitting fitting)
    {
        if (fitting.Connectors.Count == 2)
        {
            var (obbs, polygons, cachedCenterline) = ResolveTransitionFootprint(fitting);
            if (obbs != null || polygons != null)
                return new FootprintResolution(obbs, polygons, cachedCenterline);
        }

        var fallbackObbs = ResolveArmObbs(fitting);
        return new FootprintResolution(fallbackObbs, null);
    }

    /// <summary>
    /// Builds a quad between the first two connectors, each end as wide as its own connector, so
    /// unequal ends make a tapered shape. Example: A at (0,0) with width 300, B at (500,0) with
    /// width 200 gives (0,150), (500,100), (500,-100), (0,-150). Fewer than two connectors, or a
    /// chord under 100 mm, falls back to arm boxes. The centerline slot is always null.
    /// </summary>
    private static (IReadOnlyList<OBB>? Obbs, IReadOnlyList<Point2D[]>? Polygons, ElbowCenterlineSolution? CachedCenterline) ResolveTransitionFootprint(
        NormalizedDuctFitting fitting,
        Vector2D? runAxis = null)
    {
        if (fitting.Connectors.Count < 2)
            return (ResolveArmObbs(fitting), null, null);

        var a = fitting.Connectors[0];
        var b = fitting.Connectors[1];

        var posA = ToPoint2D(a.Origin);
        var posB = ToPoint2D(b.Origin);

        var axis = posB - posA;
        if (axis.Length < 100.0)
            return (ResolveArmObbs(fitting), null, null);

        var axisNorm = axis.Normalize();
        if (runAxis is { } run && run.Length > Constants.EpsilonTiny)
        {
            // Pin the width axis to the run axis so a slightly oblique
            // connector chord can't tilt the footprint off the run.
            var runNorm = run.Normalize();
            // Flips the run axis when needed so it points the same way as the A-to-B chord,
            // keeping the polygon's vertex order.
            axisNorm = runNorm.DotProduct(axisNorm) < 0 ? runNorm * -1 : runNorm;
        }
        var perp = axisNorm.Rotate90CCW();

        var halfA = GetConnectorEffectiveWidth(a, fitting) / 2.0;
        var halfB = GetConnectorEffectiveWidth(b, fitting) / 2.0;

        var polygon = new[]
        {
            posA + perp * halfA,
            posB + perp * halfB,
            posB - perp * halfB,
            posA - perp * halfA,
        };

        return (null, [polygon], null);
    }

    /// <summary>
    /// Each arm runs from the element center (the geometry midpoint for fittings) to a connector.
    /// Arms shorter than 100 mm are skipped, and null is returned if none remain.
    /// </summary>
    private static IReadOnlyList<OBB>? ResolveArmObbs(
        NormalizedDuctFitting fitting,
        IReadOnlyList<NormalizedConnector>? connectors = null)
    {
        connectors ??= fitting.Connectors;
        var center = ResolveCenterFor(fitting);
        var boxes = new List<OBB>(connectors.Count);
        foreach (var connector in connectors)
        {
            var arm = ToPoint2D(connector.Origin);
            if ((arm - center).Length < 100.0)
                continue;

            var width = GetConnectorEffectiveWidth(connector, fitting);
            boxes.Add(OBB.FromLineAndWidth(center, arm, width));
        }

        return boxes.Count > 0 ? boxes : null;
    }

    /// <summary>
    /// Picks the connector with the smallest proxy area, where ties keep the earlier one. It then
    /// finds the other connector nearest to it and spans one box between them, as wide as the
    /// picked connector. Fewer than two connectors returns null.
    /// </summary>
    private static IReadOnlyList<OBB>? ResolveTapStub(NormalizedDuctFitting fitting)
    {
        if (fitting.Connectors.Count < 2)
            return null;

        var runPort = fitting.Connectors[0];
        var runArea = GetConnectorProxyArea(runPort);
        for (var index = 1; index < fitting.Connectors.Count; index++)
        {
            var nextArea = GetConnectorProxyArea(fitting.Connectors[index]);
            if (nextArea < runArea)
            {
                runArea = nextArea;
                runPort = fitting.Connectors[index];
            }
        }

        var junction = ToPoint2D(runPort.Origin);
        NormalizedConnector? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var candidate in fitting.Connectors)
        {
            if (ReferenceEquals(candidate, runPort))
                continue;
            var distance = (ToPoint2D(candidate.Origin) - junction).Length;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = candidate;
            }
        }

        if (nearest == null)
            return null;

        var stubWidth = GetConnectorEffectiveWidth(runPort, fitting);
        var nearestPoint = ToPoint2D(nearest.Origin);
        return [OBB.FromLineAndWidth(nearestPoint, junction, stubWidth)];
    }

    /// <summary>
    /// Returns nothing unless the fitting has radius or mitered elbow behavior, exactly two
    /// connectors and an arc the solver can resolve.
    /// </summary>
    private static (IReadOnlyList<OBB>? Obbs, ElbowCenterlineSolution? Centerline) ResolveElbowSegments(
        NormalizedDuctFitting fitting,
        IReadOnlyList<NormalizedConnector> connectors)
    {
        var geometryBehavior = ResolveGeometryBehavior(fitting);
        var usesAxisAlignedConnectorInference = geometryBehavior is InstanceGeometryBehavior.DuctFittingElbowRadius
            or InstanceGeometryBehavior.DuctFittingElbowMitered;

        if (!usesAxisAlignedConnectorInference)
            return (null, null);

        if (connectors.Count != 2)
            return (null, null);

        var centerline = TryBuildElbowCenterline(fitting, connectors);
        if (centerline != null)
        {
            var obbs = BuildObbsFromAnalyticalElbowCenterline(fitting, centerline.Value, connectors);
            return (obbs, centerline.Value);
        }

        return (null, null);
    }

    /// <summary>
    /// Uses the wider of the two connectors for every box. A non-positive width, possible when
    /// sizes are given as 0, returns null.
    /// </summary>
    private static IReadOnlyList<OBB>? BuildObbsFromAnalyticalElbowCenterline(
        NormalizedDuctFitting fitting,
        ElbowCenterlineSolution solution,
        IReadOnlyList<NormalizedConnector> connectors)
    {
        var width = System.Math.Max(
            GetConnectorEffectiveWidth(connectors[0], fitting),
            GetConnectorEffectiveWidth(connectors[1], fitting));
        if (width <= 0)
            return null;

        return BuildObbsFromElbowSolution(solution, width, fitting.Geometry.PlanLines);
    }

    /// <summary>
    /// Produces, in order: an optional straight box from the start connector to its tangent point,
    /// the arc chords, and an optional straight box from the end tangent point to the end
    /// connector.
    /// </summary>
    private static IReadOnlyList<OBB>? BuildObbsFromElbowSolution(
        ElbowCenterlineSolution solution,
        double width,
        IReadOnlyList<Elements.PlanLine2D>? planLines)
    {
        // Prefers a straight section fitted to the plan lines. If that cannot be built, falls back
        // to a box of the arc width between the two points.
        OBB BuildStraightSection(Point2D connector, Point2D tangent)
        {
            if (ElbowStraightSectionBuilder.TryBuild(connector, tangent, planLines) is { } refined)
                return refined;
            return OBB.FromLineAndWidth(connector, tangent, width);
        }

        var obbs = new List<OBB>();

        // Straight sections shorter than Epsilon are left out so a zero-length box is not added.
        if ((solution.TangentStart - solution.StartConnector).Length >= Constants.Epsilon)
            obbs.Add(BuildStraightSection(solution.StartConnector, solution.TangentStart));

        // Absolute sweep makes the chord count the same for clockwise and counter-clockwise arcs.
        var arcLength = System.Math.Abs(solution.SweepAngle) * solution.Radius;
        var samples = System.Math.Max(
            Constants.MinSampleCount,
            System.Math.Min(
                Constants.MaxSampleCount,
                (int)System.Math.Ceiling(arcLength / Constants.SamplingIntervalMm)));

        for (int index = 0; index < samples; index++)
        {
            // Adjacent chords share endpoints, so the boxes cover the arc with no gaps. Example: 4
            // chords use fractions 0, 0.25, 0.5, 0.75 and 1.
            var t0 = index / (double)samples;
            var t1 = (index + 1) / (double)samples;
            var angle0 = solution.StartAngle + t0 * solution.SweepAngle;
            var angle1 = solution.StartAngle + t1 * solution.SweepAngle;

            var p0 = new Point2D(
                solution.Center.X + solution.Radius * System.Math.Cos(angle0),
                solution.Center.Y + solution.Radius * System.Math.Sin(angle0));
            var p1 = new Point2D(
                solution.Center.X + solution.Radius * System.Math.Cos(angle1),
                solution.Center.Y + solution.Radius * System.Math.Sin(angle1));

            obbs.Add(OBB.FromLineAndWidth(p0, p1, width));
        }

        if ((solution.EndConnector - solution.TangentEnd).Length >= Constants.Epsilon)
            obbs.Add(BuildStraightSection(solution.EndConnector, solution.TangentEnd));

        return obbs.Count == 0 ? null : obbs;
    }

    /// <summary>
    /// Entry point for callers holding raw connector positions and directions rather than a
    /// fitting. It uses the same arc solver and strip construction as the fitting path, and returns
    /// null for non-positive width or an unsolved arc.
    /// </summary>
    internal static IReadOnlyList<OBB>? TryBuildElbowStripFromConnectors(
        Point2D startConnector,
        Vector2D? outwardStart,
        Point2D endConnector,
        Vector2D? outwardEnd,
        double width,
        double? topExtensionMm = null,
        double? bottomExtensionMm = null,
        IReadOnlyList<(Point2D Position, Vector2D? Direction)>? sourceConnectors = null,
        IReadOnlyList<Elements.PlanLine2D>? planLines = null,
        double? centerlineRadiusMm = null)
    {
        if (width <= 0)
            return null;

        if (ElbowApexSolver.TryResolveArc(
                startConnector,
                outwardStart,
                endConnector,
                outwardEnd,
                topExtensionMm,
                bottomExtensionMm,
                sourceConnectors,
                centerlineRadiusMm) is { } analyticalArc)
        {
            var centerline = ToCenterlineSolution(analyticalArc, startConnector, endConnector);
            return BuildObbsFromElbowSolution(centerline, width, planLines);
        }

        return null;
    }

    /// <summary>
    /// Maps the solver's tangent points to the start and end tangent fields, keeping the given
    /// connector positions as the strip ends.
    /// </summary>
    private static ElbowCenterlineSolution ToCenterlineSolution(
        ElbowArc arc,
        Point2D start,
        Point2D end)
        => new(arc.Center, arc.Radius, arc.StartAngle, arc.SweepAngle, start, arc.TangentA, arc.TangentB, end);

    /// <summary>
    /// The solver gets the two selected connectors plus every connector of the fitting, along with
    /// the fitting's extension values and centerline radius.
    /// </summary>
    private static ElbowCenterlineSolution? TryBuildElbowCenterline(
        NormalizedDuctFitting fitting,
        IReadOnlyList<NormalizedConnector> connectors)
    {
        if (connectors.Count != 2)
            return null;

        var a = connectors[0];
        var b = connectors[1];
        var posA = ToPoint2D(a.Origin);
        var posB = ToPoint2D(b.Origin);

        if (ElbowApexSolver.TryResolveArc(
                posA,
                TryGetConnectorPlanDirection(a),
                posB,
                TryGetConnectorPlanDirection(b),
                fitting.TopExtensionMm,
                fitting.BottomExtensionMm,
                fitting.Connectors.Select(c => (ToPoint2D(c.Origin), TryGetConnectorPlanDirection(c))).ToArray(),
                fitting.CenterlineRadiusMm) is { } analyticalArc)
        {
            return ToCenterlineSolution(analyticalArc, posA, posB);
        }

        return null;
    }

    /// <summary>
    /// Intersects two parametric lines, returning null when they are near parallel. Example: (0,0)
    /// along (1,0) and (10,5) along (0,1) give denominator 1 and scale 10, so the result is (10,0).
    /// </summary>
    private static Point2D? TryIntersectLines(Point2D pointA, Vector2D dirA, Point2D pointB, Vector2D dirB)
    {
        var denominator = Cross(dirA, dirB);
        if (System.Math.Abs(denominator) < Constants.EpsilonTiny)
            return null;
        var scale = Cross(pointB - pointA, dirB) / denominator;
        return pointA + dirA * scale;
    }

    private static double Cross(Vector2D a, Vector2D b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Requires exactly two connectors, each with a non-zero 3D direction. Each arm is classified
    /// from the Z part of its unit direction. The visible connector and axis come from an in-plane
    /// arm whose plan projection has length. A missing direction or a zero projection returns
    /// false.
    /// </summary>
    private static bool TryResolvePlanObliqueElbow(
        IReadOnlyList<NormalizedConnector>? connectors,
        out NormalizedConnector? visibleConnector,
        out Vector2D visibleAxis)
    {
        visibleConnector = null;
        visibleAxis = default;
        if (connectors is null || connectors.Count != 2)
            return false;

        var arms = new ElbowArmView[2];
        for (var index = 0; index < connectors.Count; index++)
        {
            var connector = connectors[index];
            var direction = connector.Direction;
            if (direction is null)
                return false;

            var magnitude = System.Math.Sqrt(
                direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            if (magnitude < Constants.EpsilonTiny)
                return false;

            arms[index] = ElbowViewClassifier.ClassifyArm(direction.Z / magnitude);
            if (arms[index] == ElbowArmView.InViewPlane)
            {
                var planDirection = new Vector2D(direction.X, direction.Y);
                if (planDirection.Length < Constants.EpsilonTiny)
                    return false;
                visibleConnector = connector;
                visibleAxis = planDirection.Normalize();
            }
        }

        return ElbowViewClassifier.ClassifyElbow(arms[0], arms[1]) == ElbowViewPresentation.OneArmInViewPlane;
    }

    /// <summary>
    /// Drops Z. A direction close to vertical has no usable plan direction and returns null.
    /// </summary>
    private static Vector2D? TryGetConnectorPlanDirection(NormalizedConnector connector)
    {
        if (connector.Direction is null)
            return null;
        var axis = new Vector2D(connector.Direction.X, connector.Direction.Y);
        return axis.Length < Constants.EpsilonTiny ? null : axis.Normalize();
    }

    /// <summary>
    /// Proxy area is diameter squared, else width times height. A connector without positive sizes
    /// gets double.MaxValue, so it is never chosen as the smallest unless all connectors lack
    /// sizes.
    /// </summary>
    private static double GetConnectorProxyArea(NormalizedConnector connector)
    {
        if (connector.Diameter is > 0)
            return connector.Diameter.Value * connector.Diameter.Value;
        var width = connector.Width ?? 0;
        var height = connector.Height ?? 0;
        return width > 0 && height > 0 ? width * height : double.MaxValue;
    }

    /// <summary>
    /// Width is the diameter, else the larger of width and height with a missing one counted as 0.
    /// Without sizes it is the smaller side of the AABB with a 50 mm floor, else 50. Example: a 30
    /// × 400 box gives min 30, raised to 50.
    /// </summary>
    private static double GetConnectorEffectiveWidth(NormalizedConnector connector, NormalizedDuctFitting fitting)
    {
        if (connector.Diameter is > 0)
            return connector.Diameter.Value;

        if (connector.Width.HasValue || connector.Height.HasValue)
        {
            var width = connector.Width ?? 0;
            var height = connector.Height ?? 0;
            return System.Math.Max(width, height);
        }

        if (fitting.Geometry.AABB is { } bbox)
            return System.Math.Max(50.0, System.Math.Min(bbox.Width, bbox.Height));

        return 50.0;
    }

    /// <summary>
    /// Fittings and flex ducts always use the geometry midpoint, even when they have boxes. Other
    /// elements use the OBB center, then the AABB center, then the midpoint.
    /// </summary>
    private static Point2D ResolveCenterFor(NormalizedElement element)
    {
        var geometry = element.Geometry;
        if (element is NormalizedDuctFitting or NormalizedFlexDuct)
            return ToPoint2D(geometry.Midpoint);

        if (geometry.OBB != null)
            return geometry.OBB.Value.Center;

        if (geometry.AABB != null)
            return geometry.AABB.Value.Center;

        return ToPoint2D(geometry.Midpoint);
    }

    private static Point2D ToPoint2D(Elements.Point3D point) => new(point.X, point.Y);

    /// <summary>
    /// The axis is returned normalized, or null when shorter than EpsilonTiny.
    /// </summary>
    private static Vector2D? TryGetPlacementAxisFromGeometry(GeometryFacts geometry)
    {
        return geometry.AxisVector2D is { Length: >= Constants.EpsilonTiny } axis
            ? axis.Normalize()
            : null;
    }

    /// <summary>
    /// Half the width of the axis-aligned box seen along a unit axis. Example: axis (0.6,0.8) on a
    /// 400 × 200 box gives 0.5 × (240 + 160) = 200.
    /// </summary>
    private static double ComputeAabbExtentAlongAxis(Rect2D bbox, Vector2D axis)
        => 0.5 * (System.Math.Abs(axis.X) * bbox.Width + System.Math.Abs(axis.Y) * bbox.Height);

    /// <summary>
    /// Sums the projections of both OBB half-extents onto the axis, so an axis equal to AxisX
    /// returns ExtentX.
    /// </summary>
    private static double ComputeObbExtentAlongAxis(OBB box, Vector2D axis)
        => System.Math.Abs(axis.DotProduct(box.AxisX)) * box.ExtentX
         + System.Math.Abs(axis.DotProduct(box.AxisY)) * box.ExtentY;

    /// <summary>
    /// The two straight lengths are the distances from each connector to its arc tangent point.
    /// </summary>
    private static BendGeometry? ResolveBendGeometry(ElbowCenterlineSolution? centerline)
    {
        if (centerline is not { } solution)
            return null;

        return new BendGeometry(
            solution.Center,
            solution.Radius,
            solution.StartAngle,
            solution.SweepAngle,
            (solution.StartConnector - solution.TangentStart).Length,
            (solution.EndConnector - solution.TangentEnd).Length);
    }

    /// <summary>
    /// With a bend and at least one extension value, indices are matched to the measured straight
    /// lengths. Without a bend, both values are required; values within 0.5 mm keep the default
    /// order (0,1). Otherwise the connector lying farther out from the intersection of the two
    /// connector lines gets the larger extension. Example: A at (300,0) facing (1,0) and B at
    /// (0,100) facing (0,1) meet at (0,0), giving projections 300 and 100; with top 200 and bottom
    /// 50, top gets index 0.
    /// </summary>
    internal static (int? ExtenderTopIndex, int? ExtenderBottomIndex) ResolveElbowExtensionConnectorIndices(
        double? topMm,
        double? bottomMm,
        IReadOnlyList<ConnectorInfo> connectors,
        BendGeometry? bend)
    {
        if (connectors.Count != 2)
            return (null, null);

        if (bend != null && (topMm != null || bottomMm != null))
        {
            return MatchExtensionsToMeasuredStraights(topMm, bottomMm, connectors, bend);
        }

        if (topMm is null || bottomMm is null)
            return (null, null);

        if (System.Math.Abs(topMm.Value - bottomMm.Value) < 0.5)
            return (0, 1);

        var connectorA = connectors[0].Position;
        var connectorB = connectors[1].Position;
        var directionA = connectors[0].Direction;
        var directionB = connectors[1].Direction;

        var magnitudeA = System.Math.Sqrt(directionA.X * directionA.X + directionA.Y * directionA.Y);
        var magnitudeB = System.Math.Sqrt(directionB.X * directionB.X + directionB.Y * directionB.Y);
        // Degenerate directions or parallel connector lines leave the default order (0,1).
        if (magnitudeA < 1e-9 || magnitudeB < 1e-9)
            return (0, 1);

        var outwardA = new Vector2D(directionA.X / magnitudeA, directionA.Y / magnitudeA);
        var outwardB = new Vector2D(directionB.X / magnitudeB, directionB.Y / magnitudeB);

        var intersection = TryIntersectLines(connectorA, outwardA, connectorB, outwardB);
        if (intersection == null)
            return (0, 1);

        var projectionA = (connectorA - intersection.Value).DotProduct(outwardA);
        var projectionB = (connectorB - intersection.Value).DotProduct(outwardB);

        var topOnTarget = topMm.Value > bottomMm.Value;
        var aIsAlong = projectionA > projectionB;
        var topIndex = topOnTarget == aIsAlong ? 0 : 1;
        return (topIndex, 1 - topIndex);
    }

    /// <summary>
    /// A negative cost means top fits connector 0 and bottom fits connector 1 better than the swap.
    /// Example: top 150 with straights of 140 and 400 gives 10 − 250 = −240, so top takes index 0.
    /// A cost under 0.5 keeps the default order.
    /// </summary>
    private static (int TopIndex, int BottomIndex) MatchExtensionsToMeasuredStraights(
        double? topMm,
        double? bottomMm,
        IReadOnlyList<ConnectorInfo> connectors,
        BendGeometry bend)
    {
        var tangentDistanceA = MeasureStraightFromTangent(connectors[0].Position, bend);
        var tangentDistanceB = MeasureStraightFromTangent(connectors[1].Position, bend);

        var matchCost = 0.0;
        if (topMm is not null)
        {
            matchCost += System.Math.Abs(topMm.Value - tangentDistanceA)
                       - System.Math.Abs(topMm.Value - tangentDistanceB);
        }

        if (bottomMm is not null)
        {
            matchCost += System.Math.Abs(bottomMm.Value - tangentDistanceB)
                       - System.Math.Abs(bottomMm.Value - tangentDistanceA);
        }

        if (System.Math.Abs(matchCost) < 0.5)
            return (TopIndex: 0, BottomIndex: 1);

        var topIndex = matchCost < 0 ? 0 : 1;
        return (topIndex, 1 - topIndex);
    }

    /// <summary>
    /// Rebuilds both tangent points from the bend angles and returns the connector's distance to
    /// the nearer one.
    /// </summary>
    private static double MeasureStraightFromTangent(Point2D connector, BendGeometry bend)
    {
        var sweepEnd = bend.StartAngle + bend.SweepAngle;
        var tangentStart = bend.Center
            + new Vector2D(System.Math.Cos(bend.StartAngle), System.Math.Sin(bend.StartAngle)) * bend.Radius;
        var tangentEnd = bend.Center
            + new Vector2D(System.Math.Cos(sweepEnd), System.Math.Sin(sweepEnd)) * bend.Radius;
        return System.Math.Min((connector - tangentStart).Length, (connector - tangentEnd).Length);
    }

    private sealed record BoundingBoxResolution(Rect2D BoundingBox);

    private sealed record FrameResolution(
        Vector2D PrimaryAxis,
        double PrimaryExtent,
        double SecondaryExtent,
        double Rotation,
        OBB? OrientedBox,
        PlacementAxisSource AxisSource);

    private sealed record ConnectorResolution(
        Point2D Center,
        IReadOnlyList<ConnectorInfo>? Connectors);

    /// <summary>
    /// The concave outline is init-only and is set only for mitered elbows, radius elbow strips and
    /// plan-outline displays.
    /// </summary>
    private sealed record FootprintResolution(
        IReadOnlyList<OBB>? FootprintObbs,
        IReadOnlyList<Point2D[]>? FootprintPolygons,
        ElbowCenterlineSolution? CachedElbowCenterline = null)
    {
        public IReadOnlyList<Point2D>? ConcaveOutline { get; init; }
    }

    /// <summary>
    /// Field order follows the path: start connector, start tangent point, arc around Center, end
    /// tangent point, end connector. Angles are in radians, and sweep may be negative.
    /// </summary>
    private readonly record struct ElbowCenterlineSolution(
        Point2D Center,
        double Radius,
        double StartAngle,
        double SweepAngle,
        Point2D StartConnector,
        Point2D TangentStart,
        Point2D TangentEnd,
        Point2D EndConnector);
}
