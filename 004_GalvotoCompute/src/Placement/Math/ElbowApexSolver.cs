/*
 * Fits a circular arc into the corner where two connector axes meet in a plane. TryResolveFrame
 * intersects the lines through both connectors to get the apex, unit legs from the apex toward
 * each connector, their lengths and the interior angle. TryResolveArc then picks the tangent
 * distance, measured from the apex along each leg, from a requested radius, from end extensions,
 * from equal legs or from source connectors lying on the legs. BuildArc turns the frame and that
 * distance into centre, radius, angles and leftover straight lengths. Radius and tangent distance
 * follow r = t·tan(θ/2), and radii outside 10 to 10,000 give null.
 */
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Math;

public static class ElbowApexSolver
{
    /// <summary>
    /// In radians; frames nearly straight or folded back are rejected, since tan(θ/2) then runs
    /// toward zero or infinity.
    /// </summary>
    private const double MinimumInteriorAngle = 0.05;

    internal static ElbowArc? TryResolveArc(
        Point2D start, Vector2D? outwardStart, Point2D end, Vector2D? outwardEnd,
        double? topExtension, double? bottomExtension,
        IReadOnlyList<(Point2D Origin, Vector2D? Direction)>? sourceConnectors = null,
        double? centerlineRadiusMm = null)
    {
        // Cosine of one degree: two unit vectors whose dot product reaches it lie within one
        // degree of each other.
        double directionTolerance = System.Math.Cos(System.Math.PI / 180);
        double tangentDistance;
        // Each outward axis must point from the apex toward its own connector within one degree,
        // otherwise that connector faces away from the corner.
        if (outwardStart is not { } os || outwardEnd is not { } oe ||
            !TryResolveFrame(start, os, end, oe, out ElbowApexFrame frame) ||
            os.Normalize().DotProduct(frame.DirectionA) < directionTolerance ||
            oe.Normalize().DotProduct(frame.DirectionB) < directionTolerance)
        {
            return null;
        }

        if (centerlineRadiusMm is double requestedRadius)
        {
            // Example: at a 90° corner tan(45°) is 1, so a radius of 500 gives a tangent distance
            // of 500.
            if (requestedRadius is < 10 or > 10_000)
            {
                return null;
            }

            tangentDistance = TangentDistanceFromRadius(frame, centerlineRadiusMm.Value);
        }
        else if (topExtension is not null || bottomExtension is not null)
        {
            // A missing extension counts as zero. Example: legs 800 and 600 with extensions 100
            // and 200 give t = (1400 − 300) / 2 = 550.
            tangentDistance = TangentDistanceFromExtensions(
                frame,
                topExtension ?? 0,
                bottomExtension ?? 0);
        }
        else if (System.Math.Abs(frame.LegLengthA - frame.LegLengthB) <= 1)
        {
            // Legs equal within 1: the arc spans the whole corner and no straight length is left
            // at either end.
            tangentDistance = (frame.LegLengthA + frame.LegLengthB) / 2;
        }
        else
        {
            // With unequal legs and no radius, extensions or connectors, no tangent distance can
            // be chosen.
            if (sourceConnectors is null)
            {
                return null;
            }

            // Each list starts with the full leg, meaning an arc that ends at the connector
            // itself.
            List<double> distancesA = [frame.LegLengthA];
            List<double> distancesB = [frame.LegLengthB];
            foreach ((Point2D origin, Vector2D? direction) in sourceConnectors)
            {
                if (direction is not { } connectorDirection)
                {
                    continue;
                }

                // Both legs are tested for every connector, and the local function reads this
                // connector's offset and direction.
                Vector2D normalizedDirection = connectorDirection.Normalize();
                Vector2D offset = origin - frame.Apex;
                AppendDistance(frame.DirectionA, frame.LegLengthA, distancesA);
                AppendDistance(frame.DirectionB, frame.LegLengthB, distancesB);

                void AppendDistance(Vector2D leg, double length, List<double> distances)
                {
                    // A connector counts for a leg when it points along the leg within one degree,
                    // lies within 1 of the leg line, and sits more than 1 from the apex but no
                    // farther than the leg length plus 1.
                    double distance = offset.DotProduct(leg);
                    if (normalizedDirection.DotProduct(leg) >= directionTolerance &&
                        System.Math.Abs(offset.DotProduct(leg.Rotate90CCW())) <= 1 &&
                        distance > 1 && distance <= length + 1)
                    {
                        distances.Add(distance);
                    }
                }
            }

            // Pairs every A candidate with every B candidate and keeps pairs within 1. Example: A
            // {800, 500} and B {600, 500} leave only (500, 500), giving 500.
            double[] compatible = distancesA
                .SelectMany(_ => distancesB, (a, b) => (A: a, B: b))
                .Where(candidate => System.Math.Abs(candidate.A - candidate.B) <= 1)
                .Select(candidate => (candidate.A + candidate.B) / 2)
                .ToArray();
            // No agreeing pair, or agreeing pairs more than 1 apart, leaves the corner ambiguous.
            if (compatible.Length == 0 || compatible.Max() - compatible.Min() > 1)
            {
                return null;
            }

            tangentDistance = compatible.Average();
        }

        // The tangent points must fall on both legs, with 1 of tolerance past the connectors.
        if (tangentDistance <= 0 ||
            tangentDistance > frame.LegLengthA + 1 ||
            tangentDistance > frame.LegLengthB + 1)
        {
            return null;
        }

        // The extension, equal-leg and connector paths have not checked the radius yet.
        double resultingRadius = RadiusFromTangentDistance(frame, tangentDistance);
        return resultingRadius is >= 10 and <= 10_000 ? BuildArc(frame, tangentDistance) : null;
    }

