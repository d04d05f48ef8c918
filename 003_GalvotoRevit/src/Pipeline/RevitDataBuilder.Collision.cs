/*
 * Part of the data builder that fixes which categories are read and turns elements into collision
 * bodies and flex duct records. The static constructor fills the tagged and collision-only
 * category lists once per process, plus a set of collision-only ids as longs and a combined list.
 * ExtractForCollisionCore chooses a shape by the element's location. A curve gives end points,
 * sizes, a tessellated path for flex or non-straight runs, and plan lines; anything else gives an
 * insertion point and a plan outline. All sizes go through ReadLength, which converts internal
 * feet to millimetres and treats missing or non-positive values as unknown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder
{
    /// <summary>
    /// The categories read for tagging (those <see cref="ElementGroupResolver"/> groups, insulation aside, which is read
    /// per host), and the other trades read only as obstacles.
    /// </summary>
    static RevitDataBuilder()
    {
        SupportedMEPCategories =
        [
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_GenericModel
        ];
        CollisionOnlyMEPCategories =
        [
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationContainment
        ];
        // Category enums are cast to long so they can be compared with category id values.
        CollisionOnlyCategoryIds = CollisionOnlyMEPCategories.Select(static category => (long)category).ToHashSet();
        // The combined list holds the tagged categories first, then the collision-only ones.
        AllCollisionMEPCategories = [.. SupportedMEPCategories, .. CollisionOnlyMEPCategories];
    }

    /// <summary>
    /// A tagged-group element as a collision body: curve-based elements (ducts, pipes, flex ducts, straight
    /// fabrication parts) by their run, size and hosted insulation; everything else by its plan outline and
    /// insertion point. Elements without a model bounding box are left out.
    /// </summary>
    private RawCollisionElement? ExtractForCollisionCore(
        Element element,
        ElementGroup group,
        string instanceName,
        View activeView,
        IReadOnlyDictionary<long, (double Thickness, string Status)> insulationByHostId,
        RevitExtractionReadCaches readCaches,
        double viewScale)
    {
        // Elements without a model bounding box produce no collision body.
        var bbox = element.get_BoundingBox(null).ToMmBoundingBox();
        if (bbox is null)
        {
            return null;
        }

        var key = ElementKey.Host(element.Id.GetIdValue());
        // Only the hosted insulation thickness is used here; the status is ignored.
        double? insulation = insulationByHostId.TryGetValue(element.Id.GetIdValue(), out var hosted) ? hosted.Thickness : null;
        var connectors = ConnectorExtractor.Extract(ConnectorManagerOf(element), element.Id);
        if (element.Location is LocationCurve { Curve: { } curve })
        {
            double? width = ReadLength(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            double? height = ReadLength(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            // The curve diameter is tried before the pipe diameter. Since ReadLength returns null
            // for zero, a 600 × 300 mm rectangular duct with diameter 0 and no pipe diameter ends
            // with diameter null and width and height set.
            double? diameter = ReadLength(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                ?? ReadLength(element, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            return new RawCollisionElement(
                key,
                group,
                instanceName,
                curve.GetEndPoint(0).ToMmPoint(),
                curve.GetEndPoint(1).ToMmPoint(),
                width,
                height,
                diameter,
                bbox,
                insulation,
                null!,
                element is FlexDuct || curve is not Line ? curve.Tessellate().Select(point => point.ToMmPoint()).ToList() : null!,
                connectors)
            {
                PlanLines = ExtractPlanLines(element.Document, element, activeView, viewScale, readCaches)
            };
        }

        // Non-curve elements use their insertion point when the location is a point; otherwise the
        // origin stays null.
        var origin = (element.Location as LocationPoint)?.Point;
        return new RawCollisionElement(
            key,
            group,
            instanceName,
            null!,
            null!,
            null,
            null,
            null,
            bbox,
            insulation,
            origin?.ToMmPoint()!,
            null!,
            connectors,
            ExtractPlanOutline(element, activeView, readCaches));
    }

    /// <summary>
    /// Family instances without an MEP model, and element types not listed here, have no connector
    /// manager, so connector extraction gets null.
    /// </summary>
    private static ConnectorManager? ConnectorManagerOf(Element element) => element switch
    {
        MEPCurve curve => curve.ConnectorManager,
        FabricationPart part => part.ConnectorManager,
        FamilyInstance instance => instance.MEPModel?.ConnectorManager,
        _ => null
    };

    /// <summary>
    /// A stored 2.0 ft becomes 609.6 mm. A zero, negative or empty value becomes null, meaning
    /// unknown.
    /// </summary>
    private static double? ReadLength(Element element, BuiltInParameter parameter) =>
        element.get_Parameter(parameter) is { HasValue: true } value && value.AsDouble() > 0
            ? value.AsDouble().ToMm()
            : null;

    /// <summary>A flex duct with its curved path; it takes hosted insulation but no lining.</summary>
    private RawFlexDuct BuildFlexDuct(
        FlexDuct flexDuct,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View? activeView,
        double viewScale,
        Dictionary<long, (double ThicknessMm, string MaterialName)> insulationByHostId,
        RevitExtractionReadCaches readCaches)
    {
        // A mapped flex duct without a curve location stops the build with an exception instead of
        // being skipped.
        var location = flexDuct.Location as LocationCurve
            ?? throw new InvalidOperationException(
                $"BuildFlexDuct: flex duct '{flexDuct.Id.GetIdValue()}' is mapped for tagging but has no LocationCurve.");
        var curve = location.Curve;
        // This insulation map carries thickness with material name, unlike the
        // thickness-and-status map used for collision bodies.
        double? insulation = insulationByHostId.TryGetValue(flexDuct.Id.GetIdValue(), out var hosted) ? hosted.ThicknessMm : null;
        return new RawFlexDuct(
            ElementKey.Host(flexDuct.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            ReadLength(flexDuct, BuiltInParameter.RBS_CURVE_WIDTH_PARAM),
            ReadLength(flexDuct, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM),
            ReadLength(flexDuct, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM),
            (flexDuct.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? curve.Length).ToMm(),
            ResolveSystemAbbreviation(flexDuct, flexDuct.ConnectorManager, readCaches.SystemAbbreviations),
            ConnectorExtractor.Extract(flexDuct.ConnectorManager, flexDuct.Id),
            curve.GetEndPoint(0).ToMmPoint(),
            curve.GetEndPoint(1).ToMmPoint(),
            RevitUnitConverter.ToMmBoundingBox(GetElementBoundingBox(flexDuct, activeView))!,
            curve.Tessellate().Select(point => point.ToMmPoint()).ToList(),
            ExtractPlanLines(doc, flexDuct, activeView!, viewScale, readCaches),
            insulation,
            ReadMark(flexDuct));
    }
}
