/*
 * Immutable records report sync outcomes: element counts per mapping, grouped under a section for
 * verification, plus titled user errors.
 */
namespace Galvoto.Revit.ParameterSync;

public sealed record ParameterSyncMappingResult(
    Guid MappingId,
    int EligibleElementCount,
    int ChangedElementCount,
    int UnmatchedElementCount);

public sealed record ParameterSyncVerifyResult(
    Guid SectionId,
    IReadOnlyList<ParameterSyncMappingResult> MappingResults);

/// <summary>
/// Each error names its section, the operation kind and a code.
/// </summary>
public sealed record ParameterSyncUserError(
    Guid SectionId,
    ParameterSyncOperationKind Operation,
    ParameterSyncUserErrorCode Code,
    string Title,
    string Message);
