/*
 * Checks that each active binding with both a tag family name and a tag type name points to a type
 * loaded for that exact family. Bindings missing either name are skipped. So are bindings whose
 * family is not loaded at all, which TagFamilyPresenceRule reports. With unknown facts, every
 * qualifying binding gets MissingTagType at Unknown severity. Otherwise an Error is emitted only
 * when the (family, type) pair is absent from LoadedTagFamilyTypes, with both names passed as
 * trailing positional arguments.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Verifies active complete physical bindings resolve to a symbol for the exact family and type pair.</summary>
public sealed class TagTypePresenceRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "TagTypePresence";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.AutoTag;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            foreach (PhysicalTagBindingJson binding in MappingTraversal.Bindings(context.Selector)) {
                // Both names are needed to form the pair, so incomplete bindings are left to
                // PhysicalBindingCompletenessRule.
                if (!binding.IsActive ||
                    string.IsNullOrWhiteSpace(binding.TagFamilyName) ||
                    string.IsNullOrWhiteSpace(binding.TagFamilyTypeName)) {
                    continue;
                }

                var bindingNodeId = new MappingNodeId(
                    context.Group.ElementGroup,
                    context.Instance.InstanceName,
                    context.Selector.Id,
                    BindingId: binding.Id);
                // Without facts the pair cannot be confirmed, so it is listed at Unknown severity
                // and the lookups below are skipped.
                if (!facts.IsKnown) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "MissingTagType",
                        Severity: ValidationSeverity.Unknown,
                        NodeId: bindingNodeId,
                        ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector),
                        ElementFamilyTypeName: null,
                        binding.TagFamilyName,
                        binding.TagFamilyTypeName);
                    continue;
                }

                // A missing family would make every one of its types fail. Skipping here avoids
                // adding MissingTagType on top of TagFamilyPresenceRule's MissingTagFamily.
                if (!facts.LoadedTagFamilyNames.Contains(binding.TagFamilyName)) {
                    continue;
                }

                // The key pairs family and type, so a type name loaded under a different family
                // does not satisfy it: ("Tag A", "Standard") fails when only ("Tag B", "Standard")
                // is loaded.
                var expected = (binding.TagFamilyName, binding.TagFamilyTypeName);
                if (facts.LoadedTagFamilyTypes.Contains(expected)) {
                    continue;
                }

                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "MissingTagType",
                    Severity: Severity,
                    NodeId: bindingNodeId,
                    ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector),
                    ElementFamilyTypeName: null,
                    binding.TagFamilyName,
                    binding.TagFamilyTypeName);
            }
        }
    }
}
