/*
 * Carries one section capture's output: the dimension input, the view coordinate frame, an
 * optional crop rectangle and the view scale.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Dimensioning.Sections;

internal sealed record SectionDimensionCaptureResult(
    SectionDimensionInput Emission,
    ViewCoordinateFrame ViewFrame,
    Rect2D? CropMm,
    int ViewScale);
