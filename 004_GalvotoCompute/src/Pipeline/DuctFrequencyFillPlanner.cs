/*
 * Plans extra "frequency fill" tag emissions for duct runs on top of the required emissions that
 * survived earlier filtering, and reports targets it could not serve. Candidate hosts and required
 * emissions are both bucketed by run and tag-content key, and each bucket's frequency picks a
 * strategy: zero means one tag per run, one means every free position, and larger values space
 * tags across the run. A per-bucket set of used positions is shared with the helpers so that no
 * position is filled twice.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Topology;

namespace Galvoto.Compute.Pipeline;

internal sealed class DuctFrequencyFillPlanner : IDuctFrequencyFillPlanner
{
    /// <summary>
    /// Runs the same planning but discards the diagnostics.
    /// </summary>
    public IReadOnlyList<PlannedDuctTagEmission> PlanFill(DuctTagEmissionInput input, IReadOnlyList<PlannedDuctTagEmission> survivingRequiredEmissions, IReadOnlyList<DuctContentRunEntry> validFillHosts) =>
        PlanFillWithDiagnostics(input, survivingRequiredEmissions, validFillHosts).FillEmissions;

    public DuctFrequencyFillResult PlanFillWithDiagnostics(DuctTagEmissionInput input, IReadOnlyList<PlannedDuctTagEmission> survivingRequiredEmissions, IReadOnlyList<DuctContentRunEntry> validFillHosts)
    {
        Guard.ThrowIfNull(input);
        Guard.ThrowIfNull(survivingRequiredEmissions);
        Guard.ThrowIfNull(validFillHosts);
        var fills = new List<PlannedDuctTagEmission>();
        var diagnostics = new List<DuctTagEmissionDiagnostic>();
        // Entries at one position collapse onto the element with the smallest ElementId, keeping
        // all of its entries so one TagHost can carry several content types. Each bucket is sorted
        // by position.
        var validHostGroups = validFillHosts
            .GroupBy(host => (host.RunId, Tag: TagContentKey(input, host.ElementId, host.ContentType)))
            .ToDictionary(group => group.Key, group => group
                .GroupBy(host => host.PositionInRun)
                .Select(position =>
                {
                    var elementId = position.Min(host => host.ElementId);
                    return new TagHost(position.Where(host => host.ElementId == elementId).ToList());
                })
                .OrderBy(host => host.PositionInRun)
                .ToList());

        // Required emissions use the same key so each bucket can find the positions already
        // tagged.
        var requiredByRunAndTag = survivingRequiredEmissions
            .GroupBy(emission => (emission.RunId, Tag: TagContentKey(input, emission.ElementId, emission.ContentType)))
            .ToDictionary(group => group.Key, group => group.ToList());

        // Ordinal ordering by run, then tag, keeps the order of fills and diagnostics stable.
        foreach (var (key, hosts) in validHostGroups.OrderBy(pair => pair.Key.RunId, StringComparer.Ordinal).ThenBy(pair => pair.Key.Tag, StringComparer.Ordinal))
        {
            if (hosts.Count == 0)
                continue;
            var frequency = ResolveFrequency(input, hosts);
            requiredByRunAndTag.TryGetValue(key, out var required);
            required ??= [];
            // A required emission whose element is not drawn does not mark its position as used.
            var selectedPositions = required.Where(emission => DuctTagEmissionPolicy.IsDrawn(input, emission.ElementId)).Select(emission => emission.PositionInRun).ToHashSet();
            switch (frequency)
            {
                case 0:
                    // A drawn required tag already satisfies the once-per-run rule.
                    if (selectedPositions.Count > 0)
                        break;
                    var oncePerRun = ChooseOncePerRunHost(input, hosts);
                    if (oncePerRun == null)
                    {
                        diagnostics.Add(new()
                        {
                            Code = "NoDrawnOncePerRunHost",
                            Message = $"No duct in the run is drawn in this view, so there is nowhere to place the once-per-run {key.Tag} tag.",
                            RunId = key.RunId,
                            ContentType = hosts[0].Entries[0].ContentType
                        });
                        break;
                    }
                    fills.AddRange(CreateFills(oncePerRun, DuctTagEmissionReason.OncePerRunFill));
                    selectedPositions.Add(oncePerRun.PositionInRun);
                    break;
                case 1:
                    foreach (var host in hosts.Where(host => !selectedPositions.Contains(host.PositionInRun)))
                    {
                        fills.AddRange(CreateFills(host, DuctTagEmissionReason.FrequencyFill));
                        selectedPositions.Add(host.PositionInRun);
                    }
                    break;
                default:
                    // The span comes from all run members, not just hosts, so end gaps reach the
                    // run's first and last positions.
                    var run = input.OrderedRuns.SingleOrDefault(run => run.ComponentId == key.RunId) ?? throw new InvalidOperationException($"Ordered run '{key.RunId}' was not found.");
                    var minI = run.Members.Min(member => member.PositionInRun);
                    var maxI = run.Members.Max(member => member.PositionInRun);
                    var anchors = selectedPositions.OrderBy(position => position).ToList();
                    if (anchors.Count == 0)
                    {
                        // With no anchor, a seed is sought at minI or minI + 1. If neither is a
                        // drawn, free host, this bucket gets no fills and no diagnostic.
                        var seedHost = ChooseTargetHost(input, hosts, selectedPositions, minI, maxI, minI);
                        if (seedHost != null)
                        {
                            fills.AddRange(CreateFills(seedHost, DuctTagEmissionReason.FrequencyFill));
                            selectedPositions.Add(seedHost.PositionInRun);
                            anchors.Add(seedHost.PositionInRun);
                            anchors.Sort();
                        }
                    }
                    if (anchors.Count > 0)
                    {
                        // The gaps run from the run start to the first anchor, between consecutive
                        // anchors, and from the last anchor to the run end. New fills join
                        // selectedPositions, so later gaps cannot reuse them.
                        AddGapFills(input, key.Tag, hosts, frequency, minI, anchors[0], selectedPositions, fills, diagnostics);
                        for (var i = 0; i < anchors.Count - 1; i++)
                            AddGapFills(input, key.Tag, hosts, frequency, anchors[i], anchors[i + 1], selectedPositions, fills, diagnostics);
                        AddGapFills(input, key.Tag, hosts, frequency, anchors[^1], maxI, selectedPositions, fills, diagnostics);
                    }
                    break;
            }
        }
        return new() { FillEmissions = fills, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Same-tag content names are sorted and joined with "+", so contents B and A give "A+B" and
    /// share one bucket.
    /// </summary>
    private static string TagContentKey(DuctTagEmissionInput input, ElementKey elementId, ContentType contentType) =>
        string.Join("+", DuctTagEmissionPolicy.GetEligibility(input, elementId).SameTagContentByContentType[contentType].Select(sameTagContent => sameTagContent.ToString()).OrderBy(name => name, StringComparer.Ordinal));

    /// <summary>
    /// Each content type takes its largest configured frequency, and the bucket uses the smallest
    /// of these, with zero ranked last. For example, maxima 0, 5 and 3 give 3; only an all-zero
    /// bucket resolves to 0.
    /// </summary>
    private static int ResolveFrequency(DuctTagEmissionInput input, IReadOnlyList<TagHost> hosts) =>
        hosts
            .SelectMany(host => host.Entries)
            .GroupBy(entry => entry.ContentType)
            .Select(content => content.Max(entry => DuctTagEmissionPolicy.GetSettings(DuctTagEmissionPolicy.GetEligibility(input, entry.ElementId), entry.ContentType).Frequency))
            .OrderBy(frequency => frequency == 0 ? int.MaxValue : frequency)
            .First();

    /// <summary>
    /// Only the first two drawn hosts in position order compete. More entries wins, then larger
    /// empty area, then lower position and ElementId.
    /// </summary>
    private static TagHost? ChooseOncePerRunHost(DuctTagEmissionInput input, IReadOnlyList<TagHost> hosts) =>
        hosts.Where(host => DuctTagEmissionPolicy.IsDrawn(input, host.ElementId))
            .Take(2)
            .OrderByDescending(host => host.Entries.Count)
            .ThenByDescending(host => DuctTagEmissionPolicy.EmptyArea(input, host.ElementId))
            .ThenBy(host => host.PositionInRun)
            .ThenBy(host => host.ElementId)
            .FirstOrDefault();

    /// <summary>
    /// Adds evenly spaced fills between two positions when their distance exceeds the frequency,
    /// logging each target that has no usable host.
    /// </summary>
    private static void AddGapFills(DuctTagEmissionInput input, string tag, IReadOnlyList<TagHost> hosts, int frequency, int leftPosition, int rightPosition, HashSet<int> selectedPositions, List<PlannedDuctTagEmission> fills, List<DuctTagEmissionDiagnostic> diagnostics)
    {
        var gap = Math.Abs(rightPosition - leftPosition);
        if (gap <= frequency)
            return;
        // For example, positions 0 and 10 with frequency 3 give segments ceil(10 / 3) = 4 and
        // targets round(2.5) = 3, 5 and round(7.5) = 8, with midpoints rounding away from zero.
        var segments = (int)Math.Ceiling((double)gap / frequency);
        var divider = Math.Max(0, segments - 1);
        for (var index = 1; index <= divider; index++)
        {
            var target = leftPosition + (int)Math.Round(gap * index / (double)segments, MidpointRounding.AwayFromZero);
            var host = ChooseTargetHost(input, hosts, selectedPositions, leftPosition, rightPosition, target);
            if (host == null)
            {
                diagnostics.Add(new()
                {
                    Code = "NoUnusedFrequencyFillHost",
                    Message = $"No unused valid host was available near target position {target} for {tag} frequency fill.",
                    RunId = hosts[0].RunId,
                    ContentType = hosts[0].Entries[0].ContentType
                });
                // A missed target does not shift the remaining targets.
                continue;
            }
            fills.AddRange(CreateFills(host, DuctTagEmissionReason.FrequencyFill));
            selectedPositions.Add(host.PositionInRun);
        }
    }

    /// <summary>
    /// Accepts drawn, unused hosts within the closed range and at most one position from the
    /// target. Entry count outranks distance, so a neighbour with two content types beats an exact
    /// match with one.
    /// </summary>
    private static TagHost? ChooseTargetHost(DuctTagEmissionInput input, IReadOnlyList<TagHost> hosts, HashSet<int> selectedPositions, int leftPosition, int rightPosition, int targetPosition)
    {
        var min = Math.Min(leftPosition, rightPosition);
        var max = Math.Max(leftPosition, rightPosition);
        return hosts
            .Where(host => DuctTagEmissionPolicy.IsDrawn(input, host.ElementId))
            .Where(host => !selectedPositions.Contains(host.PositionInRun))
            .Where(host => host.PositionInRun >= min && host.PositionInRun <= max)
            .Where(host => Math.Abs(host.PositionInRun - targetPosition) <= 1)
            .OrderByDescending(host => host.Entries.Count)
            .ThenByDescending(host => DuctTagEmissionPolicy.EmptyArea(input, host.ElementId))
            .ThenBy(host => Math.Abs(host.PositionInRun - targetPosition))
            .ThenBy(host => host.PositionInRun)
            .ThenBy(host => host.ElementId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Creates one emission per entry, so a multi-content host yields several fills at one
    /// position.
    /// </summary>
    private static IEnumerable<PlannedDuctTagEmission> CreateFills(TagHost host, DuctTagEmissionReason reason) => host.Entries.Select(entry => CreateFill(entry, reason));
    /// <summary>
    /// Kind is always FrequencyFill; only Reasons records whether this was a once-per-run fill or a
    /// frequency fill.
    /// </summary>
    private static PlannedDuctTagEmission CreateFill(DuctContentRunEntry entry, DuctTagEmissionReason reason) => new()
    {
        RunId = entry.RunId,
        ElementId = entry.ElementId,
        PositionInRun = entry.PositionInRun,
        ContentType = entry.ContentType,
        Kind = DuctTagEmissionKind.FrequencyFill,
        Reasons = ReadOnlySetHelper.Create(new HashSet<DuctTagEmissionReason> { reason })
    };

    /// <summary>
    /// Every construction passes a non-empty list sharing one run, element and position, so each
    /// property reads the first entry.
    /// </summary>
    private sealed record TagHost(IReadOnlyList<DuctContentRunEntry> Entries)
    {
        public string RunId => Entries[0].RunId;
        public ElementKey ElementId => Entries[0].ElementId;
        public int PositionInRun => Entries[0].PositionInRun;
    }
}
