/*
 * Declares enums naming the auto-tag run surface and a cut-duct direction outcome.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands;

internal enum AutoTagRunSurface
{
    Ribbon,
    Benchmark
}

internal enum CutDuctDirectionResolution
{
    LeftToRight,
    TopToBottom,
    Unresolved
}
