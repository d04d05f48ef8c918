
/*
 * Checks every selector that has atomic trigger settings. Each atomic entry must name a parseable
 * content type. No content type may repeat within one selector. The catalog must support the type
 * for the selector's instance and pipe flow. An entry whose type is blank or unparseable gets one
 * diagnostic and skips the other checks. Diagnostics are yielded lazily while the caller
 * enumerates.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class AtomicTriggerContentTypeRule : IMappingRule
{
    public string Id => "AtomicTriggerContentType";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.AutoTag;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var context in MappingTraversal.AllSelectors(config))
        {
            if (context.Selector.AtomicTriggerSettings is null)
                continue;

            // This is computed once per selector. It is true only when the group parses and the
            // catalog accepts the instance. When false, the support check at the end of the loop
            // is skipped, so unsupported types go unreported for that selector.
            var canValidateSupportedContent = Enum.TryParse<ElementGroup>(context.Group.ElementGroup, true,
                    out var elementGroup) &&
                !string.IsNullOrWhiteSpace(context.Instance.InstanceName) &&
                SoftwareCatalog.IsValidInstance(elementGroup, context.Instance.InstanceName);
            var selectorNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                null,
                null);
            // A fresh set per selector means the same content type in two different selectors is
            // not a duplicate.
            var seenContentTypes = new HashSet<ContentType>();

            foreach (var atomicSettings in MappingTraversal.AtomicSettings(context.Selector))
            {
                // This id keeps the raw string, blank or oddly cased, so the invalid-type
                // diagnostic points at what was actually written.
                var nodeId = selectorNodeId with { ContentType = atomicSettings.ContentType };

                if (string.IsNullOrWhiteSpace(atomicSettings.ContentType) ||
                    !Enum.TryParse<ContentType>(atomicSettings.ContentType, true, out var contentType))
                {
                    yield return new Diagnostic(
                        Id,
                        "InvalidAtomicContentType",
                        Severity,
                        nodeId,
                        RawValue: atomicSettings.ContentType);
                    continue;
                }

                // Add returns false for a second occurrence. Because parsing ignores case, "Slope"
                // followed by "slope" is a duplicate. The entry then still goes on to the support
                // check, so it can get both diagnostics.
                if (!seenContentTypes.Add(contentType))
                {
                    yield return new Diagnostic(
                        Id,
                        "DuplicateAtomicTriggerContentType",
                        Severity,
                        selectorNodeId with { ContentType = contentType.ToString() },
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                // The short-circuit on canValidateSupportedContent matters here: elementGroup only
                // holds a parsed value when that flag is true.
                if (!canValidateSupportedContent ||
                    SoftwareCatalog.IsSupportedContent(elementGroup, context.Instance.InstanceName, PipeFlowValue.Parse(context.Selector.PipeFlow),
                        contentType))
                    continue;

                // The supported types for this instance and pipe flow are attached as
                // RelatedValues, so the report lists the valid choices.
                var supportedContentTypes = SoftwareCatalog
                    .GetSupportedContentTypes(elementGroup, context.Instance.InstanceName, PipeFlowValue.Parse(context.Selector.PipeFlow))
                    .Select(supported => supported.ToString())
                    .ToArray();
                yield return new Diagnostic(
                    Id,
                    "UnsupportedAtomicContentType",
                    Severity,
                    selectorNodeId with { ContentType = contentType.ToString() },
                    RelatedValues: supportedContentTypes);
            }
        }
    }
}
