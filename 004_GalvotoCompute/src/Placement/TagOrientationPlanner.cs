using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// The single source of visual tag orientation (frames, passes, readable angle,
/// screen-axis override). Decides ORIENTATION only, never whether a tag is
/// placed, or where. Driven by the zone a boundary is computed from and the
/// placement's orientation settings.
/// </summary>
internal static class TagOrientationPlanner
{
    internal static IReadOnlyList<ResolvedTagOrientation> FramesForZone(
        IZone zone,
        PlacementCandidate candidate,
        OverflowVisualFrame visualFrame,
        IReadOnlyDictionary<ElementKey, GridGroup>? gridGroups = null)
    {
        // A screen pass is checked before any zone-specific branch, so a ScreenHorizontal or
        // ScreenVertical pass overrides the tap, mitered-leg and flex-segment frames for every
        // zone except DuctInsideZone.
        if (TryPassFrame(zone.TypeName, candidate, visualFrame, out var passFrame))
        {
            return [passFrame];
        }

        if (zone is TapInsideZone or TapRunRightZone or TapRunLeftZone)
        {
            // Tap zones always offer both edge readings; the orientation preference and any
            // grid-group lock are ignored.
            return FramesForTap(candidate);
        }

        if (zone is MiteredElbowLegZone)
        {
            return FramesForMiteredLeg(candidate, zone.PrimaryAxisDirection, visualFrame);
        }

        if (zone is FlexDuctSegmentZone flexSegment)
        {
            // Turns the segment angle into a unit axis. For example, 0 rad gives (1, 0) and pi/2
            // gives (0, 1) up to rounding.
            Vector2D segmentAxis = new(
                System.Math.Cos(flexSegment.SegmentAngleRadians),
                System.Math.Sin(flexSegment.SegmentAngleRadians));
            return FramesForFlexSegment(candidate, segmentAxis, flexSegment.AnchorKind, visualFrame);
        }

        // A primary axis assigned to the candidate's grid group, when there is
        // one, overrides the element's own axis in the frame enumeration.
        GridGroup? lockedGroup = gridGroups is not null
                                 && gridGroups.TryGetValue(candidate.ElementId, out GridGroup? boundGroup)
            ? boundGroup
            : null;
        // This stays null when no groups are passed, when the element has no group, or when the
        // group has no assigned axis.
        Vector2D? lockedPrimaryAxis = lockedGroup?.AssignedPrimaryAxis;

        return FramesForZoneType(zone.TypeName, candidate, visualFrame, lockedPrimaryAxis);
    }

    // A screen pass frame applies to every zone type except DuctInsideZone;
    // otherwise the frames follow the candidate's orientation preference.
    internal static IReadOnlyList<ResolvedTagOrientation> FramesForZoneType(
        ZoneTypeName zoneType,
        PlacementCandidate candidate,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null)
    {
        if (TryPassFrame(zoneType, candidate, visualFrame, out ResolvedTagOrientation passFrame))
        {
            return [passFrame];
        }

        return Frames(
            candidate,
            visualFrame,
            lockedPrimaryAxis,
            ReadsAlongHostFace(zoneType));
    }

    // The frame for a candidate without a zone: the pass frame when a screen
    // pass applies, else the first preference-driven frame.
    internal static ResolvedTagOrientation FrameWithoutZone(PlacementCandidate candidate, OverflowVisualFrame visualFrame)
    {
        if (!TryPassFrame(null, candidate, visualFrame, out ResolvedTagOrientation passFrame))
        {
            // Frames always returns at least one frame or throws, so taking index 0 picks the
            // first preference-driven frame.
            return Frames(candidate, visualFrame, null, readsAlongHostFace: false)[0];
        }

        return passFrame;
    }

    // The ordered orientation passes an instance tag orientation setting runs.
    internal static IReadOnlyList<TagOrientationPass> PrimaryPasses(
        InstanceTagOrientation setting)
    {
        // Settings not listed here throw ArgumentOutOfRangeException.
        return setting switch
        {
            InstanceTagOrientation.Default =>
                [TagOrientationPass.Default],
            InstanceTagOrientation.AlwaysHorizontal =>
                [TagOrientationPass.ScreenHorizontal],
            InstanceTagOrientation.PreferHorizontal =>
                [TagOrientationPass.ScreenHorizontal, TagOrientationPass.ScreenVertical],
            _ => throw new System.ArgumentOutOfRangeException(
                nameof(setting),
                setting,
                "Unsupported instance tag orientation.")
        };
    }

