using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// Groups a run's pipes into stretches: consecutive pipes stay together while the step
/// between them continues.
/// </summary>
public static class PipeRunStretchFinder
{
    public const double SameDirectionDegrees = 1d;
    public const double SameSlopeRatioTolerance = 0.1;

    /// <summary>
    /// Joins each run's members to their <see cref="PipeRunInput"/> nodes by element id and
    /// splits the run's pipes, in member order, wherever the step between two neighbours does
    /// not continue.
    /// </summary>
    public static IReadOnlyList<PipeRunStretch> Find(PipeRunInput input, PipeRunResult result)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (result == null) throw new ArgumentNullException(nameof(result));

        var nodes = new Dictionary<ElementKey, PipeRunInputNode>();
        // A later node with the same element id replaces an earlier one, so each id maps to
        // exactly one node.
        foreach (var node in input.Nodes) nodes[node.ElementId] = node;

        var stretches = new List<PipeRunStretch>();
        foreach (var run in result.Runs)
        {
            var byKey = PipeRunJoints.MembersOf(run, nodes);
            // Only pipes form a stretch.
            var pipes = new List<PipeRunInputNode>();
            foreach (var member in run.Members)
            {
                // Members not found in the lookup are dropped. The pipes on either side of such a
                // gap are then compared directly, so the gap does not split a stretch by itself.
                if (member.Kind == PipeRunNodeKind.Pipe && byKey.TryGetValue(member.ElementId, out var node))
                    pipes.Add(node);
            }

            var current = new List<PipeRunInputNode>();
            // The cut a stretch cannot pass: what bounded the first stretch, then what
            // stopped a stretch from extending before each later one.
            var cut = PipeRunStretchCut.RunStart;
            // The first stretch has no step before it, so it keeps the default step and the
            // run-start cut.
            var step = default(PipeRunStep);
            var position = 0;
            for (var index = 0; index < pipes.Count; index++)
            {
                if (current.Count > 0)
                {
                    // Each pipe is compared only with the last pipe added. A stretch is therefore
                    // a chain of steps that continue pairwise, and no pipe is tested against the
                    // stretch's first pipe.
                    var next = PipeRunStep.Between(current[current.Count - 1], pipes[index]);
                    if (!next.Continues)
                    {
                        var closed = Close(run.RunId, position, cut, step, current);
                        // A stretch where no pipe has an extent is dropped and takes no position.
                        // Positions stay consecutive from 0 among emitted stretches.
                        if (closed != null)
                        {
                            stretches.Add(closed);
                            position++;
                        }
                        current.Clear();
                        // The new stretch records the break that opened it.
                        cut = next.Cut;
                        step = next;
                    }
                }
                current.Add(pipes[index]);
            }
            // A run with no pipes reaches this call with an empty list, and Close returns null, so
            // the run yields no stretch.
            var tail = Close(run.RunId, position, cut, step, current);
            if (tail != null) stretches.Add(tail);
        }
        return stretches;
    }

    /// <summary>
    /// The stretch's ends are the two extent endpoints of its pipes that lie farthest apart;
    /// null when no pipe has an extent.
    /// </summary>
    private static PipeRunStretch? Close(string runId, int position, PipeRunStretchCut cut,
        PipeRunStep step, List<PipeRunInputNode> pipes)
    {
        if (pipes.Count == 0) return null;

        RawPoint? start = null;
        RawPoint? end = null;
        // Starts below zero so the first pair is always taken, even at distance 0.
        var bestDistanceSquared = -1d;
        void Compare(RawPoint a, RawPoint j)
        {
            var d = PipeRunJoints.DistanceSquared(a, j);
            // The strict comparison keeps the first pair found when distances tie.
            if (d <= bestDistanceSquared) return;
            bestDistanceSquared = d;
            start = a;
            end = j;
        }
        var extents = new List<(RawPoint From, RawPoint To)>();
        foreach (var pipe in pipes)
        {
            var extent = PipeRunJoints.Extent(pipe);
            if (extent.HasValue) extents.Add(extent.Value);
        }
        // Each extent is also paired with itself, so a lone pipe's own two ends are measured.
        foreach (var a in extents)
            foreach (var j in extents)
            {
                Compare(a.From, j.From);
                Compare(a.From, j.To);
                Compare(a.To, j.From);
                Compare(a.To, j.To);
            }

        if (start == null || end == null) return null;

        // The stretch is level only if none of its pipes is sloped. A single sloped pipe leaves
        // Level null.
        var level = true;
        foreach (var pipe in pipes)
        {
            if (!pipe.IsSloped) continue;
            level = false;
            break;
        }

        return new PipeRunStretch
        {
            RunId = runId,
            PositionInRun = position,
            Cut = cut,
            Step = step,
            PipeIds = pipes.Select(pipe => pipe.ElementId).ToList(),
            DiameterMm = PipeRunJoints.DiameterOf(pipes[0]),
            Start = start,
            End = end,
            LengthMm = Math.Sqrt(bestDistanceSquared),
            Level = level ? PipeRunElevationChangeDetector.ElevationAt(pipes[0], start!) : null
        };
    }
}
