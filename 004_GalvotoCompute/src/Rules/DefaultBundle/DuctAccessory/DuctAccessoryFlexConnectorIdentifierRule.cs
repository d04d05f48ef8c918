/*
 * Requests identifier content for elements in a chosen accessory group, limited to instances named
 * "FlexConnector". It yields a requirement named after this class when ContentGating allows
 * identifiers, and null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.DuctAccessory;

public sealed class DuctAccessoryFlexConnectorIdentifierRule : ITriggerRule
{
    /// <summary>
    /// Static and shared by every instance, so plain and fabrication variants filter on the same
    /// instance name.
    /// </summary>
    private static readonly IReadOnlySet<string> s_targetInstances = ReadOnlySetHelper.Create(
        new HashSet<string> { "FlexConnector" });

    /// <summary>
    /// Defaults to DuctAccessory when no group is given.
    /// </summary>
    public DuctAccessoryFlexConnectorIdentifierRule(ElementGroup targetGroup = ElementGroup.DuctAccessory)
    {
        TargetGroup = targetGroup;
    }

    public ElementGroup TargetGroup { get; }

    public ContentType EmittedContentType => ContentType.Identifier;

    public IReadOnlySet<string>? TargetInstances => s_targetInstances;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, ContentType.Identifier, config)
            ? AtomicContentRequirementFactory.Create(element, ContentType.Identifier, nameof(DuctAccessoryFlexConnectorIdentifierRule))
            : null;
}
