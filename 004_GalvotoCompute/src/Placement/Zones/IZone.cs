using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// A zone is an anchor with primary and secondary axes; t runs along the primary axis and d along
/// the secondary axis. Every zone derives from <see cref="RectZoneBase"/>.
/// </summary>
public interface IZone
{
    ZoneTypeName TypeName { get; }
    Point2D Anchor { get; }
    Vector2D PrimaryAxisDirection { get; }
    Vector2D SecondaryAxisDirection { get; }
    double T_min { get; }
    double T_max { get; }
    double D_min { get; }
    double D_max { get; }
    Rect2D Region { get; }
    bool AllowOwnBodyOverlap { get; }
    CardinalDirection? Direction { get; }
    Point2D ToWorldPosition(double t, double d);
    bool ContainsRect(Rect2D rect);
    bool ContainsTag(TagFootprint2D footprint);
    double ComputeIdealT(IReadOnlyList<PlacedTag> siblingTags, double intraTagPadding);
}
