namespace Galvoto.Compute.Placement.Secondary;

/// <summary>Mode-specific bounded geometry that constrains the tag-relocation search.</summary>
/// <param name="MaxRouteLengthMm">Maximum legality-domain arc length; positive infinity means frame/budget limited.</param>
/// <param name="Deadline">Non-cancelling wall-clock search stop shared with request cancellation.</param>
internal readonly record struct TagClearanceSearchBounds(
    double MaxRouteLengthMm, SecondarySearchDeadline Deadline)
{
    /// <summary>
    /// Positive infinity puts no cap on route length. The search is then limited only by frame,
    /// budget and deadline.
    /// </summary>
    public static TagClearanceSearchBounds Unbounded => new(
        double.PositiveInfinity, SecondarySearchDeadline.None);
}
