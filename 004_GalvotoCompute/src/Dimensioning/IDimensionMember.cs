/*
 * A member of a dimension chain: id, start and end grid points, face reference, widths, keep-out
 * range and open ends; At gives it new end points.
 */
namespace Galvoto.Compute.Dimensioning;

public interface IDimensionMember
{
    long ElementId { get; }

    DimensionGridPoint Start { get; }

    DimensionGridPoint End { get; }

    bool ReferencesFace { get; }

    double FaceWidthMm { get; }

    double? ChainWidthMm { get; }

    DimensionStationRange? KeepOutMm { get; }

    DimensionMemberEnds OpenEnds { get; }

    IDimensionMember At(DimensionGridPoint start, DimensionGridPoint end);
}
