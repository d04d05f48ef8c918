using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Outgoing question for cascade stage 3 (tag content extension).
/// Questioner decides WHICH additional content types should be
/// bundled into a given tag type.
/// </summary>
internal sealed record CascadeTagContentQuestionDto(
    string QuestionId,
    string ElementGroup,
    string TagFamilyName,
    string TagFamilyTypeName,
    int PlacedCount,
    IReadOnlyList<string> CandidateContentTypes,
    IReadOnlyList<string> AlreadyCoveredContentTypes,
    IReadOnlyList<string> LocalFindings);

/// <summary>
/// Outgoing question for cascade stage 4 (tag binding).
/// Per host (element type), Questioner decides which of the available
/// tag types should cover which content needs.
/// </summary>
internal sealed record CascadeTagBindingQuestionDto(
    string QuestionId,
    string ElementGroup,
    string HostFamilyName,
    string HostTypeName,
    IReadOnlyList<string> ContentNeedingCoverage,
    IReadOnlyList<CascadeTagCandidateDto> CandidateTags,
    IReadOnlyList<string> AlreadyCoveredForHost,
    IReadOnlyList<string> LocalFindings);
