/*
 * Reads plan geometry and connector topology from Revit elements into the raw records that
 * RevitDataBuilder accumulates. AttachDrawnPlanLines overwrites plan lines already stored on the
 * accumulator's duct fittings, so it must run after those fittings have been added.
 * ExtractPlanOutline and ExtractPlanLines memoize each element's result in the supplied read
 * caches, so repeated requests skip the extractors. ConnectorExtractor turns a connector manager
 * into RawConnector records, wrapping most Revit property reads in helpers that turn
 * InvalidOperationException into null or false. ParameterReader tries a list of alternative
 * parameter names per value and converts the first usable one to millimetres or degrees.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;
using OperationCanceledException = System.OperationCanceledException;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Replaces the derived plan lines of linear HVAC hosts that have section interior lines with the
    /// interior lines read from Revit's drawn linework of the active view. When requested, the kept
    /// drawing is read first, then an isolated capture is tried; otherwise the drawn points are captured
    /// from the view directly.
    /// A failed capture keeps the derived plan lines and is logged; an unmatched host keeps its own.
    /// </summary>
    private static void AttachDrawnPlanLines(
        Document doc,
        View activeView,
        IReadOnlyList<(Element Element, ElementGroup Group, string CategoryName)> hosts,
        double viewScale,
        RevitDataBuilder.TaggingDataAccumulator accumulator,
        bool readKeptDrawing)
    {
        // Only duct, flex duct, fabrication duct, fitting and accessory hosts whose placement
        // semantics report section interior lines become candidates. Their ids go into a set, so
        // repeated hosts collapse and the membership tests in the loop below are cheap.
        var sectionInteriorCandidates = hosts
            .Where(host =>
                host.Group is ElementGroup.Duct or ElementGroup.FabricationDuct or ElementGroup.FlexDuct or ElementGroup.DuctFitting
                    or ElementGroup.FabricationDuctFitting or ElementGroup.DuctAccessory or ElementGroup.FabricationDuctAccessory
                && ElementPlacementSemanticsResolver.Resolve(host.Group, host.CategoryName).HasSectionInteriorLines)
            .Select(host => host.Element.Id.GetIdValue())
            .ToHashSet();
        // With no candidates the capture is skipped entirely, so its cost is never paid for views
        // without such elements.
        if (sectionInteriorCandidates.Count == 0)
        {
            return;
        }

        // The edge tolerance grows with the view scale but never drops below 1 mm. At scale 50 it
        // is 0.18 × 50 = 9 mm; at scale 4 the product 0.72 is raised to 1.0.
        var edgeToleranceMm = Math.Max(1.0, 0.18 * viewScale);
        DrawnViewBodyCapture capture;
        try
        {
            // This frame has a zero origin and axes along X, Y and Z, so the capture applies no
            // rotation or offset to the points it returns.
            var frame = new Galvoto.Compute.Placement.ViewCoordinateFrame(
                new Point3D(0, 0, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));

            // When readKeptDrawing is false, capture starts as null so the direct capture below
            // runs. When it is true, the direct capture still runs as a last fallback if both the
            // kept read and the isolated capture return null.
            capture = readKeptDrawing
                ? CachedDrawnViewBody.TryRead(doc, activeView, sectionInteriorCandidates, frame, "drawn plan lines", true)
                    ?? IsolatedDrawnViewBody.TryCapture(doc, activeView, sectionInteriorCandidates, frame, "drawn plan lines")
                : null;
            // The direct capture takes the candidates as a list and leaves out model categories,
            // so only the view's drawn linework for those elements is collected.
            capture ??= RevitDrawnViewBodyExporter.CaptureDrawnPoints(
                doc,
                activeView,
                sectionInteriorCandidates.ToList(),
                frame,
                includeModelCategories: false);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit's cancellation is rethrown so a user cancel is not swallowed by the general
            // catch below.
            throw;
        }
        catch (OperationCanceledException)
        {
            // The .NET cancellation type is also rethrown for the same reason; the alias at the
            // top of the file keeps it distinct from Revit's class of the same name.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure leaves every fitting's PlanLines untouched. The warning includes
            // the candidate count and the exception's type and message.
            Logger.Warn(
                $"RevitDataBuilder: drawn plan linework unavailable for {sectionInteriorCandidates.Count} " +
                $"element(s), keeping their plain plan lines. {exception.GetType().Name}: {exception.Message}");
            // Returning here means the loop below never runs, so no fitting is partially updated.
            return;
        }

        var generatedPlanLineCount = 0;
        // An index loop is used because each matched entry is replaced in place with a new record
        // built by `with`.
        for (var index = 0; index < accumulator.DuctFittings.Count; index++)
        {
            var fitting = accumulator.DuctFittings[index];
            // Fittings that are not candidates keep their derived plan lines.
            if (!sectionInteriorCandidates.Contains(fitting.ElementId.ElementId))
            {
                continue;
            }
            // A candidate with no drawn segments in the capture keeps its derived plan lines and
            // is not counted.
            if (!capture.SegmentsByElementId.TryGetValue(fitting.ElementId.ElementId, out var drawnSegments))
            {
                continue;
            }

            // Drawn segments are reduced to interior lines, with segments compared against the
            // scale-based edge tolerance computed above.
            var interiorLines = RevitViewGeometryExtractor.ToInteriorLines(drawnSegments, edgeToleranceMm);
            // The drawn lines carry only X and Y, so both endpoints take the fitting origin's Z to
            // sit at the fitting's elevation, and each line keeps its thickness.
            var planLines = interiorLines
                .Select(line => new RawLineSegment(
                    new RawPoint(line.Start.X, line.Start.Y, fitting.Origin.Z),
                    new RawPoint(line.End.X, line.End.Y, fitting.Origin.Z),
                    line.ThicknessMm))
                .ToList();
            // A matched fitting is replaced even when ToInteriorLines yields nothing, which leaves
            // it with an empty list, and it still counts toward the logged total.
            accumulator.DuctFittings[index] = fitting with { PlanLines = planLines };
            generatedPlanLineCount++;
        }

        // The count covers replaced duct fittings only. The denominator is every candidate host,
        // so the two numbers can differ.
        Logger.Info(
            $"RevitDataBuilder: plan lines read from Revit's drawn linework for {generatedPlanLineCount} " +
            $"of {sectionInteriorCandidates.Count} element(s).");
    }

    private IReadOnlyList<RawPoint> ExtractPlanOutline(
        Element element,
        View activeView,
        RevitExtractionReadCaches readCaches,
        bool includeViewOnlyExtent = false)
    {
        // The cache key is the element id alone.
        var key = element.Id.GetIdValue();
        if (readCaches.PlanOutlines.TryGetValue(key, out var cached))
        {
            // A cache hit is recorded as a zero-duration timing, so diagnostics can count reuses
            // separately from real extractions.
            AutoTagPerformanceDiagnosticsLogger.RecordTiming("geometry.outline.reused", 0);
            return cached;
        }

        // The flag decides whether the outline also takes in the element's view-only extent or
        // uses the plain extraction.
        var points = includeViewOnlyExtent
            ? _planOutlineExtractor.ExtractWithViewOnlyExtent(element, activeView)
            : _planOutlineExtractor.Extract(element, activeView);
        readCaches.PlanOutlines.Store(key, points);
        return points;
    }

    private IReadOnlyList<RawLineSegment> ExtractPlanLines(
        Document doc,
        Element element,
        View activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        // The key pairs the element id with the view scale, so the same element at a different
        // scale is extracted again rather than reused.
        var key = (ElementId: element.Id.GetIdValue(), ViewScale: viewScale);
        if (readCaches.PlanLineSets.TryGetValue(key, out var cached))
        {
            AutoTagPerformanceDiagnosticsLogger.RecordTiming("geometry.plan-lines.reused", 0);
            return cached;
        }

        // The shared PlanLines cache is passed down so the extractor can reuse lower-level line
        // reads across elements.
        var lines = _planLineExtractor.Extract(
            doc,
            element,
            activeView,
            viewScale,
            readCaches.PlanLines);
        readCaches.PlanLineSets.Store(key, lines);
        return lines;
    }

    /// <summary>
    /// Every mechanical equipment instance uses its plan outline unless its name is exactly
    /// "Sensor"; the ordinal comparison is case-sensitive.
    /// </summary>
    private static bool ShouldUseMechanicalEquipmentPlanOutline(string instanceName) =>
        !string.Equals(instanceName, "Sensor", StringComparison.Ordinal);

    private readonly record struct FabricationElbowDimensions(
        double? TopExtensionMm,
        double? BottomExtensionMm,
        double? CenterlineRadiusMm);

    // ──────────────────────────────────────────────
    // Connector reader
    // ──────────────────────────────────────────────
    private static class ConnectorExtractor
    {
        /// <summary>
        /// A mated connector counts only if its origin lies within 1 mm of the host connector's
        /// origin. The check compares squared distances against 1.0.
        /// </summary>
        private const double MatedConnectorOriginToleranceMm = 1.0;

        /// <summary>
        /// With inference off, a connector whose own coordinate system gives no direction gets a
        /// null Direction.
        /// </summary>
        public static IReadOnlyList<RawConnector> Extract(ConnectorManager? manager, ElementId hostId) =>
            Extract(manager, hostId, inferDirectionFromMatedConnector: false);

        /// <summary>
        /// For flex ducts, a missing own direction falls back to the direction of a mated connector
        /// at the same origin.
        /// </summary>
        public static IReadOnlyList<RawConnector> ExtractFlexDuct(ConnectorManager? manager, ElementId hostId) =>
            Extract(manager, hostId, inferDirectionFromMatedConnector: true);

        private static IReadOnlyList<RawConnector> Extract(
            ConnectorManager? manager,
            ElementId hostId,
            bool inferDirectionFromMatedConnector)
        {
            // The timing scope is disposed when the method exits, so it also covers the early
            // return for a null manager.
            using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.connectors");
            var result = new List<RawConnector>();
            // A null manager yields an empty list rather than null.
            if (manager == null) return result;

            int danglingRefs = 0;
            foreach (Connector conn in manager.Connectors)
            {
                // Only End, Curve and Physical connectors produce records; any other type is
                // skipped and adds nothing to the result.
                if (!IsPhysicalTopologyConnector(conn.ConnectorType))
                    continue;

                var origin = TryReadOrigin(conn);
                // A connector whose origin cannot be read is dropped entirely rather than emitted
                // without a position.
                if (origin == null) continue;

                var connectedIds = new List<long>();
                var connectedGroups = new List<ElementGroup>();
                // The list of mated connectors is allocated only when inference is on. Otherwise
                // it stays null and the `?.Add` below does nothing.
                var connectedPhysicalRefs = inferDirectionFromMatedConnector ? new List<Connector>() : null;
                // If IsConnected cannot be read, the connector counts as unconnected, and its
                // references are not walked.
                bool connected = TryReadIsConnected(conn);
                if (connected)
                {
                    foreach (Connector r in conn.AllRefs)
                    {
                        var owner = r.Owner;
                        // References without an owner are counted and reported once after the loop
                        // instead of failing the element.
                        if (owner == null)
                        {
                            danglingRefs++;
                            continue;
                        }
                        // References back to the host itself are skipped, so an element never
                        // lists itself as connected.
                        if (owner.Id == hostId)
                            continue;
                        if (!IsPhysicalTopologyConnector(r.ConnectorType))
                            continue;

                        connectedPhysicalRefs?.Add(r);
                        connectedIds.Add(owner.Id.GetIdValue());
                        // An owner without a mapped group still adds its id but no group. The id
                        // and group lists can therefore differ in length and are not
                        // index-aligned.
                        var mappedGroup = ElementGroupResolver.GetGroup(owner);
                        if (mappedGroup.HasValue)
                            connectedGroups.Add(mappedGroup.Value);
                    }
                }

                string flowName;
                // An unreadable flow direction is recorded as the text "None".
                try { flowName = conn.Direction.ToString(); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { flowName = "None"; }

                // The connector's own BasisZ wins. The mated fallback runs only when inference is
                // on and the own direction is null.
                var direction = ReadDirection(conn) ?? (connectedPhysicalRefs is null
                    ? null
                    : ReadDirectionFromMatedConnector(origin, connectedPhysicalRefs));

                // Width and Height are filled only for rectangular or oval shapes and Diameter
                // only for round ones. Each helper reads the shape again.
                result.Add(new RawConnector(
                    Id: conn.Id,
                    IsConnected: connected,
                    ConnectedToElementIds: connectedIds.Select(ElementKey.Host).ToArray(),
                    FlowDirection: flowName,
                    Origin: origin,
                    Width: ReadWidth(conn),
                    Height: ReadHeight(conn),
                    Diameter: ReadDiameter(conn),
                    Direction: direction,
                    ConnectedElementGroups: connectedGroups,
                    ConnectorType: conn.ConnectorType.ToString(),
                    ConnectorShape: TryReadShape(conn)?.ToString()));
            }

            if (danglingRefs > 0)
            {
                // One note is written per host element, whatever the number of owner-less
                // references.
                Trail.Note(
                    "Extract.Connectors",
                    $"element {hostId.GetIdValue()} has {danglingRefs} " +
                    "connected connector reference(s) with no owner; they were not followed");
            }

            return result;
        }

        private static RawPoint? ReadDirectionFromMatedConnector(
            RawPoint hostOrigin,
            IReadOnlyList<Connector> connectedPhysicalRefs)
        {
            // Deterministic Revit identity order, independent of connector reference collection order.
            var bestDistanceSquared = double.PositiveInfinity;
            // Starting from maximum ids and infinite distance lets the first in-tolerance
            // candidate always win. Ties then go to the lower owner id, then the lower connector
            // id. For example, two candidates at 0.25 mm² owned by 7 and 5 resolve to owner 5.
            var bestOwnerId = long.MaxValue;
            var bestConnectorId = int.MaxValue;
            RawPoint? selectedDirection = null;
            foreach (var connector in connectedPhysicalRefs)
            {
                var origin = TryReadOrigin(connector);
                var direction = ReadDirection(connector);
                // Candidates missing an origin or a direction cannot be compared and are skipped.
                if (origin is null || direction is null)
                    continue;

                var dx = origin.X - hostOrigin.X;
                var dy = origin.Y - hostOrigin.Y;
                var dz = origin.Z - hostOrigin.Z;
                var distanceSquared = dx * dx + dy * dy + dz * dz;
                // A mated origin 1.2 mm away gives 1.44 > 1.0 and is skipped.
                if (distanceSquared > MatedConnectorOriginToleranceMm * MatedConnectorOriginToleranceMm)
                    continue;

                var ownerId = connector.Owner.Id.GetIdValue();
                // The 1e-12 margin treats nearly equal squared distances as ties, so
                // floating-point noise does not override the identity order.
                var isCloser = distanceSquared < bestDistanceSquared - 1e-12;
                var isTieWithLowerIdentity = Math.Abs(distanceSquared - bestDistanceSquared) <= 1e-12
                    && (ownerId < bestOwnerId || ownerId == bestOwnerId && connector.Id < bestConnectorId);
                if (isCloser || isTieWithLowerIdentity)
                {
                    bestDistanceSquared = distanceSquared;
                    bestOwnerId = ownerId;
                    bestConnectorId = connector.Id;
                    selectedDirection = direction;
                }
            }

            // If no candidate passed, null is returned and the connector keeps a null Direction.
            if (selectedDirection is null)
                return null;

            // RawConnector.Direction points from this connector's origin back toward the mated
            // connector's body, so the mated connector's direction is inverted.
            return new RawPoint(
                -selectedDirection.X,
                -selectedDirection.Y,
                -selectedDirection.Z);
        }

        public static bool TryReadClassificationConnectorData(
            FabricationPart fabricationPart,
            out bool hasOval,
            out (double? WidthMm, double? HeightMm, double? DiameterMm) connectorDimensions)
        {
            // The out values are set first, so every false return leaves hasOval false and all
            // dimensions null.
            hasOval = false;
            connectorDimensions = default;
            ConnectorManager? manager;
            try
            {
                manager = fabricationPart.ConnectorManager;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Reading the connector manager itself can throw, which also yields false.
                return false;
            }

            if (manager == null)
                return false;

            double? firstWidthMm = null;
            double? firstHeightMm = null;
            double? firstDiameterMm = null;
            try
            {
                foreach (Connector connector in manager.Connectors)
                {
                    var shape = TryReadShape(connector);
                    // A single unreadable shape aborts the whole summary with false.
                    if (!shape.HasValue)
                        return false;

                    // The oval check runs before the type and origin filter, so any connector type
                    // can set hasOval.
                    if (shape.Value == ConnectorProfileType.Oval)
                        hasOval = true;
                    if (!IsPhysicalTopologyConnector(connector.ConnectorType) || TryReadOrigin(connector) == null)
                        continue;

                    double? width;
                    double? height;
                    switch (shape.Value)
                    {
                        case ConnectorProfileType.Round:
                            // Only the first round physical connector with a readable diameter is
                            // kept; later ones are ignored.
                            if (firstDiameterMm == null)
                                firstDiameterMm = TryReadDimension(() => connector.Radius * 2);
                            break;
                        case ConnectorProfileType.Rectangular:
                            width = TryReadDimension(() => connector.Width);
                            height = TryReadDimension(() => connector.Height);
                            // Width and height must both come from the same rectangular connector.
                            // The first connector that gives both fixes the pair.
                            if (firstWidthMm == null && width.HasValue && height.HasValue)
                            {
                                firstWidthMm = width;
                                firstHeightMm = height;
                            }
                            break;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // No connector summary is better than publishing a partial Shape/dimension pair.
                return false;
            }

            // A rectangular pair takes precedence and drops the diameter; otherwise only the
            // diameter, possibly null, is published. Oval connectors never supply dimensions here.
            connectorDimensions = firstWidthMm is not null && firstHeightMm is not null
                ? (firstWidthMm, firstHeightMm, null)
                : (null, null, firstDiameterMm);
            // True means the shapes were read, even if no dimension was found.
            return true;
        }

        private static bool IsPhysicalTopologyConnector(ConnectorType connectorType) =>
            connectorType is ConnectorType.End or ConnectorType.Curve or ConnectorType.Physical;

        private static RawPoint? TryReadOrigin(Connector connector)
        {
            try
            {
                return RevitUnitConverter.ToMmPoint(connector.Origin);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        private static bool TryReadIsConnected(Connector connector)
        {
            try
            {
                return connector.IsConnected;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return false;
            }
        }

        private static RawPoint? ReadDirection(Connector connector)
        {
            try
            {
                var basisZ = connector.CoordinateSystem?.BasisZ;
                if (basisZ is null)
                    return null;

                // Any NaN component makes the direction unusable, so null is returned.
                if (double.IsNaN(basisZ.X) || double.IsNaN(basisZ.Y) || double.IsNaN(basisZ.Z))
                    return null;

                var magnitudeSquared = basisZ.X * basisZ.X + basisZ.Y * basisZ.Y + basisZ.Z * basisZ.Z;
                // A zero-length or near-zero vector has no direction and is rejected.
                if (magnitudeSquared <= 1e-12)
                    return null;

                // The vector is returned as read, without normalizing.
                return new RawPoint(basisZ.X, basisZ.Y, basisZ.Z);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        private static double? ReadWidth(Connector conn) => (TryReadShape(conn) is ConnectorProfileType.Rectangular or ConnectorProfileType.Oval) ? TryReadDimension(() => conn.Width) : null;
        private static double? ReadHeight(Connector conn) => (TryReadShape(conn) is ConnectorProfileType.Rectangular or ConnectorProfileType.Oval) ? TryReadDimension(() => conn.Height) : null;
        private static double? ReadDiameter(Connector conn) => TryReadShape(conn) == ConnectorProfileType.Round ? TryReadDimension(() => conn.Radius * 2) : null;

        private static ConnectorProfileType? TryReadShape(Connector conn)
        {
            try { return conn.Shape; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
        }

        private static double? TryReadDimension(Func<double> readValue)
        {
            try
            {
                double v = readValue();
                // Zero or negative readings become null; positive ones are converted to
                // millimetres.
                return v > 0 ? RevitUnitConverter.ToMm(v) : null;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }
    }

    private static class ParameterReader
    {
        /// <summary>
        /// Each array lists alternative names in lookup order; the first parameter with a usable
        /// value wins.
        /// </summary>
        private static readonly string[] AngleParameterNames = ["Angle"];
        private static readonly string[] TopExtensionParameterNames = ["Top Extension", "Top Ext"];
        private static readonly string[] BottomExtensionParameterNames = ["Bottom Extension", "Bottom Ext"];
        private static readonly string[] ThroatParameterNames = ["Throat", "Throat Dimension", "Throat Length", "THT"];

        public static double? ReadAngle(Element element) =>
            ReadAngleInDegrees(element, AngleParameterNames);

        public static double? ReadTopExtension(Element element) =>
            ReadExtensionLengthInMillimeters(element, TopExtensionParameterNames);

        public static double? ReadBottomExtension(Element element) =>
            ReadExtensionLengthInMillimeters(element, BottomExtensionParameterNames);

        public static double? ReadThroat(Element element) =>
            ReadLengthInMillimeters(element, ThroatParameterNames);

        /// <summary>
        /// Reads the first declared extension parameter whose value is reported as present.
        /// </summary>
        private static double? ReadExtensionLengthInMillimeters(
            Element element,
            IReadOnlyList<string> parameterNames)
        {
            foreach (var parameterName in parameterNames)
            {
                var parameter = element.LookupParameter(parameterName);
                if (parameter == null)
                    continue;

                var value = parameter.AsDouble();
                // Whether an extension counts as present is decided by
                // ElbowExtensionLengthValue.IsPresent, not by a positive check. A missing value
                // moves on to the next name.
                if (!ElbowExtensionLengthValue.IsPresent(value))
                    continue;

                return RevitUnitConverter.ToMm(value);
            }

            return null;
        }

        private static double? ReadLengthInMillimeters(Element element, IReadOnlyList<string> parameterNames)
        {
            foreach (var parameterName in parameterNames)
            {
                var parameter = element.LookupParameter(parameterName);
                if (parameter == null)
                    continue;

                var value = parameter.AsDouble();
                // Zero or negative lengths are treated as absent, and the next name is tried.
                if (value <= 0)
                    continue;

                return RevitUnitConverter.ToMm(value);
            }

            return null;
        }

        private static double? ReadAngleInDegrees(Element element, IReadOnlyList<string> parameterNames)
        {
            foreach (var parameterName in parameterNames)
            {
                var parameter = element.LookupParameter(parameterName);
                if (parameter == null)
                    continue;

                var value = parameter.AsDouble();
                if (value <= 0)
                    continue;

                // The value is treated as radians and converted to degrees; for example, π/2 gives
                // 90.
                return value * (180.0 / Math.PI);
            }

            return null;
        }
    }
}
