/*
 * Folds content requirements into one tag candidate per element and physical tag binding. For each
 * requirement, Consolidate looks up a mapping by element group, host family and host type. It then
 * checks that mapping's enabled bindings, sorted by id, for ones that cover the requirement's
 * content type. Each matching pair feeds an accumulator keyed by element and binding id, which
 * merges the triggered content types, rule names and emission reasons. Candidates come back in the
 * order each key was first seen. A non-empty requirement list needs a loaded MappingIndex.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Default <see cref="IPhysicalTagConsolidator"/>: folds the per-content-type requirement list
/// into one <see cref="PhysicalTagCandidate"/> per (element, physical tag binding) pair. A tag
/// is placed once when <i>any</i> of its covered content types is triggered for the element, so
/// the per-requirement set collapses into a single deduplicated candidate.
/// </summary>
public sealed class PhysicalTagConsolidator : IPhysicalTagConsolidator
{
    /// <summary>
    /// Asked once per new candidate to pick which of the binding's covered content types drives
    /// placement.
    /// </summary>
    private readonly IPlacementContentTypeResolver placementContentTypeResolver;

    public PhysicalTagConsolidator(IPlacementContentTypeResolver placementContentTypeResolver)
    {
        this.placementContentTypeResolver = placementContentTypeResolver;
    }

    public IReadOnlyList<PhysicalTagCandidate> Consolidate(
        IReadOnlyList<AtomicContentRequirement> requirements,
        RuntimeGalvotoSettings config)
    {
        // The empty-requirement short-circuit deliberately precedes the MappingIndex null check:
        // there is nothing to consolidate or look up, so the no-op path stays safe even when the
        // config was constructed without the index.
        if (requirements.Count == 0)
        {
            return Array.Empty<PhysicalTagCandidate>();
        }

        if (config.MappingIndex is null)
        {
            throw new InvalidOperationException(
                "PhysicalTagConsolidator.Consolidate: MappingIndex is null. " +
                "The active tag mapping configuration must be loaded before consolidation.");
        }

        // Deduplicates by element and binding; a second requirement hitting the same pair merges
        // into the existing accumulator.
        var candidatesByKey = new Dictionary<(ElementKey ElementId, PhysicalBindingId TagBindingId), CandidateAccumulator>();
        // Holds accumulators in creation order so the output order follows the requirement order,
        // not the dictionary's enumeration.
        var orderedAccumulators = new List<CandidateAccumulator>();
        // Caches each mapping's sorted binding list, so the sort runs once per distinct mapping
        // within a call.
        var boundTagsByResolvedMappingIdentity = new Dictionary<ResolvedMapping, IReadOnlyList<PhysicalTagBinding>>();

        foreach (var requirement in requirements)
        {
            if (!TryResolveMapping(config.MappingIndex!, requirement, out var mapping))
            {
                // No mapping for this requirement's host family and type; skip it safely.
                continue;
            }

            if (!boundTagsByResolvedMappingIdentity.TryGetValue(mapping, out var boundTags))
            {
                // An ordinal sort makes the creation order deterministic, for example id "B" (code
                // 66) comes before "a" (code 97).
                boundTags = mapping.PhysicalTagBindings.Values
                    .OrderBy(binding => binding.Id.Value, StringComparer.Ordinal)
                    .ToList();
                boundTagsByResolvedMappingIdentity.Add(mapping, boundTags);
            }

            foreach (var tagBinding in boundTags)
            {
                // A disabled binding, or one that does not cover this content type, adds nothing
                // for this requirement.
                if (!tagBinding.IsEnabled || !tagBinding.CoveredContentTypes.Contains(requirement.ContentType))
                {
                    continue;
                }

                var key = (requirement.ElementId, tagBinding.Id);
                if (!candidatesByKey.TryGetValue(key, out var candidate))
                {
                    // The first requirement to reach a key supplies the element's identity fields;
                    // later requirements only add content types, rule names and reasons.
                    candidate = new CandidateAccumulator(
                        requirement,
                        tagBinding,
                        placementContentTypeResolver.ResolvePlacementContentType(tagBinding.CoveredContentTypes));
                    candidatesByKey[key] = candidate;
                    orderedAccumulators.Add(candidate);
                }

                candidate.TriggeredContentTypes.Add(requirement.ContentType);
                candidate.EmittingRuleNames.Add(requirement.EmittingRuleName);
                // A missing reason is replaced by the content type's fallback label, so every
                // contributing requirement leaves a reason.
                candidate.AddEmissionReason(requirement.EmissionReason ?? EmissionReasonLabels.Fallback(requirement.ContentType));
            }
        }

        return orderedAccumulators
            .Select(candidate => candidate.ToPhysicalTagCandidate())
            .ToList();
    }

    private static bool TryResolveMapping(
        IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping> mappingIndex,
        AtomicContentRequirement requirement,
        out ResolvedMapping mapping)
    {
        // A false result means the requirement has no mapping, and the caller skips it.
        return MappingIndexLookup.TryResolveElementMapping(
            mappingIndex,
            requirement.ElementGroup,
            requirement.HostFamilyName,
            requirement.HostTypeName,
            out mapping);
    }

    /// <summary>
    /// A mutable collector that lives for one Consolidate call, then becomes an immutable
    /// candidate.
    /// </summary>
    private sealed class CandidateAccumulator
    {
        /// <summary>
        /// A list rather than a set, so reasons keep their first-seen order while duplicates are
        /// still dropped by ordinal comparison.
        /// </summary>
        private readonly List<string> _emissionReasons = new();

        public CandidateAccumulator(AtomicContentRequirement requirement, PhysicalTagBinding tagBinding, ContentType placementContentType)
        {
            Requirement = requirement;
            TagBinding = tagBinding;
            PlacementContentType = placementContentType;
            TriggeredContentTypes = new();
            // Rule names compare ordinally; content types use the default equality of their type.
            EmittingRuleNames = new(StringComparer.Ordinal);
        }

        public AtomicContentRequirement Requirement { get; }
        public PhysicalTagBinding TagBinding { get; }
        public ContentType PlacementContentType { get; }
        public HashSet<ContentType> TriggeredContentTypes { get; }
        public HashSet<string> EmittingRuleNames { get; }

        public void AddEmissionReason(string reason)
        {
            if (!_emissionReasons.Contains(reason, StringComparer.Ordinal))
            {
                _emissionReasons.Add(reason);
            }
        }

        /// <summary>
        /// Copies the sets and the reason list, so the candidate does not share the accumulator's
        /// mutable collections.
        /// </summary>
        public PhysicalTagCandidate ToPhysicalTagCandidate() => new(
            Requirement.ElementId,
            Requirement.ElementGroup,
            Requirement.InstanceName,
            Requirement.HostFamilyName,
            Requirement.HostTypeName,
            TagBinding,
            ReadOnlySetHelper.Create<ContentType>(TriggeredContentTypes),
            PlacementContentType,
            ReadOnlySetHelper.Create<string>(EmittingRuleNames))
        {
            EmissionReasons = _emissionReasons.ToArray()
        };
    }
}
