namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// The frame a preview hangs in. The subject's box grows on every side by the margin, is held between
/// the minimum and maximum span and is widened to the aspect around the subject's centre.
/// </summary>
public static class PreviewFraming
{
    public static PreviewRect Frame(PreviewRect subject, double aspect, double marginRatio, double minimumSpanMm, double maximumSpanMm)
    {
        if (subject.IsEmpty)
        {
            return subject;
        }

        // Negated so that NaN, zero and negative aspects all fall back to square.
        if (!(aspect > 0d))
        {
            aspect = 1d;
        }

        if (maximumSpanMm < minimumSpanMm)
        {
            maximumSpanMm = minimumSpanMm;
        }

        PreviewPoint centre = subject.Center;
        // The margin counts on both sides: a span of 100 with marginRatio 0.1 becomes 120.
        double width = Clamp(subject.Width * (1d + 2d * marginRatio), minimumSpanMm, maximumSpanMm);
        double height = Clamp(subject.Height * (1d + 2d * marginRatio), minimumSpanMm, maximumSpanMm);
        // Only the short side grows, so the frame can exceed maximumSpanMm: 120 by 60 at aspect
        // 1.5 becomes 120 by 80.
        if (width / height < aspect)
        {
            width = height * aspect;
        }
        else
        {
            height = width / aspect;
        }

        return new PreviewRect(
            centre.X - width / 2d, centre.Y - height / 2d,
            centre.X + width / 2d, centre.Y + height / 2d);
    }

    private static double Clamp(double value, double minimum, double maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;
}
