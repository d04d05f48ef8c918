/*
 * Moves required tags placed for a value at the start or end of a run onto a better host duct near
 * that end. Each emission looks up its logical run by run id and content type, keeps only drawn
 * entries, and narrows them to the first or last two. Candidates must have a value equal to the
 * original duct's value. Ducts that already carry a fixed tag for the same run and content come
 * first, then larger empty area, then lower position, then element id. The output has the same
 * count and order as the input, and emissions without a start or end reason pass through
 * unchanged.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

internal sealed class DuctSoftRequiredHostResolver : IDuctSoftRequiredHostResolver
{
    public IReadOnlyList<PlannedDuctTagEmission> Resolve(
        DuctTagEmissionInput input,
        IReadOnlyList<PlannedDuctTagEmission> requiredEmissions,
        IReadOnlyList<DuctContentRun> contentRuns)
    {
        Guard.ThrowIfNull(input);
        Guard.ThrowIfNull(requiredEmissions);
        Guard.ThrowIfNull(contentRuns);

        // Precondition: ToDictionary throws on duplicate (RunId, ContentType) pairs, and the
        // indexer below throws if an emission's run is absent.
        var runsById = contentRuns.ToDictionary(run => (run.RunId, run.ContentType));
        var resolved = new List<PlannedDuctTagEmission>(requiredEmissions.Count);
        // Fixed tags are emissions with neither a start nor an end reason; they never move, and
        // they are used only to rank hosts.
        var fixedTags = requiredEmissions.Where(emission => !IsMovable(emission))
            .Select(emission => (emission.RunId, emission.ContentType, emission.ElementId))
            .ToHashSet();

        foreach (var emission in requiredEmissions)
        {
            var drawnEntries = runsById[(emission.RunId, emission.ContentType)].Entries
                .Where(entry => DuctTagEmissionPolicy.IsDrawn(input, entry.ElementId))
                .ToList();
            // For example, with drawn entries at positions 1, 2, 3 and 4, the start window is {1,
            // 2} and the end window is {3, 4}; an empty window yields no host and keeps the
            // emission.
            var movableWindow = MovableWindow(emission, drawnEntries);
            if (movableWindow is null)
            {
                resolved.Add(emission);
                continue;
            }

            var eventDuct = DuctTagEmissionPolicy.GetDuct(input, emission.ElementId);
            // The original duct can itself win if it is drawn and in the window; requiring equal
            // values means moving the tag never changes the value it shows.
            var host = movableWindow
                .Where(entry => entry.HasValue && DuctTagEmissionPolicy.ContentValuesEqual(eventDuct, DuctTagEmissionPolicy.GetDuct(input, entry.ElementId), emission.ContentType))
                .OrderByDescending(entry => fixedTags.Contains((entry.RunId, entry.ContentType, entry.ElementId)))
                .ThenByDescending(entry => DuctTagEmissionPolicy.EmptyArea(input, entry.ElementId))
                .ThenBy(entry => entry.PositionInRun)
                .ThenBy(entry => entry.ElementId)
                .FirstOrDefault();
            // The record copy changes only ElementId and PositionInRun, so reasons and the other
            // fields carry over to the new host.
            resolved.Add(host is null
                ? emission
                : emission with { ElementId = host.ElementId, PositionInRun = host.PositionInRun });
        }

        return resolved;
    }

    private static bool IsMovable(PlannedDuctTagEmission emission)
        => emission.Reasons.Contains(DuctTagEmissionReason.ValueAtRunStart)
           || emission.Reasons.Contains(DuctTagEmissionReason.ValueAtRunEnd);

    private static IReadOnlyList<DuctContentRunEntry>? MovableWindow(
        PlannedDuctTagEmission emission,
        IReadOnlyList<DuctContentRunEntry> drawnEntries)
    {
        // The start reason is checked first, so an emission with both reasons uses the start
        // window.
        if (emission.Reasons.Contains(DuctTagEmissionReason.ValueAtRunStart))
        {
            return drawnEntries.Take(2).ToList();
        }

        if (emission.Reasons.Contains(DuctTagEmissionReason.ValueAtRunEnd))
        {
            // Math.Max keeps the skip count at zero when fewer than two entries are drawn, so the
            // window is the whole list.
            return drawnEntries.Skip(Math.Max(0, drawnEntries.Count - 2)).ToList();
        }

        return null;
    }
}
