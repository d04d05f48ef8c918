using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Compute.Topology.PipeRuns;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Expands a consolidated pipe-tag candidate into one candidate per host the run picks.
/// <para>
/// An element that spans several stretches/runs would otherwise be tagged once and have only the
/// first run show it. The fan-out re-tags such an element for every run that targets it.
/// </para>
/// </summary>
public static class PipeCandidateStretchFanOut
{
    /// <summary>
    /// Stamps each pipe candidate with the <see cref="PhysicalTagCandidate.OccurrenceKey"/> of every
    /// host tag in <paramref name="runTags"/> that carries it.
    ///
    /// <para>
    /// Pure pass-through for non-pipe candidates. A pipe candidate that no host tag references is
    /// dropped: the run is the sole authority over which stretch carries the tag.
    /// </para>
    /// </summary>
    public static IReadOnlyList<PhysicalTagCandidate> Expand(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        IReadOnlyList<PipeRunTag> runTags)
    {
        // Every host tag the runs pick stamps its pipe with the composed occurrence key of the group
        // tag and that host stretch. A primary stamp has rank 0; alternative stamps are ranked
        // 1.. in their order. One pipe therefore may yield several stamps - one per distinct host.
        var stampsByPipe = new Dictionary<ElementKey, List<HostStamp>>();

        foreach (var runTag in runTags)
        {
            // The primary and all alternatives of one run tag share this statement key, e.g. run
            // "R7" at position 2 gives "R7#2".
            var statementKey = StatementKey(runTag.RunId, runTag.StretchPositionInRun);
            AddStamp(stampsByPipe, runTag.PipeId, runTag.GroupingStretchKey, statementKey, rank: 0);

            var alternativeRank = 1;
            // The rank advances even when AddStamp drops a duplicate, so surviving ranks can have
            // gaps (for example 0 and 2).
            foreach (var alternative in runTag.Alternatives)
            {
                AddStamp(stampsByPipe, alternative.PipeId, alternative.GroupingStretchKey, statementKey, alternativeRank);
                alternativeRank++;
            }
        }

        // Candidates are enumerated once and each pipe candidate emits one candidate per stamp,
        // in stamp order.
        var expanded = new List<PhysicalTagCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (candidate.ElementGroup != ElementGroup.Pipe)
            {
                expanded.Add(candidate);
                continue;
            }

            // With no run tags at all, every pipe candidate is dropped here.
            if (!stampsByPipe.TryGetValue(candidate.ElementId, out var stamps))
            {
                continue;
            }

            // One output per distinct occurrence key. A pipe hosted on two different stretch keys
            // yields two candidates that differ only in the stamp fields.
            foreach (var stamp in stamps)
            {
                expanded.Add(Stamp(candidate, stamp));
            }
        }

        return expanded;
    }

    /// <summary>
    /// Composed occurrence key "run statement": scopes the displayed text and placement to one
    /// statement of one run, built from the run id and the stretch's position within the run.
    /// </summary>
    public static string StatementKey(string runId, int stretchPositionInRun) => $"{runId}#{stretchPositionInRun}";

    /// <summary>
    /// Records that <paramref name="pipeId"/> takes part in the run statement <paramref name="statementKey"/>
    /// as a <paramref name="rank"/>-th host (0 = primary, 1.. = alternatives). Stamps are recorded
    /// in run order. A pipe already stamped with the same occurrence key keeps its first stamp.
    /// </summary>
    private static void AddStamp(
        Dictionary<ElementKey, List<HostStamp>> stampsByPipe,
        ElementKey pipeId,
        string occurrenceKey,
        string statementKey,
        int rank)
    {
        if (!stampsByPipe.TryGetValue(pipeId, out var stamps))
        {
            // The entry is created before the duplicate check, so a pipe keeps its list even when
            // this call adds nothing.
            stampsByPipe[pipeId] = stamps = new List<HostStamp>();
        }

        // Deduplication uses only the occurrence key. A later run tag that names the same stretch
        // key for this pipe loses its own statement key and rank, and the earliest stamp wins.
        if (stamps.Any(stamp => stamp.OccurrenceKey == occurrenceKey))
        {
            return;
        }

        stamps.Add(new HostStamp(occurrenceKey, statementKey, rank));
    }

    private static PhysicalTagCandidate Stamp(PhysicalTagCandidate candidate, HostStamp stamp) => new(
        candidate.ElementId,
        candidate.ElementGroup,
        candidate.InstanceName,
        candidate.HostFamilyName,
        candidate.HostTypeName,
        candidate.TagBinding,
        candidate.TriggeredContentTypes,
        candidate.PlacementContentType,
        candidate.EmittingRuleNames)
    {
        OccurrenceKey = stamp.OccurrenceKey,
        StatementKey = stamp.StatementKey,
        HostRank = stamp.Rank,
        EmissionReasons = candidate.EmissionReasons,
    };

    private readonly record struct HostStamp(string OccurrenceKey, string StatementKey, int Rank);

    /// <summary>
    /// The single place that formats the stretch occurrence key "g{groupId}s{alongStartMm:F0}".
    /// </summary>
    public static string StretchKey(int groupId, PipeStretch stretch) => $"g{groupId}s{stretch.AlongStartMm:F0}";
}
