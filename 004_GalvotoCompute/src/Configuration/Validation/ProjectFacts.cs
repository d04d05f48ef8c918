using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.Validation;

/// <summary>
/// A snapshot of what a project makes loadable in each element group, and which
/// tag families it has loaded.
/// </summary>
/// <param name="IsKnown">
/// False when no snapshot was produced at all, so a missing item cannot be told
/// from unknown facts. A present snapshot always has <c>IsKnown = true</c>,
/// including an empty one.
/// </param>
/// <param name="ElementFamilyNamesByGroup">
/// Element-family names loadable into each group. Empty dictionary = nothing loadable.
/// </param>
/// <param name="ElementFamilyTypesByGroup">
/// Exact (family name, type name) pairs loadable into each group. Empty = nothing loadable.
/// </param>
/// <param name="LoadedTagFamilyNames">Tag-family names present in the project. Empty = none.</param>
/// <param name="LoadedTagFamilyTypes">Exact (family name, type name) tag-family pairs present. Empty = none.</param>
public sealed record ProjectFacts(
    bool IsKnown,
    IReadOnlyDictionary<ElementGroup, IReadOnlySet<string>> ElementFamilyNamesByGroup,
    IReadOnlyDictionary<ElementGroup, IReadOnlySet<(string FamilyName, string TypeName)>> ElementFamilyTypesByGroup,
    IReadOnlySet<string> LoadedTagFamilyNames,
    IReadOnlySet<(string FamilyName, string TypeName)> LoadedTagFamilyTypes)
{
    /// <summary>
    /// Facts no snapshot was provided for: not known, and every collection empty.
    /// </summary>
    public static ProjectFacts Unknown { get; } = new(
        IsKnown: false,
        new Dictionary<ElementGroup, IReadOnlySet<string>>(),
        new Dictionary<ElementGroup, IReadOnlySet<(string, string)>>(),
        ReadOnlySetHelper.Create(new HashSet<string>()),
        ReadOnlySetHelper.Create(new HashSet<(string, string)>()));
}
