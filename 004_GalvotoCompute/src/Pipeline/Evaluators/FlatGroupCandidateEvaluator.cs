using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

/// <summary>
/// Shared loop for the simple groups. Unlike the fitting and flex duct evaluators, it does not
/// consult TriggerEmissionPolicy, so rule.Evaluate alone decides.
/// </summary>
internal static class FlatGroupCandidateEvaluator
{
    public static IReadOnlyList<AtomicContentRequirement> Evaluate<TElement>(
        IReadOnlyList<TElement> elements,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
        where TElement : NormalizedElement
    {
        var result = new List<AtomicContentRequirement>();

        foreach (var element in elements)
        {
            // Tag emission candidates are limited to elements that have
            // a valid, existing generic-annotation mapping path. A missing tag
            // mapping short-circuits before any rule's enablement/format logic.
            if (!HasTagMapping(element, config))
                continue;

            // Only rules targeting this group run here — empty groups produce zero requirements.
            foreach (var rule in groupRules)
            {
                // A null TargetInstances means every instance. Otherwise, InstanceName must appear
                // in the list.
                if (rule.TargetInstances is not null
                    && !rule.TargetInstances.Contains(element.InstanceName))
                    continue;

                // A null requirement means the rule yields nothing for this element. Output is
                // grouped by element, in rule order within each element.
                var requirement = rule.Evaluate(element, config, context);
                if (requirement is not null)
                    result.Add(requirement);
            }
        }

        return result;
    }

    private static bool HasTagMapping(NormalizedElement element, RuntimeGalvotoSettings config)
    {
        if (config.MappingIndex is null)
            return false; // no mapping index in config — safe default

        return MappingIndexLookup.HasElementMapping(
            config.MappingIndex, element.Group, element.FamilyName, element.TypeName);
    }
}
