/*
 * Immutable records holding answers about elements, tag content and tag bindings, and rejections
 * of answers, with one record grouping the three answer lists.
 */
using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.MappingCascade;

public sealed record ElementAnswer(
    ElementGroup Group,
    string FamilyName,
    string TypeName,
    string InstanceName,
    string Rationale);

/// <summary>
/// Group is optional and defaults to null, so an answer can name tag content without tying it to an
/// element group.
/// </summary>
public sealed record TagContentAnswer(
    string TagFamilyName,
    string TagFamilyTypeName,
    IReadOnlyList<ContentType> DisplayedContentTypes,
    string Rationale,
    ElementGroup? Group = null);

public sealed record TagBindingAnswer(
    ElementGroup Group,
    string HostFamilyName,
    string HostTypeName,
    string TagFamilyName,
    string TagFamilyTypeName,
    IReadOnlyList<ContentType> CoveredContentTypes,
    string Rationale);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record RungThreeAnswers(
    IReadOnlyList<ElementAnswer> ElementAnswers,
    IReadOnlyList<TagContentAnswer> TagContentAnswers,
    IReadOnlyList<TagBindingAnswer> TagBindingAnswers);

public sealed record AnswerRejection(
    string Subject,
    AnswerRejectionReason Reason,
    string Detail);
