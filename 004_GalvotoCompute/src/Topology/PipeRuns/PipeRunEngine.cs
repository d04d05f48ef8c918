using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// Discovers pipe runs from realized connector topology.
/// </summary>
public static class PipeRunEngine
{
    /// <summary>
    /// The largest free-end gap (mm) a soft join will bridge. It is
    /// deliberately an upper bound, not an expected value.
    /// </summary>
    internal const double SoftJoinMaxGapMm = 5.0;

    /// <summary>
    /// The most-facing dot product (unit directions, so -1 when directly
    /// opposed) a soft-joined pair can have. This is what stops the run
    /// from dog-legging: a pair that bends through more than ~32° between
    /// its two free ends is not a continuous run.
    /// </summary>
    internal const double SoftJoinMaxFacingDot = -0.85;

    /// <summary>
    /// Gaps under this are treated as the same point rather than a real
    /// boundary, and do not need opposed directions to be accepted.
    /// </summary>
    internal const double SoftJoinCoincidentGapMm = 0.5;

    /// <summary>
    /// Sizes are compared in millimetres, the pipe's own nominal diameter
    /// first, then the connector diameter, then the element's nominal
    /// diameter as a fallback, and a pair with no size on either side is
    /// rejected rather than treated as agreeing: a zero would be "within
    /// tolerance" of every real size otherwise.
    /// </summary>
    internal const double SoftJoinDiameterToleranceMm = 3.0;

    /// <summary>
    /// How far out a rejected soft-join's nearest free end is still worth
    /// saying something about. A free end with nobody at all nearby is
    /// not a near-miss and would only bury the real ones.
    /// </summary>
    internal const double SoftJoinNearMissWindowMm = 50.0;

