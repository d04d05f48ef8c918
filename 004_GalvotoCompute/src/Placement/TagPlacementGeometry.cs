/*
 * Decides the rotation and flags used when a placed tag is written, and defines the measured tag
 * profile. Resolve starts from the placement rotation. For some model-direction tags from the
 * ResolvedFrame pass, it turns that angle into a unit axis, normalises the axis for the view and
 * converts it back to an angle. In those cases the view readability flip is skipped.
 * MeasuredTagProfile carries the measured size, rotation correction and centre offsets.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

internal static class TagWriteOrientationResolver
{
    internal static TagWriteOrientationState Resolve(
        double placementRotationRadians,
        TagOrientation orientation,
        IZone zone,
        PlacementCandidate candidate,
        OverflowVisualFrame visualFrame)
    {
        var rotation = placementRotationRadians;
        var skipViewReadabilityFlip = false;
        if (ShouldPreserveComputeResolvedReadableAxis(zone, candidate, orientation))
        {
            // The angle becomes a unit vector so it can be normalised as an axis. For example, a
            // rotation of 0 gives (1,0).
            var localReadableAxis = new Vector2D(
                System.Math.Cos(rotation),
                System.Math.Sin(rotation));
            // Flex duct segments use their own undirected-axis normaliser; all other zones use the
            // semantic frame resolver.
            if (zone is Zones.FlexDuctSegmentZone)
            {
                var normalized = Zones.FlexDuctOrientationResolver.NormalizeUndirectedAxisInView(
                    localReadableAxis,
                    visualFrame.ScreenRightAxis,
                    visualFrame.ScreenUpAxis);
                // Atan2 converts the normalised axis back into an angle in the range -π to π.
                rotation = System.Math.Atan2(normalized.Y, normalized.X);
            }
            else
            {
                var resolution = PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
                    localReadableAxis,
                    visualFrame.ScreenRightAxis,
                    visualFrame.ScreenUpAxis);
                rotation = System.Math.Atan2(
                    resolution.ReadableModelAxis.Y,
                    resolution.ReadableModelAxis.X);
            }

            // Set only on this path, telling the writer the angle already reads correctly in this
            // view.
            skipViewReadabilityFlip = true;
        }

        return new TagWriteOrientationState(
            rotation,
            skipViewReadabilityFlip,
            TagOrientationPlanner.ReadableAngleMode(candidate));
    }

    private static bool ShouldPreserveComputeResolvedReadableAxis(
        IZone zone,
        PlacementCandidate candidate,
        TagOrientation orientation)
    {
        // Both conditions must hold before any of the specific cases below is considered.
        if (!orientation.IsModelDirection()
            || candidate.OrientationPass != TagOrientationPass.ResolvedFrame)
        {
            return false;
        }

        // Kept-horizontal air terminals, zones that read along the host face, and flex duct
        // segments all preserve the computed axis.
        if (AirTerminalTagOrientationPolicy.ShouldKeepTagHorizontal(
                candidate.Geometry,
                candidate.Convention.Orientation))
        {
            return true;
        }

        if (TagOrientationPlanner.ReadsAlongHostFace(zone.TypeName))
        {
            return true;
        }

        return zone is Zones.FlexDuctSegmentZone;
    }
}

/// <summary>
/// Rotation, readability-flip and readable-angle information used when a
/// placed tag is written.
/// </summary>
internal readonly record struct TagWriteOrientationState(
    double RotationRadians,
    bool SkipViewReadabilityFlip,
    TagReadableAngleMode ReadableAngleMode);

public readonly record struct MeasuredTagProfile
{
    /// <summary>
    /// The anchor offset defaults to the zero vector.
    /// </summary>
    public MeasuredTagProfile(
        TagSize size,
        double rotationCorrectionRadians)
        : this(size, rotationCorrectionRadians, new Vector2D(0, 0))
    {
    }

    public MeasuredTagProfile(
        TagSize size,
        double rotationCorrectionRadians,
        Vector2D tagCenterToAnchorOffset)
    {
        // Every property is assigned here, and the leader-attach offset starts as null. The
        // four-argument constructor chains through this one and overwrites the offset afterwards.
        TagCenterToLeaderAttachOffset = null;
        Size = size;
        RotationCorrectionRadians = rotationCorrectionRadians;
        TagCenterToAnchorOffset = tagCenterToAnchorOffset;
    }

    public MeasuredTagProfile(
        TagSize size,
        double rotationCorrectionRadians,
        Vector2D tagCenterToAnchorOffset,
        Vector2D? tagCenterToLeaderAttachOffset)
        : this(size, rotationCorrectionRadians, tagCenterToAnchorOffset)
    {
        TagCenterToLeaderAttachOffset = tagCenterToLeaderAttachOffset;
    }

    public TagSize Size { get; }

    public double RotationCorrectionRadians { get; }

    public Vector2D TagCenterToAnchorOffset { get; }

    /// <summary>
    /// Measured tag-centre to leader-attach displacement; null when no
    /// attach point was measured.
    /// </summary>
    public Vector2D? TagCenterToLeaderAttachOffset { get; private init; }
}
