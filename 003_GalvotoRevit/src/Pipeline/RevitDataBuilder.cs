/*
 * Reads the active Revit document and view and turns its MEP elements into one raw, CAD-agnostic
 * build result made of tag payloads, collision elements, view obstacles and, for section views,
 * drawn placement geometry. BuildCore runs the steps in order: it checks the document and view,
 * reads the section frame, reads linked selections, and resolves the obstacle area whose scope
 * bounds every later read. It then merges view-scoped and selected elements without duplicates and
 * sends each one to tagging or collision extraction. Drawn lines and topology bridges are added
 * after that loop, and linked results are appended last. Read caches and accumulators are created
 * per build and are never shared between calls.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;
using RevitSketchLine = Autodesk.Revit.DB.Line;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Extracts Revit elements from the active document and active view,
/// producing raw CAD-agnostic data with exact-name tag mappings resolved from the mapping index.
/// </summary>
public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Threshold on a squared length in square feet. 1e-6 square feet corresponds to a segment
    /// length of 0.001 feet.
    /// </summary>
    private const double NearZeroSegmentLengthSqFeet = 1e-6;
    private readonly IRevitContextAccessor _contextAccessor;
    private readonly IConfigService _configService;
    private readonly IPlanOutlineExtractor _planOutlineExtractor;
    private readonly IPlanLineExtractor _planLineExtractor;
    /// <summary>
    /// Built once per type from the default collision groups, so membership tests on element groups
    /// are hash lookups rather than list scans.
    /// </summary>
    private static readonly HashSet<ElementGroup> DrawnSectionBodyGroups =
        CollisionGroupSelectionPolicy.DefaultGroups.ToHashSet();
    /// <summary>
    /// Bend tessellation limits. 0.08726646259971647 radians equals 5 degrees, so 72 steps of that
    /// size cover a full 360-degree turn.
    /// </summary>
    private const double BendChordToleranceMm = 1.0;
    private const double BendMaxStepRadians = 0.08726646259971647;
    private const int BendMaxSegments = 72;
    /// <summary>
    /// These category collections are static and readonly, so every builder instance shares them.
    /// CollisionOnlyCategoryIds stores category ids as long values for direct lookup.
    /// </summary>
    private static readonly IReadOnlyList<BuiltInCategory> SupportedMEPCategories;
    private static readonly IReadOnlyList<BuiltInCategory> CollisionOnlyMEPCategories;
    private static readonly HashSet<long> CollisionOnlyCategoryIds;
    private static readonly IReadOnlyList<BuiltInCategory> AllCollisionMEPCategories;

    /// <summary>
    /// Only stores the dependencies. The Revit context is fetched per call in BuildCore, so
    /// constructing the builder does not require an open document.
    /// </summary>
    public RevitDataBuilder(
        IRevitContextAccessor contextAccessor,
        IConfigService configService,
        IPlanOutlineExtractor planOutlineExtractor,
        IPlanLineExtractor planLineExtractor)
    {
        _contextAccessor = contextAccessor;
        _configService = configService;
        _planOutlineExtractor = planOutlineExtractor;
        _planLineExtractor = planLineExtractor;
    }

    /// <summary>
    /// Extracts tagging and collision geometry from the active Revit document.
    /// When <paramref name="selectedElementIds"/> is provided, tagging extraction
    /// is limited to those elements; collision extraction still covers all elements.
    /// </summary>
    /// <param name="config">Full AutoTag config (mapping index + tag schema for naming).</param>
    /// <param name="selectedElementIds">
    ///     Optional filter. When non-null, tagging extraction is limited to these element IDs.
    ///     When null, all elements are processed.
    /// </param>
    /// <param name="obstacleArea">
    ///     Optional current semantic host-obstacle read area. Legacy callers omit
    ///     it, but scoped callers cache it once for a selected host context.
    /// </param>
    public RawBuildResult Build(
        RuntimeGalvotoSettings config,
        ICollection<ElementId>? selectedElementIds = null,
        ObstacleReadArea? obstacleArea = null)
        => BuildCore(
            config,
            selectedElementIds,
            linkedSelection: null,
            obstacleArea,
            out _);

    /// <summary>
    /// Extracts host tagging work and resolved mixed host/linked collisions from
    /// one immutable selection value and one derived scope value.
    /// </summary>
    public RawBuildResult Build(
        RuntimeGalvotoSettings config,
        ElementSelection selection,
        ObstacleReadArea? obstacleArea,
        out ObstacleReadArea resolvedObstacleArea)
    {
        // Checked before the spread below, which reads selection.HostElementIds and would
        // otherwise fail with a NullReferenceException rather than an ArgumentNullException.
        ArgumentNullException.ThrowIfNull(selection);

        // The spread always produces a non-null collection, so this overload always scopes
        // tagging. An empty host selection yields an empty id set, which sends every host element
        // down the collision-only path. The linked part of the selection is passed on only when it
        // actually contains linked elements.
        return BuildCore(
            config,
            selectedElementIds: [.. selection.HostElementIds],
            selection.HasLinkedElements ? selection : null,
            obstacleArea,
            out resolvedObstacleArea);
    }

    /// <summary>
    /// Shared implementation of both Build overloads. resolvedObstacleArea is assigned on every
    /// successful return, either to the caller's area or to a freshly computed one.
    /// </summary>
    private RawBuildResult BuildCore(
        RuntimeGalvotoSettings config,
        ICollection<ElementId>? selectedElementIds,
        ElementSelection? linkedSelection,
        ObstacleReadArea? obstacleArea,
        out ObstacleReadArea resolvedObstacleArea)
    {
        // Missing document or missing active view fails with InvalidOperationException before
        // anything is read.
        var revitContext = _contextAccessor.GetRequiredContext();
        var doc = revitContext.Document
            ?? throw new InvalidOperationException(
                "RevitDataBuilder: No active document. Ensure a Revit project is open before building data.");

        var activeView = revitContext.UiDocument?.ActiveView
            ?? throw new InvalidOperationException(
                "RevitDataBuilder: No active view. Ensure a view is open and active before building data.");

        // The view context is computed first. Further down it is replaced by a copy that carries
        // the non-blocking element ids.
        var viewContext = ExtractViewContext(activeView, doc);

        // Section views read their placement context once; every element's
        // displayed body is then extracted against its model display limits.
        ViewPlacementContext? drawingPlacementContext = null;
        // Only section views get a placement context. A null drawingPlacementContext later selects
        // the plan or no-drawing path. A section whose context cannot be read stops the build, and
        // the exception message carries both failure reasons.
        if (activeView.ViewType == ViewType.Section)
        {
            var placementContext = RevitViewContextReader.ReadSectionPlacementContext(activeView);
            drawingPlacementContext = placementContext.Context
                ?? throw new InvalidOperationException(
                    $"RevitDataBuilder: section placement context is unavailable: {placementContext.Failure} ({placementContext.ModelDisplayLimitsFailure}).");
        }

        // Read caches live for this build only.
        var typeIdentityCache = new SuccessfulReadCache<long, (string Family, string Type)>();
        var readCaches = new RevitExtractionReadCaches();

        // The host loop uses the config service's mapping index. The linked read below uses
        // config.MappingIndex and requires it to be non-null.
        var mappingIndex = _configService.MappingIndex;

        // These accumulators receive only linked contributions. They are merged into the host
        // accumulators after the element loop.
        var tagging = new TaggingDataAccumulator();
        var topologyBridges = new TopologyBridgeAccumulator();
        var externalCollisions = new List<RawCollisionElement>();
        // Defaults used when there is no linked selection: no linked obstacle bounds and a zero
        // vertical range are passed to NearSelectedHosts.
        IReadOnlyList<BoundingBoxXYZ> linkedObstacleBounds = [];
        var linkedVerticalRange = 0.0;

        if (linkedSelection is not null)
        {
            (linkedObstacleBounds, linkedVerticalRange) = ReadLinkedElements(
                doc,
                activeView,
                linkedSelection,
                config.MappingIndex
                    ?? throw new InvalidOperationException(
                        "Linked elements require a loaded tag mapping."),
                tagging,
                topologyBridges,
                externalCollisions);
        }

        // Converted to raw long ids for constant-time checks in the loop. A null set means every
        // element counts as inside the local area.
        var selectedIds = selectedElementIds is not null
            ? new HashSet<long>(selectedElementIds.Select(id => id.GetIdValue()))
            : null;

        // Canonical obstacle input shared by every extraction below.
        resolvedObstacleArea = obstacleArea
            ?? ObstacleReadArea.NearSelectedHosts(
                doc,
                activeView,
                selectedElementIds,
                config.AutoTagMapping,
                linkedObstacleBounds,
                linkedVerticalRange);
        // A caller-supplied area is reused unchanged, otherwise one is computed from the selected
        // hosts and the linked bounds. Its Scope then limits insulation, MEP collection, detail
        // lines, annotations, linked collisions and linked text.
        var localCollisionScope = resolvedObstacleArea.Scope;
        // Collected before the loop because both tagging and collision extraction look up
        // insulation and lining by host id.
        var (insulationByHostId, liningByHostId) = Timed(
            "extract.insulation-lining",
            () => CollectDuctInsulationAndLiningByHostId(doc, activeView, localCollisionScope));
        var viewElements = Timed(
            "extract.collect-view-elements",
            () => CollectAllMEPElementsInView(doc, activeView, localCollisionScope));
        // Selected elements are collected separately, so a selected element is still processed
        // when the view-scoped collection does not return it.
        var selectedElements = Timed(
            "extract.collect-selected",
            () => CollectSelectedElements(doc, selectedElementIds));

        var allViewElements = new List<Element>();
        var seenElementIds = new HashSet<long>();
        // View elements come first and the first occurrence of each id wins. For example, view ids
        // 10, 11 and selected ids 11, 12 give the order 10, 11, 12.
        foreach (var element in viewElements.Concat(selectedElements))
        {
            if (seenElementIds.Add(element.Id.GetIdValue()))
            {
                allViewElements.Add(element);
            }
        }

        // Built over the full merged list so fabrication names resolve against every element in
        // scope.
        var fabricationIdentityContext = FabricationIdentityNameContext.ForScope(doc, allViewElements);

        // The with expression yields a new view context that differs only in
        // NonBlockingElementIds, stored as host element keys.
        viewContext = viewContext with
        {
            NonBlockingElementIds = Timed(
                "extract.non-blocking",
                () => NonBlockingElementReader
                    .Resolve(
                        doc,
                        activeView,
                        allViewElements,
                        IgnoredFamilyIndex.Build(config.AutoTagMapping),
                        fabricationIdentityContext,
                        typeIdentityCache,
                        true)
                    .Select(ElementKey.Host)
                    .ToArray()),
        };
        // Host-side accumulators, kept apart from the linked ones so that linked entries can be
        // appended after all host entries.
        var taggingAccumulator = new TaggingDataAccumulator();
        var topologyAccumulator = new TopologyBridgeAccumulator();
        var collisionAccumulator = new List<RawCollisionElement>();
        // Geometry maps are keyed by ElementKey, never by a raw element id.
        var drawnBodiesByElementKey =
            new Dictionary<ElementKey, ElementViewGeometry>();
        // A key can hold both a body and a failure message when the bounding-box fallback
        // succeeded after the displayed-body read failed.
        var drawnBodyFailuresByElementKey = new Dictionary<ElementKey, string>();
        // Elements that produced a tag payload, for the deferred line pass.
        var drawnTaggedElements =
            new List<(Element Element, ElementGroup Group, string DisplayName)>();

        // Canonical host obstacles. Detail lines get their own placement
        // schema and provenance instead of being mixed into element categories.
        var viewObstacles = Timed(
            "extract.detail-lines",
            () => CollectDetailLineObstacles(
                doc,
                activeView,
                viewContext.Scale,
                localCollisionScope,
                drawingPlacementContext?.CoordinateFrame).ToList());
        // CoordinateFrame is null outside section views. viewObstacles is a concrete list, so
        // linked text obstacles can be appended to it at the end.
        viewObstacles.AddRange(Timed(
            "extract.view-annotations",
            () => ViewAnnotationObstacleCollector.CollectHostAnnotations(
                doc,
                activeView,
                viewContext.Scale,
                localCollisionScope,
                drawingPlacementContext?.CoordinateFrame)));
        var elementLoopTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
            "extract.element-loop");
        // The progress total is the merged element count. A unit is reported before the group
        // filter, so skipped elements still advance progress.
        AutoTagLiveProgress.BeginElementRead(allViewElements.Count);

        foreach (var element in allViewElements)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            AutoTagLiveProgress.ReportUnitDone();

            // A null group admits the element only when it is a collision-only trade element.
            // Those elements leave the iteration at the collision-only branch, so group.Value is
            // non-null after that point.
            var group = ElementGroupResolver.GetGroup(element);
            var isCollisionOnly = group is null && IsCollisionOnlyTradeElement(element);
            if (group is null && !isCollisionOnly)
            {
                continue;
            }

            // In section views every element passing the group filter gets a drawn body,
            // collision-only elements included.
            if (drawingPlacementContext is not null)
            {
                var elementKey = ElementKey.Host(element.Id.GetIdValue());
                try
                {
                    var geometry = RevitViewGeometryExtractor.ExtractDisplayedBody(
                        element,
                        drawingPlacementContext.CoordinateFrame,
                        drawingPlacementContext.ModelDisplayLimits);
                    drawnBodiesByElementKey[elementKey] = geometry;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The first error is recorded before the fallback runs. If the fallback also
                    // throws, the entry is overwritten with a message combining both errors.
                    drawnBodyFailuresByElementKey[elementKey] = ex.Message;
                    try
                    {
                        drawnBodiesByElementKey[elementKey] =
                            RevitViewGeometryExtractor.ExtractConservativeBoundingBody(
                                element,
                                activeView,
                                drawingPlacementContext.CoordinateFrame,
                                drawingPlacementContext.ModelDisplayLimits);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception fallbackException)
                    {
                        drawnBodyFailuresByElementKey[elementKey] =
                            $"{ex.Message} Bounding-box fallback also failed: {fallbackException.Message}";
                    }
                }
            }

            // Collision-only elements skip name resolution and tagging and are extracted as
            // other-trade obstacles only.
            if (isCollisionOnly)
            {
                var replayElement = Timed(
                    "extract.collision.other-trade",
                    () => ExtractOtherTradeForCollision(
                        element,
                        activeView,
                        readCaches));
                if (replayElement is not null)
                {
                    collisionAccumulator.Add(replayElement);
                }
                continue;
            }

            // True for every element when there is no selection filter, otherwise only for
            // selected ids.
            var insideViewLocalArea = selectedIds is null
                || selectedIds.Contains(element.Id.GetIdValue());
            var fabricationPart = element as FabricationPart;
            var (familyName, typeName) = NameResolver.GetFamilyAndTypeName(
                element,
                doc,
                fabricationIdentityContext,
                typeIdentityCache);
            // The tagging group is chosen from the element, its names and the mapping, so it can
            // differ from the group resolved above.
            var selectedTaggingGroup = ResolveSelectedTaggingGroup(
                group.Value,
                element,
                familyName,
                typeName,
                mappingIndex);
            // Computed for every element because the collision paths use it even when no exact
            // mapping exists.
            var resolvedInstanceName = NameResolver.ResolveResolvedInstanceName(
                selectedTaggingGroup,
                familyName,
                typeName,
                element,
                mappingIndex);

            if (insideViewLocalArea)
            {
                var mappedInstanceName = NameResolver.ResolveMappedInstanceName(
                    selectedTaggingGroup,
                    familyName,
                    typeName,
                    mappingIndex);
                // Elements inside the area with an exact mapped name are tagged. Unmapped generic
                // models are still tagged, using the resolved name. Any other unmapped element
                // becomes a collision.
                if (!string.IsNullOrWhiteSpace(mappedInstanceName))
                {
                    // Success is detected by comparing counts. For example, 5 entries before and 6
                    // after means a payload was produced.
                    var tagCountBefore = taggingAccumulator.TotalCount;
                    Timed(
                        $"extract.tagging.{selectedTaggingGroup}",
                        () => ExtractForTagging(
                            taggingAccumulator,
                            element,
                            selectedTaggingGroup,
                            mappedInstanceName,
                            familyName,
                            typeName,
                            doc,
                            activeView,
                            viewContext.Scale,
                            insulationByHostId,
                            liningByHostId,
                            readCaches));
                    var producedTagPayload = taggingAccumulator.TotalCount > tagCountBefore;
                    if (producedTagPayload)
                    {
                        // Only elements that produced a tag payload feed the
                        // drawn-line pass.
                        drawnTaggedElements.Add(
                            (element, selectedTaggingGroup, mappedInstanceName));
                    }

                    // A non-straight fabrication part that produced no tag
                    // payload is still extracted as an obstacle.
                    if (fabricationPart is not null
                        && !producedTagPayload
                        && !fabricationPart.IsAStraight())
                    {
                        // Uses the mapped name, since this branch is reached only when the mapping
                        // matched.
                        var collision = Timed(
                            $"extract.collision.{group.Value}",
                            () => ExtractForCollision(
                                element,
                                group.Value,
                                mappedInstanceName,
                                activeView,
                                insulationByHostId,
                                readCaches));
                        if (collision is not null)
                        {
                            collisionAccumulator.Add(collision);
                        }
                    }
                }
                else
                {
                    // Loaded/visible semantic markers that cannot produce a
                    // useful tag payload must not enter CAD collisions.
                    if (group is ElementGroup.GenericModel)
                    {
                        // Tagged without a count check. These entries are not added to
                        // drawnTaggedElements, so they get no drawn lines.
                        Timed(
                            $"extract.tagging.{selectedTaggingGroup}",
                            () => ExtractForTagging(
                                taggingAccumulator,
                                element,
                                selectedTaggingGroup,
                                resolvedInstanceName,
                                familyName,
                                typeName,
                                doc,
                                activeView,
                                viewContext.Scale,
                                insulationByHostId,
                                liningByHostId,
                                readCaches));
                    }
                    else
                    {
                        // Unmapped non-generic elements inside the area contribute only as
                        // obstacles.
                        var collision = Timed(
                            $"extract.collision.{group.Value}",
                            () => ExtractForCollision(
                                element,
                                group.Value,
                                resolvedInstanceName,
                                activeView,
                                insulationByHostId,
                                readCaches));
                        if (collision is not null)
                        {
                            collisionAccumulator.Add(collision);
                        }
                    }
                }

                // Elements inside the area never reach the domain collision path below.
                continue;
            }

            // Elements outside the selection are never tagged. They enter the collision set under
            // their resolved name.
            var domainCollision = Timed(
                $"extract.collision.{group.Value}",
                () => ExtractForCollision(
                    element,
                    group.Value,
                    resolvedInstanceName,
                    activeView,
                    insulationByHostId,
                    readCaches));
            if (domainCollision is not null)
            {
                collisionAccumulator.Add(domainCollision);
            }
        }

        // Ends the loop timing only after every element has been read.
        elementLoopTiming.Dispose();

        // Section views attach drawn bodies and interior lines; plan views
        // attach drawn plan lines to the tagged elements.
        if (drawingPlacementContext is not null)
        {
            // Bodies are applied for all merged elements. Interior lines are attached only for
            // elements that produced tag payloads.
            ApplyDrawnSectionBodies(
                doc,
                activeView,
                allViewElements,
                drawingPlacementContext,
                drawnBodiesByElementKey,
                drawnBodyFailuresByElementKey);
            AttachSectionInteriorLines(
                doc,
                activeView,
                drawnTaggedElements,
                viewContext.Scale,
                drawingPlacementContext,
                drawnBodiesByElementKey,
                drawnBodyFailuresByElementKey);
        }
        else if (activeView is ViewPlan)
        {
            // Plan views read the kept drawing of the tagged elements first.
            AttachDrawnPlanLines(
                doc,
                activeView,
                drawnTaggedElements,
                viewContext.Scale,
                taggingAccumulator,
                readKeptDrawing: true);
        }

        var bridgeTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
            "extract.topology-bridges");
        try
        {
            // Runs after the loop because it reads the finished tagging accumulator. The finally
            // block ends the timing even when cancellation throws.
            PopulateConnectedDuctTopologyBridges(
                taggingAccumulator,
                topologyAccumulator,
                allViewElements,
                mappingIndex,
                doc,
                activeView,
                viewContext.Scale,
                fabricationIdentityContext,
                typeIdentityCache,
                readCaches);
        }
        finally
        {
            bridgeTiming.Dispose();
        }

        // Linked tag payloads are appended after host payloads, so host entries keep their
        // positions at the front of each list.
        taggingAccumulator.DuctSegments.AddRange(tagging.DuctSegments);
        taggingAccumulator.AirTerminals.AddRange(tagging.AirTerminals);
        taggingAccumulator.MechanicalEquipment.AddRange(tagging.MechanicalEquipment);
        taggingAccumulator.GenericModels.AddRange(tagging.GenericModels);
        taggingAccumulator.DuctFittings.AddRange(tagging.DuctFittings);
        taggingAccumulator.DuctAccessories.AddRange(tagging.DuctAccessories);
        taggingAccumulator.PipeSegments.AddRange(tagging.PipeSegments);
        taggingAccumulator.PipeFittings.AddRange(tagging.PipeFittings);
        taggingAccumulator.PipeAccessories.AddRange(tagging.PipeAccessories);
        taggingAccumulator.FlexDucts.AddRange(tagging.FlexDucts);

        topologyAccumulator.DuctFittings.AddRange(topologyBridges.DuctFittings);
        topologyAccumulator.DuctAccessories.AddRange(topologyBridges.DuctAccessories);
        // Collision order is: host collisions, then linked-selection collisions, then linked
        // collisions read within the local scope. linkedSelection may be null at this point.
        collisionAccumulator.AddRange(externalCollisions);
        var collisionTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
            "extract.linked-collisions");
        try
        {
            collisionAccumulator.AddRange(ReadLinkedCollisionElements(
                doc,
                activeView,
                localCollisionScope,
                linkedSelection,
                config));
        }
        finally
        {
            collisionTiming.Dispose();
        }

        var linkedTextTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
            "extract.linked-text-obstacles");
        try
        {
            // Linked text obstacles are appended after host detail lines and annotations.
            viewObstacles.AddRange(ReadLinkedViewTextObstacles(
                doc,
                activeView,
                localCollisionScope));
        }
        finally
        {
            linkedTextTiming.Dispose();
        }

        // Tag lists come from the host accumulator, which now also holds the linked entries.
        // Bridge lists come from the topology accumulator.
        var taggingData = new RawPipelineData
        {
            ViewContext = viewContext,
            DuctSegments = taggingAccumulator.DuctSegments,
            AirTerminals = taggingAccumulator.AirTerminals,
            MechanicalEquipment = taggingAccumulator.MechanicalEquipment,
            GenericModels = taggingAccumulator.GenericModels,
            DuctFittings = taggingAccumulator.DuctFittings,
            DuctAccessories = taggingAccumulator.DuctAccessories,
            DuctTopologyBridgeFittings = topologyAccumulator.DuctFittings,
            DuctTopologyBridgeAccessories = topologyAccumulator.DuctAccessories,
            PipeSegments = taggingAccumulator.PipeSegments,
            PipeFittings = taggingAccumulator.PipeFittings,
            PipeAccessories = taggingAccumulator.PipeAccessories,
            PipeTopologyBridgeFittings = topologyAccumulator.PipeFittings,
            PipeTopologyBridgeAccessories = topologyAccumulator.PipeAccessories,
            PipeTopologyBridgeEquipment = topologyAccumulator.MechanicalEquipment,
            FlexDucts = taggingAccumulator.FlexDucts,
        };

        // ViewPlacementGeometry is null unless a section placement context was read. In that case
        // it carries both maps keyed by element key.
        return new RawBuildResult
        {
            TaggingData = taggingData,
            CollisionElements = collisionAccumulator,
            ViewObstacles = viewObstacles,
            // Section views also return the drawn bodies together with the
            // per-element extraction failures.
            ViewPlacementGeometry = drawingPlacementContext is null
                ? null
                : new ViewPlacementGeometryInput(
                    drawingPlacementContext,
                    drawnBodiesByElementKey)
                {
                    ExtractionFailuresByElementId =
                        drawnBodyFailuresByElementKey,
                },
        };
    }

    /// <summary>
    /// The using declaration ends the timing when work returns or throws, so cancelled steps still
    /// close their timing.
    /// </summary>
    private static T Timed<T>(string name, Func<T> work)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming(name);
        return work();
    }

    /// <summary>
    /// Overload for steps that return nothing, such as tagging extraction, which writes into an
    /// accumulator instead.
    /// </summary>
    private static void Timed(string name, Action work)
    {
        using var timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming(name);
        work();
    }
}
