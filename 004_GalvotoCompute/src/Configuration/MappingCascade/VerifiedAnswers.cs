namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Answers after verification: the accepted element, tag content and tag binding
/// answers together with the rejections.
/// </summary>
public sealed record VerifiedAnswers(
    IReadOnlyList<ElementAnswer> AcceptedElementAnswers,
    IReadOnlyList<TagContentAnswer> AcceptedTagContentAnswers,
    IReadOnlyList<TagBindingAnswer> AcceptedTagBindingAnswers,
    IReadOnlyList<AnswerRejection> Rejections);
