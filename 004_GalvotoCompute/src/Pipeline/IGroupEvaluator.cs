/*
 * Each evaluator serves one element group and turns the model, that group's trigger rules and the
 * settings into atomic content requirements. The duct host space scorer may be null.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline;

public interface IGroupEvaluator
{
    ElementGroup TargetGroup { get; }

    bool CanEvaluateWithoutRules { get; }

    IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer);
}
