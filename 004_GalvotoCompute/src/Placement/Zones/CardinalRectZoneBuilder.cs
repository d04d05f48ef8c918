using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

public static class CardinalRectZoneBuilder
{
    /// <summary>
    /// Returns a vector that is 90 degrees Counter-Clockwise from the given one.
    /// </summary>
    public static Vector2D PerpendicularCCW(Vector2D axis)
    {
        // Keeps the vector's length unchanged; for example (1, 0) becomes (0, 1), and (0, 1)
        // becomes (-1, 0).
        return new Vector2D(-axis.Y, axis.X);
    }

    /// <summary>
    /// Stores the anchored local coordinate system and rectangular bounds of a zone.
    /// </summary>
    public readonly record struct ZoneGeometry(
        Point2D Anchor,
        Vector2D PrimaryAxis,
        Vector2D SecondaryAxis,
        double TMin,
        double TMax,
        double DMin,
        double DMax,
        Rect2D Region
    );
}
