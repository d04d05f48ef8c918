/*
 * Builds tag requirements for flex ducts by pairing every flex duct with every rule of its group.
 * Unlike the shared flat evaluator, each pair is checked against TriggerEmissionPolicy first, then
 * the tag mapping, then the rule's instance filter, and only non-null rule results are kept.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class FlexDuctGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.FlexDuct;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        var result = new List<AtomicContentRequirement>();
        if (model.FlexDucts.Count == 0 || groupRules.Count == 0)
            return result;

        // The mapping check sits inside the rule loop, so it runs once per rule for the same
        // element, though its answer depends only on the element and config.
        foreach (var element in model.FlexDucts)
        {
            foreach (var rule in groupRules)
            {
                if (!TriggerEmissionPolicy.Evaluate(element, rule.EmittedContentType, config).CanEmit)
                    continue;

                // Flex duct eligibility for generic-annotation emission
                // requires a valid tag mapping in addition to the row's enable flag.
                if (!HasTagMapping(element, config))
                    continue;

                // A null TargetInstances admits every flex duct.
                if (rule.TargetInstances is not null
                    && !rule.TargetInstances.Contains(element.InstanceName))
                    continue;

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
            return false;

        return MappingIndexLookup.HasElementMapping(
            config.MappingIndex, element.Group, element.FamilyName, element.TypeName);
    }
}
