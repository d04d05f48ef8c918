using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Emz;

/// <summary>
/// The emitter-ready EMZ session plus the layout facts the elbow-fitting,
/// overlap-correction and leader stages need (graphics are added afterwards by
/// the pipeline, which owns symbol registration). Not a <c>PipelineResult</c> —
/// the EMZ sessions reuse the schema-v2 emitter but stay out of pipeline I/O
/// (tracker stages 7.3-7.6).
/// </summary>
public sealed record EmzSceneBuildResult(
    EmzScenePayload Payload,
    IReadOnlyDictionary<string, EmzSiteBinding> SiteBindings,
    /// <summary>Candidates whose tag-symbol size card was not measured; they keep the fallback pitch.</summary>
    IReadOnlyList<PhysicalTagCandidate> UnmeasuredCandidates,
    /// <summary>EMZ placements excluded as unsupported mixed-category dependent tags.</summary>
    IReadOnlyList<PhysicalTagCandidate> UnsupportedHostCandidates);
