/*
 * Turns Revit duct fittings and accessories, both family instances and fabrication parts, into raw
 * duct records that carry names, system abbreviation, connectors, origin, bounding box and plan
 * geometry in millimetres. The fabrication builders take their origin from the mean of the
 * connector origins or from the bounding-box centre, not from a location point. A fabrication
 * fitting named ElbowRadius also reads named fabrication dimensions to get its extensions and a
 * centerline radius. System abbreviations are resolved through a per-system cache held in the read
 * caches the caller passes in. The lookup falls from the curve's system to agreeing connector
 * systems and then to the element's own parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder
{
    /// <summary>
    /// Gathers the elbow's top and bottom extensions and, when the connector sizes allow, a
    /// centerline radius equal to the inner radius plus half the mean connector width. The radius
    /// is set only when Inner Radius is present, there are at least two connectors, every width is
    /// positive and the widths differ by no more than 1. For example, inner radius 150 with widths
    /// 400 and 400.6 gives 150 + 400.3 / 2 = 350.15, while widths 400 and 300 leave it null.
    /// Connector sizes are used without unit conversion.
    /// </summary>
    private static FabricationElbowDimensions ReadFabricationElbowDimensions(
        FabricationPart part,
        IReadOnlyList<RawConnector> connectors)
    {
        var dimensionsByName = ReadFabricationDimensionsByNameMm(part);
        var innerRadiusMm = ReadNamedFabricationDimension(dimensionsByName, "Inner Radius");

        var connectorWidths = connectors
            .Select(ResolveConnectorCoverWidth)
            .ToArray();

        double? centerlineRadiusMm = null;
        if (innerRadiusMm.HasValue
            && connectorWidths.Length >= 2
            && connectorWidths.All(width => width > 0)
            && connectorWidths.Max() - connectorWidths.Min() <= 1)
        {
            centerlineRadiusMm = innerRadiusMm.Value + connectorWidths.Average() / 2;
        }

        return new FabricationElbowDimensions(
            ReadNamedFabricationDimension(dimensionsByName, "Top Extension"),
            ReadNamedFabricationDimension(dimensionsByName, "Bottom Extension"),
            centerlineRadiusMm);

        // A round connector uses its diameter; otherwise the larger of width and height is used,
        // with a missing side counting as 0, so a connector with no sizes gives 0 and blocks the
        // radius.
        static double ResolveConnectorCoverWidth(RawConnector connector)
        {
            if (connector.Diameter is > 0)
            {
                return connector.Diameter.Value;
            }

            return Math.Max(connector.Width.GetValueOrDefault(), connector.Height.GetValueOrDefault());
        }
    }

    /// <summary>
    /// Maps each named length dimension of the part to its value in millimetres, keyed
    /// case-insensitively so later lookups ignore case; if two names differ only in case, the later
    /// one wins. A null dimension list gives an empty map, and a Revit InvalidOperationException
    /// during the reads is swallowed, returning whatever was collected up to that point.
    /// </summary>
    private static Dictionary<string, double> ReadFabricationDimensionsByNameMm(FabricationPart part)
    {
        var dimensionsByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dimensions = part.GetDimensions();
            if (dimensions is null)
            {
                return dimensionsByName;
            }

            foreach (var dimension in dimensions)
            {
                // Unnamed dimensions and dimensions whose unit type is not Length are skipped.
                if (string.IsNullOrWhiteSpace(dimension.Name) ||
                    dimension.UnitType != FabricationDimensionUnitType.Length)
                {
                    continue;
                }

                var value = part.GetDimensionValue(dimension);
                // Top Extension and Bottom Extension are kept whenever
                // ElbowExtensionLengthValue.IsPresent accepts the raw value, while every other
                // dimension must be strictly positive, so a zero Inner Radius is dropped.
                var isValid = string.Equals(dimension.Name, "Top Extension", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dimension.Name, "Bottom Extension", StringComparison.OrdinalIgnoreCase)
                        ? ElbowExtensionLengthValue.IsPresent(value)
                        : value > 0;
                if (!isValid)
                {
                    continue;
                }

                // The validity check runs on the raw internal value; only the stored value is
                // converted.
                dimensionsByName[dimension.Name] = RevitUnitConverter.ToMm(value);
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
        }

        return dimensionsByName;
    }

    /// <summary>
    /// Returns null when the name is absent, which callers treat as no value; the comparison
    /// follows the map's comparer, so it ignores case for maps built above.
    /// </summary>
    private static double? ReadNamedFabricationDimension(
        IReadOnlyDictionary<string, double> dimensionsByName,
        string dimensionName)
    {
        if (!dimensionsByName.TryGetValue(dimensionName, out var valueMm))
        {
            return null;
        }

        return valueMm;
    }

    /// <summary>
    /// Gives the mean connector Z, used as-is, when any connector exists. With no connectors it
    /// converts the midpoint elevation of the curve's two end points: ends at Z 10 and 12 in
    /// internal units give the millimetre value of 11. The curve is read only in that fallback.
    /// </summary>
    private static double ResolveConnectorAverageElevationMm(
        IReadOnlyList<RawConnector> connectors,
        LocationCurve fallbackCurve)
    {
        if (connectors.Count > 0)
        {
            return connectors.Average(connector => connector.Origin.Z);
        }

        var start = fallbackCurve.Curve.GetEndPoint(0);
        var end = fallbackCurve.Curve.GetEndPoint(1);
        return RevitUnitConverter.ToMm((start.Z + end.Z) / 2);
    }

    /// <summary>
    /// Builds the record for a family-instance duct fitting, taking the origin from its location
    /// point (zero when it has none) and the turn angle, extensions and throat from parameters. The
    /// part type name and numeric value come from the MEP model only when it is a
    /// MechanicalFitting, otherwise both stay null. The fabrication-only fields are null and the
    /// source kind is left at its default.
    /// </summary>
    private RawDuctFitting BuildDuctFitting(
        FamilyInstance fitting, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            fitting,
            fitting.MEPModel?.ConnectorManager,
            readCaches.SystemAbbreviations);
        var angle = ParameterReader.ReadAngle(fitting);
        var location = (fitting.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(fitting, activeView);
        var planOutline = ExtractPlanOutline(fitting, activeView, readCaches);
        var planLines = ExtractPlanLines(doc, fitting, activeView, viewScale, readCaches);
        var mechanicalFitting = fitting.MEPModel as MechanicalFitting;
        var connectors = ConnectorExtractor.Extract(mechanicalFitting?.ConnectorManager, fitting.Id);

        return new RawDuctFitting(
            ElementKey.Host(fitting.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            angle,
            planOutline,
            planLines,
            SourceKind: default,
            RevitPartType: mechanicalFitting?.PartType.ToString(),
            RevitPartTypeValue: mechanicalFitting == null ? null : (int)mechanicalFitting.PartType,
            IsFabricationStraight: null,
            IsFabricationTap: null,
            IsFabricationBoughtOut: null,
            DiagnosticItemCustomId: null,
            DiagnosticAlias: null,
            TopExtensionMm: ParameterReader.ReadTopExtension(fitting),
            BottomExtensionMm: ParameterReader.ReadBottomExtension(fitting),
            ThroatMm: ParameterReader.ReadThroat(fitting));
    }

    /// <summary>
    /// Builds the fitting record for a fabrication part, with a null turn angle, the Fabrication
    /// source kind, and the part's straight, tap, bought-out, custom id and alias values for
    /// diagnostics.
    /// </summary>
    private RawDuctFitting BuildFabricationDuctFitting(
        FabricationPart part, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            part,
            part.ConnectorManager,
            readCaches.SystemAbbreviations);
        _ = ReadMark(part);
        var boundingBox = GetElementBoundingBox(part, activeView);
        var connectors = ConnectorExtractor.Extract(part.ConnectorManager, part.Id);
        var planOutline = ExtractPlanOutline(part, activeView, readCaches);
        var planLines = ExtractPlanLines(doc, part, activeView, viewScale, readCaches);
        // Fabrication dimensions are read only when the instance name is exactly ElbowRadius, a
        // case-sensitive match; for any other name the elbow values come from the default value.
        var elbowDimensions = instanceName == "ElbowRadius"
            ? ReadFabricationElbowDimensions(part, connectors)
            : default;

        // Computed after connector extraction because it averages the extracted connectors.
        var origin = ResolveFabricationPartOrigin(connectors, boundingBox);

        // Each extension prefers the fabrication dimension value and falls back to a parameter
        // read when that value is null.
        return new RawDuctFitting(
            ElementKey.Host(part.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            origin,
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            TurnAngle: null,
            planOutline,
            planLines,
            SourceKind: DuctSourceKind.Fabrication,
            RevitPartType: null,
            RevitPartTypeValue: null,
            IsFabricationStraight: part.IsAStraight(),
            IsFabricationTap: part.IsATap(),
            IsFabricationBoughtOut: part.IsBoughtOut,
            DiagnosticItemCustomId: part.ItemCustomId.ToString(),
            DiagnosticAlias: part.Alias,
            TopExtensionMm: elbowDimensions.TopExtensionMm ?? ParameterReader.ReadTopExtension(part),
            BottomExtensionMm: elbowDimensions.BottomExtensionMm ?? ParameterReader.ReadBottomExtension(part),
            ThroatMm: ParameterReader.ReadThroat(part))
        {
            // The centerline radius is set only here and carries whatever the elbow read produced,
            // which is null when the radius conditions were not met.
            CenterlineRadiusMm = elbowDimensions.CenterlineRadiusMm
        };
    }

    /// <summary>
    /// Builds an accessory record for a fabrication part the same way as the fabrication fitting,
    /// with no orientation angle, the part's mark, and the Fabrication source kind and diagnostic
    /// values set in the initializer.
    /// </summary>
    private RawDuctAccessory BuildFabricationDuctAccessory(
        FabricationPart part, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            part,
            part.ConnectorManager,
            readCaches.SystemAbbreviations);
        var boundingBox = GetElementBoundingBox(part, activeView);
        var connectors = ConnectorExtractor.Extract(part.ConnectorManager, part.Id);
        var planOutline = ExtractPlanOutline(part, activeView, readCaches);
        var planLines = ExtractPlanLines(doc, part, activeView, viewScale, readCaches);

        return new RawDuctAccessory(
            ElementKey.Host(part.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            ResolveFabricationPartOrigin(connectors, boundingBox),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            null,
            planOutline,
            planLines,
            ReadMark(part))
        {
            SourceKind = DuctSourceKind.Fabrication,
            IsFabricationStraight = part.IsAStraight(),
            IsFabricationTap = part.IsATap(),
            IsFabricationBoughtOut = part.IsBoughtOut,
            DiagnosticItemCustomId = part.ItemCustomId.ToString(),
            DiagnosticAlias = part.Alias
        };
    }

    /// <summary>
    /// Picks the origin in this order: the mean of the connector origins, used as-is; then the
    /// converted centre of the bounding box; otherwise (0, 0, 0). For example, connectors at (0, 0,
    /// 3000) and (1000, 0, 3000) give (500, 0, 3000).
    /// </summary>
    private static RawPoint ResolveFabricationPartOrigin(
        IReadOnlyList<RawConnector> connectors,
        BoundingBoxXYZ? boundingBox)
    {
        if (connectors.Count > 0)
        {
            return new RawPoint(
                connectors.Average(connector => connector.Origin.X),
                connectors.Average(connector => connector.Origin.Y),
                connectors.Average(connector => connector.Origin.Z));
        }

        if (boundingBox is not null)
        {
            return RevitUnitConverter.ToMmPoint((boundingBox.Min + boundingBox.Max) * 0.5);
        }

        return new RawPoint(0, 0, 0);
    }

    /// <summary>
    /// Returns the first non-blank abbreviation from three sources: the system of an MEPCurve
    /// element, then the connectors' systems, then the element's own system abbreviation parameter,
    /// which may itself be null or blank.
    /// </summary>
    private static string? ResolveSystemAbbreviation(
        Autodesk.Revit.DB.Element element,
        ConnectorManager? connectorManager,
        SuccessfulReadCache<long, string> systemAbbreviationCache)
    {
        var curveAbbreviation = element is MEPCurve curve
            ? TryReadSystemAbbreviation(curve.MEPSystem, systemAbbreviationCache)
            : null;
        if (!string.IsNullOrWhiteSpace(curveAbbreviation))
        {
            return curveAbbreviation;
        }

        if (connectorManager is not null)
        {
            // Connector abbreviations are collected in a case-insensitive set, so SA and sa count
            // as one and the casing first added is kept.
            var abbreviations = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Connector connector in connectorManager.Connectors)
            {
                var abbreviation = TryReadSystemAbbreviation(connector.MEPSystem, systemAbbreviationCache);
                if (!string.IsNullOrWhiteSpace(abbreviation))
                {
                    abbreviations.Add(abbreviation!);
                }
            }

            // Only a single agreed value is used; connectors on different systems, such as SA and
            // RA, or connectors with no abbreviation fall through to the element parameter. With
            // one entry, Min is that entry.
            if (abbreviations.Count == 1)
            {
                return abbreviations.Min;
            }
        }

        return element.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString();
    }

    /// <summary>
    /// Reads a system's abbreviation from the system element and, if that is blank, from its type
    /// element, caching only non-blank results. Systems with an id of 0 or less are never looked up
    /// or stored in the cache. Blank results are not cached either, so those systems are read again
    /// on every call.
    /// </summary>
    private static string? TryReadSystemAbbreviation(
        MEPSystem? mepSystem,
        SuccessfulReadCache<long, string> systemAbbreviationCache)
    {
        if (mepSystem is null)
        {
            return null;
        }

        var systemId = mepSystem.Id.GetIdValue();
        var isCacheable = systemId > 0;
        if (isCacheable && systemAbbreviationCache.TryGetValue(systemId, out var cachedAbbreviation))
        {
            return cachedAbbreviation;
        }

        var abbreviation = ReadSystemAbbreviationParameter(mepSystem);
        if (!string.IsNullOrWhiteSpace(abbreviation))
        {
            if (isCacheable)
            {
                systemAbbreviationCache.Store(systemId, abbreviation!);
            }

            return abbreviation;
        }

        // A null or invalid type id ends the fallback with null.
        var typeId = mepSystem.GetTypeId();
        if (typeId is null || typeId == ElementId.InvalidElementId)
        {
            return null;
        }

        var typeAbbreviation = ReadSystemAbbreviationParameter(mepSystem.Document.GetElement(typeId));
        if (!string.IsNullOrWhiteSpace(typeAbbreviation) && isCacheable)
        {
            systemAbbreviationCache.Store(systemId, typeAbbreviation!);
        }

        return typeAbbreviation;
    }

    /// <summary>
    /// Null when the element has no Mark parameter.
    /// </summary>
    private static string? ReadMark(Autodesk.Revit.DB.Element element)
        => element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();

    /// <summary>
    /// Tries the general system abbreviation parameter first and, when that is blank or missing,
    /// the duct/pipe system abbreviation parameter, whose value is returned even if it is blank.
    /// </summary>
    private static string? ReadSystemAbbreviationParameter(Autodesk.Revit.DB.Element? element)
    {
        if (element is null)
        {
            return null;
        }

        var abbreviation = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString();
        if (!string.IsNullOrWhiteSpace(abbreviation))
        {
            return abbreviation;
        }

        return element.get_Parameter(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM)?.AsString();
    }
}
