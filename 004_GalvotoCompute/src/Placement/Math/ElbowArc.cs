/*
 * Holds an elbow arc's center, radius, start and sweep angles, two tangent points and a straight
 * length per leg.
 */
namespace Galvoto.Compute.Placement.Math {
    public readonly record struct ElbowArc(
        Point2D Center,
        double Radius,
        double StartAngle,
        double SweepAngle,
        Point2D TangentA,
        Point2D TangentB,
        double StraightLengthA,
        double StraightLengthB);
}
