/*
 * Chooses the two end connectors of an elbow. A list of exactly two is returned as is and a
 * shorter one gives null. Larger lists are sorted by origin and grouped by direction, each member
 * within one degree of all others in its group. There must be exactly two groups, and the pair
 * from different groups whose origins lie farthest apart is returned. Any ambiguity gives null.
 */
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Math;

internal static class ElbowConnectorSelector
{
    private static readonly double SameDirectionCosine = System.Math.Cos(1.0 * System.Math.PI / 180);

    public static IReadOnlyList<T>? Select<T>(
        IReadOnlyList<T> connectors,
        System.Func<T, Point3D> origin,
        System.Func<T, Point3D> direction)
    {
        if (connectors.Count == 2)
        {
            return connectors;
        }

        if (connectors.Count < 2)
        {
            return null;
        }

        // Sorting by origin makes grouping and tie-breaking independent of input order.
        T[] ordered = connectors
            .OrderBy(c => origin(c).X)
            .ThenBy(c => origin(c).Y)
            .ThenBy(c => origin(c).Z)
            .ToArray();

        List<List<(T Connector, Point3D Unit)>> groups = [];
        foreach (T connector in ordered)
        {
            Point3D vector = direction(connector);
            if (vector == null)
            {
                return null;
            }

            double length = System.Math.Sqrt(
                vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
            if (length < 1e-9)
            {
                return null;
            }

            Point3D unit = new(
                vector.X / length,
                vector.Y / length,
                vector.Z / length);
            // A direction matching two groups is ambiguous, so the whole selection fails.
            List<(T Connector, Point3D Unit)>[] compatible = groups
                .Where(group => group.All(candidate =>
                    candidate.Unit.X * unit.X +
                    candidate.Unit.Y * unit.Y +
                    candidate.Unit.Z * unit.Z >= SameDirectionCosine))
                .ToArray();

            if (compatible.Length > 1)
            {
                return null;
            }

            if (compatible.Length == 1)
            {
                compatible[0].Add((connector, unit));
                continue;
            }

            // A third distinct direction means this is no simple two-ended elbow.
            if (groups.Count == 2)
            {
                return null;
            }

            groups.Add(new List<(T, Point3D)> { (connector, unit) });
        }

        if (groups.Count != 2)
        {
            return null;
        }

        double farthestDistance = -1;
        T[]? farthest = null;
        foreach ((T firstConnector, _) in groups[0])
        {
            foreach ((T secondConnector, _) in groups[1])
            {
                Point3D firstOrigin = origin(firstConnector);
                Point3D secondOrigin = origin(secondConnector);
                double dx = firstOrigin.X - secondOrigin.X;
                double dy = firstOrigin.Y - secondOrigin.Y;
                double dz = firstOrigin.Z - secondOrigin.Z;
                // Squared distance orders pairs the same as distance; with strict comparison the
                // first pair wins ties.
                double distance = dx * dx + dy * dy + dz * dz;
                if (distance <= farthestDistance)
                {
                    continue;
                }

                farthestDistance = distance;
                farthest = [firstConnector, secondConnector];
            }
        }

        return farthest;
    }
}
