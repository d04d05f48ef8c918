using System;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Deterministic, stateless helpers that translate model-space directions into the
/// view's <c>(Right, Up)</c> axes, classify visual quadrants, and normalize
/// angles into readable orientations.
/// </summary>
public static class PlacementSemanticFrameResolver
{
    /// <summary>
    /// Direction tolerance exposed for placement callers.
    /// </summary>
    public const double DirectionEpsilon = 1.0e-9;

    /// <summary>
    /// Tolerance used by the visual quadrant classifier and the readable half-plane test.
    /// Components whose magnitude is at most this value are treated as lying on an axis,
    /// so floating-point noise does not flip a direction into an adjacent quadrant.
    /// </summary>
    public const double VisualCardinalSnapEpsilon = 0.001;

    /// <summary>
    /// Normalizes a model vector and projects it onto the given view axes.
    /// </summary>
    public static Vector2D ProjectModelVectorToView(
        Vector2D modelVector,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
        => ProjectNormalizedModelVectorToView(modelVector.Normalize(), screenRightAxis, screenUpAxis);

    /// <summary>
    /// Expects an already normalized vector. Each component is a plain dot product, so the result
    /// is unit length only when the view axes are unit length and perpendicular.
    /// </summary>
    private static Vector2D ProjectNormalizedModelVectorToView(
        Vector2D normalizedModelVector,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
        => new(
            normalizedModelVector.DotProduct(screenRightAxis),
            normalizedModelVector.DotProduct(screenUpAxis));

    /// <summary>
    /// True when the visual vector points right (<c>X &gt; VisualCardinalSnapEpsilon</c>),
    /// or lies on the vertical axis with <c>Y &gt;= -VisualCardinalSnapEpsilon</c>.
    /// </summary>
    public static bool IsInReadableHalfPlane(Vector2D visualVector)
        => visualVector.X > VisualCardinalSnapEpsilon || (System.Math.Abs(visualVector.X) <= VisualCardinalSnapEpsilon
                                                       && visualVector.Y >= -VisualCardinalSnapEpsilon);

    /// <summary>
    /// Classifies a visual view-axis vector into one of nine
    /// <see cref="VisualQuadrant"/> members. Components within
    /// <c>+-VisualCardinalSnapEpsilon</c> count as on-axis.
    /// </summary>
    public static VisualQuadrant GetVisualQuadrant(Vector2D visualVector)
    {
        // The snap tolerance absorbs projection noise; a component of 0.0004 counts as zero.
        var xOnAxis = System.Math.Abs(visualVector.X) <= VisualCardinalSnapEpsilon;
        var yOnAxis = System.Math.Abs(visualVector.Y) <= VisualCardinalSnapEpsilon;

        // Covers a zero vector and any axis that projects to almost nothing in the view.
        if (xOnAxis && yOnAxis) return VisualQuadrant.Origin;
        // Y lies beyond the tolerance here, so comparing it with zero cannot flip on noise.
        if (xOnAxis) return visualVector.Y > 0.0 ? VisualQuadrant.UpAxis : VisualQuadrant.DownAxis;
        if (yOnAxis) return visualVector.X > 0.0 ? VisualQuadrant.RightAxis : VisualQuadrant.LeftAxis;

        // Both components lie beyond the tolerance here, so the sign tests are unambiguous.
        if (visualVector.X > 0.0)
            return visualVector.Y > 0.0 ? VisualQuadrant.UpRight : VisualQuadrant.DownRight;

        return visualVector.Y > 0.0 ? VisualQuadrant.UpLeft : VisualQuadrant.DownLeft;
    }

    /// <summary>
    /// Normalizes a model axis, projects it onto the view axes, and flips both the
    /// model axis and its projection by 180 degrees when the projection is not in the
    /// readable half-plane (see <see cref="IsInReadableHalfPlane"/>).
    /// </summary>
    /// <returns>
    /// A <see cref="ReadableAxisResolution"/> holding the readable model axis, its visual
    /// projection, the visual quadrant of that projection, and whether a flip was applied.
    /// </returns>
    public static ReadableAxisResolution NormalizeReadableModelAxisInView(
        Vector2D modelAxis,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
    {
        var normalizedModelAxis = modelAxis.Normalize();
        var visualAxis = ProjectNormalizedModelVectorToView(normalizedModelAxis, screenRightAxis, screenUpAxis);
        // Readable means pointing right, or lying on the vertical with Y not below
        // -VisualCardinalSnapEpsilon. Straight up is kept and straight down is flipped.
        if (IsInReadableHalfPlane(visualAxis))
            return new ReadableAxisResolution(normalizedModelAxis, visualAxis, GetVisualQuadrant(visualAxis), false);

        // Model and visual axes are negated together because the projection is linear, so the
        // returned pair stays consistent.
        var negativeModelAxis = -normalizedModelAxis;
        var negativeVisualAxis = -visualAxis;
        return new ReadableAxisResolution(negativeModelAxis, negativeVisualAxis, GetVisualQuadrant(negativeVisualAxis), true);
    }

    /// <summary>
    /// Projects an undirected model axis into the view and returns the angle of its
    /// readable visual projection, computed with <see cref="System.Math.Atan2"/>.
    /// </summary>
    public static double NormalizeUndirectedModelAxisToViewAngle(
        Vector2D modelAxis,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
    {
        var readable = NormalizeReadableModelAxisInView(modelAxis, screenRightAxis, screenUpAxis);
        // Because the projection is readable, the angle lies in about (-pi/2, pi/2], with slack of
        // the snap tolerance at the vertical, unless the projection is near zero.
        return System.Math.Atan2(readable.ReadableVisualAxis.Y, readable.ReadableVisualAxis.X);
    }

    /// <summary>
    /// Turns a visual angle into the direction of the readable half-plane: the unit vector
    /// of the angle is flipped by 180 degrees when it is not readable, and the angle of the
    /// result is returned via <see cref="System.Math.Atan2"/>.
    /// </summary>
    /// <remarks>
    /// The input does not need to be pre-normalized because <see cref="System.Math.Cos"/> /
    /// <see cref="System.Math.Sin"/> are 2 pi-periodic.
    /// </remarks>
    public static double NormalizeUndirectedViewAngleToReadableAngle(double visualAngleRadians)
    {
        // Cosine and sine give a unit vector, so the readable test sees true components for any
        // input angle.
        var visualAxis = new Vector2D(
            System.Math.Cos(visualAngleRadians),
            System.Math.Sin(visualAngleRadians));

        // Example: 135 degrees gives (-0.707, 0.707). That is not readable and becomes (0.707,
        // -0.707), so the result is -45 degrees.
        var readableAxis = IsInReadableHalfPlane(visualAxis)
            ? visualAxis
            : -visualAxis;

        // Atan2 returns a value in [-pi, pi], so the result is reduced whatever the size of the
        // input.
        return System.Math.Atan2(readableAxis.Y, readableAxis.X);
    }

    /// <summary>
    /// Dispatches a rotation angle to the normalization for the given
    /// <see cref="TagReadableAngleMode"/>. Unknown modes throw.
    /// </summary>
    public static double NormalizeForReadableAngleMode(double angleRadians, TagReadableAngleMode mode) => mode
        switch
        {
            // Undirected lines fold by 180 degrees, while quarter-turn mode folds by 90 degrees.
            TagReadableAngleMode.UndirectedLineReadableAxis => NormalizeUndirectedViewAngleToReadableAngle(angleRadians),
            TagReadableAngleMode.QuarterTurnReadableAxis => NormalizeQuarterTurnAngleToReadableBand(angleRadians),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported readable angle mode."),
        };

    /// <summary>
    /// Reduces any angle into <c>(-45 degrees, 45 degrees]</c> by
    /// <c>+/- 90 degrees</c> steps.
    /// </summary>
    public static double NormalizeQuarterTurnAngleToReadableBand(double angleRadians)
    {
        const double quarterTurn = System.Math.PI * 0.5;
        const double upperBand = System.Math.PI * 0.25;

        // After this loop the angle is above -45 degrees. The next loop removes 90 degrees only
        // from values above 45, which lands them in (-45, 45], so this loop never needs to run
        // again. Examples: 100 becomes 10, -45 becomes 45, and 45 stays.
        while (angleRadians <= -upperBand)
            angleRadians += quarterTurn;

        while (angleRadians > upperBand)
            angleRadians -= quarterTurn;

        return angleRadians;
    }

    /// <summary>
    /// Maps a visual cardinal direction (<c>Right</c>, <c>Left</c>, <c>Above</c>,
    /// <c>Below</c>) to the corresponding model-space view axis.
    /// </summary>
    /// <returns>
    /// The unit-length model-space axis:
    /// <list type="bullet">
    ///   <item><c>Right</c>: <c>+screenRightAxis</c></item>
    ///   <item><c>Left</c>:  <c>-screenRightAxis</c></item>
    ///   <item><c>Above</c>: <c>+screenUpAxis</c></item>
    ///   <item><c>Below</c>: <c>-screenUpAxis</c></item>
    /// </list>
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Unsupported <see cref="CardinalDirection"/> value.
    /// </exception>
    public static Vector2D ResolveModelAxisForVisualDirection(
        CardinalDirection direction,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis) => direction switch
        {
            CardinalDirection.Right => screenRightAxis.Normalize(),
            CardinalDirection.Left => (-screenRightAxis).Normalize(),
            CardinalDirection.Above => screenUpAxis.Normalize(),
            CardinalDirection.Below => (-screenUpAxis).Normalize(),
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction,
                    "ResolveModelAxisForVisualDirection: unsupported visual cardinal direction."),
        };

    /// <summary>
    /// Resolves the outward and along-face axes for a world zone. The outward axis is the
    /// model axis of <paramref name="outwardDirection"/>; the along-face axis is the view's
    /// Right axis for <c>Above</c> / <c>Below</c> and the view's Up axis for
    /// <c>Right</c> / <c>Left</c>.
    /// </summary>
    /// <returns>
    /// A <see cref="WorldZoneAxisResolution"/> holding the unit-length outward
    /// and along-face axes.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Unsupported <see cref="CardinalDirection"/> value.
    /// </exception>
    public static WorldZoneAxisResolution ResolveWorldZoneAxes(
        CardinalDirection outwardDirection,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
    {
        // An unsupported direction throws here, before the along-face switch runs.
        var outwardModelAxis = ResolveModelAxisForVisualDirection(outwardDirection, screenRightAxis, screenUpAxis);

        // The along-face axis is always the positive Right or Up axis, so opposite faces share one
        // along-face direction. It is perpendicular to the outward axis only when the view axes
        // are perpendicular.
        Vector2D alongFaceModelAxis = outwardDirection switch
        {
            CardinalDirection.Above or CardinalDirection.Below =>
                ResolveModelAxisForVisualDirection(CardinalDirection.Right, screenRightAxis, screenUpAxis),
            CardinalDirection.Right or CardinalDirection.Left =>
                ResolveModelAxisForVisualDirection(CardinalDirection.Above, screenRightAxis, screenUpAxis),
            _ => throw new ArgumentOutOfRangeException(nameof(outwardDirection), outwardDirection,
                    "ResolveWorldZoneAxes: unsupported world-zone direction."),
        };

        return new WorldZoneAxisResolution(outwardModelAxis, alongFaceModelAxis);
    }
}

/// <summary>
/// Captures the visually readable projection of a model-space axis.
/// <paramref name="VisualQuadrant"/> identifies the quadrant, axis or origin region
/// the readable visual projection falls in. <paramref name="Flipped180Degrees"/> is <c>true</c>
/// when the raw visual projection was not readable — the readable model axis is then
/// <c>-rawModelAxis</c> and the readable visual axis is <c>-rawVisualAxis</c>.
/// </summary>
public readonly record struct ReadableAxisResolution(
    Vector2D ReadableModelAxis,
    Vector2D ReadableVisualAxis,
    VisualQuadrant VisualQuadrant,
    bool Flipped180Degrees);

/// <summary>
/// Captures the outward and along-face axes for a world-zone placement.
/// </summary>
public readonly record struct WorldZoneAxisResolution(
    Vector2D OutwardModelAxis,
    Vector2D AlongFaceModelAxis);
