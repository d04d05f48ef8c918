using System;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Describes the app-owned right-handed frame used by an orthographic view.
/// </summary>
public sealed record ViewCoordinateFrame
{
    /// <summary>
    /// One tolerance serves three checks: the squared length against 1, the pairwise dot products
    /// against 0, and the triple product against 1.
    /// </summary>
    private const double AxisValidationTolerance = 1e-9;

    /// <summary>
    /// Initializes a validated view-coordinate frame with app-owned axes.
    /// </summary>
    public ViewCoordinateFrame(
        Point3D modelOriginMm,
        Vector3D rightDirection,
        Vector3D upDirection,
        Vector3D depthDirection)
    {
        ModelOriginMm = modelOriginMm ?? throw new ArgumentNullException(nameof(modelOriginMm));
        ValidateAxis(rightDirection, nameof(rightDirection));
        ValidateAxis(upDirection, nameof(upDirection));
        ValidateAxis(depthDirection, nameof(depthDirection));
        // All three pairs are checked. A failure is reported against the second axis of the pair.
        ValidateOrthogonal(rightDirection, upDirection, nameof(upDirection));
        ValidateOrthogonal(rightDirection, depthDirection, nameof(depthDirection));
        ValidateOrthogonal(upDirection, depthDirection, nameof(depthDirection));
        // Unit, orthogonal axes give a triple product of +1 or -1, and only +1 is accepted.
        // Example: Right (1,0,0) and Up (0,1,0) give a cross product of (0,0,1), so Depth (0,0,-1)
        // gives -1 and is rejected.
        if (System.Math.Abs(Dot(Cross(rightDirection, upDirection), depthDirection) - 1.0) > AxisValidationTolerance)
        {
            throw new ArgumentException(
                "View-coordinate axes must form a right-handed basis: (Right × Up) · Depth must equal 1.",
                nameof(depthDirection));
        }

        RightDirection = rightDirection;
        UpDirection = upDirection;
        DepthDirection = depthDirection;
    }

    /// <summary>
    /// Gets the model-space point that maps to the view-space origin.
    /// </summary>
    public Point3D ModelOriginMm { get; }

    /// <summary>
    /// Gets the unit model-space direction along the view-space right axis.
    /// </summary>
    public Vector3D RightDirection { get; }

    /// <summary>
    /// Gets the unit model-space direction along the view-space up axis.
    /// </summary>
    public Vector3D UpDirection { get; }

    /// <summary>
    /// Gets the unit model-space direction toward deeper view depth.
    /// </summary>
    public Vector3D DepthDirection { get; }

    /// <summary>
    /// Projects a model-space point into view-space millimeters.
    /// </summary>
    public Point2D ProjectModelPointToViewMm(Point3D modelPointMm)
    {
        // Because the axes are orthonormal, a dot product with each axis gives that axis's
        // coordinate directly.
        var displacement = DisplacementFromOrigin(modelPointMm);
        return new Point2D(
            Dot(displacement, RightDirection),
            Dot(displacement, UpDirection));
    }

    /// <summary>
    /// Gets the signed depth coordinate for a model-space point.
    /// </summary>
    public double GetViewDepthMm(Point3D modelPointMm)
    {
        return Dot(DisplacementFromOrigin(modelPointMm), DepthDirection);
    }

    /// <summary>
    /// Projects a unit model-space direction into view-space right/up components.
    /// </summary>
    public Vector2D ProjectModelDirectionToView(Vector3D modelDirection)
    {
        // Directions have no position, so the origin is not subtracted. A non-unit input scales
        // the result by its length.
        return new Vector2D(
            Dot(modelDirection, RightDirection),
            Dot(modelDirection, UpDirection));
    }

    /// <summary>
    /// Gets the signed depth-axis component of a unit model-space direction.
    /// </summary>
    public double GetViewDepthComponent(Vector3D modelDirection)
    {
        return Dot(modelDirection, DepthDirection);
    }

    /// <summary>
    /// Converts a view-space point and depth coordinate back to a model-space point.
    /// </summary>
    public Point3D UnprojectViewPointToModelMm(Point2D viewPointMm, double depthMm)
    {
        // This is the inverse of projection, since the axes are orthonormal. Unprojecting the
        // projected point with its GetViewDepthMm value returns the original point, up to
        // rounding.
        return new Point3D(
            ModelOriginMm.X +
            viewPointMm.X * RightDirection.X +
            viewPointMm.Y * UpDirection.X +
            depthMm * DepthDirection.X,
            ModelOriginMm.Y +
            viewPointMm.X * RightDirection.Y +
            viewPointMm.Y * UpDirection.Y +
            depthMm * DepthDirection.Y,
            ModelOriginMm.Z +
            viewPointMm.X * RightDirection.Z +
            viewPointMm.Y * UpDirection.Z +
            depthMm * DepthDirection.Z);
    }

    private Vector3D DisplacementFromOrigin(Point3D modelPointMm)
    {
        if (modelPointMm is null)
        {
            throw new ArgumentNullException(nameof(modelPointMm));
        }

        return new Vector3D(
            modelPointMm.X - ModelOriginMm.X,
            modelPointMm.Y - ModelOriginMm.Y,
            modelPointMm.Z - ModelOriginMm.Z);
    }

    private static void ValidateAxis(Vector3D axis, string parameterName)
    {
        // This check must come first because comparisons with NaN are false. A NaN component would
        // make the unit-length and orthogonality tests below pass.
        if (!IsFinite(axis))
        {
            throw new ArgumentException(
                "View-coordinate axes must contain only finite values.",
                parameterName);
        }

        // The squared length is compared to 1, so no square root is taken. Near unit length, |len²
        // - 1| is about 2|len - 1|, so the length itself is held to roughly half the tolerance.
        if (System.Math.Abs(Dot(axis, axis) - 1.0) > AxisValidationTolerance)
        {
            throw new ArgumentException(
                "View-coordinate axes must have unit length.",
                parameterName);
        }
    }

    private static void ValidateOrthogonal(
        Vector3D first,
        Vector3D second,
        string parameterName)
    {
        if (System.Math.Abs(Dot(first, second)) > AxisValidationTolerance)
        {
            throw new ArgumentException(
                "View-coordinate axes must be mutually orthogonal.",
                parameterName);
        }
    }

    private static bool IsFinite(Vector3D vector)
    {
        return IsFinite(vector.X) && IsFinite(vector.Y) && IsFinite(vector.Z);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static double Dot(Vector3D first, Vector3D second)
    {
        return first.X * second.X + first.Y * second.Y + first.Z * second.Z;
    }

    private static Vector3D Cross(Vector3D first, Vector3D second)
    {
        return new Vector3D(
            first.Y * second.Z - first.Z * second.Y,
            first.Z * second.X - first.X * second.Z,
            first.X * second.Y - first.Y * second.X);
    }
}
