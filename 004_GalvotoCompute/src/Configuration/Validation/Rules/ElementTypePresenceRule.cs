/*
 * Checks each mapped element family's type names against the element types that the project facts
 * list for its element group. A family is skipped when its group name does not parse, its family
 * name is blank, it has no non-blank type names, or its family is absent from the project. When
 * project facts are unknown, each concrete type name yields an Unknown-severity diagnostic
 * instead. Otherwise a type passes on an exact (family, type) match or a legacy fabrication-name
 * match. A failing type gets an Error diagnostic that carries any loaded names differing from it
 * only by surrounding whitespace.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Verifies mapped element type names exist on the linked project.</summary>
public sealed class ElementTypePresenceRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "ElementTypePresence";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.AutoTag;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.FamilyContext context in MappingTraversal.AllFamilies(config)) {
            // Group names are parsed case-insensitively, and a name that is not an ElementGroup
            // member cannot be looked up in the facts, so its families are ignored.
            if (!Enum.TryParse(context.Group.ElementGroup, ignoreCase: true, out ElementGroup elementGroup) ||
                string.IsNullOrWhiteSpace(context.Family.ElementFamilyName)) {
                continue;
            }

            IReadOnlyList<string> typeNames = MappingTraversal.TypeNames(context.Family);
            // A family whose type list is empty or entirely blank has nothing to check.
            if (typeNames.Count == 0 || typeNames.All(string.IsNullOrWhiteSpace)) {
                continue;
            }

            // Without project facts nothing can be confirmed missing. Each non-blank, non-wildcard
            // type name is still listed, but at Unknown severity, and the family's remaining
            // checks are skipped.
            if (!facts.IsKnown) {
                var unknownNodeId = new MappingNodeId(
                    context.Group.ElementGroup,
                    context.Instance.InstanceName,
                    context.Selector.Id,
                    BindingId: null);
                // The "*" entry is excluded here, as in the known-facts loop below.
                foreach (string typeName in typeNames.Where(name =>
                             !string.IsNullOrWhiteSpace(name) && name != "*").ToArray()) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "MissingElementType",
                        Severity: ValidationSeverity.Unknown,
                        NodeId: unknownNodeId,
                        ElementFamilyName: context.Family.ElementFamilyName,
                        ElementFamilyTypeName: typeName);
                }

                continue;
            }

            // A group missing from the facts is treated as having no families, so the Contains
            // check below fails and the family is skipped rather than reported.
            IReadOnlySet<string> familyNames =
                facts.ElementFamilyNamesByGroup.TryGetValue(elementGroup, out IReadOnlySet<string>? names)
                    ? names
                    : ReadOnlySetHelper.Create(new HashSet<string>(StringComparer.Ordinal));
            // Type names are only checked for families the project actually has.
            if (!familyNames.Contains(context.Family.ElementFamilyName!)) {
                continue;
            }

            // A missing group yields an empty pair set, so each concrete type of the family would
            // then be reported.
            IReadOnlySet<(string FamilyName, string TypeName)> familyTypes =
                facts.ElementFamilyTypesByGroup.TryGetValue(elementGroup, out IReadOnlySet<(string, string)>? types)
                    ? types
                    : ReadOnlySetHelper.Create(new HashSet<(string, string)>());

            var mappingNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                BindingId: null);
            foreach (string typeName in typeNames) {
                // The "*" entry and blank entries are never reported.
                if (typeName == "*" || string.IsNullOrWhiteSpace(typeName)) {
                    continue;
                }

                // The key is the exact (family, type) pair, so the same type name loaded under
                // another family does not count.
                if (familyTypes.Contains((context.Family.ElementFamilyName!, typeName))) {
                    continue;
                }

                if (IsLegacyFabricationTypeMatch(elementGroup, context.Family.ElementFamilyName!, typeName, familyTypes)) {
                    continue;
                }

                // Collects this family's loaded type names that differ from the mapped name only
                // by leading or trailing whitespace, so mapped "Round " with loaded "Round" gives
                // ["Round"]. Find returns null when there are none, and that becomes an empty list
                // so that RelatedValues ends up null.
                IReadOnlyList<string> variants = WhitespaceVariantNames.Find(
                    typeName,
                    familyTypes
                        .Where(entry => string.Equals(entry.FamilyName, context.Family.ElementFamilyName, StringComparison.Ordinal))
                        .Select(entry => entry.TypeName)) ?? Array.Empty<string>();

                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "MissingElementType",
                    Severity: Severity,
                    NodeId: mappingNodeId,
                    ElementFamilyName: context.Family.ElementFamilyName,
                    ElementFamilyTypeName: typeName,
                    RelatedValues: variants.Count == 0 ? null : variants);
            }
        }
    }

    /// <summary>
    /// Lets a mapped legacy fabrication type name count as present when both the name is a legacy
    /// one and the group is a fabrication group, and some loaded type of the same family converts
    /// to exactly that legacy name.
    /// </summary>
    private static bool IsLegacyFabricationTypeMatch(
        ElementGroup elementGroup,
        string familyName,
        string typeName,
        IReadOnlySet<(string FamilyName, string TypeName)> familyTypes) {
        if (!FabricationTypeNames.IsLegacyFabricationTypeName(typeName) ||
            !FabricationTypeNames.IsFabricationGroup(elementGroup)) {
            return false;
        }

        return familyTypes.Any(entry =>
            string.Equals(entry.FamilyName, familyName, StringComparison.Ordinal) &&
            string.Equals(
                FabricationTypeNames.TryGetLegacyFabricationTypeName(entry.TypeName),
                typeName,
                StringComparison.Ordinal));
    }
}
