/*
 * Converts records read from a linked Revit document into host-model coordinates and builds duct
 * records for standard and fabrication ducts. Each ToLinked method copies a raw record with a
 * with-expression, rewrites its element key and connector links as linked keys under one link
 * instance, and sends every point through ToLinkedHostPoint. That method turns millimetres into
 * Revit internal feet, applies the link-to-host Transform and converts back. Bounding boxes are
 * rebuilt from all eight transformed corners so they stay axis-aligned in the host. The duct
 * builders read parameters, connectors and location curves in feet, convert them to millimetres,
 * and derive bottom and top elevations from the connector-averaged centre and the vertical size.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Elements;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder
{
    /// <summary>
    /// Maps a pipe segment from a linked document into host space; every field not named in the
    /// with-expression is copied unchanged from the link.
    /// </summary>
    private static RawPipeSegment ToLinkedPipeSegment(
        RawPipeSegment raw,
        long linkInstanceId,
        Transform toHost)
    {
        // Local shorthand so each point field below goes through the same
        // millimetre-to-feet-to-millimetre transform.
        RawPoint Point(RawPoint p) => ToLinkedHostPoint(toHost, p);

        // CenterElevation is a bare number, so it is carried through the transform as the point
        // (0, 0, elevation); only the resulting Z is kept, which applies the link's vertical
        // offset and discards the plan X and Y.
        return raw with
        {
            ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
            StartPoint = Point(raw.StartPoint),
            EndPoint = Point(raw.EndPoint),
            CenterElevation = Point(new RawPoint(0.0, 0.0, raw.CenterElevation)).Z,
            BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
            PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
            Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
        };
    }

    /// <summary>
    /// Same mapping as ToLinkedPipeSegment, applied to a fitting placed at a single Origin.
    /// </summary>
    private static RawPipeFitting ToLinkedPipeFitting(
        RawPipeFitting raw,
        long linkInstanceId,
        Transform toHost)
        => raw with
        {
            ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
            Origin = ToLinkedHostPoint(toHost, raw.Origin),
            BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
            PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
            Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
        };

    /// <summary>
    /// Like ToLinkedPipeFitting but also maps PlanOutline as a polygon, so a mirrored link keeps
    /// the outline's vertex winding.
    /// </summary>
    private static RawPipeAccessory ToLinkedPipeAccessory(
        RawPipeAccessory raw,
        long linkInstanceId,
        Transform toHost)
        => raw with
        {
            ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
            Origin = ToLinkedHostPoint(toHost, raw.Origin),
            BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
            PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
            PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
            Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
        };

    /// <summary>
    /// A null outline stays null rather than becoming an empty array, so callers can still tell "no
    /// outline" from "empty outline".
    /// </summary>
    private static RawPoint[]? ToLinkedPolygon(
        IReadOnlyList<RawPoint>? points,
        Transform toHost)
    {
        if (points is null)
        {
            return null;
        }

        var transformed = points
            .Select(p => ToLinkedHostPoint(toHost, p))
            .ToArray();
        // A reflecting transform flips a polygon's winding direction; reversing the vertex order
        // restores the original winding. With fewer than three points there is no enclosed area,
        // so the order is left alone.
        if (toHost.HasReflection && transformed.Length >= 3)
        {
            Array.Reverse(transformed);
        }

        return transformed;
    }

    /// <summary>
    /// Unlike ToLinkedPolygon this never reverses, even under a reflecting transform, because the
    /// point order of a path is kept as read.
    /// </summary>
    private static RawPoint[]? ToLinkedPolyline(
        IReadOnlyList<RawPoint>? points,
        Transform toHost)
        => points?.Select(p => ToLinkedHostPoint(toHost, p)).ToArray();

    /// <summary>
    /// Returns null for null input; each segment's two ends are transformed independently by
    /// ToLinkedHostLine.
    /// </summary>
    private static RawLineSegment[]? ToLinkedHostLines(
        IReadOnlyList<RawLineSegment>? lines,
        Transform toHost)
        => lines?.Select(line => ToLinkedHostLine(toHost, line)).ToArray();

    /// <summary>
    /// Lines are mapped point by point and each fill's vertices go through ToLinkedPolygon, so
    /// fills also get their winding restored under reflection.
    /// </summary>
    private static RawSymbolicGraphics? ToLinkedSymbolicGraphics(
        RawSymbolicGraphics? graphics,
        Transform toHost)
        => graphics is null
            ? null
            : new RawSymbolicGraphics(
                graphics.Lines
                    .Select(line => ToLinkedHostLine(toHost, line))
                    .ToArray(),
                graphics.Fills
                    .Select(fill => new RawPlanFill(ToLinkedPolygon(fill.Vertices, toHost)!))
                    .ToArray());

    /// <summary>
    /// Connected element ids are re-keyed under the same link instance as the owning element, so
    /// connections to elements in that same link still resolve in the host.
    /// </summary>
    private static RawConnector[] ToLinkedConnectors(
        IReadOnlyList<RawConnector> connectors,
        long linkInstanceId,
        Transform toHost)
        => connectors
            .Select(connector => connector with
            {
                ConnectedToElementIds = connector.ConnectedToElementIds
                    .Select(id => ElementKey.Linked(linkInstanceId, id.ElementId)).ToArray(),
                Origin = ToLinkedHostPoint(toHost, connector.Origin)
            }).ToArray();

    /// <summary>
    /// Rebuilds the box in feet, transforms it with TransformBounds and converts back to
    /// millimetres; a rotated link can therefore produce a larger box than the source.
    /// </summary>
    private static RawBoundingBox? ToLinkedHostBounds(RawBoundingBox? box, Transform toHost)
        => box is null
            ? null
            : RevitUnitConverter.ToMmBoundingBox(
                TransformBounds(ToFeet(box.Min), ToFeet(box.Max), toHost));

    /// <summary>
    /// Rewrites only Start and End; any other fields on the segment are copied as they are.
    /// </summary>
    private static RawLineSegment ToLinkedHostLine(
        Transform toHost,
        RawLineSegment line)
        => line with
        {
            Start = ToLinkedHostPoint(toHost, line.Start),
            End = ToLinkedHostPoint(toHost, line.End)
        };

    /// <summary>
    /// Generic form of the linked mapping: the caller supplies the already built key, and every
    /// optional geometry field is transformed only when present. Connector links use
    /// key.LinkInstanceId, so they stay in the same link as the element itself.
    /// </summary>
    private static RawCollisionElement ToLinkedCollisionElement(
        RawCollisionElement source,
        ElementKey key,
        Transform toHost)
        => source with
        {
            ElementId = key,
            StartPoint = source.StartPoint is null
                ? null
                : ToLinkedHostPoint(toHost, source.StartPoint),
            EndPoint = source.EndPoint is null
                ? null
                : ToLinkedHostPoint(toHost, source.EndPoint),
            Origin = source.Origin is null
                ? null
                : ToLinkedHostPoint(toHost, source.Origin),
            BoundingBox = source.BoundingBox is null
                ? null
                : RevitUnitConverter.ToMmBoundingBox(
                    TransformBounds(
                        ToFeet(source.BoundingBox.Min),
                        ToFeet(source.BoundingBox.Max),
                        toHost)),
            PathPoints = ToLinkedPolyline(source.PathPoints, toHost),
            PlanOutline = ToLinkedPolygon(source.PlanOutline, toHost),
            PlanLines = source.PlanLines?
                .Select(line => ToLinkedHostLine(toHost, line))
                .ToArray(),
            Connectors = source.Connectors?
                .Select(connector => connector with
                {
                    ConnectedToElementIds = connector.ConnectedToElementIds
                        .Select(id => ElementKey.Linked(key.LinkInstanceId, id.ElementId)).ToArray(),
                    Origin = ToLinkedHostPoint(toHost, connector.Origin)
                }).ToArray(),
            SymbolicGraphics = ToLinkedSymbolicGraphics(source.SymbolicGraphics, toHost)
        };

    /// <summary>
    /// RawPoint values here are millimetres; Revit transforms work in internal feet, so points are
    /// converted before OfPoint is applied.
    /// </summary>
    private static XYZ ToFeet(RawPoint point)
        => new(
            RevitUnitConverter.ToInternalLength(point.X),
            RevitUnitConverter.ToInternalLength(point.Y),
            RevitUnitConverter.ToInternalLength(point.Z));

    /// <summary>
    /// Converts mm to feet, applies the full transform including its translation, then converts
    /// back to mm. Skipping either conversion would mix units with the transform's feet-based
    /// origin.
    /// </summary>
    private static RawPoint ToLinkedHostPoint(Transform toHost, RawPoint point)
    {
        var transformed = toHost.OfPoint(ToFeet(point));
        return RevitUnitConverter.ToMmPoint(transformed);
    }

    /// <summary>
    /// Uses OfVector, which ignores translation, and does no unit conversion, because a direction
    /// has no position and its components are not lengths.
    /// </summary>
    private static RawPoint ToLinkedHostDirection(
        Transform toHost,
        RawPoint direction)
    {
        var transformed = toHost.OfVector(new XYZ(direction.X, direction.Y, direction.Z));
        return new RawPoint(transformed.X, transformed.Y, transformed.Z);
    }

    /// <summary>
    /// Transforms all eight corners of the box and takes their componentwise minimum and maximum.
    /// For example, min (0,0,0) and max (2,1,1) under a 90° rotation about Z, which maps (x,y) to
    /// (−y,x), give min (−1,0,0) and max (0,2,1).
    /// </summary>
    private static BoundingBoxXYZ TransformBounds(
        XYZ min,
        XYZ max,
        Transform transform)
    {
        // Extremes start at infinities, so the first corner always replaces them.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;

        // Each loop picks min or max for one axis, so the three nested loops visit all 2×2×2
        // corners.
        for (var xi = 0; xi < 2; xi++)
        {
            var x = xi == 0 ? min.X : max.X;
            for (var yi = 0; yi < 2; yi++)
            {
                var y = yi == 0 ? min.Y : max.Y;
                for (var zi = 0; zi < 2; zi++)
                {
                    var corner = transform.OfPoint(new XYZ(
                        x,
                        y,
                        zi == 0 ? min.Z : max.Z));
                    minX = Math.Min(minX, corner.X);
                    minY = Math.Min(minY, corner.Y);
                    minZ = Math.Min(minZ, corner.Z);
                    maxX = Math.Max(maxX, corner.X);
                    maxY = Math.Max(maxY, corner.Y);
                    maxZ = Math.Max(maxZ, corner.Z);
                }
            }
        }

        // Enabled is set explicitly so the result is an active box.
        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX, minY, minZ),
            Max = new XYZ(maxX, maxY, maxZ),
            Enabled = true
        };
    }

    /// <summary>
    /// Prefers the view-specific box, which is only requested when the view belongs to the
    /// element's own document; elements from a linked document skip the view box.
    /// </summary>
    private static BoundingBoxXYZ? GetElementBoundingBox(Element element, View? activeView)
    {
        var box = activeView is not null
                  && activeView.Document.Equals(element.Document)
            ? element.get_BoundingBox(activeView)
            : null;

        // Falls back to the model box, which get_BoundingBox returns when passed null, whenever
        // the view box is unavailable or comes back null.
        return box ?? element.get_BoundingBox(null);
    }

    /// <summary>
    /// Builds a standard duct record. Revit sizes and curve points come in internal feet and are
    /// converted to mm. Insulation and lining come from dictionaries keyed by host element id,
    /// whose values are already in mm.
    /// </summary>
    private RawDuctSegment BuildDuctSegment(
        Duct duct,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View? activeView,
        double viewScale,
        Dictionary<long, (double ThicknessMm, string MaterialName)> insulationByHostId,
        Dictionary<long, (double ThicknessMm, string MaterialName)> liningByHostId,
        RevitExtractionReadCaches readCaches)
    {
        // Each size is null when the parameter is missing, so round ducts leave width and height
        // null and rectangular ducts leave diameter null.
        var width = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble();
        var height = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble();
        var diameter = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble();
        // A missing length parameter yields 0 mm rather than failing.
        var lengthFeet = duct.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0.0;

        var systemAbbreviation = ResolveSystemAbbreviation(
            duct,
            duct.ConnectorManager,
            readCaches.SystemAbbreviations);
        var revitMark = ReadMark(duct);

        var connectors = ConnectorExtractor.Extract(duct.ConnectorManager, duct.Id);

        // Without a LocationCurve there are no end points, so the build stops with an exception
        // instead of emitting a partial record.
        var location = duct.Location as LocationCurve
            ?? throw new InvalidOperationException(
                $"BuildDuctSegment: duct '{duct.Id.GetIdValue()}' is mapped for tagging but has no LocationCurve.");

        // The placed centre of the run is taken from the average connector elevation.
        var tierElevationMm = ResolveConnectorAverageElevationMm(connectors, location);
        // Vertical size is the height if present, else the diameter, else 0. For example, a centre
        // of 3000 mm and a height of 400 mm give a bottom of 2800 and a top of 3200; with no size
        // all three are equal.
        var effectiveDiameterFeet = height.HasValue ? height.Value : diameter ?? 0.0;
        var effectiveDiameterMm = RevitUnitConverter.ToMm(effectiveDiameterFeet);

        var startPoint = location.Curve.GetEndPoint(0);
        var endPoint = location.Curve.GetEndPoint(1);
        var bb = GetElementBoundingBox(duct, activeView);
        var planLines = ExtractPlanLines(doc, duct, activeView, viewScale, readCaches);

        double? insulationThicknessMm = null;
        string? insulationMaterial = null;
        // Without a matching entry, both thickness and material stay null instead of defaulting to
        // zero.
        if (insulationByHostId.TryGetValue(duct.Id.GetIdValue(), out var ins))
        {
            insulationThicknessMm = ins.ThicknessMm;
            insulationMaterial = ins.MaterialName;
        }

        double? liningThicknessMm = null;
        string? liningMaterial = null;
        if (liningByHostId.TryGetValue(duct.Id.GetIdValue(), out var lin))
        {
            liningThicknessMm = lin.ThicknessMm;
            liningMaterial = lin.MaterialName;
        }

        // The fabrication-only flags and diagnostics are null here, which marks the record as a
        // standard duct alongside SourceKind.
        return new RawDuctSegment(
            ElementId: ElementKey.Host(duct.Id.GetIdValue()),
            InstanceName: instanceName,
            FamilyName: familyName,
            TypeName: typeName,
            Width: width.HasValue ? RevitUnitConverter.ToMm(width.Value) : null,
            Height: height.HasValue ? RevitUnitConverter.ToMm(height.Value) : null,
            Diameter: diameter.HasValue ? RevitUnitConverter.ToMm(diameter.Value) : null,
            Length: RevitUnitConverter.ToMm(lengthFeet),
            CenterElevation: tierElevationMm,
            BottomElevation: tierElevationMm - effectiveDiameterMm / 2.0,
            TopElevation: tierElevationMm + effectiveDiameterMm / 2.0,
            SystemAbbreviation: systemAbbreviation,
            InsulationThickness: insulationThicknessMm,
            InsulationTypeName: insulationMaterial,
            LiningThickness: liningThicknessMm,
            LiningTypeName: liningMaterial,
            Connectors: connectors,
            StartPoint: RevitUnitConverter.ToMmPoint(startPoint),
            EndPoint: RevitUnitConverter.ToMmPoint(endPoint),
            BoundingBox: RevitUnitConverter.ToMmBoundingBox(bb),
            PlanLines: planLines,
            SourceKind: DuctSourceKind.Standard,
            IsFabricationStraight: null,
            IsFabricationTap: null,
            IsFabricationBoughtOut: null,
            DiagnosticItemCustomId: null,
            DiagnosticAlias: null,
            Mark: revitMark);
    }

    /// <summary>
    /// Builds a fabrication duct record with the same elevation scheme as BuildDuctSegment. Its
    /// sizes come from named fabrication dimensions with a connector fallback, and its insulation
    /// and lining come from the part itself.
    /// </summary>
    private RawDuctSegment BuildFabricationDuctSegment(
        FabricationPart part,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View? activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        // Straight fabrication ducts carry a straight LocationCurve.
        var location = part.Location as LocationCurve
            ?? throw new InvalidOperationException(
                $"BuildFabricationDuctSegment: fabrication duct '{part.Id.GetIdValue()}' is mapped for tagging but has no LocationCurve. Only straight fabrication ducts are supported.");

        // Connectors are extracted before dimensions because they feed both the fallback size and
        // the average elevation.
        var connectors = ConnectorExtractor.Extract(part.ConnectorManager, part.Id);
        var connectorDimensions = ResolveConnectorDimensions(connectors);
        // Named dimensions win. For example, Width 500 and Depth 300 give height 300, which
        // becomes the vertical span below.
        var dimensions = ResolveFabricationDuctDimensions(part, connectorDimensions);

        // Always the actual placed centre: the average connector elevation.
        var tierElevationMm = ResolveConnectorAverageElevationMm(connectors, location);

        // Height first, then diameter, then width for the ZMin/ZMax span.
        var effectiveDiameterMm = dimensions.HeightMm ?? dimensions.DiameterMm ?? dimensions.WidthMm ?? 0.0;

        // Returns the view box when the view is in the part's document, otherwise the model box.
        var bb = GetElementBoundingBox(part, activeView);
        var planLines = ExtractPlanLines(doc, part, activeView, viewScale, readCaches);
        var systemAbbreviation = ResolveSystemAbbreviation(
            part,
            part.ConnectorManager,
            readCaches.SystemAbbreviations);
        var revitMark = ReadMark(part);

        // Only thickness is known from the part, so the insulation and lining type names are left
        // null.
        return new RawDuctSegment(
            ElementId: ElementKey.Host(part.Id.GetIdValue()),
            InstanceName: instanceName,
            FamilyName: familyName,
            TypeName: typeName,
            Width: dimensions.WidthMm,
            Height: dimensions.HeightMm,
            Diameter: dimensions.DiameterMm,
            Length: RevitUnitConverter.ToMm(part.CenterlineLength),
            CenterElevation: tierElevationMm,
            BottomElevation: tierElevationMm - effectiveDiameterMm / 2.0,
            TopElevation: tierElevationMm + effectiveDiameterMm / 2.0,
            SystemAbbreviation: systemAbbreviation,
            InsulationThickness: part.HasInsulation
                ? RevitUnitConverter.ToMm(part.InsulationThickness)
                : null,
            InsulationTypeName: null,
            LiningThickness: part.HasLining
                ? RevitUnitConverter.ToMm(part.LiningThickness)
                : null,
            LiningTypeName: null,
            Connectors: connectors,
            StartPoint: RevitUnitConverter.ToMmPoint(location.Curve.GetEndPoint(0)),
            EndPoint: RevitUnitConverter.ToMmPoint(location.Curve.GetEndPoint(1)),
            BoundingBox: RevitUnitConverter.ToMmBoundingBox(bb),
            PlanLines: planLines,
            SourceKind: DuctSourceKind.Fabrication,
            IsFabricationStraight: part.IsAStraight(),
            IsFabricationTap: part.IsATap(),
            IsFabricationBoughtOut: part.IsBoughtOut,
            DiagnosticItemCustomId: part.ItemCustomId.ToString(),
            DiagnosticAlias: part.Alias,
            Mark: revitMark);
    }

    /// <summary>
    /// Picks the connector dimensions that best describe the run: a rectangular
    /// connector's Width/Height first, falling back to a round connector's Diameter.
    /// </summary>
    private static (double? Width, double? Height, double? Diameter) ResolveConnectorDimensions(
        IReadOnlyList<RawConnector> connectors)
    {
        // Takes the first connector carrying both width and height; a connector with only one of
        // them is not treated as rectangular.
        var rectangular = connectors.FirstOrDefault(
            connector => connector.Width.HasValue && connector.Height.HasValue);
        if (rectangular != null)
        {
            return (rectangular.Width, rectangular.Height, null);
        }

        // Reached only when no connector is rectangular; the first connector with a diameter
        // supplies it.
        var round = connectors.FirstOrDefault(connector => connector.Diameter.HasValue);
        if (round != null)
        {
            return (null, null, round.Diameter);
        }

        return (null, null, null);
    }

    /// <summary>
    /// Named fabrication dimensions are tried first: Width with Depth, where Depth becomes height,
    /// then Diameter, then the connector sizes.
    /// </summary>
    private static (double? WidthMm, double? HeightMm, double? DiameterMm)
        ResolveFabricationDuctDimensions(
        FabricationPart part,
        (double? Width, double? Height, double? Diameter) connectorFallback)
    {
        var dictionary = ReadFabricationDimensionsByNameMm(part);
        var widthMm = ReadNamedFabricationDimension(dictionary, "Width");
        var depthMm = ReadNamedFabricationDimension(dictionary, "Depth");
        // Both values are required; a lone Width falls through to the Diameter and connector
        // checks.
        if (widthMm.HasValue && depthMm.HasValue)
        {
            return (widthMm, depthMm, null);
        }

        // Reached when Width or Depth is missing; a named Diameter yields a round profile with no
        // width or height.
        var diameterMm = ReadNamedFabricationDimension(dictionary, "Diameter");
        if (diameterMm.HasValue)
        {
            return (null, null, diameterMm);
        }

        // The connector sizes are returned as they are if any one of them is set, so a partial set
        // such as only a width passes through.
        if (connectorFallback.Width.HasValue
            || connectorFallback.Height.HasValue
            || connectorFallback.Diameter.HasValue)
        {
            return connectorFallback;
        }

        // Reached only when every source is empty; the caller then uses 0 as the vertical size.
        return (null, null, null);
    }
}
