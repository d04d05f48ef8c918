/*
 * Defines eight outside-band zones, air-terminal and penetration, one for each screen side. Every
 * constructor passes its own ZoneTypeName both to RectZoneBase and to
 * ElementAlignedZoneBuilder.Build, together with a fixed Side. Build therefore picks the host face
 * whose outward normal best matches that screen direction. None of them passes
 * restrictToSecondaryFaces, so all four host faces compete. Each class overrides Direction with
 * the cardinal matching its Side.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// AIR_TERMINAL_ABOVE outside-zone family member. The band is built by
/// <see cref="ElementAlignedZoneBuilder"/> on the host face that best faces
/// the screen-up direction.
/// </summary>
public sealed class AirTerminalAboveZone : RectZoneBase
{
    /// <summary>
    /// Side.Above targets the normalised ScreenUpAxis. On a host rotated 30° from the screen, the
    /// winning face normal has a dot product of about 0.87, so the band is tilted with the element
    /// rather than lying exactly screen-up. With lockedPrimaryAxis null, the host rectangle uses
    /// the geometry's own primary axis.
    /// </summary>
    public AirTerminalAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.AirTerminalAboveZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.AirTerminalAboveZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Above,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Reports the requested screen side, not the normal of the host face that was actually chosen.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Above;
}

/// <summary>
/// AIR_TERMINAL_BELOW outside-zone family member. Placement below the element;
/// see <see cref="AirTerminalAboveZone"/>.
/// </summary>
public sealed class AirTerminalBelowZone : RectZoneBase
{
    /// <summary>
    /// Side.Below targets the negated ScreenUpAxis. On a host aligned with the screen, this selects
    /// the face opposite the Above zone's face.
    /// </summary>
    public AirTerminalBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.AirTerminalBelowZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.AirTerminalBelowZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Below,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Below side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Below;
}

/// <summary>
/// AIR_TERMINAL_LEFT outside-zone family member. Placement to the left of the
/// element; see <see cref="AirTerminalAboveZone"/>.
/// </summary>
public sealed class AirTerminalLeftZone : RectZoneBase
{
    /// <summary>
    /// Side.Left targets the negated ScreenRightAxis. On exact ties between faces, the first face
    /// in the builder's order wins.
    /// </summary>
    public AirTerminalLeftZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.AirTerminalLeftZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.AirTerminalLeftZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Left,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Left side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Left;
}

/// <summary>
/// AIR_TERMINAL_RIGHT outside-zone family member. Placement to the right of the
/// element; see <see cref="AirTerminalAboveZone"/>.
/// </summary>
public sealed class AirTerminalRightZone : RectZoneBase
{
    /// <summary>
    /// Side.Right targets the normalised ScreenRightAxis.
    /// </summary>
    public AirTerminalRightZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.AirTerminalRightZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.AirTerminalRightZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Right,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Right side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Right;
}

/// <summary>
/// PENETRATION_ABOVE outside-zone family member. The band is built by
/// <see cref="ElementAlignedZoneBuilder"/> on the host face that best faces
/// the screen-up direction.
/// </summary>
public sealed class PenetrationAboveZone : RectZoneBase
{
    /// <summary>
    /// Differs from AirTerminalAboveZone only in its ZoneTypeName. Any difference in the band
    /// therefore comes from the tag extents and centre-span factor that Build resolves for the
    /// penetration type.
    /// </summary>
    public PenetrationAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.PenetrationAboveZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.PenetrationAboveZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Above,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Above side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Above;
}

/// <summary>
/// PENETRATION_BELOW outside-zone family member. Placement below the element;
/// see <see cref="PenetrationAboveZone"/>.
/// </summary>
public sealed class PenetrationBelowZone : RectZoneBase
{
    /// <summary>
    /// Same face choice as AirTerminalBelowZone, with the penetration type name.
    /// </summary>
    public PenetrationBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.PenetrationBelowZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.PenetrationBelowZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Below,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Below side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Below;
}

/// <summary>
/// PENETRATION_LEFT outside-zone family member. Placement to the left of the
/// element; see <see cref="PenetrationAboveZone"/>.
/// </summary>
public sealed class PenetrationLeftZone : RectZoneBase
{
    /// <summary>
    /// Same face choice as AirTerminalLeftZone, with the penetration type name.
    /// </summary>
    public PenetrationLeftZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.PenetrationLeftZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.PenetrationLeftZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Left,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Left side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Left;
}

/// <summary>
/// PENETRATION_RIGHT outside-zone family member. Placement to the right of the
/// element; see <see cref="PenetrationAboveZone"/>.
/// </summary>
public sealed class PenetrationRightZone : RectZoneBase
{
    /// <summary>
    /// Same face choice as AirTerminalRightZone, with the penetration type name.
    /// </summary>
    public PenetrationRightZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double  hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
        : base(
            ZoneTypeName.PenetrationRightZone,
            ElementAlignedZoneBuilder.Build(
                candidate,
                ZoneTypeName.PenetrationRightZone,
                zoneParams,
                hostOffsetMm,
                ElementAlignedZoneBuilder.Side.Right,
                visualFrame,
                lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// Matches the Right side given to Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Right;
}
