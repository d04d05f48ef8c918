using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Compute.Topology.PipeRuns;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Parser-neutral handoff between a host adapter and the measurement/emission pipeline.
/// <para>
/// Raw inputs travel as <c>Raw*</c> types (<c>RawPoint</c> / <c>RawBoundingBox</c>) together
/// with the view context.
/// </para>
/// </summary>
public sealed class PipelineModel
{
    /// <summary>
    /// Required members must appear in the object initializer. Empty lists are valid, but the
    /// compiler still demands an assignment.
    /// </summary>
    public required IReadOnlyList<NormalizedDuct> Ducts { get; init; }
    public required IReadOnlyList<NormalizedFlexDuct> FlexDucts { get; init; }
    public required IReadOnlyList<NormalizedDuctFitting> DuctFittings { get; init; }
    public required IReadOnlyList<NormalizedDuctAccessory> DuctAccessories { get; init; }
    public required IReadOnlyList<NormalizedAirTerminal> AirTerminals { get; init; }
    public required IReadOnlyList<NormalizedMechanicalEquipment> MechanicalEquipment { get; init; }
    /// <summary>
    /// Pipe tags also depend on PipeRunTags. If it keeps its empty default, the stretch fan-out
    /// drops every pipe candidate.
    /// </summary>
    public required IReadOnlyList<NormalizedPipe> Pipes { get; init; }
    public required IReadOnlyList<NormalizedPipeFitting> PipeFittings { get; init; }
    public required IReadOnlyList<NormalizedPipeAccessory> PipeAccessories { get; init; }
    public required RawViewContext ViewContext { get; init; }
    public required IReadOnlyList<NormalizedDuctTopologyElement> DuctTopologyElements { get; init; }
    /// <summary>
    /// This member has no initializer, so it holds its type's default value until the adapter sets
    /// it. Unlike the required members, it can be changed after construction.
    /// </summary>
    public PipeLeaderConvention PipeLeaderConvention { get; set; }
    /// <summary>
    /// Defaults to false when the adapter leaves it unset.
    /// </summary>
    public bool AllowAngledPipeLeaders { get; set; }
    public required PipelineRunContext RunContext { get; init; }
    /// <summary>
    /// Optional: it stays null unless the adapter supplies view placement geometry.
    /// </summary>
    public ViewPlacementGeometryInput? ViewPlacementGeometry { get; set; }

    /// <summary>
    /// Generic-model elements collected by the host adapter for opt-in tagging. Defaulted to
    /// empty so consumers that do not set it keep working without modification.
    /// </summary>
    public IReadOnlyList<NormalizedGenericModel> GenericModels { get; init; } = Array.Empty<NormalizedGenericModel>();

    /// <summary>
    /// Result of grouping the parallel pipes ahead of labeling. Defaults to an empty result so
    /// consumers that do not set it behave as a no-op.
    /// </summary>
    public PipeGroupingResult PipeGrouping { get; init; } = new([]);

    /// <summary>
    /// One tag assertion per group tag the run graph picks. Each names a pipe, the host stretch
    /// key it carries, its alternatives, and the run position that
    /// <see cref="PipeCandidateStretchFanOut.StatementKey"/> turns into the run-statement key.
    /// </summary>
    public IReadOnlyList<PipeRunTag> PipeRunTags { get; init; } = Array.Empty<PipeRunTag>();

    /// <summary>
    /// The graph walk's decision per stretch, exposed for the keep-log.
    /// </summary>
    public IReadOnlyList<PipeRunStretchDecision> PipeRunLedger { get; init; } = Array.Empty<PipeRunStretchDecision>();
}
