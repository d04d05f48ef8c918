/*
 * Holds per-element tag-content settings and the assembled input for the emission planner.
 * `DuctTagContentEligibility` ties one element to its enabled content types, their settings and
 * their same-tag equivalents. `DuctTagEmissionInput` bundles ducts, ordered runs, eligibility, a
 * host-space scorer, run context and rules. `DictionaryDuctHostSpaceScorer` answers scorer queries
 * from caller-supplied tables.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Topology;

namespace Galvoto.Compute.Pipeline;

public sealed record ResolvedDuctTagContentSettings
{
    public double? MinimumDuctLengthMm { get; init; }

    /// <summary>
    /// The only required setting; the length values may be left null.
    /// </summary>
    public required int Frequency { get; init; }

    public double? DefaultLengthToSkipMm { get; init; }
}

public sealed record DuctTagContentEligibility
{
    public required ElementKey ElementId { get; init; }

    /// <summary>Only content types that are both enabled and simulated as placeable.</summary>
    public required IReadOnlySet<ContentType> EnabledContentTypes { get; init; }

    public required IReadOnlyDictionary<ContentType, ResolvedDuctTagContentSettings> SettingsByContentType { get; init; }

    /// <summary>Accepted Revit tags that count as another tag of the same source property.</summary>
    public required IReadOnlyDictionary<ContentType, IReadOnlySet<ContentType>> SameTagContentByContentType { get; init; }
}

public sealed record DuctTagContentResolution
{
    public required IReadOnlyDictionary<ElementKey, DuctTagContentEligibility> EligibilityByElementId { get; init; }

    public required IReadOnlyList<DuctTagEmissionDiagnostic> Diagnostics { get; init; }
}

/// <summary>Caller-supplied host space scores looked up by element id.</summary>
public sealed class DictionaryDuctHostSpaceScorer : IDuctHostSpaceScorer
{
    /// <summary>
    /// Empty pixel area per element; absent keys read as 0.
    /// </summary>
    private readonly IReadOnlyDictionary<ElementKey, double> scoresByElementId;
    /// <summary>
    /// Elements reported as having no placement geometry; every other id counts as having it.
    /// </summary>
    private readonly IReadOnlySet<ElementKey> elementIdsWithoutGeometry;

    public DictionaryDuctHostSpaceScorer(
        IReadOnlyDictionary<ElementKey, double> scoresByElementId,
        IReadOnlySet<ElementKey>? elementIdsWithoutGeometry = null)
    {
        this.scoresByElementId = scoresByElementId
            ?? throw new ArgumentNullException(nameof(scoresByElementId));
        // A null argument becomes an empty set, so every element then reports placement geometry.
        this.elementIdsWithoutGeometry = elementIdsWithoutGeometry
            ?? ReadOnlySetHelper.Create(new HashSet<ElementKey>());
    }

    public bool HasPlacementGeometry(ElementKey elementId)
    {
        return !elementIdsWithoutGeometry.Contains(elementId);
    }

    public double GetEmptyPixelArea(ElementKey elementId)
    {
        // An id missing from the table scores 0, the same as an explicit 0 entry. For example, an
        // empty table gives 0 for any id.
        return scoresByElementId.TryGetValue(elementId, out double score)
            ? score
            : 0d;
    }
}

/// <summary>
/// Caller-assembled domain seam containing only data already produced by existing domain stages.
/// </summary>
public sealed record DuctTagEmissionInput
{
    /// <summary>
    /// Keyed by each duct's `ElementId`. The probe builds this with `ToDictionary`, which rejects
    /// duplicate ids.
    /// </summary>
    public required IReadOnlyDictionary<ElementKey, NormalizedDuct> DuctsByElementId { get; init; }

    public required IReadOnlyList<OrderedDuctRun> OrderedRuns { get; init; }

    public required IReadOnlyDictionary<ElementKey, DuctTagContentEligibility> EligibilityByElementId { get; init; }

    public required IDuctHostSpaceScorer HostSpaceScorer { get; init; }

    public required PipelineRunContext RunContext { get; init; }

    public required DuctTagRulesProfile TagRules { get; init; }
}
