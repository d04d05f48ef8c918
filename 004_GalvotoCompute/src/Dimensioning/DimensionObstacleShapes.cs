/*
 * Turns a line segment into avoidance obstacles that share the segment's id and kind, each the
 * bounding box of one stretch of the segment.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static class DimensionObstacleShapes
{
    public static IEnumerable<DimensionAvoidanceObstacle> Segment(
        string id,
        DimensionObstacleKind kind,
        Point2D start,
        Point2D end,
        double maximumPieceMm)
    {
        // The negated test also rejects NaN.
        if (!(maximumPieceMm > 0))
            throw new ArgumentOutOfRangeException(nameof(maximumPieceMm), maximumPieceMm,
                "Piece length must be positive.");
        var delta = end - start;
        bool axisAligned = Math.Abs(delta.X) <= 1e-6 || Math.Abs(delta.Y) <= 1e-6;
        // A diagonal segment is split so each bounding box stays tight. For example, delta (30,40)
        // has length 50, so a 20 mm limit gives ceil(2.5) = 3 pieces.
        int pieces = axisAligned ? 1 : Math.Max(1, (int)Math.Ceiling(delta.Length / maximumPieceMm));
        for (int piece = 0; piece < pieces; piece++)
        {
            // Each piece's end uses the same fraction as the next piece's start, so the boxes
            // leave no gaps.
            var pieceStart = start + delta * ((double)piece / pieces);
            var pieceEnd = start + delta * ((double)(piece + 1) / pieces);
            yield return new DimensionAvoidanceObstacle(
                id,
                kind,
                Rect2D.FromPoints(pieceStart, pieceEnd));
        }
    }
}
