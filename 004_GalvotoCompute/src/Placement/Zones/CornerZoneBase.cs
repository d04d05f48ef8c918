/*
 * Builds a corner placement zone as a band in a local frame whose d axis (SecondaryAxis) points
 * along a corner bisector and whose t axis (PrimaryAxis) runs across it, with the allowed t range
 * growing linearly in d from its values at D_min. Build picks one profile for an inner corner: a
 * mitered-notch profile, then a convex-hull edge profile, then a fan at the bounding-box corner;
 * outer corners always use the fan. The second constructor builds a 45-degree fan at a given
 * corner instead. BuildFromProfile turns the chosen profile into base-class geometry, the stored
 * slopes and a bounding box. ContainsRect, ContainsTag and ResolveCenterRangesAtBand all read the
 * band through ResolveRawBandRange, so the stored start values and slopes must stay consistent
 * with D_min.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Shared base for the four Corner zones. A corner band is a plane fan around
/// the host corner:
/// <c>center(d) = corner + d*u + t*primaryAxis(d,t)</c>.
/// The default cardinal corners use the compatible affine-fan frame. Inner
/// corners with connector metadata use a mitered-notch frame or a convex-hull
/// edge frame, and host-only corner zones use a 45-degree fan at the given corner.
/// </summary>
public abstract class CornerZoneBase : RectZoneBase, IVariableBandZone, IZoneDebugBoundary, IOutsideBandCountOverride, IOutsideCenterSpanZone, IApexCenteredZone
{
    /// <summary>
    /// Number of bands laid out along d. Both the cardinal and the host-corner paths use it. With
    /// the 50-unit spacing in BuildFromProfile, eight bands put the last center 350 units past the
    /// first.
    /// </summary>
    private const int InnerCornerBandCount = 8;
    /// <summary>
    /// Tolerance, in coordinate units, applied to every d, t and region bound in ContainsCenter and
    /// IsInsideRegion.
    /// </summary>
    private const double ContainmentEpsilon = 0.1;

    public int OutsideBandCount { get; }

    /// <summary>
    /// T_min and T_max come from the geometry built in BuildFromProfile, which takes them as the
    /// widest lower and upper t over the first and last bands.
    /// </summary>
    public double CenterTMin => T_min;

    public double CenterTMax => T_max;

    /// <summary>
    /// The apex is at t = 0 because every profile measures t from its own anchor.
    /// </summary>
    public double ApexCenterT => 0.0;

    /// <summary>
    /// The profile's starting d, which is the same value passed as DMin. It does not include the
    /// host offset or the tag extent that BuildFromProfile adds when it places the last band.
    /// </summary>
    public double FirstCenterD { get; }

    /// <summary>
    /// Corner zone whose frame is derived from the candidate's connectors and outline through
    /// Build. The half angle sets the fan slope and is clamped to between 1 and 45 degrees.
    /// </summary>
    protected CornerZoneBase(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        bool isInnerCorner,
        double halfAngleRadians = System.Math.PI / 4d)
        : this(typeName, Build(
            typeName, candidate, zoneParams, hostOffsetMm, interTagPaddingMm,
            visualFrame, isInnerCorner, halfAngleRadians))
    {
    }

    /// <summary>
    /// Corner zone fanned at an explicit corner along an explicit bisector, using the ±45-degree
    /// host profile and eight bands. A non-null lockedPrimaryAxis is passed only to tag sizing.
    /// </summary>
    protected CornerZoneBase(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        double hostOffsetMm,
        Point2D corner,
        Vector2D bisector,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis)
        : this(
            typeName,
            BuildFromProfile(
                typeName,
                candidate,
                hostOffsetMm,
                BuildHostCornerProfile(candidate, hostOffsetMm, corner, bisector),
                outsideBandCount: InnerCornerBandCount,
                visualFrame: visualFrame,
                lockedPrimaryAxis: lockedPrimaryAxis))
    {
    }

    /// <summary>
    /// The base receives the frame, d/t limits and region. This class keeps the t values at D_min
    /// and the per-unit-d slopes that ResolveRawBandRange needs.
    /// </summary>
    private CornerZoneBase(ZoneTypeName typeName, CornerBuild args)
        : base(typeName, args.Geometry)
    {
        _lowerTAtDMin = args.LowerTAtDMin;
        _upperTAtDMin = args.UpperTAtDMin;
        _lowerTSlope = args.LowerTSlope;
        _upperTSlope = args.UpperTSlope;
        _debugBoundary = args.DebugBoundary;
        FirstCenterD = args.FirstCenterD;
        OutsideBandCount = args.OutsideBandCount;
    }

    /// <summary>
    /// One corner frame: anchor and axes, the lower and upper t at the first d, and how much each
    /// bound moves per unit of d beyond it. Negative lower slopes and positive upper slopes widen
    /// the band outward.
    /// </summary>
    private readonly record struct BandProfile(
        Point2D Anchor,
        Vector2D PrimaryAxis,
        Vector2D SecondaryAxis,
        double LowerTAtDMin,
        double UpperTAtDMin,
        double LowerTSlope,
        double UpperTSlope,
        double FirstCenterD);

    /// <summary>
    /// Everything the private constructor needs in a single value, so the public constructors can
    /// chain through one static call.
    /// </summary>
    private readonly record struct CornerBuild(
        CardinalRectZoneBuilder.ZoneGeometry Geometry,
        double LowerTAtDMin,
        double UpperTAtDMin,
        double LowerTSlope,
        double UpperTSlope,
        Point2D[] DebugBoundary,
        double FirstCenterD,
        int OutsideBandCount);

    private static CornerBuild Build(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame,
        bool isInnerCorner,
        double halfAngleRadians)
    {
        // The angle is clamped to [1°, 45°] before taking the tangent, so halfAngleTan lies
        // between about 0.01746 and 1. The default π/4 gives exactly 1, a slope of one t per unit
        // of d.
        var halfAngleTan = System.Math.Tan(
            System.Math.Max(
                System.Math.PI / 180d,
                System.Math.Min(System.Math.PI / 4d, halfAngleRadians)));
        var bisector = ResolveBisector(candidate, isInnerCorner);
        // Evaluation order is notch, then hull, then fan. The fan cannot fail, so it is the final
        // fallback, and outer corners never try the inner profiles.
        var profile = isInnerCorner && TryResolveInnerNotchProfile(candidate, bisector, out var notchProfile)
            ? notchProfile
            : isInnerCorner && TryResolveInnerHullProfile(candidate, bisector, halfAngleTan, out var hullProfile)
                ? hullProfile
                : BuildFanProfile(candidate, bisector, isInnerCorner, halfAngleTan);
        var outsideBandCount = isInnerCorner ? InnerCornerBandCount : InnerCornerBandCount;
        // No locked axis here, so tag sizing uses the profile axes alone.
        return BuildFromProfile(
            typeName,
            candidate,
            hostOffsetMm,
            profile,
            outsideBandCount,
            visualFrame,
            lockedPrimaryAxis: null);
    }

    private static CornerBuild BuildFromProfile(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        double hostOffsetMm,
        BandProfile profile,
        int outsideBandCount,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis)
    {
        // Tags align orthogonally to the bisector regardless of which cardinal
        // direction a corner sits in, so use the bisector-frame sizing rather
        // than the axis-aligned-only helper.
        var (_, tRequired) = TagOrientationPlanner.MaxExtentsForZoneType(
            typeName, candidate, profile.PrimaryAxis, profile.SecondaryAxis, visualFrame, lockedPrimaryAxis);

        // Only tRequired, the second extent returned by the sizing call, is used. It pushes the
        // first center out by the tag's reach plus the host offset.
        var firstCenterD = profile.FirstCenterD + hostOffsetMm + tRequired;
        // Bands are spaced 50 units apart. For example, eight bands with firstCenterD = 100 give
        // lastCenterD = 450.
        var lastCenterD = firstCenterD + (outsideBandCount - 1) * 50.0;
        // Slopes are defined relative to profile.FirstCenterD, not the padded firstCenterD, so the
        // offset is measured from the profile start. With FirstCenterD 7.07 and lastCenterD 450,
        // the offset is 442.93.
        var offsetFromFirst = lastCenterD - profile.FirstCenterD;
        // Linear extrapolation of each bound to the last band. For example, lowerT -7.07 with
        // slope -1 and offset 442.93 gives about -450.
        var lastLowerT = profile.LowerTAtDMin + offsetFromFirst * profile.LowerTSlope;
        var lastUpperT = profile.UpperTAtDMin + offsetFromFirst * profile.UpperTSlope;

        // V-shaped corners expand past the wall at the largest d (the narrow
        // end of the V). Account for that in the bounding box so the companion
        // merge cell doesn't leave a notch there.
        var minCornerD = System.Math.Min(profile.LowerTAtDMin, lastLowerT);
        // The T limits take the extreme of both ends, which covers both widening fans and bands
        // whose bounds move toward each other.
        var maxCornerD = System.Math.Max(profile.UpperTAtDMin, lastUpperT);

        // Bbox covers the four cardinal corners of the worst-case (largest-d)
        // band, which for plane fans is the actual asymptotic envelope.
        var cornerA = profile.Anchor + profile.SecondaryAxis * profile.FirstCenterD + profile.PrimaryAxis * profile.LowerTAtDMin;
        var cornerB = profile.Anchor + profile.SecondaryAxis * profile.FirstCenterD + profile.PrimaryAxis * profile.UpperTAtDMin;
        var cornerC = profile.Anchor + profile.SecondaryAxis * lastCenterD + profile.PrimaryAxis * lastLowerT;
        var cornerD4 = profile.Anchor + profile.SecondaryAxis * lastCenterD + profile.PrimaryAxis * lastUpperT;
        // The A, B, D4, C order walks the trapezoid perimeter without crossing, and the same order
        // is stored as the debug outline.
        var aabb = AabbOf(cornerA, cornerB, cornerD4, cornerC);

        return new CornerBuild(
            new CardinalRectZoneBuilder.ZoneGeometry(
                Anchor: profile.Anchor,
                PrimaryAxis: profile.PrimaryAxis,
                SecondaryAxis: profile.SecondaryAxis,
                TMin: minCornerD,
                TMax: maxCornerD,
                DMin: profile.FirstCenterD,
                DMax: lastCenterD,
                Region: aabb),
            LowerTAtDMin: profile.LowerTAtDMin,
            UpperTAtDMin: profile.UpperTAtDMin,
            LowerTSlope: profile.LowerTSlope,
            UpperTSlope: profile.UpperTSlope,
            DebugBoundary: [cornerA, cornerB, cornerD4, cornerC],
            FirstCenterD: profile.FirstCenterD,
            OutsideBandCount: outsideBandCount);
    }

    private static Vector2D ResolveBisector(PlacementCandidate candidate, bool isInnerCorner)
    {
        // The bisector is the normalized sum of the connector directions: kept as is for inner
        // corners and negated for outer ones. For example, connectors (1,0) and (0,1) sum to
        // (1,1), which gives (0.707, 0.707) for an inner corner and (-0.707, -0.707) for an outer
        // one.
        var connectors = candidate.Geometry.Connectors;
        if (connectors is { Count: >= 2 })
        {
            var sum = new Vector2D(0, 0);
            foreach (var connector in connectors)
            {
                sum += connector.Direction;
            }

            var length = sum.Length;
            if (length > 1e-9)
            {
                var sign = isInnerCorner ? 1.0 : -1.0;
                return new Vector2D(sign * sum.X / length, sign * sum.Y / length);
            }

            // Directions that cancel, such as two opposed connectors, leave no usable sum, so a
            // fixed diagonal is used.
            return isInnerCorner
                ? new Vector2D(0.70710678, 0.70710678)
                : new Vector2D(-0.70710678, -0.70710678);
        }

        // With fewer than two connectors, the other diagonal pair is used, chosen by inner or
        // outer alone.
        return isInnerCorner
            ? new Vector2D(0.70710678, -0.70710678)
            : new Vector2D(-0.70710678, 0.70710678);
    }

    private static BandProfile BuildHostCornerProfile(
        PlacementCandidate candidate,
        double hostOffsetMm,
        Point2D corner,
        Vector2D bisector)
    {
        // The half width is √2 times the host offset plus half the smaller tag side. For example,
        // offset 5 and a 20×10 tag give √2·10 ≈ 14.14. The same value is the first d, so the band
        // starts on a ±45° line from the corner.
        var tagHalfSide = System.Math.Min(candidate.TagSize.WidthMm, candidate.TagSize.HeightMm) / 2.0;
        var tHalfWidth = System.Math.Sqrt(2.0) * (hostOffsetMm + tagHalfSide);
        return new BandProfile(
            Anchor: corner,
            PrimaryAxis: new Vector2D(-bisector.Y, bisector.X),
            SecondaryAxis: bisector,
            LowerTAtDMin: -tHalfWidth,
            UpperTAtDMin: tHalfWidth,
            LowerTSlope: -1.0,
            UpperTSlope: 1.0,
            FirstCenterD: tHalfWidth);
    }

    private static BandProfile BuildFanProfile(
        PlacementCandidate candidate,
        Vector2D bisector,
        bool isInnerCorner,
        double halfAngleTan)
    {
        var primaryAxis = new Vector2D(-bisector.Y, bisector.X);

        var bounds = candidate.Geometry.BoundingBox;
        // The anchor is the bounding-box corner in the bisector's quadrant. A zero component
        // selects the max side.
        var corner = new Point2D(
            bisector.X >= 0 ? bounds.MaxX : bounds.MinX,
            bisector.Y >= 0 ? bounds.MaxY : bounds.MinY);

        // Inner corners use the larger tag side and half the reach: ref/(2√2). Outer corners use
        // the smaller side: ref/√2. For a 20×10 tag, both give about 7.07. Multiplied by tan 45° =
        // 1, that is the starting half width.
        var reference = isInnerCorner
            ? System.Math.Max(candidate.TagSize.WidthMm, candidate.TagSize.HeightMm)
            : System.Math.Min(candidate.TagSize.WidthMm, candidate.TagSize.HeightMm);
        var maxHalfFan = isInnerCorner
            ? reference / (2 * System.Math.Sqrt(2))
            : reference / System.Math.Sqrt(2);
        var tHalfWidth = maxHalfFan * halfAngleTan;
        return new BandProfile(
            Anchor: corner,
            PrimaryAxis: primaryAxis,
            SecondaryAxis: bisector,
            LowerTAtDMin: -tHalfWidth,
            UpperTAtDMin: tHalfWidth,
            LowerTSlope: -halfAngleTan,
            UpperTSlope: halfAngleTan,
            FirstCenterD: maxHalfFan);
    }

    private static bool TryResolveInnerNotchProfile(
        PlacementCandidate candidate,
        Vector2D bisector,
        out BandProfile profile)
    {
        profile = default;
        // The notch profile applies only to instances registered as mitered duct elbows with
        // exactly two connectors and an outline of at least four points. Any miss falls through to
        // the hull profile.
        if (InstanceBehaviorRegistry.GetDefinition(candidate.ElementGroup, candidate.InstanceName)
            ?.GeometryBehavior != InstanceGeometryBehavior.DuctFittingElbowMitered)
        {
            return false;
        }

        var connectors = candidate.Geometry.Connectors;
        if (connectors is not { Count: 2 })
        {
            return false;
        }

        var body = candidate.Geometry.ConcaveOutline;
        if (body is not { Count: >= 4 })
        {
            return false;
        }

        // The corner is where the two connector axes meet, as reported by TryIntersectAxes. If no
        // such point exists, there is no notch.
        if (!MiteredElbowLegZoneBuilder.TryIntersectAxes(connectors[0], connectors[1], out var corner))
        {
            return false;
        }

        var outline = body.ToArray();
        // Each wall is the line through the corner along one connector axis, shifted along its
        // bisector-side normal by the farthest outline vertex near that connector.
        if (!TryResolveInnerWall(connectors[0], corner, bisector, outline, out var firstAxis, out var firstNormal, out var firstOffset)
            || !TryResolveInnerWall(connectors[1], corner, bisector, outline, out var secondAxis, out var secondNormal, out var secondOffset))
        {
            return false;
        }

        // Solves for the point where the two shifted walls meet: corner + a1·L + n1·o1 must
        // satisfy ·n2 = o2, so L = (o2 − o1·(n1·n2)) / (a1·n2). A near-zero denominator means the
        // walls are parallel.
        var denominator = firstAxis.DotProduct(secondNormal);
        if (System.Math.Abs(denominator) < 1e-9)
        {
            return false;
        }

        var firstLength = (secondOffset - firstOffset * firstNormal.DotProduct(secondNormal)) / denominator;
        var anchor = corner + firstAxis * firstLength + firstNormal * firstOffset;
        // The notch apex must lie ahead of the axis corner along the bisector. Otherwise the walls
        // close behind it.
        if ((anchor - corner).DotProduct(bisector) <= 0)
        {
            return false;
        }

        // A point just past the apex that lies inside the body means there is
        // no usable cavity; fall back to the other corner profiles.
        var witness = anchor + bisector * 0.5;
        if (PolygonZoneBuilder.ContainsPolygonCorners(outline, [witness]))
        {
            return false;
        }

        var primaryAxis = new Vector2D(-bisector.Y, bisector.X);
        // Wall slopes are measured in the bisector frame. A wall that barely advances along the
        // bisector is rejected.
        if (!TryResolveWallSlope(firstAxis, bisector, primaryAxis, out var firstSlope)
            || !TryResolveWallSlope(secondAxis, bisector, primaryAxis, out var secondSlope))
        {
            return false;
        }

        var lower = System.Math.Min(firstSlope, secondSlope);
        var upper = System.Math.Max(firstSlope, secondSlope);
        // One wall must lean to each side of the bisector: the lower slope negative and the upper
        // positive. Otherwise the band does not open outward.
        if (lower >= -1e-9 || upper <= 1e-9)
        {
            return false;
        }

        // The band starts as a single point at the apex (zero width at d = 0) and widens along the
        // two wall slopes.
        profile = new BandProfile(
            Anchor: anchor,
            PrimaryAxis: primaryAxis,
            SecondaryAxis: bisector,
            LowerTAtDMin: 0.0,
            UpperTAtDMin: 0.0,
            LowerTSlope: lower,
            UpperTSlope: upper,
            FirstCenterD: 0.0);
        return true;
    }

    private static bool TryResolveInnerWall(
        ConnectorInfo connector,
        Point2D corner,
        Vector2D bisector,
        IReadOnlyList<Point2D> bodyPoints,
        out Vector2D axis,
        out Vector2D normal,
        out double offset)
    {
        axis = default;
        normal = default;
        offset = 0.0;
        // The wall axis runs from the corner to the connector position. Its normal is flipped if
        // needed so it points into the bisector side.
        var rawAxis = connector.Position - corner;
        var rawLength = rawAxis.Length;
        if (rawLength <= 1e-6)
        {
            return false;
        }

        axis = rawAxis / rawLength;
        normal = axis.Rotate90CCW();
        if (normal.DotProduct(bisector) < 0)
        {
            normal = new Vector2D(-normal.X, -normal.Y);
        }

        // Only vertices at or beyond the final max(1, 2%) of the wall length count. For example, a
        // length of 200 gives a margin of 4 and a wallEnd of 196. Of those vertices, the largest
        // normal distance becomes the offset.
        var wallEnd = rawLength - System.Math.Max(1.0, rawLength * 0.02);
        var found = false;
        foreach (var vertex in bodyPoints)
        {
            var alongAxis = (vertex - corner).DotProduct(axis);
            if (alongAxis < wallEnd)
            {
                continue;
            }

            var candidateNormal = (vertex - corner).DotProduct(normal);
            if (!found || candidateNormal > offset)
            {
                offset = candidateNormal;
                found = true;
            }
        }

        // Fails when no vertex reaches the wall end, or when the outline there does not extend to
        // the bisector side.
        return found && offset > 0;
    }

    private static bool TryResolveWallSlope(
        Vector2D direction,
        Vector2D bisector,
        Vector2D primaryAxis,
        out double slope)
    {
        slope = 0.0;
        // The slope is the lateral component divided by the forward component, so a direction 45°
        // off the bisector yields ±1. Forward components under 0.05 are rejected to avoid
        // near-infinite slopes.
        var distance = direction.DotProduct(bisector);
        if (distance < 0.05)
        {
            return false;
        }

        slope = direction.DotProduct(primaryAxis) / distance;
        return true;
    }

    private static bool TryResolveInnerHullProfile(
        PlacementCandidate candidate,
        Vector2D bisector,
        double halfAngleTan,
        out BandProfile profile)
    {
        profile = default;
        var connectors = candidate.Geometry.Connectors;
        if (connectors is not { Count: >= 2 })
        {
            return false;
        }

        // Points come from every visible line. The first available of outline, footprint polygons
        // or footprint OBBs is added, in that priority.
        var points = new List<Point2D>();
        if (candidate.Geometry.VisibleLines is { Count: > 0 })
        {
            foreach (var line in candidate.Geometry.VisibleLines)
            {
                points.Add(line.Geometry.Start);
                points.Add(line.Geometry.End);
            }
        }

        if (candidate.Geometry.ConcaveOutline is { Count: >= 3 } body)
        {
            points.AddRange(body);
        }
        else if (candidate.Geometry.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in candidate.Geometry.FootprintPolygons)
            {
                points.AddRange(polygon);
            }
        }
        else if (candidate.Geometry.FootprintOBBs is { Count: > 0 })
        {
            foreach (var obb in candidate.Geometry.FootprintOBBs)
            {
                points.AddRange(obb.GetCorners());
            }
        }

        var hull = BuildConvexHull(points);
        if (!TrySelectInnerHullEdge(hull, bisector, out var start, out var end))
        {
            return false;
        }

        if (!TryPairConnectorDirections(start, end, connectors, out var startRay, out var endRay))
        {
            return false;
        }

        var edge = end - start;
        var edgeLength = edge.Length;
        if (edgeLength <= 1e-9)
        {
            return false;
        }

        var edgeDirection = edge / edgeLength;
        // The normal points to the right of the edge direction. Because BuildConvexHull returns a
        // counter-clockwise hull, this faces outward.
        var groundNormal = new Vector2D(edgeDirection.Y, -edgeDirection.X);
        var anchor = ResolveInnerEdgeAnchor(start, end, edgeDirection, startRay, endRay);
        // Edge endpoints are expressed as t relative to the anchor, so at d = 0 the band spans
        // exactly the hull edge, then widens by halfAngleTan per unit of d.
        var firstT = (start - anchor).DotProduct(edgeDirection);
        var lastT = (end - anchor).DotProduct(edgeDirection);
        var lowerT = System.Math.Min(firstT, lastT);
        var upperT = System.Math.Max(firstT, lastT);
        if (upperT - lowerT <= 1e-9)
        {
            return false;
        }

        profile = new BandProfile(
            Anchor: anchor,
            PrimaryAxis: edgeDirection,
            SecondaryAxis: groundNormal,
            LowerTAtDMin: lowerT,
            UpperTAtDMin: upperT,
            LowerTSlope: -halfAngleTan,
            UpperTSlope: halfAngleTan,
            FirstCenterD: 0.0);
        return true;
    }

    private static Point2D ResolveInnerEdgeAnchor(
        Point2D start,
        Point2D end,
        Vector2D edgeDirection,
        Vector2D startRay,
        Vector2D endRay)
    {
        // The midpoint of the edge is returned whenever the construction below degenerates.
        var fallback = new Point2D((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);
        var rayCross = Cross(startRay, endRay);
        if (System.Math.Abs(rayCross) <= 1e-9)
        {
            return fallback;
        }

        // Intersects the ray start + s·startRay with end + u·endRay. Crossing both sides with
        // endRay gives s = Cross(end − start, endRay) / Cross(startRay, endRay).
        var startLength = Cross(end - start, endRay) / rayCross;
        var corner = start + startRay * startLength;
        // The bisector of the two connector directions through their meeting point. Opposite
        // directions sum to zero and fall back.
        var cornerBoundaryBisector = startRay.Normalize() + endRay.Normalize();
        if (cornerBoundaryBisector.Length <= 1e-9)
        {
            return fallback;
        }

        cornerBoundaryBisector = cornerBoundaryBisector.Normalize();
        var edgeCross = Cross(cornerBoundaryBisector, edgeDirection);
        if (System.Math.Abs(edgeCross) <= 1e-9)
        {
            return fallback;
        }

        // Where that bisector line crosses the edge line, as a distance from start, clamped onto
        // the edge. For example, with an edge length of 40, a value of -3 becomes 0 and 55 becomes
        // 40.
        var edgeLength = Cross(cornerBoundaryBisector, corner - start) / edgeCross;
        var clampedLength = edgeLength < 0.0
            ? 0.0
            : edgeLength > (end - start).Length ? (end - start).Length : edgeLength;
        return start + edgeDirection * clampedLength;
    }

    private static bool TrySelectInnerHullEdge(
        IReadOnlyList<Point2D> hull,
        Vector2D bisector,
        out Point2D start,
        out Point2D end)
    {
        start = default;
        end = default;
        if (hull.Count < 3)
        {
            return false;
        }

        // An edge qualifies when its outward normal is within 60° of the bisector and its
        // direction within 60° of the lateral axis. The score favors outwardness. An edge square
        // to the bisector scores 1 + 0.25 = 1.25.
        var lateralAxis = new Vector2D(-bisector.Y, bisector.X);
        var bestScore = double.NegativeInfinity;
        for (var index = 0; index < hull.Count; index++)
        {
            var edgeStart = hull[index];
            var edgeEnd = hull[(index + 1) % hull.Count];
            var delta = edgeEnd - edgeStart;
            var edgeLength = delta.Length;
            if (edgeLength <= 1e-9)
            {
                continue;
            }

            var edgeDirection = delta / edgeLength;
            var edgeGroundNormal = new Vector2D(edgeDirection.Y, -edgeDirection.X);
            var outwardness = edgeGroundNormal.DotProduct(bisector);
            var lateralCoverage = System.Math.Abs(edgeDirection.DotProduct(lateralAxis));
            if (outwardness < 0.5 || lateralCoverage < 0.5)
            {
                continue;
            }

            var score = outwardness + lateralCoverage * 0.25;
            // Ties keep the earlier edge in hull order.
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            start = edgeStart;
            end = edgeEnd;
        }

        // False for an empty or degenerate hull, or when no edge passes both thresholds.
        return bestScore != double.NegativeInfinity;
    }

    private static bool TryPairConnectorDirections(
        Point2D start,
        Point2D end,
        IReadOnlyList<ConnectorInfo> connectors,
        out Vector2D startDirection,
        out Vector2D endDirection)
    {
        startDirection = default;
        endDirection = default;
        // Tries every ordered pair of distinct connectors and keeps the one whose positions lie
        // closest, by summed squared distance, to the edge start and end respectively. The earlier
        // pair wins a tie.
        var bestScore = double.PositiveInfinity;
        for (var first = 0; first < connectors.Count; first++)
        {
            for (var second = 0; second < connectors.Count; second++)
            {
                if (first == second)
                {
                    continue;
                }

                var startConnector = connectors[first];
                var endConnector = connectors[second];
                var score = DistanceSquared(start, startConnector.Position)
                    + DistanceSquared(end, endConnector.Position);
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                startDirection = startConnector.Direction.Normalize();
                endDirection = endConnector.Direction.Normalize();
            }
        }

        // Fails if the chosen directions, or the defaults when no pair was scored, have no length.
        return startDirection.Length > 1e-9 && endDirection.Length > 1e-9;
    }

    private static double DistanceSquared(Point2D first, Point2D second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Monotone-chain convex hull. Duplicates are removed, and points are sorted by x then y. The
    /// cross test ≤ 1e-9 also drops collinear points, so the result is counter-clockwise with
    /// strict corners only.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildConvexHull(IReadOnlyList<Point2D> points)
    {
        if (points.Count < 3)
        {
            return Array.Empty<Point2D>();
        }

        var sorted = points
            .Distinct()
            .OrderBy(point => point.X)
            .ThenBy(point => point.Y)
            .ToArray();
        // Fewer than three distinct points are returned unhulled. TrySelectInnerHullEdge then
        // rejects them by count.
        if (sorted.Length < 3)
        {
            return sorted;
        }

        var lower = new List<Point2D>();
        foreach (var point in sorted)
        {
            while (lower.Count >= 2
                && Cross(lower[^1] - lower[^2], point - lower[^1]) <= 1e-9)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(point);
        }

        var upper = new List<Point2D>();
        for (var index = sorted.Length - 1; index >= 0; index--)
        {
            var point = sorted[index];
            while (upper.Count >= 2
                && Cross(upper[^1] - upper[^2], point - upper[^1]) <= 1e-9)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(point);
        }

        // Each chain's last point is the other chain's first, so both are removed before joining
        // to avoid duplicates.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// The z-component of the 2D cross product. It is positive when b turns counter-clockwise from
    /// a.
    /// </summary>
    private static double Cross(Vector2D a, Vector2D b)
        => a.X * b.Y - a.Y * b.X;

    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        var maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        var minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        var maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }

    public override bool ContainsRect(Rect2D rect)
    {
        // The rect center must lie in the band; its corners only need to lie
        // in the bounding region.
        var centerX = (rect.MinX + rect.MaxX + rect.MaxX + rect.MinX) / 4.0;
        var centerY = (rect.MinY + rect.MinY + rect.MaxY + rect.MaxY) / 4.0;
        return ContainsCenter(centerX, centerY)
            && IsInsideRegion(rect.MinX, rect.MinY)
            && IsInsideRegion(rect.MaxX, rect.MinY)
            && IsInsideRegion(rect.MaxX, rect.MaxY)
            && IsInsideRegion(rect.MinX, rect.MaxY);
    }

    /// <summary>
    /// The centroid of the footprint corners must fall inside the band, and every corner must fall
    /// inside the axis-aligned region, both within the containment epsilon.
    /// </summary>
    public override bool ContainsTag(TagFootprint2D footprint)
    {
        var corners = footprint.Corners;
        double cx = 0, cy = 0;
        foreach (var c in corners)
        {
            cx += c.X;
            cy += c.Y;
        }
        cx /= corners.Count;
        cy /= corners.Count;
        if (!ContainsCenter(cx, cy))
        {
            return false;
        }
        foreach (var c in corners)
        {
            if (!IsInsideRegion(c.X, c.Y))
            {
                return false;
            }
        }
        return true;
    }

    // Band membership of a center point, with epsilon tolerance.
    private bool ContainsCenter(double cx, double cy)
    {
        // Projects the point into the zone frame: d along the secondary axis and t along the
        // primary axis, both measured from Anchor.
        var center = new Point2D(cx, cy);
        var relative = center - Anchor;
        var d = relative.DotProduct(SecondaryAxisDirection);
        var t = relative.DotProduct(PrimaryAxisDirection);

        if (d < D_min - ContainmentEpsilon || d > D_max + ContainmentEpsilon)
        {
            return false;
        }

        // The t bounds are evaluated at the point's own d, so a point near the far band may sit
        // well off-axis and still pass.
        var (lower, upper) = ResolveRawBandRange(d);
        return !(t < lower - ContainmentEpsilon || t > upper + ContainmentEpsilon);
    }

    private bool IsInsideRegion(double x, double y)
        => !(x < Region.MinX - ContainmentEpsilon || x > Region.MaxX + ContainmentEpsilon
             || y < Region.MinY - ContainmentEpsilon || y > Region.MaxY + ContainmentEpsilon);

    /// <summary>
    /// The allowed center interval at band depth d is the raw band range intersected with [T_min +
    /// half tag width, T_max − half tag width]. For example, T limits ±50 and a width of 20 give
    /// [-40, 40]; a band of [-30, 60] then yields [-30, 40]. The result is empty when the two
    /// ranges do not overlap.
    /// </summary>
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(double d, double tagExtentInT, double tagExtentInD)
    {
        var halfT = tagExtentInT / 2.0;
        var (bandLower, bandUpper) = ResolveRawBandRange(d);
        var lower = System.Math.Max(T_min + halfT, bandLower);
        var upper = System.Math.Min(T_max - halfT, bandUpper);
        if (lower > upper)
        {
            return Array.Empty<(double, double)>();
        }

        return [(lower, upper)];
    }

    /// <summary>
    /// The band bounds at D_min and their per-unit-d slopes are copied from the profile.
    /// ResolveRawBandRange depends on them.
    /// </summary>
    private readonly double _lowerTAtDMin;
    private readonly double _upperTAtDMin;
    private readonly double _lowerTSlope;
    private readonly double _upperTSlope;
    /// <summary>
    /// The four trapezoid corners in perimeter order, exposed through DebugBoundary.
    /// </summary>
    private readonly Point2D[] _debugBoundary;

    public IReadOnlyList<Point2D> DebugBoundary => _debugBoundary;

    /// <summary>
    /// Linear in d from D_min with no clamping. For example, a lower bound of -7.07 with slope -1
    /// at d = D_min + 10 gives -17.07. A d below D_min extends the lines backward.
    /// </summary>
    private (double, double) ResolveRawBandRange(double d)
    {
        var dOffset = d - D_min;
        return (
            _lowerTAtDMin + dOffset * _lowerTSlope,
            _upperTAtDMin + dOffset * _upperTSlope);
    }
}
