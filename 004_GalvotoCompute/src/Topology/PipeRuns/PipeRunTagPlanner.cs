using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology.PipeGrouping;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// Decides, per stretch of a pipe run, why it needs a tag and which pipe carries it.
///
/// Pure and deterministic. Every stretch gets a decision: a stretch with nothing new
/// comes out as <see cref="PipeRunStretchOutcome.NothingNew"/>, a stretch with no pipe
/// able to carry its tag as <see cref="PipeRunStretchOutcome.NoCarrier"/>, with the
/// pipes that were considered.
/// </summary>
public static class PipeRunTagPlanner
{
    /// <summary>
    /// A statement is offered at most this many hosts: up to two grouping windows and
    /// the stretches' own longest pipe.
    /// </summary>
    private const int MaxHostsPerStatement = 3;

    /// <summary>
    /// Plans the tags for the stretches reconstructed from <paramref name="input"/>.
    /// Stretches are handled per run in their order in the run. An empty plan is the
    /// answer when no stretch needs a tag.
    /// </summary>
    /// <param name="input">
    /// The same input the reconstruction read.
    /// </param>
    /// <param name="stretches">
    /// The stretches the reconstruction produced for it.
    /// </param>
    /// <param name="grouping">
    /// The grouping of the same view; tags are carried by its windows first.
    /// </param>
    public static PipeRunTagPlan Plan(
        PipeRunInput input,
        IReadOnlyList<PipeRunStretch> stretches,
        PipeGroupingResult? grouping = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(stretches);

        Dictionary<ElementKey, PipeRunInputNode> nodes = new();
        foreach (PipeRunInputNode node in input.Nodes)
        {
            // A later node with the same ElementId replaces an earlier one.
            nodes[node.ElementId] = node;
        }

        List<PipeRunTag> tags = new();
        List<PipeRunStretchDecision> decisions = new();
        // Runs come out in the order of their first stretch in the list.
        foreach (IGrouping<string, PipeRunStretch> run in stretches.GroupBy(stretch => stretch.RunId))
        {
            bool firstStretch = true;
            double? previousSize = null;

            // The last level a tag of this run has stated.
            PipeElevation? announcedLevel = null;

            // The sort is stable, so stretches with equal positions keep their input order.
            List<PipeRunStretch> runStretches = run.OrderBy(stretch => stretch.PositionInRun).ToList();
            for (int ix = 0; ix < runStretches.Count; ix++)
            {
                PipeRunStretch stretch = runStretches[ix];
                // Every pipe id of every stretch must be a key of nodes. SaidLevel and StraysFrom
                // use the indexer and throw KeyNotFoundException otherwise.
                PipeElevation? level = SaidLevel(stretch, nodes);

                // A stretch that shows no level but leaves the stated one makes that
                // statement stale, so the next shown level is announced again.
                if (level is null && announcedLevel is not null && StraysFrom(stretch, announcedLevel, nodes))
                {
                    announcedLevel = null;
                }

                List<PipeRunTagReason> reasons = new();
                if (firstStretch)
                {
                    reasons.Add(PipeRunTagReason.RunStart);
                }

                if (!stretch.DiameterMm.HasValue)
                {
                    // The first stretch of a run gets only RunStart for an unreadable size.
                    if (!firstStretch)
                    {
                        reasons.Add(PipeRunTagReason.SizeUnreadable);
                    }
                }
                else if (!firstStretch && (!previousSize.HasValue || Math.Abs(stretch.DiameterMm.Value - previousSize.Value) > 0.5))
                {
                    reasons.Add(PipeRunTagReason.SizeChange);
                }

                // A shown level after a stale or never-stated one is always announced. On the
                // first stretch the level is not a reason, but a tag there still records it as
                // announced.
                if (level is not null && !firstStretch &&
                    (announcedLevel is null || PipeRunElevationChangeDetector.ElevationChanged(announcedLevel, level)))
                {
                    reasons.Add(PipeRunTagReason.ElevationChange);
                }

                if (reasons.Count == 0)
                {
                    // Nothing changed along the run: no tag.
                    decisions.Add(Decision(stretch, reasons, PipeRunStretchOutcome.NothingNew, null, Array.Empty<ElementKey>()));
                    continue;
                }

                // The following stretches that make the same statement share one tag,
                // so all their pipes are candidates to carry it.
                List<PipeRunStretch> sameStatementStretches = SameStatementFrom(runStretches, ix, nodes).ToList();
                // This lists every pipe of the statement before RankedHosts drops steep offsets
                // and pipes too short for the reasons. It is recorded as the eligible set even for
                // NoCarrier.
                List<ElementKey> candidateIds = sameStatementStretches
                    .SelectMany(candidate => candidate.PipeIds)
                    .Distinct()
                    .ToList();

                IReadOnlyList<PipeRunTagHost> hosts = RankedHosts(sameStatementStretches, nodes, grouping, reasons);
                if (hosts.Count == 0)
                {
                    decisions.Add(Decision(stretch, reasons, PipeRunStretchOutcome.NoCarrier, null, candidateIds));
                    continue;
                }

                PipeRunTagHost carrier = hosts[0];

                // Run state moves on only when a tag is placed. After a NoCarrier stretch the next
                // stretch is still the run start, and sizes and levels are compared with the last
                // tagged stretch, not the one just before.
                firstStretch = false;
                previousSize = stretch.DiameterMm;
                if (level is not null)
                {
                    announcedLevel = level;
                }

                decisions.Add(Decision(stretch, reasons, PipeRunStretchOutcome.Tagged, carrier, candidateIds));
                tags.Add(new PipeRunTag
                {
                    RunId = stretch.RunId,
                    StretchPositionInRun = stretch.PositionInRun,
                    PipeId = carrier.PipeId,
                    GroupingStretchKey = carrier.GroupingStretchKey,
                    Reasons = reasons,
                    DiameterMm = stretch.DiameterMm,
                    Level = level,
                    At = carrier.At,

                    // The hosts ranked after the carrier are its alternatives.
                    Alternatives = hosts.Skip(1).ToArray(),
                });
            }
        }

        return new PipeRunTagPlan(tags, decisions);
    }

