/*
 * Builds tag requirements for plain duct fittings, which share the model's DuctFittings list with
 * fabrication fittings and are told apart by Group. Each fitting with a tag mapping is paired with
 * every rule; a pair yields a requirement only when the rule's instance filter admits the fitting,
 * TriggerEmissionPolicy allows the rule's emitted content type, and the rule returns non-null.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class DuctFittingGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.DuctFitting;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        if (model.DuctFittings.Count == 0 || groupRules.Count == 0)
            return [];

        // Fittings of group FabricationDuctFitting are left out here, so a list holding only those
        // returns empty.
        var fittings = model.DuctFittings
            .Where(fitting => fitting.Group == ElementGroup.DuctFitting)
            .ToList();
        if (fittings.Count == 0)
            return [];

        var result = new List<AtomicContentRequirement>();
        foreach (var element in fittings)
        {
            if (!HasTagMapping(element, config))
                continue;

            foreach (var rule in groupRules)
            {
                // A null TargetInstances means the rule applies to every instance name.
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
        // Without a mapping index no fitting counts as mapped, so nothing is emitted.
        if (config.MappingIndex is null)
            return false;

        return MappingIndexLookup.HasElementMapping(
            config.MappingIndex, element.Group, element.FamilyName, element.TypeName);
    }
}
