/*
 * Picks the endpoint connectors of a duct node, trying three rules in order. With two or fewer
 * connectors, all of them are returned. Otherwise, if the duct has both a start and an end point,
 * the connector nearest each point is chosen, provided the two differ. If neither rule applies,
 * the pair of connectors farthest apart is used. Every path ends in ConnectorSet, which copies
 * each chosen connector into an endpoint record, sorts the records by connector id and attaches a
 * reason string.
 */
using Galvoto.Compute.Pipeline;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Resolves geometric endpoints for two-connector ducts and farthest-pair fallback otherwise.
/// </summary>
public sealed class DuctPrimaryConnectorResolver : IDuctPrimaryConnectorResolver
{
    /// <inheritdoc />
    public DuctPrimaryConnectorSet Resolve(DuctTopologyNode node)
    {
        Guard.ThrowIfNull(node);
        IReadOnlyList<RawConnector> connectors = node.Input.Connectors;
        if (connectors.Count <= 2)
        {
            return ConnectorSet(node.Input.ElementId, connectors, "Duct has two or fewer connectors; all connectors are primary endpoint candidates.");
        }

        if (node.Input.StartPoint is not null && node.Input.EndPoint is not null)
        {
            // MinBy keeps the first of several equally near connectors, so ties go to list order.
            // Squared distance ranks the same as true distance without a square root.
            RawConnector? nearestStart = connectors.MinBy(
                connector => DistanceSquared(connector.Origin, node.Input.StartPoint));
            RawConnector? nearestEnd = connectors.MinBy(
                connector => DistanceSquared(connector.Origin, node.Input.EndPoint));
            // If one connector is nearest to both points, a single endpoint would come out, so
            // this case falls through to the farthest-pair search.
            if (nearestStart is not null && nearestEnd is not null && nearestStart.Id != nearestEnd.Id)
            {
                return ConnectorSet(
                    node.Input.ElementId,
                    [nearestStart, nearestEnd],
                    "Selected connectors closest to duct start/end points.");
            }
        }

        IReadOnlyList<RawConnector> farthestPair = FindFarthestPair(connectors);
        return ConnectorSet(
            node.Input.ElementId,
            farthestPair,
            "Selected farthest connector pair as endpoint fallback.");
    }

    private static DuctPrimaryConnectorSet ConnectorSet(
        Elements.ElementKey elementId,
        IReadOnlyList<RawConnector> connectors,
        string reason)
        => new()
        {
            ElementId = elementId,
            Endpoints = connectors
                .Select(connector => new DuctPrimaryConnector
                {
                    ElementId = elementId,
                    ConnectorId = connector.Id,
                    Origin = connector.Origin,
                    IsConnected = connector.IsConnected,
                })
                .OrderBy(connector => connector.ConnectorId)
                .ToArray(),
            PolicyReason = reason,
        };

    private static IReadOnlyList<RawConnector> FindFarthestPair(IReadOnlyList<RawConnector> connectors)
    {
        if (connectors.Count <= 2)
        {
            return connectors;
        }

        RawConnector? first = null;
        RawConnector? second = null;
        // Starting below every real distance means the first pair examined is always recorded.
        double maxDistance = double.NegativeInfinity;
        for (int i = 0; i < connectors.Count; i++)
        {
            for (int j = i + 1; j < connectors.Count; j++)
            {
                double distance = DistanceSquared(connectors[i].Origin, connectors[j].Origin);
                // The comparison is strict, so among equally distant pairs the first in index
                // order wins. For (0,0,0), (3,4,0) and (6,0,0) the squared distances are 25, 36
                // and 25, so the first and third connectors are chosen.
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    first = connectors[i];
                    second = connectors[j];
                }
            }
        }

        return first is not null && second is not null
            ? [first, second]
            : [];
    }

    private static double DistanceSquared(RawPoint first, RawPoint second)
    {
        double dx = first.X - second.X;
        double dy = first.Y - second.Y;
        double dz = first.Z - second.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}