    /// <summary>
    /// Fails with a default frame when an axis is degenerate, the lines are parallel, a connector
    /// sits on the apex or the angle falls outside the allowed range.
    /// </summary>
    public static bool TryResolveFrame(
        Point2D connectorA, Vector2D axisA,
        Point2D connectorB, Vector2D axisB, out ElbowApexFrame frame)
    {
        frame = default;
        Vector2D directionA = axisA.Normalize();
        Vector2D directionB = axisB.Normalize();
        if (directionA.Length < 1e-9 || directionB.Length < 1e-9)
        {
            return false;
        }

        Point2D? rawApex = TryIntersectLines(connectorA, directionA, connectorB, directionB);
        if (rawApex is null)
        {
            return false;
        }

        // Legs run from apex to connector, so a direction may be opposite to its input axis;
        // TryResolveArc checks the outward axis against it.
        Vector2D legA = connectorA - rawApex.Value;
        Vector2D legB = connectorB - rawApex.Value;
        double lengthA = legA.Length;
        double lengthB = legB.Length;
        if (lengthA < 1e-6 || lengthB < 1e-6)
        {
            return false;
        }

        Vector2D unitA = legA.Normalize();
        Vector2D unitB = legB.Normalize();
        // Clamping keeps rounding from pushing the dot product past ±1, where Acos returns NaN.
        double angle = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, unitA.DotProduct(unitB))));
        if (angle < MinimumInteriorAngle || angle > System.Math.PI - MinimumInteriorAngle)
        {
            return false;
        }

        frame = new ElbowApexFrame(rawApex.Value, unitA, unitB, lengthA, lengthB, angle);
        return true;
    }

    /// <summary>
    /// From the right triangle apex, tangent point, centre. Example: θ = 60°, t = 500 gives about
    /// 288.7.
    /// </summary>
    public static double RadiusFromTangentDistance(ElbowApexFrame frame, double tangentDistance) =>
        tangentDistance * System.Math.Tan(frame.InteriorAngle / 2);

    public static double TangentDistanceFromRadius(ElbowApexFrame frame, double radius) =>
        radius / System.Math.Tan(frame.InteriorAngle / 2);

    /// <summary>
    /// The mean of the two legs less their extensions.
    /// </summary>
    public static double TangentDistanceFromExtensions(
        ElbowApexFrame frame, double extensionOne, double extensionTwo) =>
        (frame.LegLengthA + frame.LegLengthB - extensionOne - extensionTwo) / 2;

    public static ElbowArc BuildArc(ElbowApexFrame frame, double tangentDistance)
    {
        double halfAngle = frame.InteriorAngle / 2;
        double radius = RadiusFromTangentDistance(frame, tangentDistance);
        // The centre lies on the bisector at r / sin(θ/2) from the apex; at 90° with r = 500 that
        // is about 707.1.
        Vector2D bisector = (frame.DirectionA + frame.DirectionB).Normalize();
        Point2D center = frame.Apex + bisector * (radius / System.Math.Sin(halfAngle));
        Point2D rawTangentA = frame.Apex + frame.DirectionA * tangentDistance;
        Point2D rawTangentB = frame.Apex + frame.DirectionB * tangentDistance;
        double startAngle = System.Math.Atan2(rawTangentA.Y - center.Y, rawTangentA.X - center.X);
        double endAngle = System.Math.Atan2(rawTangentB.Y - center.Y, rawTangentB.X - center.X);
        // Wrapped into (−π, π], so this is the short arc, its sign giving the turning direction.
        double sweepAngle = NormalizeSignedAngle(endAngle - startAngle);

        // Leftover straight lengths are clamped at zero because the tangent distance may pass a
        // leg by up to 1.
        return new ElbowArc(
            center,
            radius,
            startAngle,
            sweepAngle,
            rawTangentA,
            rawTangentB,
            System.Math.Max(0, frame.LegLengthA - tangentDistance),
            System.Math.Max(0, frame.LegLengthB - tangentDistance));
    }

    private static Point2D? TryIntersectLines(
        Point2D firstPoint, Vector2D firstDirection,
        Point2D secondPoint, Vector2D secondDirection)
    {
        // Zero when the directions are parallel, so no single intersection exists.
        double determinant = firstDirection.X * secondDirection.Y - firstDirection.Y * secondDirection.X;
        if (System.Math.Abs(determinant) <= 1e-9)
        {
            return null;
        }

        Vector2D delta = secondPoint - firstPoint;
        // Cramer's rule for firstPoint + s·d1 = secondPoint + u·d2; only s is needed.
        double firstScale = (delta.X * secondDirection.Y - delta.Y * secondDirection.X) / determinant;
        return firstPoint + firstDirection * firstScale;
    }

    /// <summary>
    /// Shifts by whole turns until the angle lies in (−π, π].
    /// </summary>
    private static double NormalizeSignedAngle(double radians)
    {
        while (radians > System.Math.PI) radians -= 2 * System.Math.PI;
        while (radians <= -System.Math.PI) radians += 2 * System.Math.PI;
        return radians;
    }
}
