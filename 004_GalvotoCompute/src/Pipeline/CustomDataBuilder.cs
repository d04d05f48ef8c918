/*
 * Turns raw extracted MEP data into a normalized PipelineModel: ducts, flex ducts, duct fittings
 * and accessories, air terminals, mechanical equipment, generic models, pipes and pipe
 * accessories. Build is the entry point. For ducts it computes per-segment geometry, builds sorted
 * topology participants, runs the duct topology engine, and then joins run membership back onto
 * each segment. It throws on duplicate, unknown or unassigned ids. For pipes it derives geometry
 * from the configured angle limits, groups the pipes, and feeds that grouping into run-tag
 * planning. The other element kinds are mapped independently into GeometryFacts with a box, axis,
 * midpoint and shape. All helpers are static, so the builder holds no state between calls.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Topology;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Compute.Topology.PipeRuns;
using Galvoto.Compute.Rules.DefaultBundle.Pipe;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Stateless implementation of ICustomDataBuilder. Every helper is static and works only on the raw
/// data and settings passed to Build, so one instance can be reused across calls.
/// </summary>
public sealed class CustomDataBuilder : ICustomDataBuilder
{
    /// <summary>
    /// Minimum absolute depth in millimetres along the view direction before MeasureThroughView
    /// will report a segment as through-view. A smaller depth returns false no matter how short the
    /// segment's plan projection is.
    /// </summary>
    private const double ThroughViewNoiseDepthMm = 1.0;
    /// <summary>
    /// Ratio used for ducts only. The view-depth component must be at least twice the projected
    /// component, so a depth of 300 with a projection of 140 passes (300 ≥ 280), while a projection
    /// of 160 fails (300 &lt; 320).
    /// </summary>
    private const double DuctThroughViewDepthToProjectionRatio = 2.0;
    /// <summary>
    /// Shared length tolerance in millimetres for degenerate geometry. Model axes, slopes,
    /// through-view measurement, view-direction normalization and connector plan axes all treat
    /// anything at or below roughly this length as having no direction.
    /// </summary>
    private const double NearZeroLengthMm = 0.001;
    /// <summary>
    /// Threshold used in BuildTransitionAxisVector. Two connector plan directions count as opposite
    /// only when their dot product is below -0.999, which means within about 2.6 degrees of exactly
    /// antiparallel.
    /// </summary>
    private const double TransitionNormalCollinearityCosine = 0.999;
    /// <summary>
    /// FacesAlongPlan requires the X/Y part of a connector direction to have at least this length.
    /// For a unit direction, that means tilted no more than 60 degrees out of the plan.
    /// </summary>
    private const double TransitionNormalMinimumPlanComponent = 0.5;

    /// <summary>
    /// Runs the duct topology chain first and the pipe chain afterwards. Element kinds that do not
    /// depend on each other are built in between. No step reads the model being built, so the only
    /// ordering constraints are the ones between topology and ducts, and between grouping and run
    /// tags.
    /// </summary>
    public PipelineModel Build(RawPipelineData raw, RuntimeGalvotoSettings config)
    {
        // Per-segment geometry and cut-plane flags, sorted by ElementId. This list both decides
        // whether topology is needed and is the source for the later join.
        var rawDuctValues = BuildRawDuctValueData(raw);
        // Participants are built even when there are no duct segments, because the model exposes
        // them as DuctTopologyElements. This call throws if any id repeats across segments,
        // fittings, accessories and bridge elements.
        var ductTopologyParticipants = BuildDuctTopologyParticipants(raw);
        // The topology engine is skipped only when there are no duct segments.
        // BuildNormalizedDuctsFromTopology returns empty in that case and otherwise throws on a
        // null result, so these two conditions must stay in step.
        var ductTopology = rawDuctValues.Count == 0
            ? null
            : BuildDuctTopologyResult(raw.ViewContext, ductTopologyParticipants);
        var ducts = BuildNormalizedDuctsFromTopology(rawDuctValues, ductTopology);
        var flexDucts = BuildFlexDucts(raw);
        var ductFittings = BuildDuctFittings(raw);
        var ductAccessories = BuildDuctAccessories(raw);
        var airTerminals = BuildAirTerminals(raw);
        var mechanicalEquipment = BuildMechanicalEquipment(raw);
        var genericModels = BuildGenericModels(raw);
        // The same angle limits drive pipe slope and riser facts, grouping and run tagging, so all
        // three stages agree on what counts as flat.
        var pipeAngles = config.GlobalSettings.PipeAngleLimits;
        var pipes = BuildPipes(raw, pipeAngles);
        var pipeAccessories = BuildPipeAccessories(raw);
        // Grouping must exist before run tagging, because the run-tag planner consumes it
        // alongside the discovered stretches.
        var pipeGrouping = BuildPipeGrouping(pipes, pipeAngles);
        var pipeRunTags = BuildPipeRunTags(raw, pipes, pipeGrouping, pipeAngles, config);
        // Exact, case-sensitive string match on the view type. Any other spelling or value maps to
        // Unknown.
        var viewKind = raw.ViewContext.ViewType switch
        {
            "FloorPlan" => PipelineViewKind.FloorPlan,
            "CeilingPlan" => PipelineViewKind.CeilingPlan,
            "Section" => PipelineViewKind.Section,
            "Elevation" => PipelineViewKind.Elevation,
            "ThreeD" => PipelineViewKind.ThreeD,
            _ => PipelineViewKind.Unknown
        };

        // Leader settings come from the optional auto-tag mapping. Angled leaders default to false
        // and the convention goes through ParseOrDefault when no mapping is configured. ViewScale
        // falls back to 50 when the view reports zero or a negative scale.
        return new PipelineModel
        {
            Ducts = ducts,
            FlexDucts = flexDucts,
            DuctFittings = ductFittings,
            DuctAccessories = ductAccessories,
            AirTerminals = airTerminals,
            MechanicalEquipment = mechanicalEquipment,
            GenericModels = genericModels,
            Pipes = pipes,
            PipeGrouping = pipeGrouping,
            PipeRunTags = pipeRunTags.Tags,
            PipeRunLedger = pipeRunTags.Ledger,
            PipeLeaderConvention = PipeLeaderConventions.ParseOrDefault(config.AutoTagMapping?.PipeLeaderConvention),
            AllowAngledPipeLeaders = config.AutoTagMapping?.AllowAngledPipeLeaders ?? false,
            PipeFittings = [],
            PipeAccessories = pipeAccessories,
            ViewContext = raw.ViewContext,
            DuctTopologyElements = ductTopologyParticipants,
            RunContext = new PipelineRunContext(viewKind)
            {
                ViewScale = raw.ViewContext.Scale > 0 ? raw.ViewContext.Scale : 50.0
            }
        };
    }

    /// <summary>
    /// Flattens duct segments, fittings, accessories and the two bridge collections into one
    /// participant list. The capacity is preallocated from their combined counts. The list is
    /// rejected if any ElementId occurs more than once across all five sources.
    /// </summary>
    private static IReadOnlyList<NormalizedDuctTopologyElement> BuildDuctTopologyParticipants(RawPipelineData rawData)
    {
        var participants = new List<NormalizedDuctTopologyElement>(
            rawData.DuctSegments.Count +
            rawData.DuctFittings.Count +
            rawData.DuctAccessories.Count +
            rawData.DuctTopologyBridgeFittings.Count +
            rawData.DuctTopologyBridgeAccessories.Count);

        foreach (var duct in rawData.DuctSegments)
        {
            participants.Add(BuildDuctTopologyElement(duct));
        }

        foreach (var fitting in rawData.DuctFittings)
        {
            participants.Add(BuildDuctTopologyElement(fitting));
        }

        foreach (var accessory in rawData.DuctAccessories)
        {
            participants.Add(BuildDuctTopologyElement(accessory));
        }

        foreach (var fitting in rawData.DuctTopologyBridgeFittings)
        {
            participants.Add(BuildDuctTopologyElement(fitting));
        }

        foreach (var accessory in rawData.DuctTopologyBridgeAccessories)
        {
            participants.Add(BuildDuctTopologyElement(accessory));
        }

        // Duplicates are found across kinds as well as within one. An id present in both
        // DuctFittings and DuctTopologyBridgeFittings throws just like a repeated segment. The
        // offending ids are listed in ascending order in the message, so ids 5, 3, 5 report "5".
        var duplicateIds = participants
            .GroupBy(element => element.ElementId)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .OrderBy(id => id)
            .ToArray();
        if (duplicateIds.Length > 0)
        {
            throw new InvalidOperationException(
                $"Duplicate duct topology element ids are not allowed: {string.Join(", ", duplicateIds)}.");
        }

        // Sorted by ElementId so the topology input and the exposed DuctTopologyElements do not
        // depend on the order of the raw collections.
        return participants.OrderBy(element => element.ElementId).ToArray();
    }

    /// <summary>
    /// Segments are the only participants that carry start and end points. Their part-type signals
    /// are always null, because a segment has no Revit part type.
    /// </summary>
    private static NormalizedDuctTopologyElement BuildDuctTopologyElement(RawDuctSegment duct)
    {
        return new NormalizedDuctTopologyElement
        {
            ElementId = duct.ElementId,
            SourceKind = duct.SourceKind,
            ElementGroup = duct.SourceKind == DuctSourceKind.Fabrication ? ElementGroup.FabricationDuct : ElementGroup.Duct,
            FamilyName = duct.FamilyName,
            TypeName = duct.TypeName,
            TaggingInstanceName = duct.InstanceName,
            Connectors = duct.Connectors,
            StartPoint = duct.StartPoint,
            EndPoint = duct.EndPoint,
            ClassificationSignals = BuildClassificationSignals(
                duct.Connectors,
                null,
                null,
                duct.IsFabricationStraight,
                duct.IsFabricationTap,
                duct.IsFabricationBoughtOut,
                duct.DiagnosticItemCustomId,
                duct.DiagnosticAlias)
        };
    }

    /// <summary>
    /// Fittings are the only participants that pass RevitPartType and its numeric value into the
    /// classification signals. Their start and end points are left null.
    /// </summary>
    private static NormalizedDuctTopologyElement BuildDuctTopologyElement(RawDuctFitting fitting)
    {
        return new NormalizedDuctTopologyElement
        {
            ElementId = fitting.ElementId,
            SourceKind = fitting.SourceKind,
            ElementGroup = fitting.SourceKind == DuctSourceKind.Fabrication ? ElementGroup.FabricationDuctFitting : ElementGroup.DuctFitting,
            FamilyName = fitting.FamilyName,
            TypeName = fitting.TypeName,
            TaggingInstanceName = fitting.InstanceName,
            Connectors = fitting.Connectors,
            StartPoint = null,
            EndPoint = null,
            ClassificationSignals = BuildClassificationSignals(
                fitting.Connectors,
                fitting.RevitPartType,
                fitting.RevitPartTypeValue,
                fitting.IsFabricationStraight,
                fitting.IsFabricationTap,
                fitting.IsFabricationBoughtOut,
                fitting.DiagnosticItemCustomId,
                fitting.DiagnosticAlias)
        };
    }

    /// <summary>
    /// Shared rule for accessory groups, used by topology participants, the flex-duct connection
    /// lookup and BuildDuctAccessories. Fabrication-sourced accessories get the fabrication group
    /// and all others get the plain one.
    /// </summary>
    private static ElementGroup ResolveAccessoryGroup(RawDuctAccessory accessory) =>
        accessory.SourceKind == DuctSourceKind.Fabrication
            ? ElementGroup.FabricationDuctAccessory
            : ElementGroup.DuctAccessory;

    /// <summary>
    /// Accessory participant. It has no endpoints and no part type, and is otherwise filled like a
    /// fitting.
    /// </summary>
    private static NormalizedDuctTopologyElement BuildDuctTopologyElement(RawDuctAccessory accessory)
    {
        return new NormalizedDuctTopologyElement
        {
            ElementId = accessory.ElementId,
            SourceKind = accessory.SourceKind,
            ElementGroup = ResolveAccessoryGroup(accessory),
            FamilyName = accessory.FamilyName,
            TypeName = accessory.TypeName,
            TaggingInstanceName = accessory.InstanceName,
            Connectors = accessory.Connectors,
            StartPoint = null,
            EndPoint = null,
            ClassificationSignals = BuildClassificationSignals(
                accessory.Connectors,
                null,
                null,
                accessory.IsFabricationStraight,
                accessory.IsFabricationTap,
                accessory.IsFabricationBoughtOut,
                accessory.DiagnosticItemCustomId,
                accessory.DiagnosticAlias)
        };
    }

    /// <summary>
    /// Summarizes connector facts for topology classification. Every count except
    /// HasConnectorManager looks only at physical connectors, as decided by
    /// IsPhysicalTopologyConnector. HasConnectorManager is true whenever the raw list has any
    /// connector at all. For End(connected), End, Curve(connected) and one Logical connector:
    /// physical 3, connected 2, End 2, connected End 1, Curve 1, connected Curve 1, type count 2,
    /// and HasConnectorManager true.
    /// </summary>
    private static DuctTopologyClassificationSignals BuildClassificationSignals(
        IReadOnlyList<RawConnector> connectors,
        string? revitPartType,
        int? revitPartTypeValue,
        bool? isFabricationStraight,
        bool? isFabricationTap,
        bool? isFabricationBoughtOut,
        string? diagnosticItemCustomId,
        string? diagnosticAlias)
    {
        // Blank-typed connectors survive this filter, so they raise the physical counts but not
        // the End or Curve counts.
        var physicalConnectors = connectors
            .Where(IsPhysicalTopologyConnector)
            .ToArray();
        // Connected counts are a subset of the physical counts, so a connected connector of a
        // non-physical type is never counted.
        var connectedPhysicalConnectors = physicalConnectors
            .Where(static connector => connector.IsConnected)
            .ToArray();

        // The distinct-type counts skip blank types, but ConnectorTypes lists a null type as
        // "<unknown>". ConnectorShapes uses the reported shape or infers one from the dimensions.
        // Both lists are de-duplicated and sorted case-insensitively, so "end" and "End" collapse
        // into one entry.
        return new DuctTopologyClassificationSignals
        {
            RevitPartType = revitPartType,
            RevitPartTypeValue = revitPartTypeValue,
            IsFabricationStraight = isFabricationStraight,
            IsFabricationTap = isFabricationTap,
            IsFabricationBoughtOut = isFabricationBoughtOut,
            HasConnectorManager = connectors.Count > 0,
            PhysicalConnectorCount = physicalConnectors.Length,
            ConnectedPhysicalConnectorCount = connectedPhysicalConnectors.Length,
            EndConnectorCount = CountConnectorType(physicalConnectors, "End"),
            ConnectedEndConnectorCount = CountConnectorType(connectedPhysicalConnectors, "End"),
            CurveConnectorCount = CountConnectorType(physicalConnectors, "Curve"),
            ConnectedCurveConnectorCount = CountConnectorType(connectedPhysicalConnectors, "Curve"),
            PhysicalConnectorTypeCount = physicalConnectors
                .Select(connector => connector.ConnectorType)
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(),
            ConnectedPhysicalConnectorTypeCount = connectedPhysicalConnectors
                .Select(connector => connector.ConnectorType)
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(),
            ConnectorTypes = physicalConnectors
                .Select(connector => connector.ConnectorType ?? "<unknown>")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(type => type, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ConnectorShapes = physicalConnectors
                .Select(connector => connector.ConnectorShape ?? InferConnectorShape(connector))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(shape => shape, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            DiagnosticItemCustomId = diagnosticItemCustomId,
            DiagnosticAlias = diagnosticAlias
        };
    }

    /// <summary>
    /// A connector with no type is treated as physical. Otherwise only End, Curve or Physical
    /// qualify, compared without regard to case.
    /// </summary>
    private static bool IsPhysicalTopologyConnector(RawConnector connector)
    {
        if (string.IsNullOrWhiteSpace(connector.ConnectorType))
        {
            return true;
        }

        return string.Equals(connector.ConnectorType, "End", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(connector.ConnectorType, "Curve", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(connector.ConnectorType, "Physical", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive count of connectors with exactly this type. Connectors with a null type
    /// never match.
    /// </summary>
    private static int CountConnectorType(IReadOnlyList<RawConnector> connectors, string connectorType) =>
        connectors.Count(connector => string.Equals(connector.ConnectorType, connectorType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A diameter takes precedence, so a connector reporting both a diameter and a width is Round.
    /// The "&lt;unknown&gt;" placeholder matches the one ConnectorTypes uses for null types.
    /// </summary>
    private static string InferConnectorShape(RawConnector connector)
    {
        if (connector.Diameter.HasValue)
        {
            return "Round";
        }

        if (connector.Width.HasValue || connector.Height.HasValue)
        {
            return "Rectangular";
        }

        return "<unknown>";
    }

    /// <summary>
    /// Returns the value records in ascending ElementId order. Geometry facts and the cut-plane
    /// test both use the same view context, whose cut-plane elevation may be absent.
    /// </summary>
    private static IReadOnlyList<DuctValueData> BuildRawDuctValueData(RawPipelineData rawData)
    {
        if (rawData.DuctSegments.Count == 0)
        {
            return [];
        }

        return rawData.DuctSegments
            .OrderBy(duct => duct.ElementId)
            .Select(duct =>
            {
                // Computed once here and stored on DuctValueData, so BuildDuctViewGeometryFacts
                // reuses the flag instead of re-reading the view context.
                var crossesViewCutPlane = ComputeCrossesViewCutPlane(duct, rawData.ViewContext.CutPlaneElevation);
                return new DuctValueData(duct, BuildDuctGeometryFacts(duct, rawData.ViewContext), crossesViewCutPlane);
            })
            .ToArray();
    }

    /// <summary>
    /// Converts the view context and sorted participants into engine input, then runs a fresh
    /// DuctTopologyEngine. Nothing is cached between calls.
    /// </summary>
    private static DuctTopologyResult BuildDuctTopologyResult(
        RawViewContext viewContext,
        IReadOnlyList<NormalizedDuctTopologyElement> topologyParticipants)
    {
        var topologyInput = new DuctTopologyInputBuilder().Build(viewContext, topologyParticipants);
        var engine = new DuctTopologyEngine();
        return engine.Build(topologyInput);
    }

    /// <summary>
    /// Joins topology runs back onto raw segments. Each run member must name an existing raw
    /// segment and may be assigned only once, and every raw segment must end up in some run. Any
    /// break in this one-to-one mapping throws instead of producing partial output. A run that
    /// lists a fitting's id therefore also throws here.
    /// </summary>
    private static IReadOnlyList<NormalizedDuct> BuildNormalizedDuctsFromTopology(
        IReadOnlyList<DuctValueData> rawDuctValues,
        DuctTopologyResult? topology)
    {
        if (rawDuctValues.Count == 0)
        {
            return [];
        }

        if (topology == null)
        {
            throw new InvalidOperationException("Duct topology result is required when raw duct segments exist.");
        }

        // Checked before ToDictionary so that a repeated id produces a message listing every
        // duplicate, rather than the dictionary's own exception on the first one.
        var duplicateIds = rawDuctValues
            .GroupBy(duct => duct.Raw.ElementId)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .OrderBy(id => id)
            .ToArray();
        if (duplicateIds.Length > 0)
        {
            throw new InvalidOperationException(
                $"Duplicate raw duct ids are not allowed: {string.Join(", ", duplicateIds)}.");
        }

        var rawDuctsById = rawDuctValues.ToDictionary(duct => duct.Raw.ElementId);
        var normalizedDucts = new List<NormalizedDuct>(rawDuctValues.Count);
        // Tracks ids already placed in a run, both to reject double assignment and to find
        // segments no run claimed.
        var assignedDuctIds = new HashSet<ElementKey>();

        // Runs are visited in ordinal ComponentId order so failures are reported
        // deterministically. The output is re-sorted by ElementId at the end, so this order does
        // not affect the result.
        foreach (var run in topology.OrderedRuns.OrderBy(run => run.ComponentId, StringComparer.Ordinal))
        {
            // Members are placed by PositionInRun rather than by the order the engine lists them.
            // Every member of a run receives the run's member count, so a run of four segments
            // gives each duct RunSegmentCount 4.
            var orderedMembers = run.Members.OrderBy(member => member.PositionInRun).ToArray();
            for (var index = 0; index < orderedMembers.Length; index++)
            {
                var member = orderedMembers[index];
                // A run member must be a duct segment that was extracted. An id known only as a
                // fitting or bridge element fails here.
                if (!rawDuctsById.TryGetValue(member.ElementId, out var sourceDuct))
                {
                    throw new InvalidOperationException(
                        $"Topology run '{run.ComponentId}' references duct id {member.ElementId}, but no raw duct segment exists.");
                }

                // HashSet.Add returns false for an id seen before, whether in this run or an
                // earlier one.
                if (!assignedDuctIds.Add(member.ElementId))
                {
                    throw new InvalidOperationException(
                        $"Topology assigned duct id {member.ElementId} to more than one run.");
                }

                normalizedDucts.Add(BuildNormalizedDuct(sourceDuct, run.ComponentId, member, orderedMembers.Length));
            }
        }

        // Any raw segment not placed in a run is listed in ascending order and causes a throw, so
        // every normalized duct always carries run facts.
        var unassignedDuctIds = rawDuctsById.Keys
            .Where(id => !assignedDuctIds.Contains(id))
            .OrderBy(id => id)
            .ToArray();
        if (unassignedDuctIds.Length > 0)
        {
            throw new InvalidOperationException(
                $"Duct topology did not assign run membership to duct ids: {string.Join(", ", unassignedDuctIds)}.");
        }

        // Final order is by ElementId, matching the order of the other collections built in this
        // class.
        return normalizedDucts
            .OrderBy(duct => duct.ElementId)
            .ToArray();
    }

    /// <summary>
    /// Copies the raw duct attributes one-to-one. It reuses the precomputed geometry and adds run
    /// and view-geometry facts. Group is always Duct, even for fabrication-sourced segments; the
    /// source is still visible through SourceKind.
    /// </summary>
    private static NormalizedDuct BuildNormalizedDuct(
        DuctValueData duct,
        string runId,
        OrderedDuctRunMember member,
        int runSegmentCount)
    {
        var rawDuct = duct.Raw;
        return new NormalizedDuct
        {
            ElementId = rawDuct.ElementId,
            Group = ElementGroup.Duct,
            InstanceName = rawDuct.InstanceName,
            FamilyName = rawDuct.FamilyName,
            TypeName = rawDuct.TypeName,
            Mark = rawDuct.Mark,
            SourceKind = rawDuct.SourceKind,
            Width = rawDuct.Width,
            Height = rawDuct.Height,
            Diameter = rawDuct.Diameter,
            Length = rawDuct.Length,
            CenterElevation = rawDuct.CenterElevation,
            BottomElevation = rawDuct.BottomElevation,
            TopElevation = rawDuct.TopElevation,
            SystemAbbreviation = rawDuct.SystemAbbreviation,
            InsulationThickness = rawDuct.InsulationThickness,
            InsulationTypeName = rawDuct.InsulationTypeName,
            LiningThickness = rawDuct.LiningThickness,
            LiningTypeName = rawDuct.LiningTypeName,
            Geometry = duct.Geometry,
            Run = BuildDuctRunFacts(
                duct,
                runId,
                member,
                runSegmentCount),
            ViewGeometry = BuildDuctViewGeometryFacts(duct)
        };
    }

    /// <summary>
    /// Maps each raw pipe segment to a NormalizedPipe with 3D endpoints and geometry facts derived
    /// from the angle limits, sorted by ElementId.
    /// </summary>
    private static IReadOnlyList<NormalizedPipe> BuildPipes(RawPipelineData rawData, PipeAngleLimits pipeAngles)
    {
        return rawData.PipeSegments
            .Select(pipe => new NormalizedPipe
            {
                ElementId = pipe.ElementId,
                Group = ElementGroup.Pipe,
                InstanceName = pipe.InstanceName,
                FamilyName = pipe.FamilyName,
                TypeName = pipe.TypeName,
                Mark = pipe.Mark,
                Diameter = pipe.Diameter,
                Length = pipe.Length,
                CenterElevation = pipe.CenterElevation,
                Slope = pipe.Slope,
                SystemAbbreviation = pipe.SystemAbbreviation,
                StartPoint = new Point3D(pipe.StartPoint.X, pipe.StartPoint.Y, pipe.StartPoint.Z),
                EndPoint = new Point3D(pipe.EndPoint.X, pipe.EndPoint.Y, pipe.EndPoint.Z),
                InsulationThicknessMm = pipe.InsulationThicknessMm,
                Geometry = BuildPipeGeometryFacts(pipe, rawData.ViewContext, pipeAngles)
            })
            .OrderBy(pipe => pipe.ElementId)
            .ToArray();
    }

    /// <summary>
    /// Plans run tags in three stages. Run input is built from the raw segments with two
    /// per-segment callbacks. Runs are discovered, contiguous stretches are found within them, and
    /// the planner turns stretches plus the pipe grouping into tags and a ledger. With no pipe
    /// segments it returns an empty plan without touching the mapping.
    /// </summary>
    private static PipeRunTagPlan BuildPipeRunTags(
        RawPipelineData raw,
        IReadOnlyList<NormalizedPipe> pipes,
        PipeGroupingResult grouping,
        PipeAngleLimits pipeAngles,
        RuntimeGalvotoSettings config)
    {
        if (raw.PipeSegments.Count == 0)
        {
            return new PipeRunTagPlan([], []);
        }

        // Pipes without elevation content are left out of run discovery.
        var withoutElevation = config.MappingIndex is null
            ? new HashSet<ElementKey>()
            : pipes.Where(pipe => !ContentGating.IsContentAvailable(pipe, ContentType.Elevation, config))
                .Select(pipe => pipe.ElementId).ToHashSet();
        // Content types each pipe is too short to carry.
        var tooShortFor = config.MappingIndex is null
            ? new Dictionary<ElementKey, IReadOnlySet<ContentType>>()
            : pipes.ToDictionary(pipe => pipe.ElementId,
                pipe => PipeContentIdentityRule.TooShortFor(pipe, config));
        // Both callbacks look up by segment ElementId. The too-short callback returns an empty set
        // for ids it does not know, which covers every pipe when MappingIndex is null. Pipe ids
        // must be unique when a mapping exists, because ToDictionary above throws on a repeated
        // key.
        var input = PipeRunInputBuilder.Build(raw, pipeAngles, segment => !withoutElevation.Contains(segment.ElementId),
            segment => tooShortFor.TryGetValue(segment.ElementId, out var set) ? set : ReadOnlySetHelper.Create(new HashSet<ContentType>()));
        // Discovery and stretch finding both read the same input, and the stretch finder also
        // needs the discovered runs. The order of these calls cannot change.
        var discovered = PipeRunEngine.Discover(input);
        var stretches = PipeRunStretchFinder.Find(input, discovered);
        return PipeRunTagPlanner.Plan(input, stretches, grouping);
    }

    /// <summary>
    /// Projects normalized pipes into grouping inputs, including insulation, riser and slope flags
    /// from their geometry facts. The flat-degree limit is reused as the tolerance for treating two
    /// slopes as the same.
    /// </summary>
    private static PipeGroupingResult BuildPipeGrouping(IReadOnlyList<NormalizedPipe> pipes, PipeAngleLimits pipeAngles)
    {
        if (pipes.Count == 0)
        {
            return new PipeGroupingResult([]);
        }

        var inputs = pipes
            .Select(p => new PipeGroupingInput(
                p.ElementId,
                p.StartPoint,
                p.EndPoint,
                p.Diameter,
                p.SystemAbbreviation,
                p.CenterElevation)
            {
                InsulationThicknessMm = p.InsulationThicknessMm,
                IsThroughViewContinuation = p.Geometry.IsThroughViewContinuation,
                IsSloped = p.Geometry.IsSloped
            })
            .ToArray();
        return PipeGrouper.Group(inputs, new PipeGroupingSettings { SameSlopeDegrees = pipeAngles.FlatDegrees });
    }

    /// <summary>
    /// Public slope test. The rise is taken as an absolute value, so a segment drawn downhill
    /// counts the same as one drawn uphill. The 0.20-degree default is what duct geometry uses;
    /// pipes instead go through PipeAngleLimits.
    /// </summary>
    public static bool IsSloped(RawPoint start, RawPoint end, double flatDegrees = 0.20)
    {
        var dz = Math.Abs(end.Z - start.Z);
        var planarLength = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
        return !SlopeTolerance.IsFlat(dz, planarLength, flatDegrees);
    }

    /// <summary>
    /// Pipe plan geometry. The footprint width includes insulation on both sides, so a 50 mm pipe
    /// with 25 mm insulation gets a 100 mm wide box. Exactly one of OBB or AABB is set: the AABB
    /// when the pipe runs close to a plan axis, otherwise the rotated box.
    /// </summary>
    private static GeometryFacts BuildPipeGeometryFacts(RawPipeSegment pipe, RawViewContext viewContext, PipeAngleLimits pipeAngles)
    {
        var start = new Point2D(pipe.StartPoint.X, pipe.StartPoint.Y);
        var end = new Point2D(pipe.EndPoint.X, pipe.EndPoint.Y);
        var width = pipe.Diameter + (2.0 * pipe.InsulationThicknessMm.GetValueOrDefault());

        var obb = OBB.FromLineAndWidth(start, end, width);
        // For a unit axis, a component above 0.995 means the run is within about 5.7 degrees of
        // the X or Y axis. At that angle the axis-aligned box is used in place of the oriented
        // one.
        var isAxisAligned = Math.Abs(obb.AxisX.X) > 0.995 || Math.Abs(obb.AxisX.Y) > 0.995;

        // Slope, riser and steep-offset flags all come from PipeAngleLimits with the view context,
        // unlike ducts, which use this class's fixed slope default. CanFitInsideTag is always true
        // and the shape is always Round.
        return new GeometryFacts
        {
            OBB = isAxisAligned ? null : obb,
            AABB = isAxisAligned ? obb.ToAABB() : null,
            AxisVector2D = obb.AxisX,
            IsSloped = pipeAngles.IsSloped(pipe.StartPoint, pipe.EndPoint),
            IsThroughViewContinuation = pipeAngles.IsRiser(pipe.StartPoint, pipe.EndPoint, viewContext),
            IsSteepOffset = pipeAngles.IsSteepOffset(pipe.StartPoint, pipe.EndPoint, viewContext),
            Midpoint = new Point3D(
                pipe.StartPoint.X + ((pipe.EndPoint.X - pipe.StartPoint.X) / 2.0),
                pipe.StartPoint.Y + ((pipe.EndPoint.Y - pipe.StartPoint.Y) / 2.0),
                pipe.StartPoint.Z + ((pipe.EndPoint.Z - pipe.StartPoint.Z) / 2.0)),
            Slope = pipe.Slope,
            CanFitInsideTag = true,
            ShapeClassification = ShapeClassification.Round,
            PlanLines = MapPlanLines(pipe.PlanLines)
        };
    }

    /// <summary>
    /// Packs the run id, this member's position and the run's segment count into the facts stored
    /// on the normalized duct.
    /// </summary>
    private static DuctRunFacts BuildDuctRunFacts(
        DuctValueData duct,
        string runId,
        OrderedDuctRunMember member,
        int runSegmentCount)
    {
        return new DuctRunFacts
        {
            RunId = runId,
            PositionInRun = member.PositionInRun,
            RunSegmentCount = runSegmentCount
        };
    }

    /// <summary>
    /// Continuation direction exists only for ducts that cross the cut plane. Otherwise it stays
    /// null.
    /// </summary>
    private static DuctViewGeometryFacts BuildDuctViewGeometryFacts(DuctValueData duct)
    {
        var crossesViewCutPlane = duct.CrossesViewCutPlane;
        return new DuctViewGeometryFacts
        {
            CrossesViewCutPlane = crossesViewCutPlane,
            ContinuationDirection = ComputeContinuationDirection(duct.Raw, crossesViewCutPlane)
        };
    }

    /// <summary>
    /// Duct geometry. A rectangular duct uses its width and a round duct its diameter for the plan
    /// footprint, falling back to zero when neither is present. Shape is Rectangular whenever Width
    /// is present. Slope uses the fixed 0.20-degree default through IsSloped, not the configured
    /// pipe limits.
    /// </summary>
    private static GeometryFacts BuildDuctGeometryFacts(RawDuctSegment duct, RawViewContext viewContext)
    {
        var throughView = ComputeIsThroughViewContinuation(duct, viewContext);
        var slope = ComputeSlope(duct);
        var isSloped = IsSloped(duct.StartPoint, duct.EndPoint);
        var start = new Point2D(duct.StartPoint.X, duct.StartPoint.Y);
        var end = new Point2D(duct.EndPoint.X, duct.EndPoint.Y);
        var width = duct.Width ?? duct.Diameter ?? 0.0;

        var obb = OBB.FromLineAndWidth(start, end, width);
        // Same axis-alignment rule as pipes: within about 5.7 degrees of a plan axis, the AABB
        // replaces the OBB.
        var isAxisAligned = Math.Abs(obb.AxisX.X) > 0.995 || Math.Abs(obb.AxisX.Y) > 0.995;

        return new GeometryFacts
        {
            OBB = isAxisAligned ? null : obb,
            AABB = isAxisAligned ? obb.ToAABB() : null,
            AxisVector2D = obb.AxisX,
            ModelAxis3D = NormalizeModelAxis(duct.StartPoint, duct.EndPoint),
            IsSloped = isSloped,
            IsThroughViewContinuation = throughView,
            Midpoint = new Point3D(
                duct.StartPoint.X + ((duct.EndPoint.X - duct.StartPoint.X) / 2.0),
                duct.StartPoint.Y + ((duct.EndPoint.Y - duct.StartPoint.Y) / 2.0),
                duct.StartPoint.Z + ((duct.EndPoint.Z - duct.StartPoint.Z) / 2.0)),
            Slope = slope,
            CanFitInsideTag = true,
            ShapeClassification = duct.Width.HasValue ? ShapeClassification.Rectangular : ShapeClassification.Round,
            PlanLines = MapPlanLines(duct.PlanLines)
        };
    }

    /// <summary>
    /// Unit 3D direction from start to end, for example (3, 4, 0) becomes (0.6, 0.8, 0). It returns
    /// null for segments no longer than NearZeroLengthMm, so callers must handle a duct without a
    /// model axis.
    /// </summary>
    private static Vector3D? NormalizeModelAxis(RawPoint start, RawPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        var length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        if (length <= NearZeroLengthMm)
        {
            return null;
        }

        return new Vector3D(dx / length, dy / length, dz / length);
    }

    /// <summary>
    /// True only when the cut plane lies strictly between the two end elevations. Ends at 2000 and
    /// 3000 with a cut at 2500 give true; a cut exactly at 3000 gives false. A level duct never
    /// crosses, and without a cut-plane elevation the answer is false.
    /// </summary>
    private static bool ComputeCrossesViewCutPlane(
        RawDuctSegment duct,
        double? cutPlaneElevationMm)
    {
        if (!cutPlaneElevationMm.HasValue)
        {
            return false;
        }

        var minZ = Math.Min(duct.StartPoint.Z, duct.EndPoint.Z);
        var maxZ = Math.Max(duct.StartPoint.Z, duct.EndPoint.Z);
        var cutPlaneElevation = cutPlaneElevationMm.Value;
        return minZ < cutPlaneElevation && cutPlaneElevation < maxZ;
    }

    /// <summary>
    /// This is only reached for crossing ducts, whose end elevations must differ, so there is no
    /// level case. GoingUp means the end point is higher than the start point.
    /// </summary>
    private static VerticalContinuationDirection? ComputeContinuationDirection(
        RawDuctSegment duct,
        bool crossesViewCutPlane)
    {
        if (!crossesViewCutPlane)
        {
            return null;
        }

        return duct.EndPoint.Z > duct.StartPoint.Z
            ? VerticalContinuationDirection.GoingUp
            : VerticalContinuationDirection.GoingDown;
    }

    /// <summary>
    /// Signed rise over plan run. Moving 1000 in X while dropping 20 gives -0.02. A vertical
    /// segment with under 0.001 mm of plan run reports slope 0 rather than dividing by nearly zero.
    /// </summary>
    private static double ComputeSlope(RawDuctSegment duct)
    {
        var dx = duct.EndPoint.X - duct.StartPoint.X;
        var dy = duct.EndPoint.Y - duct.StartPoint.Y;
        var planarLength = Math.Sqrt((dx * dx) + (dy * dy));
        if (planarLength < NearZeroLengthMm)
        {
            return 0;
        }

        var dz = duct.EndPoint.Z - duct.StartPoint.Z;
        return dz / planarLength;
    }

    /// <summary>
    /// Duct-specific wrapper that applies the 2:1 depth-to-projection ratio and keeps only the
    /// boolean.
    /// </summary>
    private static bool ComputeIsThroughViewContinuation(RawDuctSegment duct, RawViewContext viewContext)
    {
        return MeasureThroughView(
            duct.StartPoint,
            duct.EndPoint,
            viewContext,
            DuctThroughViewDepthToProjectionRatio).IsThroughView;
    }

    /// <summary>
    /// Splits a segment into its length along the view direction and its length across it, and
    /// returns both along with the verdict. The view direction defaults to +Z. With that default, a
    /// purely vertical 1000 mm segment gives depth 1000, projection 0 and true. A segment of (400,
    /// 0, 300) gives depth 300, projection 400 and false at a ratio of 2.
    /// </summary>
    public static (bool IsThroughView, double ViewDepthDistance, double ProjectedDistance) MeasureThroughView(
        RawPoint start,
        RawPoint end,
        RawViewContext viewContext,
        double depthToProjectionRatio)
    {
        var segmentVector = (
            X: end.X - start.X,
            Y: end.Y - start.Y,
            Z: end.Z - start.Z);
        var segmentLength = Math.Sqrt(
            (segmentVector.X * segmentVector.X) +
            (segmentVector.Y * segmentVector.Y) +
            (segmentVector.Z * segmentVector.Z));
        // A near-zero segment has no meaningful direction, so it is reported as not through-view
        // with both distances zero.
        if (segmentLength < NearZeroLengthMm)
        {
            return (false, 0.0, 0.0);
        }

        // An absent view direction is replaced with (0, 0, 1) before normalizing. Null therefore
        // results only from a supplied direction shorter than NearZeroLengthMm.
        var viewDirection = Normalize(ToTuple(viewContext.ViewDirection) ?? (0.0, 0.0, 1.0));
        if (viewDirection is null)
        {
            return (false, 0.0, 0.0);
        }

        // The absolute value makes a segment pointing against the view direction measure the same
        // depth as one pointing along it.
        var depthDistance = Math.Abs(DotProduct(segmentVector, viewDirection.Value));
        // Pythagoras gives the component perpendicular to the view. Clamping at zero keeps
        // rounding from taking the square root of a tiny negative number.
        var projectedDistance = Math.Sqrt(Math.Max(0.0, (segmentLength * segmentLength) - (depthDistance * depthDistance)));
        if (depthDistance < ThroughViewNoiseDepthMm)
        {
            // Treat raw depth that is too small as no meaningful view-depth information.
            return (false, depthDistance, projectedDistance);
        }

        // A zero projected distance means the segment lies exactly along the view direction.
        // Any non-noise depth is therefore unambiguously a through-view line.
        if (projectedDistance < NearZeroLengthMm)
        {
            return (true, depthDistance, projectedDistance);
        }

        // Otherwise the segment is through-view only when its depth is at least the given ratio
        // times its projected length.
        return (depthDistance >= projectedDistance * depthToProjectionRatio, depthDistance, projectedDistance);
    }

    /// <summary>
    /// Scales a tuple to unit length. Lengths below NearZeroLengthMm return null instead of a
    /// blown-up vector.
    /// </summary>
    private static (double X, double Y, double Z)? Normalize((double X, double Y, double Z) vector)
    {
        var (x, y, z) = vector;
        var length = Math.Sqrt((x * x) + (y * y) + (z * z));
        if (length < NearZeroLengthMm)
        {
            return null;
        }

        return (x / length, y / length, z / length);
    }

    /// <summary>
    /// Converts an optional RawPoint to a tuple so it can be combined with the ?? default.
    /// </summary>
    private static (double X, double Y, double Z)? ToTuple(RawPoint? point)
    {
        if (point is null)
        {
            return null;
        }

        return (point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Unit direction from start to end. It compares against exactly zero rather than the
    /// tolerance, returning (0, 0, 0) only for identical points.
    /// </summary>
    private static (double X, double Y, double Z) GetNormalizedVector(RawPoint start, RawPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;

        var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (length == 0)
        {
            return (0, 0, 0);
        }

        return (dx / length, dy / length, dz / length);
    }

    /// <summary>
    /// Plain 3D dot product of two tuples.
    /// </summary>
    private static double DotProduct((double X, double Y, double Z) v1, (double X, double Y, double Z) v2)
    {
        return (v1.X * v2.X) + (v1.Y * v2.Y) + (v1.Z * v2.Z);
    }

    /// <summary>
    /// For each pipe accessory, derives a body box and run axis from connector covers, the plan
    /// outline and the bounding box. The axis comes from PipeAccessoryBodyBuilder. The AABB is kept
    /// only as a fallback for when no body OBB could be built. Results are sorted by ElementId.
    /// </summary>
    private static IReadOnlyList<NormalizedPipeAccessory> BuildPipeAccessories(RawPipelineData raw)
    {
        if (raw.PipeAccessories.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedPipeAccessory>(raw.PipeAccessories.Count);
        foreach (var sourceAccessory in raw.PipeAccessories)
        {
            var normalizedConnectors = BuildNormalizedConnectors(sourceAccessory.Connectors);
            var mappedPlanOutline = MapPlanOutline(sourceAccessory.PlanOutline);
            // Only the X/Y extents of the 3D bounding box are kept, giving a plan rectangle or
            // null when the raw box is absent.
            var boundingBox2d = sourceAccessory.BoundingBox is null
                ? (Rect2D?)null
                : Rect2D.FromPoints(
                    new Point2D(sourceAccessory.BoundingBox.Min.X, sourceAccessory.BoundingBox.Min.Y),
                    new Point2D(sourceAccessory.BoundingBox.Max.X, sourceAccessory.BoundingBox.Max.Y));
            var connectorCovers = BuildConnectorCovers(normalizedConnectors, boundingBox2d);
            var axisVector = PipeAccessoryBodyBuilder.ResolveRunAxis(connectorCovers);
            var obb = PipeAccessoryBodyBuilder.BuildBody(connectorCovers, mappedPlanOutline, boundingBox2d);
            // The fallback box comes from the outline's convex-polygon OBB when an outline exists,
            // otherwise from the raw bounding box. MapPlanOutline never returns fewer than three
            // points, so the length check only guards the null case.
            var aabb = mappedPlanOutline is null || mappedPlanOutline.Length < 3
                ? boundingBox2d
                : OBB.FromConvexPolygon(mappedPlanOutline).ToAABB();

            // The midpoint takes X/Y from the body centre when a body exists and from the origin
            // otherwise, but Z always comes from the origin. CanFitInsideTag is false and the
            // accessory is never sloped.
            values.Add(new NormalizedPipeAccessory
            {
                ElementId = sourceAccessory.ElementId,
                Group = ElementGroup.PipeAccessory,
                InstanceName = sourceAccessory.InstanceName,
                FamilyName = sourceAccessory.FamilyName,
                TypeName = sourceAccessory.TypeName,
                Mark = sourceAccessory.Mark,
                Geometry = new GeometryFacts
                {
                    AABB = obb is null ? aabb : null,
                    OBB = obb,
                    AxisVector2D = axisVector,
                    IsSloped = false,
                    Midpoint = new Point3D(
                        obb?.Center.X ?? sourceAccessory.Origin.X,
                        obb?.Center.Y ?? sourceAccessory.Origin.Y,
                        sourceAccessory.Origin.Z),
                    Slope = 0,
                    CanFitInsideTag = false,
                    ShapeClassification = DetermineShapeFromConnectors(sourceAccessory.Connectors),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceAccessory.PlanLines)

                }
            });
        }

        return values
            .OrderBy(accessory => accessory.ElementId)
            .ToList();
    }

    /// <summary>
    /// Flex ducts are mapped in input order, not sorted. Their axis and midpoint use only the
    /// straight line between the two ends, ignoring intermediate path points. Each end is linked to
    /// a connector and to the group of the element that connector joins. No AABB or OBB is
    /// produced.
    /// </summary>
    private static IReadOnlyList<NormalizedFlexDuct> BuildFlexDucts(RawPipelineData rawData)
    {
        if (rawData.FlexDucts.Count == 0)
        {
            return [];
        }

        // One id-to-group lookup is built for all flex ducts. It serves only as the fallback when
        // a connector does not report its connected groups directly.
        var elementGroupById = BuildElementGroupLookup(rawData);
        var values = new List<NormalizedFlexDuct>(rawData.FlexDucts.Count);
        foreach (var flexDuct in rawData.FlexDucts)
        {
            var pathPoints = flexDuct.PathPoints.Select(p => new Point2D(p.X, p.Y)).ToList();
            var dx = flexDuct.EndPoint.X - flexDuct.StartPoint.X;
            var dy = flexDuct.EndPoint.Y - flexDuct.StartPoint.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // A flex duct whose ends coincide in plan, such as a vertical drop, has no axis.
            Vector2D? axisVector = len > 0 ? new Vector2D(dx / len, dy / len) : null;
            var midpoint = new Point3D(
                (flexDuct.StartPoint.X + flexDuct.EndPoint.X) / 2,
                (flexDuct.StartPoint.Y + flexDuct.EndPoint.Y) / 2,
                (flexDuct.StartPoint.Z + flexDuct.EndPoint.Z) / 2);

            // Diameter wins and gives Round. Width and height together without a diameter give
            // Oval. Anything else, including a width alone, is treated as Round.
            var shapeClass = flexDuct.Diameter.HasValue ? ShapeClassification.Round
                : (flexDuct.Width.HasValue && flexDuct.Height.HasValue) ? ShapeClassification.Oval
                : ShapeClassification.Round;

            // Each end takes the nearest connector in 3D. With a single connector, both ends
            // resolve to it; with none, both are null and so are the connection facts.
            var startConnector = FindClosestConnector(flexDuct.Connectors, flexDuct.StartPoint);
            var endConnector = FindClosestConnector(flexDuct.Connectors, flexDuct.EndPoint);
            var startConnectedTo = ResolveConnectedElementGroup(startConnector, elementGroupById);
            var endConnectedTo = ResolveConnectedElementGroup(endConnector, elementGroupById);

            var startPlanAxis = TryBuildPlanAxis(startConnector?.Direction);
            var endPlanAxis = TryBuildPlanAxis(endConnector?.Direction);

            values.Add(new NormalizedFlexDuct
            {
                ElementId = flexDuct.ElementId,
                Group = ElementGroup.FlexDuct,
                InstanceName = flexDuct.InstanceName,
                FamilyName = flexDuct.FamilyName,
                TypeName = flexDuct.TypeName,
                Mark = flexDuct.Mark,
                Length = flexDuct.Length,
                Diameter = flexDuct.Diameter,
                Width = flexDuct.Width,
                Height = flexDuct.Height,
                PathPoints = pathPoints,
                StartConnectedTo = startConnectedTo,
                EndConnectedTo = endConnectedTo,
                StartConnectorPlanAxis = startPlanAxis,
                EndConnectorPlanAxis = endPlanAxis,
                InsulationThickness = flexDuct.InsulationThickness,
                Geometry = new GeometryFacts
                {
                    AABB = null,
                    OBB = null,
                    AxisVector2D = axisVector,
                    IsSloped = false,
                    Midpoint = midpoint,
                    Slope = 0.0,
                    CanFitInsideTag = true,
                    ShapeClassification = shapeClass,
                    PlanLines = MapPlanLines(flexDuct.PlanLines)
                }
            });
        }

        return values;
    }

    /// <summary>
    /// Maps every raw element id to its group so flex-duct connectors can name what they join. If
    /// ids repeat across kinds, later loops overwrite earlier ones, in the order ducts, air
    /// terminals, equipment, generic models, duct fittings, duct accessories, pipes, pipe fittings,
    /// pipe accessories, flex ducts. Bridge fittings and accessories are not included.
    /// </summary>
    private static Dictionary<ElementKey, ElementGroup> BuildElementGroupLookup(RawPipelineData raw)
    {
        var lookup = new Dictionary<ElementKey, ElementGroup>(raw.DuctSegments.Count
            + raw.AirTerminals.Count
            + raw.MechanicalEquipment.Count
            + raw.GenericModels.Count
            + raw.DuctFittings.Count
            + raw.DuctAccessories.Count
            + raw.PipeSegments.Count
            + raw.PipeFittings.Count
            + raw.PipeAccessories.Count
            + raw.FlexDucts.Count);
        foreach (var d in raw.DuctSegments)
        {
            lookup[d.ElementId] = ElementGroup.Duct;
        }
        foreach (var a in raw.AirTerminals)
        {
            lookup[a.ElementId] = ElementGroup.AirTerminal;
        }
        foreach (var m in raw.MechanicalEquipment)
        {
            lookup[m.ElementId] = ElementGroup.MechanicalEquipment;
        }
        foreach (var gm in raw.GenericModels)
        {
            lookup[gm.ElementId] = ElementGroup.GenericModel;
        }
        foreach (var df in raw.DuctFittings)
        {
            lookup[df.ElementId] = df.SourceKind == DuctSourceKind.Fabrication
                ? ElementGroup.FabricationDuctFitting
                : ElementGroup.DuctFitting;
        }
        foreach (var da in raw.DuctAccessories)
        {
            lookup[da.ElementId] = ResolveAccessoryGroup(da);
        }
        foreach (var p in raw.PipeSegments)
        {
            lookup[p.ElementId] = ElementGroup.Pipe;
        }
        foreach (var pf in raw.PipeFittings)
        {
            lookup[pf.ElementId] = ElementGroup.PipeFitting;
        }
        foreach (var pa in raw.PipeAccessories)
        {
            lookup[pa.ElementId] = ElementGroup.PipeAccessory;
        }
        foreach (var fd in raw.FlexDucts)
        {
            lookup[fd.ElementId] = ElementGroup.FlexDuct;
        }
        return lookup;
    }

    /// <summary>
    /// Linear scan using squared 3D distance, which preserves the nearest-point order without
    /// square roots. The strict comparison keeps the first of several equally close connectors. An
    /// empty list returns null.
    /// </summary>
    private static RawConnector? FindClosestConnector(
        IReadOnlyList<RawConnector> connectors,
        RawPoint referencePoint)
    {
        RawConnector? closestConnector = null;
        var min = double.MaxValue;

        foreach (var connector in connectors)
        {
            var dx = connector.Origin.X - referencePoint.X;
            var dy = connector.Origin.Y - referencePoint.Y;
            var dz = connector.Origin.Z - referencePoint.Z;
            var distanceSquared = (dx * dx) + (dy * dy) + (dz * dz);
            if (distanceSquared < min)
            {
                min = distanceSquared;
                closestConnector = connector;
            }
        }

        return closestConnector;
    }

    /// <summary>
    /// Prefers the groups the connector itself reports. Otherwise it looks up the first connected
    /// element id in the lookup, returning null when nothing is connected or the id is not known to
    /// this build.
    /// </summary>
    private static ElementGroup? ResolveConnectedElementGroup(
        RawConnector? closestConnector,
        IReadOnlyDictionary<ElementKey, ElementGroup> elementGroupById)
    {
        if (closestConnector is null)
        {
            return null;
        }

        if (closestConnector.ConnectedElementGroups is {Count: > 0})
        {
            return SelectConnectedEndpointGroup(closestConnector.ConnectedElementGroups);
        }

        if (closestConnector.ConnectedToElementIds.Count == 0)
        {
            return null;
        }

        var connectedElementId = closestConnector.ConnectedToElementIds[0];
        return elementGroupById.TryGetValue(connectedElementId, out var connectedGroup) ? connectedGroup : null;
    }

    /// <summary>
    /// Drops Z and normalizes the rest. A direction with almost no plan component, such as straight
    /// up (0, 0, 1), yields null.
    /// </summary>
    private static Vector2D? TryBuildPlanAxis(RawPoint? direction)
    {
        if (direction is null)
        {
            return null;
        }

        var axis = new Vector2D(direction.X, direction.Y);
        return axis.Length <= NearZeroLengthMm ? null : axis.Normalize();
    }

    /// <summary>
    /// An air terminal anywhere in the list wins. Otherwise the first group that is not insulation
    /// is taken, so [DuctInsulation, Duct] gives Duct. If every entry is insulation, the first
    /// entry is returned; the caller only passes non-empty lists, so that index exists.
    /// </summary>
    private static ElementGroup SelectConnectedEndpointGroup(IReadOnlyList<ElementGroup> groups)
    {
        if (groups.Contains(ElementGroup.AirTerminal))
        {
            return ElementGroup.AirTerminal;
        }

        foreach (var group in groups)
        {
            switch (group)
            {
                case ElementGroup.DuctInsulation:
                case ElementGroup.PipeInsulation:
                    continue;
                default:
                    return group;
            }
        }

        return groups[0];
    }

    /// <summary>
    /// Duct fittings are mapped in input order. Geometry comes from behaviour-specific builders
    /// selected by instance name. The AABB uses the builder's box when it produced one and the raw
    /// plan box otherwise. The midpoint takes X/Y from that builder box's centre and Z from the
    /// origin.
    /// </summary>
    private static IReadOnlyList<NormalizedDuctFitting> BuildDuctFittings(RawPipelineData raw)
    {
        if (raw.DuctFittings.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedDuctFitting>(raw.DuctFittings.Count);
        foreach (var sourceFitting in raw.DuctFittings)
        {
            var normalizedConnectors = BuildNormalizedConnectors(sourceFitting.Connectors);
            var boundingBox2d = sourceFitting.BoundingBox is null
                ? (Rect2D?)null
                : Rect2D.FromPoints(
                    new Point2D(sourceFitting.BoundingBox.Min.X, sourceFitting.BoundingBox.Min.Y),
                    new Point2D(sourceFitting.BoundingBox.Max.X, sourceFitting.BoundingBox.Max.Y));
            var mappedPlanOutline = MapPlanOutline(sourceFitting.PlanOutline);
            var elementGroup = sourceFitting.SourceKind == DuctSourceKind.Fabrication
                ? ElementGroup.FabricationDuctFitting
                : ElementGroup.DuctFitting;
            var geometryData = BuildDuctFittingGeometryData(
                elementGroup,
                sourceFitting.InstanceName,
                normalizedConnectors,
                mappedPlanOutline,
                boundingBox2d);

            // Mitered elbows without an explicit throat take it from the top or, failing that, the bottom extension.
            var throat = sourceFitting.ThroatMm;
            // The fallback applies only when no throat was extracted. The fitting must either be
            // registered with the mitered-elbow behaviour or have an instance name exactly equal
            // to "ElbowMitered", compared with case.
            if (throat is null
                && (elementGroup == ElementGroup.DuctFitting || elementGroup == ElementGroup.FabricationDuctFitting)
                && (InstanceBehaviorRegistry.GetDefinition(elementGroup, sourceFitting.InstanceName)?.GeometryBehavior
                        == InstanceGeometryBehavior.DuctFittingElbowMitered
                    || string.Equals(sourceFitting.InstanceName, "ElbowMitered", StringComparison.Ordinal)))
            {
                throat = sourceFitting.TopExtensionMm ?? sourceFitting.BottomExtensionMm;
            }

            values.Add(new NormalizedDuctFitting
            {
                ElementId = sourceFitting.ElementId,
                Group = elementGroup,
                InstanceName = sourceFitting.InstanceName,
                FamilyName = sourceFitting.FamilyName,
                TypeName = sourceFitting.TypeName,
                Connectors = normalizedConnectors,
                SystemAbbreviation = sourceFitting.SystemAbbreviation,
                TurnAngle = sourceFitting.TurnAngle,
                TopExtensionMm = sourceFitting.TopExtensionMm,
                BottomExtensionMm = sourceFitting.BottomExtensionMm,
                CenterlineRadiusMm = sourceFitting.CenterlineRadiusMm,
                ThroatMm = throat,
                Geometry = new GeometryFacts
                {
                    AABB = geometryData.BoundingBox ?? boundingBox2d,
                    OBB = geometryData.Obb,
                    AxisVector2D = geometryData.AxisVector,
                    IsSloped = false,
                    Midpoint = geometryData.BoundingBox.HasValue
                        ? new Point3D(geometryData.BoundingBox.Value.Center.X, geometryData.BoundingBox.Value.Center.Y, sourceFitting.Origin.Z)
                        : new Point3D(sourceFitting.Origin.X, sourceFitting.Origin.Y, sourceFitting.Origin.Z),
                    Slope = 0,
                    CanFitInsideTag = false,
                    ShapeClassification = DetermineShapeFromConnectors(sourceFitting.Connectors),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceFitting.PlanLines)

                }
            });
        }

        return values;
    }

    /// <summary>
    /// Picks geometry by the behaviour registered for this group and instance name; an unregistered
    /// name gets Default. A blank name returns nothing. Only transitions return a box, taken from
    /// their OBB's AABB. Caps and taps return an OBB without a box, so the caller falls back to the
    /// raw plan box for their AABB.
    /// </summary>
    private static (Vector2D? AxisVector, OBB? Obb, Rect2D? BoundingBox) BuildDuctFittingGeometryData(
        ElementGroup group,
        string? fittingInstanceName,
        IReadOnlyList<NormalizedConnector> connectors,
        Point2D[]? planOutline,
        Rect2D? boundingBox)
    {
        if (string.IsNullOrWhiteSpace(fittingInstanceName))
        {
            return (null, null, null);
        }

        var rule = InstanceBehaviorRegistry.GetDefinition(group, fittingInstanceName);
        var behavior = rule?.GeometryBehavior ?? InstanceGeometryBehavior.Default;

        switch (behavior)
        {
            case InstanceGeometryBehavior.DuctFittingTransition:
                var transition = BuildTransitionGeometryData(connectors, planOutline, boundingBox);
                return (transition.AxisVector, transition.Obb, transition.Obb?.ToAABB());
            // The cap-or-union behaviour is split by exact, case-sensitive name. Any other name
            // registered with that behaviour falls through to default and gets no geometry.
            case InstanceGeometryBehavior.DuctFittingCapOrUnion when fittingInstanceName == "Cap":
                var cap = BuildCapGeometryData(connectors, planOutline, boundingBox);
                return (cap.AxisVector, cap.Obb, null);
            // A union gets only an axis, with no body box.
            case InstanceGeometryBehavior.DuctFittingCapOrUnion when fittingInstanceName == "Union":
                return (BuildUnionLineAxisVector(connectors), null, null);
            case InstanceGeometryBehavior.DuctFittingTap:
                var tap = BuildTapGeometryData(connectors, planOutline, boundingBox);
                return (tap.AxisVector, tap.Obb, null);
            default:
                return (null, null, null);
        }
    }

    /// <summary>
    /// Uses the first connector with a non-zero plan direction and turns it a quarter turn
    /// counter-clockwise. The union's axis therefore lies across the connector direction, so (1, 0)
    /// becomes (0, 1).
    /// </summary>
    private static Vector2D? BuildUnionLineAxisVector(IReadOnlyList<NormalizedConnector> connectors)
    {
        foreach (var connector in connectors)
        {
            var axisVector = BuildAxisVectorFromConnectorDirection(connector);
            if (axisVector is not { Length: > 0 } value)
            {
                continue;
            }

            return value.Normalize().Rotate90CCW();
        }

        return null;
    }

    /// <summary>
    /// The axis comes from TapRunAxisResolver, and without one nothing is produced. The box covers
    /// the plan outline, or else the four bounding-box corners in ring order. It is discarded when
    /// either extent is zero, for example with a bounding box of zero width.
    /// </summary>
    private static (Vector2D? AxisVector, OBB? Obb) BuildTapGeometryData(
        IReadOnlyList<NormalizedConnector> connectors,
        Point2D[]? planOutline,
        Rect2D? boundingBox)
    {
        var axis = TapRunAxisResolver.Resolve(connectors, planOutline);
        if (axis is null)
        {
            return (null, null);
        }

        var currentPlanPolygon = planOutline is { Length: >= 3 }
            ? (IReadOnlyList<Point2D>)planOutline
            : boundingBox is { } bb
                ? new[]
                {
                    new Point2D(bb.MinX, bb.MinY),
                    new Point2D(bb.MaxX, bb.MinY),
                    new Point2D(bb.MaxX, bb.MaxY),
                    new Point2D(bb.MinX, bb.MaxY)
                }
            : null;
        if (currentPlanPolygon is null)
        {
            return (axis, null);
        }

        var obb = OBB.CoveringPointsInAxis(currentPlanPolygon, axis.Value);
        return (axis, obb.ExtentX > 0 && obb.ExtentY > 0 ? obb : null);
    }

    private static (Vector2D? AxisVector, OBB? Obb) BuildTransitionGeometryData(
        IReadOnlyList<NormalizedConnector> connectors,
        Point2D[]? planOutline,
        Rect2D? boundingBox)
    {
        // The axis runs between the farthest connector pair, or along the dividing normal when
        // both end connectors face opposite ways along it. See BuildTransitionAxisVector.
        var axis = BuildTransitionAxisVector(connectors);
        // When a covering box exists, its AxisX is returned in place of the computed axis, so the
        // reported axis and box always agree.
        var currentPlanPolygon = TryBuildCoveringObb(axis, planOutline, connectors, boundingBox);

        return (currentPlanPolygon.HasValue ? currentPlanPolygon.Value.AxisX : axis, currentPlanPolygon);
    }

    private static (Vector2D? AxisVector, OBB? Obb) BuildCapGeometryData(
        IReadOnlyList<NormalizedConnector> connectors,
        Point2D[]? planOutline,
        Rect2D? boundingBox)
    {
        // Prefer the farthest connector pair when one exists; otherwise fall back to a single
        // connector's direction or the cap's own plan extent.
        var axisVector = BuildCapAxisVector(connectors, boundingBox, planOutline);
        // Builds the covering box first, then flips it so it points at the single connector. The
        // returned axis is the flipped box's AxisX when a box exists.
        var currentPlanPolygon = TryBuildCapCoveringObb(axisVector, planOutline, connectors, boundingBox);
        currentPlanPolygon = OrientCapObbTowardConnector(currentPlanPolygon, connectors);

        return (currentPlanPolygon.HasValue ? currentPlanPolygon.Value.AxisX : axisVector, currentPlanPolygon);
    }

    /// <summary>
    /// Cap box sources in priority order are the plan outline, then the bounding-box corners, then
    /// widened connector points. This differs from TryBuildCoveringObb, which tries connectors
    /// before the bounding box.
    /// </summary>
    private static OBB? TryBuildCapCoveringObb(
        Vector2D? axisVector,
        Point2D[]? planOutline,
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox)
    {
        // A null or zero-length axis means no box can be oriented, so the cap gets none.
        if (axisVector is not { Length: > 0 } value)
        {
            return null;
        }

        var axis = value.Normalize();
        var perp = axis.Rotate90CCW();

        if (planOutline is { Length: >= 3 })
        {
            return OBB.CoveringPointsInAxis(planOutline, axis);
        }

        if (boundingBox is not null)
        {
            return OBB.CoveringPointsInAxis(
                [new Point2D(boundingBox.Value.MinX, boundingBox.Value.MinY),
                    new Point2D(boundingBox.Value.MinX, boundingBox.Value.MaxY),
                    new Point2D(boundingBox.Value.MaxX, boundingBox.Value.MinY),
                    new Point2D(boundingBox.Value.MaxX, boundingBox.Value.MaxY)],
                axis);
        }

        // Each connector contributes two points offset half its cover width either side of the
        // axis. A connector at (0, 0) with width 200 and perpendicular (0, 1) adds (0, 100) and
        // (0, -100).
        var points = new List<Point2D>(connectors.Count * 2);
        for (var i = 0; i < connectors.Count; i++)
        {
            var connector = connectors[i];
            var center = new Point2D(connector.Origin.X, connector.Origin.Y);
            var halfWidth = GetConnectorCoverWidth(connector, boundingBox) / 2.0;
            points.Add(center + (perp * halfWidth));
            points.Add(center - (perp * halfWidth));
        }

        // This can only happen with no connectors, since each connector adds two points.
        if (points.Count < 2)
        {
            return null;
        }

        return OBB.CoveringPointsInAxis(points, axis);
    }

    /// <summary>
    /// Applies only to caps with exactly one connector. If AxisX points away from that connector,
    /// both axes are negated, which rotates the box by 180 degrees and keeps its extents. A box
    /// centred at (0, 0) with axis (1, 0) and a connector at (-50, 0) ends with axis (-1, 0).
    /// </summary>
    private static OBB? OrientCapObbTowardConnector(
        OBB? obb,
        IReadOnlyList<NormalizedConnector> connectors)
    {
        if (obb is not { } value || connectors.Count != 1)
        {
            return obb;
        }

        var connector = connectors[0];
        var toConnector = new Vector2D(
            connector.Origin.X - value.Center.X,
            connector.Origin.Y - value.Center.Y);
        // A connector sitting on the box centre gives no direction to prefer, so the box is left
        // as it is.
        if (toConnector.Length <= 0.0)
        {
            return obb;
        }

        var axis = value.AxisX;
        var normal = value.AxisY;
        if (axis.DotProduct(toConnector) < 0.0)
        {
            return new OBB(value.Center, -axis, -normal, value.ExtentX, value.ExtentY);
        }

        return obb;
    }

    /// <summary>
    /// Transition box sources in priority order are the plan outline, then widened connector
    /// points, then the bounding-box corners.
    /// </summary>
    private static OBB? TryBuildCoveringObb(
        Vector2D? axisVector,
        Point2D[]? planOutline,
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox)
    {
        if (axisVector is not { Length: > 0 } value)
        {
            return null;
        }

        var axis = value.Normalize();
        var perp = axis.Rotate90CCW();

        if (planOutline is { Length: >= 3 })
        {
            return OBB.CoveringPointsInAxis(planOutline, axis);
        }

        var points = new List<Point2D>(connectors.Count * 2);
        for (var i = 0; i < connectors.Count; i++)
        {
            var connector = connectors[i];
            var center = new Point2D(connector.Origin.X, connector.Origin.Y);
            var halfWidth = GetConnectorCoverWidth(connector, boundingBox) / 2.0;
            points.Add(center + (perp * halfWidth));
            points.Add(center - (perp * halfWidth));
        }

        // At least one connector always gives two or more points, so the bounding box is used only
        // for fittings without connectors.
        if (points.Count >= 2)
        {
            return OBB.CoveringPointsInAxis(points, axis);
        }

        if (boundingBox is not null)
        {
            return OBB.CoveringPointsInAxis(
                [new Point2D(boundingBox.Value.MinX, boundingBox.Value.MinY),
                    new Point2D(boundingBox.Value.MinX, boundingBox.Value.MaxY),
                    new Point2D(boundingBox.Value.MaxX, boundingBox.Value.MinY),
                    new Point2D(boundingBox.Value.MaxX, boundingBox.Value.MaxY)],
                axis);
        }

        return null;
    }

    /// <summary>
    /// Plan direction from the first to the second connector of the farthest-apart pair, or null
    /// when there is no usable pair.
    /// </summary>
    private static Vector2D? BuildAxisVectorFromFarthestConnectorPair(
        IReadOnlyList<NormalizedConnector> connectors)
    {
        var farthestPair = FindFarthestConnectorPair(connectors);
        if (farthestPair is not { } value)
        {
            return null;
        }

        return BuildAxisVectorFromConnectorPair(value.First, value.Second);
    }

    /// <summary>
    /// Transitions default to the direction between the farthest connector pair. The second
    /// connector's own plan direction is used instead only when both connectors face mostly along
    /// the plan, point almost exactly opposite ways, and the second one points roughly along the
    /// pair direction. Returns null for fewer than two connectors or for connectors that coincide
    /// in plan.
    /// </summary>
    private static Vector2D? BuildTransitionAxisVector(
        IReadOnlyList<NormalizedConnector> connectors)
    {
        var farthestPair = FindFarthestConnectorPair(connectors);
        if (farthestPair is not { } pair)
        {
            return null;
        }

        var fallbackAxis = BuildAxisVectorFromConnectorPair(pair.First, pair.Second);
        if (fallbackAxis is not { } faceAxis)
        {
            return null;
        }

        var firstAxis = FacesAlongPlan(pair.First) ? BuildAxisVectorFromConnectorDirection(pair.First) : null;
        var secondAxis = FacesAlongPlan(pair.Second) ? BuildAxisVectorFromConnectorDirection(pair.Second) : null;
        // Example: connectors at (0, 0) facing (-1, 0) and at (1000, 300) facing (1, 0). The pair
        // axis is about (0.958, 0.287) and the two directions have a dot product of -1. Because
        // (1, 0) also points along the pair axis, the result is (1, 0) instead of the offset
        // diagonal.
        var dividesEndTangents = firstAxis is { } a && secondAxis is { } b && a.DotProduct(b) < -TransitionNormalCollinearityCosine;
        // The second connector must also point the same way as the connector-pair axis.
        var headingTowardFaceNormal = secondAxis is { } b2 && b2.DotProduct(faceAxis) > 0.0;

        return !dividesEndTangents || !headingTowardFaceNormal
            ? faceAxis
            : secondAxis;
    }

    /// <summary>
    /// True when the direction's plan component is at least TransitionNormalMinimumPlanComponent
    /// long. Connectors facing mostly up or down are excluded from the transition override.
    /// </summary>
    private static bool FacesAlongPlan(NormalizedConnector connector)
    {
        var direction = connector.Direction;
        return direction is not null && Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y)) >= TransitionNormalMinimumPlanComponent;
    }

    /// <summary>
    /// Cap axis fallback chain: farthest connector pair, then a single connector's plan direction,
    /// then the longer side of the bounding box, then the vector from the first to the last outline
    /// point. Returns null when every source is degenerate.
    /// </summary>
    private static Vector2D? BuildCapAxisVector(
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox,
        Point2D[]? planOutline)
    {
        var connectorAxis = BuildAxisVectorFromFarthestConnectorPair(connectors);
        if (connectorAxis is not null)
        {
            return connectorAxis;
        }

        if (connectors.Count == 1)
        {
            var directionAxis = BuildAxisVectorFromConnectorDirection(connectors[0]);
            if (directionAxis is not null)
            {
                return directionAxis;
            }
        }

        if (boundingBox is not null)
        {
            var bb = boundingBox.Value;
            // A box 300 wide and 200 tall gives (1, 0). An exactly square box also picks the X
            // axis.
            return bb.Width >= bb.Height ? new Vector2D(1.0, 0.0) : new Vector2D(0.0, 1.0);
        }

        if (planOutline is { Length: >= 2 })
        {
            var first = planOutline[0];
            var last = planOutline[^1];
            var delta = last - first;
            if (delta.Length > 0.0)
            {
                return delta.Normalize();
            }
        }

        return null;
    }

    /// <summary>
    /// Uses only plan coordinates, so two connectors stacked vertically at the same X/Y yield null.
    /// </summary>
    private static Vector2D? BuildAxisVectorFromConnectorPair(
        NormalizedConnector firstConnector,
        NormalizedConnector secondConnector)
    {
        var start = firstConnector.Origin;
        var end = secondConnector.Origin;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0.0)
        {
            return null;
        }

        return new Vector2D(dx / length, dy / length);
    }

    /// <summary>
    /// Normalizes only the X/Y part of the connector direction. A purely vertical direction yields
    /// null.
    /// </summary>
    private static Vector2D? BuildAxisVectorFromConnectorDirection(NormalizedConnector connector)
    {
        if (connector.Direction is not { } direction)
        {
            return null;
        }

        var dx = direction.X;
        var dy = direction.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0.0)
        {
            return null;
        }

        return new Vector2D(dx / length, dy / length);
    }

    /// <summary>
    /// One cover per connector, made of the plan origin, the plan direction (possibly null) and the
    /// width from GetConnectorCoverWidth, in connector order.
    /// </summary>
    private static IReadOnlyList<Galvoto.Compute.Placement.Math.PipeAccessoryBodyBuilder.ConnectorCover> BuildConnectorCovers(
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox)
    {
        var covers = new List<Galvoto.Compute.Placement.Math.PipeAccessoryBodyBuilder.ConnectorCover>(connectors.Count);
        foreach (var connector in connectors)
        {
            covers.Add(new Galvoto.Compute.Placement.Math.PipeAccessoryBodyBuilder.ConnectorCover(
                new Point2D(connector.Origin.X, connector.Origin.Y),
                BuildAxisVectorFromConnectorDirection(connector),
                GetConnectorCoverWidth(connector, boundingBox)));
        }

        return covers;
    }

    /// <summary>
    /// A positive diameter wins. Otherwise the larger of width and height is used, with an absent
    /// value counted as zero, so 400 by 250 gives 400. Failing that, the shorter side of the plan
    /// bounding box is used, and without a box the width is zero. A zero or negative diameter is
    /// skipped.
    /// </summary>
    private static double GetConnectorCoverWidth(NormalizedConnector connector, Rect2D? boundingBox)
    {
        if (connector.Diameter.HasValue && connector.Diameter.Value > 0.0)
        {
            return connector.Diameter.Value;
        }

        if (connector.Width.HasValue || connector.Height.HasValue)
        {
            return Math.Max(connector.Width ?? 0.0, connector.Height ?? 0.0);
        }

        if (boundingBox is not null)
        {
            return Math.Min(boundingBox.Value.Width, boundingBox.Value.Height);
        }

        return 0.0;
    }

    /// <summary>
    /// Air terminals are mapped in input order. The OBB comes from the plan outline treated as a
    /// convex polygon, and the AABB from that OBB or, without an outline, from the raw bounding
    /// box. Shape is classified from a separate classification outline, not from connectors.
    /// </summary>
    private static IReadOnlyList<NormalizedAirTerminal> BuildAirTerminals(RawPipelineData raw)
    {
        if (raw.AirTerminals.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedAirTerminal>(raw.AirTerminals.Count);
        foreach (var sourceTerminal in raw.AirTerminals)
        {
            var mappedPlanOutline = MapPlanOutline(sourceTerminal.PlanOutline);
            var classificationOutline = MapPlanOutline(sourceTerminal.ClassificationOutline);
            var obb = mappedPlanOutline is { Length: >= 3 }
                ? OBB.FromConvexPolygon(mappedPlanOutline)
                : (OBB?)null;
            var aabb = obb is null
                ? sourceTerminal.BoundingBox is null
                    ? (Rect2D?)null
                    : Rect2D.FromPoints(
                        new Point2D(sourceTerminal.BoundingBox.Min.X, sourceTerminal.BoundingBox.Min.Y),
                        new Point2D(sourceTerminal.BoundingBox.Max.X, sourceTerminal.BoundingBox.Max.Y))
                : obb.Value.ToAABB();

            values.Add(new NormalizedAirTerminal
            {
                ElementId = sourceTerminal.ElementId,
                Group = ElementGroup.AirTerminal,
                InstanceName = sourceTerminal.InstanceName,
                FamilyName = sourceTerminal.FamilyName,
                TypeName = sourceTerminal.TypeName,
                Mark = sourceTerminal.Mark,
                Connectors = BuildNormalizedConnectors(sourceTerminal.Connectors),
                Geometry = new GeometryFacts
                {
                    AABB = aabb,
                    OBB = obb,
                    AxisVector2D = MapOrientationAxis(sourceTerminal.OrientationAxis),
                    IsSloped = false,
                    Midpoint = new Point3D(sourceTerminal.Origin.X, sourceTerminal.Origin.Y, sourceTerminal.Origin.Z),
                    Slope = 0,
                    CanFitInsideTag = false,
                    ShapeClassification = AirTerminalPlanShapeClassifier.Classify(classificationOutline),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceTerminal.PlanLines),
                    SymbolicGraphics = SymbolicPlanGraphics.From(sourceTerminal.SymbolicGraphics)
                }
            });
        }

        return values;
    }

    /// <summary>
    /// Duct accessories are mapped in input order. Path points, path width and height, and a path
    /// axis come from the raw data. Accessories whose instance name calls for a connector-pair body
    /// get a body OBB and may get a pair midpoint. The AABB is kept only when no OBB was built, and
    /// the body axis takes precedence over the path axis.
    /// </summary>
    private static IReadOnlyList<NormalizedDuctAccessory> BuildDuctAccessories(RawPipelineData raw)
    {
        if (raw.DuctAccessories.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedDuctAccessory>(raw.DuctAccessories.Count);
        foreach (var sourceAccessory in raw.DuctAccessories)
        {
            var normalizedConnectors = BuildNormalizedConnectors(sourceAccessory.Connectors);
            // A null path becomes an empty list, so PathPoints is never null on the output.
            var pathPoints = sourceAccessory.PathPoints?.Select(point => new Point2D(point.X, point.Y)).ToList()
                ?? new List<Point2D>();
            // Width is the largest positive width or height across all connectors, while height
            // considers heights only. Connectors of 300 by 200 and 250 by 400 therefore give width
            // 400 and height 400.
            var width = ResolveAccessoryPathWidth(sourceAccessory.Connectors);
            var height = ResolveAccessoryPathHeight(sourceAccessory.Connectors);
            var pathAxis = BuildPathAxisVector(pathPoints);
            var boundingBox2d = sourceAccessory.BoundingBox is null
                ? (Rect2D?)null
                : Rect2D.FromPoints(
                    new Point2D(sourceAccessory.BoundingBox.Min.X, sourceAccessory.BoundingBox.Min.Y),
                    new Point2D(sourceAccessory.BoundingBox.Max.X, sourceAccessory.BoundingBox.Max.Y));
            var mappedPlanOutline = MapPlanOutline(sourceAccessory.PlanOutline);
            var geometryData = BuildDuctAccessoryGeometryData(
                sourceAccessory.InstanceName,
                normalizedConnectors,
                boundingBox2d,
                mappedPlanOutline,
                sourceAccessory.Origin);

            values.Add(new NormalizedDuctAccessory
            {
                ElementId = sourceAccessory.ElementId,
                Group = ResolveAccessoryGroup(sourceAccessory),
                InstanceName = sourceAccessory.InstanceName,
                FamilyName = sourceAccessory.FamilyName,
                TypeName = sourceAccessory.TypeName,
                Mark = sourceAccessory.Mark,
                Connectors = normalizedConnectors,
                PathPoints = pathPoints,
                Width = width,
                Height = height,
                Geometry = new GeometryFacts
                {
                    AABB = geometryData.Obb is null ? boundingBox2d : null,
                    OBB = geometryData.Obb,
                    AxisVector2D = geometryData.AxisVector ?? pathAxis,
                    IsSloped = false,
                    Midpoint = geometryData.Midpoint,
                    Slope = 0,
                    CanFitInsideTag = true,
                    ShapeClassification = DetermineShapeFromConnectors(sourceAccessory.Connectors),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceAccessory.PlanLines)
                }
            });
        }

        return values;
    }

    /// <summary>
    /// Accessories with a blank name, or whose traits do not use a connector-pair body, keep no
    /// axis, no box and the origin as midpoint.
    /// </summary>
    private static (Vector2D? AxisVector, OBB? Obb, Point3D Midpoint) BuildDuctAccessoryGeometryData(
        string? accessoryInstanceName,
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox,
        IReadOnlyList<Point2D>? planOutline,
        RawPoint origin)
    {
        var defaultMidpoint = new Point3D(origin.X, origin.Y, origin.Z);
        if (string.IsNullOrWhiteSpace(accessoryInstanceName))
        {
            return (null, null, defaultMidpoint);
        }

        if (!DuctAccessoryTraits.UsesConnectorPairBody(accessoryInstanceName))
        {
            return (null, null, defaultMidpoint);
        }

        return BuildConnectorPairGeometryData(connectors, boundingBox, planOutline, defaultMidpoint);
    }

    /// <summary>
    /// Needs at least two connectors and a farthest pair that is separated in plan. The body covers
    /// all connectors, not just the pair. If the body has a zero extent, the pair axis is still
    /// returned with the origin midpoint. Only a valid body moves the midpoint to the 3D midpoint
    /// of the pair.
    /// </summary>
    private static (Vector2D? AxisVector, OBB? Obb, Point3D Midpoint) BuildConnectorPairGeometryData(
        IReadOnlyList<NormalizedConnector> connectors,
        Rect2D? boundingBox,
        IReadOnlyList<Point2D>? planOutline,
        Point3D defaultMidpoint)
    {
        if (connectors.Count < 2)
        {
            return (null, null, defaultMidpoint);
        }

        var farthestPair = FindFarthestConnectorPair(connectors);
        if (farthestPair is not { } pair)
        {
            return (null, null, defaultMidpoint);
        }

        var axisVector = BuildAxisVectorFromConnectorPair(pair.First, pair.Second);
        if (axisVector is null)
        {
            return (null, null, defaultMidpoint);
        }

        var obb = PipeAccessoryBodyBuilder.BuildBody(BuildConnectorCovers(connectors, boundingBox), planOutline, boundingBox);
        if (obb is not { } body || body.ExtentX <= 0.0 || body.ExtentY <= 0.0)
        {
            return (axisVector, null, defaultMidpoint);
        }

        var midpoint = new Point3D(
            (pair.First.Origin.X + pair.Second.Origin.X) / 2.0,
            (pair.First.Origin.Y + pair.Second.Origin.Y) / 2.0,
            (pair.First.Origin.Z + pair.Second.Origin.Z) / 2.0);
        return (axisVector, obb, midpoint);
    }

    /// <summary>
    /// Compares every connector pair by squared plan distance and keeps the first pair seen among
    /// equal distances. Because the best distance starts at double.MinValue, the first pair is
    /// always accepted. Two or more connectors therefore always produce a pair, even when all
    /// coincide in plan; the axis builders then reject the zero length.
    /// </summary>
    private static (NormalizedConnector First, NormalizedConnector Second)? FindFarthestConnectorPair(
        IReadOnlyList<NormalizedConnector> connectors)
    {
        if (connectors.Count < 2)
        {
            return null;
        }

        NormalizedConnector? bestFirst = null;
        NormalizedConnector? bestSecond = null;
        var bestDistanceSquared = double.MinValue;

        for (var i = 0; i < connectors.Count - 1; i++)
        {
            for (var j = i + 1; j < connectors.Count; j++)
            {
                var a = connectors[i].Origin;
                var b = connectors[j].Origin;
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var distanceSquared = (dx * dx) + (dy * dy);
                if (distanceSquared <= bestDistanceSquared)
                {
                    continue;
                }

                bestDistanceSquared = distanceSquared;
                bestFirst = connectors[i];
                bestSecond = connectors[j];
            }
        }

        if (bestFirst is null || bestSecond is null)
        {
            return null;
        }

        return (bestFirst, bestSecond);
    }

    /// <summary>
    /// Direction from the first path point to the last, ignoring any bends between them. Returns
    /// null for fewer than two points or a closed path.
    /// </summary>
    private static Vector2D? BuildPathAxisVector(IReadOnlyList<Point2D> pathPoints)
    {
        if (pathPoints.Count < 2)
        {
            return null;
        }

        var first = pathPoints[0];
        var last = pathPoints[^1];
        var dx = last.X - first.X;
        var dy = last.Y - first.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0.0)
        {
            return null;
        }

        return new Vector2D(dx / length, dy / length);
    }

    /// <summary>
    /// Largest positive value among all connector widths and heights, or null when there is none.
    /// </summary>
    private static double? ResolveAccessoryPathWidth(IReadOnlyList<RawConnector> connectors)
    {
        var candidates = connectors
            .SelectMany(connector => new[] { connector.Width, connector.Height })
            .Where(value => value.HasValue && value.Value > 0.0)
            .Select(value => value!.Value)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        return candidates.Max();
    }

    /// <summary>
    /// Largest positive connector height, or null when no connector reports one.
    /// </summary>
    private static double? ResolveAccessoryPathHeight(IReadOnlyList<RawConnector> connectors)
    {
        var candidates = connectors
            .Select(connector => connector.Height)
            .Where(value => value.HasValue && value.Value > 0.0)
            .Select(value => value!.Value)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        return candidates.Max();
    }

    /// <summary>
    /// Equipment is mapped in input order like air terminals. The orientation axis goes into
    /// FacingAxis2D and AxisVector2D stays null. Shape comes from the connectors and
    /// CanFitInsideTag is true.
    /// </summary>
    private static IReadOnlyList<NormalizedMechanicalEquipment> BuildMechanicalEquipment(RawPipelineData raw)
    {
        if (raw.MechanicalEquipment.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedMechanicalEquipment>(raw.MechanicalEquipment.Count);
        foreach (var sourceEquipment in raw.MechanicalEquipment)
        {
            var normalizedConnectors = BuildNormalizedConnectors(sourceEquipment.Connectors);
            var mappedPlanOutline = MapPlanOutline(sourceEquipment.PlanOutline);
            var obb = mappedPlanOutline is { Length: >= 3 }
                ? OBB.FromConvexPolygon(mappedPlanOutline)
                : (OBB?)null;
            var aabb = obb is null
                ? sourceEquipment.BoundingBox is null
                    ? (Rect2D?)null
                    : Rect2D.FromPoints(
                        new Point2D(sourceEquipment.BoundingBox.Min.X, sourceEquipment.BoundingBox.Min.Y),
                        new Point2D(sourceEquipment.BoundingBox.Max.X, sourceEquipment.BoundingBox.Max.Y))
                : obb.Value.ToAABB();

            values.Add(new NormalizedMechanicalEquipment
            {
                ElementId = sourceEquipment.ElementId,
                Group = ElementGroup.MechanicalEquipment,
                InstanceName = sourceEquipment.InstanceName,
                FamilyName = sourceEquipment.FamilyName,
                TypeName = sourceEquipment.TypeName,
                Mark = sourceEquipment.Mark,
                Connectors = normalizedConnectors,
                Geometry = new GeometryFacts
                {
                    AABB = aabb,
                    OBB = obb,
                    AxisVector2D = null,
                    FacingAxis2D = MapOrientationAxis(sourceEquipment.OrientationAxis),
                    IsSloped = false,
                    Midpoint = new Point3D(sourceEquipment.Origin.X, sourceEquipment.Origin.Y, sourceEquipment.Origin.Z),
                    Slope = 0,
                    CanFitInsideTag = true,
                    ShapeClassification = DetermineShapeFromConnectors(sourceEquipment.Connectors),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceEquipment.PlanLines),
                    SymbolicGraphics = SymbolicPlanGraphics.From(sourceEquipment.SymbolicGraphics)
                }
            });
        }

        return values;
    }

    /// <summary>
    /// Generic models follow the same box, facing-axis and shape rules as mechanical equipment, in
    /// input order.
    /// </summary>
    private static IReadOnlyList<NormalizedGenericModel> BuildGenericModels(RawPipelineData raw)
    {
        if (raw.GenericModels.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedGenericModel>(raw.GenericModels.Count);
        foreach (var sourceModel in raw.GenericModels)
        {
            var normalizedConnectors = BuildNormalizedConnectors(sourceModel.Connectors);
            var mappedPlanOutline = MapPlanOutline(sourceModel.PlanOutline);
            var obb = mappedPlanOutline is { Length: >= 3 }
                ? OBB.FromConvexPolygon(mappedPlanOutline)
                : (OBB?)null;
            var aabb = obb is null
                ? sourceModel.BoundingBox is null
                    ? (Rect2D?)null
                    : Rect2D.FromPoints(
                        new Point2D(sourceModel.BoundingBox.Min.X, sourceModel.BoundingBox.Min.Y),
                        new Point2D(sourceModel.BoundingBox.Max.X, sourceModel.BoundingBox.Max.Y))
                : obb.Value.ToAABB();

            values.Add(new NormalizedGenericModel
            {
                ElementId = sourceModel.ElementId,
                Group = ElementGroup.GenericModel,
                InstanceName = sourceModel.InstanceName,
                FamilyName = sourceModel.FamilyName,
                TypeName = sourceModel.TypeName,
                Mark = sourceModel.Mark,
                Connectors = normalizedConnectors,
                Geometry = new GeometryFacts
                {
                    AABB = aabb,
                    OBB = obb,
                    AxisVector2D = null,
                    FacingAxis2D = MapOrientationAxis(sourceModel.OrientationAxis),
                    IsSloped = false,
                    Midpoint = new Point3D(sourceModel.Origin.X, sourceModel.Origin.Y, sourceModel.Origin.Z),
                    Slope = 0,
                    CanFitInsideTag = true,
                    ShapeClassification = DetermineShapeFromConnectors(sourceModel.Connectors),
                    PlanOutline = mappedPlanOutline,
                    PlanLines = MapPlanLines(sourceModel.PlanLines),
                    SymbolicGraphics = SymbolicPlanGraphics.From(sourceModel.SymbolicGraphics)
                }
            });
        }

        return values;
    }

    /// <summary>
    /// Keeps only the plan part of the orientation and normalizes it. It uses a far tighter 1e-9
    /// threshold than NearZeroLengthMm, so only an essentially vertical or zero axis yields null.
    /// </summary>
    private static Vector2D? MapOrientationAxis(RawPoint? rawAxis)
    {
        if (rawAxis is null)
        {
            return null;
        }

        var normalized = new Vector2D(rawAxis.X, rawAxis.Y);
        return normalized.Length <= 1e-9 ? null : normalized.Normalize();
    }

    /// <summary>
    /// Drops Z from each line and keeps its thickness. Null stays null and an empty list stays
    /// empty, so callers can tell absent lines from none.
    /// </summary>
    private static IReadOnlyList<PlanLine2D>? MapPlanLines(IReadOnlyList<RawLineSegment>? rawLines)
    {
        if (rawLines is null)
        {
            return null;
        }

        var mapped = new List<PlanLine2D>(rawLines.Count);
        for (var i = 0; i < rawLines.Count; i++)
        {
            var line = rawLines[i];
            mapped.Add(new PlanLine2D(
                new Point2D(line.Start.X, line.Start.Y),
                new Point2D(line.End.X, line.End.Y),
                line.ThicknessMm));
        }

        return mapped;
    }

    /// <summary>
    /// Outlines with fewer than three points become null. Any non-null result is therefore a
    /// polygon, which the outline length checks elsewhere rely on.
    /// </summary>
    private static Point2D[]? MapPlanOutline(IReadOnlyList<RawPoint>? rawOutline)
    {
        if (rawOutline is null || rawOutline.Count < 3)
        {
            return null;
        }

        var mapped = new Point2D[rawOutline.Count];
        for (var i = 0; i < rawOutline.Count; i++)
        {
            var point = rawOutline[i];
            mapped[i] = new Point2D(point.X, point.Y);
        }

        return mapped;
    }

    /// <summary>
    /// Any connector with a width or height makes the element Rectangular, even if other connectors
    /// are round. Otherwise any diameter gives Round, and no connectors or no dimensions give
    /// Other.
    /// </summary>
    private static ShapeClassification DetermineShapeFromConnectors(IReadOnlyList<RawConnector> connectors)
    {
        if (connectors.Any(conn => conn.Width.HasValue || conn.Height.HasValue))
        {
            return ShapeClassification.Rectangular;
        }

        if (connectors.Any(conn => conn.Diameter.HasValue))
        {
            return ShapeClassification.Round;
        }

        return ShapeClassification.Other;
    }

    /// <summary>
    /// Copies each connector's origin, dimensions, direction, shape name and connected ids. It
    /// classifies the shape with the same precedence as DetermineShapeFromConnectors, but per
    /// connector.
    /// </summary>
    private static IReadOnlyList<NormalizedConnector> BuildNormalizedConnectors(IReadOnlyList<RawConnector> connectors)
    {
        if (connectors.Count == 0)
        {
            return [];
        }

        var values = new List<NormalizedConnector>(connectors.Count);
        for (var i = 0; i < connectors.Count; i++)
        {
            var connector = connectors[i];
            values.Add(new NormalizedConnector
            {
                Origin = new Point3D(connector.Origin.X, connector.Origin.Y, connector.Origin.Z),
                ShapeClassification = connector.Width.HasValue || connector.Height.HasValue
                    ? ShapeClassification.Rectangular
                    : connector.Diameter.HasValue
                        ? ShapeClassification.Round
                        : ShapeClassification.Other,
                Width = connector.Width,
                Height = connector.Height,
                Direction = connector.Direction is null
                    ? null
                    : new Point3D(connector.Direction.X, connector.Direction.Y, connector.Direction.Z),
                Diameter = connector.Diameter,
                ConnectorShape = connector.ConnectorShape,
                ConnectedToElementIds = connector.ConnectedToElementIds
            });
        }

        return values;
    }

    /// <summary>
    /// Carries a raw segment together with its precomputed geometry and cut-plane flag from
    /// BuildRawDuctValueData through the topology join to BuildNormalizedDuct, so neither is
    /// recomputed.
    /// </summary>
    private sealed record DuctValueData(
        RawDuctSegment Raw,
        GeometryFacts Geometry,
        bool CrossesViewCutPlane);
}
