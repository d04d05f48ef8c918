/*
 * Evaluates duct accessories for one element group chosen at construction: the model's accessory
 * list is filtered to that group, and the remaining elements go through the shared flat evaluator
 * with the group's rules.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class DuctAccessoryGroupEvaluator : IGroupEvaluator
{
    /// <summary>
    /// The group defaults to DuctAccessory; the engine keys evaluators by TargetGroup, so each
    /// group may be registered once only.
    /// </summary>
    public DuctAccessoryGroupEvaluator(ElementGroup targetGroup = ElementGroup.DuctAccessory)
    {
        TargetGroup = targetGroup;
    }

    public ElementGroup TargetGroup { get; }

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        if (model.DuctAccessories.Count == 0 || groupRules.Count == 0)
            return [];

        var accessories = model.DuctAccessories
            .Where(accessory => accessory.Group == TargetGroup)
            .ToList();

        if (accessories.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(accessories, groupRules, config, context);
    }
}
