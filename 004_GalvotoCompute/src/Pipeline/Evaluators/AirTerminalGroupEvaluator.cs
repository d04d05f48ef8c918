/*
 * Passes the model's air terminals and the rules aimed at their group to the shared flat
 * evaluator, which keeps only mapped elements and collects each non-null requirement a rule
 * returns.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class AirTerminalGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.AirTerminal;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // No terminals or no rules yields an empty list.
        if (model.AirTerminals.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.AirTerminals, groupRules, config, context);
    }
}
