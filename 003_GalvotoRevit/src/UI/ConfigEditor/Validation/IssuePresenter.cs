/*
 * Builds the editor's issue list from a validation report. Present filters the diagnostics and
 * walks them, grouping them into rows. BuildRow derives each row's severity and related nodes.
 * Describe picks the text, using the merged-kind sets first and DescribeSingle's per-kind table
 * otherwise. The two static kind sets drive both grouping and wording, so moving a kind into or
 * out of a set changes whether it merges and which text it gets.
 */
using System.Collections.Generic;
using System.Linq;

using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;

namespace Galvoto.Revit.UI.ConfigEditor.Validation;

/// <summary>
/// Turns a report into display rows in report order. Unknown-severity findings are dropped. Incomplete-selector
/// kinds and incomplete-tag-rule kinds each merge into one row per node. Every other diagnostic
/// gets a row of its own.
/// </summary>
public static class IssuePresenter
{
    /// <summary>
    /// Kinds that merge into one "Element selector incomplete" row per node, matched
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ElementSelectorIncompleteKinds = new(System.StringComparer.Ordinal)
    {
        "EmptyElementFamilies",
        "EmptyElementFamilyName",
        "EmptyElementFamilyTypeNames",
        "BlankElementFamilyTypeName",
    };

    /// <summary>
    /// Kinds that merge into one "Tag rule incomplete" row per node. They are kept apart from the
    /// selector set, so a node with kinds from both sets gets two rows.
    /// </summary>
    private static readonly HashSet<string> TagRuleIncompleteKinds = new(System.StringComparer.Ordinal)
    {
        "EmptyTagFamily",
        "EmptyTagType",
        "EmptyCoveredContentTypes",
    };

    /// <summary>
    /// Returns an empty list when the report has no diagnostics or all of them are Unknown.
    /// </summary>
    public static IReadOnlyList<IssueRow> Present(ValidationReport report)
    {
        Guard.ThrowIfNull(report);

        // Filtered once into an array, so the per-group scans below reread the same filtered list
        // rather than the report.
        var diagnostics = report.All
            .Where(diagnostic => diagnostic.Severity != ValidationSeverity.Unknown)
            .ToArray();

        // Each merge family has its own seen set. A node is added on its first merged diagnostic,
        // and later diagnostics of that family on the same node add nothing because their row
        // already holds them.
        var seenElementSelectors = new HashSet<MappingNodeId>();
        var seenTagRules = new HashSet<MappingNodeId>();
        var rows = new List<IssueRow>();

        foreach (var diagnostic in diagnostics)
        {
            if (ElementSelectorIncompleteKinds.Contains(diagnostic.Kind))
            {
                // The merged row sits where the node's first matching diagnostic sits. Example:
                // EmptyElementFamilyName on A, then DuplicateSelectorId on B, then
                // EmptyElementFamilyTypeNames on A gives a row for A holding both empty kinds,
                // followed by B's row.
                if (seenElementSelectors.Add(diagnostic.NodeId))
                {
                    rows.Add(BuildRow(
                        diagnostic.NodeId,
                        diagnostics
                            .Where(candidate =>
                                candidate.NodeId == diagnostic.NodeId
                                && ElementSelectorIncompleteKinds.Contains(candidate.Kind))
                            .ToArray()));
                }

                // Skipping here stops an already merged diagnostic from also getting a row of its
                // own below.
                continue;
            }

            if (TagRuleIncompleteKinds.Contains(diagnostic.Kind))
            {
                // Example: EmptyTagFamily on A, then MissingTagFamily on A, then EmptyTagType on A
                // gives two rows. The first is one tag-rule row holding both empty kinds, and the
                // second is a separate MissingTagFamily row.
                if (seenTagRules.Add(diagnostic.NodeId))
                {
                    rows.Add(BuildRow(
                        diagnostic.NodeId,
                        diagnostics
                            .Where(candidate =>
                                candidate.NodeId == diagnostic.NodeId
                                && TagRuleIncompleteKinds.Contains(candidate.Kind))
                            .ToArray()));
                }

                continue;
            }

            // Any other kind gets its own row, including repeats of the same kind on one node.
            rows.Add(BuildRow(diagnostic.NodeId, new[] { diagnostic }));
        }

        return rows;
    }

    /// <summary>
    /// Always called with at least one diagnostic. Severity is Error if any merged diagnostic is an
    /// Error and Warning otherwise; Unknown never reaches here because Present filtered it out.
    /// </summary>
    private static IssueRow BuildRow(
        MappingNodeId nodeId,
        IReadOnlyList<Diagnostic> diagnostics)
    {
        var severity = diagnostics.Any(diagnostic => diagnostic.Severity == ValidationSeverity.Error)
            ? ValidationSeverity.Error
            : ValidationSeverity.Warning;
        // Gathers related nodes from all merged diagnostics, treating a null list as empty. It
        // drops the row's own node and any duplicates.
        var related = diagnostics
            .SelectMany(diagnostic => diagnostic.RelatedNodeIds ?? System.Array.Empty<MappingNodeId>())
            .Where(relatedNodeId => relatedNodeId != nodeId)
            .Distinct()
            .ToArray();

        var (title, description) = Describe(diagnostics);
        // No related nodes becomes null rather than an empty array, matching IssueRow's default.
        var relatedNodeIds = related.Length == 0 ? null : related;
        return new IssueRow(title, description, severity, nodeId, relatedNodeIds);
    }

