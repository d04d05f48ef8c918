/*
 * Picks a tag's collision envelope from text boxes and exported geometry boxes, both in feet.
 * Resolve first rejects text whose boxes lie too far apart from each other, then takes the union
 * of each list, and merges the two only when their centers are close enough. Otherwise it falls
 * back to the geometry and records a reason. Every distance is checked in millimetres against four
 * times the largest box extent, with a 1000 mm floor. SelectBySource then lets callers take the
 * item lists that match the chosen source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Result of picking the source of a tag's collision envelope from the
/// per-text bounds and the exported geometry bounds.
/// </summary>
public sealed record TagFootprintResolution(
    TagFootprintSource Source,
    TagFootprintBounds2D? Bounds,
    string? RejectionReason);

public interface ITagFootprintSourceResolver
{
    TagFootprintResolution Resolve(
        IReadOnlyList<TagFootprintBounds2D> textBounds,
        IReadOnlyList<TagFootprintBounds2D> geometryBounds);
}

public sealed class TagFootprintSourceResolver : ITagFootprintSourceResolver
{
    private const double MmPerFoot = 304.8;
    private const double CoordinateMismatchFloorMm = 1000.0;
    /// <summary>
    /// Threshold is max(floor, scale × extent). For example, a box 0.5 ft across is 152.4 mm, and ×
    /// 4 gives 609.6 mm, so the 1000 mm floor applies.
    /// </summary>
    private const double CoordinateMismatchScale = 4.0;

    public TagFootprintResolution Resolve(
        IReadOnlyList<TagFootprintBounds2D> textBounds,
        IReadOnlyList<TagFootprintBounds2D> geometryBounds)
    {
        // This check runs before any union, so scattered text is never merged. Only the geometry
        // is used, and the reason is kept.
        if (TryGetTextInternalCoordinateMismatch(textBounds, out var textRejectionReason))
            return ResolveWithRejectedText(geometryBounds, textRejectionReason);

        var hasText = TryUnion(textBounds, out var text);
        var hasGeometry = TryUnion(geometryBounds, out var geometry);

        if (hasText && hasGeometry)
        {
            // Coherence is judged against the size of the geometry union only; the text union's
            // size plays no part.
            if (AreTextAndGeometryCoordinateCoherent(text, geometry))
            {
                // A two-element array always has a union, so merged is always set here.
                TryUnion(new[] { text, geometry }, out var merged);
                return new TagFootprintResolution(
                    TagFootprintSource.TextAndExportedGeometry,
                    merged,
                    null);
            }

            // Text that disagrees with the geometry is dropped. A non-null reason tells this case
            // apart from the plain geometry-only result below.
            var mismatchReason = BuildTextGeometryMismatchReason(text, geometry);
            return new TagFootprintResolution(
                TagFootprintSource.ExportedGeometryOnly,
                geometry,
                mismatchReason);
        }
        if (hasText)  return new TagFootprintResolution(TagFootprintSource.TextOnly,              text,     null);
        if (hasGeometry) return new TagFootprintResolution(TagFootprintSource.ExportedGeometryOnly, geometry, null);
        return new TagFootprintResolution(TagFootprintSource.None, null, null);
    }

    /// <summary>
    /// The single sources return the caller's own lists. Both sources return a new list with text
    /// items first. None, or any other value, returns an empty array.
    /// </summary>
    public static IReadOnlyList<T> SelectBySource<T>(
        TagFootprintSource source,
        IReadOnlyList<T> textItems,
        IReadOnlyList<T> geometryItems)
    {
        return source switch
        {
            TagFootprintSource.TextOnly => textItems,
            TagFootprintSource.ExportedGeometryOnly => geometryItems,
            TagFootprintSource.TextAndExportedGeometry => textItems.Concat(geometryItems).ToList(),
            _ => Array.Empty<T>(),
        };
    }

    private static TagFootprintResolution ResolveWithRejectedText(
        IReadOnlyList<TagFootprintBounds2D> geometryBounds,
        string rejectionReason)
    {
        if (TryUnion(geometryBounds, out var geometry))
            return new TagFootprintResolution(
                TagFootprintSource.ExportedGeometryOnly,
                geometry,
                rejectionReason);

        // If the text was rejected and there is no geometry, the result is None but it still
        // carries the rejection reason.
        return new TagFootprintResolution(
            TagFootprintSource.None,
            null,
            rejectionReason);
    }

    /// <summary>
    /// When two text boxes sit far beyond the tag label's own rendered size,
    /// their internal relation is not safe to merge into one collision envelope.
    /// </summary>
    private static bool TryGetTextInternalCoordinateMismatch(
        IReadOnlyList<TagFootprintBounds2D> textBounds,
        out string reason)
    {
        reason = string.Empty;
        // With fewer than two boxes there is no pair to compare.
        if (textBounds.Count < 2) return false;

        // Largest width or height over all text boxes, in mm, which sets the scale of the
        // threshold.
        double maxTextGlyphExtentMm = 0.0;
        foreach (var bounds in textBounds)
        {
            maxTextGlyphExtentMm = Math.Max(
                maxTextGlyphExtentMm,
                FeetToMm(Math.Max(bounds.Width, bounds.Height)));
        }

        double threshold = Math.Max(
            CoordinateMismatchFloorMm,
            maxTextGlyphExtentMm * CoordinateMismatchScale);

        // Pairs are checked in order, and the first pair over the threshold ends the search,
        // reported with 1-based indexes. For example, boxes 0.1 ft across give 121.92 mm, so the
        // threshold is 1000 mm, and centers 5 ft apart (1524 mm) are rejected.
        for (int i = 0; i < textBounds.Count; i++)
        {
            for (int j = i + 1; j < textBounds.Count; j++)
            {
                var distanceMm = FeetToMm(textBounds[i].CenterDistanceTo(textBounds[j]));
                if (distanceMm > threshold)
                {
                    reason =
                        $"text box {i + 1} and {j + 1} centers are {distanceMm:F1} mm apart; " +
                        $"threshold={threshold:F1} mm.";
                    return true;
                }
            }
        }

        return false;
    }

    private static bool AreTextAndGeometryCoordinateCoherent(
        TagFootprintBounds2D textUnion,
        TagFootprintBounds2D geometryUnion)
    {
        // For example, a geometry union 2 ft across gives 609.6 × 4 = 2438.4 mm. A text center 3
        // ft away (914.4 mm) is coherent.
        var distanceMm = FeetToMm(textUnion.CenterDistanceTo(geometryUnion));
        return distanceMm <= GetGeometryCoordinateThresholdMm(geometryUnion);
    }

    private static string BuildTextGeometryMismatchReason(
        TagFootprintBounds2D textUnion,
        TagFootprintBounds2D geometryUnion)
    {
        var distanceMm = FeetToMm(textUnion.CenterDistanceTo(geometryUnion));
        var thresholdMm = GetGeometryCoordinateThresholdMm(geometryUnion);
        return $"text/geometry centers are {distanceMm:F1} mm apart; threshold={thresholdMm:F1} mm.";
    }

    private static double GetGeometryCoordinateThresholdMm(TagFootprintBounds2D geometryUnion)
    {
        var geometryGlyphExtentMm = FeetToMm(Math.Max(
            geometryUnion.Width,
            geometryUnion.Height));

        return Math.Max(
            CoordinateMismatchFloorMm,
            geometryGlyphExtentMm * CoordinateMismatchScale);
    }

    /// <summary>
    /// An empty list returns false with a default union. The infinite seeds let the first box set
    /// every edge. The union also covers any gap between boxes.
    /// </summary>
    private static bool TryUnion(IReadOnlyList<TagFootprintBounds2D> bounds, out TagFootprintBounds2D union)
    {
        union = default;
        if (bounds.Count == 0) return false;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
               maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var b in bounds)
        {
            minX = Math.Min(minX, b.MinX);
            minY = Math.Min(minY, b.MinY);
            maxX = Math.Max(maxX, b.MaxX);
            maxY = Math.Max(maxY, b.MaxY);
        }
        union = new TagFootprintBounds2D(minX, minY, maxX, maxY);
        return true;
    }

    private static double FeetToMm(double feet) => feet * MmPerFoot;
}

internal static class TagFootprintBounds2DExtensions
{
    /// <summary>
    /// Straight-line distance between the two centers, in the bounds' own units (feet here);
    /// callers convert it to mm.
    /// </summary>
    public static double CenterDistanceTo(
        this TagFootprintBounds2D bounds,
        TagFootprintBounds2D other)
    {
        var dx = bounds.CenterX - other.CenterX;
        var dy = bounds.CenterY - other.CenterY;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>
/// Tag bounds in Revit-native foot space.
/// </summary>
public readonly record struct TagFootprintBounds2D(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    /// <summary>
    /// Centers are the midpoints of each axis and feed CenterDistanceTo.
    /// </summary>
    public double CenterX => (MinX + MaxX) / 2d;
    public double CenterY => (MinY + MaxY) / 2d;
}
