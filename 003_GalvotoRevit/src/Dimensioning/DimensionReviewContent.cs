/*
 * Builds the review panel for an Auto Dimension run from whichever duct, pipe and penetration
 * results are present, or from a section run through FromSection. Each kind contributes a table
 * row (planned, added, skipped) and one item per skip, per unplaced request and per write outcome
 * other than Created. Content assembles the title, the summary line and the empty state. Item
 * turns element ids into host or linked keys, with the first key as the navigation target.
 * ElementIds reads the host ids back out of finished content.
 */
using System.Globalization;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Review;
using Galvoto.Revit.Dimensioning.Sections;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// The review panel for an Auto Dimension run: what was added per kind, and one item per element
/// that was skipped, could not be placed or was refused by Revit.
/// </summary>
internal static class DimensionReviewContent
{
    private const string WindowTitle = "Auto Dimension Review";

    public static ReviewPanelContent From(
        DuctDimensionRunResult? ducts,
        PipeDimensionRunResult? pipes,
        PenoDimensionRunResult? penos,
        int minimumMm,
        TimeSpan elapsed,
        long? linkId)
    {
        var rows = new List<ReviewPanelTableRow>();
        var items = new List<ReviewPanelItem>();
        // The summary total is summed across all kinds present.
        var added = 0;
        if (ducts is not null)
        {
            var created = Created(ducts.Outcomes);
            added += created;
            foreach (var skip in ducts.Plan.Skips)
                items.Add(Item(skip.SubjectId, "Duct", SkipText(skip.Reason, minimumMm), skip.DuctIds, linkId));
            AddRequestItems(items, "Duct", ducts.Plan.Requests, ducts.Unplaced, ducts.Outcomes, linkId);
            rows.Add(Row("Ducts", ducts.Plan.Requests.Count, created, ducts.Plan.Skips.Count));
        }

        if (pipes is not null)
        {
            // Pipe outcomes are counted inline, because pipe results use their own outcome shape
            // rather than DimensionWriteOutcome.
            var created = pipes.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);
            added += created;
            foreach (var skip in pipes.Plan.Skips)
                items.Add(Item(skip.Id, "Pipe", SkipText(skip.Reason, minimumMm), skip.PipeIds, linkId));
            // Pipe items are keyed by leg and grid and point at the single pipe of that outcome.
            foreach (var outcome in pipes.Outcomes.Where(outcome => outcome.Status != DimensionWriteStatus.Created))
                items.Add(Item($"{outcome.LegId}:{outcome.GridId}", "Pipe", StatusText(outcome.Status), [outcome.PipeId], linkId, outcome.Detail));
            // For pipes, Planned counts legs across all bundles rather than requests.
            rows.Add(Row("Pipes", pipes.Plan.Bundles.Sum(bundle => bundle.Legs.Count), created, pipes.Plan.Skips.Count));
        }

        if (penos is not null)
        {
            var created = Created(penos.Outcomes);
            added += created;
            // Penetration skips use skip.Id directly as the target key, so linkId is not applied
            // to them.
            foreach (var skip in penos.Plan.Skips)
                items.Add(new ReviewPanelItem($"peno-skip:{skip.Id.ElementId}", $"Penetration {skip.Id.ElementId}", SkipText(skip.Reason), "",
                    "Penetration", new TaggingReviewNavigationTarget(skip.Id, null), null, false));
            AddRequestItems(items, "Penetration", penos.Plan.Requests, penos.Unplaced, penos.Outcomes, linkId);
            rows.Add(Row("Penetrations", penos.Plan.Requests.Count, created, penos.Plan.Skips.Count));
        }

