/*
 * Asks for Type content on air terminal elements. It produces a requirement named after this class
 * when ContentGating reports Type content available, and otherwise returns null, so the element
 * gets nothing from this rule.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.AirTerminal;

public sealed class AirTerminalTypeIdentityRule : ITriggerRule
{
    public ElementGroup TargetGroup => ElementGroup.AirTerminal;

    public ContentType EmittedContentType => ContentType.Type;

    /// <summary>
    /// default here is null, so there is no instance-name filter.
    /// </summary>
    public IReadOnlySet<string>? TargetInstances => default;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
    {
        if (!ContentGating.IsContentAvailable(element, ContentType.Type, config))
        {
            return null;
        }

        return AtomicContentRequirementFactory.Create(element, ContentType.Type, nameof(AirTerminalTypeIdentityRule));
    }
}
