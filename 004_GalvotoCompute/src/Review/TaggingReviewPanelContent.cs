/*
 * Builds the review panel's display content from a TaggingReviewModel. This covers the title, a
 * heading with the elapsed time, a summary line, a per-group breakdown table, one item per review
 * entry, an empty-state message and grouped findings. Findings are bucketed by kind in the fixed
 * order of Sections, and any kind not listed there falls into Unspecified. Leader-crossing
 * findings are further merged by the tag that owns the leader. Counts are formatted with the
 * invariant culture.
 */
using System.Globalization;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Review;

public static class TaggingReviewPanelContent
{
    public static ReviewPanelContent From(TaggingReviewModel model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));

        // The empty-state text depends only on whether any element was tagged, not on whether
        // there are findings.
        bool noElementsTagged = model.Summary.ElementsTagged == 0;
        IReadOnlyList<ReviewPanelGroup> groups = GroupFindings(model.ReviewEntries);
        return new(
            WindowTitle: "Tagging Review",
            Heading: Heading(model.CompletionDuration),
            Summary: Summary(model.Summary, groups.Sum(group => group.Findings.Count)),
            Breakdown: new(
                ["Group", "Found", "Tagged", "Placed", "Review"],
                model.BreakdownRows.Select(row => new ReviewPanelTableRow(row.ElementGroup.ToString(), [
                    row.TotalElements.ToString(CultureInfo.InvariantCulture),
                    row.ElementsTagged.ToString(CultureInfo.InvariantCulture),
                    row.TagsPlacedSuccessfully.ToString(CultureInfo.InvariantCulture),
                    row.TagsNeedingReview.ToString(CultureInfo.InvariantCulture)
                ])).ToArray()),
            Items: model.ReviewEntries.Select(entry => Item(entry, model.LinkNames)).ToArray(),
            Empty: noElementsTagged
                ? new(
                    "No tags placed",
                    "Selected elements may lack configuration mappings. Please check the configuration file or contact help@tagging-support.example for support.",
                    ShowSuccessIcon: false)
                : new("All tags placed cleanly", "Nothing needs manual review.", ShowSuccessIcon: true))
        {
            Groups = groups
        };
    }

    static IReadOnlyList<ReviewPanelGroup> GroupFindings(IReadOnlyList<TaggingReviewEntry> entries)
    {
        // An entry whose kind has no section is remapped to Unspecified, so it is listed under
        // "Other findings" and not dropped.
        HashSet<TaggingReviewFindingKind> knownKinds = Sections.Select(section => section.Kind).ToHashSet();
        ILookup<TaggingReviewFindingKind, TaggingReviewEntry> byKind = entries.ToLookup(entry =>
            knownKinds.Contains(entry.FindingKind) ? entry.FindingKind : TaggingReviewFindingKind.Unspecified);
        // Sections with no entries are left out, and group order follows Sections, not the
        // entries. Only the StackedCopy group starts collapsed.
        return Sections.Where(section => byKind.Contains(section.Kind))
            .Select(section => new ReviewPanelGroup(
                section.Title,
                section.WhatToDo,
                InitiallyExpanded: section.Kind != TaggingReviewFindingKind.StackedCopy,
                section.Kind == TaggingReviewFindingKind.LeaderCrossing
                    ? LeaderFindings(byKind[section.Kind])
                    : byKind[section.Kind].Select(entry =>
                        new ReviewPanelFinding(entry.ReviewEntryId, Array.Empty<string>())).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Entries with the same leader owner become one finding. Entries with no owner are keyed by
    /// their own id, so each stays separate.
    /// </summary>
    static ReviewPanelFinding[] LeaderFindings(IEnumerable<TaggingReviewEntry> entries)
        => entries
            .GroupBy(entry => LeaderOwner(entry) is { } owner ? ((long?)owner, (string?)null) : (null, entry.ReviewEntryId))
            .Select(group =>
            {
                // The shown entry is the one whose own tag is the owner, or else the first in the
                // group. The other entries' ids are attached to it.
                TaggingReviewEntry display = group.FirstOrDefault(entry => entry.TagElementId == group.Key.Item1)
                    ?? group.First();
                return new ReviewPanelFinding(
                    display.ReviewEntryId,
                    group.Where(entry => entry != display).Select(entry => entry.ReviewEntryId).ToArray());
            })
            .ToArray();

    /// <summary>
    /// When exactly one leadered tag is resolved, that tag is the owner. For example, resolved ids
    /// [42] give owner 42. With zero or several resolved ids, the entry's own TagElementId is used,
    /// and it may be null.
    /// </summary>
    static long? LeaderOwner(TaggingReviewEntry entry) =>
        entry.NavigationTarget.ResolvedLeaderedTagElementIds.Count == 1
            ? entry.NavigationTarget.ResolvedLeaderedTagElementIds[0]
            : entry.TagElementId;

    /// <summary>
    /// The order of this array sets the order of groups in the panel and defines which kinds count
    /// as known. Unspecified is the catch-all group.
    /// </summary>
    static readonly (TaggingReviewFindingKind Kind, string Title, string WhatToDo)[] Sections =
    [
        (
            TaggingReviewFindingKind.MissingTagValues,
            "Missing tag values",
            "Check the values the tags read in Revit, then run Auto-Tag again."),
        (
            TaggingReviewFindingKind.TagTypeSetup,
            "Tag type needs setup",
            "Load the tag type in Revit or choose another in Configure Auto-Tag."),
        (
            TaggingReviewFindingKind.NoPlacementSpace,
            "No room to place tags",
            "Make room and run Auto-Tag again, or place the tags manually."),
        (
            TaggingReviewFindingKind.LeaderCrossing,
            "Leader crossings",
            "Go to the tag in Revit and adjust its leader."),
        (
            TaggingReviewFindingKind.ViewLimitation,
            "Can't tag in this view",
            "Check the reason for each finding before changing the view or tagging manually."),
        (
            TaggingReviewFindingKind.TagCreationOrSaveFailure,
            "Couldn't create or save tags",
            "Check the reason below. Run Auto-Tag again if the model changed or the tags couldn't be saved."),
        (
            TaggingReviewFindingKind.LeftUnplacedInEmz,
            "Left unplaced in EMZ",
            "Check these elements in Revit and tag them if needed."),
        (TaggingReviewFindingKind.StackedCopy,
            "Stacked copies skipped",
            "Auto-Tag kept only the copy nearest the cut plane."),
        (TaggingReviewFindingKind.Unspecified,
            "Other findings",
            "Check the reason for each finding.")
    ];

    /// <summary>
    /// The host text appears in both the title and the detail line. Content types are sorted by
    /// enum name so their order is stable across runs.
    /// </summary>
    static ReviewPanelItem Item(TaggingReviewEntry entry, IReadOnlyDictionary<long, string> linkNames)
    {
        string host = FormatHostDisplay(entry.HostElementId, linkNames);
        return new(
            entry.ReviewEntryId,
            $"{CatalogDisplayNames.ForGroup(entry.ElementGroup)} {host}",
            entry.Reason,
            TagDetails(entry),
            $"Host {host} / {string.Join(", ", entry.CoveredContentTypes.OrderBy(contentType => contentType.ToString()))}",
            entry.NavigationTarget,
            entry.ReviewMarkerElementId,
            entry.Status == TaggingReviewStatus.Resolved);
    }

    static string TagDetails(TaggingReviewEntry entry)
    {
        // The type name is preferred. The family name is used only when the type name is blank.
        string? tagName = string.IsNullOrWhiteSpace(entry.TagTypeName) ? entry.TagFamilyName : entry.TagTypeName;
        string fields = string.Join(", ", entry.CoveredContentTypes
            .OrderBy(contentType => contentType.ToString())
            .Select(CatalogDisplayNames.ForContentType));
        // With no tag name at all, only the fields are shown, or an empty string when the entry
        // covers no content types.
        if (string.IsNullOrWhiteSpace(tagName))
            return fields.Length == 0 ? "" : "Tag fields: " + fields;

        string tagLabel = string.IsNullOrWhiteSpace(entry.TagTypeName) ? "Tag family" : "Tag type";
        // The field list is dropped when exactly one content type is covered and the tag name
        // matches its display name or enum name, ignoring case. For example, a tag type named
        // "Size" covering only Size shows just "Tag type: Size".
        bool redundant = entry.CoveredContentTypes.Count == 1 && (
            string.Equals(tagName, fields, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(tagName, entry.CoveredContentTypes.Single().ToString(), StringComparison.OrdinalIgnoreCase));
        return fields.Length == 0 || redundant
            ? $"{tagLabel}: {tagName}"
            : $"{tagLabel}: {tagName} · Fields: {fields}";
    }

    static string FormatHostDisplay(ElementKey hostKey, IReadOnlyDictionary<long, string> linkNames)
    {
        // A link name is looked up only for linked hosts. A linked host whose link id is missing
        // from the dictionary gets null.
        string? linkName = hostKey.IsLinked
            && linkNames.TryGetValue(hostKey.LinkInstanceId, out string? knownLinkName)
            ? knownLinkName
            : null;
        return hostKey.FormatForDisplay(linkName);
    }

    static string Summary(TaggingReviewSummary summary, int findingCount)
    {
        // Singular wording is used only for exactly one finding, so zero reads "0 findings to
        // review."
        string reviewText = findingCount == 1
            ? "1 finding to review."
            : $"{findingCount.ToString(CultureInfo.InvariantCulture)} findings to review.";
        return
            $"{summary.TotalElements.ToString(CultureInfo.InvariantCulture)} elements found, " +
            $"{summary.ElementsTagged.ToString(CultureInfo.InvariantCulture)} tagged, " +
            $"{summary.TagsPlacedSuccessfully.ToString(CultureInfo.InvariantCulture)} placed successfully, " +
            reviewText;
    }

    static string Heading(TimeSpan completionDuration)
    {
        // A zero or negative duration gives a heading with no time in it.
        if (completionDuration <= TimeSpan.Zero) return "Tagging complete";
        if (completionDuration.TotalSeconds < 60)
            return $"Tagging completed in {completionDuration.TotalSeconds.ToString("0.0")} seconds";

        // From one minute on, the heading shows whole minutes and the seconds component padded to
        // two digits. Minutes keep counting past an hour: 125.7 s gives "2m 05s" and 3725 s gives
        // "62m 05s".
        int minutes = (int)Math.Floor(completionDuration.TotalMinutes);
        return
            $"Tagging completed in {minutes.ToString(CultureInfo.InvariantCulture)}m " +
            $"{completionDuration.Seconds.ToString("00", CultureInfo.InvariantCulture)}s";
    }
}
