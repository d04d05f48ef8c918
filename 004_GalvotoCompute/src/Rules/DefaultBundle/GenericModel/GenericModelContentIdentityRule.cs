/*
 * Emits one configured content type for generic model elements under a given rule name;
 * DefaultBundleRules builds one for Identifier and one for ModelType. Evaluate returns a
 * requirement when ContentGating allows the content, and null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.GenericModel;

/// <summary>
/// Identity rules for mapped Generic Model families. Emission is gated by config, not by catalog item Type membership.
/// </summary>
public sealed class GenericModelContentIdentityRule : ITriggerRule
{
    private readonly string _ruleName;

    public GenericModelContentIdentityRule(ContentType emittedContentType, string ruleName)
    {
        EmittedContentType = emittedContentType;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup => ElementGroup.GenericModel;

    /// <summary>
    /// The instance filter is requested from SoftwareCatalog for this group and content type on
    /// each read, so it follows the catalog rather than a stored set.
    /// </summary>
    public IReadOnlySet<string>? TargetInstances => SoftwareCatalog.GetInstancesSupportingContent(TargetGroup, EmittedContentType);

    public ContentType EmittedContentType { get; }

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, EmittedContentType, config)
            ? AtomicContentRequirementFactory.Create(element, EmittedContentType, _ruleName)
            : null;
}
