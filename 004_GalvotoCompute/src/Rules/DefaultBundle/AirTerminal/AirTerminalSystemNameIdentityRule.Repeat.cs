using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Rules.DefaultBundle.AirTerminal;

/// <summary>
/// The "system name" variant of <see cref="AirTerminalTypeIdentityRule"/>: requests the system
/// name as tag content whenever that content is available for the element.
/// </summary>
public sealed class AirTerminalSystemNameIdentityRule : ITriggerRule
{
    public ElementGroup TargetGroup => ElementGroup.AirTerminal;

    public ContentType EmittedContentType => ContentType.SystemName;

    public IReadOnlySet<string>? TargetInstances => null;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
    {
        // Returns no requirement when the system name is not available for the element, so nothing
        // is asked for it.
        if (!ContentGating.IsContentAvailable(element, ContentType.SystemName, config))
            return null;
        // The rule's class name is passed along with the requested system name content.
        return AtomicContentRequirementFactory.Create(element, ContentType.SystemName, nameof(AirTerminalSystemNameIdentityRule));
    }
}