    /// <summary>
    /// A merged group holds kinds from only one set, so at most one overlap check can match. A row
    /// holding a single diagnostic of a merge-set kind still takes the merged wording.
    /// </summary>
    private static (string Title, string Description) Describe(IReadOnlyList<Diagnostic> diagnostics)
    {
        var kinds = diagnostics.Select(diagnostic => diagnostic.Kind).ToHashSet(System.StringComparer.Ordinal);

        if (kinds.Overlaps(ElementSelectorIncompleteKinds))
        {
            return (
                "Element selector incomplete",
                "Select an element family and at least one type.");
        }

        if (kinds.Overlaps(TagRuleIncompleteKinds))
        {
            return (
                "Tag rule incomplete",
                DescribeTagRuleIncomplete(kinds));
        }

        // Only reached for single-diagnostic rows, so the first element is the whole row.
        return DescribeSingle(diagnostics[0]);
    }

    /// <summary>
    /// Lists the missing parts in a fixed order (family, type, content types), whatever order they
    /// arrived in. Example: EmptyCoveredContentTypes and EmptyTagType give "Select a tag type and
    /// at least one content type for this tag rule, or delete it."
    /// </summary>
    private static string DescribeTagRuleIncomplete(HashSet<string> kinds)
    {
        var missing = new List<string>();
        if (kinds.Contains("EmptyTagFamily"))
        {
            missing.Add("a tag family");
        }

        if (kinds.Contains("EmptyTagType"))
        {
            missing.Add("a tag type");
        }

        if (kinds.Contains("EmptyCoveredContentTypes"))
        {
            missing.Add("at least one content type");
        }

        return $"Select {JoinWithAnd(missing)} for this tag rule, or delete it.";
    }

    /// <summary>
    /// Joins in English list style with a serial comma, so a, b and c give "a, b, and c". The only
    /// caller always passes at least one item because Describe enters it only on an overlap, so the
    /// zero case is a fallback phrase.
    /// </summary>
    private static string JoinWithAnd(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "the missing fields",
        1 => items[0],
        2 => $"{items[0]} and {items[1]}",
        _ => $"{string.Join(", ", items.Take(items.Count - 1))}, and {items[items.Count - 1]}",
    };

    /// <summary>
    /// Returns text starting with a space, so it can be appended after a full sentence. Null or
    /// empty lists give an empty string, so nothing is added. Example: 'Duct ' and ' Duct' give "
    /// The project has 'Duct ', ' Duct', which differ only in leading or trailing spaces."
    /// </summary>
    private static string DescribeWhitespaceVariants(IReadOnlyList<string> variants)
    {
        if (variants is null || variants.Count <= 0)
        {
            return string.Empty;
        }

        var quoted = string.Join(", ", variants.Select(variant => $"'{variant}'"));
        var pluralClause = variants.Count == 1 ? "differs" : "differ";
        return $" The project has {quoted}, which {pluralClause} only in leading or trailing spaces.";
    }

