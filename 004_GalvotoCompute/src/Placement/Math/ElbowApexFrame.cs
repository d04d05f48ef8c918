/*
 * Holds an elbow's apex, both leg directions and lengths, and its interior angle.
 */
namespace Galvoto.Compute.Placement.Math {
    public readonly record struct ElbowApexFrame(
        Point2D Apex,
        Vector2D DirectionA,
        Vector2D DirectionB,
        double LegLengthA,
        double LegLengthB,
        double InteriorAngle) {
        /// <summary>
        /// An interior angle of π gives zero sweep.
        /// </summary>
        public double SweepMagnitude => System.Math.PI - InteriorAngle;
    }
}
