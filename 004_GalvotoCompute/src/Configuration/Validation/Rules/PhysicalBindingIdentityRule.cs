/*
 * Checks that each physical binding inside a selector has a non-blank id, and that no id repeats
 * within that selector. Ids are compared ordinally and only within one selector, so two selectors
 * may reuse the same binding id. Inactive bindings are checked as well, and this rule reads the
 * SavedFile copy rather than AutoTag.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>
/// Requires physical binding identifiers to exist and remain unique within their parent selector.
/// </summary>
public sealed class PhysicalBindingIdentityRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "PhysicalBindingIdentity";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.SavedFile;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            var selectorNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                BindingId: null);

            // A fresh set for each selector keeps uniqueness scoped to that selector. Ordinal
            // comparison makes ids that differ only in case distinct.
            var seenBindingIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (PhysicalTagBindingJson binding in MappingTraversal.Bindings(context.Selector)) {
                // A blank id is reported at selector level because there is no id to put in the
                // node. It is never added to the set, so several blank ids each get
                // EmptyPhysicalBindingId and none is reported as a duplicate.
                if (string.IsNullOrWhiteSpace(binding.Id)) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "EmptyPhysicalBindingId",
                        Severity: Severity,
                        NodeId: selectorNodeId,
                        ElementFamilyName: null);
                    continue;
                }

                // Add returns false on a repeat, so the first occurrence passes and each later one
                // is reported: three bindings with id "b1" give two diagnostics.
                if (!seenBindingIds.Add(binding.Id)) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "DuplicatePhysicalBindingId",
                        Severity: Severity,
                        NodeId: selectorNodeId with { BindingId = binding.Id },
                        ElementFamilyName: null,
                        ElementFamilyTypeName: null,
                        null,
                        null,
                        binding.Id);
                }
            }
        }
    }
}
