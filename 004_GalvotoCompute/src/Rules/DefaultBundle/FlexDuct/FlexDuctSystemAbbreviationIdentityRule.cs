/*
 * Asks for system abbreviation content on flex duct elements. It produces a requirement named by
 * the RuleName constant when ContentGating reports that content available under the settings, and
 * null otherwise.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.FlexDuct;

public sealed class FlexDuctSystemAbbreviationIdentityRule : ITriggerRule
{
    /// <summary>
    /// Stored as a literal, so it stays fixed if the class is renamed.
    /// </summary>
    private const string RuleName = "FlexDuctSystemAbbreviationIdentityRule";

    public ElementGroup TargetGroup => ElementGroup.FlexDuct;

    public ContentType EmittedContentType => ContentType.SystemAbbreviation;

    public IReadOnlySet<string>? TargetInstances => null;

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context) =>
        ContentGating.IsContentAvailable(element, ContentType.SystemAbbreviation, config)
            ? AtomicContentRequirementFactory.Create(element, ContentType.SystemAbbreviation, RuleName)
            : null;
}
