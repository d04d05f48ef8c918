/*
 * Describes duct members by their start and end points on a selected run's station and
 * signed-offset grid, and groups consecutive members for shared offset dimensions. Group walks the
 * members in the given order and compares each one with the first member of the current group. A
 * size change, or an offset from that member's reference line beyond the tolerance, closes the
 * group and records why and by how much. Offsets are compared at the middle of the station overlap
 * between each member and the one before it, and are read off straight lines through the reference
 * geometry.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Dimensioning;

/// <summary>One point of the selected run's single analytic offset grid.</summary>
public readonly record struct DimensionGridPoint(double StationMm, double SignedOffsetMm);

/// <summary>Duct member supplied by the ducted selected-run grid.</summary>
public readonly record struct DimensionOffsetMember(
    NormalizedDuct Duct,
    DimensionGridPoint Start,
    DimensionGridPoint End) : IDimensionMember
{
    public long ElementId => Duct.ElementId.ElementId;
    /// <summary>
    /// Only rectangular ducts reference a face, while FaceWidthMm throws for any duct whose width
    /// is null.
    /// </summary>
    public bool ReferencesFace => Duct.Geometry.ShapeClassification == ShapeClassification.Rectangular;
    public double FaceWidthMm => Duct.Width
        ?? throw new InvalidOperationException($"Rectangular duct {ElementId} has no width.");
    public double? ChainWidthMm => null;
    public DimensionStationRange? KeepOutMm => null;
    public DimensionMemberEnds OpenEnds => DimensionMemberEnds.Both;

    /// <summary>
    /// Returns a copy placed on the new grid points, keeping the same duct.
    /// </summary>
    public IDimensionMember At(DimensionGridPoint start, DimensionGridPoint end)
        => this with { Start = start, End = end };
}

public sealed record DimensionOffsetGroup(
    IReadOnlyList<long> MemberIds,
    DimensionOffsetSplitReason Reason,
    double? OffsetChangeMm);

public static class DimensionOffsetGrouping
{
    public const double DefaultOffsetToleranceMm = 1.0;

    /// <summary>Deterministic linear grouping over the selected source order.</summary>
    public static IReadOnlyList<DimensionOffsetGroup> Group(
        IReadOnlyList<DimensionOffsetMember> members,
        double offsetToleranceMm = DefaultOffsetToleranceMm)
    {
        var groups = new List<DimensionOffsetGroup>();
        // Empty input gives an empty list; any other input ends with at least one group.
        if (members.Count == 0)
            return groups;
        var first = members[0];
        (DimensionGridPoint Start, DimensionGridPoint End) referenceLine = ReferenceLine(first);
        (DimensionGridPoint Start, DimensionGridPoint End) previousRun = referenceLine;
        var ids = new List<long> { first.ElementId };
        // The first group always has reason None and a null offset change; each later group
        // carries the split flags and the signed distance that opened it.
        var reason = DimensionOffsetSplitReason.None;
        var separation = (double?)null;
        for (var index = 1; index < members.Count; index++)
        {
            var member = members[index];
            (DimensionGridPoint Start, DimensionGridPoint End) nextRun = ReferenceLine(member);
            // The station comes from the previous member's run, but the distance is measured
            // against the line of the group's first member.
            var comparisonStation = ComparisonStation(previousRun, nextRun);
            var distance = OffsetAt(nextRun, comparisonStation) - OffsetAt(referenceLine, comparisonStation);
            var split = DimensionOffsetSplitReason.None;
            // The size and offset flags can both be set for one split.
            if (DuctTagEmissionPolicy.SizeChanged(first.Duct, member.Duct))
                split |= DimensionOffsetSplitReason.Size;
            if (Math.Abs(distance) > offsetToleranceMm)
                split |= DimensionOffsetSplitReason.Offset;
            if (split != DimensionOffsetSplitReason.None)
            {
                // ids is copied to an array so the list can be cleared and reused for the next
                // group.
                groups.Add(new(ids.ToArray(), reason, separation));
                ids.Clear();
                first = member;
                referenceLine = nextRun;
                reason = split;
                // 0.0 is a meaningful measurement: zero offset with a size-only split.
                separation = distance;
            }
            ids.Add(member.ElementId);
            previousRun = nextRun;
        }
        // Flushes the group still open after the loop.
        groups.Add(new(ids.ToArray(), reason, separation));
        return groups;
    }

    private static (DimensionGridPoint Start, DimensionGridPoint End) ReferenceLine(
        DimensionOffsetMember member)
    {
        var signedOffset = (member.Start.SignedOffsetMm + member.End.SignedOffsetMm) / 2.0;
        // The side is -1 when the mean of the two signed offsets is negative and 1 otherwise,
        // including zero; for example, offsets -20 and 10 average -5, giving -1.
        return DimensionGridReferenceGeometry.ReferenceLine(member, signedOffset < 0 ? -1 : 1);
    }

    private static double ComparisonStation(
        (DimensionGridPoint Start, DimensionGridPoint End) previous,
        (DimensionGridPoint Start, DimensionGridPoint End) next)
    {
        // Takes the midpoint of the overlap of both station ranges, so 0–1000 and 800–2000 give
        // 900; without overlap it is the midpoint of the gap, so 0–1000 and 1200–2000 give 1100.
        var minimum = Math.Max(Math.Min(previous.Start.StationMm, previous.End.StationMm),
            Math.Min(next.Start.StationMm, next.End.StationMm));
        var maximum = Math.Min(Math.Max(previous.Start.StationMm, previous.End.StationMm),
            Math.Max(next.Start.StationMm, next.End.StationMm));
        return (minimum + maximum) / 2.0;
    }

    /// <summary>
    /// Linear interpolation, extended beyond the ends: a line from (0, 100) to (1000, 200) gives
    /// 190 at station 900.
    /// </summary>
    private static double OffsetAt((DimensionGridPoint Start, DimensionGridPoint End) line, double station)
        => line.Start.SignedOffsetMm +
           (station - line.Start.StationMm) *
           (line.End.SignedOffsetMm - line.Start.SignedOffsetMm) /
           (line.End.StationMm - line.Start.StationMm);
}
