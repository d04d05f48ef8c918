/*
 * Evaluates pipe fittings through the shared flat evaluator: only mapped fittings are tried,
 * against each rule whose instance filter admits them.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class PipeFittingGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.PipeFitting;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // An empty fitting list or rule list returns empty.
        if (model.PipeFittings.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.PipeFittings, groupRules, config, context);
    }
}
