/*
 * Targets instances named "Damper" within one accessory group and emits whichever content type it
 * was built with. It returns a requirement with the supplied rule name when ContentGating allows
 * that content, and null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.DuctAccessory;

/// <summary>
/// Identity rules for mapped Damper families. Emission is gated by config.
/// </summary>
public sealed class DuctAccessoryDamperContentIdentityRule : ITriggerRule
{
    /// <summary>
    /// One static set is shared by every instance of this rule, whatever group or content type it
    /// carries.
    /// </summary>
    private static readonly IReadOnlySet<string> s_targetInstances = ReadOnlySetHelper.Create(
        new HashSet<string> { "Damper" });

    private readonly string _ruleName;

    /// <summary>
    /// The group defaults to DuctAccessory; DefaultBundleRules passes it explicitly to build
    /// fabrication accessory variants too.
    /// </summary>
    public DuctAccessoryDamperContentIdentityRule(
        ContentType emittedContentType,
        string ruleName,
        ElementGroup targetGroup = ElementGroup.DuctAccessory)
    {
        EmittedContentType = emittedContentType;
        TargetGroup = targetGroup;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup { get; }

    public ContentType EmittedContentType { get; }

    public IReadOnlySet<string>? TargetInstances => s_targetInstances;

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
