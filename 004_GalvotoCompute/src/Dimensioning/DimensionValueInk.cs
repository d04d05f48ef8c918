namespace Galvoto.Compute.Dimensioning;

/// <summary>Measured inked box of a drawn value, in millimetres.</summary>
/// <param name="BottomMm">Distance from the drawn bounds' bottom edge to the inked box.</param>
/// <param name="HeightMm">Height of the inked box across the reading.</param>
/// <param name="WidthMm">Length of the inked box along the reading.</param>
/// <param name="CenterAlongMm">Reading distance from the drawn bounds' center to the inked box, positive to
/// the right of the reading.</param>
public readonly record struct DimensionValueInk(
    double BottomMm,
    double HeightMm,
    double WidthMm,
    double CenterAlongMm = 0)
{
    /// <summary>Profile-default ink for a reading, used before the fonts supply their own.</summary>
    /// <param name="profile">Search profile whose size and length define the box.</param>
    public static DimensionValueInk Assumed(DimensionSearchProfile profile) =>
        new(0, profile.TextHeightMm, profile.TextLengthMm);
}

/// <summary>Pure geometry for drawn value bounds.</summary>
public static class DimensionValueAnchor
{
    private const double Epsilon = 1e-6;

    /// <summary>Moves a measured label so its inked box lands on the planned text center.</summary>
    /// <param name="planned">Final straight positioned segment.</param>
    /// <param name="profile">Search profile whose text length applies when the plan records none.</param>
    /// <param name="defaultPosition">Label center stored in the drawing; it decides the side of the line.</param>
    /// <param name="ink">Inked-box length and offset at the grid text height.</param>
    /// <returns>Label center for the drawing.</returns>
    /// <remarks>
    /// When the planned center lies behind the grid point, the edge nearest the grid point keeps its
    /// distance. When the default label lies on the line, the reading-up side is used.
    /// </remarks>
    public static Galvoto.Compute.Placement.Math.Point2D TextPosition(
        DimensionFootprint planned,
        DimensionSearchProfile profile,
        Galvoto.Compute.Placement.Math.Point2D defaultPosition,
        DimensionValueInk ink)
    {
        var reading = (planned.ReferencePointMm - planned.GridPointMm).Normalize();
        var measure = new Galvoto.Compute.Placement.Math.Vector2D(-reading.Y, reading.X);
        var relative = planned.TextCenterMm - planned.GridPointMm;
        var centerAlong = relative.DotProduct(reading);
        // Behind the grid point, the box edge nearest the grid point keeps its distance. A center
        // 10 mm behind with planned length 8 and ink width 6 puts that edge 6 mm away and the new
        // center at -9.
        if (centerAlong < 0)
        {
            centerAlong = -(-centerAlong - (planned.TextLengthMm ?? profile.TextLengthMm) / 2
                + ink.WidthMm / 2);
        }

        // The stored label's signed offset across the line picks the side; within Epsilon it
        // counts as on the line.
        var defaultDistance = (defaultPosition - planned.GridPointMm).DotProduct(measure);
        var face = Math.Abs(defaultDistance) <= Epsilon
            ? DimensionSearchProfile.ReadingUp(reading)
            : defaultDistance > 0 ? measure : -measure;
        // The label moves toward the line by the distance from the bounds' bottom edge to the ink
        // center. A bottom of 0.5 and height of 2.5 give 1.75 mm.
        var measureShift = relative.DotProduct(face) - (ink.BottomMm + ink.HeightMm / 2);
        var along = new Galvoto.Compute.Placement.Math.Vector2D(face.Y, -face.X);
        // The product is +1 when face equals measure and -1 when it is opposite, so the ink offset
        // follows the right of the text as drawn on that side.
        centerAlong -= ink.CenterAlongMm * along.DotProduct(reading);
        return planned.GridPointMm + reading * centerAlong + face * measureShift;
    }
}
