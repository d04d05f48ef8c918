using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>Result of pure placement on 2D x-y plane.</summary>
public sealed record PositionResult(
    bool Found,
    Point2D Position,
    TagOrientation Orientation,
    double RotationRadians,
    double MeasurementRotationCorrectionRadians,
    TagFootprint2D Footprint,
    int Layer,
    ZoneTypeName ZoneType,
    // Index of the LeaderSegment2D that triggered primary zone placement for this tag.
    // null when the tag was placed via type 1.5 adjacent fallback (second-choice reference path).
    int? ReferenceSegmentIndex = null,
    // Cardinal escape leg chosen for a degenerate purely horizontal host, when applicable.
    CardinalDirection? ChosenDirection = null,
    bool SkipViewReadabilityFlip = false,
    TagReadableAngleMode ReadableAngleMode = TagReadableAngleMode.UndirectedLineReadableAxis,
    CollisionPaddingMode PaddingMode = CollisionPaddingMode.Strict
)
{
    /// <summary>
    /// Check Found before reading any other field. Position and Footprint are default values here
    /// and mean nothing.
    /// </summary>
    public static readonly PositionResult NotFound = new(false, default, TagOrientation.Horizontal, 0, 0, default, 0, ZoneTypeName.DuctInsideZone);

    /// <summary>
    /// Derived from Footprint on every access, so it always matches the footprint's envelope rather
    /// than the exact footprint shape.
    /// </summary>
    public Rect2D TagRect => Footprint.Envelope;
}
