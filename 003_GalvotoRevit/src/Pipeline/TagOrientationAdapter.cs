using System;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using TagOrientation = Galvoto.Compute.Placement.TagOrientation;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Turns the placement's tag orientation and angle into Revit's tag orientation and rotation.
/// </summary>
internal static class TagOrientationAdapter
{
    /// <summary>
    /// Horizontal and vertical tags keep Revit's fixed orientations; every other orientation is written as a
    /// free model-direction angle, except a zero angle, which stays horizontal.
    /// </summary>
    public static Autodesk.Revit.DB.TagOrientation ToRevitOrientation(TagOrientation orientation, double rotationRadians)
    {
        return orientation switch
        {
            TagOrientation.Horizontal => Autodesk.Revit.DB.TagOrientation.Horizontal,
            TagOrientation.Vertical or TagOrientation.Portrait => Autodesk.Revit.DB.TagOrientation.Vertical,
            _ when orientation.IsModelDirection() => Autodesk.Revit.DB.TagOrientation.AnyModelDirection,
            _ => rotationRadians == 0d
                ? Autodesk.Revit.DB.TagOrientation.Horizontal
                : Autodesk.Revit.DB.TagOrientation.AnyModelDirection
        };
    }

    public static TagWriteAngleResolution ComputeWriteRotation(
        TagReadableAngleMode readableAngleMode,
        TagOrientation orientation,
        double rotationRadians,
        double measurementRotationCorrectionRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis,
        bool skipViewReadabilityFlip)
        => TagWriteAngleResolver.Resolve(
            readableAngleMode,
            orientation,
            rotationRadians,
            measurementRotationCorrectionRadians,
            visualRightAxis,
            visualUpAxis,
            skipViewReadabilityFlip);

    /// <summary>Sets the tag's orientation and, for a free angle, its rotation to the resolved final angle.</summary>
    public static void ApplyToTag(IndependentTag tag, TagOrientation orientation, TagWriteAngleResolution write)
    {
        var revitOrientation = ToRevitOrientation(orientation, write.FinalRotationRadians);
        if (tag.TagOrientation != revitOrientation)
        {
            tag.TagOrientation = revitOrientation;
        }

        if (revitOrientation == Autodesk.Revit.DB.TagOrientation.AnyModelDirection)
        {
            tag.TrySetRotationAngle(write.FinalRotationRadians);
        }
    }
}
