/*
 * Builds a rigid arrangement of a secondary candidate group's tags, centred on the origin. Build
 * checks that orientations pair one-to-one, in order, with candidates. BuildCore then measures
 * each tag's exact footprint along the two layout axes, passes those extents to
 * SecondaryGroupLayoutSolver, and turns the returned spots back into model-space footprints. The
 * whole set is shifted so the tight box around all footprints is centred at the origin, and every
 * pair is checked against the requested padding. Contract violations raise
 * SecondaryPlacementContractException; an under-padded result raises InvalidOperationException.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

public static class SecondaryRigidLayoutBuilder
{
    /// <summary>
    /// Tolerance used both as the minimum accepted axis length and as the dead band for cross
    /// products in the containment and crossing tests, so a point this close to an edge's line
    /// counts as lying on it.
    /// </summary>
    private const double AxisEpsilon = 1e-9;

    public static SecondaryRigidLayout Build(SecondaryCandidateGroup group,
        IReadOnlyList<SecondaryMemberOrientation> memberOrientations,
        double intraTagPaddingMm,
        Vector2D layoutPrimaryAxis, Vector2D layoutSecondaryAxis,
        SecondaryGroupLayoutProfile layout)
    {
        Guard.ThrowIfNull(group);
        Guard.ThrowIfNull(layout);
        Guard.ThrowIfNull(memberOrientations);
        // Validation runs before BuildCore, which indexes orientations by candidate position and
        // relies on every check below having passed.
        ValidatePublicContract(
            group, memberOrientations, intraTagPaddingMm, layoutPrimaryAxis, layoutSecondaryAxis);

        return BuildCore(
            group, memberOrientations, intraTagPaddingMm, layoutPrimaryAxis, layoutSecondaryAxis, layout);
    }

    private static void ValidatePublicContract(
        SecondaryCandidateGroup group,
        IReadOnlyList<SecondaryMemberOrientation> memberOrientations,
        double intraTagPaddingMm,
        Vector2D layoutPrimaryAxis,
        Vector2D layoutSecondaryAxis)
    {
        // The count check comes before the empty check, so an empty group with an empty
        // orientation list passes here and is rejected by the next test.
        if (memberOrientations.Count != group.Candidates.Count)
        {
            ThrowContract(new ArgumentException(
                $"Secondary rigid layout requires one orientation per source candidate. " +
                $"expected={group.Candidates.Count}, actual={memberOrientations.Count}.",
                nameof(memberOrientations)));
        }
        if (group.Candidates.Count == 0)
        {
            ThrowContract(new ArgumentException(
                "Secondary rigid layout requires at least one candidate.", nameof(group)));
        }
        if (intraTagPaddingMm < 0d)
        {
            ThrowContract(new ArgumentOutOfRangeException(
                nameof(intraTagPaddingMm), intraTagPaddingMm,
                "Intra-tag padding cannot be negative."));
        }
        if (layoutPrimaryAxis.Length <= AxisEpsilon)
        {
            ThrowContract(new ArgumentException(
                "Secondary rigid layout axes must be non-zero.", nameof(layoutPrimaryAxis)));
        }
        if (layoutSecondaryAxis.Length <= AxisEpsilon)
        {
            ThrowContract(new ArgumentException(
                "Secondary rigid layout axes must be non-zero.", nameof(layoutSecondaryAxis)));
        }
        // Orientations are matched to candidates by position and by ordinal CandidateId
        // comparison; the solver's spots are later read back by the same index, so a reordered
        // list is rejected here.
        for (var index = 0; index < memberOrientations.Count; index++)
        {
            var orientation = memberOrientations[index];
            if (orientation == null)
            {
                ThrowContract(new ArgumentException(
                    "Secondary member orientations cannot contain null entries.",
                    nameof(memberOrientations)));
            }
            if (!string.Equals(
                    orientation.CandidateId,
                    group.Candidates[index].CandidateId,
                    StringComparison.Ordinal))
            {
                ThrowContract(new ArgumentException(
                    $"Secondary member orientations must match source candidates in original order. " +
                    $"index={index}, expectedCandidateId={group.Candidates[index].CandidateId}, " +
                    "actualCandidateId=" + orientation.CandidateId + ".",
                    nameof(memberOrientations)));
            }
        }
    }

    /// <summary>
    /// Every contract failure is thrown as a SecondaryPlacementContractException naming the
    /// operation, together with the original argument exception.
    /// </summary>
    private static void ThrowContract(ArgumentException exception) =>
        throw new SecondaryPlacementContractException(
            "build rigid layout", exception);

    private static SecondaryRigidLayout BuildCore(SecondaryCandidateGroup group,
        IReadOnlyList<SecondaryMemberOrientation> memberOrientations,
        double intraTagPaddingMm,
        Vector2D layoutPrimaryAxis, Vector2D layoutSecondaryAxis,
        SecondaryGroupLayoutProfile layout)
    {
        // Validation has already rejected short axes, so the length check inside NormalizeAxis
        // does not fire on this path; from here on only unit-length axes are used, which keeps
        // projections and ToWorld in millimetres.
        var primaryAxis = NormalizeAxis(layoutPrimaryAxis, nameof(layoutPrimaryAxis));
        var secondaryAxis = NormalizeAxis(
            layoutSecondaryAxis, nameof(layoutSecondaryAxis));
        var members = new MemberSlot[group.Candidates.Count];
        for (var index = 0; index < group.Candidates.Count; index++)
        {
            var candidate = group.Candidates[index];
            var orientation = memberOrientations[index];
            // A LocalTagSize on the orientation overrides the candidate's own TagSize; the same
            // choice is repeated when the final footprint is built, so the extents and the
            // footprints agree.
            var tagSize = orientation.LocalTagSize ?? candidate.TagSize;
            var extents = ResolveProjectedExtents(
                tagSize, orientation, primaryAxis, secondaryAxis);
            members[index] = new MemberSlot(
                index, candidate, orientation, extents.ExtentInT, extents.ExtentInD);
        }
        // The solver receives the tags in member order, and its Spots are read back by the same
        // index below.
        var solution = SecondaryGroupLayoutSolver.Solve(
            members.Select(slot => new SecondaryGroupLayoutSolver.Tag(
                DuctInsideLayoutRoles.For(slot.Candidate.PlacementContentType),
                ContentTypePriorityResolver.Resolve(
                    slot.Candidate,
                    slot.Candidate.PlacementContentType),
                slot.ExtentT,
                slot.ExtentD)).ToArray(),
            layout, intraTagPaddingMm);

        var memberLayouts = new SecondaryMemberLayout[members.Length];
        for (var index = 0; index < members.Length; index++)
        {
            var slot = members[index];
            var spot = solution.Spots[index];
            // Each spot is treated as the corner of the tag's extent box. The centre is offset by
            // half the extents, and the solver's Y is negated so it runs against the secondary
            // axis. Example: spot (10, 5) with extents 20 by 8 gives localT 20 and localD -9.
            var localT = spot.X + slot.ExtentT / 2.0;
            var localD = -(spot.Y + slot.ExtentD / 2.0);
            var relativeCenter = ToWorld(localT, localD, primaryAxis, secondaryAxis);
            var tagSize = slot.Orientation.LocalTagSize ?? slot.Candidate.TagSize;
            var footprint = BuildExactFootprint(
                relativeCenter, tagSize, slot.Orientation);
            memberLayouts[index] = new SecondaryMemberLayout(
                slot.Candidate,
                slot.Orientation.Orientation,
                slot.Orientation.RotationRadians,
                slot.Orientation.MeasurementRotationCorrectionRadians,
                slot.Orientation.SkipViewReadabilityFlip,
                slot.Orientation.ReadableAngleMode,
                footprint,
                slot.Candidate.MeasurementTagCenterToAnchorOffset);
        }

        // The tight box is aligned with the layout axes and encloses every member corner; its
        // centre becomes the group origin.
        var unshiftedBounds = BuildTightModelOrientedBounds(
            memberLayouts.Select(member => member.RelativeFootprint),
            primaryAxis,
            secondaryAxis);
        var groupCenter = unshiftedBounds.ExactBox.Center;
        var shiftedMembers = new SecondaryMemberLayout[memberLayouts.Length];
        // Each footprint is moved by the negated centre so the group sits on the origin, and the
        // bounds get the same shift so they still enclose the members.
        for (var index = 0; index < memberLayouts.Length; index++)
        {
            var member = memberLayouts[index];
            shiftedMembers[index] = member with
            {
                RelativeFootprint = TranslateFootprint(
                    member.RelativeFootprint,
                    -groupCenter.X,
                    -groupCenter.Y)
            };
        }
        var relativeBounds = TranslateFootprint(
            unshiftedBounds, -groupCenter.X, -groupCenter.Y);
        // Padding is checked on the final, shifted footprints; the shift moves all members
        // equally, so it changes no pairwise distance.
        AssertPairwiseExactFootprintPadding(shiftedMembers, intraTagPaddingMm);
        return new SecondaryRigidLayout(group, shiftedMembers, relativeBounds);
    }

    /// <summary>
    /// Throws a plain ArgumentException rather than the wrapped contract exception.
    /// </summary>
    private static Vector2D NormalizeAxis(Vector2D axis, string paramName)
    {
        if (axis.Length <= AxisEpsilon)
        {
            throw new ArgumentException(
                "Secondary rigid layout axes must be non-zero.", paramName);
        }
        return axis.Normalize();
    }

    /// <summary>
    /// Maps layout coordinates to model coordinates as t along the primary axis plus d along the
    /// secondary axis.
    /// </summary>
    private static Point2D ToWorld(double t, double d,
        Vector2D primaryAxis, Vector2D secondaryAxis)
        => new(
            primaryAxis.X * t + secondaryAxis.X * d,
            primaryAxis.Y * t + secondaryAxis.Y * d);

    /// <summary>
    /// Builds the footprint at the origin, projects its corners on each axis and returns the span
    /// of each projection, so a rotated tag reserves its full shadow. Example: a 40 by 10 tag at 45
    /// degrees to both axes spans 2·(20+5)·0.7071 ≈ 35.36 on each axis.
    /// </summary>
    private static ProjectedTagExtents ResolveProjectedExtents(
        TagSize tagSize, SecondaryMemberOrientation orientation,
        Vector2D layoutPrimaryAxis, Vector2D layoutSecondaryAxis)
    {
        var footprint = BuildExactFootprint(new Point2D(0, 0), tagSize, orientation);
        var corners = footprint.Corners;
        var minT = double.PositiveInfinity;
        var maxT = double.NegativeInfinity;
        var minD = double.PositiveInfinity;
        var maxD = double.NegativeInfinity;
        foreach (var corner in corners)
        {
            var projectedT =
                corner.X * layoutPrimaryAxis.X +
                corner.Y * layoutPrimaryAxis.Y;
            var projectedD =
                corner.X * layoutSecondaryAxis.X +
                corner.Y * layoutSecondaryAxis.Y;
            minT = System.Math.Min(minT, projectedT);
            maxT = System.Math.Max(maxT, projectedT);
            minD = System.Math.Min(minD, projectedD);
            maxD = System.Math.Max(maxD, projectedD);
        }
        return new ProjectedTagExtents(maxT - minT, maxD - minD);
    }

    /// <summary>
    /// Horizontal tags lie along HorizontalFootprintAxis when one is set and are otherwise
    /// axis-aligned, width by height. Vertical tags are axis-aligned with width and height swapped.
    /// Any other orientation must be a model direction and is laid along its rotation.
    /// </summary>
    private static TagFootprint2D BuildExactFootprint(Point2D center,
        TagSize tagSize, SecondaryMemberOrientation orientation)
    {
        if (orientation.Orientation == TagOrientation.Horizontal)
        {
            if (orientation.HorizontalFootprintAxis is { } axis)
            {
                var normalized = axis.Normalize();
                var exactBox = new OBB(
                    center, normalized, normalized.Rotate90CCW(),
                    tagSize.WidthMm / 2.0, tagSize.HeightMm / 2.0);
                return TagFootprint2D.Oriented(exactBox);
            }
            return TagFootprint2D.AxisAligned(Rect2D.Create(
                center, tagSize.WidthMm, tagSize.HeightMm));
        }

        if (orientation.Orientation == TagOrientation.Vertical)
        {
            return TagFootprint2D.AxisAligned(Rect2D.Create(
                center, tagSize.HeightMm, tagSize.WidthMm));
        }
        // Orientations that are neither horizontal, vertical nor model-direction are rejected
        // here, in both the extent pass and the final footprint pass.
        if (!orientation.Orientation.IsModelDirection())
        {
            throw new ArgumentException(
                "Secondary rigid layout only supports horizontal, vertical, " +
                $"and model-direction orientations. orientation={orientation.Orientation}.",
                nameof(orientation));
        }

        var modelPrimaryAxis = ResolveModelPrimaryAxis(orientation);
        var modelSecondaryAxis = modelPrimaryAxis.Rotate90CCW();
        return TagFootprint2D.Oriented(new OBB(
            center,
            modelPrimaryAxis,
            modelSecondaryAxis,
            tagSize.WidthMm / 2.0,
            tagSize.HeightMm / 2.0));
    }

    /// <summary>
    /// Turns RotationRadians into a unit axis and flips it to point toward positive X, or toward
    /// positive Y when X is near zero. Example: π gives (-1, 0), flipped to (1, 0); 3π/2 gives
    /// about (0, -1), flipped to (0, 1). Angles that differ by π therefore yield the same axis.
    /// </summary>
    private static Vector2D ResolveModelPrimaryAxis(
        SecondaryMemberOrientation orientation)
    {
        var axis = new Vector2D(
            System.Math.Cos(orientation.RotationRadians),
            System.Math.Sin(orientation.RotationRadians));
        if (axis.Length <= AxisEpsilon)
        {
            return new Vector2D(1d, 0d);
        }
        var canonicalX = axis.X < -AxisEpsilon ||
                         (System.Math.Abs(axis.X) <= AxisEpsilon && axis.Y < 0d);
        return canonicalX ? (-axis).Normalize() : axis.Normalize();
    }

    /// <summary>
    /// Projects every corner of every footprint on both axes and builds an oriented box from the
    /// minimum and maximum of each. With no footprints the extremes stay infinite; BuildCore never
    /// reaches that case because it always passes at least one member.
    /// </summary>
    private static TagFootprint2D BuildTightModelOrientedBounds(
        IEnumerable<TagFootprint2D> footprints,
        Vector2D primaryAxis, Vector2D secondaryAxis)
    {
        var minimumPrimary = double.PositiveInfinity;
        var maximumPrimary = double.NegativeInfinity;
        var minimumSecondary = double.PositiveInfinity;
        var maximumSecondary = double.NegativeInfinity;
        foreach (var footprint in footprints)
        {
            foreach (var corner in footprint.Corners)
            {
                var projectedPrimary =
                    corner.X * primaryAxis.X + corner.Y * primaryAxis.Y;
                var projectedSecondary =
                    corner.X * secondaryAxis.X + corner.Y * secondaryAxis.Y;
                minimumPrimary = System.Math.Min(minimumPrimary, projectedPrimary);
                maximumPrimary = System.Math.Max(maximumPrimary, projectedPrimary);
                minimumSecondary = System.Math.Min(minimumSecondary, projectedSecondary);
                maximumSecondary = System.Math.Max(maximumSecondary, projectedSecondary);
            }
        }
        var projectedCenterPrimary = (minimumPrimary + maximumPrimary) / 2.0;
        var projectedCenterSecondary = (minimumSecondary + maximumSecondary) / 2.0;
        return TagFootprint2D.Oriented(new OBB(
            ToWorld(projectedCenterPrimary, projectedCenterSecondary, primaryAxis, secondaryAxis),
            primaryAxis,
            secondaryAxis,
            (maximumPrimary - minimumPrimary) / 2.0,
            (maximumSecondary - minimumSecondary) / 2.0));
    }

    /// <summary>
    /// Checks each unordered pair once. The 0.01 mm tolerance absorbs rounding: with 2 mm required,
    /// a distance of 1.995 passes and 1.98 throws.
    /// </summary>
    private static void AssertPairwiseExactFootprintPadding(
        IReadOnlyList<SecondaryMemberLayout> members, double requiredPaddingMm)
    {
        for (var firstIndex = 0; firstIndex < members.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < members.Count; secondIndex++)
            {
                var actual = MinimumConvexFootprintDistance(
                    members[firstIndex].RelativeFootprint.Corners,
                    members[secondIndex].RelativeFootprint.Corners);
                if (actual + 0.01 < requiredPaddingMm)
                {
                    throw new InvalidOperationException(
                        "Secondary rigid layout produced colliding or under-padded " +
                        "exact member footprints. firstCandidate=" +
                        members[firstIndex].Candidate.CandidateId +
                        ", secondCandidate=" +
                        members[secondIndex].Candidate.CandidateId + ", " +
                        $"requiredPaddingMm={requiredPaddingMm:F6}, actualDistanceMm={actual:F6}.");
                }
            }
        }
    }

    /// <summary>
    /// Corners are taken as convex polygons in boundary order. A vertex inside the other polygon,
    /// or a proper edge crossing, gives 0. Otherwise the smallest vertex-to-edge distance in both
    /// directions is the gap, since the closest points of separated convex polygons include a
    /// vertex.
    /// </summary>
    private static double MinimumConvexFootprintDistance(
        IReadOnlyList<Point2D> first, IReadOnlyList<Point2D> second)
    {
        if (AnyVertexInside(first, second) || AnyVertexInside(second, first))
        {
            return 0d;
        }
        var minimum = double.PositiveInfinity;
        for (var firstIndex = 0; firstIndex < first.Count; firstIndex++)
        {
            var firstStart = first[firstIndex];
            var firstEnd = first[(firstIndex + 1) % first.Count];
            for (var secondIndex = 0; secondIndex < second.Count; secondIndex++)
            {
                var secondStart = second[secondIndex];
                var secondEnd = second[(secondIndex + 1) % second.Count];
                if (SegmentsIntersect(firstStart, firstEnd, secondStart, secondEnd))
                {
                    return 0d;
                }
                minimum = System.Math.Min(minimum, System.Math.Min(
                    PointToSegmentDistance(firstStart, secondStart, secondEnd),
                    PointToSegmentDistance(secondStart, firstStart, firstEnd)));
            }
        }
        return minimum;
    }

    /// <summary>
    /// A point is inside when its cross product against every edge has the same sign, which works
    /// for either winding. Edges whose line passes within tolerance of the point are skipped, so
    /// boundary points count as inside, but at least one edge must decide the sign.
    /// </summary>
    private static bool AnyVertexInside(
        IReadOnlyList<Point2D> subject, IReadOnlyList<Point2D> container)
    {
        foreach (var point in subject)
        {
            bool? positive = null;
            var inside = true;
            for (var index = 0; index < container.Count; index++)
            {
                var start = container[index];
                var end = container[(index + 1) % container.Count];
                var cross =
                    (end.X - start.X) * (point.Y - start.Y) -
                    (end.Y - start.Y) * (point.X - start.X);
                if (System.Math.Abs(cross) <= AxisEpsilon)
                {
                    continue;
                }
                var nextPositive = positive ?? cross > 0d;
                positive = nextPositive;
                if (nextPositive != cross > 0d)
                {
                    inside = false;
                    break;
                }
            }
            if (inside && positive.HasValue)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only proper crossings count: both endpoints of each segment must lie strictly on opposite
    /// sides of the other. Touching or collinear overlap returns false and is left to the distance
    /// measure.
    /// </summary>
    private static bool SegmentsIntersect(
        Point2D a, Point2D b, Point2D c, Point2D d)
    {
        static double Cross(Point2D p, Point2D q, Point2D r)
            => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        var first = Cross(a, b, c);
        var second = Cross(a, b, d);
        var third = Cross(c, d, a);
        var fourth = Cross(c, d, b);
        return ((first > AxisEpsilon && second < -AxisEpsilon) ||
                (first < -AxisEpsilon && second > AxisEpsilon)) &&
               ((third > AxisEpsilon && fourth < -AxisEpsilon) ||
                (third < -AxisEpsilon && fourth > AxisEpsilon));
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to [0,1]. Example: point (5,3)
    /// against (0,0)-(10,0) gives parameter 0.5 and distance 3; point (-2,0) clamps to 0 and gives
    /// 2. A near-zero-length segment falls back to the distance from start.
    /// </summary>
    private static double PointToSegmentDistance(
        Point2D point, Point2D start, Point2D end)
    {
        var segment = end - start;
        var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        if (lengthSquared <= 1e-18)
        {
            return (point - start).Length;
        }
        var parameter = ((point - start).X * segment.X +
                         (point - start).Y * segment.Y) / lengthSquared;
        parameter = FrameworkCompatibility.Clamp(parameter, 0d, 1d);
        var closest = start + segment * parameter;
        return (point - closest).Length;
    }

    /// <summary>
    /// Moves the exact box's centre by the offset and always returns an oriented footprint, even
    /// when the input was axis-aligned.
    /// </summary>
    private static TagFootprint2D TranslateFootprint(
        TagFootprint2D footprint, double deltaX, double deltaY)
    {
        var offset = new Vector2D(deltaX, deltaY);
        var exact = footprint.ExactBox;
        var translated = exact;
        translated.Center = exact.Center + offset;
        return TagFootprint2D.Oriented(translated);
    }

    /// <summary>
    /// Per-member data kept between the extent pass and the placement pass; ExtentT and ExtentD are
    /// the projected spans along the primary and secondary axes.
    /// </summary>
    private readonly record struct MemberSlot(
        int Index,
        PlacementCandidate Candidate,
        SecondaryMemberOrientation Orientation,
        double ExtentT,
        double ExtentD);
}
