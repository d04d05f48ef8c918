using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Outgoing question for cascade stage 1 (per-group element scope selection).
/// </summary>
internal sealed record CascadeElementQuestionDto(
    string QuestionId,
    string ElementGroup,
    string FamilyName,
    string TypeName,
    int UsageCount,
    IReadOnlyList<string> CandidateInstanceNames,
    IReadOnlyList<string> LocalFindings);