    /// <summary>
    /// Builds one decision record for a stretch.
    /// </summary>
    private static PipeRunStretchDecision Decision(
        PipeRunStretch stretch,
        IReadOnlyList<PipeRunTagReason> reasons,
        PipeRunStretchOutcome outcome,
        PipeRunTagHost? carrier,
        IReadOnlyList<ElementKey> eligiblePipeIds) =>
        new()
        {
            RunId = stretch.RunId,
            PositionInRun = stretch.PositionInRun,
            Cut = stretch.Cut,
            PipeIds = stretch.PipeIds,
            LengthMm = stretch.LengthMm,
            DiameterMm = stretch.DiameterMm,
            LevelMm = stretch.Level?.CentrelineMm,
            Reasons = reasons,
            Outcome = outcome,
            CarrierPipeId = carrier?.PipeId,
            GroupingStretchKey = carrier?.GroupingStretchKey,
            EligiblePipeIds = eligiblePipeIds,
        };

    /// <summary>
    /// The consecutive stretches from <paramref name="start"/> that continue its
    /// statement: the same size and the same shown level, each later stretch able to
    /// carry the statement on.
    /// </summary>
    private static IEnumerable<PipeRunStretch> SameStatementFrom(
        IReadOnlyList<PipeRunStretch> ordered,
        int start,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        PipeRunStretch statement = ordered[start];
        PipeElevation? statementLevel = SaidLevel(statement, nodes);
        for (int position = start; position < ordered.Count; position++)
        {
            PipeRunStretch candidate = ordered[position];

            // A later stretch whose step changes what the tag says ends the statement,
            // as does a different size or level.
            if (position > start && !CarriesTheStatement(candidate, nodes))
            {
                break;
            }

            // Each candidate is compared with the start stretch, not its neighbour, so drift
            // cannot chain through the statement.
            if (!SameDiameter(statement.DiameterMm, candidate.DiameterMm) ||
                !SameLevel(statementLevel, SaidLevel(candidate, nodes)))
            {
                break;
            }

            yield return candidate;
        }
    }

