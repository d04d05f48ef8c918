/*
 * Collects the Revit data that label placement works from: the pipe-family elements for a
 * mapping-free debug run, the active view's crop, cut plane and axes, and detail lines turned into
 * obstacles made of thick line segments with a bounding box. A selection can be grown along
 * connected host pipes before extraction. ExtractForTagging sends each element, by its resolved
 * group and runtime type, to a Build* method whose record goes into the matching
 * TaggingDataAccumulator list. The ResolveSelectedTaggingGroup overloads rework a Duct group into
 * a fabrication fitting or accessory group so that curved fabrication parts reach the right
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Pipeline.ReviewMarkers;
using Galvoto.Revit.Runtime;
using Autodesk.Revit.DB.Electrical;
namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    /// <summary>
    /// Walks the elements and keeps only the Pipe, PipeFitting, PipeAccessory and
    /// MechanicalEquipment groups, adding one built record per element to the accumulator. No
    /// mapping index is consulted, and insulation spans are passed only to pipe segments.
    /// </summary>
    private void AccumulateMappingFreePipes(
        IEnumerable<Element> elements,
        Document doc,
        View? view,
        double viewScale,
        Dictionary<long, (double Span, string Source)> insulation,
        SuccessfulReadCache<long, (string FamilyName, string TypeName)>? typeIdentityCache,
        RevitExtractionReadCaches? readCaches,
        TaggingDataAccumulator accumulator)
    {
        foreach (var element in elements)
        {
            var group = ElementGroupResolver.GetGroup(element);
            // A null group matches none of the listed values, so unclassified elements are skipped
            // here; that makes group.Value safe below.
            if (group is not (ElementGroup.Pipe
                or ElementGroup.PipeFitting
                or ElementGroup.PipeAccessory
                or ElementGroup.MechanicalEquipment))
                continue;

            // The third argument is passed as null; type identities are reused from
            // typeIdentityCache when one is given.
            var (familyName, typeName) = NameResolver.GetFamilyAndTypeName(element, doc, null, typeIdentityCache);
            // Gives the debug name: the classifier result, else the type name, else the family
            // name.
            var instanceName = ResolveDebugInstanceName(group.Value, familyName, typeName, element);

            switch (group.Value)
            {
                case ElementGroup.Pipe:
                    // An element whose runtime type does not match its group only leaves the
                    // switch, so nothing is added for it.
                    if (element is not Pipe pipe) break;
                    accumulator.PipeSegments.Add(BuildPipeSegment(
                        pipe, instanceName, familyName, typeName, doc, view, viewScale, insulation, readCaches));
                    break;

                case ElementGroup.PipeFitting:
                    if (element is not FamilyInstance pipeFitting) break;
                    accumulator.PipeFittings.Add(BuildPipeFitting(
                        pipeFitting, instanceName, familyName, typeName, doc, view, viewScale, readCaches));
                    break;

                case ElementGroup.PipeAccessory:
                    if (element is not FamilyInstance pipeAccessory) break;
                    accumulator.PipeAccessories.Add(BuildPipeAccessory(
                        pipeAccessory, instanceName, familyName, typeName, doc, view, viewScale, readCaches));
                    break;

                case ElementGroup.MechanicalEquipment:
                    if (element is not FamilyInstance eq) break;
                    accumulator.MechanicalEquipment.Add(BuildMechanicalEquipment(
                        eq, instanceName, familyName, typeName, doc, view, viewScale, readCaches));
                    break;
            }
        }
    }

    /// <summary>
    /// Public entry point for the visible pipe-run debug data; it just returns what
    /// BuildMappingFreePipeRunData builds.
    /// </summary>
    public RawPipelineData BuildVisiblePipeRunDebugData()
    {
        return BuildMappingFreePipeRunData();
    }

    /// <summary>
    /// Grows a selection with connected pipe, pipe fitting and pipe accessory elements that have a
    /// bounding box in visibilityView. Appended bridges are visited by the same loop, so the search
    /// follows connections transitively until nothing new is found. The original selection stays
    /// first, in its order.
    /// </summary>
    private static IReadOnlyList<Element> WithConnectedPipeBridges(
        Document doc,
        View visibilityView,
        IEnumerable<Element> selected)
    {
        var result = selected.ToList();
        // Seeded with the selected IDs so they are never appended again; this set also stops the
        // loop from cycling around closed pipe networks.
        var seen = new HashSet<long>(result.Select(element => element.Id.GetIdValue()));
        // result.Count is read on every pass, so elements added below are examined later in this
        // same loop.
        for (var i = 0; i < result.Count; i++)
        {
            var group = ElementGroupResolver.GetGroup(result[i]);
            // Only pipe-family elements are expanded; other selected elements stay in the result
            // but their connectors are not followed.
            if (group is not (ElementGroup.Pipe or ElementGroup.PipeFitting or ElementGroup.PipeAccessory))
                continue;

            // Curves such as pipes expose connectors directly, while fittings and accessories
            // expose them through MEPModel, which can be null; any other element gives no manager.
            ConnectorManager? manager = result[i] switch
            {
                MEPCurve curve => curve.ConnectorManager,
                FamilyInstance instance => instance.MEPModel?.ConnectorManager,
                _ => null
            };

            var connector = ConnectorExtractor.Extract(manager, result[i].Id);
            // Only connections keyed as host elements are followed; other kinds of connected keys
            // are ignored.
            foreach (var hostId in connector.SelectMany(item => item.ConnectedToElementIds)
                .Where(key => key.IsHost)
                .Select(key => key.ElementId))
            {
                // The ID is marked seen before the checks below, so an element rejected once is
                // not fetched again when another element reaches it.
                if (!seen.Add(hostId)) continue;
                var bridge = doc.GetElement(new ElementId(hostId));
                // A missing element, or one with no bounding box in the visibility view, is not
                // added.
                if (bridge?.get_BoundingBox(visibilityView) is null) continue;
                var classification = ElementGroupResolver.GetGroup(bridge);
                if (classification is not (ElementGroup.Pipe or ElementGroup.PipeFitting or ElementGroup.PipeAccessory))
                    continue;
                result.Add(bridge);
            }
        }

        return result;
    }

    /// <summary>
    /// Example: a blank classifier result with typeName "Standard" yields "Standard"; if the type
    /// name is blank too, the family name is returned even when it is blank as well.
    /// </summary>
    private static string ResolveDebugInstanceName(
        ElementGroup group,
        string familyName,
        string typeName,
        Element element)
    {
        var classified = ElementClassifier.Classify(element, group);
        if (!string.IsNullOrWhiteSpace(classified))
            return classified;

        if (!string.IsNullOrWhiteSpace(typeName))
            return typeName;

        return familyName;
    }

    /// <summary>
    /// Turns a Duct group into FabricationDuctFitting only for a fabrication part that is not
    /// straight; every other combination keeps the group it was given. The empty property pattern
    /// also requires a non-null element.
    /// </summary>
    internal static ElementGroup ResolveSelectedTaggingGroup(
        ElementGroup resolvedGroup,
        Element element)
        => resolvedGroup == ElementGroup.Duct
           && element is FabricationPart { } unresolvedPart
           && !unresolvedPart.IsAStraight()
            ? ElementGroup.FabricationDuctFitting
            : resolvedGroup;

    /// <summary>
    /// Builds on the first overload: a recovered FabricationDuctFitting becomes
    /// FabricationDuctAccessory when the mapping index has an entry for this family and type under
    /// the accessory group but not under the fitting group. With a null index, or no accessory
    /// entry, the fitting group is kept.
    /// </summary>
    internal static ElementGroup ResolveSelectedTaggingGroup(
        ElementGroup resolvedGroup,
        Element element,
        string? familyName,
        string? typeName,
        IReadOnlyDictionary<(ElementGroup Group, string Family, string Type), ResolvedMapping?>? mappingIndex)
    {
        var recovered = ResolveSelectedTaggingGroup(resolvedGroup, element);
        return recovered == ElementGroup.FabricationDuctFitting
               && mappingIndex is not null
               && !MappingIndexLookup.HasElementMapping(
                   mappingIndex,
                   ElementGroup.FabricationDuctFitting,
                   familyName,
                   typeName)
               && MappingIndexLookup.HasElementMapping(
                   mappingIndex,
                   ElementGroup.FabricationDuctAccessory,
                   familyName,
                   typeName)
               ? ElementGroup.FabricationDuctAccessory
               : recovered;
    }

    /// <summary>
    /// Packs the view's id, type, scale, crop state and axes into a RawViewContext. The crop box is
    /// converted to millimetres only while cropping is active; the cut plane is filled only for
    /// plan views.
    /// </summary>
    private static RawViewContext ExtractViewContext(View activeView, Document doc)
    {
        var cropBox = activeView.CropBoxActive ? activeView.CropBox : null;
        var cropRegion = cropBox is null ? null : RevitUnitConverter.ToMmBoundingBox(cropBox);

        var cutPlaneElevation = ReadCutPlaneElevationMm(doc, activeView);

        return new RawViewContext(
            ViewId: activeView.Id.GetIdValue(),
            ViewType: activeView.ViewType.ToString(),
            Scale: activeView.Scale,
            IsCropped: activeView.CropBoxActive,
            CropBox: cropRegion,
            CutPlaneElevation: cutPlaneElevation,
            ViewDirection: ToRawDirection(activeView.ViewDirection),
            RightDirection: ToRawDirection(activeView.RightDirection),
            UpDirection: ToRawDirection(activeView.UpDirection));
    }

    private static RawPoint ToRawDirection(XYZ direction)
        => new(direction.X, direction.Y, direction.Z);

    /// <summary>
    /// Returns the cut plane height as the cut plane level's elevation plus its offset, in
    /// millimetres. Example: level at 10 ft with a 4 ft offset gives 14 ft, which converts to
    /// 4267.2 mm. A missing level counts as elevation 0, so only the offset remains; non-plan views
    /// and any exception return null.
    /// </summary>
    private static double? ReadCutPlaneElevationMm(Document doc, View activeView)
    {
        if (activeView is not ViewPlan viewPlan)
            return null;

        try
        {
            var range = viewPlan.GetViewRange();
            var primaryLevelId = range.GetLevelId(PlanViewPlane.CutPlane);
            var offsetFeet = range.GetOffset(PlanViewPlane.CutPlane);

            var level = doc.GetElement(primaryLevelId) as Level;
            var baseElevationFeet = level?.Elevation ?? 0.0;

            var total = baseElevationFeet + offsetFeet;

            // Autodesk Revit API: ViewRange.GetOffset(CutPlane) returns feet,
            // so convert to millimetres.
            return RevitUnitConverter.ToMm(total);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a query over instances visible in the view whose category is in
    /// AllCollisionMEPCategories, narrowed by the local collision scope filter when one is given.
    /// The collector is returned unexecuted, so the query runs when the caller enumerates it.
    /// </summary>
    internal static IEnumerable<Element> CollectAllMEPElementsInView(
        Document doc,
        View activeView,
        ViewLocalCollisionScope? localCollisionScope = null)
    {
        var multiFilter = new ElementMulticategoryFilter(AllCollisionMEPCategories.ToList());

        var collector = new FilteredElementCollector(doc, activeView.Id)
            .WherePasses(multiFilter)
            .WhereElementIsNotElementType();

        if (localCollisionScope is not null)
            collector = collector.WherePasses(localCollisionScope.Filter);

        return collector;
    }

    /// <summary>
    /// Turns selected IDs into elements, dropping IDs that resolve to no element, elements with no
    /// category, and categories outside SupportedMEPCategories. A null ID collection gives an empty
    /// sequence; the rest is lazy and is evaluated on enumeration.
    /// </summary>
    private static IEnumerable<Element> CollectSelectedElements(
        Document doc,
        ICollection<ElementId>? selectedElementIds)
    {
        if (selectedElementIds is null)
            return [];

        return selectedElementIds
            .Select(doc.GetElement)
            .Where(element => element?.Category is not null
                && SupportedMEPCategories.Contains((BuiltInCategory)element.Category.Id.GetIdValue()))
            .Cast<Element>();
    }

    /// <summary>
    /// Turns each qualifying detail curve in the view into an obstacle and returns them in
    /// collector order. Curves that produce no usable segment are dropped.
    /// </summary>
    private static IReadOnlyList<RawViewObstacle> CollectDetailLineObstacles(
        Document doc,
        View activeView,
        double viewScale,
        ViewLocalCollisionScope? localCollisionScope = null,
        ViewCoordinateFrame? drawingFrame = null)
    {
        var obstacles = new List<RawViewObstacle>();

        var collector = new FilteredElementCollector(doc, activeView.Id)
            .OfClass(typeof(CurveElement))
            .WhereElementIsNotElementType();

        if (localCollisionScope is not null)
            collector = collector.WherePasses(localCollisionScope.Filter);

        // The collector returns every CurveElement; this keeps only detail curves, so model curves
        // are left out.
        var detailCurves = collector.OfType<DetailCurve>();

        foreach (var detailCurve in detailCurves)
        {
            if (!ShouldIncludeDetailLineObstacle(detailCurve))
                continue;

            var obstacle = BuildDetailLineObstacle(doc, detailCurve, viewScale, drawingFrame);
            if (obstacle is not null)
                obstacles.Add(obstacle);
        }

        return obstacles;
    }

    /// <summary>
    /// Excludes curves that carry a review marker ownership record and curves whose style name
    /// marks them as generated or debug lines. A curve with no readable style name counts as an
    /// obstacle.
    /// </summary>
    internal static bool ShouldIncludeDetailLineObstacle(CurveElement detailCurve)
    {
        if (ReviewMarkerOwnershipStore.TryRead(detailCurve) is not null)
            return false;

        var styleName = TryGetDetailLineStyleName(detailCurve);
        if (string.IsNullOrWhiteSpace(styleName))
            return true;

        // Style names containing "galvoto" or "debug", in any case, mark lines that do not block
        // labels.
        return !IsGeneratedDebugLineStyle(styleName);
    }

    /// <summary>
    /// Prefers the name of the style's graphics category and falls back to the style's own name; a
    /// line style that is not a GraphicsStyle yields null.
    /// </summary>
    private static string? TryGetDetailLineStyleName(CurveElement detailCurve)
        => detailCurve.LineStyle is GraphicsStyle style
            ? style.GraphicsStyleCategory?.Name ?? style.Name
            : null;

    /// <summary>
    /// Matching is by substring, so "Galvoto Markers" and "Debugging" are both excluded.
    /// </summary>
    private static bool IsGeneratedDebugLineStyle(string styleName)
        => styleName.IndexOf("galvoto", StringComparison.OrdinalIgnoreCase) >= 0
            || styleName.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Returns null when the detail curve has no geometry curve or when every tessellated piece is
    /// degenerate. The coordinate space is set from drawingFrame so that consumers read the points
    /// in the space ToObstaclePoint used.
    /// </summary>
    private static RawViewObstacle? BuildDetailLineObstacle(
        Document doc,
        CurveElement detailCurve,
        double viewScale,
        ViewCoordinateFrame? drawingFrame)
    {
        var curve = detailCurve.GeometryCurve;
        if (curve == null)
            return null;

        var lineSegments = BuildBlockingLineSegments(doc, curve, viewScale, drawingFrame);
        if (lineSegments.Count == 0)
            return null;

        var boundingBox = BuildBoundingBox(lineSegments);

        return new RawViewObstacle(
            ElementId: ElementKey.Host(detailCurve.Id.GetIdValue()),
            Kind: RawViewObstacleKind.DetailLine,
            BoundingBox: boundingBox,
            BlockingLines: lineSegments,
            BlockingPolygon: null)
        {
            CoordinateSpace = drawingFrame is null
                ? PlacementObstacleCoordinateSpace.TaggerMillimeters
                : PlacementObstacleCoordinateSpace.DrawingXy
        };
    }

    /// <summary>
    /// Tessellates the curve and makes a segment from each pair of neighbouring points, so n points
    /// give at most n - 1 segments, all with the same thickness. A segment is dropped when it is
    /// nearly zero-length in model feet, or when its projected XY length is nearly zero, as with a
    /// piece running straight along the view depth.
    /// </summary>
    private static IReadOnlyList<RawLineSegment> BuildBlockingLineSegments(
        Document doc,
        Curve curve,
        double viewScale,
        ViewCoordinateFrame? drawingFrame)
    {
        var result = new List<RawLineSegment>();
        var points = curve.Tessellate();

        // Width comes from the curve's line weight in paper mm, scaled by viewScale.
        var curveThicknessMm = ComputeCurveThicknessMm(doc, curve, viewScale);

        for (var i = 0; i < points.Count - 1; i++)
        {
            var start = points[i];
            var end = points[i + 1];

            if (IsNearZeroLength(start, end))
                continue;

            var startMm = ToObstaclePoint(start, drawingFrame);
            var endMm = ToObstaclePoint(end, drawingFrame);
            var dx = endMm.X - startMm.X;
            var dy = endMm.Y - startMm.Y;
            if (dx * dx + dy * dy <= 1e-12)
                continue;

            result.Add(new RawLineSegment(
                Start: startMm,
                End: endMm,
                ThicknessMm: curveThicknessMm));
        }

        return result;
    }

    /// <summary>
    /// Without a frame the point stays in model millimetres. With one, X and Y are the projected
    /// view coordinates and Z carries the depth along the view, so BuildBoundingBox still gets
    /// three usable axes.
    /// </summary>
    private static RawPoint ToObstaclePoint(XYZ point, ViewCoordinateFrame? drawingFrame)
    {
        var modelMillimeters = RevitUnitConverter.ToMmPoint(point);
        if (drawingFrame is null)
            return modelMillimeters;

        var model = new Point3D(modelMillimeters.X, modelMillimeters.Y, modelMillimeters.Z);
        var drawing = drawingFrame.ProjectModelPointToViewMm(model);
        return new RawPoint(drawing.X, drawing.Y, drawingFrame.GetViewDepthMm(model));
    }

    /// <summary>
    /// Example: a 0.25 paper mm weight at view scale 50 gives 12.5 mm; the 0.18 default at scale 1
    /// gives 0.18 and is raised to 1.0 mm. A zero or negative scale also ends at 1.0 mm.
    /// </summary>
    private static double ComputeCurveThicknessMm(Document doc, Curve curve, double viewScale)
    {
        var lineWeightPaperMm = ReadCurveLineWeightPaperMm(doc, curve);
        var thicknessMm = lineWeightPaperMm * viewScale;

        // Never let the thickness fall below 1 mm.
        return Math.Max(1.0, thicknessMm);
    }

    /// <summary>
    /// Reads the projection line weight of the curve's graphics style category and maps it to paper
    /// millimetres through RevitLineWeightTable. An invalid style id, a non-GraphicsStyle element,
    /// a null category, a null weight or an exception each lead to 0.18.
    /// </summary>
    private static double ReadCurveLineWeightPaperMm(Document doc, Curve curve)
    {
        var graphicsStyleId = curve.GraphicsStyleId;
        if (graphicsStyleId == ElementId.InvalidElementId)
        {
            // Autodesk Revit API: invalid graphics style means category default.
            return 0.18;
        }

        try
        {
            if (doc.GetElement(graphicsStyleId) is GraphicsStyle graphicsStyle
                && graphicsStyle.GraphicsStyleCategory is not null)
            {
                var lineWeight = graphicsStyle.GraphicsStyleCategory.GetLineWeight(GraphicsStyleType.Projection);
                return lineWeight is not null
                    ? RevitLineWeightTable.GetPaperMm(lineWeight.Value)
                    : 0.18;
            }
        }
        catch (Exception)
        {
            // Autodesk Revit API: graphics-style lookup can fail for abstract
            // styles; fall back to the default weight.
        }

        return 0.18;
    }

    /// <summary>
    /// Works on raw XYZ values, so the threshold is a squared length in feet; comparing squares
    /// avoids a square root.
    /// </summary>
    private static bool IsNearZeroLength(XYZ start, XYZ end)
    {
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        var deltaZ = end.Z - start.Z;
        var squaredLength = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
        return squaredLength < NearZeroSegmentLengthSqFeet;
    }

    /// <summary>
    /// Takes the min and max of every segment endpoint on each axis. The caller only passes
    /// non-empty lists, so the starting extremes are always replaced.
    /// </summary>
    private static RawBoundingBox BuildBoundingBox(IReadOnlyList<RawLineSegment> lineSegments)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;

        // Local function that updates the six running extremes captured from the enclosing method.
        void UpdateBounds(RawPoint point)
        {
            if (point.X < minX)
                minX = point.X;
            if (point.Y < minY)
                minY = point.Y;
            if (point.Z < minZ)
                minZ = point.Z;
            if (point.X > maxX)
                maxX = point.X;
            if (point.Y > maxY)
                maxY = point.Y;
            if (point.Z > maxZ)
                maxZ = point.Z;
        }

        foreach (var lineSegment in lineSegments)
        {
            UpdateBounds(lineSegment.Start);
            UpdateBounds(lineSegment.End);
        }

        return new RawBoundingBox(
            Min: new RawPoint(minX, minY, minZ),
            Max: new RawPoint(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Passes every argument unchanged to ExtractForTaggingCore.
    /// </summary>
    private void ExtractForTagging(
        TaggingDataAccumulator accumulator,
        Element element,
        ElementGroup group,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        Dictionary<long, (double Span, string Source)> insulationByHostId,
        Dictionary<long, (double Span, string Source)> liningByHostId,
        RevitExtractionReadCaches? readCaches,
        bool isTopologyOnly = false)
    {
        ExtractForTaggingCore(
            accumulator,
            element,
            group,
            instanceName,
            familyName,
            typeName,
            doc,
            activeView,
            viewScale,
            insulationByHostId,
            liningByHostId,
            readCaches,
            isTopologyOnly);
    }

    /// <summary>
    /// Adds at most one record per call, to the accumulator list for the group, and only when the
    /// element's runtime type matches; anything else adds nothing. Insulation reaches ducts, flex
    /// ducts and pipes, lining reaches only ducts, and isTopologyOnly is applied only to pipe
    /// fittings and accessories.
    /// </summary>
    private void ExtractForTaggingCore(
        TaggingDataAccumulator accumulator,
        Element element,
        ElementGroup group,
        string instanceName,
        string familyName,
        string typeName,
        Document doc,
        View activeView,
        double viewScale,
        Dictionary<long, (double Span, string Source)> insulationByHostId,
        Dictionary<long, (double Span, string Source)> liningByHostId,
        RevitExtractionReadCaches? readCaches,
        bool isTopologyOnly = false)
    {
        switch (group)
        {
            case ElementGroup.Duct:
                // A plain Duct is tried first; a fabrication part reaches the straight-part check
                // below.
                if (element is Duct duct)
                {
                    accumulator.DuctSegments.Add(BuildDuctSegment(
                        duct, instanceName, familyName, typeName, doc, activeView, viewScale,
                        insulationByHostId, liningByHostId, readCaches));
                    break;
                }

                // Only straight fabrication parts are handled under Duct; curved ones are expected
                // to arrive as FabricationDuctFitting or FabricationDuctAccessory, the groups
                // ResolveSelectedTaggingGroup gives them.
                if (element is FabricationPart fabDuct && fabDuct.IsAStraight())
                {
                    accumulator.DuctSegments.Add(BuildFabricationDuctSegment(
                        fabDuct, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                    break;
                }

                break;

            case ElementGroup.FabricationDuctFitting:
                // The straightness check mirrors the Duct case, so one fabrication part is not
                // built as both a segment and a fitting.
                if (element is FabricationPart fabFitting && !fabFitting.IsAStraight())
                {
                    accumulator.DuctFittings.Add(BuildFabricationDuctFitting(
                        fabFitting, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.FabricationDuctAccessory:
                if (element is FabricationPart fabAccessory && !fabAccessory.IsAStraight())
                {
                    accumulator.DuctAccessories.Add(BuildFabricationDuctAccessory(
                        fabAccessory, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.FlexDuct:
                if (element is FlexDuct flexDuct)
                {
                    accumulator.FlexDucts.Add(BuildFlexDuct(
                        flexDuct, instanceName, familyName, typeName, doc, activeView, viewScale,
                        insulationByHostId, readCaches));
                }
                break;

            case ElementGroup.Pipe:
                if (element is Pipe pipe)
                {
                    accumulator.PipeSegments.Add(BuildPipeSegment(
                        pipe, instanceName, familyName, typeName, doc, activeView, viewScale,
                        insulationByHostId, readCaches));
                }
                break;

            case ElementGroup.DuctFitting:
                if (element is FamilyInstance ductFitting)
                {
                    accumulator.DuctFittings.Add(BuildDuctFitting(
                        ductFitting, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.DuctAccessory:
                if (element is FamilyInstance ductAccessory)
                {
                    accumulator.DuctAccessories.Add(BuildDuctAccessory(
                        ductAccessory, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.AirTerminal:
                if (element is FamilyInstance airTerminal)
                {
                    accumulator.AirTerminals.Add(BuildAirTerminal(
                        airTerminal, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.MechanicalEquipment:
                if (element is FamilyInstance mechanicalEquip)
                {
                    accumulator.MechanicalEquipment.Add(BuildMechanicalEquipment(
                        mechanicalEquip, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.GenericModel:
                if (element is FamilyInstance cableTray)
                {
                    accumulator.GenericModels.Add(BuildGenericModel(
                        cableTray, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches));
                }
                break;

            case ElementGroup.PipeFitting:
                if (element is FamilyInstance pipeFitting)
                {
                    // The built record is copied with IsTopologyOnly set from the argument, which
                    // is false unless the caller passes it.
                    accumulator.PipeFittings.Add(BuildPipeFitting(
                        pipeFitting, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches)
                        with
                    { IsTopologyOnly = isTopologyOnly });
                }
                break;

            case ElementGroup.PipeAccessory:
                if (element is FamilyInstance pipeAccessory)
                {
                    accumulator.PipeAccessories.Add(BuildPipeAccessory(
                        pipeAccessory, instanceName, familyName, typeName, doc, activeView, viewScale, readCaches)
                        with
                    { IsTopologyOnly = isTopologyOnly });
                }
                break;
        }
    }
}
