/*
 * Adds duct fittings and accessories that touch extracted duct segments, but were not extracted
 * themselves, to a topology-bridge accumulator, and builds collision records for elements from
 * other trades. PopulateConnectedDuctTopologyBridges gathers the ids on the duct connectors and
 * resolves each one to an element, from the view or else from the document.
 * TryGetDuctTopologyBridgeGroup classifies each element, and ExtractForDuctTopologyBridge builds
 * the record for its group. Both accumulators are read to skip elements that already exist, and
 * only the topology-bridge accumulator gains entries. The collision helpers work out insulation
 * thickness in millimetres and choose line, swept-path, symbolic or outline geometry from the
 * element's runtime type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Adds one bridge record for each eligible element that any extracted duct connector points
    /// to, so connected runs keep their fittings even when those fittings were not picked up
    /// directly. All arguments are passed through to the name resolver and the builders.
    /// </summary>
    private void PopulateConnectedDuctTopologyBridges(
        TaggingDataAccumulator taggingAccumulator,
        TopologyBridgeAccumulator topologyBridgeAccumulator,
        IReadOnlyList<Element> allViewElements,
        IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping> mappingIndex,
        Document doc,
        View activeView,
        double viewScale,
        FabricationIdentityNameContext fabricationIdentityContext,
        SuccessfulReadCache<long, (string FamilyName, string TypeName)> typeIdentityCache,
        RevitExtractionReadCaches readCaches)
    {
        // With no duct segments there are no connectors to follow, so nothing is bridged.
        if (taggingAccumulator.DuctSegments.Count == 0)
            return;

        // The connector targets are flattened into a set, so a target shared by several connectors
        // or ducts is visited once.
        var connectedDuctHostIds = taggingAccumulator.DuctSegments
            .SelectMany(duct => duct.Connectors)
            .SelectMany(connector => connector.ConnectedToElementIds)
            .ToHashSet();

        if (connectedDuctHostIds.Count == 0)
            return;

        // The view elements are indexed by numeric id for constant-time lookup. If an id appears
        // twice, the later element wins.
        var viewElementsById = new Dictionary<long, Element>(allViewElements.Count);
        foreach (var element in allViewElements)
            viewElementsById[element.Id.GetIdValue()] = element;

        // Fittings and accessories already held by either accumulator are excluded, so no element
        // ends up recorded twice across the tagging and bridge outputs.
        var existingBridgeIds = taggingAccumulator.DuctFittings.Select(fitting => fitting.ElementId.ElementId)
            .Concat(taggingAccumulator.DuctAccessories.Select(accessory => accessory.ElementId.ElementId))
            .Concat(topologyBridgeAccumulator.DuctFittings.Select(fitting => fitting.ElementId.ElementId))
            .Concat(topologyBridgeAccumulator.DuctAccessories.Select(accessory => accessory.ElementId.ElementId))
            .ToHashSet();
        // Tracks numeric ids bridged in this pass. The key set can still hold distinct keys that
        // share an id, and this set keeps each id to one record.
        var bridgedIds = new HashSet<long>();

        foreach (var connectedHostId in connectedDuctHostIds)
        {
            // Only host keys are looked up in this document.
            if (!connectedHostId.IsHost)
                continue;

            var elementId = connectedHostId.ElementId;
            // Elements outside the view list are fetched from the document and kept only if they
            // have a bounding box in the active view. Elements that come from the view list skip
            // this check.
            if (!viewElementsById.TryGetValue(elementId, out var element))
            {
                element = doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(elementId));
                if (element is null || GetElementBoundingBox(element, activeView) is null)
                    continue;
            }

            if (!TryGetDuctTopologyBridgeGroup(element, ElementGroupResolver.GetGroup(element), out var bridgeGroup))
                continue;

            // The short-circuit means the id is added to bridgedIds only when it is not already
            // recorded elsewhere.
            if (existingBridgeIds.Contains(elementId) || !bridgedIds.Add(elementId))
                continue;

            var (bridgeFamilyName, bridgeTypeName) =
                NameResolver.GetFamilyAndTypeName(element, doc, fabricationIdentityContext, typeIdentityCache);
            var bridgeInstanceName = NameResolver.ResolveResolvedInstanceName(
                bridgeGroup,
                bridgeFamilyName,
                bridgeTypeName,
                element,
                mappingIndex);

            ExtractForDuctTopologyBridge(
                topologyBridgeAccumulator,
                element,
                bridgeGroup,
                bridgeInstanceName,
                bridgeFamilyName,
                bridgeTypeName,
                doc,
                activeView,
                viewScale,
                readCaches);
        }
    }

    /// <summary>
    /// Accepts ordinary duct fittings and accessories under their own group. A non-straight
    /// fabrication part resolved as Duct is relabelled FabricationDuctFitting. Straight fabrication
    /// parts, null groups and every other group are rejected, and the out value is then default.
    /// </summary>
    private static bool TryGetDuctTopologyBridgeGroup(
        Element element,
        ElementGroup? group,
        out ElementGroup bridgeGroup)
    {
        if (group is ElementGroup.DuctFitting or ElementGroup.DuctAccessory)
        {
            bridgeGroup = group.Value;
            return true;
        }

        if (group == ElementGroup.Duct &&
            element is FabricationPart fabricationPart &&
            !fabricationPart.IsAStraight())
        {
            bridgeGroup = ElementGroup.FabricationDuctFitting;
            return true;
        }

        bridgeGroup = default;
        return false;
    }

    /// <summary>
    /// Routes the element to the builder for its group and appends the result to the accumulator.
    /// Any combination with no matching case adds nothing.
    /// </summary>
    private void ExtractForDuctTopologyBridge(
        TopologyBridgeAccumulator accumulator,
        Element element,
        ElementGroup group,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        switch (group)
        {
            case ElementGroup.FabricationDuctFitting:
                // The straight check is repeated because this method does not depend on
                // TryGetDuctTopologyBridgeGroup having been called first.
                if (element is FabricationPart fabricationPart && !fabricationPart.IsAStraight())
                {
                    var fittingFromFabrication = BuildFabricationDuctFitting(
                        fabricationPart,
                        instanceName,
                        familyName,
                        typeName,
                        doc,
                        activeView,
                        viewScale,
                        readCaches);
                    accumulator.DuctFittings.Add(fittingFromFabrication);
                }
                break;

            // A DuctFitting or DuctAccessory that is not a FamilyInstance falls through with no
            // record.
            case ElementGroup.DuctFitting when element is FamilyInstance fi:
                accumulator.DuctFittings.Add(BuildDuctFitting(
                    fi, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                break;

            case ElementGroup.DuctAccessory when element is FamilyInstance fi:
                accumulator.DuctAccessories.Add(BuildDuctAccessory(
                    fi, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                break;
        }
    }

    /// <summary>
    /// Returns the mapped thickness only when it is positive, and the status is ignored. For
    /// example, a map entry of (25, "x") for id 42 gives 25, while (0, "x") or a missing id gives
    /// null.
    /// </summary>
    private static double? ResolveCollisionInsulationThickness(
        long hostElementId,
        IReadOnlyDictionary<long, (double Thickness, string Status)> insulationByHostId)
        => insulationByHostId.TryGetValue(hostElementId, out var insulation) && insulation.Thickness > 0
            ? insulation.Thickness
            : null;

    /// <summary>
    /// The part's own insulation wins when it is present and positive, converted from internal
    /// units to millimetres. Otherwise the map is looked up by the part's id.
    /// </summary>
    private static double? ResolveFabricationCollisionInsulationThickness(
        FabricationPart fabricationPart,
        IReadOnlyDictionary<long, (double Thickness, string Status)> insulationByHostId)
        => fabricationPart.HasInsulation && fabricationPart.InsulationThickness > 0
            ? RevitUnitConverter.ToMm(fabricationPart.InsulationThickness)
            : ResolveCollisionInsulationThickness(fabricationPart.Id.GetIdValue(), insulationByHostId);

    /// <summary>
    /// When no scale is supplied, the active view's scale is used before delegating to the core
    /// extractor.
    /// </summary>
    internal RawCollisionElement? ExtractForCollision(
        Element element,
        ElementGroup group,
        string instanceName,
        View activeView,
        IReadOnlyDictionary<long, (double Thickness, string Status)> insulationByHostId,
        RevitExtractionReadCaches readCaches,
        double? viewScale = null) =>
        ExtractForCollisionCore(
            element,
            group,
            instanceName,
            activeView,
            insulationByHostId,
            readCaches,
            viewScale ?? activeView.Scale);

    /// <summary>
    /// An element with no category is never treated as collision-only.
    /// </summary>
    private static bool IsCollisionOnlyTradeElement(Element element)
        => element.Category is { } category && CollisionOnlyCategoryIds.Contains(category.Id.GetIdValue());

    private RawCollisionElement? ExtractOtherTradeForCollision(
        Element element,
        View activeView,
        RevitExtractionReadCaches readCaches,
        double? viewScale = null)
    {
        // The bounding box is read without a view, so it is the model extent in millimetres.
        // Without one, no collision record is produced.
        var bbox = element.get_BoundingBox(null).ToMmBoundingBox();
        if (bbox is null)
            return null;

        var categoryName = element.Category?.Name ?? "OtherTrade";

        // Only straight cable trays get a line record with width and height. A zero or negative
        // dimension becomes null, and curved trays fall through to the outline case at the end.
        if (element is CableTray cableTray && cableTray.Location is LocationCurve cableTrayCurve &&
            cableTrayCurve.Curve is Line cableTrayLine)
        {
            var cableTrayWidth = cableTray.Width;
            var cableTrayHeight = cableTray.Height;
            return new RawCollisionElement(
                ElementKey.Host(cableTray.Id.GetIdValue()),
                ElementGroup.GenericModel,
                categoryName,
                cableTrayLine.GetEndPoint(0).ToMmPoint(),
                cableTrayLine.GetEndPoint(1).ToMmPoint(),
                cableTrayWidth > 0 ? cableTrayWidth.ToMm() : null,
                cableTrayHeight > 0 ? cableTrayHeight.ToMm() : null,
                null,
                bbox);
        }

        // A straight conduit's diameter goes in the diameter slot, and the width and height slots
        // stay null.
        if (element is Conduit conduit && conduit.Location is LocationCurve conduitCurve &&
            conduitCurve.Curve is Line conduitLine)
        {
            var conduitDiameter = conduit.Diameter;
            return new RawCollisionElement(
                ElementKey.Host(conduit.Id.GetIdValue()),
                ElementGroup.GenericModel,
                categoryName,
                conduitLine.GetEndPoint(0).ToMmPoint(),
                conduitLine.GetEndPoint(1).ToMmPoint(),
                null,
                null,
                conduitDiameter > 0 ? conduitDiameter.ToMm() : null,
                bbox);
        }

        // A flex pipe is accepted with any curve shape. The diameter parameter is preferred over
        // the property, and the tessellated curve gives a polyline that follows its bends.
        if (element is FlexPipe flexPipe && flexPipe.Location is LocationCurve flexPipeCurve)
        {
            var flexPipeDiameter = flexPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble()
                ?? flexPipe.Diameter;
            var polyline = flexPipeCurve.Curve.Tessellate().Select(p => p.ToMmPoint()).ToList();
            return new RawCollisionElement(
                ElementKey.Host(flexPipe.Id.GetIdValue()),
                ElementGroup.Pipe,
                categoryName,
                flexPipeCurve.Curve.GetEndPoint(0).ToMmPoint(),
                flexPipeCurve.Curve.GetEndPoint(1).ToMmPoint(),
                null,
                null,
                flexPipeDiameter > 0 ? flexPipeDiameter.ToMm() : null,
                bbox,
                null,
                null,
                polyline,
                null);
        }

        if (element is FamilyInstance familyInstance)
        {
            // A family instance without a point location is anchored at the origin.
            var location = (familyInstance.Location as LocationPoint)?.Point ?? XYZ.Zero;
            // Connectors are read only for instances in the two listed categories. All other
            // instances have null connectors and cannot take the bend-path branch.
            var isPlumbingFixture = familyInstance.Category?.Id.GetIdValue() is -2008128L or -2008126L;
            var connectors = isPlumbingFixture
                ? ConnectorExtractor.Extract(familyInstance.MEPModel?.ConnectorManager, familyInstance.Id)
                : null;
            // With exactly two connectors and a successfully sampled bend, the record spans the
            // first to the last sampled point. The turn radius and end angle go in the positions
            // that straight elements use for width and diameter.
            if (connectors is { Count: 2 } &&
                TrySample3DBendPath(
                    connectors,
                    TryReadBendRadiusMm(familyInstance, connectors),
                    out var sampledPath,
                    out var turnRadius,
                    out var endAngle))
            {
                return new RawCollisionElement(
                    ElementKey.Host(familyInstance.Id.GetIdValue()),
                    ElementGroup.GenericModel,
                    categoryName,
                    sampledPath[0],
                    sampledPath[^1],
                    turnRadius,
                    null,
                    endAngle,
                    bbox,
                    null,
                    location.ToMmPoint(),
                    sampledPath,
                    connectors);
            }

            // Family instances without a bend path keep their symbolic plan graphics and plan
            // outline, together with any connectors read above, and have no endpoints.
            var symbolicGraphics = ExtractSymbolicGraphics(
                familyInstance,
                familyInstance.Document,
                activeView,
                viewScale ?? activeView.Scale,
                readCaches.PlanLines);
            var instancePolyline = ExtractPlanOutline(familyInstance, activeView, readCaches);
            return new RawCollisionElement(
                ElementKey.Host(familyInstance.Id.GetIdValue()),
                ElementGroup.GenericModel,
                categoryName,
                null,
                null,
                null,
                null,
                null,
                bbox,
                null,
                location.ToMmPoint(),
                null,
                connectors,
                instancePolyline)
            {
                SymbolicGraphics = symbolicGraphics,
            };
        }

        // Any other element is recorded by its bounding box and plan outline only.
        var outline = ExtractPlanOutline(element, activeView, readCaches);
        return new RawCollisionElement(
            ElementKey.Host(element.Id.GetIdValue()),
            ElementGroup.GenericModel,
            categoryName,
            null,
            null,
            null,
            null,
            null,
            bbox,
            null,
            null,
            null,
            null,
            outline);
    }
}
