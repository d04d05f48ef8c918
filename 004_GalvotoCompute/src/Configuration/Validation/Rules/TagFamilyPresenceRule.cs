/*
 * Checks that the tag family named by each active physical binding is loaded in the project.
 * Inactive bindings are skipped, and so are bindings with a blank family name, since
 * PhysicalBindingCompletenessRule reports those as EmptyTagFamily. With unknown project facts,
 * every remaining binding gets a MissingTagFamily diagnostic at Unknown severity. Otherwise an
 * Error is emitted only when the family name is absent from LoadedTagFamilyNames. The family name
 * travels as the trailing positional argument in both cases.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Verifies active non-empty physical binding family names exist on the selected Revit document.</summary>
public sealed class TagFamilyPresenceRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "TagFamilyPresence";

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
                // Blank names are skipped so that they are not reported a second time as missing
                // families.
                if (!binding.IsActive || string.IsNullOrWhiteSpace(binding.TagFamilyName)) {
                    continue;
                }

                var bindingNodeId = new MappingNodeId(
                    context.Group.ElementGroup,
                    context.Instance.InstanceName,
                    context.Selector.Id,
                    BindingId: binding.Id);
                // Unknown facts never hide a binding: it is still listed, but at Unknown severity
                // rather than Error.
                if (!facts.IsKnown) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "MissingTagFamily",
                        Severity: ValidationSeverity.Unknown,
                        NodeId: bindingNodeId,
                        ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector),
                        ElementFamilyTypeName: null,
                        binding.TagFamilyName);
                } else if (!facts.LoadedTagFamilyNames.Contains(binding.TagFamilyName)) {
                    // The name is looked up exactly as written in the binding, with no trimming.
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "MissingTagFamily",
                        Severity: Severity,
                        NodeId: bindingNodeId,
                        ElementFamilyName: MappingTraversal.FamilyLabel(context.Selector),
                        ElementFamilyTypeName: null,
                        binding.TagFamilyName);
                }
            }
        }
    }
}
