/*
 * Declares measure-to options for columns (off, center, nearest face) and for walls (off, nearest
 * face, centerline).
 */
using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Dimensioning;

internal enum ColumnMeasureTo
{
    Off,
    Center,
    NearestFace
}

internal enum WallMeasureTo
{
    Off,
    NearestFace,
    Centerline
}
