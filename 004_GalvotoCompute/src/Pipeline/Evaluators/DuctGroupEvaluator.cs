/*
 * Plans duct tag requirements through a content resolver and an emission planner instead of
 * calling rules one by one, so it runs even when no duct rules are active. Ducts are grouped into
 * runs ordered by position, the resolver decides which ducts are eligible, and the planner
 * receives both with the host-space scorer, run context and configured duct tag rules. The
 * planner's result is traced and its atomic requirements returned.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Rules;
using Galvoto.Compute.Topology;

namespace Galvoto.Compute.Pipeline.Evaluators;

public sealed class DuctGroupEvaluator : IGroupEvaluator
{
    private readonly IEnabledDuctTagContentResolver _contentResolver;
    private readonly IDuctTagEmissionPlanner _emissionPlanner;

    /// <summary>
    /// Wires the default resolver and planner; the second constructor lets callers supply other
    /// implementations.
    /// </summary>
    public DuctGroupEvaluator()
        : this(new EnabledDuctTagContentResolver(), new DuctTagEmissionPlanner())
    {
    }

    public DuctGroupEvaluator(
        IEnabledDuctTagContentResolver contentResolver,
        IDuctTagEmissionPlanner emissionPlanner)
    {
        _contentResolver = contentResolver;
        _emissionPlanner = emissionPlanner;
    }

    public ElementGroup TargetGroup => ElementGroup.Duct;

    public bool CanEvaluateWithoutRules => true;

    public IReadOnlyList<AtomicContentRequirement> Evaluate(
        PipelineModel model,
        IReadOnlyList<ITriggerRule> groupRules,
        RuntimeGalvotoSettings config,
        PipelineRunContext context,
        IDuctHostSpaceScorer? ductHostSpaceScorer)
    {
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(groupRules);
        Guard.ThrowIfNull(config);
        Guard.ThrowIfNull(context);

        if (model.Ducts.Count == 0)
            return [];

        // The scorer is optional in the interface but required here: ducts without a scorer throw,
        // while an empty duct list returns before this check.
        if (ductHostSpaceScorer is null)
        {
            throw new InvalidOperationException(
                "DuctGroupEvaluator: missing duct host-space scorer. Build stable placement geometry and pre-existing tag blockers before evaluating duct tag emission.");
        }

        var orderedRuns = BuildOrderedRuns(model.Ducts);

        var contentResolution = _contentResolver.Resolve(model.Ducts, config);
        // ToDictionary throws if two ducts share an ElementId.
        var input = new DuctTagEmissionInput
        {
            DuctsByElementId = model.Ducts.ToDictionary(duct => duct.ElementId),
            OrderedRuns = orderedRuns,
            EligibilityByElementId = contentResolution.EligibilityByElementId,
            HostSpaceScorer = ductHostSpaceScorer,
            RunContext = context,
            TagRules = config.DuctTagRules,
        };

        var result = _emissionPlanner.Plan(input);
        DuctEmissionTrace.Emission(input, result);
        return result.AtomicRequirements;
    }

    /// <summary>
    /// Groups ducts by RunId, lists runs in ordinal RunId order and members by ascending
    /// PositionInRun. For example, run "B" ducts at positions 2 and 1 plus a run "A" duct give runs
    /// A then B, with B's members as 1, 2.
    /// </summary>
    internal static IReadOnlyList<OrderedDuctRun> BuildOrderedRuns(
        IReadOnlyList<NormalizedDuct> ducts)
    {
        var traversals = new List<OrderedDuctRun>();

        foreach (var runGroup in ducts
                     .GroupBy(duct => duct.Run.RunId)
                     .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            // A repeated position would make member order ambiguous, so the run throws, listing
            // every repeated position ascending.
            var duplicate = runGroup
                .GroupBy(duct => duct.Run.PositionInRun)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .OrderBy(position => position)
                .ToArray();

            if (duplicate.Length > 0)
                throw new InvalidOperationException(
                    $"Duct run '{runGroup.Key}' has duplicate ordered positions: {string.Join(", ", duplicate)}.");

            traversals.Add(new OrderedDuctRun
            {
                ComponentId = runGroup.Key,
                Members = runGroup
                    .OrderBy(duct => duct.Run.PositionInRun)
                    .Select(duct => new OrderedDuctRunMember
                    {
                        ElementId = duct.ElementId,
                        PositionInRun = duct.Run.PositionInRun,
                    })
                    .ToArray(),
            });
        }

        return traversals;
    }
}
