/*
 * Immutable positional records hold question answers, each keyed by question id with status and
 * rationale, carrying an instance name, displayed content types, or tag family, type and covered
 * content types.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Configuration;

internal sealed record CascadeElementAnswerDto(
    string QuestionId,
    string Status,
    string InstanceName,
    string Rationale);

/// <summary>
/// Record equality compares the list by reference, so answers with equal contents in different list
/// instances are unequal.
/// </summary>
internal sealed record CascadeTagContentAnswerDto(
    string QuestionId,
    string Status,
    IReadOnlyList<string> DisplayedContentTypes,
    string Rationale);

internal sealed record CascadeTagBindingAnswerDto(
    string QuestionId,
    string Status,
    string TagFamilyName,
    string TagFamilyTypeName,
    IReadOnlyList<string> CoveredContentTypes,
    string Rationale);
