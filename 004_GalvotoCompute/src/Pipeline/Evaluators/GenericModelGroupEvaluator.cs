/*
 * Sends the model's generic models with their group's rules to the shared flat evaluator, which
 * skips unmapped elements and keeps each non-null rule result.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class GenericModelGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.GenericModel;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // With no elements or no rules, an empty list is returned.
        if (model.GenericModels.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.GenericModels, groupRules, config, context);
    }
}
