/*
 * Immutable records carry the evidence gathered from a project for the mapping cascade: element
 * and tag identities with their counts, deterministic facts, tag-to-content correlations,
 * tag-on-host usages, and the name vocabulary. TagCategoryScope decides which element groups count
 * as one tag scope.
 */
using Galvoto.Compute.Configuration.NameMatching;

namespace Galvoto.Compute.Configuration.MappingCascade;

public sealed record ProjectElementTypeFact(ElementGroup Group, string FamilyName, string TypeName);
public sealed record LocalEvidence(
    IReadOnlyList<ElementIdentity> ElementIdentities,
    IReadOnlyList<TagIdentity> TagIdentities,
    IReadOnlyList<DeterministicElementFact> DeterministicFacts,
    IReadOnlyList<TagCorrelationFact> TagCorrelations,
    NameVocabulary Vocabulary)
{
    /// <summary>
    /// Sits outside the positional constructor with an empty default, so evidence built without
    /// host usages gets an empty list rather than null.
    /// </summary>
    public IReadOnlyList<TagHostUsageFact> TagHostUsages { get; init; } = Array.Empty<TagHostUsageFact>();
}

// Two groups share a tag scope when they resolve to the same broad category:
// all fabrication groups share one scope. Every other group is its own scope.
internal static class TagCategoryScope
{
    /// <summary>
    /// Any group accepted by FabricationTypeNames.IsFabricationGroup is collapsed to
    /// FabricationDuct as the shared key; other groups are returned unchanged.
    /// </summary>
    public static ElementGroup For(ElementGroup group)
        => FabricationTypeNames.IsFabricationGroup(group) ? ElementGroup.FabricationDuct : group;

    /// <summary>
    /// Both sides go through For before comparing, so the test is symmetric.
    /// </summary>
    public static bool Matches(ElementGroup left, ElementGroup right)
        => For(left) == For(right);
}

public sealed record ElementIdentity(ElementGroup Group, string FamilyName, string TypeName, int UsageCount);
public sealed record TagIdentity(ElementGroup Group, string TagFamilyName, string TagFamilyTypeName, int PlacedCount);
public sealed record TagCorrelationFact(TagIdentity Identity, IReadOnlyList<ContentType> ObservedContentTypes, int CorrelatedTagCount);
public sealed record TagHostUsageFact(ElementIdentity Host, TagIdentity Tag, IReadOnlyList<ContentType> ObservedContentTypes, int PlacedCount);
