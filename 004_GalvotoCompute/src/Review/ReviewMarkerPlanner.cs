/*
 * Plans one underline beneath each set of placed tags that still need review, so the marker reads
 * as attached to the tag. Plan keeps only placed-but-needs-review entries that have a positive tag
 * id and a placed tag. It groups those entries by secondary group, or by their own candidate id
 * when they belong to none. BuildLine then projects each group's footprint corners into view
 * coordinates and fits a box aligned with the first tag's reading direction. LineBelow offsets
 * that box's lower side by the gap and maps the endpoints back to placement coordinates.
 */
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Review;

/// <summary>
/// Plans Model-space underline markers for successfully placed tags with structured review findings.
/// </summary>
public static class ReviewMarkerPlanner
{
    /// <summary>
    /// Paper-space gap between a placed tag and its synchronized review marker.
    /// </summary>
    public const double MarkerGapPaperMm = 1.0;

    /// <summary>
    /// Plans underline markers from layout results.
    /// </summary>
    public static IReadOnlyList<ReviewMarkerLine> Plan(
        IReadOnlyList<TaggingReviewEntry> reviewEntries,
        IReadOnlyDictionary<string, PlacedTag> placedTagsByCandidateId,
        IReadOnlyList<IReadOnlyList<string>> secondaryGroupCandidateIds,
        double viewScale,
        OverflowVisualFrame visualFrame)
    {
        Guard.ThrowIfNull(reviewEntries);
        Guard.ThrowIfNull(placedTagsByCandidateId);
        Guard.ThrowIfNull(secondaryGroupCandidateIds);
        // The view axes are checked before any work, because ProjectToView and ToPlacement are
        // each other's inverse only when the two axes are orthonormal.
        ValidateVisualFrame(visualFrame);

        // Members of one secondary group share a key, so the group gets a single line under all of
        // its tags.
        var groupKeyByCandidateId = BuildGroupKeyByCandidateId(secondaryGroupCandidateIds);
        // The paper gap becomes a model distance by multiplying by the view scale; for example,
        // 1.0 mm at scale 100 gives 100 mm.
        var gapMm = MarkerGapPaperMm * viewScale;
        return reviewEntries
            .Where(entry => entry.EntryType == TaggingReviewEntryType.PlacedButNeedsReview &&
                entry.TagElementId > 0 && placedTagsByCandidateId.ContainsKey(entry.CandidateId))
            .GroupBy(entry => groupKeyByCandidateId.GetValueOrDefault(entry.CandidateId, entry.CandidateId), StringComparer.Ordinal)
            .Select(group => BuildLine(
                group.ToList(),
                group.Select(entry => placedTagsByCandidateId[entry.CandidateId]).ToList(),
                gapMm,
                visualFrame))
            .ToList();
    }

    private static Dictionary<string, string> BuildGroupKeyByCandidateId(
        IReadOnlyList<IReadOnlyList<string>> secondaryGroupCandidateIds)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty groups are skipped so that group[0] is safe. A candidate listed in several groups
        // keeps the first id of the last such group, because later writes overwrite earlier ones.
        foreach (var group in secondaryGroupCandidateIds.Where(group => group.Count > 0))
            foreach (var candidateId in group)
                result[candidateId] = group[0];
        return result;
    }

    private static ReviewMarkerLine BuildLine(
        IReadOnlyList<TaggingReviewEntry> entries,
        IReadOnlyList<PlacedTag> tags,
        double gapMm,
        OverflowVisualFrame visualFrame)
    {
        // The first tag sets the reading direction for the whole group. The model-axis lambda runs
        // only for the AnyModelDirection orientations.
        var firstTag = tags[0];
        var directionInView = ReadingDirectionInView(firstTag.Orientation,
            () => PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
                firstTag.Footprint.ExactBox.AxisX, visualFrame.ScreenRightAxis, visualFrame.ScreenUpAxis).ReadableVisualAxis);
        // All corners of every tag in the group are covered by one box whose X axis is the reading
        // direction, so the line spans the combined width.
        var boxInView = OBB.CoveringPointsInAxis(
            tags.SelectMany(tag => tag.Footprint.Corners).Select(point => ProjectToView(point, visualFrame)).ToList(), directionInView);
        return LineBelow(boxInView, entries, gapMm, visualFrame);
    }

    private static Vector2D ReadingDirectionInView(
        TagOrientation orientation, Func<Vector2D> modelDirectionReadingAxis) => orientation switch
        {
            TagOrientation.Horizontal => new Vector2D(1.0, 0.0),
            TagOrientation.Vertical => new Vector2D(0.0, 1.0),
            TagOrientation.AnyModelDirection or TagOrientation.AnyModelDirectionPerpendicular =>
                modelDirectionReadingAxis(),
            _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation,
                "Unsupported tag orientation for review marker planning.")
        };

    private static ReviewMarkerLine LineBelow(
        OBB boxInView,
        IReadOnlyList<TaggingReviewEntry> entries,
        double gapMm,
        OverflowVisualFrame visualFrame)
    {
        // The centre moves down along the box's Y axis by the half-height plus the gap. For
        // example, with centre (0,0), axis Y (0,1), ExtentY 2 and gap 1, the centre becomes
        // (0,-3).
        var lineCenterInView = boxInView.Center - boxInView.AxisY * (boxInView.ExtentY + gapMm);
        var halfLength = boxInView.AxisX * boxInView.ExtentX;
        // Review ids keep their group order, while host ids are deduplicated because several
        // entries can share a host.
        return new ReviewMarkerLine(
            ToPlacement(lineCenterInView - halfLength, visualFrame),
            ToPlacement(lineCenterInView + halfLength, visualFrame),
            entries.Select(entry => entry.ReviewEntryId).ToList(),
            entries.Select(entry => entry.HostElementId).Distinct().ToList());
    }

    /// <summary>
    /// Each view coordinate is the dot product of the point with the right axis and with the up
    /// axis.
    /// </summary>
    private static Point2D ProjectToView(Point2D point, OverflowVisualFrame visualFrame) =>
        new(point.X * visualFrame.ScreenRightAxis.X + point.Y * visualFrame.ScreenRightAxis.Y,
            point.X * visualFrame.ScreenUpAxis.X + point.Y * visualFrame.ScreenUpAxis.Y);

    /// <summary>
    /// This applies the transpose of the projection, which maps a view point back to placement
    /// space when the axes are orthonormal.
    /// </summary>
    private static Point2D ToPlacement(Point2D point, OverflowVisualFrame visualFrame) =>
        new(point.X * visualFrame.ScreenRightAxis.X + point.Y * visualFrame.ScreenUpAxis.X,
            point.X * visualFrame.ScreenRightAxis.Y + point.Y * visualFrame.ScreenUpAxis.Y);

    private static void ValidateVisualFrame(OverflowVisualFrame visualFrame)
    {
        // The tests are written as negated comparisons so that NaN lengths or dot products, which
        // compare false, also fail the check.
        if (!(Math.Abs(visualFrame.ScreenRightAxis.Length - 1.0) <= 1e-6) ||
            !(Math.Abs(visualFrame.ScreenUpAxis.Length - 1.0) <= 1e-6) ||
            !(Math.Abs(visualFrame.ScreenRightAxis.DotProduct(visualFrame.ScreenUpAxis)) <= 1e-6))
            throw new ArgumentException("Review marker view axes must be finite, unit length, and orthogonal.", nameof(visualFrame));
    }
}
