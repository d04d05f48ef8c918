/*
 * Asks for size content on flex duct elements. When ContentGating allows size under the settings,
 * it returns a requirement named FlexDuctSizeSemanticRule; otherwise it returns null.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.FlexDuct;

public sealed class FlexDuctSizeSemanticRule : ITriggerRule
{
    private const string RuleName = "FlexDuctSizeSemanticRule";

    public ElementGroup TargetGroup => ElementGroup.FlexDuct;

    public ContentType EmittedContentType => ContentType.Size;

    /// <summary>
    /// null, so this rule carries no instance-name filter for flex ducts.
    /// </summary>
    public IReadOnlySet<string>? TargetInstances => null;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, ContentType.Size, config)
            ? AtomicContentRequirementFactory.Create(element, ContentType.Size, RuleName)
            : null;
}