    /// <summary>Present and non-null. A <see langword="null"/> input is a programmer error, not an empty project.</summary>
    public static PipeRunResult Discover(PipeRunInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var diagnostics = new List<PipeRunDiagnostic>();

        var nodes = new Dictionary<ElementKey, PipeRunInputNode>();
        foreach (var node in input.Nodes)
        {
            // Each node must have a unique element id, because both dictionaries and the claimed
            // set are keyed on it.
            if (nodes.ContainsKey(node.ElementId))
            {
                throw new InvalidOperationException(
                    $"Two input nodes share element id {node.ElementId}. " +
                    "The walk keys on that id, so a duplicate is not a node.");
            }
            nodes[node.ElementId] = node;
        }

        // Every node is paired, not just the pipes, because the walk needs to know which
        // of an elbow's connectors continues the run and which leads off it. Paired once
        // here rather than re-derived at every step.
        var pairings = new Dictionary<ElementKey, PipeRunNodePairing>();
        foreach (var node in nodes.Values)
        {
            pairings[node.ElementId] = PairThroughConnectors(node);
        }

        // Evaluated over every node and before the pipe walk, and joins are
        // symmetric so they read the same from either side of a boundary.
        var softJoins = BuildSoftJoins(nodes, diagnostics);

        var runs = new List<PipeRun>();
        var claimed = new HashSet<ElementKey>();

        foreach (var pipe in nodes.Values
            .Where(node => node.Kind == PipeRunNodeKind.Pipe)
            .OrderBy(node => node.ElementId))
        {
            // Pipes already taken by an earlier run are skipped. Ascending id order keeps run
            // numbering stable between calls.
            if (!claimed.Add(pipe.ElementId))
            {
                continue;
            }

            var pairing = pairings[pipe.ElementId];

            var forward = Walk(pipe.ElementId, pairing.FirstConnectorId, nodes, pairings, softJoins, claimed);
            var backward = Walk(pipe.ElementId, pairing.SecondConnectorId, nodes, pairings, softJoins, claimed);

            var chain = new List<ElementKey>(forward.Chain.Count + 1 + backward.Chain.Count);
            // The forward walk is reversed so the chain reads from its far end to the pipe.
            // Example: forward [B, C] with B next to the pipe, and backward [D], gives C, B, pipe,
            // D.
            for (var position = forward.Chain.Count - 1; position >= 0; position--)
            {
                chain.Add(forward.Chain[position]);
            }
            chain.Add(pipe.ElementId);
            chain.AddRange(backward.Chain);

            var startReason = forward.Reason;
            var endReason = backward.Reason;

            // The end with the stronger start preference becomes the start. On a tie
            // the walk's own order is kept, so a run does not flip direction on a
            // change elsewhere in the model.
            if (StartPreference(endReason) > StartPreference(startReason))
            {
                // The swap happens only on a strictly higher preference, so a tie keeps the
                // forward end as the start.
                chain.Reverse();
                (startReason, endReason) = (endReason, startReason);
            }

            runs.Add(new PipeRun
            {
                RunId = $"P-Run-{runs.Count + 1}",
                Members = chain.Select((elementId, position) =>
                    new PipeRunMember { ElementId = elementId, Kind = nodes[elementId].Kind, PositionInRun = position }).ToList(),
                StartReason = startReason,
                EndReason = endReason,
            });
        }

        return new PipeRunResult
        {
            Runs = runs,
            Pairings = pairings.Values.OrderBy(pairing => pairing.ElementId).ToList(),
            UnusedElementIds = nodes.Keys.Where(id => !claimed.Contains(id)).OrderBy(id => id).ToList(),
            Diagnostics = diagnostics,
            OutOfScopeNeighbourIds = CollectOutOfScopeNeighbours(nodes),
            SoftJoins = softJoins.OrderBy(entry => entry.Key.ElementId).ThenBy(entry => entry.Key.ConnectorId)
                .Select(entry => new PipeRunSoftJoin
                {
                    ElementId = entry.Key.ElementId,
                    ConnectorId = entry.Key.ConnectorId,
                    OtherElementId = entry.Value.ElementId,
                    OtherConnectorId = entry.Value.ConnectorId,
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Raw connectedTo ids in the same file that did not resolve to an
    /// input node, i.e. references that point outside this discovery's
    /// scope.
    /// </summary>
    private static List<ElementKey> CollectOutOfScopeNeighbours(IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        var outside = new HashSet<ElementKey>();

        foreach (var node in nodes.Values)
        {
            foreach (var connector in node.Connectors)
            {
                foreach (var linkedId in connector.ConnectedToElementIds)
                {
                    // Only an id in this scope's own file can be a link
                    // blind spot. A reference to another discovery's file
                    // is that other discovery's business, not this one's.
                    if (linkedId.LinkInstanceId == node.ElementId.LinkInstanceId && !nodes.ContainsKey(linkedId))
                    {
                        outside.Add(linkedId);
                    }
                }
            }
        }

        return outside.OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Pairs free ends across boundaries that Revit never joined. Runs
    /// over every node rather than just the pipes.
    /// </summary>
    private static Dictionary<ConnectorKey, ConnectorKey> BuildSoftJoins(
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes,
        List<PipeRunDiagnostic> diagnostics)
    {
        var softJoins = new Dictionary<ConnectorKey, ConnectorKey>();

        var freeEnds = CollectFreeEnds(nodes);
        // With fewer than two free ends there is nothing to pair, so no diagnostics are produced
        // either.
        if (freeEnds.Count < 2)
        {
            return softJoins;
        }

        // The candidate is the single nearest free end on another element in
        // the same file, and the pair still has to be mutually each other's
        // nearest. An exact distance tie leaves the end free and is reported.
        var nearestOf = BuildUniqueNearestLookup(freeEnds, diagnostics);

        foreach (var end in freeEnds)
        {
            // A null entry means either a tie or no candidate at all. Both leave the end free.
            if (!nearestOf.TryGetValue(end.Key, out var nearestIndex) || nearestIndex is null)
            {
                continue;
            }

            var other = freeEnds[nearestIndex.Value];
            var order = other.Key.ElementId.CompareTo(end.Key.ElementId);
            // Nearest never lies on the same element, so the equal-element branch only keeps the
            // ordering total.
            if (order < 0 || (order == 0 && other.Key.ConnectorId < end.Key.ConnectorId))
            {
                // Handle each pair once, from the lower key.
                continue;
            }

            // Both ends must name each other as nearest. A one-sided nearest is left for the
            // near-miss report.
            if (!nearestOf.TryGetValue(other.Key, out var backPointer) || backPointer == null || !freeEnds[backPointer.Value].Key.Equals(end.Key))
            {
                continue;
            }

            // The origins are compared straight against the millimetre limits, so they must be in
            // millimetres.
            var gap = Math.Sqrt(DistanceSquared(end.Connector.Origin, other.Connector.Origin));
            if (gap > SoftJoinMaxGapMm)
            {
                continue;
            }

            // The null-forgiving operator holds because free ends without a direction were dropped
            // when collected.
            var facingDot = Dot(end.Connector.Direction!, other.Connector.Direction!);
            // Under 0.5 mm the ends count as one point and direction is not checked. Above it they
            // must nearly oppose. Example: a gap of 0.3 mm with a dot of 0.2 joins, but a gap of 2
            // mm needs a dot of -0.85 or lower.
            if (gap > SoftJoinCoincidentGapMm && facingDot > SoftJoinMaxFacingDot)
            {
                continue;
            }

            if (!AreDiametersCompatible(end, other))
            {
                continue;
            }

            // The join is stored in both directions so the walk can find it from either end.
            softJoins[end.Key] = other.Key;
            softJoins[other.Key] = end.Key;

            diagnostics.Add(new PipeRunDiagnostic
            {
                Code = "SoftJoinAdded",
                ElementId = end.Key.ElementId,
                Message = $"Soft-joined free ends E{end.Key.ElementId}.c#{end.Key.ConnectorId} <-> " +
                          $"E{other.Key.ElementId}.c#{other.Key.ConnectorId} " +
                          $"(gap={gap:F2}mm facingDot={facingDot:F3}).",
            });
        }

        // This runs after joining so that joined ends are skipped.
        ReportNearMisses(freeEnds, nearestOf, softJoins, diagnostics);

        return softJoins;
    }

    /// <summary>
    /// Each boundary the scan almost joined says exactly which rule broke.
    /// A free end with nobody in <see cref="SoftJoinNearMissWindowMm"/> is
    /// not a near-miss and is not reported.
    /// </summary>
    private static void ReportNearMisses(
        IReadOnlyList<FreeEnd> freeEnds,
        IReadOnlyDictionary<ConnectorKey, int?> nearest,
        IReadOnlyDictionary<ConnectorKey, ConnectorKey> softJoins,
        List<PipeRunDiagnostic> diagnostics)
    {
        foreach (var end in freeEnds)
        {
            // A rejected pair that is mutual is reported once from each side, so it produces two
            // diagnostics.
            if (softJoins.ContainsKey(end.Key) ||
                !nearest.TryGetValue(end.Key, out var nearestIndex) ||
                nearestIndex is null)
            {
                continue;
            }

            var other = freeEnds[nearestIndex.Value];
            var gap = Math.Sqrt(DistanceSquared(end.Connector.Origin, other.Connector.Origin));
            // Ends with nothing within 50 mm are left out so they do not bury the real
            // near-misses.
            if (gap > SoftJoinNearMissWindowMm)
            {
                continue;
            }

            string reason;
            // Gap is reported before mutuality, so a far pair is described by its gap even if it
            // is also not mutual.
            if (gap > SoftJoinMaxGapMm)
            {
                reason = $"gap {gap:F2}mm is over {SoftJoinMaxGapMm}mm";
            }
            else if (nearest.TryGetValue(other.Key, out var back) && back is not null && freeEnds[back.Value].Key.Equals(end.Key))
            {
                var facing = Dot(end.Connector.Direction!, other.Connector.Direction!);
                if (gap > SoftJoinCoincidentGapMm && facing > SoftJoinMaxFacingDot)
                {
                    reason = $"facingDot {facing:F3} is over {SoftJoinMaxFacingDot} " +
                             "(the ends do not point at each other)";
                }
                else if (!AreDiametersCompatible(end, other))
                {
                    var a = SoftJoinDiameter(end);
                    var b = SoftJoinDiameter(other);
                    reason = a is null || b is null
                        ? $"diameters {DescribeDiameter(a)} vs {DescribeDiameter(b)} " +
                          "— a missing size is not agreement"
                        : $"diameters {DescribeDiameter(a)} vs {DescribeDiameter(b)} " +
                          $"differ by more than {SoftJoinDiameterToleranceMm}mm";
                }
                else
                {
                    // Every rule passes for this pair, so there is no rejection to report.
                    continue;
                }
            }
            else
            {
                // The other end has this end as a candidate, so its null entry can only come from
                // a tie.
                reason = "not mutual: its nearest is " +
                         (nearest.TryGetValue(other.Key, out var theirs) && theirs is not null
                             ? Describe(freeEnds[theirs.Value].Key)
                             : "nothing (tied)");
            }

            diagnostics.Add(new PipeRunDiagnostic
            {
                Code = "SoftJoinRejected",
                ElementId = end.Key.ElementId,
                Message = $"{Describe(end.Key)} did not soft-join {Describe(other.Key)} " +
                          $"(gap={gap:F2}mm): {reason}.",
            });
        }
    }

    private static string Describe(ConnectorKey key) => $"E{key.ElementId}.c#{key.ConnectorId}";

    private static string DescribeDiameter(double? millimetres) =>
        millimetres is null ? "missing" : $"{millimetres.Value:F1}";

    /// <summary>
    /// Every connector that is not connected and carries a direction, in
    /// a deterministic order — element id, then connector id — so the
    /// nearest-free-end tie-breaks below cannot depend on document
    /// iteration order.
    /// </summary>
    private static List<FreeEnd> CollectFreeEnds(
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        var freeEnds = new List<FreeEnd>();

        // Sorting by element id fixes the list order that the index lookups and tie reports rely
        // on.
        foreach (var node in nodes.Values.OrderBy(node => node.ElementId))
        {
            foreach (var connector in node.Connectors)
            {
                // A connected connector is not free. A free end needs a direction for the facing
                // test.
                if (connector.IsConnected || connector.Direction is null)
                {
                    continue;
                }

                freeEnds.Add(new FreeEnd(
                    new ConnectorKey(node.ElementId, connector.Id),
                    connector,
                    node));
            }
        }

        return freeEnds;
    }

    /// <summary>
    /// Finds, for each free end, its single nearest free end on another
    /// element in the same file. An exact distance tie (<c>==</c>, not a
    /// margin) is not broken by list order: the end is mapped to nothing
    /// and the tie is reported as a diagnostic.
    /// </summary>
    private static Dictionary<ConnectorKey, int?> BuildUniqueNearestLookup(
        IReadOnlyList<FreeEnd> freeEnds,
        List<PipeRunDiagnostic> diagnostics)
    {
        var lookup = new Dictionary<ConnectorKey, int?>(freeEnds.Count);

        for (var index = 0; index < freeEnds.Count; index++)
        {
            int? best = null;
            var bestDistanceSquared = double.PositiveInfinity;
            var tied = false;

            for (var candidateIndex = 0; candidateIndex < freeEnds.Count; candidateIndex++)
            {
                // Ends on the same element, or in a different file, are never candidates.
                if (freeEnds[candidateIndex].Key.ElementId == freeEnds[index].Key.ElementId ||
                    freeEnds[candidateIndex].Key.ElementId.LinkInstanceId != freeEnds[index].Key.ElementId.LinkInstanceId)
                {
                    continue;
                }

                var distance = DistanceSquared(freeEnds[index].Connector.Origin, freeEnds[candidateIndex].Connector.Origin);
                if (distance < bestDistanceSquared)
                {
                    bestDistanceSquared = distance;
                    best = candidateIndex;
                    tied = false;
                }
                else if (best is not null && distance == bestDistanceSquared)
                {
                    tied = true;
                }
            }

            if (tied)
            {
                // On a tie, mapping to null keeps either tied end from winning by list position.
                lookup[freeEnds[index].Key] = null;
                diagnostics.Add(new PipeRunDiagnostic
                {
                    Code = "SoftJoinNearestTie",
                    ElementId = freeEnds[index].Key.ElementId,
                    Message = $"Soft-join skipped: free end E{freeEnds[index].Key.ElementId}." +
                              $"c#{freeEnds[index].Key.ConnectorId} has two equally near free ends.",
                });
            }
            else
            {
                // This is also null when no other element in the same file has a free end, which
                // the walk treats like a tie.
                lookup[freeEnds[index].Key] = best;
            }
        }

        return lookup;
    }

    /// <summary>
    /// A pipe's own nominal size wins over its connector. Other kinds try the connector first. Zero
    /// and negative values count as absent. Example: a fitting with connector size 0 and nominal 50
    /// gives 50.
    /// </summary>
    private static double? SoftJoinDiameter(FreeEnd end) =>
        end.Node.Kind == PipeRunNodeKind.Pipe && end.Node.NominalDiameterMm is > 0
            ? end.Node.NominalDiameterMm
            : end.Connector.Diameter is > 0
                ? end.Connector.Diameter
                : end.Node.NominalDiameterMm is > 0
                    ? end.Node.NominalDiameterMm
                    : null;

    private static bool AreDiametersCompatible(FreeEnd first, FreeEnd second)
    {
        var firstDiameter = SoftJoinDiameter(first);
        var secondDiameter = SoftJoinDiameter(second);
        // Both sides need a size, and the tolerance is inclusive. Example: 50 vs 53 joins, but 50
        // vs 53.5 does not.
        return firstDiameter is not null && secondDiameter is not null &&
               Math.Abs(firstDiameter.Value - secondDiameter.Value) <= SoftJoinDiameterToleranceMm;
    }

    private static WalkResult Walk(
        ElementKey fromElementId,
        int? exitConnectorId,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes,
        IReadOnlyDictionary<ElementKey, PipeRunNodePairing> pairings,
        IReadOnlyDictionary<ConnectorKey, ConnectorKey> softJoins,
        HashSet<ElementKey> claimed)
    {
        var chain = new List<ElementKey>();

        // A pipe with fewer than two connectors has no pair. It still forms a run of one member.
        if (exitConnectorId is null)
        {
            return new WalkResult(chain, PipeRunEndReason.NoThroughPath);
        }

        var currentElementId = fromElementId;
        var currentConnectorId = exitConnectorId.Value;

        while (true)
        {
            var step = FindNeighbour(currentElementId, currentConnectorId, nodes, softJoins);
            if (step is null)
            {
                // The reason comes from the exit connector of the last element reached, not from
                // any neighbour.
                return new WalkResult(chain, ReasonForDeadEnd(nodes[currentElementId], currentConnectorId, nodes));
            }

            var neighbourPairing = pairings[step.Value.NeighbourId];
            // This is null when the neighbour has no through pair, or when the walk came in on a
            // connector outside that pair, such as the branch of a tee.
            var exitTowardNeighbour = ThroughPartner(neighbourPairing, step.Value.EntryConnectorId);

            if (exitTowardNeighbour is null)
            {
                // The stopping neighbour is neither added to the chain nor claimed. It stays free
                // for its own run and can show up in the unused ids.
                return new WalkResult(chain,
                    nodes[step.Value.NeighbourId].Kind == PipeRunNodeKind.Equipment
                        ? PipeRunEndReason.MeetsEquipment
                        : PipeRunEndReason.NoThroughPath);
            }

            // The claim comes after the through check, so a node the walk stops at without passing
            // through is never claimed. A loop ends here when it reaches the starting pipe again.
            // The backward walk then stops at once, because its first neighbour is already
            // claimed.
            if (!claimed.Add(step.Value.NeighbourId))
            {
                return new WalkResult(chain, PipeRunEndReason.AlreadyInARun);
            }

            chain.Add(step.Value.NeighbourId);
            currentElementId = step.Value.NeighbourId;
            currentConnectorId = exitTowardNeighbour.Value;
        }
    }

    private static PipeRunEndReason ReasonForDeadEnd(
        PipeRunInputNode node,
        int exitConnectorId,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        var connector = node.Connectors.FirstOrDefault(c => c.Id == exitConnectorId);
        // An unconnected exit lands here only when no soft join was found for it.
        if (connector is null || !connector.IsConnected || connector.ConnectedToElementIds.Count == 0)
        {
            return PipeRunEndReason.OpenConnector;
        }

        // This checks scope by id alone. An in-scope id means a neighbour that does not point
        // back.
        return connector.ConnectedToElementIds.Any(nodes.ContainsKey)
            ? PipeRunEndReason.NeighbourDoesNotContinue
            : PipeRunEndReason.NeighbourNotInScope;
    }

    private static NeighbourStep? FindNeighbour(
        ElementKey elementId,
        int exitConnectorId,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes,
        IReadOnlyDictionary<ConnectorKey, ConnectorKey> softJoins)
    {
        var connector = nodes[elementId].Connectors.FirstOrDefault(connector => connector.Id == exitConnectorId);
        if (connector is null)
        {
            return null;
        }

        // A connector Revit left unconnected can still continue through a soft join.
        if (!connector.IsConnected)
        {
            return softJoins.TryGetValue(new ConnectorKey(elementId, exitConnectorId), out var joined)
                ? new NeighbourStep(joined.ElementId, joined.ConnectorId)
                : null;
        }

        NeighbourStep? best = null;
        var bestDistance = double.MaxValue;

        // A connector can carry more than one id in connectedTo. Of the
        // in-scope neighbours in the same file, the connector that points
        // back at this element and lies nearest to this connector is the
        // one the run keeps walking from.
        foreach (var neighbourId in connector.ConnectedToElementIds)
        {
            // Ids in another file, or outside the input, cannot be walked into.
            if (neighbourId.LinkInstanceId != elementId.LinkInstanceId || !nodes.TryGetValue(neighbourId, out var neighbour))
            {
                continue;
            }

            foreach (var neighbourConnector in neighbour.Connectors)
            {
                // Only a neighbour connector that lists this element back can be the entry.
                if (!neighbourConnector.ConnectedToElementIds.Contains(elementId))
                {
                    continue;
                }

                var distance = DistanceSquared(neighbourConnector.Origin, connector.Origin);
                // The strict comparison means that among equally near connectors, the first one
                // seen wins.
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = new NeighbourStep(neighbourId, neighbourConnector.Id);
            }
        }

        return best;
    }

    private static int? ThroughPartner(PipeRunNodePairing pairing, int connectorId)
    {
        if (!pairing.HasThroughPath)
        {
            return null;
        }

        if (pairing.FirstConnectorId == connectorId)
        {
            return pairing.SecondConnectorId;
        }

        if (pairing.SecondConnectorId == connectorId)
        {
            return pairing.FirstConnectorId;
        }

        // The entry connector is not in the through pair, so the walk does not continue past it.
        return null;
    }

    /// <summary>
    /// How preferable a reason is as a run's <em>start</em>. Meeting
    /// equipment ranks highest, a neighbour that does not continue next,
    /// and every other reason last.
    /// </summary>
    private static int StartPreference(PipeRunEndReason reason) => reason switch
    {
        PipeRunEndReason.NeighbourDoesNotContinue => 1,
        PipeRunEndReason.MeetsEquipment => 2,
        _ => 0,
    };

    /// <summary>
    /// Which connectors of a node are its through pair — the two to keep
    /// walking across. Equipment has none. Two connectors is unambiguous;
    /// three or more is decided by direction when every connector has one,
    /// and by spacing otherwise.
    /// </summary>
    private static PipeRunNodePairing PairThroughConnectors(PipeRunInputNode node)
    {
        var connectors = node.Connectors;

        if (node.Kind == PipeRunNodeKind.Equipment)
        {
            // An equipment box's connectors are its nozzles, not its ports,
            // so a run is never walked through it.
            return new PipeRunNodePairing { ElementId = node.ElementId, Basis = PipeRunPairingBasis.NoThroughPath };
        }

        // With fewer than two connectors there is nothing to walk across.
        if (connectors.Count < 2)
        {
            return new PipeRunNodePairing { ElementId = node.ElementId, Basis = PipeRunPairingBasis.NoThroughPath };
        }

        // Two connectors are paired in the order they are listed.
        if (connectors.Count == 2)
        {
            return new PipeRunNodePairing
            {
                ElementId = node.ElementId,
                Basis = PipeRunPairingBasis.TwoConnectors,
                FirstConnectorId = connectors[0].Id,
                SecondConnectorId = connectors[1].Id,
            };
        }

        var allDirected = connectors.All(connector => connector.Direction is not null);

        (RawConnector First, RawConnector Second)? opposing = null;
        var bestOpposition = double.MaxValue;

        for (var first = 0; first < connectors.Count; first++)
        {
            for (var second = first + 1; second < connectors.Count; second++)
            {
                var a = connectors[first];
                var b = connectors[second];

                // Lower is more opposed. With directions available the dot product of
                // the outward directions is what "points in opposite ways" means; without
                // them, straight-line spacing between the connectors is the fallback.
                var pairing = allDirected
                    ? Dot(a.Direction!, b.Direction!)
                    : -DistanceSquared(a.Origin, b.Origin);

                // The strict comparison keeps the earliest pair in list order when scores tie.
                if (pairing >= bestOpposition)
                {
                    continue;
                }

                bestOpposition = pairing;
                opposing = (a, b);
            }
        }

        return new PipeRunNodePairing
        {
            ElementId = node.ElementId,
            Basis = allDirected ? PipeRunPairingBasis.OppositeDirections : PipeRunPairingBasis.NearestEndToEnd,
            FirstConnectorId = opposing?.First.Id,
            SecondConnectorId = opposing?.Second.Id,
        };
    }

    private static double Dot(RawPoint first, RawPoint second) =>
        first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static double DistanceSquared(RawPoint first, RawPoint second)
    {
        var x = first.X - second.X;
        var y = first.Y - second.Y;
        var z = first.Z - second.Z;
        return x * x + y * y + z * z;
    }

    /// <summary>Keys on element id and connector id.</summary>
    private readonly record struct ConnectorKey(ElementKey ElementId, int ConnectorId);

    private readonly record struct FreeEnd(ConnectorKey Key, RawConnector Connector, PipeRunInputNode Node);

    /// <summary>The elements a walk added, in walk order, and why it stopped.</summary>
    private readonly record struct WalkResult(List<ElementKey> Chain, PipeRunEndReason Reason);

    private readonly record struct NeighbourStep(ElementKey NeighbourId, int EntryConnectorId);
}
