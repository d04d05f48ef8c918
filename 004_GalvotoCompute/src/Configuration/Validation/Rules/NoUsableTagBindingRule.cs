/*
 * Reports selectors that cannot produce any tag, either because they have no physical bindings or
 * because every binding is inactive. Selectors that MappingTraversal.IsIncompleteSelector rejects
 * are skipped. Each selector yields at most one diagnostic, keyed at selector level with no
 * binding id and carrying the selector's family label.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>
/// Detects plumbLine selectors whose physical bindings cannot participate in numbering, such as an empty
/// <c>physicalTagBindings</c> array or bindings that are all marked inactive.
/// </summary>
public sealed class NoUsableTagBindingRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "NoUsableTagBinding";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.AutoTag;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            if (MappingTraversal.IsIncompleteSelector(context.Selector)) {
                continue;
            }

            IReadOnlyList<PhysicalTagBindingJson> bindings = MappingTraversal.Bindings(context.Selector);
            var mappingNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                BindingId: null);
            // An empty list is reported as its own kind and skips the activity check. Otherwise
            // Any over no bindings would return false and report the same selector as
            // NoActiveTagBindings.
            if (bindings.Count == 0) {
                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "EmptyPhysicalTagBindings",
                    Severity: Severity,
                    NodeId: mappingNodeId,
                    ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector));
                continue;
            }

            // One active binding is enough for the selector to pass.
            if (bindings.Any(binding => binding.IsActive)) {
                continue;
            }

            yield return new Diagnostic(
                RuleId: Id,
                Kind: "NoActiveTagBindings",
                Severity: Severity,
                NodeId: mappingNodeId,
                ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector));
        }
    }
}
