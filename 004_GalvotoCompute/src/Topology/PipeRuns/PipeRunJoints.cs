using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>Finds the joints between the pipes of a run and works out the measurements of its members.</summary>
public static class PipeRunJoints
{
    /// <summary>How close the ends of two connectors must be for them to count as touching.</summary>
    public const double TouchingToleranceMm = 5.0;

    /// <summary>
    /// The soft joins keyed on a member's connector, each leading to the matching connector of the member it is joined to.
    /// </summary>
    public static IReadOnlyDictionary<(ElementKey ElementId, int ConnectorId), (ElementKey ElementId, int ConnectorId)> SoftJoinLookup(
        IReadOnlyList<PipeRunSoftJoin>? joins)
    {
        var lookup = new Dictionary<(ElementKey, int), (ElementKey, int)>();
        if (joins == null) return lookup;
        // A later join with the same member connector replaces an earlier one. A join leads one
        // way only unless its reverse is listed too.
        foreach (var join in joins) lookup[(join.ElementId, join.ConnectorId)] = (join.OtherElementId, join.OtherConnectorId);
        return lookup;
    }

    /// <summary>
    /// The joints between a pipe and every other pipe it reaches from any of its connectors, directly or through fittings, each pipe reached once.
    /// </summary>
    public static IReadOnlyList<PipeRunJoint> From(
        PipeRunInputNode pipe,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> members,
        IReadOnlyDictionary<ElementKey, PipeRunNodePairing> pairings,
        IReadOnlyDictionary<(ElementKey ElementId, int ConnectorId), (ElementKey ElementId, int ConnectorId)>? softJoins = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(pairings);

        var joints = new List<PipeRunJoint>();
        var reached = new HashSet<ElementKey> { pipe.ElementId };

        // Follow every connector of the pipe to whatever it arrives at, through any number of fittings on the way.
        var frontier = new Stack<(PipeRunInputNode Node, RawConnector Exit)>();
        foreach (var connector in pipe.Connectors) frontier.Push((pipe, connector));
        while (frontier.Count > 0)
        {
            var (node, exit) = frontier.Pop();
            var arrival = ArrivalAcross(node, exit, members, softJoins);
            if (arrival == null) continue;
            var (next, connector) = arrival.Value;
            // Every node, fitting or pipe, is entered at most once. This stops cycles through
            // fittings, gives each reached pipe a single joint, and means a fitting reached a
            // second time is not walked again.
            if (!reached.Add(next.ElementId)) continue;

            if (next.Kind == PipeRunNodeKind.Pipe)
                joints.Add(new PipeRunJoint { From = pipe, To = next, At = MeetingPoint(pipe, next) });
            else
            {
                // Through anything else, the walk goes on only out of the connector paired with the one it arrived by.
                var through = ThroughPartner(next, connector, pairings);
                // A fitting without a pairing, or entered by a connector outside its pair, ends
                // the walk in that direction, so tees and equipment are not passed through.
                if (through != null) frontier.Push((next, through));
            }
        }
        return joints;
    }

    /// <summary>
    /// What a connector arrives at: the first member it reports a connection to, with that member's connector nearest to it; otherwise, when the
    /// connector reports itself unconnected, the member and connector a soft join leads to. Null when neither applies.
    /// </summary>
    private static (PipeRunInputNode Node, RawConnector Connector)? ArrivalAcross(
        PipeRunInputNode node,
        RawConnector exit,
        IReadOnlyDictionary<ElementKey, PipeRunInputNode> members,
        IReadOnlyDictionary<(ElementKey ElementId, int ConnectorId), (ElementKey ElementId, int ConnectorId)>? softJoins)
    {
        // Reported connections win over soft joins. A connection to an element that is not a
        // member is passed over, and the next reported one is tried.
        foreach (var connectedId in exit.ConnectedToElementIds)
            if (members.TryGetValue(connectedId, out var member) && NearestConnectorTo(exit.Origin, member) is { } joined)
                return (member, joined);

        // A connector that reports itself connected, but only to non-members, reaches nothing;
        // soft joins are used only for connectors that report no connection.
        if (exit.IsConnected) return null;
        if (softJoins == null || !softJoins.TryGetValue((node.ElementId, exit.Id), out var partner)) return null;
        if (!members.TryGetValue(partner.ElementId, out var other)) return null;
        foreach (var connector in other.Connectors)
            if (connector.Id == partner.ConnectorId) return (other, connector);
        return null;
    }

