/*
 * Builds an orthonormal view coordinate frame from a Revit view's right, up and view directions.
 * Right is normalised first, up is made perpendicular to it, and the depth normal is their cross
 * product. The supplied view direction is used only to check that this derived normal does not
 * point away from the viewer. Degenerate or non-finite axes are rejected with an ArgumentException
 * naming the offending input.
 */
using System;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;

namespace Galvoto.Revit.Adapters.Views;

internal static class RevitViewBasisBuilder
{
    /// <summary>
    /// Axes shorter than this count as zero; Normalize compares the squared length against the
    /// squared value, 1e-24, so it needs no square root for the check.
    /// </summary>
    private const double MinimumAxisLength = 1e-12;

    internal static ViewCoordinateFrame CreateFrame(
        Point3D modelOriginMm, Vector3D rightDirection, Vector3D upDirection, Vector3D viewDirection)
    {
        if (modelOriginMm is null)
            throw new ArgumentNullException(nameof(modelOriginMm));

        var right = Normalize(rightDirection, nameof(rightDirection));
        // Removes the component of up that lies along right, so a slightly skewed up still gives a
        // perpendicular axis: up (0.1,0,1) with right (1,0,0) has dot 0.1, and subtracting
        // (0.1,0,0) leaves (0,0,1). An up parallel to right leaves zero and throws here.
        var up = Normalize(Subtract(upDirection, Scale(right, Dot(upDirection, right))), nameof(upDirection));
        // A degenerate cross product can only come from up, so the error names upDirection.
        var normal = Normalize(Cross(right, up), nameof(upDirection));
        var view = Normalize(viewDirection, nameof(viewDirection));
        // Example: right (1,0,0) and up (0,0,1) give normal (0,-1,0); a ViewDirection of (0,-1,0)
        // has dot 1 and passes, while (0,1,0) has dot -1 and throws. A perpendicular ViewDirection
        // (dot 0) is accepted.
        if (Dot(normal, view) < 0.0)
            throw new ArgumentException(
                "The right/up basis derives a depth opposite Revit's toward-viewer ViewDirection.",
                nameof(viewDirection));

        return new ViewCoordinateFrame(modelOriginMm, right, up, normal);
    }

    private static Vector3D Normalize(Vector3D vector, string parameterName)
    {
        var lengthSquared = Dot(vector, vector);
        // The NaN and infinity check on the squared length also catches an overflowing square of
        // very large components.
        if (!IsFinite(lengthSquared) || lengthSquared <= MinimumAxisLength * MinimumAxisLength)
            throw new ArgumentException("A view axis must be finite and non-zero.", parameterName);

        var inverseLength = 1.0 / Math.Sqrt(lengthSquared);
        return Scale(vector, inverseLength);
    }

    private static double Dot(Vector3D first, Vector3D second)
        => first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static Vector3D Cross(Vector3D first, Vector3D second)
        => new(
            first.Y * second.Z - first.Z * second.Y,
            first.Z * second.X - first.X * second.Z,
            first.X * second.Y - first.Y * second.X);

    private static Vector3D Scale(Vector3D vector, double scalar)
        => new(vector.X * scalar, vector.Y * scalar, vector.Z * scalar);

    private static Vector3D Subtract(Vector3D first, Vector3D second)
        => new(first.X - second.X, first.Y - second.Y, first.Z - second.Z);

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
