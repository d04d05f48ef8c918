/*
 * Finds selectors anywhere in the configuration whose family and type claims collide with claims
 * made by an earlier selector. Three dictionaries, shared across the whole scan, record who first
 * claimed each exact key, each wildcard family, and each family at all. FabricationDuct is folded
 * into Duct so the two groups compete for the same keys. The order of selectors decides ownership:
 * the earlier selector keeps its claim and the later one conflicts. Each selector is reported at
 * most once, and a conflicting pair gets one diagnostic on each side.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class ElementSelectorOverlapRule : IMappingRule
{
    public string Id => "ElementSelectorOverlap";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.SavedFile;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        // Holds the first owner of each group, family and type triple, including "*" as a type.
        var seenKeys = new Dictionary<(ElementGroup ElementGroup, string FamilyName, string TypeName), MappingNodeId>();
        // Holds families claimed through a wildcard. Any later claim on such a family conflicts.
        var wildcardFamilies = new Dictionary<(ElementGroup ElementGroup, string FamilyName), MappingNodeId>();
        // Holds the selector that last added a claim on each family. A later wildcard on that
        // family conflicts with it.
        var claimedFamilies = new Dictionary<(ElementGroup ElementGroup, string FamilyName), MappingNodeId>();
        // Keeps each selector to a single overlap diagnostic, however many pairs it is in.
        var flaggedSelectors = new HashSet<MappingNodeId>();

        foreach (var context in MappingTraversal.AllSelectors(config))
        {
            // Incomplete selectors and unparseable groups record no claims, so they can never own
            // a conflict.
            if (MappingTraversal.IsIncompleteSelector(context.Selector) ||
                !Enum.TryParse<ElementGroup>(context.Group.ElementGroup, true, out var parsedElementGroup))
                continue;

            var elementGroup = ToRuntimeElementGroup(parsedElementGroup);
            var nodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id);
            // Only the first conflict with another selector is kept for reporting. Later conflicts
            // in the same selector are dropped.
            MappingNodeId? conflictOwner = null;
            string? conflictFamilyName = null;

            // A family claimed by an exact type selector can still receive other
            // exact types, but not a wildcard or the same exact type again.
            foreach (var (familyName, typeName) in ElementFamilySelectorClaims.Enumerate(context.Selector))
            {
                var familyKey = (elementGroup, familyName);
                var exactKey = (elementGroup, familyName, typeName);

                if (TryGetConflictOwner(
                    seenKeys,
                    wildcardFamilies,
                    claimedFamilies,
                    exactKey,
                    out var owner))
                {
                    // A collision with the selector's own earlier claims is ignored. For example,
                    // "*" plus type "A" of one family inside one selector is not an overlap.
                    if (owner != nodeId && conflictOwner is null)
                    {
                        conflictOwner = owner;
                        conflictFamilyName = familyName;
                    }

                    // A conflicting claim is not recorded, so the earlier owner keeps the key.
                    continue;
                }

                seenKeys[exactKey] = nodeId;
                // Later exact claims overwrite this entry. If S1 claims type A of family F and S2
                // claims type B, the entry becomes S2. A later "*" on F from S3 is then reported
                // against S2.
                claimedFamilies[familyKey] = nodeId;

                if (typeName == "*")
                    wildcardFamilies[familyKey] = nodeId;
            }

            if (conflictOwner is not null)
            {
                var owner = conflictOwner;

                // An owner that conflicts with several later selectors is reported once. Each
                // later selector still names it as related.
                if (flaggedSelectors.Add(owner))
                {
                    yield return new Diagnostic(
                        Id,
                        "ElementSelectorOverlap",
                        Severity,
                        owner,
                        conflictFamilyName,
                        RelatedNodeIds: new[] { nodeId });
                }

                if (flaggedSelectors.Add(nodeId))
                {
                    yield return new Diagnostic(
                        Id,
                        "ElementSelectorOverlap",
                        Severity,
                        nodeId,
                        conflictFamilyName,
                        RelatedNodeIds: new[] { owner });
                }
            }
        }
    }

    /// <summary>
    /// Checks in order: an identical key, then a wildcard already on the family, then a new
    /// wildcard against any claim on the family. The first hit supplies the owner.
    /// </summary>
    private static bool TryGetConflictOwner(
        IReadOnlyDictionary<(ElementGroup ElementGroup, string FamilyName, string TypeName), MappingNodeId> seenKeys,
        IReadOnlyDictionary<(ElementGroup ElementGroup, string FamilyName), MappingNodeId> wildcardFamilies,
        IReadOnlyDictionary<(ElementGroup ElementGroup, string FamilyName), MappingNodeId> claimedFamilies,
        (ElementGroup ElementGroup, string FamilyName, string TypeName) candidate,
        [NotNullWhen(true)] out MappingNodeId? owner)
    {
        // This catches the same family and type claimed twice, including "*" claimed twice.
        if (seenKeys.TryGetValue(candidate, out owner))
            return true;

        var familyKey = (candidate.ElementGroup, candidate.FamilyName);

        // A wildcard first claims its family for the whole element group.
        if (wildcardFamilies.TryGetValue(familyKey, out owner))
            return true;

        // A wildcard cannot be placed after an earlier claim on its family.
        if (candidate.TypeName == "*" &&
            claimedFamilies.TryGetValue(familyKey, out owner))
            return true;

        // The owner is reset explicitly so the NotNullWhen contract holds on the false path.
        owner = null;
        return false;
    }

    /// <summary>
    /// Fabrication ducts share keys with ducts, so a family claimed in one group overlaps the same
    /// family claimed in the other.
    /// </summary>
    private static ElementGroup ToRuntimeElementGroup(ElementGroup elementGroup) =>
        elementGroup == ElementGroup.FabricationDuct ? ElementGroup.Duct : elementGroup;
}
