/*
 * Checks the covered content types listed on each active physical binding, for selectors whose
 * group name parses. A binding with no entries gets one EmptyCoveredContentTypes diagnostic.
 * Otherwise each entry is checked on its own: first that it parses to a ContentType member, then,
 * when the catalog recognizes the selector's instance for that group, that the catalog supports it
 * for the instance and the selector's pipeFlow. Entry-level diagnostics are keyed by the raw entry
 * text through the node id's ContentType.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>
/// Validates the content taxonomy used to bind tags: every active physical binding must list at least one covered
/// content type, each entry must parse to the current enum names, and every entry must be supported by the selector's
/// instance and <c>pipeFlow</c> according to the <see cref="SoftwareCatalog"/>.
/// </summary>
public sealed class PhysicalBindingContentTypeRule : IMappingRule {
    /// <inheritdoc/>
    public string Id => "PhysicalBindingContentType";

    /// <inheritdoc/>
    public ValidationSeverity Severity => ValidationSeverity.Error;

    /// <inheritdoc/>
    public MappingCopy Reads => MappingCopy.AutoTag;

    /// <inheritdoc/>
    public IEnumerable<Diagnostic> Check(
        TagMappingConfiguration config,
        ProjectFacts facts) {
        foreach (MappingTraversal.SelectorContext context in MappingTraversal.AllSelectors(config)) {
            // Selectors whose group name is not an ElementGroup member are skipped entirely, so
            // their bindings get no content checks from this rule.
            if (!Enum.TryParse(context.Group.ElementGroup, ignoreCase: true, out ElementGroup elementGroup)) {
                continue;
            }

            // Computed once per selector. When the instance name is blank or unknown to the
            // catalog, entries are still parsed but never tested for support.
            bool canValidateSupportedContent = !string.IsNullOrWhiteSpace(context.Instance.InstanceName) &&
                                               SoftwareCatalog.IsValidInstance(elementGroup, context.Instance.InstanceName);

            foreach (PhysicalTagBindingJson binding in MappingTraversal.Bindings(context.Selector)) {
                if (!binding.IsActive) {
                    continue;
                }

                var bindingNodeId = new MappingNodeId(
                    context.Group.ElementGroup,
                    context.Instance.InstanceName,
                    context.Selector.Id,
                    BindingId: binding.Id);

                // A null list is treated the same as an empty one.
                IReadOnlyList<string> coveredTypes = binding.CoveredContentTypes ?? Array.Empty<string>();
                if (coveredTypes.Count == 0) {
                    yield return new Diagnostic(
                        RuleId: Id,
                        Kind: "EmptyCoveredContentTypes",
                        Severity: Severity,
                        NodeId: bindingNodeId,
                        ElementFamilyName: null);
                    continue;
                }

                foreach (string rawType in coveredTypes) {
                    // The raw text, not the parsed value, goes into the node id, so blank or
                    // unparseable entries still get a node of their own.
                    MappingNodeId entryNodeId = bindingNodeId with { ContentType = rawType };
                    // Blank entries are rejected before parsing, and matching to enum names
                    // ignores case. The raw text is passed as the last positional argument so that
                    // the diagnostic shows what was written.
                    if (string.IsNullOrWhiteSpace(rawType) ||
                        !Enum.TryParse(rawType, ignoreCase: true, out ContentType parsedContent)) {
                        yield return new Diagnostic(
                            RuleId: Id,
                            Kind: "InvalidCoveredContentType",
                            Severity: Severity,
                            NodeId: entryNodeId,
                            ElementFamilyName: null,
                            ElementFamilyTypeName: null,
                            null,
                            null,
                            rawType);
                        continue;
                    }

                    // Support depends on the group, the instance and the pipeFlow value, which
                    // PipeFlowValue.Parse reads from the selector's raw setting.
                    if (canValidateSupportedContent &&
                        !SoftwareCatalog.IsSupportedContent(
                            elementGroup,
                            context.Instance.InstanceName,
                            PipeFlowValue.Parse(context.Selector.PipeFlow),
                            parsedContent)) {
                        // On failure, the supported types for the same group, instance and
                        // pipeFlow are attached as enum names, so that the message can list the
                        // valid choices.
                        string[] supported = SoftwareCatalog
                            .GetSupportedContentTypes(
                                elementGroup,
                                context.Instance.InstanceName,
                                PipeFlowValue.Parse(context.Selector.PipeFlow))
                            .Select(content => content.ToString())
                            .ToArray();
                        yield return new Diagnostic(
                            RuleId: Id,
                            Kind: "UnsupportedCoveredContentType",
                            Severity: Severity,
                            NodeId: entryNodeId,
                            ElementFamilyName: null,
                            RelatedValues: supported);
                    }
                }
            }
        }
    }
}
