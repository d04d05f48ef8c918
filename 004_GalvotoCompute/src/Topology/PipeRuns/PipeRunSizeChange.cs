using System;
using System.Collections.Generic;

using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// A place where a run of pipes changes its diameter.
/// </summary>
public sealed record PipeRunSizeChange
{
    /// <summary>The run whose two pipes differ in size.</summary>
    public required string RunId { get; init; }

    /// <summary>The pipe on the upstream side of the change.</summary>
    public required ElementKey FromElementId { get; init; }

    /// <summary>The pipe on the downstream side of the change.</summary>
    public required ElementKey ToElementId { get; init; }

    /// <summary>The upstream pipe's diameter.</summary>
    public required double FromDiameterMm { get; init; }

    /// <summary>The downstream pipe's diameter.</summary>
    public required double ToDiameterMm { get; init; }

    /// <summary>Where the two pipes meet.</summary>
    public required RawPoint At { get; init; }
}

/// <summary>
/// Finds the places where a run of pipes changes its diameter.
///
/// The pipes of each run are compared in order, two at a time, through
/// <c>PipeRunStep.Between</c>. A change is recorded where their diameters differ
/// by more than <see cref="SameSizeToleranceMm"/> and both diameters can be read.
/// </summary>
public static class PipeRunSizeChangeDetector
{
    /// <summary>
    /// The difference, in millimetres, up to which two diameters count as the
    /// same size.
    /// </summary>
    public const double SameSizeToleranceMm = 0.5;

    /// <summary>
    /// Finds every place where a run of pipes changes its diameter.
    /// </summary>
    public static IReadOnlyList<PipeRunSizeChange> Detect(PipeRunInput input, PipeRunResult result)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(result);

        // A later node with the same element key replaces an earlier one, so the last one listed
        // is the one compared.
        var nodeByElement = new Dictionary<ElementKey, PipeRunInputNode>();
        foreach (var node in input.Nodes)
        {
            nodeByElement[node.ElementId] = node;
        }

        var changes = new List<PipeRunSizeChange>();
        foreach (var run in result.Runs)
        {
            var nodes = PipeRunJoints.MembersOf(run, nodeByElement);

            // Only pipe members that have a node are kept, in member order, so the pipes on either
            // side of a fitting are compared as neighbours.
            var pipes = new List<PipeRunInputNode>();
            foreach (var member in run.Members)
            {
                if (member.Kind == PipeRunNodeKind.Pipe && nodes.TryGetValue(member.ElementId, out var pipe))
                {
                    pipes.Add(pipe);
                }
            }

            // A run with fewer than two such pipes adds nothing.
            for (var i = 1; i < pipes.Count; i++)
            {
                var from = pipes[i - 1];
                var to = pipes[i];
                // Size is set only where the diameters differ by more than 0.5 mm: 100 and 100.5
                // count as the same size, while 100 and 150 do not.
                if (!PipeRunStep.Between(from, to).Size)
                {
                    continue;
                }

                var fromDiameter = PipeRunJoints.DiameterOf(from);
                var toDiameter = PipeRunJoints.DiameterOf(to);
                // Size is already false where either diameter could not be read; this check lets
                // the values be taken below.
                if (fromDiameter is null || toDiameter is null)
                {
                    continue;
                }

                changes.Add(new PipeRunSizeChange
                {
                    RunId = run.RunId,
                    FromElementId = from.ElementId,
                    ToElementId = to.ElementId,
                    FromDiameterMm = fromDiameter.Value,
                    ToDiameterMm = toDiameter.Value,
                    At = PipeRunJoints.MeetingPoint(from, to),
                });
            }
        }

        return changes;
    }
}
