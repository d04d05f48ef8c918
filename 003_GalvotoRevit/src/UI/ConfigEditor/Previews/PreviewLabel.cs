namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// A text carried as the box it is drawn into rather than as a point and a direction.
/// </summary>
/// <param name="Along">Unit direction of the text baseline.</param>
/// <param name="Width">Text extent along the baseline.</param>
/// <param name="Height">Text extent across the baseline.</param>
public sealed record PreviewLabel(
    PreviewInk Ink,
    string Text,
    PreviewPoint TopLeft,
    PreviewPoint Along,
    double Width,
    double Height,
    string FontName,
    bool Bold,
    bool Italic)
{
    /// <summary>The baseline turned a quarter turn.</summary>
    public PreviewPoint Down => new(Along.Y, -Along.X);

    /// <summary>Exact bounds of the box.</summary>
    public PreviewRect Bounds
    {
        get
        {
            // Down is a clockwise quarter turn: Along (1, 0) gives Down (0, -1), so with y up the
            // text hangs below TopLeft.
            PreviewPoint down = Down;
            PreviewPoint opposite = new(
                TopLeft.X + Along.X * Width,
                TopLeft.Y + Along.Y * Width);

            // Turned text needs all four corners: TopLeft (0, 0), Along (0.6, 0.8), Width 10 and
            // Height 5 give bounds (0, -3, 10, 8).
            return PreviewRect.Empty
                .Include(TopLeft)
                .Include(opposite)
                .Include(new PreviewPoint(TopLeft.X + down.X * Height, TopLeft.Y + down.Y * Height))
                .Include(new PreviewPoint(opposite.X + down.X * Height, opposite.Y + down.Y * Height));
        }
    }

    /// <summary>
    /// Reads a label back from the corners of the box it is placed in; null when the text is blank,
    /// fewer than four corners are given or the box has no extent.
    /// </summary>
    public static PreviewLabel? FromCorners(
        PreviewInk ink,
        string text,
        IReadOnlyList<PreviewPoint> corners,
        string fontName,
        bool bold,
        bool italic)
    {
        if (string.IsNullOrWhiteSpace(text) || corners.Count < 4)
        {
            return null;
        }

        // Only corners 0, 1 and 3 are read: 0 to 1 is the baseline and 0 to 3 the height.
        PreviewPoint origin = corners[0];
        double alongX = corners[1].X - origin.X;
        double alongY = corners[1].Y - origin.Y;
        double width = Math.Sqrt(alongX * alongX + alongY * alongY);
        double headX = corners[3].X - origin.X;
        double headY = corners[3].Y - origin.Y;
        double height = Math.Sqrt(headX * headX + headY * headY);
        // This also keeps Along's division by width away from zero.
        if (width <= 1e-9 || height <= 1e-9)
        {
            return null;
        }

        // When the corners run the other way round, the box starts from the fourth corner.
        bool mirrored = alongX * headY - alongY * headX > 0d;
        // A positive cross product puts corner 3 against Down, so starting there makes Down lead
        // back to corner 0.
        PreviewPoint topLeft = mirrored ? corners[3] : origin;

        return new PreviewLabel(
            ink, text, topLeft, new PreviewPoint(alongX / width, alongY / width), width, height,
            fontName, bold, italic);
    }
}
