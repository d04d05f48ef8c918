/*
 * Sorts each elbow arm by how far it points into the view depth, then combines the two arm results
 * into one presentation case for Elbow MAT tags.
 */
using System;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Explicit annotation-design fence for Elbow MAT tags.
/// </summary>
internal static class ElbowViewClassifier
{
    /// <summary>
    /// Both thresholds correspond to one degree: an arm is in-plane when its absolute depth
    /// component is at most about 0.0175, and along the depth when it is at least about 0.9998.
    /// </summary>
    private static readonly double InViewPlaneTolerance = System.Math.Sin(1.0 * System.Math.PI / 180.0);
    private static readonly double AlongViewDepthTolerance = System.Math.Cos(1.0 * System.Math.PI / 180.0);

    internal static ElbowArmView ClassifyArm(double viewDepthComponent)
    {
        // The sign is dropped, so arms pointing toward or away from the viewer classify the same.
        var absolute = System.Math.Abs(viewDepthComponent);
        if (absolute <= InViewPlaneTolerance)
            return ElbowArmView.InViewPlane;

        if (absolute >= AlongViewDepthTolerance)
            return ElbowArmView.AlongViewDepth;

        return ElbowArmView.AngledOutOfView;
    }

    internal static ElbowViewPresentation ClassifyElbow(ElbowArmView first, ElbowArmView second)
    {
        var viewAlignedArmCount =
            (first == ElbowArmView.InViewPlane ? 1 : 0) +
            (second == ElbowArmView.InViewPlane ? 1 : 0);

        // In-plane arms decide first. With none, two along-depth arms give BothArmsAlongViewDepth,
        // while one angled arm and one along-depth arm fall to NoArmInViewPlane.
        return viewAlignedArmCount switch
        {
            1 => ElbowViewPresentation.OneArmInViewPlane,
            2 => ElbowViewPresentation.BothArmsInViewPlane,
            _ when first == ElbowArmView.AlongViewDepth &&
                   second == ElbowArmView.AlongViewDepth =>
                ElbowViewPresentation.BothArmsAlongViewDepth,
            _ => ElbowViewPresentation.NoArmInViewPlane
        };
    }
}