    /// <summary>The node's connector nearest the point; null when the node has none.</summary>
    private static RawConnector? NearestConnectorTo(RawPoint origin, PipeRunInputNode node)
    {
        RawConnector? nearest = null;
        var nearestDistanceSquared = double.MaxValue;
        foreach (var connector in node.Connectors)
        {
            var distanceSquared = DistanceSquared(origin, connector.Origin);
            // On equal distances the first connector in the node's order is kept.
            if (distanceSquared >= nearestDistanceSquared) continue;
            nearestDistanceSquared = distanceSquared;
            nearest = connector;
        }
        return nearest;
    }

    /// <summary>The connector paired with the entry connector by the node's pairing — none when the node has no through path, the entry is not one of the pair, or the paired connector is missing from the node's own connectors.</summary>
    private static RawConnector? ThroughPartner(PipeRunInputNode node, RawConnector entry, IReadOnlyDictionary<ElementKey, PipeRunNodePairing> pairings)
    {
        if (!pairings.TryGetValue(node.ElementId, out var pairing) || !pairing.HasThroughPath) return null;
        var partnerId = entry.Id == pairing.FirstConnectorId
            ? pairing.SecondConnectorId
            : entry.Id == pairing.SecondConnectorId ? pairing.FirstConnectorId : null;
        if (partnerId == null) return null;
        foreach (var connector in node.Connectors)
            if (connector.Id == partnerId.Value) return connector;
        return null;
    }

    /// <summary>
    /// The midpoint between the nearest pair of connectors of the two nodes; the origin when either node has no connector.
    /// </summary>
    public static RawPoint MeetingPoint(PipeRunInputNode from, PipeRunInputNode to)
    {
        RawPoint? bestFrom = null, bestTo = null;
        var best = double.MaxValue;
        foreach (var a in from.Connectors)
            foreach (var b in to.Connectors)
            {
                var distance = DistanceSquared(a.Origin, b.Origin);
                if (distance >= best) continue;
                best = distance;
                bestFrom = a.Origin;
                bestTo = b.Origin;
            }
        // With no connector on either side there is no pair, and the origin (0, 0, 0) is returned.
        if (bestFrom == null || bestTo == null) return new RawPoint(0, 0, 0);
        return new RawPoint((bestFrom.X + bestTo.X) / 2.0, (bestFrom.Y + bestTo.Y) / 2.0, (bestFrom.Z + bestTo.Z) / 2.0);
    }

    /// <summary>
    /// The two connector origins of the node that lie farthest apart. Null when the node has no two distinct connector origins.
    /// </summary>
    public static (RawPoint From, RawPoint To)? Extent(PipeRunInputNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        RawPoint? from = null, to = null;
        // Starting at zero and requiring a strictly longer distance means coincident origins never
        // form an extent. A node whose connectors all share one origin gives null.
        var longest = 0.0;
        foreach (var a in node.Connectors)
            foreach (var b in node.Connectors)
            {
                var distance = DistanceSquared(a.Origin, b.Origin);
                // Each pair is seen in both orders; the first order found is kept, so From is the
                // earlier connector.
                if (distance <= longest) continue;
                longest = distance;
                from = a.Origin;
                to = b.Origin;
            }
        return from != null && to != null ? (from, to) : null;
    }

    /// <summary>
    /// The diameter of a pipe in millimetres: its nominal diameter when positive, else the first positive diameter among its connectors. Null when
    /// there is none.
    /// </summary>
    public static double? DiameterOf(PipeRunInputNode pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);

        // The pattern rejects null, zero and negative values. A pipe with nominal diameter 0 and a
        // connector of 50 gives 50.
        if (pipe.NominalDiameterMm is > 0) return pipe.NominalDiameterMm;
        foreach (var connector in pipe.Connectors) if (connector.Diameter is > 0) return connector.Diameter;
        return null;
    }

    /// <summary>Squared distance between two points in this view's own model, in square millimetres.</summary>
    public static double DistanceSquared(RawPoint a, RawPoint b)
    {
        var (dx, dy, dz) = (a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// The run's members found among the input nodes, keyed by element; members without a node are skipped.
    /// </summary>
    public static Dictionary<ElementKey, PipeRunInputNode> MembersOf(PipeRun run, IReadOnlyDictionary<ElementKey, PipeRunInputNode> nodes)
    {
        var members = new Dictionary<ElementKey, PipeRunInputNode>();
        foreach (var member in run.Members)
            if (nodes.TryGetValue(member.ElementId, out var node)) members[member.ElementId] = node;
        return members;
    }
}
