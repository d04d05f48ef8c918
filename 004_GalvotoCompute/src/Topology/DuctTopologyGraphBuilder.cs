/*
 * Builds a duct continuity graph from topology input. Each node is classified, and RunDuct nodes
 * get their primary connector sets resolved. Edges are then added in two passes: first for
 * connectors that reference each other within one link instance, then soft joins between free ends
 * that are mutual nearest neighbours and meet the gap, facing and size limits. Both passes share
 * one set of order-independent edge keys, so a connector pair never gets two edges. Diagnostics
 * report each soft join added and each nearest-neighbour tie skipped.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

public sealed partial class DuctTopologyGraphBuilder : IDuctTopologyGraphBuilder
{
    // Free connector ends should only auto-stitch when they are very close,
    // strongly opposed, and their reported sizes still agree.
    internal const double SoftJoinMaxGapMm = 5.0;
    /// <summary>
    /// Directions are compared by raw dot product, and a pair passes only at or below this value;
    /// for unit directions that means within about 32 degrees of exactly opposite.
    /// </summary>
    internal const double SoftJoinMaxFacingDot = -0.85;
    /// <summary>
    /// Applied separately to diameter, width and height in AreSizesCompatible, not to an area or a
    /// combined size.
    /// </summary>
    internal const double SoftJoinSizeToleranceMm = 3.0;

    private readonly IDuctTopologyClassifier _classifier;
    private readonly IDuctPrimaryConnectorResolver _primaryConnectorResolver;

    /// <summary>
    /// Wires in the concrete classifier and resolver; the other constructor accepts any
    /// implementations.
    /// </summary>
    public DuctTopologyGraphBuilder()
        : this(new DuctTopologyClassifier(), new DuctPrimaryConnectorResolver())
    {
    }

    public DuctTopologyGraphBuilder(
        IDuctTopologyClassifier classifier,
        IDuctPrimaryConnectorResolver primaryConnectorResolver)
    {
        _classifier = classifier;
        _primaryConnectorResolver = primaryConnectorResolver;
    }

    public DuctContinuityGraph Build(DuctTopologyInput input)
    {
        Guard.ThrowIfNull(input, nameof(input));

        // ToDictionary throws on duplicate keys, so two input nodes with the same ElementId make
        // Build fail before any edge is formed.
        var nodes = input.Nodes
            .Select(node => new DuctTopologyNode
            {
                Input = node,
                Classification = _classifier.Classify(node),
            })
            .ToDictionary(node => node.Input.ElementId);

        // Only RunDuct nodes get a primary set. It is keyed by the set's own ElementId, which the
        // connector filters below look up by node ElementId.
        var primaryConnectors = nodes.Values
            .Where(node => node.Classification.Role == DuctTopologyRole.RunDuct)
            .Select(_primaryConnectorResolver.Resolve)
            .ToDictionary(set => set.ElementId);

        // Every node gets an entry, empty for roles other than RunDuct and InlineBridge. A failed
        // lookup later therefore means the target is absent from the input, not merely unusable.
        var usableConnectedConnectors = nodes.Values
            .ToDictionary(
                node => node.Input.ElementId,
                node => GetUsableConnectedConnectors(node, primaryConnectors));

        var edges = new List<DuctContinuityEdge>();
        var seenEdges = new HashSet<string>(StringComparer.Ordinal);
        var diagnostics = new List<DuctTopologyDiagnostic>();

        foreach (var (fromElementId, connectors) in usableConnectedConnectors)
        {
            foreach (var connector in connectors)
            {
                foreach (var toElementId in connector.ConnectedToElementIds)
                {
                    // References that cross into a different link instance never become edges.
                    if (fromElementId.LinkInstanceId != toElementId.LinkInstanceId)
                    {
                        continue;
                    }

                    if (!usableConnectedConnectors.TryGetValue(toElementId, out var otherConnectors))
                    {
                        continue;
                    }

                    // The other side must also have a usable connector naming this element;
                    // one-sided references are dropped. If several qualify, the first in connector
                    // order is used.
                    var otherConnector = otherConnectors.FirstOrDefault(
                        reciprocal => reciprocal.ConnectedToElementIds.Contains(fromElementId));
                    if (otherConnector is null)
                    {
                        continue;
                    }

                    // The key is the same from either side, so when the loop later reaches the
                    // other element, the pair is skipped. The edge's From side is whichever
                    // element the dictionary yields first.
                    var edgeKey = BuildEdgeKey(fromElementId, connector.Id, toElementId, otherConnector.Id);
                    if (!seenEdges.Add(edgeKey))
                    {
                        continue;
                    }

                    edges.Add(new DuctContinuityEdge
                    {
                        FromElementId = fromElementId,
                        FromConnectorId = connector.Id,
                        ToElementId = toElementId,
                        ToConnectorId = otherConnector.Id,
                        IsSoftJoin = false,
                    });
                }
            }
        }

        // Runs after connected edges are collected, so seenEdges already holds every connected
        // pair when soft joins are tested.
        AddSoftJoinEdges(nodes, primaryConnectors, edges, seenEdges, diagnostics);

        return new DuctContinuityGraph
        {
            NodesByElementId = nodes,
            Edges = edges,
            PrimaryConnectorsByElementId = primaryConnectors,
            Diagnostics = diagnostics,
        };
    }

    // ------------------------------------------------------------------
    // Soft-join: second pass, after connected edges are collected.
    // Considers only free primary ends of RunDuct elements and free
    // connectors of InlineBridge elements. Uses deterministic mutual
    // nearest-neighbor pairing inside the same Revit link.
    // ------------------------------------------------------------------
    private static void AddSoftJoinEdges(
        IReadOnlyDictionary<ElementKey, DuctTopologyNode> nodes,
        IReadOnlyDictionary<ElementKey, DuctPrimaryConnectorSet> primaryConnectors,
        List<DuctContinuityEdge> edges,
        HashSet<string> seenEdges,
        List<DuctTopologyDiagnostic> diagnostics)
    {
        var freeEnds = CollectFreeSoftJoinCandidates(nodes, primaryConnectors);
        // With fewer than two candidates, no pair can form.
        if (freeEnds.Count < 2)
        {
            return;
        }

        var freeEndsByKey = freeEnds.ToDictionary(candidate => candidate.Key, StringComparer.Ordinal);
        var nearestNeighborsByKey = BuildNearestFreeNeighborLookup(freeEnds, diagnostics);

        var usedKeys = new HashSet<string>(StringComparer.Ordinal);
        // Ordering by element, then connector, makes the pairing result independent of input
        // order.
        var orderedCandidates = freeEnds
            .OrderBy(candidate => candidate.ElementId)
            .ThenBy(candidate => candidate.Connector.Id);

        foreach (var candidate in orderedCandidates)
        {
            // Skips ends already paired, ends missing from the lookup, and ends whose nearest
            // neighbour was tied or absent (null).
            if (usedKeys.Contains(candidate.Key) ||
                !nearestNeighborsByKey.TryGetValue(candidate.Key, out var bestKey) ||
                bestKey is null ||
                !freeEndsByKey.TryGetValue(bestKey, out var bestCandidate))
            {
                continue;
            }

            // Each pair is handled only from its lower-ordered end. For example, when E5.c1's best
            // is E3.c2, E5.c1 is skipped and the pair is tried when E3.c2 comes up.
            var pairOrdering = bestCandidate.ElementId.CompareTo(candidate.ElementId);
            if (pairOrdering < 0 ||
                (pairOrdering == 0 && bestCandidate.Connector.Id < candidate.Connector.Id))
            {
                continue;
            }

            // The pair must be mutual nearest neighbours; B being nearest to A is not enough.
            if (!nearestNeighborsByKey.TryGetValue(bestCandidate.Key, out var reciprocalKey) ||
                !string.Equals(reciprocalKey, candidate.Key, StringComparison.Ordinal))
            {
                continue;
            }

            // The limits are checked only after mutual pairing. A nearest neighbour that fails
            // them still blocks A from pairing with any farther end.
            if (usedKeys.Contains(bestCandidate.Key) ||
                !TryMeasureSoftJoin(candidate, bestCandidate, out var gapMm, out var facingDot) ||
                gapMm > SoftJoinMaxGapMm ||
                facingDot > SoftJoinMaxFacingDot ||
                !AreSizesCompatible(candidate.Connector, bestCandidate.Connector))
            {
                continue;
            }

            var edgeKey = BuildEdgeKey(candidate.ElementId, candidate.Connector.Id, bestCandidate.ElementId, bestCandidate.Connector.Id);
            // Blocks a soft edge whose connector pair already has an edge.
            if (!seenEdges.Add(edgeKey))
            {
                continue;
            }

            edges.Add(new DuctContinuityEdge
            {
                FromElementId = candidate.ElementId,
                FromConnectorId = candidate.Connector.Id,
                ToElementId = bestCandidate.ElementId,
                ToConnectorId = bestCandidate.Connector.Id,
                IsSoftJoin = true,
            });

            // Record the pair so both directions see soft-join as satisfied.
            usedKeys.Add(candidate.Key);
            usedKeys.Add(bestCandidate.Key);

            // The diagnostic is attributed to the lower-ordered element of the pair.
            diagnostics.Add(new DuctTopologyDiagnostic
            {
                Code = "SoftJoinEdgeAdded",
                Stage = "GraphBuilder",
                ElementId = candidate.ElementId,
                Message = $"Soft-joined free ends " +
                          $"E{candidate.ElementId}.c#{candidate.Connector.Id} <-> " +
                          $"E{bestCandidate.ElementId}.c#{bestCandidate.Connector.Id} " +
                          $"(gap={gapMm:F2}mm facingDot={facingDot:F3}).",
            });
        }
    }

    private static List<FreeSoftJoinCandidate> CollectFreeSoftJoinCandidates(
        IReadOnlyDictionary<ElementKey, DuctTopologyNode> nodes,
        IReadOnlyDictionary<ElementKey, DuctPrimaryConnectorSet> primaryConnectors)
    {
        var freeEnds = new List<FreeSoftJoinCandidate>();

        foreach (var node in nodes.Values)
        {
            var candidates = GetUsableFreeConnectors(node, primaryConnectors);
            foreach (var c in candidates)
            {
                // Ends without a direction cannot be tested for facing, so they are never
                // candidates.
                if (c.Direction is null) continue;
                freeEnds.Add(new FreeSoftJoinCandidate(node.Input.ElementId, c));
            }
        }

        return freeEnds;
    }

    /// <summary>
    /// Compares every free end against every other, quadratic in their count. Each key maps to its
    /// unique nearest end on another element in the same link instance, or to null.
    /// </summary>
    private static Dictionary<string, string?> BuildNearestFreeNeighborLookup(
        IReadOnlyList<FreeSoftJoinCandidate> freeEnds,
        List<DuctTopologyDiagnostic> diagnostics)
    {
        var nearestNeighborsByKey = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var a in freeEnds)
        {
            FreeSoftJoinCandidate? best = null;
            var bestGap = double.PositiveInfinity;
            var hasTie = false;

            foreach (var b in freeEnds)
            {
                // An element's own other ends are never its neighbour, so a duct cannot soft-join
                // to itself.
                if (b.ElementId == a.ElementId) continue;
                var sameLink = a.ElementId.LinkInstanceId == b.ElementId.LinkInstanceId;
                if (!sameLink) continue;

                // Squared distance keeps the same ordering as distance without a square root.
                var gap = DistanceSquared(a.Connector.Origin, b.Connector.Origin);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = b;
                    // A strictly closer end clears any earlier tie. With ends at 2, 2 and 1, the
                    // tie at 2 is cleared by the 1, which wins.
                    hasTie = false;
                    continue;
                }

                // Only exact equality counts as a tie. Two ends at 2 and 2 with nothing closer
                // leave A without a neighbour.
                if (best is not null && gap == bestGap)
                {
                    hasTie = true;
                }
            }

            // Both cases store null. Only the tie is reported; having no candidate in the same
            // link is silent.
            if (hasTie || best is null)
            {
                nearestNeighborsByKey[a.Key] = null;
                if (hasTie)
                {
                    var message = $"Soft-join skipped: free end " +
                                  $"E{a.ElementId}.c#{a.Connector.Id} " +
                                  $"has tied nearest free neighbors by gap.";
                    diagnostics.Add(new DuctTopologyDiagnostic
                    {
                        Code = "SoftJoinNearestNeighborTie",
                        Stage = "GraphBuilder",
                        ElementId = a.ElementId,
                        Message = message,
                    });
                }
                continue;
            }

            nearestNeighborsByKey[a.Key] = best.Key;
        }

        return nearestNeighborsByKey;
    }

    /// <summary>
    /// Every size both ends report must differ by at most SoftJoinSizeToleranceMm; a round end
    /// (diameter only) and a rectangular end (width and height) never agree.
    /// </summary>
    private static bool AreSizesCompatible(RawConnector a, RawConnector b)
    {
        static bool IsRound(RawConnector c) => c.Diameter is not null && c.Width is null && c.Height is null;
        static bool IsRectangular(RawConnector c) => c.Width is not null && c.Height is not null;
        // A dimension missing on either end counts as agreeing. Diameters 200 and 202.5 agree (2.5
        // ≤ 3); 200 and 204 do not.
        static bool Agree(double? x, double? y) => x is null || y is null || Math.Abs(x.Value - y.Value) <= SoftJoinSizeToleranceMm;

        // An end with width but no height is neither round nor rectangular, so it only goes
        // through the per-dimension check.
        if ((IsRound(a) && IsRectangular(b)) || (IsRectangular(a) && IsRound(b)))
            return false;
        return Agree(a.Diameter, b.Diameter) && Agree(a.Width, b.Width) && Agree(a.Height, b.Height);
    }

    /// <summary>
    /// Returns false only when a direction is null. The gap is the straight-line distance in the
    /// units of the connector origins, and the dot is not normalised.
    /// </summary>
    private static bool TryMeasureSoftJoin(
        FreeSoftJoinCandidate a, FreeSoftJoinCandidate b,
        out double gapMm, out double facingDot)
    {
        gapMm = 0;
        facingDot = 0;
        if (a.Connector.Direction is null || b.Connector.Direction is null) return false;

        gapMm = Math.Sqrt(DistanceSquared(a.Connector.Origin, b.Connector.Origin));
        facingDot = Dot(a.Connector.Direction, b.Connector.Direction);
        return true;
    }

    /// <summary>
    /// For RunDuct, only connected connectors among the resolved primary endpoints count. For
    /// InlineBridge, every connected connector counts. Other roles take no part in connected edges.
    /// </summary>
    private static IReadOnlyList<RawConnector> GetUsableConnectedConnectors(
        DuctTopologyNode node,
        IReadOnlyDictionary<ElementKey, DuctPrimaryConnectorSet> primaryConnectors)
    {
        if (node.Classification.Role == DuctTopologyRole.RunDuct)
        {
            // A RunDuct with no resolved set contributes nothing.
            if (!primaryConnectors.TryGetValue(node.Input.ElementId, out var primaryConnectorSet))
            {
                return Array.Empty<RawConnector>();
            }

            var primaryConnectorIds = primaryConnectorSet.Endpoints
                .Select(connector => connector.ConnectorId)
                .ToHashSet();

            return node.Input.Connectors
                .Where(connector => connector.IsConnected && primaryConnectorIds.Contains(connector.Id))
                .ToArray();
        }

        if (node.Classification.Role == DuctTopologyRole.InlineBridge)
        {
            return node.Input.Connectors
                .Where(connector => connector.IsConnected)
                .ToArray();
        }

        return Array.Empty<RawConnector>();
    }

    /// <summary>
    /// Mirrors GetUsableConnectedConnectors, but selects free connectors, so the two passes
    /// consider the same ends for each role.
    /// </summary>
    private static IReadOnlyList<RawConnector> GetUsableFreeConnectors(
        DuctTopologyNode node,
        IReadOnlyDictionary<ElementKey, DuctPrimaryConnectorSet> primaryConnectors)
    {
        if (node.Classification.Role == DuctTopologyRole.RunDuct)
        {
            if (!primaryConnectors.TryGetValue(node.Input.ElementId, out var primaryConnectorSet))
            {
                return Array.Empty<RawConnector>();
            }

            var primaryConnectorIds = primaryConnectorSet.Endpoints
                .Select(connector => connector.ConnectorId)
                .ToHashSet();

            return node.Input.Connectors
                .Where(connector => IsFreeConnector(connector) && primaryConnectorIds.Contains(connector.Id))
                .ToArray();
        }

        if (node.Classification.Role == DuctTopologyRole.InlineBridge)
        {
            return node.Input.Connectors
                .Where(IsFreeConnector)
                .ToArray();
        }

        return Array.Empty<RawConnector>();
    }

    /// <summary>
    /// A connector flagged as connected but naming no target still counts as free and can be
    /// soft-joined.
    /// </summary>
    private static bool IsFreeConnector(RawConnector connector)
        => !connector.IsConnected || connector.ConnectedToElementIds.Count == 0;

    private static double DistanceSquared(RawPoint first, RawPoint second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        var dz = first.Z - second.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    private static double Dot(RawPoint first, RawPoint second)
        => first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    /// <summary>
    /// Puts the lower ElementKey first, or the lower connector id when both ends are on the same
    /// element, so (A,1,B,2) and (B,2,A,1) both give "A:1|B:2". Uniqueness depends on ElementKey's
    /// string form.
    /// </summary>
    private static string BuildEdgeKey(
        ElementKey firstElementId,
        int firstConnectorId,
        ElementKey secondElementId,
        int secondConnectorId)
    {
        var ordering = firstElementId.CompareTo(secondElementId);
        if (ordering < 0)
        {
            return $"{firstElementId}:{firstConnectorId}|{secondElementId}:{secondConnectorId}";
        }

        if (ordering == 0 && firstConnectorId <= secondConnectorId)
        {
            return $"{firstElementId}:{firstConnectorId}|{secondElementId}:{secondConnectorId}";
        }

        return $"{secondElementId}:{secondConnectorId}|{firstElementId}:{firstConnectorId}";
    }

    private sealed record FreeSoftJoinCandidate(ElementKey ElementId, RawConnector Connector)
    {
        /// <summary>
        /// Uses the same element:connector text as one half of an edge key and identifies a free
        /// end across the soft-join lookups.
        /// </summary>
        public string Key => $"{ElementId}:{Connector.Id}";
    }
}
