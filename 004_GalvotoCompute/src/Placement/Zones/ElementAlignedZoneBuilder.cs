using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using DomainPoint2D = Galvoto.Compute.Placement.Math.Point2D;
using DomainRect2D = Galvoto.Compute.Placement.Math.Rect2D;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Builds Above / Below / Left / Right placement bands as a
/// (perpendicular, along-face) band that is <b>aligned with whichever face of
/// the host element best faces the requested screen side</b>.
///
/// <list type="number">
/// <item>
/// <description>
/// Resolve the host element's body rectangle around the primary axis (the
/// locked axis when given, otherwise the geometry's own primary axis).
/// </description>
/// </item>
/// <item>
/// <description>
/// Pick the (Outward, AlongFace, PerpendicularExtent, AlongFaceHalfSpan) tuple
/// of the four body-rectangle faces whose outward normal has the largest dot
/// product with the screen-side direction. Ties keep the first face in the
/// order +secondary, -secondary, +primary, -primary. Optionally only the
/// ±secondary faces are considered.
/// </description>
/// </item>
/// <item>
/// <description>
/// Centre the band on the face midpoint (host centre + outward ·
/// PerpendicularExtent). The along-face half span is the face half span
/// scaled by the zone type's centre-span factor plus half the along-face tag
/// extent; the band depth runs from the host clearance to clearance + host
/// offset + outward tag extent + 350 mm.
/// </description>
/// </item>
/// </list>
/// </summary>
internal static class ElementAlignedZoneBuilder
{
    /// <summary>
    /// Fixed clearance (mm) between the host face and the near edge of the
    /// element-aligned band.
    /// </summary>
    private const double ElementAlignedZoneHostClearanceMm = 5.0;

    /// <summary>
    /// Below this absolute dot product between the secondary axis and the
    /// target direction, the target is treated as parallel to the primary
    /// axis when only the secondary faces may be used.
    /// </summary>
    private const double PrimaryAxisAlongTargetToleranceDot = 1e-6;

    /// <summary>
    /// The four screen sides. ResolveTargetOutward maps them to the visual frame's screen-up and
    /// screen-right axes, and any other value throws there.
    /// </summary>
    public enum Side
    {
        Above = 0,
        Below = 1,
        Left = 2,
        Right = 3,
    }

