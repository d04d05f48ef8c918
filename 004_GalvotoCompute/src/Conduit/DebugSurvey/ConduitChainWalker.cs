namespace Galvoto.Compute.Conduit.DebugSurvey;

/// <summary>
/// Orders a run's nodes from one end to the other by following connections,
/// which is the only order a colleague can count bends along. Local copy of the
/// production assembler's walk.
/// </summary>
public static class ConduitChainWalker
{
    public static IReadOnlyList<NetworkNode>? Order(IReadOnlyList<NetworkNode> members)
    {
        var byId = members.ToDictionary(node => node.Id);
        // A run needs an end: a node with at most one neighbour inside the run. A closed loop has
        // none and is refused.
        var start = members.FirstOrDefault(node => Neighbours(node, byId).Count() <= 1);
        if (start is null)
        {
            return null;
        }

        var ordered = new List<NetworkNode>();
        long? previous = null;
        var current = start;
        // The cap ends a walk round a cycle; any walk that does not match the member count is
        // refused.
        while (current is not null && ordered.Count <= members.Count)
        {
            ordered.Add(current);
            var next = Neighbours(current, byId).Where(id => id != previous).Select(id => byId[id]).FirstOrDefault();
            previous = current.Id;
            current = next;
        }

        return ordered.Count == members.Count ? ordered : null;
    }

    private static IEnumerable<long> Neighbours(NetworkNode node, IReadOnlyDictionary<long, NetworkNode> byId) =>
        node.Ports.Where(port => port.NeighborId is { } id && byId.ContainsKey(id)).Select(port => port.NeighborId!.Value).Distinct();
}
