/*
 * Hands pipe accessories and their group's rules to the shared flat evaluator, which drops
 * unmapped elements and collects every non-null requirement.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class PipeAccessoryGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.PipeAccessory;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // Returns empty when either the accessories or the rules are empty.
        if (model.PipeAccessories.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.PipeAccessories, groupRules, config, context);
    }
}
