/*
 * Checks that every selector in the configuration has a non-blank id, and that ids are unique
 * across the whole configuration rather than within one group or instance. Selectors are visited
 * in MappingTraversal.AllSelectors order, so the first occurrence of an id passes and each later
 * copy is reported.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>
/// Requires selector identifiers to exist and remain unique.
/// </summary>
public sealed class SelectorIdentityRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "SelectorIdentity";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.SavedFile;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        // One set spans all groups and instances, and ordinal comparison makes ids that differ
        // only in case distinct.
        var seenSelectorIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            var mappingNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                BindingId: null);
            // Blank ids are reported and kept out of the set, so multiple blank ids are never also
            // reported as duplicates.
            if (string.IsNullOrWhiteSpace(context.Selector.Id)) {
                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "EmptySelectorId",
                    Severity: Severity,
                    NodeId: mappingNodeId);
                continue;
            }

            if (!seenSelectorIds.Add(context.Selector.Id)) {
                yield return new Diagnostic(
                    RuleId: Id,
                    Kind: "DuplicateSelectorId",
                    Severity: Severity,
                    NodeId: mappingNodeId,
                    ElementFamilyName: null,
                    ElementFamilyTypeName: null,
                    null,
                    null,
                    context.Selector.Id);
            }
        }
    }
}