    internal static TagOrientationPass SecondaryPass(InstanceTagOrientation setting)
    {
        // Every non-Default setting falls back to ScreenHorizontal.
        return setting == InstanceTagOrientation.Default
            ? TagOrientationPass.Default
            : TagOrientationPass.ScreenHorizontal;
    }

    internal static TagReadableAngleMode ReadableAngleMode(PlacementCandidate candidate)
    {
        // Only air terminals on the Default pass get the quarter-turn axis. An air terminal on a
        // screen pass reads as an undirected line.
        return candidate.ElementGroup == ElementGroup.AirTerminal &&
               candidate.OrientationPass == TagOrientationPass.Default
            ? TagReadableAngleMode.QuarterTurnReadableAxis
            : TagReadableAngleMode.UndirectedLineReadableAxis;
    }

    internal static (double TAxisMm, double DAxisMm) MaxExtentsForZoneType(
        ZoneTypeName zoneType,
        PlacementCandidate candidate,
        Vector2D tAxis,
        Vector2D dAxis,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null) =>
        MaxExtents(FramesForZoneType(zoneType, candidate, visualFrame, lockedPrimaryAxis), candidate.TagSize, tAxis, dAxis);

    /// <summary>
    /// Max extents along the end-offset (t) and across-duct (d) axes over the
    /// first enumerated frame only. Used by callers that must gate on the same
    /// frame the placement loop will accept as the first viable one.
    /// </summary>
    internal static (double TAxisMm, double DAxisMm) FirstFrameExtentsForZoneType(
        ZoneTypeName zoneType,
        PlacementCandidate candidate,
        Vector2D tAxis,
        Vector2D dAxis,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null) =>
        MaxExtents(FramesForZoneType(zoneType, candidate, visualFrame, lockedPrimaryAxis).Take(1), candidate.TagSize, tAxis, dAxis);

    // Tap edges carry both edge readings: along the edge and across it.
    private static IReadOnlyList<ResolvedTagOrientation> FramesForTap(PlacementCandidate candidate)
    {
        (Vector2D edgeAxis, Vector2D perpendicular) = TagPlacementGeometryFactory.ResolveElementAxes(candidate.Geometry);
        // The second frame swaps the roles and negates the edge axis, so both frames keep the same
        // turning sense.
        return
        [
            ResolvedTagOrientation.ExplicitModelFrame(TagOrientation.AnyModelDirection, edgeAxis, perpendicular),
            ResolvedTagOrientation.ExplicitModelFrame(TagOrientation.AnyModelDirection, perpendicular, -edgeAxis)
        ];
    }

    internal static IReadOnlyList<ResolvedTagOrientation> FramesForMiteredLeg(
        PlacementCandidate candidate,
        Vector2D edgeAxis,
        OverflowVisualFrame visualFrame)
    {
        // This repeats the pass check because the method is also called directly, without going
        // through FramesForZone.
        if (TryPassFrame(
                ZoneTypeName.MiteredElbowLegZone,
                candidate,
                visualFrame,
                out ResolvedTagOrientation passFrame))
        {
            return [passFrame];
        }

        // Only a Custom preference derives the frame from the leg's edge axis; other preferences
        // use the generic zone-type frames.
        if (candidate.Convention.Orientation != OrientationPreference.Custom)
        {
            return FramesForZoneType(
                ZoneTypeName.MiteredElbowLegZone,
                candidate,
                visualFrame);
        }

        // The edge axis is normalized against the screen axes. The secondary axis is its
        // counter-clockwise quarter turn.
        Vector2D readableEdgeAxis = PlacementSemanticFrameResolver
            .NormalizeReadableModelAxisInView(
                edgeAxis,
                visualFrame.ScreenRightAxis,
                visualFrame.ScreenUpAxis)
            .ReadableModelAxis;

        return
        [
            ResolvedTagOrientation.ExplicitModelFrame(
                TagOrientation.AnyModelDirection,
                readableEdgeAxis,
                readableEdgeAxis.Rotate90CCW())
        ];
    }