    private static bool SameDiameter(double? first, double? second)
    {
        if (first.HasValue && second.HasValue)
        {
            // The complement of the > 0.5 test in Plan: 50.0 and 50.5 are the same size.
            return Math.Abs(first.Value - second.Value) <= 0.5;
        }

        // A readable and an unreadable size never match. Two unreadable sizes do.
        return !first.HasValue && !second.HasValue;
    }

    /// <summary>
    /// True when a connector of any pipe of the stretch lies more than 2 off the
    /// centreline of <paramref name="level"/>.
    /// </summary>
    private static bool StraysFrom(
        PipeRunStretch stretch,
        PipeElevation level,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes) =>
        stretch.PipeIds.Any(pipeId => nodes[pipeId].Connectors.Any(connector =>
            Math.Abs(connector.Origin.Z - level.CentrelineMm) > 2.0));

    /// <summary>
    /// The stretch's level when any of its pipes shows elevation; otherwise null.
    /// </summary>
    private static PipeElevation? SaidLevel(
        PipeRunStretch stretch,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        if (!ShowsElevation(stretch, nodes))
        {
            return null;
        }

        return stretch.Level;
    }

    private static bool ShowsElevation(
        PipeRunStretch stretch,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes) =>
        stretch.PipeIds.Any(pipeId => nodes[pipeId].ShowsElevation);

    /// <summary>
    /// Whether a stretch can continue the statement of the one before it: not when its
    /// step changes the size or leaves the size or direction unreadable, and, when it
    /// shows elevation, not when its step changes the elevation or the slope.
    /// </summary>
    private static bool CarriesTheStatement(
        PipeRunStretch stretch,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        PipeRunStep step = stretch.Step;
        if (step.Size || step.SizeUnreadable || step.DirectionUnreadable)
        {
            return false;
        }

        return !ShowsElevation(stretch, nodes) || (!step.Elevation && !step.Slope);
    }

    private static bool SameLevel(PipeElevation? first, PipeElevation? second)
    {
        if (first is not null && second is not null)
        {
            // Compared with the change detector's tolerance rather than by equality.
            return !PipeRunElevationChangeDetector.ElevationChanged(first, second);
        }

        // A shown level and no shown level never match.
        return first is null && second is null;
    }

    /// <summary>
    /// Whether a pipe is long enough for every content the reasons call for.
    /// </summary>
    private static bool CanSay(PipeRunInputNode pipe, IReadOnlyList<PipeRunTagReason> reasons) =>
        reasons.All(reason => reason switch
        {
            PipeRunTagReason.RunStart => pipe.TooShortFor.Count == 0,
            PipeRunTagReason.SizeChange or PipeRunTagReason.SizeUnreadable =>
                !pipe.TooShortFor.Contains(ContentType.Size),
            PipeRunTagReason.ElevationChange => !pipe.TooShortFor.Contains(ContentType.Elevation),
            _ => true,
        });

    /// <summary>
    /// Ranks the hosts for a statement: the longest eligible pipe of each through-view
    /// grouping window, longest window first and at most two of them, then the longest
    /// eligible pipe of the stretches themselves. The first host is the carrier; see
    /// <see cref="MaxHostsPerStatement"/>.
    /// </summary>
    private static IReadOnlyList<PipeRunTagHost> RankedHosts(
        IReadOnlyList<PipeRunStretch> stretches,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes,
        PipeGroupingResult? grouping,
        IReadOnlyList<PipeRunTagReason> reasons)
    {
        // Unlike SaidLevel, a pipe missing from nodes is skipped here rather than throwing.
        HashSet<ElementKey> eligibleIds =
            new(stretches.SelectMany(stretch => stretch.PipeIds)
                .Where(pipeId => nodes.TryGetValue(pipeId, out PipeRunInputNode? pipe)
                                 && !pipe.IsSteepOffset
                                 && CanSay(pipe, reasons)));

        List<PipeRunTagHost> hosts = new(MaxHostsPerStatement);
        // Keyed on pipe and window together, so one pipe can be offered under two windows and
        // again without a key.
        HashSet<(ElementKey PipeId, string? GroupingStretch)> taken = new();

        // Each window offers its longest eligible pipe of these stretches.
        foreach (PipeStretch window in GroupingWindowsLongestFirst(grouping, eligibleIds))
        {
            // Only two window hosts are taken, which leaves room for the stretch host within
            // MaxHostsPerStatement.
            if (hosts.Count == 2)
            {
                break;
            }

            HashSet<ElementKey> windowPipeIds = new(window.Members
                .Where(member => eligibleIds.Contains(member.ElementId))
                .Select(member => member.ElementId));
            (ElementKey PipeId, RawPoint At)? windowHost = LongestPipe(stretches, nodes, windowPipeIds);
            // A window whose eligible pipes are all through-view continuations or have no extent
            // offers nothing. It does not use up one of the two window places.
            if (windowHost is null)
            {
                continue;
            }

            string windowKey = PipeCandidateStretchFanOut.StretchKey(window.GroupId, window);
            if (taken.Add((windowHost.Value.PipeId, windowKey)))
            {
                hosts.Add(new PipeRunTagHost(windowHost.Value.PipeId, windowHost.Value.At, windowKey));
            }
        }

        // The stretches' own longest eligible pipe, without a grouping key.
        (ElementKey PipeId, RawPoint At)? longest = LongestPipe(stretches, nodes, eligibleIds);
        if (longest is not null && taken.Add((longest.Value.PipeId, null)))
        {
            hosts.Add(new PipeRunTagHost(longest.Value.PipeId, longest.Value.At, null));
        }

        return hosts;
    }

