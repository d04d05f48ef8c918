/*
 * Builds a per-element debug model of duct runs for one Revit view and scope. Build runs the whole
 * compute chain in order on every call (configuration, raw Revit data, normalized custom data,
 * topology input, topology engine), then keeps only the topology nodes whose source kind matches
 * the requested scope. For each node it gathers the run ids that list the element, checks that run
 * ducts and inline bridges belong to a consistent number of runs, and picks a label point and a
 * color run id. Any broken rule throws, so no partial model is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

internal sealed class DuctRunDebugVisualizationModelBuilder : IDuctRunDebugVisualizationModelBuilder
{
    /// <summary>
    /// Raw points are divided by this to get feet, for example 3048 mm becomes 10 ft.
    /// </summary>
    private const double MillimetersPerFoot = 304.8;
    /// <summary>
    /// Offset in feet added to every label point, so the label sits 0.25 ft off the element center
    /// in both X and Y.
    /// </summary>
    private static readonly XYZ LabelOffset = new(0.25, 0.25, 0.0);

    private readonly IConfigService _configService;
    private readonly IRevitDataBuilder _revitDataBuilder;
    private readonly Galvoto.Compute.Pipeline.ICustomDataBuilder _customDataBuilder;
    private readonly IDuctTopologyInputBuilder _topologyInputBuilder;
    private readonly IDuctTopologyEngine _topologyEngine;

    public DuctRunDebugVisualizationModelBuilder(
        IConfigService configService,
        IRevitDataBuilder revitDataBuilder,
        Galvoto.Compute.Pipeline.ICustomDataBuilder customDataBuilder,
        IDuctTopologyInputBuilder topologyInputBuilder,
        IDuctTopologyEngine topologyEngine)
    {
        _configService = configService;
        _revitDataBuilder = revitDataBuilder;
        _customDataBuilder = customDataBuilder;
        _topologyInputBuilder = topologyInputBuilder;
        _topologyEngine = topologyEngine;
    }

    public DuctRunDebugVisualizationModel Build(DuctRunDebugVisualizationRequest request)
    {
        Guard.ThrowIfNull(request, nameof(request));
        Guard.ThrowIfNull(request.Document, nameof(request.Document));
        Guard.ThrowIfNull(request.View, nameof(request.View));

        // Nothing is cached between calls, so each Build re-reads the document and recomputes the
        // topology.
        var configuration = _configService.Current;
        var rawData = _revitDataBuilder.BuildMappingFreeDuctRunData(null, null, true);
        var pipeline = _customDataBuilder.Build(rawData, configuration);
        var topologyInput = _topologyInputBuilder.Build(pipeline);
        var topologyResult = _topologyEngine.Build(topologyInput);

        var sourceKind = ResolveSourceKind(request.Scope);
        // Sorting by element id gives the visuals a stable order from one call to the next.
        var sourceTopologyNodes = topologyResult.Graph.NodesByElementId.Values
            .Where(node => node.Input.SourceKind == sourceKind)
            .OrderBy(node => node.Input.ElementId)
            .ToArray();
        // Keyed by element id so run ducts can be matched to their nodes; ToDictionary throws if
        // two ducts share an id.
        var normalizedDucts = pipeline.Ducts
            .Where(duct => duct.SourceKind == sourceKind)
            .ToDictionary(duct => duct.ElementId);
        var normalizedFittings = pipeline.DuctFittings
            .ToDictionary(fitting => fitting.ElementId);
        var normalizedAccessories = pipeline.DuctAccessories
            .ToDictionary(accessory => accessory.ElementId);
        var rawDuctById = rawData.DuctSegments
            .Where(duct => duct.SourceKind == sourceKind)
            .ToDictionary(duct => duct.ElementId);
        // Regular and bridge fittings are merged, and grouping keeps the first entry per id, so an
        // id found in both lists resolves to the DuctFittings entry because Concat keeps order.
        // Accessories below are merged the same way but are not filtered by source kind.
        var rawFittingById = rawData.DuctFittings
            .Concat(rawData.DuctTopologyBridgeFittings)
            .Where(fitting => fitting.SourceKind == sourceKind)
            .GroupBy(fitting => fitting.ElementId)
            .ToDictionary(group => group.Key, group => group.First());
        var rawAccessoryById = rawData.DuctAccessories
            .Concat(rawData.DuctTopologyBridgeAccessories)
            .GroupBy(accessory => accessory.ElementId)
            .ToDictionary(group => group.Key, group => group.First());
        // The map is keyed by the raw long id, which is why lookups below pass
        // node.Input.ElementId.ElementId.
        var runIdsByElementId = BuildRunIdsByElementId(topologyResult.Partition);

        var visuals = new List<DuctRunDebugElementVisual>(sourceTopologyNodes.Length);
        foreach (var node in sourceTopologyNodes)
        {
            // Elements that no run lists get an empty list, which later shows as "Runs: none" and
            // gets no color.
            var runIds = runIdsByElementId.TryGetValue(node.Input.ElementId.ElementId, out var resolvedRunIds)
                ? resolvedRunIds
                : Array.Empty<string>();
            int? positionInRun = null;
            int? runSegmentCount = null;
            // A run duct must have a normalized duct and exactly one run, otherwise the whole
            // build fails; its position and count come from the normalized duct, not from the
            // partition.
            if (node.Classification.Role == DuctTopologyRole.RunDuct)
            {
                if (!normalizedDucts.TryGetValue(node.Input.ElementId, out var duct))
                {
                    throw new InvalidOperationException($"Run duct {node.Input.ElementId} is missing from normalized ducts.");
                }

                if (runIds.Count != 1)
                {
                    throw new InvalidOperationException($"Run duct {node.Input.ElementId} must resolve to exactly one run id. Actual={runIds.Count}.");
                }

                positionInRun = duct.Run.PositionInRun;
                runSegmentCount = duct.Run.RunSegmentCount;
            }
            else if (node.Classification.Role == DuctTopologyRole.InlineBridge && runIds.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Inline bridge {node.Input.ElementId} resolved to multiple run ids: {string.Join(", ", runIds)}.");
            }

            var labelPosition = ResolveLabelPosition(
                request.Document,
                request.View,
                node.Input.ElementId,
                rawDuctById,
                rawFittingById,
                rawAccessoryById);
            var colorRunId = ResolveColorRunId(node.Classification.Role, runIds);

            visuals.Add(new DuctRunDebugElementVisual
            {
                ElementId = node.Input.ElementId.ElementId,
                Role = node.Classification.Role,
                RunIds = runIds,
                PositionInRun = positionInRun,
                RunSegmentCount = runSegmentCount,
                SourceKind = sourceKind,
                LabelText = BuildLabelText(node, runIds, positionInRun, runSegmentCount),
                LabelPosition = labelPosition,
                ColorRunId = colorRunId
            });
        }

        return new DuctRunDebugVisualizationModel
        {
            Scope = request.Scope,
            ElementVisuals = visuals
        };
    }

    /// <summary>
    /// Maps the debug scope to the source kind used for filtering; any other value throws.
    /// </summary>
    private static DuctSourceKind ResolveSourceKind(DuctRunDebugScope scope)
    {
        return scope switch
        {
            DuctRunDebugScope.Standard => DuctSourceKind.Standard,
            DuctRunDebugScope.Fabrication => DuctSourceKind.Fabrication,
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unsupported debug scope.")
        };
    }

    /// <summary>
    /// Inverts the partition so each element id maps to every run that lists it as a run duct,
    /// inline bridge or boundary. The HashSet drops repeats and the ids are sorted ordinally, so an
    /// element listed as a boundary of "R2" and "R1" gets ["R1", "R2"].
    /// </summary>
    private static IReadOnlyDictionary<long, IReadOnlyList<string>> BuildRunIdsByElementId(DuctRunPartitionResult partition)
    {
        var values = new Dictionary<long, HashSet<string>>();
        foreach (var run in partition.Runs)
        {
            foreach (var elementId in run.RunDuctElementIds.Concat(run.InlineBridgeElementIds).Concat(run.BoundaryElementIds))
            {
                if (!values.TryGetValue(elementId.ElementId, out var runIds))
                {
                    runIds = new HashSet<string>(StringComparer.Ordinal);
                    values[elementId.ElementId] = runIds;
                }

                runIds.Add(run.Id);
            }
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.OrderBy(id => id, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Only run ducts and inline bridges get a color run id, the first sorted id; every other role,
    /// and any element with no runs, returns null and is painted the writer's fallback gray.
    /// </summary>
    private static string? ResolveColorRunId(
        DuctTopologyRole role,
        IReadOnlyList<string> runIds)
    {
        if (runIds.Count == 0)
        {
            return null;
        }

        return role switch
        {
            DuctTopologyRole.RunDuct => runIds[0],
            DuctTopologyRole.InlineBridge => runIds[0],
            DuctTopologyRole.Splitter => null,
            DuctTopologyRole.TapBranch => null,
            DuctTopologyRole.Barrier => null,
            _ => null
        };
    }

    /// <summary>
    /// Tries the view bounding box, then the model bounding box, then the raw duct midpoint, then
    /// the raw fitting or accessory origin, and throws if none applies; each result gets
    /// LabelOffset added.
    /// </summary>
    private static XYZ ResolveLabelPosition(
        Document document,
        View view,
        ElementKey elementId,
        IReadOnlyDictionary<ElementKey, RawDuctSegment> rawDuctById,
        IReadOnlyDictionary<ElementKey, RawDuctFitting> rawFittingById,
        IReadOnlyDictionary<ElementKey, RawDuctAccessory> rawAccessoryById)
    {
        var element = document.GetElement(new ElementId(elementId.ElementId));
        // If the element is missing, both lookups yield null and the raw data is used instead.
        var bounds = element?.get_BoundingBox(view) ?? element?.get_BoundingBox(null);
        if (bounds != null)
        {
            return ((bounds.Min + bounds.Max) * 0.5) + LabelOffset;
        }

        if (rawDuctById.TryGetValue(elementId, out var duct))
        {
            return Midpoint(ToXyz(duct.StartPoint), ToXyz(duct.EndPoint)) + LabelOffset;
        }

        if (rawFittingById.TryGetValue(elementId, out var fitting))
        {
            return ToXyz(fitting.Origin) + LabelOffset;
        }

        if (rawAccessoryById.TryGetValue(elementId, out var accessory))
        {
            return ToXyz(accessory.Origin) + LabelOffset;
        }

        throw new InvalidOperationException($"Unable to resolve label position for element {elementId}.");
    }

    /// <summary>
    /// Builds a multi-line label: id, role, runs, an optional position and the classification
    /// basis.
    /// </summary>
    private static string BuildLabelText(
        DuctTopologyNode node,
        IReadOnlyList<string> runIds,
        int? positionInRun,
        int? runSegmentCount)
    {
        var lines = new List<string>
        {
            $"Id: {node.Input.ElementId}",
            $"Role: {node.Classification.Role}"
        };

        if (runIds.Count == 0)
        {
            lines.Add("Runs: none");
        }
        else
        {
            lines.Add("Runs: " + string.Join(", ", runIds));
        }

        if (positionInRun.HasValue && runSegmentCount.HasValue)
        {
            // The position is shown one-based, so a zero-based position of 0 in a run of 4
            // segments prints "Pos: 1/4".
            lines.Add($"Pos: {positionInRun.Value + 1}/{runSegmentCount.Value}");
        }

        lines.Add($"Basis: {node.Classification.Basis}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Converts a raw millimetre point to Revit feet, for example (3048, 0, 0) becomes (10, 0, 0).
    /// </summary>
    private static XYZ ToXyz(RawPoint point)
    {
        return new XYZ(
            point.X / MillimetersPerFoot,
            point.Y / MillimetersPerFoot,
            point.Z / MillimetersPerFoot);
    }

    private static XYZ Midpoint(XYZ start, XYZ end)
    {
        return (start + end) * 0.5;
    }
}
