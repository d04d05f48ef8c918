namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// One polyline of a preview.
/// </summary>
/// <param name="Ink">The colour the stroke is drawn in.</param>
public sealed record PreviewStroke(
    PreviewInk Ink,
    IReadOnlyList<PreviewPoint> Points);
