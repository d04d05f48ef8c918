/*
 * Plans the "required" tag emissions for each content run by walking its entries in order and
 * applying that content type's tag rules. A tag is planned where the content value changes, where
 * the plan direction turns, and, for elevation runs, on sloped ducts or ducts crossing the view
 * cut plane. Runs whose content type has no change rule are skipped. An entry without a value
 * breaks continuity, so comparisons start over after it. Each emission carries one reason, so an
 * entry can appear several times in the result.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

internal sealed class DuctRequiredEmissionDetector : IDuctRequiredEmissionDetector
{
    public IReadOnlyList<PlannedDuctTagEmission> Detect(
        DuctTagEmissionInput input,
        IReadOnlyList<DuctContentRun> contentRuns)
    {
        Guard.ThrowIfNull(input);
        Guard.ThrowIfNull(contentRuns);

        var emissions = new List<PlannedDuctTagEmission>();
        foreach (var run in contentRuns)
        {
            var rule = input.TagRules.ChangeRuleFor(run.ContentType);
            if (rule is null)
                continue;

            var entries = run.Entries;
            NormalizedDuct? previous = null;
            DuctContentRunEntry? previousEntry = null;
            DuctContentRunEntry? previousDirectedEntry = null;
            NormalizedDuct? previousDirected = null;
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                if (!entry.HasValue)
                {
                    previous = null;
                    previousEntry = null;
                    previousDirectedEntry = null;
                    previousDirected = null;
                    continue;
                }

                var duct = DuctTagEmissionPolicy.GetDuct(input, entry.ElementId);
                // With nothing to compare against, the first valued entry of a run, or the first
                // after a gap, always counts as a value change.
                if (previous is null || !DuctTagEmissionPolicy.ContentValuesEqual(previous, duct, run.ContentType))
                {
                    if (rule.ValueChange != DuctChangeTags.Off)
                        AddEmission(emissions, entry, ValueReasonAt(index, entries.Count));
                    // previousEntry is the entry just before this one, because it is updated on
                    // every valued entry, not the one where the old value began.
                    if (rule.ValueChange == DuctChangeTags.BeforeAndAfter && previous is not null)
                        AddEmission(emissions, previousEntry!, DuctTagEmissionReason.BeforeValueChange);
                    previous = duct;
                }

                // Entries with no plan direction are passed over here, so a turn is measured
                // between the nearest directed entries; only a valueless entry resets this
                // tracking.
                if (DuctTagEmissionPolicy.HasPlanDirection(duct))
                {
                    if (previousDirected is not null && rule.DirectionChange != DuctChangeTags.Off && DuctTagEmissionPolicy.TurnsBetween(previousDirected, duct))
                    {
                        AddEmission(emissions, entry, DuctTagEmissionReason.DirectionChanged);
                        if (rule.DirectionChange == DuctChangeTags.BeforeAndAfter)
                            AddEmission(emissions, previousDirectedEntry!, DuctTagEmissionReason.BeforeDirectionChange);
                    }

                    previousDirectedEntry = entry;
                    previousDirected = duct;
                }

                previousEntry = entry;

                if (run.ContentType != ContentType.Elevation)
                    continue;

                if (input.TagRules.Elevation.SlopedDuct && duct.Geometry.IsSloped)
                    AddEmission(emissions, entry, DuctTagEmissionReason.SlopedDuct);
                if (input.TagRules.Elevation.CutPlaneCrossing && duct.ViewGeometry.CrossesViewCutPlane)
                    AddEmission(emissions, entry, DuctTagEmissionReason.CutPlaneCrossing);
            }
        }

        return emissions;
    }

    /// <summary>
    /// For six entries, indices 0–1 give ValueAtRunStart, 2–3 give ValueChangedMidRun, and 4–5 give
    /// ValueAtRunEnd; with four or fewer entries, no index is mid-run.
    /// </summary>
    private static DuctTagEmissionReason ValueReasonAt(int index, int entryCount)
    {
        if (index < 2)
            return DuctTagEmissionReason.ValueAtRunStart;
        if (index < entryCount - 2)
            return DuctTagEmissionReason.ValueChangedMidRun;
        return DuctTagEmissionReason.ValueAtRunEnd;
    }

    /// <summary>
    /// Copies the entry's run, element, position and content type into a Required emission whose
    /// reason set holds only the given reason.
    /// </summary>
    private static void AddEmission(List<PlannedDuctTagEmission> emissions, DuctContentRunEntry entry, DuctTagEmissionReason reason)
    {
        emissions.Add(new PlannedDuctTagEmission
        {
            RunId = entry.RunId,
            ElementId = entry.ElementId,
            PositionInRun = entry.PositionInRun,
            ContentType = entry.ContentType,
            Kind = DuctTagEmissionKind.Required,
            Reasons = ReadOnlySetHelper.Create(new HashSet<DuctTagEmissionReason> { reason })
        });
    }
}
