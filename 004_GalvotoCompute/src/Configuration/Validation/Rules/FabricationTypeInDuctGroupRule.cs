/*
 * Flags Duct-group selectors whose families list a type name that FabricationTypeNames recognizes
 * as a fabrication type. Selectors in any other group, or whose group name does not parse, are
 * skipped. At most one diagnostic is emitted per selector. It names the first family, in traversal
 * order, with such a type, and the first such type name within that family.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Detects Duct-group mappings that use fabrication type names.</summary>
public sealed class FabricationTypeInDuctGroupRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "FabricationTypeInDuctGroup";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.AutoTag;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            if (!Enum.TryParse(context.Group.ElementGroup, ignoreCase: true, out ElementGroup elementGroup) ||
                elementGroup != ElementGroup.Duct) {
                continue;
            }

            (string? FamilyName, string? TypeName) fabricationEntry = MappingTraversal.Families(context.Selector)
                .Select(family => (
                    family.ElementFamilyName,
                    TypeName: MappingTraversal.TypeNames(family)
                        .FirstOrDefault(FabricationTypeNames.IsFabricationTypeName)))
                .FirstOrDefault(entry => entry.TypeName is not null);
            // When no family matches, FirstOrDefault returns a default tuple whose TypeName is
            // null, so a null TypeName means the selector has nothing to report.
            if (fabricationEntry.TypeName is not null) {
                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "FabricationTypeInDuctGroup",
                    Severity: Severity,
                    NodeId: new MappingNodeId(
                        context.Group.ElementGroup,
                        context.Instance.InstanceName,
                        context.Selector.Id,
                        BindingId: null),
                    ElementFamilyName: fabricationEntry.FamilyName,
                    ElementFamilyTypeName: fabricationEntry.TypeName);
            }
        }
    }
}
