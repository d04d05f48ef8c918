/*
 * Has the same shape for mechanical equipment: one instance per content type, with Identifier and
 * ModelType in the default bundle. Each instance returns a requirement under its given name when
 * ContentGating allows the content, and null when it does not.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.MechanicalEquipment;

/// <summary>
/// Identity rules for mapped Mechanical Equipment families. Emission is gated by config, not by catalog item Type membership.
/// </summary>
public sealed class MechanicalEquipmentContentIdentityRule : ITriggerRule
{
    private readonly string _ruleName;

    public MechanicalEquipmentContentIdentityRule(ContentType emittedContentType, string ruleName)
    {
        EmittedContentType = emittedContentType;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup => ElementGroup.MechanicalEquipment;

    /// <summary>
    /// Recomputed from SoftwareCatalog on every access for the mechanical equipment group and this
    /// rule's content type.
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