    /// <summary>
    /// Maps one diagnostic's kind to a title and an instruction. It fills in fields from the
    /// diagnostic itself (RawValue, family and type names, RelatedValues) or display names for the
    /// node's group, instance and content type.
    /// </summary>
    private static (string Title, string Description) DescribeSingle(Diagnostic diagnostic)
    {
        var nodeId = diagnostic.NodeId;

        // Kinds are matched exactly and case-sensitively. DuplicateTagAssignment joins its
        // RelatedValues content types with " + " and treats null as none. The missing element
        // family and type texts append whitespace-variant hints from RelatedValues. A kind with no
        // case falls back to a generic row that shows the raw kind.
        return diagnostic.Kind switch
        {
            "InvalidCoveredContentType" => (
                "Unknown content type",
                $"'{diagnostic.RawValue}' is not a content type GalvoTo tags. Click Fix to remove it from this preset."),
            "UnsupportedCoveredContentType" => (
                "Unsupported content type",
                $"{CatalogDisplayNames.ForContentType(nodeId.ContentType)} is not supported by {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}. "
                + "Click Fix to remove it from this preset."),
            "EmptySelectorId" => (
                "Element selector missing an id",
                "This selector has no id. Delete and re-add it."),
            "DuplicateSelectorId" => (
                "Duplicate selector id",
                $"Two selectors share id '{diagnostic.RawValue}'. Delete and re-add one of them."),
            "EmptyPhysicalBindingId" => (
                "Tag rule missing an id",
                "This tag rule has no id. Delete and re-add it."),
            "DuplicatePhysicalBindingId" => (
                "Duplicate tag rule id",
                $"Two tag rules on this selector share id '{diagnostic.RawValue}'. Delete and re-add one of them."),
            "FabricationTypeInDuctGroup" => (
                "Corrupt config",
                $"This Duct row maps fabrication type '{diagnostic.ElementFamilyTypeName}'. Fabrication parts belong under Fabrication Duct or Fabrication Duct Fitting. " +
                "Delete this row and map them there, or generate a new config."),
            "RootGroupsMissing" => (
                "Preset has no groups",
                "This preset has no element groups. Generate a new configuration or restore a backup."),
            "InvalidPlacementStyle" => (
                "Unknown placement style",
                $"'{diagnostic.RawValue}' is not a placement style. Pick Standard or EMZ above the element list, then save."),
            "InvalidElementGroup" => (
                "Unknown element group",
                $"'{diagnostic.RawValue}' is not a known element group. Remove this group or update the software catalog."),
            "EmptyInstances" => (
                "Group has no instances",
                $"{CatalogDisplayNames.ForGroup(nodeId.ElementGroup)} has no configured instances. Add one or remove the group."),
            "EmptyInstanceName" => (
                "Instance missing a name",
                $"An instance under {CatalogDisplayNames.ForGroup(nodeId.ElementGroup)} has no name. Remove it or assign a valid instance name."),
            "EmptyElementFamilySelectors" => (
                "Instance has no element selectors",
                $"{CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)} has no element selectors. Add one or remove the instance."),
            "DuplicateTagAssignment" => (
                "Tag used by another rule",
                $"The {string.Join(" + ", (diagnostic.RelatedValues ?? System.Array.Empty<string>()).Select(CatalogDisplayNames.ForContentType))} rule on this selector also uses '{diagnostic.TagFamilyName}' / '{diagnostic.TagFamilyTypeName}'. "
                + "Each rule places its own tag, so an element both apply to gets it twice. If this tag shows both values, drag the rules into one card."),
            "EmptyPhysicalTagBindings" => (
                "No tag rules",
                "Add a tag rule to use these families."),
            "NoActiveTagBindings" => (
                "No active tag rules",
                "Enable a tag rule to use these families."),
            "InvalidAtomicContentType" => (
                "Unknown content type",
                $"'{diagnostic.RawValue}' is not a content type GalvoTo tags. Click Fix to remove its trigger setting from this preset."),
            "UnsupportedAtomicContentType" => (
                "Unsupported content type",
                $"{CatalogDisplayNames.ForContentType(nodeId.ContentType)} is not supported by {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}. "
                + "Click Fix to remove its trigger setting from this preset."),
            "DuplicateAtomicTriggerContentType" => (
                "Duplicate trigger setting",
                $"{CatalogDisplayNames.ForContentType(nodeId.ContentType)} has more than one trigger setting on this selector. Remove the extra one."),
            "NegativeAtomicMinimumDuctLength" => (
                "Invalid trigger setting",
                "Minimum duct length cannot be negative."),
            "NegativeAtomicMinimumPipeLength" => (
                "Invalid trigger setting",
                "Minimum pipe length cannot be negative."),
            "InvalidAtomicFrequency" => (
                "Invalid trigger setting",
                "Frequency cannot be negative."),
            "NegativeAtomicDefaultLengthToSkip" => (
                "Invalid trigger setting",
                "Default length to skip cannot be negative."),
            "DefaultLengthToSkipUsedOnNonLengthAtomicContent" => (
                "Invalid trigger setting",
                $"Default length to skip only applies to {CatalogDisplayNames.ForContentType("Length")} content. Remove it from {CatalogDisplayNames.ForContentType(nodeId.ContentType)}."),
            "InvalidInstanceName" => (
                "Unsupported instance",
                $"{CatalogDisplayNames.ForInstance(nodeId.ElementGroup, nodeId.InstanceName)} is not available for {CatalogDisplayNames.ForGroup(nodeId.ElementGroup)}. Remove this stale mapping."),
            "MissingElementFamily" => (
                "Missing element family",
                $"Load or map element family '{diagnostic.ElementFamilyName}'. "
                + $"The preset uses it for {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}."
                + DescribeWhitespaceVariants(diagnostic.RelatedValues)),
            "MissingElementType" => (
                "Missing element type",
                $"Add, rename, or remap type '{diagnostic.ElementFamilyTypeName}' in element family '{diagnostic.ElementFamilyName}'. "
                + $"The preset uses it for {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}."
                + DescribeWhitespaceVariants(diagnostic.RelatedValues)),
            "MissingTagFamily" => (
                "Missing tag family",
                $"Load tag family '{diagnostic.TagFamilyName}' into this project. "
                + $"The preset uses it for {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}."),
            "MissingTagType" => (
                "Missing tag type",
                $"Add or rename type '{diagnostic.TagFamilyTypeName}' in tag family '{diagnostic.TagFamilyName}'. "
                + $"The preset uses it for {CatalogDisplayNames.FormatGroupInstance(nodeId.ElementGroup, nodeId.InstanceName)}."),
            "ElementSelectorOverlap" => (
                "Overlapping element selector",
                $"{diagnostic.ElementFamilyName} overlaps another selector. Change the family or type selection, or delete this selector."),
            _ => (
                "Configuration issue",
                $"Unrecognized validation finding '{diagnostic.Kind}'."),
        };
    }
}
