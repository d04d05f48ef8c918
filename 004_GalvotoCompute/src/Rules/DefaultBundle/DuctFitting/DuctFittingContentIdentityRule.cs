/*
 * Emits one configured content type for a duct fitting group under a caller-chosen rule name. A
 * requirement is returned only when ContentGating allows that content for the element; otherwise
 * the result is null.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Rules.DefaultBundle.DuctFitting;

/// <summary>
/// Identity rules for mapped duct fitting families. Emission is gated by config, not by profile Type membership.
/// </summary>
public sealed class DuctFittingContentIdentityRule : ITriggerRule
{
    private readonly ElementGroup _targetGroup;
    private readonly string _ruleName;

    /// <summary>
    /// DefaultBundleRules creates twenty of these, one for each pairing of group and content type.
    /// </summary>
    public DuctFittingContentIdentityRule(
        ElementGroup targetGroup,
        ContentType emittedContentType,
        string ruleName)
    {
        _targetGroup = targetGroup;
        EmittedContentType = emittedContentType;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup => _targetGroup;

    /// <summary>
    /// The instance filter comes from SoftwareCatalog for this group and content type and is
    /// fetched again on every read, not cached in the rule.
    /// </summary>
    public IReadOnlySet<string>? TargetInstances =>
        SoftwareCatalog.GetInstancesSupportingContent(_targetGroup, EmittedContentType);

    public ContentType EmittedContentType { get; }

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
    {
        if (!ContentGating.IsContentAvailable(element, EmittedContentType, config))
        {
            return null;
        }

        return AtomicContentRequirementFactory.Create(element, EmittedContentType, _ruleName);
    }
}
