/*
 * Turns Revit pipes, pipe fittings, pipe accessories and generic models into raw records in
 * millimetres, reading each element's system abbreviation, mark, connectors, location and view
 * bounding box. Insulation and lining thickness is gathered per host element id into dictionaries
 * before any pipe is built, and BuildPipeSegment then reads its pipe's thickness from the
 * dictionary it is given. The two collectors differ: one reads every insulation and lining
 * category for the view, and the other reads only the categories that the given elements need. A
 * shared type-name cache spans each collection run. AttachSectionInteriorLines then adds interior
 * lines to view geometry that was already extracted, preferring Revit's batched drawn linework and
 * reading solid edges per element otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Shared by normal extraction and the debug entry point. Wall penetrations take a separate
    /// path for outline, plan lines and symbolic graphics, and every other generic model takes the
    /// regular plan extraction.
    /// </summary>
    private RawGenericModel BuildGenericModel(
        FamilyInstance genericModel,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        // The connector manager is null when the instance has no MEP model, so the resolver and
        // ConnectorExtractor both receive that null rather than failing here.
        var systemAbbreviation = ResolveSystemAbbreviation(genericModel, genericModel.MEPModel?.ConnectorManager, readCaches.SystemAbbreviations);
        var mark = ReadMark(genericModel);
        // A family that is not point-based has no LocationPoint, and its location then falls back
        // to the model origin (0,0,0) rather than failing.
        var location = (genericModel.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(genericModel, activeView);
        var planOutline = ExtractInstancePlanOutline(genericModel, activeView, instanceName, readCaches);
        var rawPlanLines = ExtractInstancePlanLines(genericModel, doc, activeView, viewScale, instanceName, readCaches);
        // Only an instance name exactly equal to "WallPenetration" gets symbolic graphics. For
        // every other name the property is left null.
        var symbolicGraphics = IsWallPenetration(instanceName)
            ? ExtractSymbolicGraphics(genericModel, doc, activeView, viewScale, readCaches.PlanLines)
            : null;
        var connectors = ConnectorExtractor.Extract(genericModel.MEPModel?.ConnectorManager, genericModel.Id);

        return new RawGenericModel(
            ElementKey.Host(genericModel.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            planOutline,
            rawPlanLines,
            mark)
        {
            OrientationAxis = ResolveFacingOrientationAxis(genericModel),
            SymbolicGraphics = symbolicGraphics
        };
    }

    /// <summary>
    /// Rebuilds one generic model outside a full run. Names resolve through the same mapping index,
    /// but a fresh empty RevitExtractionReadCaches is used, so no cached reads from an earlier run
    /// are reused.
    /// </summary>
    internal RawGenericModel ExtractGenericModelForDebug(
        FamilyInstance genericModel,
        Document doc,
        View activeView)
    {
        var (familyName, typeName) = NameResolver.GetFamilyAndTypeName(genericModel, doc);
        var instanceName = NameResolver.ResolveResolvedInstanceName(
            ElementGroup.GenericModel,
            familyName,
            typeName,
            genericModel,
            _configService.MappingIndex);

        // The scale comes from the view itself here, whereas the batch path gets it from its
        // caller.
        return BuildGenericModel(
            genericModel,
            instanceName,
            familyName,
            typeName,
            doc,
            activeView,
            activeView.Scale,
            new RevitExtractionReadCaches());
    }

    internal RawAirTerminal ExtractAirTerminalForDebug(
        FamilyInstance terminal,
        Document doc,
        View activeView)
    {
        var (familyName, typeName) = NameResolver.GetFamilyAndTypeName(terminal, doc);
        var instanceName = NameResolver.ResolveResolvedInstanceName(
            ElementGroup.AirTerminal,
            familyName,
            typeName,
            terminal,
            _configService.MappingIndex);
        // Follows the same pattern as the generic-model debug path: the names are resolved first,
        // and then a fresh cache is created and the view's own scale is passed.
        return BuildAirTerminal(terminal, instanceName, familyName, typeName, doc, activeView, activeView.Scale, new RevitExtractionReadCaches());
    }

    /// <summary>
    /// The insulation dictionary must already hold every insulated pipe, because this method does
    /// no insulation lookup of its own. A pipe missing from it is reported as uninsulated.
    /// </summary>
    private RawPipeSegment BuildPipeSegment(
        Pipe pipe,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        Dictionary<long, (double ThicknessMm, string TypeName)> insulationByHostId,
        RevitExtractionReadCaches readCaches)
    {
        // When the diameter parameter is missing, the diameter is 0 mm rather than an error.
        var diameterMm = RevitUnitConverter.ToMm(pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0d);
        var slope = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE)?.AsDouble() ?? 0d;
        var systemAbbreviation = ResolveSystemAbbreviation(pipe, pipe.ConnectorManager, readCaches.SystemAbbreviations);
        var mark = ReadMark(pipe);

        // Look the hosted insulation up in the pre-collected dictionary;
        // pipes without insulation stay null.
        double? insulationThickness = null;
        // Only the thickness is used from the entry, and its type name is dropped for pipes.
        if (insulationByHostId.TryGetValue(pipe.Id.GetIdValue(), out var hit))
        {
            insulationThickness = hit.ThicknessMm;
        }

        // Produces a descriptive failure instead of a bare NullReferenceException.
        if (pipe.Location is not LocationCurve pipeCurve)
        {
            throw new InvalidOperationException($"BuildPipeSegment: pipe '{pipe.Id.GetIdValue()}' is mapped for tagging but has no LocationCurve.");
        }

        // Endpoint 0 becomes the segment start and endpoint 1 the end, so the direction follows
        // the curve as Revit stores it.
        var start = pipeCurve.Curve.GetEndPoint(0);
        var end = pipeCurve.Curve.GetEndPoint(1);

        var boundingBox = GetElementBoundingBox(pipe, activeView);
        var connectors = ConnectorExtractor.Extract(pipe.ConnectorManager, pipe.Id);
        var elevation = ResolveConnectorAverageElevationMm(connectors, pipeCurve); // ALREADY mm
        var segmentPlanLines = default(IReadOnlyList<RawLineSegment>?); // Pipe PlanLines are always null.

        return new RawPipeSegment(
            ElementKey.Host(pipe.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            diameterMm,
            RevitUnitConverter.ToMm(slope),
            elevation,           // ALREADY mm (no second convert)
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(start),
            RevitUnitConverter.ToMmPoint(end),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            segmentPlanLines,
            mark)
        {
            // Slope is set from the raw parameter value with no unit conversion, and it is 0 when
            // the parameter is absent.
            Slope = ReadPipeSlope(pipe),
            InsulationThicknessMm = insulationThickness
        };
    }

    /// <summary>
    /// Returns the slope parameter exactly as Revit stores it, or 0 when the pipe has no slope
    /// parameter.
    /// </summary>
    internal static double ReadPipeSlope(Pipe pipe)
    {
        return pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE)?.AsDouble() ?? 0d;
    }

    /// <summary>
    /// Unlike the dictionary path, this queries Revit for one host directly.
    /// </summary>
    internal static double? ReadPipeInsulationThicknessMm(Document document, ElementId hostId)
    {
        // Insulation is looked up through its host. Never synthesise a thickness
        // without a hosted instance; return null instead.
        try
        {
            // Insulation of other subclasses hosted on the same element is skipped. The first pipe
            // insulation found returns at once, so any later ones are ignored.
            foreach (var insulationId in InsulationLiningBase.GetInsulationIds(document, hostId))
            {
                if (document.GetElement(insulationId) is not Autodesk.Revit.DB.Plumbing.PipeInsulation pipeInsulation)
                    continue;

                // Revit stores `Thickness` in internal feet.
                return RevitUnitConverter.ToMm(pipeInsulation.Thickness);
            }
        }
        catch
        {
            // Best-effort lookup; any Revit error yields null.
        }

        return null;
    }

    /// <summary>
    /// Builds a fitting record without a plan outline. A fitting that is not point-based is placed
    /// at the model origin.
    /// </summary>
    private RawPipeFitting BuildPipeFitting(
        FamilyInstance fitting,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(fitting, fitting.MEPModel?.ConnectorManager, readCaches.SystemAbbreviations);
        var mark = ReadMark(fitting);
        var location = (fitting.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(fitting, activeView);
        var connectors = ConnectorExtractor.Extract(fitting.MEPModel?.ConnectorManager, fitting.Id);
        var fittingPlanLines = default(IReadOnlyList<RawLineSegment>?); // Pipe-fitting PlanLines are always null.

        return new RawPipeFitting(
            ElementKey.Host(fitting.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            fittingPlanLines,
            mark);
    }

    /// <summary>
    /// Differs from the fitting builder only in also extracting a plan outline through the shared
    /// ExtractPlanOutline path.
    /// </summary>
    private RawPipeAccessory BuildPipeAccessory(
        FamilyInstance accessory,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        RevitExtractionReadCaches readCaches)
    {
        var systemAbbreviation = ResolveSystemAbbreviation(accessory, accessory.MEPModel?.ConnectorManager, readCaches.SystemAbbreviations);
        var mark = ReadMark(accessory);
        var location = (accessory.Location as LocationPoint)?.Point ?? XYZ.Zero;
        var boundingBox = GetElementBoundingBox(accessory, activeView);
        var connectors = ConnectorExtractor.Extract(accessory.MEPModel?.ConnectorManager, accessory.Id);
        var accessoryPlanLines = default(IReadOnlyList<RawLineSegment>?); // Plumbing-accessory PlanLines are always null.
        var planOutline = ExtractPlanOutline(accessory, activeView, readCaches);

        return new RawPipeAccessory(
            ElementKey.Host(accessory.Id.GetIdValue()),
            instanceName,
            familyName,
            typeName,
            systemAbbreviation,
            connectors,
            RevitUnitConverter.ToMmPoint(location),
            RevitUnitConverter.ToMmBoundingBox(boundingBox),
            accessoryPlanLines,
            mark)
        {
            PlanOutline = planOutline
        };
    }

    /// <summary>
    /// Sums the straight 3D distances between consecutive points. For example, (0,0,0), (3,4,0) and
    /// (3,4,12) give 5 + 12 = 17. An empty or single-point path gives 0.
    /// </summary>
    private static double ComputePathLengthMm(IReadOnlyList<RawPoint> pathPoints)
    {
        if (pathPoints.Count < 2) return 0;

        double total = 0;
        for (var i = 1; i < pathPoints.Count; i++)
        {
            var a = pathPoints[i - 1];
            var b = pathPoints[i];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var dz = b.Z - a.Z;
            total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        return total;
    }

    /// <summary>
    /// Returns the smallest box that contains both inputs by taking the per-axis minimum of the
    /// Mins and maximum of the Maxes. For example, (0,0,0)-(1,1,1) merged with (-1,2,0)-(0,3,5)
    /// gives (-1,0,0)-(1,3,5). With no existing box, the next box object itself is returned.
    /// </summary>
    private static BoundingBoxXYZ? ExpandBounds(BoundingBoxXYZ? existing, BoundingBoxXYZ next)
    {
        if (existing is null)
        {
            return next;
        }

        return new BoundingBoxXYZ
        {
            Min = new XYZ(
                Math.Min(existing.Min.X, next.Min.X),
                Math.Min(existing.Min.Y, next.Min.Y),
                Math.Min(existing.Min.Z, next.Min.Z)),
            Max = new XYZ(
                Math.Max(existing.Max.X, next.Max.X),
                Math.Max(existing.Max.Y, next.Max.Y),
                Math.Max(existing.Max.Z, next.Max.Z))
        };
    }

    /// <summary>
    /// Does one pass over the elements to learn which insulation categories are worth querying,
    /// then runs only those collector queries. Both dictionaries are new for each call and are
    /// returned empty when no duct, flex duct or pipe is present.
    /// </summary>
    private (
        Dictionary<long, (double ThicknessMm, string TypeName)> Insulation,
        Dictionary<long, (double ThicknessMm, string TypeName)> Lining) CollectLinkedInsulationAndLiningIfNeeded(
        Document source,
        View sourceView,
        IEnumerable<Element> elements,
        Func<FilteredElementCollector>? viewCollector,
        ElementFilter scopeFilter,
        bool includeLining)
    {
        // Fabrication parts are grouped with ducts, so they trigger duct insulation and, when
        // requested, duct lining.
        var needsDuctInsulation = false;
        var needsFlexDuctInsulation = false;
        var needsPipeInsulation = false;

        foreach (var element in elements)
        {
            if (element is Duct or FabricationPart)
            {
                needsDuctInsulation = true;
            }
            else if (element is FlexDuct)
            {
                needsFlexDuctInsulation = true;
            }
            else if (element is Pipe)
            {
                needsPipeInsulation = true;
            }

            // Stops scanning once all three flags are set, since later elements could not change
            // the result.
            if (needsDuctInsulation && needsFlexDuctInsulation && needsPipeInsulation)
            {
                break;
            }
        }

        var insulationByHostId = new Dictionary<long, (double ThicknessMm, string TypeName)>();
        var liningByHostId = new Dictionary<long, (double ThicknessMm, string TypeName)>();

        if (!needsDuctInsulation && !needsFlexDuctInsulation && !needsPipeInsulation)
        {
            return (insulationByHostId, liningByHostId);
        }

        // One cache serves every category below, so a type name read once is reused across duct,
        // pipe and lining collection.
        var typeNameCache = new SuccessfulReadCache<long, string>();

        if (needsDuctInsulation)
        {
            // localCollisionScope is null in all four calls here, so only scopeFilter and the view
            // collector limit what is read.
            CollectInsulationElements<DuctInsulation>(
                source,
                sourceView,
                BuiltInCategory.OST_DuctInsulations,
                insulationByHostId,
                localCollisionScope: null,
                typeNameCache: typeNameCache,
                viewCollector: viewCollector,
                extraFilter: scopeFilter);
        }

        if (needsFlexDuctInsulation)
        {
            // Run only when flex ducts are present. This category is given as a raw integer value
            // cast to BuiltInCategory, and it writes into the same insulation dictionary as duct
            // insulation.
            CollectInsulationElements<DuctInsulation>(
                source,
                sourceView,
                (BuiltInCategory)(-2008065),
                insulationByHostId,
                localCollisionScope: null,
                typeNameCache: typeNameCache,
                viewCollector: viewCollector,
                extraFilter: scopeFilter);
        }

        if (needsPipeInsulation)
        {
            CollectInsulationElements<Autodesk.Revit.DB.Plumbing.PipeInsulation>(
                source,
                sourceView,
                BuiltInCategory.OST_PipeInsulations,
                insulationByHostId,
                localCollisionScope: null,
                typeNameCache: typeNameCache,
                viewCollector: viewCollector,
                extraFilter: scopeFilter);
        }

        // Duct lining is only collected when requested and ducts are present.
        if (includeLining && needsDuctInsulation)
        {
            CollectInsulationElements<DuctLining>(
                source,
                sourceView,
                BuiltInCategory.OST_DuctLinings,
                liningByHostId,
                localCollisionScope: null,
                typeNameCache: typeNameCache,
                viewCollector: viewCollector,
                extraFilter: scopeFilter);
        }

        return (insulationByHostId, liningByHostId);
    }

    /// <summary>
    /// Map hostElementId → (insulationThicknessMm, insulationTypeName) for duct,
    /// flex duct and pipe insulation, and the sibling map for duct lining, over
    /// the active view.
    /// </summary>
    private (Dictionary<long, (double ThicknessMm, string TypeName)> Insulation,
             Dictionary<long, (double ThicknessMm, string TypeName)> Lining)
        CollectDuctInsulationAndLiningByHostId(Document doc, View activeView, ViewLocalCollisionScope localCollisionScope, Func<FilteredElementCollector>? viewCollector = null, Autodesk.Revit.DB.ElementFilter? extraFilter = null)
    {
        // Dictionary<HostId, (ThicknessMm, TypeName)>. First hit wins per host.
        var insulation = new Dictionary<long, (double, string)>();
        var lining = new Dictionary<long, (double, string)>();
        // Unlike the need-based variant, all four categories are always queried, and each is
        // narrowed by the view-local collision scope.
        var typeNameCache = new SuccessfulReadCache<long, string>();
        // Call order matters, because the first hit per host wins: a host already filled by an
        // earlier category keeps that entry when a later category finds insulation on it.
        CollectInsulationElements<DuctInsulation>(doc, activeView, BuiltInCategory.OST_DuctInsulations, insulation, localCollisionScope: localCollisionScope, typeNameCache: typeNameCache, viewCollector: viewCollector, extraFilter: extraFilter);
        CollectInsulationElements<DuctInsulation>(doc, activeView, (BuiltInCategory)(-2008065), insulation, localCollisionScope: localCollisionScope, typeNameCache: typeNameCache, viewCollector: viewCollector, extraFilter: extraFilter);
        CollectInsulationElements<PipeInsulation>(doc, activeView, BuiltInCategory.OST_PipeInsulations, insulation, localCollisionScope: localCollisionScope, typeNameCache: typeNameCache, viewCollector: viewCollector, extraFilter: extraFilter);
        CollectInsulationElements<Autodesk.Revit.DB.Mechanical.DuctLining>(doc, activeView, BuiltInCategory.OST_DuctLinings, lining, localCollisionScope: localCollisionScope, typeNameCache: typeNameCache, viewCollector: viewCollector, extraFilter: extraFilter);
        return (insulation, lining);
    }

    /// <summary>
    /// Collect insulation/lining elements from the active view and store
    /// them by host id. Insulation and lining have separate subclasses
    /// (DuctInsulation, PipeInsulation, DuctLining) but they share the
    /// <see cref="InsulationLiningBase"/> base. The first element per host wins.
    /// </summary>
    private void CollectInsulationElements<T>(
        Document doc,
        View activeView,
        BuiltInCategory category,
        Dictionary<long, (double ThicknessMm, string TypeName)> result,
        ViewLocalCollisionScope? localCollisionScope,
        SuccessfulReadCache<long, string> typeNameCache,
        Func<FilteredElementCollector>? viewCollector,
        ElementFilter? extraFilter = null)
        where T : Autodesk.Revit.DB.InsulationLiningBase
    {
        // A caller-supplied collector factory replaces the view-scoped collector. It is invoked
        // once per call, and the category and filters are then applied to the collector it
        // returns.
        var baseCollector = viewCollector?.Invoke()
            ?? new FilteredElementCollector(doc, activeView.Id);
        var collector = baseCollector
            .OfCategory(category)
            .WhereElementIsNotElementType();

        // Revit's WherePasses narrows the collector in place, which is why the returned value is
        // not reassigned.
        if (localCollisionScope is not null)
            collector.WherePasses(localCollisionScope.Filter);

        if (extraFilter is not null)
            collector.WherePasses(extraFilter);

        foreach (var element in collector)
        {
            // The category filter alone can let through elements of another subclass, so anything
            // that is not T is skipped.
            if (element is not T insulation)
            {
                continue;
            }

            var hostId = insulation.HostElementId.GetIdValue();
            // An id of zero or less has no usable host, and a host already in the map keeps its
            // first thickness and type name.
            if (hostId <= 0 || result.ContainsKey(hostId))
            {
                continue;
            }

            var thicknessMm = RevitUnitConverter.ToMm(insulation.Thickness);
            // Type names go through the shared cache, so many insulation instances of one type
            // cost only one element lookup.
            var typeName = GetInsulationTypeName(doc, insulation, typeNameCache);
            result[hostId] = (thicknessMm, typeName);
        }
    }

    /// <summary>
    /// Resolves a display name for the insulation, preferring the name of its type element and
    /// falling back to the instance's own name, or an empty string when that is null.
    /// </summary>
    private static string GetInsulationTypeName(
        Document doc,
        Autodesk.Revit.DB.InsulationLiningBase insulation,
        SuccessfulReadCache<long, string> typeNameCache)
    {
        try
        {
            var typeId = insulation.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                var typeKey = typeId.GetIdValue();
                // Only non-empty names are ever stored, so a miss here may still become a hit
                // after a later successful read.
                if (typeNameCache.TryGetValue(typeKey, out var cachedTypeName))
                    return cachedTypeName;

                // The insulation type lives on its Element.GetTypeId().
                var typeElement = doc.GetElement(typeId);
                if (typeElement is not null && !string.IsNullOrEmpty(typeElement.Name))
                {
                    typeNameCache.Store(typeKey, typeElement.Name);
                    return typeElement.Name;
                }
            }
        }
        catch
        {
            // Fall through to the instance-level name supplied by Revit.
        }

        // Reached when the type id is invalid, the type element is missing or has an empty name,
        // or any Revit call above threw.
        return insulation.Name ?? string.Empty;
    }

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison, so only the exact name "WallPenetration"
    /// matches.
    /// </summary>
    private static bool IsWallPenetration(string instanceName) =>
        string.Equals(instanceName, "WallPenetration", StringComparison.Ordinal);

    /// <summary>
    /// Routes plan outline extraction by element: wall penetrations take their physical
    /// outline, all other instances the regular plan outline.
    /// </summary>
    private IReadOnlyList<RawPoint> ExtractInstancePlanOutline(
        FamilyInstance instance,
        View activeView,
        string instanceName,
        RevitExtractionReadCaches readCaches)
    {
        if (IsWallPenetration(instanceName))
        {
            return _planOutlineExtractor.ExtractPhysical(instance, activeView);
        }

        return ExtractPlanOutline(instance, activeView, readCaches, false);
    }

    private IReadOnlyList<RawLineSegment>? ExtractInstancePlanLines(
        FamilyInstance instance,
        Document doc,
        View activeView,
        double viewScale,
        string instanceName,
        RevitExtractionReadCaches readCaches)
    {
        // Wall penetrations carry no plan lines; their outline carries the shape.
        if (IsWallPenetration(instanceName)) return null;

        // All other instances read plan lines through the view-scale-aware extractor, sharing the
        // plan-line caches.
        return ExtractPlanLines(doc, instance, activeView, viewScale, readCaches);
    }

    /// <summary>
    /// Attach section interior lines to the hosts whose placement semantics carry them.
    /// Revit's drawn linework for all those hosts is read once as a batch (a cached body
    /// first, a fresh capture otherwise); hosts missing from it, or all hosts when the
    /// batch is unavailable, have their interior lines read from their own solid edges.
    /// </summary>
    private static void AttachSectionInteriorLines(
        Document doc,
        View activeView,
        IReadOnlyList<(Element Element, ElementGroup Group, string InstanceName)> hosts,
        double viewScale,
        ViewPlacementContext placementContext,
        Dictionary<ElementKey, ElementViewGeometry> geometryByElementId,
        Dictionary<ElementKey, string> failuresByElementId)
    {
        // A host is kept only when its placement semantics ask for interior lines, it has no
        // recorded failure, and it already has base geometry. The last check matters because the
        // indexer read in the loop below would throw for a missing key.
        var hostIds = hosts
            .Where(host => ElementPlacementSemanticsResolver
                .Resolve(host.Group, host.InstanceName).HasSectionInteriorLines
                && !failuresByElementId.ContainsKey(ElementKey.Host(host.Element.Id.GetIdValue()))
                && geometryByElementId.ContainsKey(ElementKey.Host(host.Element.Id.GetIdValue())))
            .Select(host => host.Element)
            .ToList();
        if (hostIds.Count == 0)
        {
            return;
        }

        // The minimum interior line length scales with the view, at 0.18 mm per unit of scale with
        // a floor of 1 mm. For example, scale 100 gives 18 mm, and scale 5 gives 0.9, which is
        // raised to 1 mm.
        var interiorMinLengthMm = Math.Max(1d, 0.18 * viewScale);
        var drawnBody = default(DrawnViewBodyCapture);
        try
        {
            var hostIntIds = hostIds.Select(static e => e.Id.GetIdValue()).ToList();
            // A cached drawn body is tried first, and only when it returns null is a fresh capture
            // made for the same host ids and coordinate frame.
            drawnBody = CachedDrawnViewBody.TryRead(doc, activeView, hostIntIds, placementContext.CoordinateFrame, "drawn section linework", false)
                ?? RevitDrawnViewBodyExporter.CaptureDrawnPoints(
                    doc,
                    activeView,
                    hostIntIds,
                    placementContext.CoordinateFrame,
                    false);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Both Revit's and .NET's cancellation exceptions are rethrown so that a cancelled run
            // stops, instead of being treated as missing linework.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Without the batched body every host reads its own solid edges.
            Logger.Warn($"RevitDataBuilder: drawn section linework unavailable for {hostIds.Count} " +
                        $"element(s), reading their solid edges instead. " +
                        $"{exception.GetType().Name}: {exception.Message}");
        }

        // Counts how many hosts were served from the batched drawn linework rather than from their
        // own solid edges, and is reported in the final log line.
        var matchedDrawn = 0;
        foreach (var host in hostIds)
        {
            var elementId = host.Id.GetIdValue();
            var key = ElementKey.Host(elementId);
            var baseGeometry = geometryByElementId[key];

            try
            {
                IReadOnlyList<PlanLine2D> interiorLines;
                // A failed or missing batch leaves drawnBody null, so every host takes the
                // solid-edge branch. A host absent from a batch that did load takes that branch
                // too.
                if (drawnBody is not null
                    && drawnBody.SegmentsByElementId.TryGetValue(elementId, out var drawnSegments))
                {
                    interiorLines = RevitViewGeometryExtractor.ToInteriorLines(drawnSegments, interiorMinLengthMm);
                    matchedDrawn++;
                }
                else
                {
                    interiorLines = RevitViewGeometryExtractor.ExtractInteriorLines(
                        host,
                        activeView,
                        placementContext.CoordinateFrame,
                        placementContext.ModelDisplayLimits,
                        interiorMinLengthMm);
                }
                // The with-expression copies the base geometry and replaces only its interior
                // lines, leaving every other field as extracted.
                geometryByElementId[key] = baseGeometry with { InteriorLines = interiorLines };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancellation must never be logged as a per-element extraction fault.
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // A failure here is logged only. The host keeps its base geometry without interior
                // lines and is not added to failuresByElementId.
                Logger.Warn($"RevitDataBuilder: section interior lines unavailable for element {elementId}; " +
                            $"keeping its body without them. {exception.GetType().Name}: {exception.Message}");
            }
        }

        // This summary line is written on every run that reaches the loop, including runs where
        // the batch failed and the count is 0.
        Logger.Info($"RevitDataBuilder: section interior lines read from Revit's drawn linework for {matchedDrawn} " +
                    $"of {hostIds.Count} element(s).");
    }
}
