/*
 * Each member is asynchronous and takes a cancellation token, so the editor can read the
 * assignment context and project snapshot, activate a preset under an issue policy, check the
 * active view for mappable elements and generate a startup booster without blocking its own
 * thread.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.UI.ConfigEditor.Hosting;

/// <summary>The editor's port onto the Revit project (implemented by <see cref="ConfigEditorProject"/>).</summary>
public interface IConfigEditorProject
{
    Task<ProjectPresetAssignmentContext?> ReadAssignmentContextAsync(CancellationToken cancellationToken = default);

    Task<ProjectSnapshot> ReadSnapshotAsync(CancellationToken cancellationToken = default);

    Task<PresetActivationOutcome> ActivatePresetAsync(
        string presetId,
        PresetProjectIssuePolicy projectIssuePolicy,
        CancellationToken cancellationToken = default);

    Task<bool> HasMappableElementsInActiveViewAsync(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other members, this token has no default value, so every caller must pass one.
    /// </summary>
    Task<StartupBoosterGenerationResult> GenerateStartupBoosterAsync(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken);
}
