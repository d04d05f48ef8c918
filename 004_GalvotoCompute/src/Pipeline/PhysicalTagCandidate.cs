using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// One physical-tag candidate — a concrete source element paired with a configured tag
/// binding, anchored to the existing host (pipe segment / equipment cluster / …) that
/// will host the tag geometry on the plan. Replaces the synthetic <c>PhysicalSourceElement</c>
/// shape: the source identity is the REAL element (with its real
/// <see cref="ElementKey"/>, real <see cref="InstanceName"/>, real host family/type),
/// sourced by joining the tag-rule lookup keys against the existing host index. No
/// synthetic elements appear in any chamber, deck, or plan-pipe collection because this
/// record carries no geometry of its own — it is purely the matching handle / decision
/// payload that the placement engine reads.
///
/// <para>
/// <see cref="TagBinding"/>'s <c>PhysicalKind</c> drives the downstream physical-tag
/// behaviour (orientation, family selection, label vocabulary). The element source
/// (<see cref="ElementGroup"/> + host family/type + instance) decides WHICH placed
/// geometry the tag attaches to. Pipe-side runtime tags ride on existing
/// <c>PlanSegment</c>s; equipment-side runtime tags ride on existing cluster runtime
/// elements — neither requires a per-tag placed marker.
/// </para>
/// </summary>
/// <param name="ElementId">Concrete source <see cref="ElementKey"/> that resolved the lookup keys (delegated to <see cref="IPhysicalTagCandidateLookupService"/>).</param>
/// <param name="ElementGroup">Canonical <see cref="ElementGroup"/> of the source element.</param>
/// <param name="InstanceName">Source element instance name (may be null for type-only matches).</param>
/// <param name="HostFamilyName">RVT-side family name — used by pipe-side host-direction lookups.</param>
/// <param name="HostTypeName">RVT-side type name.</param>
/// <param name="TagBinding">Configured tag binding (matched by family/type label key); its <c>PhysicalKind</c> selects the tag's plan-drawing semantics.</param>
/// <param name="TriggeredContentTypes">Atomic content types that fired the binding's parent rule. Carried for runtime tag labels that need to surface the trigger reason.</param>
/// <param name="PlacementContentType">THE atomic content type this tag rides on as its physical host — the dominance-winning <see cref="ContentType"/> at the source element (derived via <see cref="PhysicalTagCandidateSelector"/>). This is what pairs the tag to a specific plan host: a pipe source element can trigger several content types (Pipe, Fitting, Duct, Electrical, Plumbing via guid fan-out — see <c>RuleEvaluationEngine.CollectGuidMatchedElements</c>), but the tag records only the one that physically carries it (the pipe body, via <c>plan.FindHostByAtomicContent(ContentType.Pipe, instanceName)</c>). The rest stay in <see cref="TriggeredContentTypes"/> for diagnostics/provenance and no longer leak into the placed tag's runtime label.</param>
/// <param name="EmittingRuleNames">Names of every rule that emitted an <see cref="AtomicContentRequirement"/> matching this element + binding pair. Diagnostics-only.</param>
public sealed record PhysicalTagCandidate(
    ElementKey ElementId,
    ElementGroup ElementGroup,
    string InstanceName,
    string HostFamilyName,
    string HostTypeName,
    PhysicalTagBinding TagBinding,
    IReadOnlySet<ContentType> TriggeredContentTypes,
    ContentType PlacementContentType,
    IReadOnlySet<string> EmittingRuleNames)
{
    /// <summary>
    /// Materializer-assigned occurrence discriminator. <c>null</c> for source candidates
    /// read straight off the lookup (one occurrence per element → one <see cref="Id"/> per
    /// candidate). Populated downstream of the lookup for runtime-derived candidates that
    /// share the same logical source element but arose from different logical occurrences
    /// — e.g. one equipment cluster carrying multiple <see cref="StampingMode"/>
    /// occurrences, where each occurrence becomes its own <see cref="PhysicalTagCandidate"/>
    /// with a materializer-supplied occurrence key (typically the per-axis-end
    /// <c>Connector</c> id) appended to its <see cref="Id"/>. Without this distinction two
    /// collinear B2 stamps would collapse into one physical tag through the placement
    /// engine's <c>ConcurrentDictionary&lt;Id,…&gt;</c> insert (one binary tag per cluster
    /// regardless of how many occurrences emitted runtime output).
    /// </summary>
    public string? OccurrenceKey { get; set; }

    /// <summary>
    /// Materializer-assigned statement discriminator (sibling of <see cref="OccurrenceKey"/>).
    /// Populated only for runtime-derived candidates whose physical tag is gated on a
    /// SPECIFIC behavior statement matched on the cluster's RVT-side dims (e.g. pumps:
    /// the cluster's <c>Flow</c> and <c>Pressure</c> Active-Value-Source items select which
    /// tag-rule statement's <c>(Flow-val, Flow-spec, Pressure-val, Pressure-spec)</c> tuple
    /// fires at join time). The basic-runtime-from-statements materializer copies the
    /// matched statement's <see cref="TagBehaviorStatement.StatementKey"/> here, so
    /// candidates whose stamped values pick DIFFERENT tag-rule statements stay distinct
    /// records. It does not take part in <see cref="Id"/>.
    /// Null for behavior-less source candidates (batch tanks, dampers) where the lookup
    /// is a pure family/type binding without per-statement gating.
    /// </summary>
    public string? StatementKey { get; set; }

    /// <summary>
    /// Materializer-assigned host-favorability rank, lower = better plan host. Populated
    /// once at the materializer's pipe-branch resolution step
    /// (<c>PhysicalTagCandidateMaterializer.ResolveElementsWithDictionaries</c>): for
    /// <see cref="PhysicalKind.InlineBinary"/> candidates riding a pipe directive, the
    /// rank equals that directive's <see cref="BehaviorDirective.Rank"/>
    /// (size-matched = 0, size-filter = 1, unrestricted = 2, etc. — the same enum the
    /// topology resolution uses to prefer a size-matched branch over a fallback).
    /// Candidates that are never ranked keep the default of 0. Read by
    /// <see cref="PhysicalTagHostEligibility.Evaluate"/>'s
    /// <c>CandidateIsMoreFavorable</c> tie-break: when two V1 hosts of differing physical
    /// content collapse on rank 2 of the axis-direction gate, the candidate riding the
    /// site's most-favorable directive (lowest concrete rank) wins and the support is
    /// skipped — preventing the AHU inlet-supply vent B1 from reporting "Intake" via the
    /// exhaust segment when its tag rule's matched directive was the size-matched one
    /// against the supply segment.
    /// </summary>
    public int HostRank { get; set; }

    /// <summary>
    /// Diagnostic reasons inherited from tag-rule statements consumed by the materializer's
    /// runtime pass for this candidate (e.g. <c>"basic-runtime-from-statements"</c>,
    /// <c>"tag-rule-mapping"</c>).
    /// Empty for source candidates. Diagnostics-only — never participates in
    /// <see cref="Id"/> and never alters downstream placement decisions.
    /// </summary>
    public IReadOnlyList<string> EmissionReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stable identity from source <see cref="ElementKey"/>, binding's
    /// <see cref="PhysicalTagBinding.Id"/> and optional <see cref="OccurrenceKey"/> — one
    /// logical tag per source element × binding × occurrence. The optional suffix exists so
    /// per-axis-end emission units already modelled as separate <see cref="PhysicalTagCandidate"/>
    /// instances downstream of materialization (e.g. equipment runtime tags, where each
    /// axis-end Connector occurrence yields its own candidate) do not collapse into a
    /// single placement-engine entry through the dictionary's keying step.
    /// Source candidates read off the raw lookup leave <see cref="OccurrenceKey"/> <c>null</c>
    /// and keep the original <c>{ElementKey}_{BindingId}</c> shape.
    /// </summary>
    public string Id => OccurrenceKey is null
        ? $"{ElementId}_{TagBinding.Id.Value}"
        : $"{ElementId}_{TagBinding.Id.Value}_{OccurrenceKey}";
}