    /// <summary>
    /// Returns the band in local coordinates around the chosen face midpoint: t along the face and
    /// d outward, plus its world bounding box. Example: face half span 300 mm, factor 1.0,
    /// along-face tag extent 200 mm gives t in [-400, 400]; host offset 10 mm and outward tag
    /// extent 80 mm give d in [5, 445].
    /// </summary>
    internal static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        ZoneTypeName zoneType,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        Side side,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis = null,
        bool restrictToSecondaryFaces = false)
    {
        // The face pick needs the host axes and half extents, so the host rectangle is resolved
        // first.
        HostRect hostRect = ResolveHostRect(candidate, lockedPrimaryAxis);
        ElementFaceAxes face = ResolveFaceForSide(
            side: side,
            primary: hostRect.AxisA,
            secondary: hostRect.AxisB,
            primaryExtent: hostRect.HalfA,
            secondaryExtent: hostRect.HalfB,
            visualFrame: visualFrame,
            restrictToSecondaryFaces: restrictToSecondaryFaces);

        Vector2D outward = face.Outward;
        Vector2D faceAxis = face.AlongFace;
        double perpCenter = face.PerpendicularExtent;
        double halfFaceLength = face.AlongFaceHalfSpan;

        (double maxExtentAlongFace, double maxExtentOutward) = TagOrientationPlanner.MaxExtentsForZoneType(
            zoneType,
            candidate,
            faceAxis,
            outward,
            visualFrame,
            lockedPrimaryAxis);

        // Along-face half span: the face half span scaled by the zone type's
        // centre-span factor, plus half the along-face tag extent.
        double extentHalf = maxExtentAlongFace / 2.0;
        // The factor scales only the face span, not the tag half. A factor of 0 leaves a band
        // exactly one tag wide, centred on the face midpoint.
        double halfLengthWithPadding = halfFaceLength
            * OutsideZoneCenterSpanResolver.ResolveFactor(zoneType, zoneParams) + extentHalf;

        double t_min = -halfLengthWithPadding;
        double t_max = halfLengthWithPadding;

        // d starts at the clearance rather than 0, so the band never touches the host face.
        double bandMin = ElementAlignedZoneHostClearanceMm;
        double bandMax = ElementAlignedZoneHostClearanceMm
            + hostOffsetMm
            + maxExtentOutward + 350.0; // HeightMm = recommended min outside area (350 mm)

        // Centre the band on the midpoint of the chosen face.
        DomainPoint2D faceMidpoint = hostRect.Center + outward * perpCenter;

        // The corners run around the band in order, from the near edge at t_min to the far edge at
        // t_min.
        DomainPoint2D p0 = faceMidpoint + faceAxis * t_min + outward * bandMin;
        DomainPoint2D p1 = faceMidpoint + faceAxis * t_max + outward * bandMin;
        DomainPoint2D p2 = faceMidpoint + faceAxis * t_max + outward * bandMax;
        DomainPoint2D p3 = faceMidpoint + faceAxis * t_min + outward * bandMax;

        // This box is axis-aligned. When the face axes are rotated against world X/Y, it is larger
        // than the band itself.
        DomainRect2D worldAabb = AabbOf(p0, p1, p2, p3);
        return new CardinalRectZoneBuilder.ZoneGeometry(
            Anchor: faceMidpoint,
            PrimaryAxis: faceAxis,
            SecondaryAxis: outward,
            TMin: t_min,
            TMax: t_max,
            DMin: bandMin,
            DMax: bandMax,
            Region: worldAabb);
    }

    /// <summary>
    /// Resolves the host body rectangle around the locked primary axis, or
    /// the geometry's own primary axis when none is locked.
    /// </summary>
    internal static HostRect ResolveHostRect(
        PlacementCandidate candidate,
        Vector2D? lockedPrimaryAxis)
    {
        // Normalizing makes the face extents and dot products independent of the length of the
        // locked or geometry axis.
        Vector2D primary = (lockedPrimaryAxis ?? candidate.Geometry.PrimaryAxis).Normalize();
        return HostRect.Resolve(
            candidate.Geometry,
            primary,
            CardinalRectZoneBuilder.PerpendicularCCW(primary));
    }

    private static ElementFaceAxes ResolveFaceForSide(
        Side side,
        Vector2D primary,
        Vector2D secondary,
        double primaryExtent,
        double secondaryExtent,
        OverflowVisualFrame visualFrame,
        bool restrictToSecondaryFaces = false)
    {
        Vector2D targetOut = ResolveTargetOutward(side, visualFrame);

        // The restricted path skips the four-face comparison entirely.
        if (restrictToSecondaryFaces)
        {
            return ResolveSecondaryFaceForSide(
                targetOut,
                primary,
                secondary,
                primaryExtent,
                secondaryExtent);
        }

        // The array order is the tie-break order, because the loop below keeps the earliest face
        // on equal dot products.
        ElementFaceAxes[] faces =
        [
            // +Secondary            : secondary outward, primary along face, perpendicular extent = secondaryExtent
            new(Outward: secondary,
                AlongFace: primary,
                PerpendicularExtent: secondaryExtent,
                AlongFaceHalfSpan: primaryExtent),

            // -Secondary            : -secondary outward, primary along face, perpendicular extent = secondaryExtent
            new(Outward: new Vector2D(-secondary.X, -secondary.Y),
                AlongFace: primary,
                PerpendicularExtent: secondaryExtent,
                AlongFaceHalfSpan: primaryExtent),

            // +Primary              : primary outward, secondary along face, perpendicular extent = primaryExtent
            new(Outward: primary,
                AlongFace: secondary,
                PerpendicularExtent: primaryExtent,
                AlongFaceHalfSpan: secondaryExtent),

            // -Primary              : -primary outward, secondary along face, perpendicular extent = primaryExtent
            new(Outward: new Vector2D(-primary.X, -primary.Y),
                AlongFace: secondary,
                PerpendicularExtent: primaryExtent,
                AlongFaceHalfSpan: secondaryExtent),
        ];

        ElementFaceAxes best = faces[0];
        double bestDot = best.Outward.DotProduct(targetOut);
        for (int i = 1; i < faces.Length; i++)
        {
            double dot = faces[i].Outward.DotProduct(targetOut);
            // Strict comparison keeps the earlier face on a tie. A target exactly between
            // +secondary and +primary picks +secondary.
            if (dot > bestDot)
            {
                bestDot = dot;
                best = faces[i];
            }
        }
        return best;
    }

    /// <summary>
    /// Only the geometry's own <see cref="HostRect.AxisB"/> faces (±secondary).
    ///
    /// <para>
    /// The secondary face whose normal has a non-negative projection on the
    /// target outward direction wins. When the target is (nearly) parallel to
    /// the primary axis, the projection on the target direction rotated 90°
    /// CCW decides instead, with +secondary winning a zero projection.
    /// </para>
    /// </summary>
    private static ElementFaceAxes ResolveSecondaryFaceForSide(
        Vector2D targetOutward,
        Vector2D primary,
        Vector2D secondary,
        double primaryExtent,
        double secondaryExtent)
    {
        double targetDotSecondary = secondary.DotProduct(targetOutward);
        // A projection this close to zero would let rounding noise flip between the two secondary
        // faces.
        if (System.Math.Abs(targetDotSecondary) < PrimaryAxisAlongTargetToleranceDot)
        {
            // Target direction is parallel to the primary axis. The secondary
            // faces are still the only ones we may use; decide by the target
            // direction rotated 90° CCW, preferring +secondary on a tie.
            double targetDotPrimary = secondary.DotProduct(targetOutward.Rotate90CCW());
            targetDotSecondary = targetDotPrimary;
        }

        // Using >= means an exact zero picks +secondary.
        Vector2D outward = targetDotSecondary >= 0.0
            ? secondary
            : new Vector2D(-secondary.X, -secondary.Y);

        return new ElementFaceAxes(
            Outward: outward,
            AlongFace: primary,
            PerpendicularExtent: secondaryExtent,
            AlongFaceHalfSpan: primaryExtent);
    }

    /// <summary>
    /// Normalizing lets the face pick compare directions regardless of the lengths of the frame
    /// axes.
    /// </summary>
    private static Vector2D ResolveTargetOutward(Side side, OverflowVisualFrame frame)
    {
        return side switch
        {
            // Semantic readable axes: Above/Right = ScreenUp/ScreenRight,
            // Below/Left = -ScreenUp/-ScreenRight.
            Side.Above => frame.ScreenUpAxis.Normalize(),
            Side.Below => new Vector2D(-frame.ScreenUpAxis.X, -frame.ScreenUpAxis.Y).Normalize(),
            Side.Right => frame.ScreenRightAxis.Normalize(),
            Side.Left => new Vector2D(-frame.ScreenRightAxis.X, -frame.ScreenRightAxis.Y).Normalize(),
            _ => throw new System.ArgumentOutOfRangeException(
                nameof(side),
                side,
                "ElementAlignedZoneBuilder.ResolveTargetOutward: unsupported element-aligned side."),
        };
    }

    /// <summary>
    /// Bounding box of the four band corners. The corner order does not affect the result.
    /// </summary>
    private static DomainRect2D AabbOf(
        DomainPoint2D a,
        DomainPoint2D b,
        DomainPoint2D c,
        DomainPoint2D d)
    {
        double minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        double maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        double minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        double maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new DomainRect2D(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// One host face's (Outward, AlongFace, PerpExtent, AlongFaceHalfSpan) tuple.
    /// Outward is the face's outward normal (used for the dot-product face-pick
    /// against the target direction); PerpendicularExtent is the half-extent of
    /// the host body rectangle along the outward normal (used to place the face
    /// midpoint); AlongFaceHalfSpan is the half-extent along the face direction
    /// (used for the centred along-face span).
    /// </summary>
    private readonly record struct ElementFaceAxes(
        Vector2D Outward,
        Vector2D AlongFace,
        double PerpendicularExtent,
        double AlongFaceHalfSpan);
}
