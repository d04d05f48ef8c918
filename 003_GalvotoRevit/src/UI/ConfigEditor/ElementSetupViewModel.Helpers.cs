/*
 * Private helpers for the element setup view model. They turn a family's selected type names into
 * a stored list, where "*" stands for all types, and subtract removed names from that list. They
 * also build type options from the project snapshot, find mapped instances, drop unclassified
 * rows, map group and instance names to display names, and ask for Yes/No confirmation.
 */
using System.Windows;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using Galvoto.Revit.Validation;
using MessageBox = System.Windows.MessageBox;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    private readonly record struct TagPreviewTarget(ElementGroup Group, string HostFamilyName)
    {
        public TagPreviewSubject Subject(string tagFamilyName, string tagTypeName) =>
            new(Group, HostFamilyName, tagFamilyName, tagTypeName);
    }

    private readonly record struct FamilyTypeSummary(string TypeName, string DisplayTypeName, int PlacedCount);

    private sealed record GroupSelectorReference(
        string InstanceName,
        int SelectorIndex,
        ElementFamilySelector Selector);

    /// <summary>
    /// Any "*" among the chosen types reduces the result to just ["*"] and discards the others.
    /// Otherwise the names are resolved against the project's type options for that family.
    /// </summary>
    private IReadOnlyList<string> CollapseTypes(string groupName, string familyName, IReadOnlyCollection<string> types) =>
        types.Contains("*")
            ? ["*"]
            : ResolveStoredTypeNames(
                ParseGroup(groupName),
                familyName,
                types,
                ProjectTypeOptions(groupName, familyName));

    private IReadOnlyList<string> SubtractTypes(
        string groupName,
        string familyName,
        IReadOnlyList<string> stored,
        IReadOnlyCollection<string> removed)
    {
        // Removing the wildcard clears the whole stored list.
        if (removed.Contains("*"))
            return [];

        var expanded = ExpandStoredTypes(groupName, familyName, stored);
        // A stored wildcard is returned unchanged, so single removals never narrow it. Otherwise
        // the result is sorted ordinally: stored [C, A, B] minus [A] gives [B, C].
        return expanded.Contains("*")
            ? expanded
            : expanded.Except(removed, StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }

    private IReadOnlyList<ElementFamilyTypeOptionViewModel> ProjectTypeOptions(string groupName, string familyName)
    {
        var group = ParseGroup(groupName);
        // An unparsable group name or a group absent from the snapshot yields no options.
        if (group is null || !_getProjectSnapshot().ElementTypesByGroup.TryGetValue(group.Value, out var projectTypes))
            return [];

        // DistinctBy keeps the first entry for each type name, matched by exact family name. Both
        // numeric arguments are 0 and the flag is false.
        return projectTypes
            .Where(type => string.Equals(type.FamilyName, familyName, StringComparison.Ordinal))
            .DistinctBy(type => type.TypeName)
            .Select(type => new ElementFamilyTypeOptionViewModel(
                type.FamilyName,
                type.TypeName,
                type.DisplayTypeName,
                0,
                0,
                false))
            .ToArray();
    }

    /// <summary>
    /// Gives the name of the first instance with any selector matching the family and type. It
    /// gives null when there is no mapping or no match.
    /// </summary>
    private static string? FindMappedInstance(GroupMapping? groupMapping, string familyName, string typeName)
        => groupMapping?.Instances.FirstOrDefault(instance => instance.ElementFamilySelectors.Any(
                selector => SelectorUsesFamilyType(selector, familyName, typeName)))
            ?.InstanceName;

    private void RemoveUnclassifiedRowsFor(IEnumerable<(string Group, string Family, string Type)> types)
    {
        var keys = types.ToHashSet();
        // The matches are copied to an array first, so rows are not removed while the collection
        // is still being enumerated.
        foreach (var row in _unclassifiedByGroup.Values.SelectMany(rows => rows)
                     .Where(row => keys.Contains((row.GroupName, row.FamilyName, row.TypeName)))
                     .ToArray())
        {
            RemoveUnclassifiedRow(row);
        }
    }

    /// <summary>
    /// Falls back to the raw group name when no group matches exactly.
    /// </summary>
    private string GroupDisplayName(string groupName) =>
        Groups.FirstOrDefault(group => string.Equals(group.Name, groupName, StringComparison.Ordinal))?.DisplayName
        ?? groupName;

    private static string InstanceDisplayName(string groupName, string instanceName) =>
        ParseGroup(groupName) is { } group
            ? CatalogDisplayNames.ForInstance(group, instanceName)
            : instanceName;

    /// <summary>
    /// Enum.TryParse here is case-sensitive and also accepts numeric strings.
    /// </summary>
    private static ElementGroup? ParseGroup(string groupName) =>
        Enum.TryParse<ElementGroup>(groupName, out var group) ? group : null;

    private static bool Confirm(string title, string lead, IEnumerable<string> items, string question)
    {
        var rows = items.ToArray();
        var shown = rows.Take(ConfirmationListLimit).Select(item => "  " + item);
        // With a limit of 10 and 13 items, ten rows are shown, followed by "and 3 more".
        var more = rows.Length > ConfirmationListLimit ? ["  and " + (rows.Length - ConfirmationListLimit) + " more"] : Array.Empty<string>();
        // The message lists the lead, the two-space-indented items, the overflow note, a blank
        // line and the question. Only Yes returns true.
        return MessageBox.Show(string.Join(Environment.NewLine, [lead, .. shown, .. more, string.Empty, question]),
                   title,
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Warning)
               == MessageBoxResult.Yes;
    }
}
