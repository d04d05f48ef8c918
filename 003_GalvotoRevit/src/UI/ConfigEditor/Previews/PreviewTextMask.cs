namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// Decides whether a label is hidden by a face: it is when its centre lies on the face or when enough
/// of its area falls on it.
/// </summary>
public static class PreviewTextMask
{
    /// <summary>Share of a label's area that has to fall on the face before the label is dropped.</summary>
    public const double CoverShare = 0.5;

    public static bool Hides(PreviewRect face, PreviewRect label)
    {
        if (face.IsEmpty || label.IsEmpty)
        {
            return false;
        }

        // A centre on the face hides the label however little of its area is covered.
        if (face.Contains(label.Center))
        {
            return true;
        }

        var shared = face.Intersect(label);
        // A 4 by 2 label needs a shared area of at least 4; boxes that only touch share none.
        return !shared.IsEmpty && shared.Width * shared.Height >= CoverShare * label.Width * label.Height;
    }
}