    internal static IReadOnlyList<ResolvedTagOrientation> FramesForFlexSegment(
        PlacementCandidate candidate,
        Vector2D segmentAxis,
        FlexDuctZoneAnchorKind anchorKind,
        OverflowVisualFrame visualFrame)
    {
        if (TryPassFrame(
                ZoneTypeName.FlexDuctSegmentZone,
                candidate,
                visualFrame,
                out ResolvedTagOrientation passFrame))
        {
            return [passFrame];
        }

        if (candidate.Convention.Orientation != OrientationPreference.Custom)
        {
            return FramesForZoneType(
                ZoneTypeName.FlexDuctSegmentZone,
                candidate,
                visualFrame);
        }

        // Under Custom, the reading axis comes from the segment axis, the anchor kind and both
        // connector axes. The readable frame is then resolved in view.
        Vector2D primaryAxis = FlexDuctOrientationResolver.ResolvePrimaryAxis(
            segmentAxis,
            anchorKind,
            candidate.Geometry.StartConnectorAxis,
            candidate.Geometry.EndConnectorAxis);
        ReadableModelFrame frame = FlexDuctOrientationResolver.ResolveReadableModelFrame(primaryAxis, visualFrame);

        return
        [
            ResolvedTagOrientation.ExplicitModelFrame(
                TagOrientation.AnyModelDirection,
                frame.PrimaryAxis,
                frame.SecondaryAxis)
        ];
    }

    /// <summary>
    /// Max extents a reading frame set occupies along the end-offset (t) and
    /// across-duct (d) axes. One definition shared by zone geometry and the
    /// standalone candidates, so the two can never measure an orientation
    /// differently.
    /// </summary>
    internal static (double TAxisMm, double DAxisMm) MaxExtents(
        IEnumerable<ResolvedTagOrientation> frames,
        TagSize size,
        Vector2D tAxis,
        Vector2D dAxis)
    {
        // An empty frame set yields (0, 0).
        double tAxisMm = 0;
        double dAxisMm = 0;
        foreach (ResolvedTagOrientation frame in frames)
        {
            // Each frame must carry explicit model axes; reading Value on an empty nullable throws
            // InvalidOperationException.
            Vector2D readingAxis = frame.ExplicitModelPrimaryAxis!.Value;
            Vector2D secondaryAxis = frame.ExplicitModelSecondaryAxis!.Value;
            // A tag's footprint along an axis is the sum of its width and height projected onto
            // it. For example, a 40 x 10 mm tag reading at 45 degrees to t spans 40*0.707 +
            // 10*0.707, about 35.4 mm, along t. Reading straight along t, it spans 40 mm along t
            // and 10 mm along d.
            double frameTExtent = size.WidthMm * System.Math.Abs(readingAxis.DotProduct(tAxis))
                           + size.HeightMm * System.Math.Abs(secondaryAxis.DotProduct(tAxis));
            double frameDExtent = size.WidthMm * System.Math.Abs(readingAxis.DotProduct(dAxis))
                           + size.HeightMm * System.Math.Abs(secondaryAxis.DotProduct(dAxis));
            // Each axis keeps its own maximum, so the pair can come from two different frames and
            // bounds every frame in the set.
            tAxisMm = System.Math.Max(tAxisMm, frameTExtent);
            dAxisMm = System.Math.Max(dAxisMm, frameDExtent);
        }

        return (tAxisMm, dAxisMm);
    }

    // Zone types whose geometry reads along the host edge rather than across
    // it, and which therefore take the edge-reading axis flip.
    internal static bool ReadsAlongHostFace(ZoneTypeName zoneType) =>
        zoneType is ZoneTypeName.HostRunRightZone or ZoneTypeName.HostRunLeftZone
            or ZoneTypeName.PrimaryAxisRunRightZone or ZoneTypeName.PrimaryAxisRunLeftZone
            or ZoneTypeName.TransposedDuctInsideZone
            or ZoneTypeName.InlineRunRightZone or ZoneTypeName.InlineRunLeftZone
            or ZoneTypeName.StackedOccupantRunRightZone or ZoneTypeName.StackedOccupantRunLeftZone;

