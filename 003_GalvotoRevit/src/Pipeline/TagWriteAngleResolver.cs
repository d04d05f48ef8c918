/*
 * Converts a tag rotation into the angles written to Revit. Model-direction orientations are
 * projected into the view and normalized for readability, while other orientations keep the
 * rotation and only gain the measurement correction. ResolveModelRotationFromViewRotation maps a
 * view angle back to model space using the same visual axes.
 */
using System;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Pipeline;

internal static class TagWriteAngleResolver
{
    /// <summary>
    /// For orientations that are not model-direction, rotation 0.5 and correction 0.1 give 0.6 as
    /// both the family-aligned and the final angle, and the readability flag stays false.
    /// </summary>
    internal static TagWriteAngleResolution Resolve(
        TagReadableAngleMode readableAngleMode,
        TagOrientation orientation,
        double rotationRadians,
        double measurementRotationCorrectionRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis,
        bool skipViewReadabilityFlip)
    {
        var baseViewRotationRadians = rotationRadians;
        var pointAxisMeasurementRotationRadians = rotationRadians + measurementRotationCorrectionRadians;
        var connectorReadableRotationRadians = pointAxisMeasurementRotationRadians;
        var normalizedForReadability = false;

        if (orientation.IsModelDirection())
        {
            var viewRotationRadians = ResolveProjectedViewRotationRadians(
                new Vector2D(System.Math.Cos(rotationRadians), System.Math.Sin(rotationRadians)),
                visualRightAxis,
                visualUpAxis);
            baseViewRotationRadians = skipViewReadabilityFlip
                ? viewRotationRadians
                // Tag family vertical-below positions sign-flip T and B; same undirected 180 symmetry as leader radial flips.
                : PlacementSemanticFrameResolver.NormalizeUndirectedViewAngleToReadableAngle(viewRotationRadians);
            // Readable-angle-mode normalization acts on the view angle before the correction is
            // added, so the correction itself is not normalized by it.
            pointAxisMeasurementRotationRadians = PlacementSemanticFrameResolver.NormalizeForReadableAngleMode(
                    baseViewRotationRadians,
                    readableAngleMode)
                + measurementRotationCorrectionRadians;
            connectorReadableRotationRadians =
                PlacementSemanticFrameResolver.NormalizeUndirectedViewAngleToReadableAngle(
                    pointAxisMeasurementRotationRadians);
            // Set only when the final undirected normalization moved the angle; the 1e-9 tolerance
            // absorbs floating-point noise.
            normalizedForReadability =
                System.Math.Abs(connectorReadableRotationRadians - pointAxisMeasurementRotationRadians) > 1e-9;
        }

        // The point-axis angle becomes FamilyAlignedRotationRadians and the connector-readable
        // angle becomes FinalRotationRadians.
        return new TagWriteAngleResolution(
            baseViewRotationRadians,
            pointAxisMeasurementRotationRadians,
            connectorReadableRotationRadians,
            measurementRotationCorrectionRadians,
            skipViewReadabilityFlip,
            normalizedForReadability,
            readableAngleMode);
    }

    private static double ResolveProjectedViewRotationRadians(Vector2D modelAxis, Vector2D visualRightAxis, Vector2D visualUpAxis)
    {
        var projectedAxis = PlacementSemanticFrameResolver.ProjectModelVectorToView(modelAxis, visualRightAxis, visualUpAxis);
        return System.Math.Atan2(projectedAxis.Y, projectedAxis.X);
    }

    /// <summary>
    /// Rebuilds the model vector as cos·right + sin·up on the normalized axes and reads it back
    /// with Atan2. For example, right (0,1), up (-1,0) and view angle 0 give (0,1), so the result
    /// is π/2.
    /// </summary>
    internal static double ResolveModelRotationFromViewRotation(
        double viewRotationRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        var visualRight = visualRightAxis.Normalize();
        var visualUp = visualUpAxis.Normalize();
        var modelAxis = visualRight * System.Math.Cos(viewRotationRadians) +
                        visualUp * System.Math.Sin(viewRotationRadians);
        return System.Math.Atan2(modelAxis.Y, modelAxis.X);
    }
}

internal readonly record struct TagWriteAngleResolution(
    double BaseViewRotationRadians,
    double FamilyAlignedRotationRadians,
    double FinalRotationRadians,
    double MeasurementRotationCorrectionRadians,
    bool SkipViewReadabilityFlip,
    bool NormalizedForReadability,
    TagReadableAngleMode ReadableAngleMode);
