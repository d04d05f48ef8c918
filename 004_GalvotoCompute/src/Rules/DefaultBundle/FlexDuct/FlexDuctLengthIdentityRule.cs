/*
 * Asks for length content on flex duct elements. It returns a requirement under the fixed name
 * FlexDuctLengthIdentityRule when ContentGating reports length available, and null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.FlexDuct;

public sealed class FlexDuctLengthIdentityRule : ITriggerRule
{
    /// <summary>
    /// A string literal rather than nameof, so renaming the class leaves the emitted rule name
    /// unchanged.
    /// </summary>
    private const string RuleName = "FlexDuctLengthIdentityRule";

    public ElementGroup TargetGroup => ElementGroup.FlexDuct;

    public ContentType EmittedContentType => ContentType.Length;

    public IReadOnlySet<string>? TargetInstances => null;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, ContentType.Length, config)
            ? AtomicContentRequirementFactory.Create(element, ContentType.Length, RuleName)
            : null;
}
