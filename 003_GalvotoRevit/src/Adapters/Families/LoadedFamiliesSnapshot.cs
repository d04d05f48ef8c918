using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>
/// What the project's loaded families install, as far as the compute
/// services need to know.
/// </summary>
/// <param name="LoadedFamilyNames">Family names loaded in the project.</param>
/// <param name="AvailableTypes">(Category, Family) pairs installed in the current project.</param>
/// <param name="TagTypesByGroup">Tag types available for each element group.</param>
public sealed record LoadedFamiliesSnapshot(
    HashSet<string> LoadedFamilyNames,
    HashSet<(string Category, string FamilyName)> AvailableTypes,
    IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> TagTypesByGroup);
