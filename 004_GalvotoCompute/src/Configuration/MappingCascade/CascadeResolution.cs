namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Aggregates the final cascade resolution across elements, tags, and tag-host bindings.
/// </summary>
/// <param name="ElementDecisions">The final element decisions ordered by the generator.</param>
/// <param name="TagContentDecisions">The final tag content decisions ordered by the generator.</param>
/// <param name="TagBindings">The final tag-host bindings after remap and explicit-link adjudication.</param>
/// <param name="Notes">Standalone adjudication notes that should be exposed to callers.</param>
/// <param name="RejectedAnswers">Explicit rejected candidates returned by deterministic or model layers.</param>
public sealed record CascadeResolution(
    IReadOnlyList<ElementDecision> ElementDecisions,
    IReadOnlyList<TagContentDecision> TagContentDecisions,
    IReadOnlyList<TagBindingDecision> TagBindings,
    IReadOnlyList<string> Notes,
    IReadOnlyList<AnswerRejection> RejectedAnswers);

/// <summary>
/// Carries the source-backed deterministic fact for element-side adjudication.
/// </summary>
/// <param name="Identity">The frozen semantic identity for the element.</param>
/// <param name="InstanceName">The generated element alias.</param>
/// <param name="SourceProperty">The source property carrying the authoritative label.</param>
public sealed record DeterministicElementFact(
    ElementIdentity Identity,
    string InstanceName,
    string SourceProperty);
