using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Rules;

public interface ITriggerRule
{
    ElementGroup TargetGroup { get; }

    ContentType EmittedContentType { get; }

    IReadOnlySet<string>? TargetInstances { get; }

    AtomicContentRequirement? Evaluate(NormalizedElement element, RuntimeGalvotoSettings config, PipelineRunContext context);
}
