/*
 * Collects per-group project facts for mapping validation. GroupsFrom turns the configuration's
 * group names into a distinct list of ElementGroup values. ReadSnapshot passes such a list to the
 * element-type reader and the loaded-family reader and folds both answers into one
 * ProjectSnapshot; Read is a thin wrapper that keeps only its ProjectFacts. Every selected group
 * gets an entry in each per-group dictionary, empty when a reader returned nothing for it, so
 * consumers can index by any group they passed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Revit.Adapters.Families;

namespace Galvoto.Revit.Validation;

/// <summary>
/// Reads selected mapping groups, loaded families, and loadable family names
/// from the active Revit project.
/// </summary>
public sealed class ProjectFactsReader
{
    private readonly IProjectElementTypeReader _projectElementTypeReader;
    private readonly ILoadedFamilyReader _loadedFamilyReader;

    /// <summary>
    /// Both readers are required; a null one throws ArgumentNullException here, so ReadSnapshot
    /// never has to check them.
    /// </summary>
    public ProjectFactsReader(
        IProjectElementTypeReader projectElementTypeReader,
        ILoadedFamilyReader loadedFamilyReader)
    {
        _projectElementTypeReader = projectElementTypeReader
            ?? throw new ArgumentNullException(nameof(projectElementTypeReader));
        _loadedFamilyReader = loadedFamilyReader
            ?? throw new ArgumentNullException(nameof(loadedFamilyReader));
    }

    /// <summary>
    /// Names are parsed case-insensitively and names that fail to parse are dropped without error,
    /// so a configuration whose groups all fail to parse yields an empty list.
    /// </summary>
    public static IReadOnlyList<ElementGroup> GroupsFrom(TagMappingConfiguration config)
    {
        Guard.ThrowIfNull(config, nameof(config));

        var groups = new List<ElementGroup>();
        var seen = new HashSet<ElementGroup>();
        // A null Groups collection is read as empty rather than throwing.
        foreach (var mapping in config.Groups ?? Array.Empty<GroupMapping>())
        {
            // seen.Add returns false for a group already taken, so the result keeps config order
            // and only the first occurrence of each group, e.g. "a", "A", "a" collapse to one
            // entry when "a" parses.
            if (Enum.TryParse<ElementGroup>(mapping.ElementGroup, ignoreCase: true, out var group) &&
                seen.Add(group))
            {
                groups.Add(group);
            }
        }

        return groups;
    }

    public ProjectFacts Read(IReadOnlyCollection<ElementGroup> groups)
    {
        return ReadSnapshot(groups).Facts;
    }

    /// <summary>
    /// The snapshot holds the raw per-group type lists next to the family-name and family/type-pair
    /// sets derived from them, so both views of the data come from the same single read.
    /// </summary>
    public ProjectSnapshot ReadSnapshot(IReadOnlyCollection<ElementGroup> groups)
    {
        Guard.ThrowIfNull(groups, nameof(groups));

        var elementFamilyNamesPerGroup = new Dictionary<ElementGroup, IReadOnlySet<string>>();
        var tagFamilyTypesPerGroup = new Dictionary<ElementGroup, IReadOnlySet<(string FamilyName, string TypeName)>>();
        var elementTypesPerGroup = new Dictionary<ElementGroup, IReadOnlyList<ProjectElementType>>();
        var tagTypesPerGroup = new Dictionary<ElementGroup, IReadOnlyList<ProjectTagType>>();

        // Duplicates are removed so each group is requested and assigned only once.
        var selectedGroups = groups.Distinct().ToArray();
        // With no groups the element-type reader is not called at all; the loaded-family reader
        // below is still called with the empty array.
        var element = selectedGroups.Length == 0
            ? new Dictionary<ElementGroup, IReadOnlyList<ProjectElementType>>()
            : _projectElementTypeReader.Read(selectedGroups);

        foreach (var group in selectedGroups)
        {
            // A group missing from the reader's result gets an empty list instead of no entry.
            var candidates = element.TryGetValue(group, out var current)
                ? current
                : Array.Empty<ProjectElementType>();
            elementTypesPerGroup[group] = candidates;

            var familyNames = new HashSet<string>(StringComparer.Ordinal);
            // Tuple equality compares both strings ordinally, matching the ordinal name set above.
            var familyTypes = new HashSet<(string FamilyName, string TypeName)>();
            foreach (var candidate in candidates)
            {
                familyNames.Add(candidate.FamilyName);
                familyTypes.Add((candidate.FamilyName, candidate.TypeName));
            }

            // Both sets come from the same candidates; the pair set is published as
            // ElementFamilyTypesByGroup.
            elementFamilyNamesPerGroup[group] = ReadOnlySetHelper.Create(familyNames);
            tagFamilyTypesPerGroup[group] = ReadOnlySetHelper.Create(familyTypes);
        }

        var loadedFamilies = _loadedFamilyReader.Read(selectedGroups);
        foreach (var group in selectedGroups)
        {
            tagTypesPerGroup[group] = loadedFamilies.TagTypesByGroup.TryGetValue(group, out var current)
                ? current
                : Array.Empty<ProjectTagType>();
        }

        // IsKnown is true here, which separates a read project from ProjectSnapshot.Unknown even
        // when every set is empty.
        return new ProjectSnapshot(
            new ProjectFacts(
                IsKnown: true,
                ElementFamilyNamesByGroup: elementFamilyNamesPerGroup,
                ElementFamilyTypesByGroup: tagFamilyTypesPerGroup,
                LoadedTagFamilyNames: ReadOnlySetHelper.Create(loadedFamilies.LoadedFamilyNames),
                LoadedTagFamilyTypes: ReadOnlySetHelper.Create(loadedFamilies.AvailableTypes)),
            elementTypesPerGroup,
            tagTypesPerGroup);
    }
}

/// <summary>
/// Revit project data used by mapping validation.
/// </summary>
public sealed record ProjectSnapshot(
    ProjectFacts Facts,
    IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectElementType>> ElementTypesByGroup,
    IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> TagTypesByGroup)
{
    /// <summary>
    /// Pairs ProjectFacts.Unknown with empty dictionaries, so lookups by group find nothing.
    /// </summary>
    public static ProjectSnapshot Unknown { get; } = new(
        ProjectFacts.Unknown,
        new Dictionary<ElementGroup, IReadOnlyList<ProjectElementType>>(),
        new Dictionary<ElementGroup, IReadOnlyList<ProjectTagType>>());
}
