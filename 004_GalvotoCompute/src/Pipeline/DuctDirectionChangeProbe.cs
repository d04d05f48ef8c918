/*
 * Finds the ducts where the tag planner sees a change of direction. It builds a planner input in
 * which every duct may take only Size content and the rules profile enables nothing but the turn
 * setting. It runs `DuctTagEmissionPlanner` once. It then splits the planned emissions by reason
 * into the `After` and `Before` sets of `DuctDirectionChanges`.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline.Evaluators;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Runs the tag planner with a hypothetical tag policy to expose direction-change candidates.
/// </summary>
public static class DuctDirectionChangeProbe
{
    /// <summary>
    /// Both slots are `Off`. This one rule is reused for the elevation rule and for the last two
    /// slots of the profile.
    /// </summary>
    private static readonly DuctContentTagRule NoTags = new(DuctChangeTags.Off, DuctChangeTags.Off);

    /// <summary>
    /// Differs from an all-off profile only in the first content rule's second slot,
    /// `BeforeAndAfter`. The elevation rule's two flags are false.
    /// </summary>
    private static readonly DuctTagRulesProfile TurnsOnly = DuctTagRulesProfile.Create(
        "Direction change probe",
        new DuctContentTagRule(DuctChangeTags.Off, DuctChangeTags.BeforeAndAfter),
        new DuctElevationTagRule(NoTags, false, false),
        NoTags,
        NoTags);

    public static DuctDirectionChanges Find(
        IReadOnlyList<NormalizedDuct> ducts,
        PipelineRunContext context)
    {
        Guard.ThrowIfNull(ducts);
        Guard.ThrowIfNull(context);

        // These three objects are built once and shared by every duct's eligibility record.
        var sizeOnly = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Size });
        var settings = new Dictionary<ContentType, ResolvedDuctTagContentSettings>
        {
            [ContentType.Size] = new() { Frequency = 0 },
        };
        var sameTag = new Dictionary<ContentType, IReadOnlySet<ContentType>>
        {
            [ContentType.Size] = sizeOnly,
        };

        // `ToDictionary` throws on two ducts with the same `ElementId`. With an empty score table,
        // every duct reports placement geometry and an empty pixel area of 0.
        DuctTagEmissionInput input = new()
        {
            DuctsByElementId = ducts.ToDictionary(duct => duct.ElementId),
            OrderedRuns = DuctGroupEvaluator.BuildOrderedRuns(ducts),
            EligibilityByElementId = ducts.ToDictionary(
                duct => duct.ElementId,
                duct => new DuctTagContentEligibility
                {
                    ElementId = duct.ElementId,
                    EnabledContentTypes = sizeOnly,
                    SettingsByContentType = settings,
                    SameTagContentByContentType = sameTag,
                }),
            HostSpaceScorer = new DictionaryDuctHostSpaceScorer(new Dictionary<ElementKey, double>()),
            RunContext = context,
            TagRules = TurnsOnly,
        };

        IReadOnlyList<PlannedDuctTagEmission> planned = new DuctTagEmissionPlanner().Plan(input).PlannedEmissions;
        // Reason `DirectionChanged` fills `After`, and `BeforeDirectionChange` fills `Before`.
        return new DuctDirectionChanges(
            ElementsWith(planned, DuctTagEmissionReason.DirectionChanged),
            ElementsWith(planned, DuctTagEmissionReason.BeforeDirectionChange));
    }

    private static IReadOnlySet<ElementKey> ElementsWith(
        IReadOnlyList<PlannedDuctTagEmission> planned,
        DuctTagEmissionReason reason)
    {
        // A duct whose emissions carry both reasons appears in both sets. Duplicate ids collapse,
        // and no match gives an empty set.
        return ReadOnlySetHelper.Create(planned
            .Where(emission => emission.Reasons.Contains(reason))
            .Select(emission => emission.ElementId)
            .ToHashSet());
    }
}
