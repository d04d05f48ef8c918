/*
 * Holds the immutable outcome of a tagging review: completion time, summary, breakdown rows and
 * entries, an optional telemetry event id and feedback, and lookup maps for element and link
 * identifiers.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Review;

/// <summary>
/// Unset lookup maps default to empty dictionaries, never null.
/// </summary>
public sealed record TaggingReviewModel(
    TimeSpan CompletionDuration,
    TaggingReviewSummary Summary,
    IReadOnlyList<TaggingReviewBreakdownRow> BreakdownRows,
    IReadOnlyList<TaggingReviewEntry> ReviewEntries,
    Guid? TelemetryEventId = null,
    TaggingReviewFeedback? Feedback = null)
{
    /// <summary>
    /// Maps ElementKey → UniqueId string.
    /// </summary>
    public IReadOnlyDictionary<ElementKey, string> ElementUniqueIds { get; init; }
        = new Dictionary<ElementKey, string>();

    /// <summary>Maps link instance ElementId → display name.</summary>
    public IReadOnlyDictionary<long, string> LinkNames { get; init; }
        = new Dictionary<long, string>();

    /// <summary>Maps link instance ElementId → UniqueId.</summary>
    public IReadOnlyDictionary<long, string> LinkInstanceUniqueIds { get; init; }
        = new Dictionary<long, string>();
}
