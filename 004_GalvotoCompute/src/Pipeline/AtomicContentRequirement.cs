using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// One atomic-content requirement emitted by the rule evaluator, BEFORE any decision is
/// made about which host (pipe segment, equipment cluster, etc.) represents it on the
/// plan. Replaces the legacy synthetic-PSD model — every pipe directive maps to one of
/// these the same way every equipment directive does, so the downstream logic only deals
/// with one canonical atomic-content shape.
/// </summary>
/// <param name="ElementId">Concrete source element that produced the requirement.</param>
/// <param name="ElementGroup">Element group of the source element (Pipes / MechanicalEquipmentClusters / …).</param>
/// <param name="InstanceName">Source instance name (may be null for type-only matches).</param>
/// <param name="HostFamilyName">RVT-side family name.</param>
/// <param name="HostTypeName">RVT-side type name.</param>
/// <param name="ContentType">Atomic content kind the source rule emits — Pipe / Equipment / Fitting / Duct / Electrical / Plumbing.</param>
/// <param name="EmittingRuleName">Rule that produced the requirement (for traceability).</param>
public sealed record AtomicContentRequirement(
    ElementKey ElementId,
    ElementGroup ElementGroup,
    string InstanceName,
    string HostFamilyName,
    string HostTypeName,
    ContentType ContentType,
    string EmittingRuleName)
{
    /// <summary>Diagnostic reason from the directive (e.g. "tag-rule-mapping", "rank-3-fallback").</summary>
    public string EmissionReason { get; init; }
}
