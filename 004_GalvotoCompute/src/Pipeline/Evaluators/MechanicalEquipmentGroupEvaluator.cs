/*
 * Runs the mechanical equipment group through the shared flat evaluator, which pairs each mapped
 * element with each rule whose instance filter admits it.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline.Evaluators;

public class MechanicalEquipmentGroupEvaluator : IGroupEvaluator
{
    public ElementGroup TargetGroup => ElementGroup.MechanicalEquipment;

    public bool CanEvaluateWithoutRules => false;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        // No equipment or no rules gives an empty result without calling the flat evaluator.
        if (model.MechanicalEquipment.Count == 0 || groupRules.Count == 0)
            return [];

        return FlatGroupCandidateEvaluator.Evaluate(model.MechanicalEquipment, groupRules, config, context);
    }
}
