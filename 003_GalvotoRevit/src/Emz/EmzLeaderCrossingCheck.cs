using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Flags browser-placed leaders that cross another leader: one of another block, of an auto-handled group, or of a tag
/// already in the view. The blocks are written as the user placed them; each crossing is logged.
/// </summary>
internal static class EmzLeaderCrossingCheck
{
    public static IReadOnlyList<EmzPlacementBlock> Flag(
        IReadOnlyList<EmzPlacementBlock> blocks,
        IReadOnlyList<SecondaryGroupPlacementResult> autoHandled,
        IReadOnlyList<PreExistingTagObstacle> preExisting)
    {
        var others = new List<(string Owner, LeaderSegment2D Segment)>();
        foreach (var block in blocks)
            foreach (var member in block.Members)
                others.AddRange(Leader(member).Select(segment => (block.SiteId, segment)));
        foreach (var group in autoHandled)
            foreach (var member in group.PlacedMembers)
                others.AddRange(Leader(member).Select(segment => ("auto", segment)));
        foreach (var tag in preExisting)
            others.AddRange(tag.LeaderSegments.Select(segment => ($"tag {tag.TagElementId.ElementId}", segment)));

        foreach (var block in blocks)
        {
            foreach (var member in block.Members)
            {
                foreach (var segment in Leader(member))
                {
                    var crossed = others.FirstOrDefault(other => other.Owner != block.SiteId && Cross(segment, other.Segment));
                    if (crossed.Owner is not null)
                    {
                        Logger.Warn($"EMZ: the leader of site {block.SiteId} ({member.Candidate.ElementId}) crosses the leader of {crossed.Owner}.");
                        break;
                    }
                }
            }
        }

        return blocks;
    }

    /// <summary>The leader as drawn: from the tag anchor, through the elbow when there is one, to the touch point.</summary>
    private static IEnumerable<LeaderSegment2D> Leader(PlacedTag tag)
    {
        if (!tag.HasLeader || tag.LeaderTouchPoint is not { } touch)
            yield break;
        if (tag.LeaderElbowPoint is { } elbow)
        {
            yield return new LeaderSegment2D(tag.AnchorPosition, elbow);
            yield return new LeaderSegment2D(elbow, touch);
        }
        else
        {
            yield return new LeaderSegment2D(tag.AnchorPosition, touch);
        }
    }

    /// <summary>True when the two segments cross at a point inside both; touching ends do not count.</summary>
    private static bool Cross(LeaderSegment2D a, LeaderSegment2D b)
    {
        static double Side(Point2D p, Point2D q, Point2D r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        var d1 = Side(a.Start, a.End, b.Start);
        var d2 = Side(a.Start, a.End, b.End);
        var d3 = Side(b.Start, b.End, a.Start);
        var d4 = Side(b.Start, b.End, a.End);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }
}
