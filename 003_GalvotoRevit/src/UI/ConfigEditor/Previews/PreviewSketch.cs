namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// Device-independent geometry of a preview: the strokes and labels to draw and the frame to draw them in.
/// </summary>
/// <param name="Strokes">Every polyline of the preview.</param>
/// <param name="Labels">Every text of the preview.</param>
/// <param name="Frame">Area of the whole preview.</param>
public sealed record PreviewSketch(
    IReadOnlyList<PreviewStroke> Strokes,
    IReadOnlyList<PreviewLabel> Labels,
    PreviewRect Frame)
{
    /// <summary>Box around every stroke point and label drawn in the given ink.</summary>
    public PreviewRect BoundsOf(PreviewInk ink)
    {
        // Starting from Empty lets the first point or label box take over outright; with nothing
        // drawn in this ink the result stays empty.
        PreviewRect bounds = PreviewRect.Empty;
        foreach (PreviewStroke stroke in Strokes)
        {
            if (stroke.Ink == ink)
            {
                foreach (PreviewPoint point in stroke.Points)
                {
                    bounds = bounds.Include(point);
                }
            }
        }

        foreach (PreviewLabel label in Labels)
        {
            if (label.Ink == ink)
            {
                // A label adds its whole turned box, not just its anchor point.
                bounds = bounds.Union(label.Bounds);
            }
        }

        return bounds;
    }
}
