/*
 * Dispatches active rules to one evaluator per element group and concatenates their requirements.
 * Groups come from the rules themselves plus every evaluator that can run without rules, and are
 * processed in ascending enum order so the output order doesn't depend on rule order.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline.Evaluators;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Pipeline;

public class TriggerRuleEngine
{
    private readonly IReadOnlyDictionary<ElementGroup, IGroupEvaluator> _evaluators;

    public TriggerRuleEngine(IEnumerable<IGroupEvaluator> evaluators)
    {
        // Registering two evaluators with the same TargetGroup makes ToDictionary throw.
        _evaluators = evaluators.ToDictionary(e => e.TargetGroup);
    }

    public IReadOnlyList<AtomicContentRequirement> Execute(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> activeRules,
        RuntimeGalvotoSettings config,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        var requirements = new List<AtomicContentRequirement>();
        var context = model.RunContext;

        var rulesByGroup = activeRules
            .GroupBy(r => r.TargetGroup)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ITriggerRule>)g.ToList());

        var solverGroups = _evaluators.Values
            .Where(evaluator => evaluator.CanEvaluateWithoutRules)
            .Select(evaluator => evaluator.TargetGroup);

        var groupsToEvaluate = rulesByGroup.Keys
            .Concat(solverGroups)
            .Distinct()
            .OrderBy(group => group)
            .ToArray();

        foreach (var group in groupsToEvaluate)
        {
            // Groups reached only through CanEvaluateWithoutRules get an empty rule list, so ducts
            // with no active duct rules still reach the duct evaluator.
            var rules = rulesByGroup.TryGetValue(group, out var groupRules)
                ? groupRules
                : Array.Empty<ITriggerRule>();

            // Rules whose group has no registered evaluator are skipped without error.
            if (_evaluators.TryGetValue(group, out var evaluator))
            {
                var result = evaluator.Evaluate(model, rules, config, context, ductHostSpaceScorer);
                requirements.AddRange(result);
            }
        }

        return requirements;
    }

}
