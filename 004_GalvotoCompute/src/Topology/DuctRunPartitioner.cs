/*
 * Splits a duct continuity graph into connected groups and reports each group that contains at
 * least one run duct as a numbered run. Each run lists its run ducts, its inline bridges and the
 * boundary elements next to it. Partition builds an undirected neighbour map from the edges, then
 * visits nodes in sorted key order. A visited set shared with CollectComponent puts each node in
 * exactly one group. Boundaries come from the members' connectors rather than from the edges, and
 * the diagnostics list is always empty.
 */
namespace Galvoto.Compute.Topology;

using Galvoto.Compute.Elements;

public sealed class DuctRunPartitioner : IDuctRunPartitioner
{
    public DuctRunPartitionResult Partition(DuctContinuityGraph graph)
    {
        Guard.ThrowIfNull(graph);

        // Adjacency list for the component traversal.
        var adjacency = BuildAdjacency(graph.Edges);

        var visited = new HashSet<ElementKey>();
        var runs = new List<DuctRunComponent>();
        // The counter only advances when a run is added, so run ids stay contiguous (Run-1, Run-2,
        // …) even when groups without run ducts are skipped.
        var runCounter = 1;

        // Process nodes in deterministic order.
        foreach (var startId in graph.NodesByElementId.Keys.OrderBy(id => id))
        {
            // Nodes already pulled into an earlier group by CollectComponent are skipped here, so
            // no group is reported twice.
            if(!visited.Add(startId))
            {
                continue;
            }

            var component = CollectComponent(startId, adjacency, visited);
            var runDucts = component
                .Where(
                    id => graph.NodesByElementId[id]
                        .Classification.Role == DuctTopologyRole.RunDuct
                )
                .OrderBy(id => id)
                .ToArray();
            // A group with no run duct, such as a lone fitting, yields no run and uses no counter
            // value.
            if(runDucts.Length == 0)
            {
                continue;
            }

            var inlineBridges = component
                .Where(
                    id => graph.NodesByElementId[id]
                        .Classification.Role
                        == DuctTopologyRole.InlineBridge
                )
                .OrderBy(id => id)
                .ToArray();
            var boundaries = FindBoundaryElementIds(component, graph);
            runs.Add(
                new()
                {
                    Id = $"Run-{runCounter++}",
                    RunDuctElementIds = runDucts,
                    InlineBridgeElementIds = inlineBridges,
                    BoundaryElementIds = boundaries
                }
            );
        }

        return new()
        {
            Graph = graph,
            Runs = runs,
            Diagnostics = Array.Empty<DuctTopologyDiagnostic>()
        };
    }

    private static Dictionary<ElementKey, List<ElementKey>> BuildAdjacency(
        IReadOnlyList<DuctContinuityEdge> edges
    )
    {
        var adjacency = new Dictionary<ElementKey, List<ElementKey>>();

        void AddNeighbour(ElementKey from, ElementKey to)
        {
            // Lists are created lazily, so a key with no edges never gets an entry.
            if(!adjacency.TryGetValue(from, out var list))
            {
                list = [];
                adjacency[from] = list;
            }

            // The linear Contains check keeps each neighbour once when the same pair appears in
            // several edges or in both directions.
            if(!list.Contains(to))
            {
                list.Add(to);
            }
        }

        foreach (var edge in edges)
        {
            // Adding both directions lets the traversal treat every edge as undirected.
            AddNeighbour(edge.FromElementId, edge.ToElementId);
            AddNeighbour(edge.ToElementId, edge.FromElementId);
        }

        return adjacency;
    }

    private static HashSet<ElementKey> CollectComponent(
        ElementKey startId,
        Dictionary<ElementKey, List<ElementKey>> adjacency,
        HashSet<ElementKey> visited
    )
    {
        // This is an iterative depth-first walk with an explicit stack, and the caller has already
        // marked the start as visited.
        var component = new HashSet<ElementKey> { startId };
        var stack = new Stack<ElementKey>();
        stack.Push(startId);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // A node without edges has no adjacency entry, so its group is just the start node.
            if(!adjacency.TryGetValue(current, out var neighbours))
            {
                continue;
            }

            foreach (var neighbour in neighbours)
            {
                // Nodes are marked visited before being pushed, so each node is pushed at most
                // once across the whole partition.
                if(visited.Add(neighbour))
                {
                    _ = component.Add(neighbour);
                    stack.Push(neighbour);
                }
            }
        }

        return component;
    }

    private static IReadOnlyList<ElementKey> FindBoundaryElementIds(
        HashSet<ElementKey> component,
        DuctContinuityGraph graph
    )
    {
        // Boundary elements are connected neighbours of the component members
        // in the same link instance that are NOT themselves in the component.
        var boundaries = new HashSet<ElementKey>();
        foreach (var memberId in component)
        {
            var node = graph.NodesByElementId[memberId];
            foreach (var connector in node.Input.Connectors)
            {
                foreach (var connectedId in connector.ConnectedToElementIds)
                {
                    // Elements in a different link instance, or already in the group, are not
                    // boundaries.
                    if(
                        connectedId.LinkInstanceId != memberId.LinkInstanceId
                        || component.Contains(connectedId)
                    )
                    {
                        continue;
                    }

                    // Connected ids that are not nodes of the graph are left out.
                    if(graph.NodesByElementId.ContainsKey(connectedId))
                    {
                        _ = boundaries.Add(connectedId);
                    }
                }
            }
        }

        // Sorting makes the boundary order deterministic regardless of hash-set order.
        return boundaries.OrderBy(id => id).ToArray();
    }
}