    /// <summary>
    /// The screen-aligned frame of the candidate's orientation pass, when the
    /// pass is a screen pass and the zone is not a DuctInsideZone.
    /// </summary>
    private static bool TryPassFrame(
        ZoneTypeName? zoneType,
        PlacementCandidate candidate,
        OverflowVisualFrame visualFrame,
        out ResolvedTagOrientation frame)
    {
        TagOrientation? passOrientation = candidate.OrientationPass switch
        {
            TagOrientationPass.ScreenHorizontal => TagOrientation.Horizontal,
            TagOrientationPass.ScreenVertical => TagOrientation.Vertical,
            _ => null
        };
        // A null zone type, the case with no zone, still takes the pass frame; only DuctInsideZone
        // is excluded.
        if (passOrientation is not null &&
            zoneType is not ZoneTypeName.DuctInsideZone)
        {
            frame = ResolvedTagOrientation.ForOrientation(passOrientation.Value, visualFrame);
            return true;
        }

        // When the method returns false, frame is default and must not be used.
        frame = default;
        return false;
    }

    // The frames a candidate's orientation preference gives: screen-aligned
    // orientations, or the element's run axis (optionally locked and flipped
    // to read along the host face) along or across the run.
    private static IReadOnlyList<ResolvedTagOrientation> Frames(
        PlacementCandidate candidate,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis,
        bool readsAlongHostFace)
    {
        OrientationPreference preference = candidate.Convention.Orientation;

        // The air-terminal policy may pin the tag frame to the screen axes,
        // ahead of the preference order.
        if (AirTerminalTagOrientationPolicy.ShouldKeepTagHorizontal(candidate.Geometry, preference))
        {
            return [ResolvedTagOrientation.ExplicitModelFrame(
                TagOrientation.AnyModelDirection,
                visualFrame.ScreenRightAxis,
                visualFrame.ScreenUpAxis)];
        }

        // Any preference other than the run and element-axis preferences is resolved through
        // ScreenOrientations. Preferences it does not list throw there.
        if (preference is not (OrientationPreference.RunLine or OrientationPreference.RunCrossAxis
            or OrientationPreference.AlignedWithElementPrimaryAxis or OrientationPreference.AlignedWithElementSecondaryAxis))
        {
            return ScreenOrientations(preference)
                .Select(o => ResolvedTagOrientation.ForOrientation(o, visualFrame))
                .ToList();
        }

        (Vector2D readingAxis, Vector2D secondaryAxis) = TagPlacementGeometryFactory.ResolveElementAxes(candidate.Geometry);
        // A locked group axis replaces both element axes. The secondary axis becomes the lock's
        // counter-clockwise quarter turn.
        if (lockedPrimaryAxis is { } locked)
        {
            readingAxis = locked;
            secondaryAxis = locked.Rotate90CCW();
        }

        // Zones that read along the host face take the edge-reading flip.
        if (readsAlongHostFace)
        {
            (readingAxis, secondaryAxis, _) = AirTerminalVisualOrientationResolver.ResolveFinalTagFrame(
                readingAxis,
                visualFrame.ScreenRightAxis,
                visualFrame.ScreenUpAxis);
        }

        // RunCrossAxis (and AlignedWithElementSecondaryAxis) reads along the secondary axis. For example, reading (1, 0) with secondary
        // (0, 1) gives a cross frame reading (0, 1) with secondary (-1, 0).
        return preference switch
        {
            OrientationPreference.RunLine or OrientationPreference.AlignedWithElementPrimaryAxis =>
                [ResolvedTagOrientation.ExplicitModelFrame(
                    TagOrientation.AnyModelDirection,
                    readingAxis,
                    secondaryAxis)],
            _ =>
                [ResolvedTagOrientation.ExplicitModelFrame(
                    TagOrientation.AnyModelDirection,
                    secondaryAxis,
                    secondaryAxis.Rotate90CCW())]
        };
    }

    /// <summary>
    /// Custom takes the same horizontal-then-vertical order as PreferHorizontal.
    /// </summary>
    private static IReadOnlyList<TagOrientation> ScreenOrientations(OrientationPreference preference) =>
        preference switch
        {
            OrientationPreference.AlwaysHorizontal =>
                [TagOrientation.Horizontal],
            OrientationPreference.PreferHorizontal =>
                [TagOrientation.Horizontal, TagOrientation.Vertical],
            OrientationPreference.Custom =>
                [TagOrientation.Horizontal, TagOrientation.Vertical],
            _ => throw new System.InvalidOperationException(
                $"TagOrientationPlanner: '{preference}' has no screen orientation order.")
        };
}
