/*
 * Passes the model's pipes with their group's rules to the shared flat evaluator, keeping each
 * non-null requirement for mapped pipes.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class PipeGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.Pipe;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // Empty pipes or rules short-circuit to an empty list.
        if (model.Pipes.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.Pipes, groupRules, config, context);
    }
}
