/*
 * Reads Revit MEP elements into `RawPipelineData` for mapping-free duct and pipe runs, taken
 * either from the host document's active view or from a linked document's plan. Both public
 * builders resolve the document and active view, extract the view context, and create per-call
 * caches and accumulators. They then take one of two paths. The linked path needs a picked scope,
 * fills a fresh accumulator and converts every item with the link id and the link's total
 * transform. The host path builds a collision scope, collects insulation, and collects either the
 * picked elements or everything in the view. `AccumulateMappingFreeDucts` dispatches each element
 * to a builder by its group. `ApplyDrawnSectionBodies` edits the caller's geometry and failure
 * dictionaries in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Extracts MEP element data and view context from an active <see cref="Document"/> and <see cref="View"/>.
/// Implements the extraction phase of the Revit Auto-Tagger pipeline.
/// </summary>
public sealed partial class RevitDataBuilder : IRevitDataBuilder {
    /// <summary>
    /// Swaps a solid-box <c>BodyShape</c> for the drawn cross-section where a valid drawing exists.
    /// Elements without a drawn body — sloped, vertical, partially drawn — keep their solid shape.
    /// </summary>
    private static void ApplyDrawnSectionBodies(
        Document doc,
        View activeView,
        IReadOnlyList<Element> elements,
        ViewPlacementContext placementContext,
        Dictionary<ElementKey, ElementViewGeometry> geometryByElementId,
        Dictionary<ElementKey, string> failuresByElementId) {
        // Only elements whose group resolves and belongs to `DrawnSectionBodyGroups` become
        // candidates; elements with no group are dropped. The raw id values become the keys looked
        // up in the capture's point map.
        var candidateIds = elements
            .Where(element => RevitDataBuilder.ElementGroupResolver.GetGroup(element) is { } group
                              && DrawnSectionBodyGroups.Contains(group))
            .Select(element => element.Id.GetIdValue())
            .ToList();
        // With no candidates, no capture is attempted and both dictionaries are left untouched.
        if (candidateIds.Count == 0) return;

        DrawnViewBodyCapture viewBody;
        try {
            // The cached capture is tried first and a fresh capture runs only when it returns
            // null.
            viewBody = CachedDrawnViewBody.TryRead(
                           doc, activeView, candidateIds, placementContext.CoordinateFrame,
                           "drawn section bodies")
                       ?? RevitDrawnViewBodyExporter.CaptureDrawnPoints(
                           doc, activeView, candidateIds, placementContext.CoordinateFrame);
        } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
            // Revit's own cancellation is rethrown so a cancelled run aborts the whole extraction
            // instead of being logged as missing drawn bodies.
            throw;
        } catch (OperationCanceledException) {
            // .NET cancellation propagates the same way; both catches must come before the general
            // `Exception` catch, which would otherwise swallow them.
            throw;
        } catch (Exception ex) {
            // Any other capture failure is only logged: the geometry and failure dictionaries stay
            // exactly as passed in, so every candidate keeps its solid body.
            Logger.Warn($"RevitDataBuilder: drawn section bodies unavailable, keeping solid bodies " +
                        $"for {candidateIds.Count} element(s). {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // Counts only candidates whose geometry entry was actually overwritten, for the summary
        // log.
        var replaced = 0;
        foreach (var id in candidateIds) {
            // A candidate with no captured points keeps whatever geometry entry it already had.
            if (!viewBody.PointsByElementId.TryGetValue(id, out var points)) continue;
            // Keys are built as host keys to match the keys used by `geometryByElementId` and
            // `failuresByElementId`.
            var elementKey = ElementKey.Host(id);
            // A null result means no rectangle could be built from the points within the model
            // display limits; the element then keeps its solid body.
            var geometry = DrawnViewBodyBuilder.TryBuildRectangle(
                elementKey, points, placementContext.ModelDisplayLimits);
            if (geometry is null) continue;

            // The indexer overwrites an existing entry or adds one if the element had no geometry
            // yet.
            geometryByElementId[elementKey] = geometry;
            // A successful drawn body removes any failure recorded earlier for the same element,
            // so it is no longer reported as failed.
            failuresByElementId.Remove(elementKey);
            replaced++;
        }

        // The three counts need not add up. For example, 10 candidates might give 6 replaced and 2
        // unreadable, with the other 2 having no points or no buildable rectangle.
        Logger.Info(
            $"RevitDataBuilder: drawn section bodies replaced {replaced} of {candidateIds.Count} " +
            $"air terminal / duct accessory solid bodies; {viewBody.UnreadableElementCount} kept " +
            $"their solid body because a drawn segment could not be read.");
    }

    /// <summary>Mapping-free read of the air ducts from the active view, or from a linked file's plan.</summary>
    public RawPipelineData BuildMappingFreeDuctRunData(
        ICollection<ElementId>? scope = null,
        long? linkInstanceId = null,
        bool censusNames = true) {
        // Both the document and the active view are checked before any read, so a missing one
        // fails fast with a descriptive `InvalidOperationException`.
        var context = _contextAccessor.GetRequiredContext();
        var doc = context.Document
                  ?? throw new InvalidOperationException(
                      "RevitDataBuilder: No active document. Ensure a Revit project is open before building duct run data.");

        var activeView = context.UiDocument?.ActiveView
                         ?? throw new InvalidOperationException(
                             "RevitDataBuilder: No active view. Ensure a view is open and active before building duct run data.");

        RawViewContext viewContext;
        // The timing scope is disposed when the using block ends, so this label measures only the
        // view-context extraction.
        using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.view-context")) {
            viewContext = ExtractViewContext(activeView, doc);
        }

        // These caches live for this one call and are shared by the name, non-blocking and
        // topology steps, so an element's family and type read can be reused.
        var typeIdentityCache = new SuccessfulReadCache<long, (string, string)>();
        var readCaches = new RevitExtractionReadCaches();
        var tagging = new TaggingDataAccumulator();
        var bridges = new TopologyBridgeAccumulator();

        if (linkInstanceId is { } linkId) {
            // A linked read refuses a null scope with `ArgumentException` rather than collecting
            // the whole linked model.
            if (scope is null) throw new ArgumentException(
                "RevitDataBuilder: a linked duct read needs the picked elements.", nameof(scope));
            // Only the linked document, its plan and the collect value are kept; the linked view
            // is discarded in the duct path.
            var (linkDoc, _, linkPlan, collect) = ResolveLinkedPlan(doc, activeView, linkId.CreateElementId());
            // The cast assumes `linkId` names a `RevitLinkInstance`; its total transform maps
            // linked coordinates into host coordinates for the conversions below.
            var toHost = ((RevitLinkInstance)doc.GetElement(linkId.CreateElementId())!).GetTotalTransform();
            var selected = CollectSelectedElements(linkDoc, scope).ToList();
            var (insulationByHostId, airDuctLiningByHostId) =
                CollectLinkedInsulationAndLiningIfNeeded(linkDoc, linkPlan, selected, collect, null, true);
            // When `censusNames` is false, null is passed on and names are resolved without a
            // fabrication identity context.
            var fabricationIdentityContext = censusNames
                ? FabricationIdentityNameContext.ForScope(linkDoc, selected)
                : null;

            // Separate accumulators mean no linked item reaches the host lists without passing
            // through a `ToLinked` conversion with the link id and transform.
            var linkedTagging = new TaggingDataAccumulator();
            var linkedBridges = new TopologyBridgeAccumulator();
            AccumulateMappingFreeDucts(
                selected, linkDoc, linkPlan, viewContext.Scale, insulationByHostId,
                airDuctLiningByHostId, fabricationIdentityContext, typeIdentityCache, readCaches,
                linkedTagging, linkedBridges);
            // Topology bridges always run on the linked path, because scope is non-null here;
            // `mappingIndex` is null because this read is mapping-free.
            PopulateConnectedDuctTopologyBridges(
                linkedTagging, linkedBridges, selected, mappingIndex: null, linkDoc, linkPlan,
                viewContext.Scale, fabricationIdentityContext, typeIdentityCache, readCaches);
            tagging.DuctSegments.AddRange(linkedTagging.DuctSegments.Select(
                item => ToLinkedDuctSegment(item, linkId, toHost)));
            tagging.DuctFittings.AddRange(linkedTagging.DuctFittings.Select(
                item => ToLinkedDuctFitting(item, linkId, toHost)));
            tagging.DuctAccessories.AddRange(linkedTagging.DuctAccessories.Select(
                item => ToLinkedDuctAccessory(item, linkId, toHost)));
            tagging.AirTerminals.AddRange(linkedTagging.AirTerminals.Select(
                item => ToLinkedAirTerminal(item, linkId, toHost)));
            // Bridge fittings and accessories are converted with the same converters as the tagged
            // fittings and accessories.
            bridges.DuctFittings.AddRange(linkedBridges.DuctFittings.Select(
                item => ToLinkedDuctFitting(item, linkId, toHost)));
            bridges.DuctAccessories.AddRange(linkedBridges.DuctAccessories.Select(
                item => ToLinkedDuctAccessory(item, linkId, toHost)));
        } else {
            ViewLocalCollisionScope collisions;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.collision-scope")) {
                // The collision scope is built from the active view, the optional scope and the
                // current auto-tag mapping configuration.
                collisions = ViewLocalCollisionScope.Create(
                    doc, activeView, scope, _configService.Current.AutoTagMapping);
            }

            (Dictionary<long, (double, string)> insulationByHostId,
                Dictionary<long, (double, string)> airDuctLiningByHostId) insulation;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.insulation-lining")) {
                insulation = CollectDuctInsulationAndLiningByHostId(doc, activeView, collisions, viewCollector: null);
            }

            IReadOnlyList<Element> selected;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.collect-elements")) {
                // With a scope, only the picked elements are read; without one, every MEP element
                // collected from the active view is read.
                selected = scope is not null
                    ? CollectSelectedElements(doc, scope).ToList()
                    : CollectAllMEPElementsInView(doc, activeView).ToList();
            }

            FabricationIdentityNameContext? fabricationIdentityContext;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.fabrication-names")) {
                fabricationIdentityContext = censusNames
                    ? FabricationIdentityNameContext.ForScope(doc, selected)
                    : null;
            }

            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.non-blocking")) {
                // The `with` expression yields a copy of the view-context record with
                // `NonBlockingElementIds` replaced. It needs `selected` and the fabrication
                // context, so it must follow both steps. The resolved ids are wrapped as host
                // keys.
                viewContext = viewContext with {
                    NonBlockingElementIds = NonBlockingElementReader.Resolve(
                            doc, activeView, selected,
                            IgnoredFamilyIndex.Build(_configService.Current.AutoTagMapping),
                            fabricationIdentityContext, typeIdentityCache, true)
                        .Select(ElementKey.Host).ToArray()
                };
            }

            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.accumulate")) {
                // Elements are accumulated with the scale taken from the original view-context
                // extraction.
                AccumulateMappingFreeDucts(
                    selected, doc, activeView, viewContext.Scale, insulation.insulationByHostId,
                    insulation.airDuctLiningByHostId, fabricationIdentityContext, typeIdentityCache, readCaches,
                    tagging, bridges);
            }

            // Topology bridges are added only for a picked scope; a whole-view read skips this
            // step.
            if (scope is not null) {
                using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.topology-bridges");
                PopulateConnectedDuctTopologyBridges(
                    tagging, bridges, selected, mappingIndex: null, doc, activeView, viewContext.Scale,
                    fabricationIdentityContext, typeIdentityCache, readCaches);
            }

            // A single diagnostic line records the element, output, bridge, insulation and lining
            // counts for the host read.
            AutoTagPerformanceDiagnosticsLogger.Write(
                $"EXTRACT_MF elements={selected.Count} segments={tagging.DuctSegments.Count} " +
                $"fittings={tagging.DuctFittings.Count} accessories={tagging.DuctAccessories.Count} " +
                $"terminals={tagging.AirTerminals.Count} " +
                $"bridgeFittings={bridges.DuctFittings.Count} bridgeAccessories={bridges.DuctAccessories.Count} " +
                $"insulation={insulation.insulationByHostId.Count} lining={insulation.airDuctLiningByHostId.Count}");
        }

        // Only the duct-related lists carry data; mechanical equipment, pipe and flex-duct lists
        // are returned empty.
        return new RawPipelineData {
            ViewContext = viewContext,
            DuctSegments = tagging.DuctSegments,
            AirTerminals = tagging.AirTerminals,
            MechanicalEquipment = Array.Empty<RawMechanicalEquipment>(),
            DuctFittings = tagging.DuctFittings,
            DuctAccessories = tagging.DuctAccessories,
            DuctTopologyBridgeFittings = bridges.DuctFittings,
            DuctTopologyBridgeAccessories = bridges.DuctAccessories,
            PipeSegments = Array.Empty<RawPipeSegment>(),
            PipeFittings = Array.Empty<RawPipeFitting>(),
            PipeAccessories = Array.Empty<RawPipeAccessory>(),
            FlexDucts = Array.Empty<RawFlexDuct>()
        };
    }

    /// <summary>
    /// Each element goes through group resolution, name resolution and one builder chosen by group.
    /// An element whose runtime type does not match its group's expected type adds nothing.
    /// </summary>
    private void AccumulateMappingFreeDucts(
        IEnumerable<Element> elements,
        Document doc,
        View view,
        double viewScale,
        Dictionary<long, (double thicknessModelFeet, string imagePath)> insulation,
        Dictionary<long, (double thicknessModelFeet, string imagePath)> lining,
        FabricationIdentityNameContext? fabricationIdentityContext,
        SuccessfulReadCache<long, (string family, string type)> typeIdentityCache,
        RevitExtractionReadCaches readCaches,
        TaggingDataAccumulator tagging,
        TopologyBridgeAccumulator bridges) {
        foreach (var element in elements) {
            ElementGroup? group;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.group")) {
                group = RevitDataBuilder.ElementGroupResolver.GetGroup(element);
            }
            // Elements without a group are skipped before any name reads or builder timing.
            if (group is null) continue;
            string family, type, name;
            using (var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming("extract.mf.names")) {
                (family, type) = RevitDataBuilder.NameResolver.GetFamilyAndTypeName(
                    element, doc, fabricationIdentityContext, typeIdentityCache);
                name = ResolveDebugInstanceName(group.Value, family, type, element);
            }

            // The timing label includes the group name, so build time is measured per group; the
            // `using var` scope ends with each loop iteration.
            using var buildTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
                "extract.mf.build." + group.Value);
            // Groups with no case here add nothing.
            switch (group.Value) {
                case ElementGroup.Duct:
                    if (element is Duct duct) {
                        tagging.DuctSegments.Add(BuildDuctSegment(
                            duct, name, family, type, doc, view, viewScale, insulation, lining, readCaches));
                    } else if (element is FabricationPart fabricationStraight && fabricationStraight.IsAStraight()) {
                        tagging.DuctSegments.Add(BuildFabricationDuctSegment(
                            fabricationStraight, name, family, type, doc, view, viewScale, readCaches));
                    } else if (element is FabricationPart fabricationFitting) {
                        // Any other fabrication part in the `Duct` group becomes a topology bridge
                        // fitting, not a tagged fitting.
                        bridges.DuctFittings.Add(BuildFabricationDuctFitting(
                            fabricationFitting, name, family, type, doc, view, viewScale, readCaches));
                    }
                    break;
                case ElementGroup.DuctFitting:
                    // Only family instances are built as fittings; other element types in this
                    // group are skipped, and the same holds for the two cases below.
                    if (element is FamilyInstance fittingInstance) {
                        tagging.DuctFittings.Add(BuildDuctFitting(
                            fittingInstance, name, family, type, doc, view, viewScale, readCaches));
                    }
                    break;
                case ElementGroup.DuctAccessory:
                    if (element is FamilyInstance accessoryInstance) {
                        tagging.DuctAccessories.Add(BuildDuctAccessory(
                            accessoryInstance, name, family, type, doc, view, viewScale, readCaches));
                    }
                    break;
                case ElementGroup.AirTerminal:
                    if (element is FamilyInstance terminalInstance) {
                        tagging.AirTerminals.Add(BuildAirTerminal(
                            terminalInstance, name, family, type, doc, view, viewScale, readCaches));
                    }
                    break;
            }
        }
    }

    /// <summary>Mapping-free read of the pipes from the active view, or from a linked file's plan.</summary>
    public RawPipelineData BuildMappingFreePipeRunData(ICollection<ElementId>? scope = null, long? linkInstanceId = null) {
        // Follows the duct builder's flow, but without timing scopes, non-blocking resolution or a
        // topology bridge accumulator.
        var context = _contextAccessor.GetRequiredContext();
        var doc = context.Document
                  ?? throw new InvalidOperationException(
                      "RevitDataBuilder: No active document. Ensure a Revit project is open before building pipe run data.");

        var activeView = context.UiDocument?.ActiveView
                         ?? throw new InvalidOperationException(
                             "RevitDataBuilder: No active view. Ensure a view is open and active before building pipe run data.");

        var viewContext = ExtractViewContext(activeView, doc);
        var typeIdentityCache = new SuccessfulReadCache<long, (string, string)>();
        var readCaches = new RevitExtractionReadCaches();
        var tagging = new TaggingDataAccumulator();

        if (linkInstanceId is { } linkId) {
            if (scope is null) throw new ArgumentException(
                "RevitDataBuilder: a linked pipe read needs the picked elements.", nameof(scope));
            var (linkDoc, linkView, linkPlan, collect) = ResolveLinkedPlan(doc, activeView, linkId.CreateElementId());
            var toHost = ((RevitLinkInstance)doc.GetElement(linkId.CreateElementId())!).GetTotalTransform();
            // In a linked read, the picked elements are extended by `WithConnectedPipeBridges`
            // using the linked view.
            var selected = WithConnectedPipeBridges(linkDoc, linkView, CollectSelectedElements(linkDoc, scope));
            // The lining map is discarded here, and `false` is passed where the duct path passes
            // `true`.
            var (insulationByHostId, _) =
                CollectLinkedInsulationAndLiningIfNeeded(linkDoc, linkPlan, selected, collect, null, false);
            // Fill into a fresh accumulator so the transform lands on the finished segments.
            var linkedTagging = new TaggingDataAccumulator();
            AccumulateMappingFreePipes(selected, linkDoc, linkPlan, viewContext.Scale, insulationByHostId, typeIdentityCache, readCaches, linkedTagging);
            tagging.PipeSegments.AddRange(linkedTagging.PipeSegments.Select(item => ToLinkedPipeSegment(item, linkId, toHost)));
            tagging.PipeFittings.AddRange(linkedTagging.PipeFittings.Select(item => ToLinkedPipeFitting(item, linkId, toHost)));
            tagging.PipeAccessories.AddRange(linkedTagging.PipeAccessories.Select(item => ToLinkedPipeAccessory(item, linkId, toHost)));
            // Mechanical equipment is converted with the link id and transform like the pipe items
            // above.
            tagging.MechanicalEquipment.AddRange(linkedTagging.MechanicalEquipment.Select(
                item => ToLinkedMechanicalEquipment(item, linkId, toHost)));
        } else {
            // The collision scope is built from the same inputs as in the duct host path.
            var collisions = ViewLocalCollisionScope.Create(
                doc, activeView, scope, _configService.Current.AutoTagMapping);

            // Only the insulation map is kept; the lining map is ignored for pipes.
            var (insulationByHostId, _) = CollectDuctInsulationAndLiningByHostId(doc, activeView, collisions);
            // Without a scope, every MEP element in the view is read. With one, the picked
            // elements plus their connected pipe bridges are read, which the duct host path does
            // not add.
            var elements = scope is null
                ? CollectAllMEPElementsInView(doc, activeView)
                : WithConnectedPipeBridges(doc, activeView, CollectSelectedElements(doc, scope));
            AccumulateMappingFreePipes(elements, doc, activeView, viewContext.Scale, insulationByHostId, typeIdentityCache, readCaches, tagging);
        }

        // Only pipe and mechanical-equipment lists carry data; every duct, terminal and flex-duct
        // list is returned empty.
        return new RawPipelineData {
            ViewContext = viewContext,
            DuctSegments = Array.Empty<RawDuctSegment>(),
            AirTerminals = Array.Empty<RawAirTerminal>(),
            MechanicalEquipment = tagging.MechanicalEquipment,
            DuctFittings = Array.Empty<RawDuctFitting>(),
            DuctAccessories = Array.Empty<RawDuctAccessory>(),
            DuctTopologyBridgeFittings = Array.Empty<RawDuctFitting>(),
            DuctTopologyBridgeAccessories = Array.Empty<RawDuctAccessory>(),
            PipeSegments = tagging.PipeSegments,
            PipeFittings = tagging.PipeFittings,
            PipeAccessories = tagging.PipeAccessories,
            FlexDucts = Array.Empty<RawFlexDuct>()
        };
    }
}
