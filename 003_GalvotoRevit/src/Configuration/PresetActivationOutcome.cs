/*
 * Describes the result of activating a preset as a closed set of records; the private constructor
 * means only the nested Applied, NotApplied and RecoveryRequired records can derive from it.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

public abstract record PresetActivationOutcome
{
    private PresetActivationOutcome()
    {
    }

    public sealed record Applied(
        string PresetId,
        string PresetName,
        IReadOnlyList<PresetProjectIssue> Issues,
        bool SavedProjectAssignment
    ) : PresetActivationOutcome;

    public sealed record NotApplied(
        string? PresetId,
        string PresetName,
        IReadOnlyList<PresetProjectIssue> Issues,
        ConfigurationFileFailure Failure
    ) : PresetActivationOutcome;

    /// <summary>
    /// Unlike NotApplied, this case carries no issue list, only the preset identity and the
    /// failure.
    /// </summary>
    public sealed record RecoveryRequired(
        string? PresetId,
        string PresetName,
        ConfigurationFileFailure Failure
    ) : PresetActivationOutcome;
}
