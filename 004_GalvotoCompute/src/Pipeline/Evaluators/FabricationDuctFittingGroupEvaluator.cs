/*
 * Builds tag requirements for fabrication duct fittings taken from the model's shared DuctFittings
 * list by their Group. For each fitting with a tag mapping, every rule is tried in list order; a
 * rule contributes when its instance filter is null or names the fitting, TriggerEmissionPolicy
 * allows its emitted content type, and its Evaluate call returns non-null.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public sealed class FabricationDuctFittingGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.FabricationDuctFitting;
    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // No fittings or no rules returns an empty array before any filtering.
        if (model.DuctFittings.Count == 0 || groupRules.Count == 0)
            return Array.Empty<AtomicContentRequirement>();

        var fittings = model.DuctFittings
            .Where(f => f.Group == ElementGroup.FabricationDuctFitting)
            .ToList();
        if (fittings.Count == 0)
            return Array.Empty<AtomicContentRequirement>();

        var result = new List<AtomicContentRequirement>();

        // Requirements are appended fitting by fitting, then rule by rule, so output order follows
        // the model's fitting order and the rule list order.
        foreach (var element in fittings)
        {
            if (!HasTagMapping(element, config))
                continue;

            foreach (var rule in groupRules)
            {
                if (rule.TargetInstances is not null
                    && !rule.TargetInstances.Contains(element.InstanceName))
                    continue;

                if (!TriggerEmissionPolicy.Evaluate(element, rule.EmittedContentType, config).CanEmit)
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
        // A missing mapping index makes every fitting count as unmapped.
        if (config.MappingIndex is null)
            return false;

        return MappingIndexLookup.HasElementMapping(
            config.MappingIndex, element.Group, element.FamilyName, element.TypeName);
    }
}
