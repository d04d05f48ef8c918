/*
 * Builds raw records for standard duct accessories, air terminals and mechanical equipment from
 * Revit family instances. Each builder reads the system abbreviation, mark, location point (zero
 * when missing), bounding box, plan geometry and connectors, converting them to millimetres. Air
 * terminals add flow, physical and classification outlines, symbolic graphics and an orientation
 * axis. Equipment adds a facing axis and, depending on its resolved instance name, a plan outline
 * and symbolic graphics. The outline, symbolic-graphics and orientation reads defined here catch
 * any exception and return null instead of stopping the record from being built.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder
{
    /// <summary>
    /// The plan orientation angle is passed as null.
    /// </summary>
    private RawDuctAccessory BuildDuctAccessory(
        FamilyInstance accessory, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            accessory,
            accessory.MEPModel?.ConnectorManager,
            readCaches.SystemAbbreviations);
        var mark = ReadMark(accessory);
        var location = (accessory.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(accessory, activeView);
        var planOutline = ExtractPlanOutline(accessory, activeView, readCaches);
        var planLines = ExtractPlanLines(doc, accessory, activeView, viewScale, readCaches);
        var connectors = ConnectorExtractor.Extract(accessory.MEPModel?.ConnectorManager, accessory.Id);

        return new RawDuctAccessory(
            ElementKey.Host(accessory.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            null,
            planOutline,
            planLines,
            mark)
        {
            // Marked as Standard, with the diagnostic id and alias cleared, unlike the fabrication
            // accessory builder.
            SourceKind = DuctSourceKind.Standard,
            DiagnosticItemCustomId = null,
            DiagnosticAlias = null
        };
    }

    /// <summary>
    /// Builds the air-terminal record; its plan outline is the physical outline, and its plan lines
    /// are always null.
    /// </summary>
    private RawAirTerminal BuildAirTerminal(
        FamilyInstance terminal, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            terminal,
            terminal.MEPModel?.ConnectorManager,
            readCaches.SystemAbbreviations);
        var mark = ReadMark(terminal);

        // Flow is read in Revit's internal unit, cubic feet per second, and converted to litres
        // per second below; a missing flow parameter gives 0.
        var flowParam = terminal.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
        var flowCfs = flowParam?.AsDouble() ?? 0;

        var location = (terminal.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(terminal, activeView);
        var planOutline = ExtractAirTerminalPhysicalOutline(terminal, activeView);
        var classificationOutline = ExtractAirTerminalClassificationOutline(terminal, activeView);
        var symbolicGraphics = ExtractSymbolicGraphics(
            terminal, doc, activeView, viewScale, readCaches.PlanLines);
        var orientationAxis = ResolveAirTerminalOrientationAxis(terminal);
        var connectors = ConnectorExtractor.Extract(terminal.MEPModel?.ConnectorManager, terminal.Id);
        var planLines = (IReadOnlyList<RawLineSegment>?)null;

        return new RawAirTerminal(
            ElementKey.Host(terminal.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            RevitUnitConverter.ToLitersPerSecond(flowCfs),
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            planOutline,
            planLines,
            mark)
        {
            ClassificationOutline = classificationOutline,
            SymbolicGraphics = symbolicGraphics,
            OrientationAxis = orientationAxis
        };
    }

    /// <summary>
    /// Returns null on any exception, so a failed physical outline does not stop the terminal from
    /// being built.
    /// </summary>
    private IReadOnlyList<RawPoint>? ExtractAirTerminalPhysicalOutline(
        FamilyInstance terminal, View activeView)
    {
        try
        {
            return _planOutlineExtractor.ExtractPhysical(terminal, activeView);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The visible plan-face outline, kept apart from the physical outline; a failure here also
    /// gives null.
    /// </summary>
    private IReadOnlyList<RawPoint>? ExtractAirTerminalClassificationOutline(
        FamilyInstance terminal, View activeView)
    {
        try
        {
            return _planOutlineExtractor.ExtractVisiblePlanFace(terminal, activeView);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads symbolic plan graphics through the shared plan-line cache, returning null on any
    /// exception. Wall-penetration equipment also uses this method.
    /// </summary>
    private RawSymbolicGraphics? ExtractSymbolicGraphics(
        FamilyInstance terminal,
        Document doc,
        View activeView,
        double viewScale,
        PlanLineReadCache readCache)
    {
        try
        {
            return _planLineExtractor.ExtractSymbolic(doc, terminal, activeView, viewScale, readCache);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// HVAC air-terminal plan axis: the hand orientation when it has a usable
    /// plan component, otherwise the facing orientation.
    /// </summary>
    private static RawPoint? ResolveAirTerminalOrientationAxis(FamilyInstance terminal)
    {
        // Hand and facing are read in separate try blocks, so a throwing or vertical hand vector
        // still lets the facing orientation be tried; the result is null when neither works.
        try
        {
            var hand = terminal.HandOrientation;
            if (HasUsablePlanAxis(hand))
            {
                return ToRawDirection(hand);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            var facing = terminal.FacingOrientation;
            if (HasUsablePlanAxis(facing))
            {
                return ToRawDirection(facing);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// True when the squared XY length exceeds 1e-12, meaning an XY length above 1e-6. A vertical
    /// (0, 0, 1) gives 0 and is rejected, while (0.6, 0, 0.8) gives 0.36 and is kept; Z is ignored.
    /// </summary>
    private static bool HasUsablePlanAxis(XYZ direction)
        => direction.X * direction.X + direction.Y * direction.Y > 1e-12;

    /// <summary>
    /// Facing orientation of the instance when it has a usable plan component.
    /// </summary>
    private static RawPoint? ResolveFacingOrientationAxis(FamilyInstance instance)
    {
        try
        {
            var facing = instance.FacingOrientation;
            // Unlike the air-terminal axis, this has no hand-orientation fallback; a vertical
            // facing or any exception gives null.
            return HasUsablePlanAxis(facing) ? ToRawDirection(facing) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the equipment record. The plan outline is extracted only when
    /// ShouldUseMechanicalEquipmentPlanOutline accepts the instance name, and symbolic graphics
    /// only for wall penetrations. Plan lines are always requested, with the instance name passed
    /// on.
    /// </summary>
    private RawMechanicalEquipment BuildMechanicalEquipment(
        FamilyInstance equipment, string instanceName, string familyName, string typeName,
        Document doc, View activeView, double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(
            equipment,
            equipment.MEPModel?.ConnectorManager,
            readCaches.SystemAbbreviations);
        var mark = ReadMark(equipment);
        var location = (equipment.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(equipment, activeView);
        var planOutline = ShouldUseMechanicalEquipmentPlanOutline(instanceName)
            ? ExtractInstancePlanOutline(equipment, activeView, instanceName, readCaches)
            : null;
        var planLines = ExtractInstancePlanLines(
            equipment, doc, activeView, viewScale, instanceName, readCaches);
        var symbolicGraphics = IsWallPenetration(instanceName)
            ? ExtractSymbolicGraphics(equipment, doc, activeView, viewScale, readCaches.PlanLines)
            : null;
        var connectors = ConnectorExtractor.Extract(equipment.MEPModel?.ConnectorManager, equipment.Id);

        return new RawMechanicalEquipment(
            ElementKey.Host(equipment.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            planOutline,
            planLines,
            mark)
        {
            // Equipment orientation comes from the facing orientation only.
            OrientationAxis = ResolveFacingOrientationAxis(equipment),
            SymbolicGraphics = symbolicGraphics
        };
    }
    /// <summary>
    /// Builds one equipment record outside a full extraction. It resolves the family, type and
    /// instance names through the configured mapping index, uses the view's own scale, and passes
    /// new read caches, so nothing cached here is shared with other runs.
    /// </summary>
    internal RawMechanicalEquipment ExtractMechanicalEquipmentForDebug(
        FamilyInstance equipment,
        Document doc,
        View activeView)
    {
        var (familyName, typeName) = NameResolver.GetFamilyAndTypeName(equipment, doc);
        var instanceName = NameResolver.ResolveResolvedInstanceName(
            ElementGroup.MechanicalEquipment,
            familyName,
            typeName,
            equipment,
            _configService.MappingIndex);

        return BuildMechanicalEquipment(
            equipment,
            instanceName,
            familyName,
            typeName,
            doc,
            activeView,
            activeView.Scale,
            new RevitExtractionReadCaches());
    }
}
