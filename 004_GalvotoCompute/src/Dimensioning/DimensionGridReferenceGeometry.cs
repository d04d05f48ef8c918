/*
 * Returns the line a grid-reference dimension measures from: the member's own ends, or, for a face
 * reference, both ends moved half the face width across the member, on the side set by gridSide
 * and station direction.
 */
namespace Galvoto.Compute.Dimensioning;

internal static class DimensionGridReferenceGeometry
{
    public static (DimensionGridPoint First, DimensionGridPoint Second) ReferenceLine(IDimensionMember member, int gridSide)
    {
        if (!DimensionReferenceTarget.UsesFace(member))
        {
            return (member.Start, member.End);
        }

        var width = member.FaceWidthMm;
        var ds = member.End.StationMm - member.Start.StationMm;
        var offsetDelta = member.End.SignedOffsetMm - member.Start.SignedOffsetMm;
        var length = Math.Sqrt(ds * ds + offsetDelta * offsetDelta);
        // The normal (-offsetDelta, ds) has length `length`, so this makes the shift width/2. For
        // example, ds 100, no offset change, width 20 and gridSide 1 give -0.1, moving both
        // offsets by -10.
        var normalScale = -gridSide * Math.Sign(ds) * width / (2 * length);

        DimensionGridPoint Shift(DimensionGridPoint point) => new(
            point.StationMm - offsetDelta * normalScale,
            point.SignedOffsetMm + ds * normalScale);

        return (Shift(member.Start), Shift(member.End));
    }
}
