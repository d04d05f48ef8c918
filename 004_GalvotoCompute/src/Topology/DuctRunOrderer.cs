/*
 * Turns each partitioned duct run into an ordered member list. Order first builds an undirected
 * neighbor map from the graph's continuity edges. For each run it then finds which ducts connect
 * to each other through the run's inline bridge elements, and walks chains of ducts starting from
 * endpoint ducts. Start points and branch choices are decided by projecting element geometry onto
 * the view's right and up directions: leftmost first, then highest, then smallest element id. All
 * passes over a run share one visited set, so each duct is placed once, and later passes pick up
 * branches that earlier walks skipped.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Orders partitioned duct runs into deterministic chains using the input ordering context.
/// </summary>
public sealed class DuctRunOrderer : IDuctRunOrderer
{
    /// <summary>
    /// Width of the band, in projected millimetres, within which candidates count as equally far
    /// left; MinX 10.0 and 10.0008 tie, 10.002 does not.
    /// </summary>
    private const double VisualCoordinateTieToleranceMm = 0.001;

    /// <summary>
    /// Orders duct membership within every partitioned run.
    /// </summary>
    public IReadOnlyList<OrderedDuctRun> Order(DuctRunPartitionResult partition, DuctRunOrderingContext context)
    {
        Guard.ThrowIfNull(partition, nameof(partition));
        Guard.ThrowIfNull(context, nameof(context));

        var orderedRuns = new List<OrderedDuctRun>();
        // Built once from all graph edges and shared by every run rather than rebuilt per run.
        var graphAdjacency = BuildGraphAdjacency(partition.Graph.Edges);
        foreach (var run in partition.Runs)
        {
            var ductAdjacency = BuildRunDuctAdjacency(run, graphAdjacency);
            // PositionInRun is the zero-based index in the traversal result, so positions follow
            // chain order across all passes over one run.
            var members = OrderRunDucts(run, partition.Graph, ductAdjacency, context)
                .Select((id, index) => new OrderedDuctRunMember
                {
                    ElementId = id,
                    PositionInRun = index,
                })
                .ToArray();
            orderedRuns.Add(new OrderedDuctRun
            {
                ComponentId = run.Id,
                Members = members,
            });
        }

        return orderedRuns;
    }

    /// <summary>
    /// For each duct of the run, finds the other ducts it reaches by passing only through inline
    /// bridge elements of the same run. With edges A–X and X–C, where X is a bridge, A and C become
    /// each other's neighbors. Neighbor lists are deduplicated and sorted by id, so the traversal
    /// sees a stable order.
    /// </summary>
    private static IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> BuildRunDuctAdjacency(
        DuctRunComponent run,
        IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> graphAdjacency)
    {
        var ductIds = run.RunDuctElementIds.ToHashSet();
        // Only ducts and bridges of this run may be entered by the search, so elements outside the
        // run block the path.
        var runMemberIds = run.RunDuctElementIds.Concat(run.InlineBridgeElementIds).ToHashSet();
        var adjacency = run.RunDuctElementIds.ToDictionary(id => id, _ => new HashSet<ElementKey>());

        foreach (var startId in run.RunDuctElementIds)
        {
            // The start is marked visited up front, so a loop back through bridges never makes a
            // duct its own neighbor.
            var visited = new HashSet<ElementKey> { startId };
            var queue = new Queue<ElementKey>();
            if (graphAdjacency.TryGetValue(startId, out var startNeighbors))
            {
                foreach (var neighborId in startNeighbors)
                {
                    if (runMemberIds.Contains(neighborId))
                    {
                        queue.Enqueue(neighborId);
                    }
                }
            }

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                if (!visited.Add(currentId))
                {
                    continue;
                }

                // Reaching a duct ends this branch, because ducts beyond it are neighbors of that
                // duct and not of the start.
                if (ductIds.Contains(currentId))
                {
                    adjacency[startId].Add(currentId);
                    continue;
                }

                if (!graphAdjacency.TryGetValue(currentId, out var neighbors))
                {
                    continue;
                }

                foreach (var neighborId in neighbors)
                {
                    if (runMemberIds.Contains(neighborId) && !visited.Contains(neighborId))
                    {
                        queue.Enqueue(neighborId);
                    }
                }
            }
        }

        return adjacency.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<ElementKey>)pair.Value.OrderBy(id => id).ToArray());
    }

    /// <summary>
    /// Records each edge in both directions. Lists are not deduplicated, so a repeated edge gives
    /// repeated entries, and an element that appears in no edge gets no key.
    /// </summary>
    private static IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> BuildGraphAdjacency(
        IReadOnlyList<DuctContinuityEdge> edges)
    {
        var adjacency = new Dictionary<ElementKey, List<ElementKey>>();
        foreach (var edge in edges)
        {
            AddNeighbor(edge.FromElementId, edge.ToElementId);
            AddNeighbor(edge.ToElementId, edge.FromElementId);
        }

        return adjacency.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<ElementKey>)pair.Value);

        void AddNeighbor(ElementKey elementId, ElementKey neighborId)
        {
            if (!adjacency.TryGetValue(elementId, out var neighbors))
            {
                neighbors = [];
                adjacency[elementId] = neighbors;
            }

            neighbors.Add(neighborId);
        }
    }

    private static IReadOnlyList<ElementKey> OrderRunDucts(
        DuctRunComponent run,
        DuctContinuityGraph graph,
        IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> ductAdjacency,
        DuctRunOrderingContext context)
    {
        var ordered = new List<ElementKey>();
        var visited = new HashSet<ElementKey>();

        // Each pass walks one chain, and the loop ends once every duct of the run has been placed.
        while (ordered.Count < run.RunDuctElementIds.Count)
        {
            var start = PickVisualStart(run.RunDuctElementIds, ductAdjacency, graph, context, visited);
            if (start is null)
            {
                // Stops the loop when PickVisualStart finds no unvisited duct left.
                break;
            }

            TraverseFrom(start.Value, ductAdjacency, graph, context, visited, ordered);
        }

        return ordered;
    }

    private static ElementKey? PickVisualStart(
        IReadOnlyList<ElementKey> runDuctIds,
        IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> ductAdjacency,
        DuctContinuityGraph graph,
        DuctRunOrderingContext context,
        HashSet<ElementKey> visited)
    {
        var unvisited = runDuctIds.Where(id => !visited.Contains(id)).ToArray();
        if (unvisited.Length == 0)
        {
            return null;
        }

        // A duct with at most one unvisited neighbor is a chain end or an isolated duct, which
        // makes it a natural start. A closed loop has no such duct, so the fallback considers
        // every unvisited duct.
        var inletCandidates = unvisited
            .Where(id => ductAdjacency.TryGetValue(id, out var neighbors) &&
                         neighbors.Count(neighbor => !visited.Contains(neighbor)) <= 1)
            .ToArray();
        var source = inletCandidates.Length > 0 ? inletCandidates : unvisited;
        return PickFirstByVisualOrder(source, graph, context);
    }

    /// <summary>
    /// Greedy walk: it appends the current duct, then moves to the visually first unvisited
    /// neighbor, skipping the duct it came from. At a branch only one path is followed, and the
    /// others stay unvisited for a later pass from OrderRunDucts. The walk ends at a duct with no
    /// unvisited neighbor.
    /// </summary>
    private static void TraverseFrom(
        ElementKey startId,
        IReadOnlyDictionary<ElementKey, IReadOnlyList<ElementKey>> ductAdjacency,
        DuctContinuityGraph graph,
        DuctRunOrderingContext context,
        HashSet<ElementKey> visited,
        List<ElementKey> orderedIds)
    {
        ElementKey? previousId = null;
        var currentId = startId;
        while (visited.Add(currentId))
        {
            orderedIds.Add(currentId);
            if (!ductAdjacency.TryGetValue(currentId, out var neighbors))
            {
                return;
            }

            var nextCandidates = neighbors.Where(id => (previousId is null || id != previousId.Value) && !visited.Contains(id)).ToArray();
            if (nextCandidates.Length == 0)
            {
                return;
            }

            var next = PickFirstByVisualOrder(nextCandidates, graph, context);
            previousId = currentId;
            currentId = next;
        }
    }

    /// <summary>
    /// Keeps only candidates whose MinX lies within the tolerance of the smallest MinX, then takes
    /// the highest MaxY, then the smallest ElementId. For MinX 5.0, 5.0004, 7.0 with MaxY 2, 9, 20,
    /// the first two are kept and the one with MaxY 9 is returned. The candidate list must be
    /// non-empty because Min throws on an empty sequence, and both callers ensure it is.
    /// </summary>
    private static ElementKey PickFirstByVisualOrder(IEnumerable<ElementKey> candidateIds, DuctContinuityGraph graph, DuctRunOrderingContext context)
    {
        var candidates = candidateIds.Select(id =>
        {
            var node = graph.NodesByElementId[id].Input;
            return new VisualOrderCandidate(
                Id: id,
                ElementId: node.ElementId,
                MinX: ProjectedMinimumX(node, context),
                MaxY: ProjectedMaximumY(node, context));
        }).ToArray();

        // Root order follows the horizontal direction of the current viewport.
        // Within that viewport-tier, MEP visual order means higher up first.
        // Hardcoded 0.001 mm is a stable tolerance for mm-based projected XY
        // values on the supported MEP top-view path.
        var leftmostX = candidates.Min(candidate => candidate.MinX);
        return candidates
            .Where(candidate => candidate.MinX <= leftmostX + VisualCoordinateTieToleranceMm)
            .OrderByDescending(candidate => candidate.MaxY)
            .ThenBy(candidate => candidate.ElementId)
            .First().Id;
    }

    private static double ProjectedMinimumX(DuctTopologyInputNode node, DuctRunOrderingContext context)
    {
        // Uses the precomputed context vector if present, then the view context direction, then
        // the world X axis. The result is the smallest dot product of the node's XY points with
        // that direction; Z is ignored.
        var right = context.ViewRight ?? BuildVector(context.ViewContext.RightDirection) ?? new Vector2D(1, 0);
        return GetNodePoints(node).Min(point => point.X * right.X + point.Y * right.Y);
    }

    private static double ProjectedMaximumY(DuctTopologyInputNode node, DuctRunOrderingContext context)
    {
        // Uses the same fallback chain as ProjectedMinimumX, with the world Y axis last, but
        // returns the largest projection, so a point higher in the view gives a bigger value.
        var up = context.ViewUp ?? BuildVector(context.ViewContext.UpDirection) ?? new Vector2D(0, 1);
        return GetNodePoints(node).Max(point => point.X * up.X + point.Y * up.Y);
    }

    private static IReadOnlyList<RawPoint> GetNodePoints(DuctTopologyInputNode node)
    {
        // Uses both end points when both exist, otherwise the connector origins; a node with
        // neither is treated as a single point at the origin.
        if (node.StartPoint is not null && node.EndPoint is not null)
        {
            return [node.StartPoint, node.EndPoint];
        }

        return node.Connectors.Count > 0
            ? node.Connectors.Select(connector => connector.Origin).ToArray()
            : [new RawPoint(0, 0, 0)];
    }

    /// <summary>
    /// Drops Z and normalizes the XY part. Returns null when the XY length is at most 1e-9, so a
    /// direction of (0, 0, 1) gives null and the caller falls back to its next choice.
    /// </summary>
    private static Vector2D? BuildVector(RawPoint? point) =>
        point is null
            ? null
            : new Vector2D(point.X, point.Y) is var vector && !(vector.Length <= 1e-9)
                ? vector.Normalize()
                : null;

    /// <summary>
    /// Id is the key used for lookup and is the value returned; ElementId is read from the node and
    /// only breaks ties.
    /// </summary>
    private readonly record struct VisualOrderCandidate(
        ElementKey Id,
        ElementKey ElementId,
        double MinX,
        double MaxY);
}
