/*
 * Immutable two-dimensional point with value equality, stored as X and Y.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    public readonly record struct PreviewPoint(double X, double Y);
}
