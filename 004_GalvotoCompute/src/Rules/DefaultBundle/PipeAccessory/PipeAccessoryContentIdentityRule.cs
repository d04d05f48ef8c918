/*
 * Emits one configured content type for pipe accessory elements under a supplied rule name; the
 * default bundle registers only an Identifier instance. A requirement is returned when
 * ContentGating permits the content and null otherwise. The pipe rule's geometry and length checks
 * are not applied here.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.PipeAccessory;

/// <summary>
/// Identity rules for Pipe Accessory families. Emission is gated by config, not by catalog item Type membership.
/// </summary>
public sealed class PipeAccessoryContentIdentityRule : ITriggerRule
{
    private readonly string _ruleName;

    public PipeAccessoryContentIdentityRule(ContentType emittedContentType, string ruleName)
    {
        EmittedContentType = emittedContentType;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup => ElementGroup.PipeAccessory;

    /// <summary>
    /// Taken from SoftwareCatalog for the pipe accessory group and the emitted content type,
    /// freshly on each read.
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
