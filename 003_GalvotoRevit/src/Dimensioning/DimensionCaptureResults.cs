using System.Collections.Generic;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Result of capturing dimension input from the active Revit view.
/// </summary>
/// <param name="Emission">The dimension emission input.</param>
/// <param name="CropMm">Crop region in mm, or null if the view had no crop.</param>
/// <param name="ViewScale">View scale denominator (e.g. 100 for 1:100).</param>
/// <param name="DimensionedPairs">Set of (idA, idB) pairs already annotated, for dedupe.</param>
public sealed record DimensionCaptureResult(
    DimensionEmissionInput Emission,
    Rect2D? CropMm,
    int ViewScale,
    IReadOnlySet<(long, long)> DimensionedPairs);

/// <summary>
/// Result of capturing pipe-dimension input from the active Revit view.
/// </summary>
/// <param name="Emission">The pipe-dimension emission input (in mm).</param>
/// <param name="CropMm">Crop region in mm, or null if the view had no crop.</param>
/// <param name="ViewScale">View scale denominator (e.g. 100 for 1:100).</param>
/// <param name="DimensionedPairs">Set of (idA, idB) pairs already annotated, for dedupe.</param>
public sealed record PipeDimensionCaptureResult(
    PipeDimensionEmissionInput Emission,
    Rect2D? CropMm,
    int ViewScale,
    IReadOnlySet<(long, long)> DimensionedPairs);
