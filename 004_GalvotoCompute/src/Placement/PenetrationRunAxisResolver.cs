/*
 * Picks one unit direction for a host's run. It uses the connectors when they agree on an axis,
 * else the instance facing axis when it has length, else the footprint's primary axis, and returns
 * null when none gives a usable direction.
 */
using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Resolves a host facing axis for run geometry. Connector directions are authoritative when
/// available; the instance facing axis is next; footprint orientation is a
/// last-resort heuristic for hosts without a trustworthy family transform.
/// </summary>
internal static class PenetrationRunAxisResolver
{
    private const double MinimumAxisLength = 1.0e-6;

    internal static Vector2D? Resolve(ElementPlacementGeometry geometry)
    {
        if (ResolveFromConnectors(geometry.Connectors) is { } connectorAxis)
        {
            return connectorAxis;
        }

        if (geometry.InstanceFacingAxis is { } instanceAxis
            && instanceAxis.Length >= MinimumAxisLength)
        {
            return instanceAxis.Normalize();
        }

        return ResolveFromFootprint(geometry);
    }

    /// <summary>
    /// Averages axes rather than directions by doubling each angle, so connectors facing opposite
    /// ways along one run reinforce each other instead of cancelling. Example: (1,0) and (-1,0)
    /// double to 0 and 2π, summing to (2,0) for heading 0 and result (1,0).
    /// </summary>
    private static Vector2D? ResolveFromConnectors(System.Collections.Generic.IReadOnlyList<ConnectorInfo>? connectors)
    {
        if (connectors is null || connectors.Count == 0)
        {
            return null;
        }

        var sumCos = 0.0;
        var sumSin = 0.0;
        var used = 0;

        foreach (var connector in connectors)
        {
            var direction = connector.Direction;
            if (direction.Length < MinimumAxisLength)
            {
                continue;
            }

            var angle = System.Math.Atan2(direction.Y, direction.X);
            sumCos += System.Math.Cos(2.0 * angle);
            sumSin += System.Math.Sin(2.0 * angle);
            used++;
        }

        if (used == 0)
        {
            return null;
        }

        var average = new Vector2D(sumCos, sumSin);
        // Directions that cancel leave no dominant axis and yield null. For example, (1,0) and
        // (0,1) have doubled angles of 0 and π.
        if (average.Length < MinimumAxisLength)
        {
            return null;
        }

        // Halving undoes the doubling. The heading falls in (-90°, 90°], so this range fixes the
        // sign of the result, not any connector.
        var heading = System.Math.Atan2(sumSin, sumCos) / 2.0;
        return new Vector2D(System.Math.Cos(heading), System.Math.Sin(heading));
    }

    private static Vector2D? ResolveFromFootprint(ElementPlacementGeometry geometry)
    {
        var primary = geometry.PrimaryAxis;
        if (primary.Length < MinimumAxisLength)
        {
            return null;
        }

        primary = primary.Normalize();
        // Ties keep the primary axis. When the primary extent is the larger, the axis is turned
        // 90° counterclockwise: extents 400 and 100 return the rotated axis.
        return geometry.PrimaryExtent <= geometry.SecondaryExtent ? primary : primary.Rotate90CCW();
    }
}