    /// <summary>
    /// The grouping's through-view windows holding any of the given pipes, longest
    /// first; windows of equal length keep their order (the sort is stable).
    /// </summary>
    private static IEnumerable<PipeStretch> GroupingWindowsLongestFirst(
        PipeGroupingResult? grouping,
        HashSet<ElementKey> eligibleIds)
    {
        List<PipeStretch> windows = new();
        // With no grouping, the only host can be the stretches' own longest pipe.
        foreach (PipeGroup group in grouping?.Groups ?? Array.Empty<PipeGroup>())
        {
            if (group.Kind != PipeGroupKind.ThroughView)
            {
                continue;
            }

            foreach (PipeStretch window in group.Stretches)
            {
                if (window.Members.Any(member => eligibleIds.Contains(member.ElementId)))
                {
                    windows.Add(window);
                }
            }
        }

        // An empty list when no window holds an eligible pipe.
        return windows.OrderByDescending(window => window.LengthMm);
    }

    /// <summary>
    /// The allowed pipe of the stretches with the longest plan extent between its
    /// joints, and the centre of that extent.
    /// </summary>
    private static (ElementKey PipeId, RawPoint At)? LongestPipe(
        IEnumerable<PipeRunStretch> stretches,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes,
        HashSet<ElementKey> allowedIds)
    {
        ElementKey best = ElementKey.None;
        RawPoint? bestCentre = null;
        double bestLength = 0;
        foreach (PipeRunStretch stretch in stretches)
        {
            foreach (ElementKey pipeId in stretch.PipeIds)
            {
                if (!allowedIds.Contains(pipeId) ||
                    !nodes.TryGetValue(pipeId, out PipeRunInputNode? pipe)
                    || pipe.IsThroughViewContinuation)
                {
                    continue;
                }

                (RawPoint From, RawPoint To)? extent = PipeRunJoints.Extent(pipe);
                if (extent is null)
                {
                    continue;
                }

                (RawPoint from, RawPoint to) = extent.Value;
                // Length is in plan only, but the centre keeps Z. Example: from (0,0,100) to
                // (3000,4000,200) gives length 5000 and centre (1500,2000,150).
                double length = Math.Sqrt(
                    ((from.X - to.X) * (from.X - to.X)) + ((from.Y - to.Y) * (from.Y - to.Y)));
                // Strictly longer only: a zero-length pipe never wins, and on a tie the first pipe
                // in stretch order is kept.
                if (length <= bestLength)
                {
                    continue;
                }

                bestLength = length;
                best = pipeId;
                bestCentre = new RawPoint((from.X + to.X) / 2, (from.Y + to.Y) / 2, (from.Z + to.Z) / 2);
            }
        }

        // best is only returned together with a centre, so ElementKey.None never leaves this
        // method.
        return bestCentre is null ? null : (best, bestCentre);
    }
}
