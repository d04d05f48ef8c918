/*
 * Re-derives an element's placement geometry in one view's 2D millimetre space from a baseline
 * geometry, the view's drawn body regions and a placement geometry that supplies the occupied
 * regions, search bounds and anchor point. Project validates the inputs, turns the drawn body
 * regions into convex faces and dispatches on the element type to a linear-host, elbow or
 * displayed-body strategy; ProjectBlocker takes a shorter path that needs no model element. Each
 * strategy only chooses a primary axis and optional connectors or bend, then passes them through
 * FinishProjectedGeometry into BuildProjectedGeometry, which overwrites the view-dependent members
 * of the baseline record. Any step that cannot proceed returns a failure result instead of
 * throwing; only null arguments throw.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement;

public static class ViewElementPlacementGeometryProjector
{
    /// <summary>
    /// Shared tolerance for vector lengths, for cross products in IsConvex and for polygon areas in
    /// TryBuildConvexFaces, so it is compared against values in mm, mm² and unitless units alike.
    /// </summary>
    private const double DirectionTolerance = 1.0e-6;
    /// <summary>
    /// A projected connector origin may lie up to this many millimetres outside every occupied
    /// region and still count as on the visible body.
    /// </summary>
    private const double ConnectorBoundaryToleranceMm = 1.0;

    public static ViewElementPlacementProjectionResult Project(
        NormalizedElement modelElement,
        ElementPlacementGeometry baseline,
        ElementViewGeometry viewGeometry,
        PlacementGeometry placementGeometry,
        ViewCoordinateFrame frame)
    {
        if (modelElement is null) throw new ArgumentNullException(nameof(modelElement));
        if (baseline is null) throw new ArgumentNullException(nameof(baseline));
        if (viewGeometry is null) throw new ArgumentNullException(nameof(viewGeometry));
        if (placementGeometry is null) throw new ArgumentNullException(nameof(placementGeometry));
        if (frame is null) throw new ArgumentNullException(nameof(frame));

        // All four inputs must describe the same element; a mismatch is reported as a result, not
        // thrown.
        if (modelElement.ElementId != baseline.ElementId ||
            modelElement.ElementId != viewGeometry.ElementId ||
            modelElement.ElementId != placementGeometry.ElementId)
        {
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.ElementIdMismatch);
        }

        // Face building runs before type dispatch, so a degenerate or non-convex body region fails
        // every element type the same way.
        if (!TryBuildConvexFaces(viewGeometry, out IReadOnlyList<Point2D[]> faces))
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.InvalidOccupiedFace);

        // Arm order matters: the elbow case is tried before the general NormalizedDuctFitting arm,
        // so fittings that IsSupportedElbow rejects fall through to the displayed-body projection.
        // Flex ducts share that projection but are matched on their own.
        return modelElement switch
        {
            NormalizedDuct duct => ProjectLinearHost(duct, baseline, placementGeometry, faces, frame),
            NormalizedPipe pipe => ProjectLinearHost(pipe, baseline, placementGeometry, faces, frame),
            NormalizedDuctFitting fitting when IsSupportedElbow(fitting) => ProjectElbow(
                fitting, baseline, placementGeometry, faces, frame),
            NormalizedFlexDuct => ProjectDisplayedBody(
                modelElement, baseline, placementGeometry, faces, frame, viewGeometry.InteriorLines),
            NormalizedDuctFitting or
            NormalizedDuctAccessory or NormalizedAirTerminal or
            NormalizedMechanicalEquipment or NormalizedGenericModel or
            NormalizedPipeFitting or NormalizedPipeAccessory => ProjectDisplayedBody(
                modelElement, baseline, placementGeometry, faces, frame, viewGeometry.InteriorLines),
            _ => ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.UnsupportedElement)
        };
    }

    /// <summary>
    /// Projects an obstacle that has no model element; the element-id check covers only the three
    /// geometry inputs.
    /// </summary>
    public static ViewElementPlacementProjectionResult ProjectBlocker(
        ElementPlacementGeometry baseline,
        ElementViewGeometry viewGeometry,
        PlacementGeometry placementGeometry)
    {
        if (baseline is null) throw new ArgumentNullException(nameof(baseline));
        if (viewGeometry is null) throw new ArgumentNullException(nameof(viewGeometry));
        if (placementGeometry is null) throw new ArgumentNullException(nameof(placementGeometry));

        if (baseline.ElementId != viewGeometry.ElementId ||
            baseline.ElementId != placementGeometry.ElementId)
        {
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.ElementIdMismatch);
        }

        if (!TryBuildConvexFaces(viewGeometry, out IReadOnlyList<Point2D[]> faces))
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.InvalidOccupiedFace);

        // No model axis is available, so the axis is the longer side of the search bounds: a 400 x
        // 150 box gives (1, 0), and a square box also picks (1, 0).
        var axis = placementGeometry.SearchBounds.Width >= placementGeometry.SearchBounds.Height
            ? new Vector2D(1.0, 0.0)
            : new Vector2D(0.0, 1.0);
        // May be null when no occupied region contains the anchor; BuildProjectedGeometry then
        // returns null, which becomes NoVisibleOccupiedBody.
        var ring = SelectAnchorComponentOuterRing(placementGeometry);
        var lines = SectionInsulationCollisionBuilder.TryBuild(ring, axis,
            baseline.InsulationThicknessMm, liningThicknessMm: null, offsetAllEdges: false);

        // Blockers carry no connectors, bend or end-extension indices, and the anchor ring doubles
        // as the concave outline.
        var geometry = BuildProjectedGeometry(
            baseline, placementGeometry, faces, axis, null, null,
            ring, lines, baseline.InsulationThicknessMm, false, (null, null),
            PlacementAxisSource.BoundingBoxFallback);

        return geometry is null
            ? ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.NoVisibleOccupiedBody)
            : ViewElementPlacementProjectionResult.Success(geometry);
    }

    /// <summary>
    /// Used for ducts and pipes, whose primary axis comes from the model direction rather than from
    /// the drawn shape.
    /// </summary>
    private static ViewElementPlacementProjectionResult ProjectLinearHost(
        NormalizedElement element,
        ElementPlacementGeometry baseline,
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces,
        ViewCoordinateFrame frame)
    {
        // A pipe's axis is its end point minus its start point; other hosts use the stored
        // ModelAxis3D, which can be null.
        Vector3D? modelAxis = element switch
        {
            NormalizedPipe pipe => new Vector3D(
                pipe.EndPoint.X - pipe.StartPoint.X,
                pipe.EndPoint.Y - pipe.StartPoint.Y,
                pipe.EndPoint.Z - pipe.StartPoint.Z),
            _ => element.Geometry.ModelAxis3D
        };

        if (modelAxis is null)
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.MissingModelAxis);

        // An axis that projects to a vector no longer than DirectionTolerance means the host runs
        // along the view depth, so it is reported as end-on instead of falling back to another
        // axis.
        if (!TryNormalize(frame.ProjectModelDirectionToView(modelAxis.Value), out Vector2D primaryAxis))
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.EndOnElement);

        return FinishProjectedGeometry(
            element, baseline, placement, faces, primaryAxis, null, null, null, false);
    }

    /// <summary>
    /// An elbow here is a duct-fitting whose registered geometry behaviour is radius or mitered;
    /// instances with no registry definition use Default and are not elbows.
    /// </summary>
    private static bool IsSupportedElbow(NormalizedDuctFitting fitting)
    {
        InstanceGeometryBehavior geometryBehavior =
            InstanceBehaviorRegistry.GetDefinition(fitting.Group, fitting.InstanceName)?.GeometryBehavior ??
            InstanceGeometryBehavior.Default;

        return fitting.Group == ElementGroup.DuctFitting &&
            geometryBehavior is InstanceGeometryBehavior.DuctFittingElbowRadius or
            InstanceGeometryBehavior.DuctFittingElbowMitered;
    }

    /// <summary>
    /// Projects elements whose placement follows their drawn outline; unlike the linear hosts, a
    /// missing or end-on model axis falls back to the displayed body.
    /// </summary>
    private static ViewElementPlacementProjectionResult ProjectDisplayedBody(
        NormalizedElement element,
        ElementPlacementGeometry baseline,
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces,
        ViewCoordinateFrame frame,
        IReadOnlyList<PlanLine2D> interiorLines)
    {
        // Without an occupied region around the anchor no axis can be derived, so this fails
        // before any axis work.
        var ring = SelectAnchorComponentOuterRing(placement);
        if (ring is null)
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.NoVisibleOccupiedBody);

        Vector2D primaryAxis;
        PlacementAxisSource axisSource;
        // The model axis wins only if it both exists and projects to a usable view direction;
        // otherwise the axis comes from the longest edge of the anchor ring.
        if (element.Geometry.ModelAxis3D is Vector3D modelAxis &&
            TryNormalize(frame.ProjectModelDirectionToView(modelAxis), out Vector2D projectedAxis))
        {
            primaryAxis = projectedAxis;
            axisSource = PlacementAxisSource.ExplicitAxis;
        }
        else
        {
            primaryAxis = ResolveDisplayedBodyAxis(ring, placement.SearchBounds);
            axisSource = PlacementAxisSource.DisplayedBody;
        }

        // Null when the element type carries no connectors or none survive filtering; the geometry
        // then has no connectors.
        IReadOnlyList<ConnectorInfo>? connectors = ProjectVisibleConnectors(element, placement, frame);
        var geometry = FinishProjectedGeometry(element, baseline, placement, faces, primaryAxis,
            connectors, null, ring, false, false, axisSource, interiorLines);
        // BuildProjectedGeometry clears InstanceFacingAxis, so it is set back to the primary axis
        // only for elements whose baseline had one.
        if (geometry.Geometry is not null && baseline.InstanceFacingAxis.HasValue)
        {
            return ViewElementPlacementProjectionResult.Success(geometry.Geometry with
            {
                InstanceFacingAxis = primaryAxis
            });
        }

        return geometry;
    }

    /// <summary>
    /// Picks a view axis for a body with no usable model axis, giving the same sign for both
    /// directions of an edge.
    /// </summary>
    private static Vector2D ResolveDisplayedBodyAxis(
        IReadOnlyList<Point2D> ring,
        Rect2D bounds)
    {
        // Prefer the longest edge of the displayed body.
        var longestEdge = default(Vector2D);
        double longestEdgeLengthSquared = 0.0;
        // Strict greater-than keeps the first of equally long edges, so ties resolve in ring
        // order.
        for (int index = 0; index < ring.Count; index++)
        {
            var edge = ring[(index + 1) % ring.Count] - ring[index];
            double edgeLengthSquared = edge.DotProduct(edge);
            if (edgeLengthSquared <= longestEdgeLengthSquared) continue;

            longestEdge = edge;
            longestEdgeLengthSquared = edgeLengthSquared;
        }

        // Points the axis towards +X, or towards +Y when it is vertical within tolerance: an edge
        // (-3, 0) normalizes to (-1, 0) and is flipped to (1, 0); (0, -2) becomes (0, 1).
        if (TryNormalize(longestEdge, out Vector2D axis))
        {
            return axis.X < -DirectionTolerance ||
                   System.Math.Abs(axis.X) <= DirectionTolerance && axis.Y < 0.0
                ? axis * -1.0
                : axis;
        }

        // Reached when the ring is empty or every edge is shorter than the tolerance; the longer
        // side of the bounds decides, as in ProjectBlocker.
        return bounds.Width >= bounds.Height
            ? new Vector2D(1.0, 0.0)
            : new Vector2D(0.0, 1.0);
    }

    /// <summary>
    /// Converts model connectors into view-space position and direction pairs, keeping only those
    /// that show on the visible body.
    /// </summary>
    private static IReadOnlyList<ConnectorInfo>? ProjectVisibleConnectors(
        NormalizedElement element,
        PlacementGeometry placement,
        ViewCoordinateFrame frame)
    {
        // Pipe fittings, pipe accessories and flex ducts are not listed, so they never receive
        // connectors from this path.
        IReadOnlyList<NormalizedConnector>? connectors = element switch
        {
            NormalizedDuctFitting fitting => fitting.Connectors,
            NormalizedDuctAccessory accessory => accessory.Connectors,
            NormalizedAirTerminal terminal => terminal.Connectors,
            NormalizedMechanicalEquipment equipment => equipment.Connectors,
            NormalizedGenericModel generic => generic.Connectors,
            _ => null
        };

        if (connectors is null || connectors.Count == 0) return null;

        var projected = new List<ConnectorInfo>(connectors.Count);
        foreach (NormalizedConnector connector in connectors)
        {
            // A connector with no direction, or one pointing along the view depth, is dropped
            // rather than failing the whole projection.
            if (connector.Direction is not { } direction) continue;

            var modelDirection = new Vector3D(direction.X, direction.Y, direction.Z);
            if (!TryNormalize(frame.ProjectModelDirectionToView(modelDirection), out Vector2D viewDirection))
                continue;

            Point2D position = frame.ProjectModelPointToViewMm(connector.Origin);
            // Connectors that project more than ConnectorBoundaryToleranceMm outside every
            // occupied region are dropped.
            if (!IsInsideOrNearOccupiedBody(
                placement.OccupiedRegions,
                position,
                ConnectorBoundaryToleranceMm))
            {
                continue;
            }

            projected.Add(new ConnectorInfo(position, viewDirection));
        }

        // An empty list is returned as null so callers see a single "no connectors" value.
        return projected.Count == 0 ? null : projected;
    }

    /// <summary>
    /// Elbows need exactly two connectors with usable directions; unlike ProjectVisibleConnectors,
    /// a bad connector fails the whole projection instead of being skipped.
    /// </summary>
    private static ViewElementPlacementProjectionResult ProjectElbow(
        NormalizedDuctFitting fitting,
        ElementPlacementGeometry baseline,
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces,
        ViewCoordinateFrame frame)
    {
        InstanceGeometryBehavior geometryBehavior =
            InstanceBehaviorRegistry.GetDefinition(fitting.Group, fitting.InstanceName)?.GeometryBehavior ??
            InstanceGeometryBehavior.Default;
        if (fitting.Group != ElementGroup.DuctFitting ||
            geometryBehavior is not (InstanceGeometryBehavior.DuctFittingElbowRadius or
                InstanceGeometryBehavior.DuctFittingElbowMitered))
        {
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.UnsupportedElement);
        }

        if (fitting.Connectors.Count != 2)
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.MissingConnectorGeometry);

        var projectedConnectors = new List<(Point2D Position, Vector2D? Direction, ElbowArmView View)>(2);
        foreach (NormalizedConnector connector in fitting.Connectors)
        {
            if (connector.Direction is not { } direction)
                return ViewElementPlacementProjectionResult.Fail(
                    ViewElementPlacementProjectionFailure.MissingConnectorGeometry);

            var modelDirection = new Vector3D(direction.X, direction.Y, direction.Z);
            // The direction is normalized in 3D before taking its depth component, so the
            // classifier receives a component of a unit vector regardless of the stored length.
            double modelDirectionLength = Length(modelDirection);
            if (modelDirectionLength <= DirectionTolerance)
                return ViewElementPlacementProjectionResult.Fail(
                    ViewElementPlacementProjectionFailure.MissingConnectorGeometry);

            var unitModelDirection = new Vector3D(
                modelDirection.X / modelDirectionLength,
                modelDirection.Y / modelDirectionLength,
                modelDirection.Z / modelDirectionLength);
            double viewDepthComponent = frame.GetViewDepthComponent(unitModelDirection);
            ElbowArmView view = ElbowViewClassifier.ClassifyArm(viewDepthComponent);
            Logger.Info($"DBG elbow projection id={fitting.ElementId} connector={projectedConnectors.Count} " +
                $"dir=({unitModelDirection.X:F2},{unitModelDirection.Y:F2},{unitModelDirection.Z:F2}) " +
                $"depth={System.Math.Abs(viewDepthComponent):F3} arm={view}");

            // Arms not classified as in the view plane keep a null direction and skip the
            // body-boundary check; only in-plane arms must project to a usable direction and lie
            // on the visible body.
            Vector2D? viewDirection = null;
            if (view == ElbowArmView.InViewPlane)
            {
                if (!TryNormalize(frame.ProjectModelDirectionToView(unitModelDirection),
                    out Vector2D projectedDirection))
                {
                    return ViewElementPlacementProjectionResult.Fail(
                        ViewElementPlacementProjectionFailure.MissingConnectorGeometry);
                }

                viewDirection = projectedDirection;
            }

            Point2D position = frame.ProjectModelPointToViewMm(connector.Origin);
            if (view == ElbowArmView.InViewPlane &&
                !IsInsideOrNearOccupiedBody(
                    placement.OccupiedRegions,
                    position,
                    ConnectorBoundaryToleranceMm))
            {
                Logger.Info($"DBG elbow projection id={fitting.ElementId} connector={projectedConnectors.Count} " +
                    $"outsideBody=true arm={view}");
                return ViewElementPlacementProjectionResult.Fail(
                    ViewElementPlacementProjectionFailure.ConnectorOutsideVisibleBody);
            }

            projectedConnectors.Add((position, viewDirection, view));
        }

        // The presentation depends only on the two arm classifications, in connector order.
        ElbowViewPresentation presentation = ElbowViewClassifier.ClassifyElbow(
            projectedConnectors[0].View,
            projectedConnectors[1].View);
        IReadOnlyList<Point2D>? anchorRing = SelectAnchorComponentOuterRing(placement);

        // With one arm in the view plane, that arm's direction becomes the primary axis, it is the
        // only connector passed on, no bend is built and the oblique elbow zones flag is set.
        if (presentation == ElbowViewPresentation.OneArmInViewPlane)
        {
            var viewPlaneConnector = projectedConnectors.Single(
                connector => connector.View == ElbowArmView.InViewPlane);
            ConnectorInfo[] connectors = new[]
            {
                new ConnectorInfo(viewPlaneConnector.Position, viewPlaneConnector.Direction!.Value)
            };

            return FinishProjectedGeometry(
                fitting, baseline, placement, faces,
                viewPlaneConnector.Direction!.Value,
                connectors, null, anchorRing, true,
                usesObliqueElbowZones: true);
        }

        // Both arms along the view depth is reported as a plan singularity; every other
        // presentation that is neither one nor both arms in plane is reported as outside the view.
        if (presentation != ElbowViewPresentation.BothArmsInViewPlane)
        {
            return ViewElementPlacementProjectionResult.Fail(
                presentation == ElbowViewPresentation.BothArmsAlongViewDepth
                    ? ViewElementPlacementProjectionFailure.ElbowPlanSingularity
                    : ViewElementPlacementProjectionFailure.ElbowOutsideView);
        }

        ConnectorInfo[] planarConnectors = projectedConnectors.Select(
            connector => new ConnectorInfo(connector.Position, connector.Direction!.Value)).ToArray();

        // For a planar elbow the primary axis runs from the first connector's position to the
        // second's; coincident positions cannot give an axis and fail.
        if (!TryNormalize(
            planarConnectors[1].Position - planarConnectors[0].Position,
            out Vector2D primaryAxis))
        {
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.MissingConnectorGeometry);
        }

        var stationsAndDirections = planarConnectors.Select(
            connector => (connector.Position, (Vector2D?)connector.Direction)).ToArray();

        // The arc solver receives both connector stations, their directions, the fitting's end
        // extensions and centreline radius; a null arc means no bend can be built.
        ElbowArc? arc = ElbowApexSolver.TryResolveArc(
            planarConnectors[0].Position,
            planarConnectors[0].Direction,
            planarConnectors[1].Position,
            planarConnectors[1].Direction,
            fitting.TopExtensionMm,
            fitting.BottomExtensionMm,
            stationsAndDirections,
            fitting.CenterlineRadiusMm);
        if (arc is null)
            return ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.BendGeometryUnavailable);

        var bend = new BendGeometry(
            arc.Value.Center,
            arc.Value.Radius,
            arc.Value.StartAngle,
            arc.Value.SweepAngle,
            arc.Value.StraightLengthA,
            arc.Value.StraightLengthB);

        return FinishProjectedGeometry(
            fitting, baseline, placement, faces, primaryAxis,
            planarConnectors, bend, anchorRing, true);
    }

    /// <summary>
    /// Shared final step of every element strategy: works out wrap thickness, insulation lines and
    /// elbow extension indices, then builds the view geometry.
    /// </summary>
    private static ViewElementPlacementProjectionResult FinishProjectedGeometry(
        NormalizedElement element,
        ElementPlacementGeometry baseline,
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces,
        Vector2D primaryAxis,
        IReadOnlyList<ConnectorInfo>? connectors,
        BendGeometry? bend,
        IReadOnlyList<Point2D>? concaveOutline,
        bool offsetAllInsulationEdges,
        bool usesObliqueElbowZones = false,
        PlacementAxisSource axisSource = PlacementAxisSource.ExplicitAxis,
        IReadOnlyList<PlanLine2D>? interiorLines = null)
    {
        // The insulation lines are built from the ring that contains the anchor, which may be
        // null; the concave outline passed in is used only as the stored outline.
        var ring = SelectAnchorComponentOuterRing(placement);
        (double? insulationThickness, double? liningThickness) = ResolveWrapThickness(
            element, baseline);
        IReadOnlyList<ElementCollisionLine> insulationLines = SectionInsulationCollisionBuilder.TryBuild(
            ring, primaryAxis, insulationThickness, liningThickness, offsetAllInsulationEdges);

        // Copy the construction-time end-extension assignment onto the projected
        // bend slot.
        (int? topConnectorIndex, int? bottomConnectorIndex) =
            element is NormalizedDuctFitting host && connectors is not null && connectors.Count == 2
                ? ElementGeometryBuilder.ResolveElbowExtensionConnectorIndices(
                    host.TopExtensionMm, host.BottomExtensionMm, connectors, bend)
                : (null, null);

        // A null geometry, which happens only when no occupied region contains the anchor, becomes
        // NoVisibleOccupiedBody.
        var geometry = BuildProjectedGeometry(
            baseline, placement, faces, primaryAxis,
            connectors, bend, concaveOutline,
            CombineVisibleLines(insulationLines, interiorLines, baseline.Semantics),
            insulationThickness, usesObliqueElbowZones, (topConnectorIndex, bottomConnectorIndex),
            axisSource);

        return geometry is null
            ? ViewElementPlacementProjectionResult.Fail(
                ViewElementPlacementProjectionFailure.NoVisibleOccupiedBody)
            : ViewElementPlacementProjectionResult.Success(geometry);
    }

    /// <summary>
    /// Appends drawn interior lines as InteriorFeature collision lines, but only when there are any
    /// and the semantics say the element has interior collision features.
    /// </summary>
    private static IReadOnlyList<ElementCollisionLine> CombineVisibleLines(
        IReadOnlyList<ElementCollisionLine> insulationLines,
        IReadOnlyList<PlanLine2D>? drawnLines,
        ElementPlacementSemantics semantics)
    {
        if (drawnLines is not { Count: > 0 } ||
            !semantics.HasInteriorCollisionFeatures)
        {
            return insulationLines;
        }

        // Insulation lines come first in the combined list, then the drawn interior lines in their
        // given order.
        var combined = new List<ElementCollisionLine>(
            (insulationLines?.Count ?? 0) + drawnLines.Count);
        if (insulationLines is not null) combined.AddRange(insulationLines);
        foreach (PlanLine2D line in drawnLines)
            combined.Add(new ElementCollisionLine(
                line, ElementCollisionLineKind.InteriorFeature));
        return combined;
    }

    /// <summary>
    /// Only ducts contribute a lining thickness; flex ducts and pipes use their own insulation
    /// value, and every other element keeps the baseline's.
    /// </summary>
    private static (double? Insulation, double? Lining) ResolveWrapThickness(
        NormalizedElement element,
        ElementPlacementGeometry baseline) => element switch
    {
        NormalizedDuct duct => (duct.InsulationThickness, duct.LiningThickness),
        NormalizedFlexDuct flex => (flex.InsulationThickness, null),
        NormalizedPipe pipe => (pipe.InsulationThicknessMm, null),
        _ => (baseline.InsulationThicknessMm, null)
    };

    /// <summary>
    /// Returns the baseline record with every view-dependent member replaced; members not listed in
    /// the with-expression are carried over unchanged.
    /// </summary>
    private static ElementPlacementGeometry? BuildProjectedGeometry(
        ElementPlacementGeometry baseline,
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces,
        Vector2D primaryAxis,
        IReadOnlyList<ConnectorInfo>? connectors,
        BendGeometry? bend,
        IReadOnlyList<Point2D>? concaveOutline,
        IReadOnlyList<ElementCollisionLine> visibleLines,
        double? insulationThicknessMm,
        bool usesObliqueElbowZones,
        (int? TopExtensionConnectorIndex, int? BottomExtensionConnectorIndex) extensionIndices,
        PlacementAxisSource axisSource)
    {
        // A null ring means the anchor lies in no occupied region; the caller turns this into
        // NoVisibleOccupiedBody.
        var ring = SelectAnchorComponentOuterRing(placement);
        if (ring is null) return null;

        // The secondary axis is the primary turned a quarter turn counter-clockwise, so (1, 0)
        // gives (0, 1).
        Vector2D secondaryAxis = primaryAxis.Rotate90CCW();
        // Extents are measured from the anchor, not from the ring's centre, so an off-centre
        // anchor yields the larger of the two sides.
        double primaryExtent = MaximumDistanceFromAnchor(
            ring, placement.ViewAnchorPointMm, primaryAxis);
        double secondaryExtent = MaximumDistanceFromAnchor(
            ring, placement.ViewAnchorPointMm, secondaryAxis);

        // Rotation is the primary axis angle in radians from atan2, so (0, 1) gives π/2. Members
        // that describe model-space shapes, such as OrientedBox, FootprintOBBs and the connector
        // axes, are cleared rather than carried over.
        return baseline with
        {
            Center = placement.ViewAnchorPointMm,
            Rotation = System.Math.Atan2(primaryAxis.Y, primaryAxis.X),
            BoundingBox = placement.SearchBounds,
            OrientedBox = null,
            PrimaryAxis = primaryAxis,
            PrimaryAxisSource = axisSource,
            PrimaryExtent = primaryExtent,
            SecondaryExtent = secondaryExtent,
            FootprintOBBs = null,
            FootprintPolygons = BuildFootprintPolygons(placement, faces),
            VisibleLines = visibleLines,
            Connectors = connectors,
            Bend = bend,
            StartConnectorAxis = null,
            EndConnectorAxis = null,
            InstanceFacingAxis = null,
            VisibleGraphics = null,
            OccupiedRegions = placement.OccupiedRegions,
            ConcaveOutline = concaveOutline,
            InsulationThicknessMm = insulationThicknessMm,
            UsesObliqueElbowZones = usesObliqueElbowZones,
            TopExtensionConnectorIndex = extensionIndices.TopExtensionConnectorIndex,
            BottomExtensionConnectorIndex = extensionIndices.BottomExtensionConnectorIndex
        };
    }

    /// <summary>
    /// Prefers a convex partition of the occupied regions over the drawn faces, but only when it is
    /// non-empty and has no more pieces than there are faces: with three faces, a two-piece
    /// partition is used while a four-piece one falls back to the faces.
    /// </summary>
    private static IReadOnlyList<Point2D[]> BuildFootprintPolygons(
        PlacementGeometry placement,
        IReadOnlyList<Point2D[]> faces)
    {
        var source = ConvexPartition2D.Decompose(placement.OccupiedRegions);
        return source.Count > 0 && source.Count <= faces.Count ? source : faces;
    }

    /// <summary>
    /// Each usable body region must be a convex polygon with non-zero area; one bad region makes
    /// the whole call fail instead of being skipped.
    /// </summary>
    private static bool TryBuildConvexFaces(
        ElementViewGeometry viewGeometry,
        out IReadOnlyList<Point2D[]> faces)
    {
        var built = new List<Point2D[]>(viewGeometry.BodyRegions.Count);
        foreach (IReadOnlyList<ViewPointMm> ring in viewGeometry.BodyRegions)
        {
            // Null rings and rings with fewer than three points are skipped silently, unlike
            // degenerate or non-convex rings.
            if (ring is null || ring.Count < 3) continue;
            var points = ring.Select(point => point.Position).ToArray();
            // A ring whose absolute signed area is within DirectionTolerance counts as degenerate
            // and fails the call.
            if (System.Math.Abs(SignedArea(points)) <= DirectionTolerance || !IsConvex(points))
            {
                faces = Array.Empty<Point2D[]>();
                return false;
            }

            built.Add(points);
        }

        faces = built;
        // Also false when every region was skipped, so an element with no drawn body yields
        // InvalidOccupiedFace.
        return built.Count > 0;
    }

    /// <summary>
    /// Accepts either winding; near-collinear corners whose cross product is within tolerance count
    /// as neither a left nor a right turn.
    /// </summary>
    private static bool IsConvex(IReadOnlyList<Point2D> polygon)
    {
        bool hasPositive = false;
        bool hasNegative = false;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2D a = polygon[i];
            Point2D b = polygon[(i + 1) % polygon.Count];
            Point2D c = polygon[(i + 2) % polygon.Count];
            // Cross product of the edge a→b with the edge b→c: positive is a left turn, negative a
            // right turn.
            double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            if (cross > DirectionTolerance) hasPositive = true;
            else if (cross < -DirectionTolerance) hasNegative = true;
            if (hasPositive && hasNegative) return false;
        }

        // A polygon whose corners are all collinear has no turn at all and is not convex.
        return hasPositive || hasNegative;
    }

    /// <summary>
    /// Among the occupied regions that contain the anchor point, returns the one with the smallest
    /// absolute area; null when none contains it.
    /// </summary>
    private static IReadOnlyList<Point2D>? SelectAnchorComponentOuterRing(PlacementGeometry placement) =>
        placement.OccupiedRegions
            .Where(ring => PolygonUnion2D.ContainsPoint([ring], placement.ViewAnchorPointMm))
            .OrderBy(ring => System.Math.Abs(SignedArea(ring)))
            .FirstOrDefault();

    /// <summary>
    /// Largest absolute projection of any ring point onto the axis, measured from the anchor; 0 for
    /// an empty ring.
    /// </summary>
    private static double MaximumDistanceFromAnchor(
        IReadOnlyList<Point2D> componentOuterRing,
        Point2D anchor,
        Vector2D axis)
    {
        double maximum = 0.0;
        foreach (Point2D point in componentOuterRing)
        {
            var delta = point - anchor;
            maximum = System.Math.Max(maximum, System.Math.Abs(delta.DotProduct(axis)));
        }

        return maximum;
    }

    /// <summary>
    /// True when the point lies inside the union of the regions or within the tolerance of any
    /// region edge.
    /// </summary>
    private static bool IsInsideOrNearOccupiedBody(
        IReadOnlyList<IReadOnlyList<Point2D>> occupiedRegions,
        Point2D point,
        double toleranceMm)
    {
        // The containment test runs first, so the edge scan is only needed for points outside
        // every region.
        if (PolygonUnion2D.ContainsPoint(occupiedRegions, point)) return true;

        // Squared distances are compared against the squared tolerance, so no square root is
        // taken.
        double toleranceSquared = toleranceMm * toleranceMm;
        foreach (IReadOnlyList<Point2D> ring in occupiedRegions)
        {
            for (int index = 0; index < ring.Count; index++)
            {
                Point2D start = ring[index];
                Point2D end = ring[(index + 1) % ring.Count];
                if (SquaredDistanceToSegment(point, start, end) <= toleranceSquared)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Squared distance from a point to the closest point of a segment: for point (5, 2) and
    /// segment (0, 0)-(10, 0) the ratio is 0.5, the nearest point (5, 0) and the result 4.
    /// </summary>
    private static double SquaredDistanceToSegment(Point2D point, Point2D start, Point2D end)
    {
        var segment = end - start;
        double lengthSquared = segment.DotProduct(segment);
        // A segment of near-zero length is treated as a single point to avoid dividing by zero.
        if (lengthSquared <= 1.0e-12)
        {
            var delta = point - start;
            return delta.DotProduct(delta);
        }

        // Clamping the projection ratio to [0, 1] measures to an end point when the foot of the
        // perpendicular falls outside the segment.
        double ratio = System.Math.Max(
            0.0,
            System.Math.Min(1.0, (point - start).DotProduct(segment) / lengthSquared));
        var nearest = start + segment * ratio;
        var offset = point - nearest;
        return offset.DotProduct(offset);
    }

    /// <summary>
    /// Vectors no longer than DirectionTolerance are rejected and normalized is set to the default
    /// vector.
    /// </summary>
    private static bool TryNormalize(Vector2D vector, out Vector2D normalized)
    {
        if (vector.Length <= DirectionTolerance)
        {
            normalized = default;
            return false;
        }

        normalized = vector.Normalize();
        return true;
    }

    /// <summary>
    /// Euclidean length of a 3D vector.
    /// </summary>
    private static double Length(Vector3D vector) =>
        System.Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);

    /// <summary>
    /// Shoelace formula: positive for a counter-clockwise ring in y-up axes, so the unit square
    /// (0,0), (1,0), (1,1), (0,1) gives 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2D> ring)
    {
        double sum = 0.0;
        for (int i = 0; i < ring.Count; i++)
        {
            Point2D a = ring[i];
            Point2D b = ring[(i + 1) % ring.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        return sum / 2.0;
    }
}
