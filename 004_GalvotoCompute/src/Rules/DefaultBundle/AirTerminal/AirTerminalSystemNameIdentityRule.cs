/*
 * Asks for system-name content on air terminal elements. It returns a requirement carrying the
 * element's identity and this rule's name when ContentGating allows system names under the
 * settings, and null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.AirTerminal;

public sealed class AirTerminalSystemNameIdentityRule : ITriggerRule
{
    /// <summary>
    /// nameof keeps the stored rule name equal to the class name if the class is renamed.
    /// </summary>
    private const string RuleName = nameof(AirTerminalSystemNameIdentityRule);

    public ElementGroup TargetGroup => ElementGroup.AirTerminal;

    public ContentType EmittedContentType => ContentType.SystemName;

    public IReadOnlySet<string>? TargetInstances => default;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, ContentType.SystemName, config)
            ? AtomicContentRequirementFactory.Create(element, ContentType.SystemName, RuleName)
            : null;
}
