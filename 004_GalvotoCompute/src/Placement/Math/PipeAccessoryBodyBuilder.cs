/*
 * Computes a rotated box around a pipe accessory. The run axis is the direction between the two
 * connectors farthest apart, or a lone connector's plan direction. The box is then fitted with
 * OBB.CoveringPointsInAxis to the plan outline plus two points for each connector, placed half its
 * cover width to either side along the perpendicular axis. ResolveRunAxis and BuildBody return
 * null when no axis or no points can be found.
 */
namespace Galvoto.Compute.Placement.Math;


/// <summary>
/// Builds an oriented body envelope for a pipe accessory, aligned with the run axis
/// through its connectors and covering the plan outline and the connector cover widths.
/// </summary>
public static class PipeAccessoryBodyBuilder
{
    /// <summary>
    /// A placed connector: its origin, optional outward plan direction, and the cover width
    /// spread across the run axis. The outward direction is only used when a single connector
    /// defines the run axis.
    /// </summary>
    public readonly record struct ConnectorCover(
        Point2D Origin,
        Vector2D? PlanDirection,
        double CoverWidthMm);

    public static Vector2D? ResolveRunAxis(IReadOnlyList<ConnectorCover> connectors)
    {
        if (connectors == null || connectors.Count == 0)
        {
            return null;
        }

        // pair is null with fewer than two connectors or when all origins coincide, and then the
        // single-connector fallback below is tried.
        var pair = FindFarthestConnectorPair(connectors);
        if (pair != null)
        {
            var segment = pair.Value.Item2.Origin - pair.Value.Item1.Origin;
            if (segment.Length > 0)
            {
                return segment.Normalize();
            }
        }

        // The plan direction is a fallback for exactly one connector only, so two or more
        // connectors at the same origin give null.
        if (connectors.Count == 1 && connectors[0].PlanDirection is { Length: > 0 } axis)
        {
            return axis.Normalize();
        }

        return null;
    }

    public static OBB? BuildBody(
        IReadOnlyList<ConnectorCover> connectors,
        IReadOnlyList<Point2D>? planOutline,
        Rect2D? boundingBox)
    {
        var axis = ResolveRunAxis(connectors);
        if (axis == null)
        {
            return null;
        }

        // Cover widths are spread along this axis, across the run.
        var secondaryAxis = axis.Value.Rotate90CCW();
        var points = CollectCoverPoints(connectors, planOutline, secondaryAxis, boundingBox);
        if (points.Count == 0)
        {
            return null;
        }

        return OBB.CoveringPointsInAxis(points, axis.Value);
    }

    private static List<Point2D> CollectCoverPoints(
        IReadOnlyList<ConnectorCover> connectors,
        IReadOnlyList<Point2D>? planOutline,
        Vector2D secondaryAxis,
        Rect2D? boundingBox)
    {
        // Capacity is the outline points plus two per connector.
        var points = new List<Point2D>((planOutline?.Count ?? 0) + connectors.Count * 2);
        if (planOutline != null)
        {
            points.AddRange(planOutline);
        }

        foreach (var connector in connectors)
        {
            // A 100 mm cover width adds points 50 mm either side of the origin.
            var half = connector.CoverWidthMm / 2d;
            points.Add(connector.Origin + secondaryAxis * half);
            points.Add(connector.Origin - secondaryAxis * half);
        }

        // Bounding box corners are used only when neither the outline nor the connectors added a
        // point.
        if (points.Count == 0 && boundingBox.HasValue)
        {
            var b = boundingBox.Value;
            points.Add(new Point2D(b.MinX, b.MinY));
            points.Add(new Point2D(b.MinX, b.MaxY));
            points.Add(new Point2D(b.MaxX, b.MinY));
            points.Add(new Point2D(b.MaxX, b.MaxY));
        }

        return points;
    }

    private static (ConnectorCover, ConnectorCover)? FindFarthestConnectorPair(
        IReadOnlyList<ConnectorCover> connectors)
    {
        if (connectors.Count < 2)
        {
            return null;
        }

        (ConnectorCover, ConnectorCover)? best = null;
        // Starting at zero with a strict comparison means coincident origins never form a pair,
        // and ties keep the first pair found. Squared distances give the same ordering without
        // square roots.
        var bestDist = 0d;
        for (var i = 0; i < connectors.Count - 1; i++)
        {
            for (var j = i + 1; j < connectors.Count; j++)
            {
                var d = connectors[j].Origin - connectors[i].Origin;
                var distSq = d.X * d.X + d.Y * d.Y;
                if (distSq > bestDist)
                {
                    bestDist = distSq;
                    best = (connectors[i], connectors[j]);
                }
            }
        }

        return best;
    }
}
