/*
 * Checks every active physical binding of every selector for a blank tag family name and a blank
 * tag type name, and reports each problem at the binding's node. Inactive bindings are never
 * checked. The two checks are independent, so a binding with both fields blank yields two
 * diagnostics, EmptyTagFamily and then EmptyTagType.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Requires non-empty tag family names on active physical bindings.</summary>
public sealed class PhysicalBindingCompletenessRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "PhysicalBindingCompleteness";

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
                if (!binding.IsActive) {
                    continue;
                }

                // The node id carries the binding id, so each diagnostic points at the binding
                // rather than at the whole selector.
                var bindingNodeId = new MappingNodeId(
                    context.Group.ElementGroup,
                    context.Instance.InstanceName,
                    context.Selector.Id,
                    BindingId: binding.Id);
                if (string.IsNullOrWhiteSpace(binding.TagFamilyName)) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "EmptyTagFamily",
                        Severity: Severity,
                        NodeId: bindingNodeId,
                        ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector));
                }

                // This is not an else branch, so a blank family name does not suppress the
                // type-name check.
                if (string.IsNullOrWhiteSpace(binding.TagFamilyTypeName)) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "EmptyTagType",
                        Severity: Severity,
                        NodeId: bindingNodeId,
                        ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector));
                }
            }
        }
    }
}