        return Content(elapsed, added, rows, items);
    }

    public static ReviewPanelContent FromSection(SectionDimensionRunResult result, TimeSpan elapsed, int minimumMm)
    {
        var items = new List<ReviewPanelItem>();
        foreach (var skip in result.Plan.Skips)
            items.Add(Item($"section-skip:{string.Join(",", skip.ElementIds)}", "Element", skip.Reason.ToString(), skip.ElementIds, null));
        AddRequestItems(items, "Element", result.Plan.Runs.Select(run => run.Request).ToArray(), result.Unplaced, result.Outcomes, null);
        var created = Created(result.Outcomes);
        return Content(elapsed, created, [Row("Section", result.Plan.Runs.Count, created, result.Plan.Skips.Count)], items);
    }

    /// <summary>The host element ids the panel's items point at.</summary>
    public static IReadOnlyList<long> ElementIds(ReviewPanelContent content) =>
        content.Items.Select(item => item.Target.HostElementId)
            .Where(key => key.IsValid && key.LinkInstanceId == 0)
            .Select(key => key.ElementId)
            .Distinct()
            .ToArray();

    private static void AddRequestItems(
        List<ReviewPanelItem> items, string kind, IReadOnlyList<DimensionRequest> requests,
        IReadOnlyList<DimensionUnplacedRequest> unplaced, IReadOnlyList<DimensionWriteOutcome> outcomes, long? linkId)
    {
        // Request ids must be unique, or ToDictionary throws.
        var byId = requests.ToDictionary(request => request.RequestId, StringComparer.Ordinal);
        foreach (var miss in unplaced)
        {
            // An unplaced entry whose request id is not found becomes an item with no element ids.
            var members = byId.TryGetValue(miss.RequestId, out var request) ? request.MembersInOrder.Select(member => member.ElementId).ToArray() : [];
            items.Add(Item(miss.RequestId, kind, "No room to place the dimension: " + miss.Reason, members, linkId));
        }

        // One item per failed member, keyed by request id and member id.
        foreach (var outcome in outcomes.Where(outcome => outcome.Status != DimensionWriteStatus.Created))
            items.Add(Item($"{outcome.RequestId}:{outcome.MemberId}", kind, StatusText(outcome.Status), [outcome.MemberId], linkId, outcome.Detail));
    }

    /// <summary>
    /// Example: 1 added with 3 items reads "1 dimension added, 3 items to review."; elapsed 2.34 s
    /// shows as "2.3 s".
    /// </summary>
    private static ReviewPanelContent Content(TimeSpan elapsed, int added, IReadOnlyList<ReviewPanelTableRow> rows, IReadOnlyList<ReviewPanelItem> items) =>
        new(
            WindowTitle,
            FormattableString.Invariant($"Auto Dimension finished in {elapsed.TotalSeconds:0.0} s"),
            $"{added} dimension{(added == 1 ? "" : "s")} added, {items.Count} item{(items.Count == 1 ? "" : "s")} to review.",
            new ReviewPanelTable(["Kind", "Planned", "Added", "Skipped"], rows),
            items,
            items.Count == 0
                ? new ReviewPanelEmptyState("All dimensions placed", "Nothing needs manual review.", ShowSuccessIcon: added > 0)
                : null);

    /// <summary>
    /// Counts are formatted invariantly, so the table reads the same under any culture.
    /// </summary>
    private static ReviewPanelTableRow Row(string label, int planned, int added, int skipped) =>
        new(label, [planned.ToString(CultureInfo.InvariantCulture), added.ToString(CultureInfo.InvariantCulture), skipped.ToString(CultureInfo.InvariantCulture)]);

    private static int Created(IReadOnlyList<DimensionWriteOutcome> outcomes) =>
        outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);

    private static ReviewPanelItem Item(string id, string kind, string reason, IReadOnlyList<long> elementIds, long? linkId, string details = "")
    {
        // With a link id every key is linked; otherwise every key is a host key.
        var keys = elementIds.Select(elementId => linkId is { } link ? ElementKey.Linked(link, elementId) : ElementKey.Host(elementId)).ToArray();
        // An empty id list gives a default key as the target.
        var host = keys.Length > 0 ? keys[0] : default;
        return new ReviewPanelItem(id, $"{kind} {string.Join(", ", elementIds)}", reason, details, kind,
            new TaggingReviewNavigationTarget(host, null, RelatedElementIds: keys.Skip(1).ToArray()), null, false);
    }

    /// <summary>
    /// Unlisted statuses fall back to the enum name.
    /// </summary>
    private static string StatusText(DimensionWriteStatus status) => status switch
    {
        DimensionWriteStatus.NoReference => "Revit offered no reference to dimension to",
        DimensionWriteStatus.RevitRejected => "Revit refused the dimension",
        DimensionWriteStatus.ValidationFailed => "The written dimension did not measure what was planned",
        _ => status.ToString(),
    };

    private static string SkipText(DimensionRequestSkipReason reason, int minimumMm) => reason switch
    {
        DimensionRequestSkipReason.DuctNotEligible => "Sloped, vertical or cut duct",
        DimensionRequestSkipReason.NoVisibleStraightGrid => "No straight grid visible in the view",
        DimensionRequestSkipReason.NoParallelGrid => "No grid runs parallel to it",
        DimensionRequestSkipReason.AlreadyDimensioned => "Already dimensioned",
        DimensionRequestSkipReason.ShorterThanMinimum => $"Shorter than {minimumMm} mm",
        _ => reason.ToString(),
    };

    /// <summary>
    /// The pipe overload mirrors the duct texts for the reasons pipes share.
    /// </summary>
    private static string SkipText(PipeDimensionSkipReason reason, int minimumMm) => reason switch
    {
        PipeDimensionSkipReason.ShorterThanMinimum => $"Shorter than {minimumMm} mm",
        PipeDimensionSkipReason.AlreadyDimensioned => "Already dimensioned",
        PipeDimensionSkipReason.NoParallelGrid => "No grid runs parallel to it",
        PipeDimensionSkipReason.NoVisibleStraightGrid => "No straight grid visible in the view",
        _ => reason.ToString(),
    };

    /// <summary>
    /// Penetrations have no length rule, so this overload takes no minimum.
    /// </summary>
    private static string SkipText(PenoDimensionSkipReason reason) => reason switch
    {
        PenoDimensionSkipReason.NoParallelGrid => "No grid runs parallel to it",
        PenoDimensionSkipReason.AlreadyDimensioned => "Already dimensioned",
        _ => reason.ToString(),
    };
}
