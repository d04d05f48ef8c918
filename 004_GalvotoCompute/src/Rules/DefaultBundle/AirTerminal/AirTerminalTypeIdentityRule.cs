using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Rules.DefaultBundle.AirTerminal;

/// <summary>
/// Requests the air terminal type as tag content whenever that content is available for the element.
/// </summary>
public sealed class AirTerminalTypeIdentityRule : ITriggerRule
{
    public ElementGroup TargetGroup => ElementGroup.AirTerminal;

    public ContentType EmittedContentType => ContentType.AirTerminalType;

    public IReadOnlySet<string>? TargetInstances => null;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
    {
        // Returns no requirement when the air terminal type is not available, so nothing is asked
        // for the element.
        if (!ContentGating.IsContentAvailable(element, ContentType.AirTerminalType, config))
            return null;
        // The rule's class name is passed along with the requested air terminal type content.
        return AtomicContentRequirementFactory.Create(element, ContentType.AirTerminalType, nameof(AirTerminalTypeIdentityRule));
    }
}
