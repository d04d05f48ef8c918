/*
 * Builds candidate tag zones along a flex duct path. FlexDuctAnchorSelector picks the anchor
 * segments. Each anchor gets two zones, one on each side of the segment, marked by sideSign +1 and
 * -1. Interior anchors get Middle zones that slide ±100 along the segment's own axes. The first
 * and last anchors get endpoint zones instead. These are built on the segment's end, with axes
 * taken from the connector axis when one is given. A one-segment path gets both start and end
 * zones. Each zone is a rectangle in local (t, d) coordinates and also carries an axis-aligned
 * bounding region.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public static class FlexDuctSegmentZoneBuilder
{
    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        // The path is read from the footprint boxes. Each box's AxisX runs along the duct and its
        // ExtentX is half the segment length.
        IReadOnlyList<OBB> pathObbs = candidate.Geometry.FootprintOBBs;
        if (pathObbs is null || pathObbs.Count == 0)
            return Array.Empty<IZone>();

        IReadOnlyList<int> anchorIndices = FlexDuctAnchorSelector.SelectAnchors(pathObbs);
        // The selector returns no anchors only for an empty path, so this check guards the same
        // empty case a second time.
        if (anchorIndices.Count == 0)
            return Array.Empty<IZone>();

        // The lengths use the same ExtentX * 2 rule as the selector, so the anchor choice and the
        // normalized positions below describe one path.
        double totalPathLength = 0d;
        double[] segmentLengths = new double[pathObbs.Count];
        for (int i = 0; i < pathObbs.Count; i++)
        {
            segmentLengths[i] = pathObbs[i].ExtentX * 2;
            totalPathLength += segmentLengths[i];
        }

        double[] cumulativeStart = new double[pathObbs.Count + 1];
        cumulativeStart[0] = 0;
        for (int i = 0; i < pathObbs.Count; i++)
            cumulativeStart[i + 1] = cumulativeStart[i] + segmentLengths[i];

        var zones = new List<IZone>(anchorIndices.Count * 2);

        foreach (int segmentIndex in anchorIndices)
        {
            OBB obb = pathObbs[segmentIndex];
            // The position is the segment midpoint as a fraction of the total. Example: lengths of
            // 100, 100 and 200 put segment 1's midpoint at 150 of 400, which gives 0.375. A
            // zero-length path falls back to 0.5.
            double normalizedPathPosition = totalPathLength > 1e-6
                ? (cumulativeStart[segmentIndex] + segmentLengths[segmentIndex] / 2.0) / totalPathLength
                : 0.5;

            // These extents come from the Middle frames along the segment's own axes. Only the
            // middle-segment zones below use them; the endpoint branches work out their own
            // extents.
            double normalizedTubeAngle = FlexDuctOrientationResolver.NormalizeAngleToHalfPi(obb.AxisX);

            (double ExtentT, double ExtentD) tagExtents =
                TagOrientationPlanner.MaxExtents(
                    TagOrientationPlanner.FramesForFlexSegment(
                        candidate,
                        obb.AxisX,
                        FlexDuctZoneAnchorKind.Middle,
                        visualFrame),
                    candidate.TagSize,
                    obb.AxisX,
                    obb.AxisY);

            const double slide = 100.0;
            double tMin = -slide;
            double tMax = slide;
            // Depth reaches past the side face by the host offset, plus the tag's depth extent,
            // plus a fixed 350. Example: an offset of 10 and an ExtentD of 40 give dMax = 400.
            double dMax = hostOffsetMm + tagExtents.ExtentD + 350.0;

            // Segment 0 takes this branch even when it is the only anchor. That happens for a
            // one-segment path, and also for a multi-segment path of near-zero length, where the
            // selector returns only [0].
            if (segmentIndex == 0)
            {
                IReadOnlyList<ResolvedTagOrientation> startSideFrames =
                    TagOrientationPlanner.FramesForFlexSegment(
                        candidate,
                        obb.AxisX,
                        FlexDuctZoneAnchorKind.StartEndpoint,
                        visualFrame);

                // The start endpoint is fixed at path position 0.0 rather than at the segment
                // midpoint.
                zones.AddRange(
                    CreateEndpointSideZones(
                        obb,
                        isStart: true,
                        segmentIndex,
                        0.0,
                        candidate.TagSize,
                        startSideFrames,
                        candidate.Geometry.StartConnectorAxis,
                        slide,
                        hostOffsetMm));

                // With a single segment there is no separate last anchor, so the same box also
                // gets end zones at position 1.0.
                if (pathObbs.Count == 1)
                {
                    IReadOnlyList<ResolvedTagOrientation> endSideFrames =
                        TagOrientationPlanner.FramesForFlexSegment(
                            candidate,
                            obb.AxisX,
                            FlexDuctZoneAnchorKind.EndEndpoint,
                            visualFrame);

                    zones.AddRange(
                        CreateEndpointSideZones(
                            obb,
                            isStart: false,
                            segmentIndex,
                            1.0,
                            candidate.TagSize,
                            endSideFrames,
                            candidate.Geometry.EndConnectorAxis,
                            slide,
                            hostOffsetMm));
                }
            }
            else if (segmentIndex == pathObbs.Count - 1)
            {
                IReadOnlyList<ResolvedTagOrientation> endSideFrames =
                    TagOrientationPlanner.FramesForFlexSegment(
                        candidate,
                        obb.AxisX,
                        FlexDuctZoneAnchorKind.EndEndpoint,
                        visualFrame);

                zones.AddRange(
                    CreateEndpointSideZones(
                        obb,
                        isStart: false,
                        segmentIndex,
                        1.0,
                        candidate.TagSize,
                        endSideFrames,
                        candidate.Geometry.EndConnectorAxis,
                        slide,
                        hostOffsetMm));
            }
            else
            {
                // The middle zone's anchor sits on the side face centre. Its t range of ±100 lets
                // the tag centre slide along the segment around that point.
                CardinalRectZoneBuilder.ZoneGeometry geometryDPlus = BuildZoneGeometry(
                    obb,
                    sideSign: 1,
                    tMin,
                    tMax,
                    dMax);

                zones.Add(new FlexDuctSegmentZone(
                    ZoneTypeName.FlexDuctSegmentZone,
                    geometryDPlus,
                    FlexDuctZoneAnchorKind.Middle,
                    sideSign: 1,
                    segmentIndex: segmentIndex,
                    tagExtentInT: tagExtents.ExtentT,
                    tagExtentInD: tagExtents.ExtentD,
                    segmentAngleRadians: normalizedTubeAngle,
                    normalizedPathPosition: normalizedPathPosition));

                CardinalRectZoneBuilder.ZoneGeometry geometryDMinus = BuildZoneGeometry(
                    obb,
                    sideSign: -1,
                    tMin,
                    tMax,
                    dMax);

                zones.Add(new FlexDuctSegmentZone(
                    ZoneTypeName.FlexDuctSegmentZone,
                    geometryDMinus,
                    FlexDuctZoneAnchorKind.Middle,
                    sideSign: -1,
                    segmentIndex: segmentIndex,
                    tagExtentInT: tagExtents.ExtentT,
                    tagExtentInD: tagExtents.ExtentD,
                    segmentAngleRadians: normalizedTubeAngle,
                    normalizedPathPosition: normalizedPathPosition));
            }
        }

        return zones;
    }

    /// <summary>
    /// Moves the anchor from the box centre out to the side face given by sideSign. The depth axis
    /// then points away from the duct on that side.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry BuildZoneGeometry(
        OBB obb,
        int sideSign,
        double tMin,
        double tMax,
        double dMax)
    {
        var anchor = obb.Center + obb.AxisY * (obb.ExtentY * sideSign);
        Vector2D primaryAxis = obb.AxisX;
        Vector2D secondaryAxisPerp = obb.AxisY * sideSign;

        return BuildZoneGeometry(anchor, primaryAxis, secondaryAxisPerp, tMin, tMax, dMax);
    }

    /// <summary>
    /// Builds the pair of side zones for one end of a segment. Both zones share the axes, the tag
    /// extents and the t range. Half the tag's t extent keeps the tag centre at least that far
    /// inside the segment end. The slide range then extends it further inward.
    /// </summary>
    private static IReadOnlyList<FlexDuctSegmentZone> CreateEndpointSideZones(
        OBB obb,
        bool isStart,
        int segmentIndex,
        double normalizedPathPosition,
        TagSize tagSize,
        IReadOnlyList<ResolvedTagOrientation> resolvedOrientation,
        Vector2D? connectorAxis,
        double slideRange,
        double hostOffsetMm)
    {
        (Vector2D primaryAxis, Vector2D secondaryAxisPerp) =
            ResolveEndpointAxes(obb, connectorAxis);
        double normalizedTubeAngle = FlexDuctOrientationResolver.NormalizeAngleToHalfPi(obb.AxisX);
        (double ExtentT, double ExtentD) =
            TagOrientationPlanner.MaxExtents(
                resolvedOrientation,
                tagSize,
                primaryAxis,
                secondaryAxisPerp);
        double tagHalfT = ExtentT / 2.0;
        // Example: ExtentT 60 gives tagHalfT 30. The start zone then covers t from 30 to 130, into
        // the segment. The end zone covers t from -130 to -30, back from the far end.
        double tMin = isStart ? tagHalfT : -(tagHalfT + slideRange);
        double tMax = isStart ? (tagHalfT + slideRange) : -tagHalfT;
        // Uses the same depth rule as the middle zones, but with the extent measured along the
        // endpoint's own axes.
        double dMax = hostOffsetMm + ExtentD + 350.0;

        return new[]
        {
            CreateEndpointSideZone(
                obb,
                isStart,
                sideSign: 1,
                primaryAxis,
                secondaryAxisPerp,
                segmentIndex,
                normalizedTubeAngle,
                normalizedPathPosition,
                ExtentT,
                ExtentD,
                tMin,
                tMax,
                dMax),
            CreateEndpointSideZone(
                obb,
                isStart,
                sideSign: -1,
                primaryAxis,
                secondaryAxisPerp,
                segmentIndex,
                normalizedTubeAngle,
                normalizedPathPosition,
                ExtentT,
                ExtentD,
                tMin,
                tMax,
                dMax)
        };
    }

    /// <summary>
    /// Picks the endpoint's axes. Without a connector axis, the box's own AxisX is used. The
    /// perpendicular is a 90° counter-clockwise turn of the primary axis.
    /// </summary>
    private static (Vector2D PrimaryAxis, Vector2D SecondaryAxisPerp) ResolveEndpointAxes(
        OBB obb,
        Vector2D? connectorAxis)
    {
        Vector2D endpointPrimaryAxis = obb.AxisX;
        if (connectorAxis is { } inletOutletAxis)
        {
            endpointPrimaryAxis = inletOutletAxis.Normalize();
            // The connector axis is flipped to agree with AxisX. This keeps the t-range signs in
            // CreateEndpointSideZones meaning "inward" at both ends.
            if (endpointPrimaryAxis.DotProduct(obb.AxisX) < 0)
                endpointPrimaryAxis = -endpointPrimaryAxis;
        }

        Vector2D endpointSecondaryAxisPerp = new(-endpointPrimaryAxis.Y, endpointPrimaryAxis.X);
        // The perpendicular is flipped to agree with AxisY, so sideSign +1 names the same side
        // here as in the middle zones.
        if (endpointSecondaryAxisPerp.DotProduct(obb.AxisY) < 0)
            endpointSecondaryAxisPerp = -endpointSecondaryAxisPerp;

        return (endpointPrimaryAxis, endpointSecondaryAxisPerp);
    }

    private static FlexDuctSegmentZone CreateEndpointSideZone(
        OBB obb,
        bool isStart,
        int sideSign,
        Vector2D primaryAxis,
        Vector2D secondaryAxisPerp,
        int segmentIndex,
        double segmentAngleRadians,
        double normalizedPathPosition,
        double tagExtentInT,
        double tagExtentInD,
        double tMin,
        double tMax,
        double dMax)
    {
        CardinalRectZoneBuilder.ZoneGeometry geometry = BuildEndpointSideZoneGeometry(
            obb,
            isStart,
            sideSign,
            primaryAxis,
            secondaryAxisPerp,
            tMin,
            tMax,
            dMax);

        return new FlexDuctSegmentZone(
            ZoneTypeName.FlexDuctSegmentZone,
            geometry,
            isStart
                ? FlexDuctZoneAnchorKind.StartEndpoint
                : FlexDuctZoneAnchorKind.EndEndpoint,
            sideSign,
            segmentIndex,
            tagExtentInT,
            tagExtentInD,
            segmentAngleRadians,
            normalizedPathPosition);
    }

    private static CardinalRectZoneBuilder.ZoneGeometry BuildEndpointSideZoneGeometry(
        OBB obb,
        bool isStart,
        int sideSign,
        Vector2D primaryAxis,
        Vector2D secondaryAxisPerp,
        double tMin,
        double tMax,
        double dMax)
    {
        Vector2D sideAxis = secondaryAxisPerp * sideSign;
        // The start end lies at centre − AxisX·ExtentX and the end at centre + AxisX·ExtentX. The
        // anchor is then pushed out to the chosen side face.
        Point2D endpointCenter = isStart
            ? obb.Center - obb.AxisX * obb.ExtentX
            : obb.Center + obb.AxisX * obb.ExtentX;
        Point2D sideFaceCenter = endpointCenter + sideAxis * obb.ExtentY;

        return BuildZoneGeometry(
            sideFaceCenter,
            primaryAxis,
            sideAxis,
            tMin,
            tMax,
            dMax);
    }

    /// <summary>
    /// Turns local ranges into zone geometry. t runs along the primary axis and d along the
    /// secondary axis, both from the anchor.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry BuildZoneGeometry(
        Point2D anchor,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        double tMin,
        double tMax,
        double dMax)
    {
        // Depth starts at zero, so every zone begins at its anchor face and grows only outward.
        const double dMin = 0.0;

        Point2D p0 = anchor + primaryAxis * tMin + secondaryAxis * dMin;
        Point2D p1 = anchor + primaryAxis * tMax + secondaryAxis * dMin;
        Point2D p2 = anchor + primaryAxis * tMax + secondaryAxis * dMax;
        Point2D p3 = anchor + primaryAxis * tMin + secondaryAxis * dMax;

        // The region is the axis-aligned box around the four rotated corners. It is larger than
        // the oriented rectangle when the axes are not aligned with X and Y.
        double minX = System.Math.Min(System.Math.Min(p0.X, p1.X), System.Math.Min(p2.X, p3.X));
        double maxX = System.Math.Max(System.Math.Max(p0.X, p1.X), System.Math.Max(p2.X, p3.X));
        double minY = System.Math.Min(System.Math.Min(p0.Y, p1.Y), System.Math.Min(p2.Y, p3.Y));
        double maxY = System.Math.Max(System.Math.Max(p0.Y, p1.Y), System.Math.Max(p2.Y, p3.Y));

        var aabb = new Rect2D(minX, minY, maxX, maxY);

        return new CardinalRectZoneBuilder.ZoneGeometry(
            Anchor: anchor,
            PrimaryAxis: primaryAxis,
            SecondaryAxis: secondaryAxis,
            TMin: tMin,
            TMax: tMax,
            DMin: dMin,
            DMax: dMax,
            Region: aabb);
    }
}
