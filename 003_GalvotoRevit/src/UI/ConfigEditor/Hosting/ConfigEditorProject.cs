/*
 * Routes the config editor's work against the active Revit project through the gateway's
 * interactive lane, giving each call a named operation so every document access runs on that
 * serialized lane. Reading identity, reading a fact snapshot, checking for mappable elements and
 * activating a preset each take one gateway call. Startup booster generation takes two steps:
 * evidence is gathered on the lane, then finished on a thread-pool task. Preset activation reads
 * the project identity inside its own lane call, so the request carries the identity current at
 * that moment, or null when none can be read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Galvoto.Compute.Configuration;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.UI.ConfigEditor.Hosting;

/// <summary>The editor's port onto the Revit host: presets, the active project's
/// identity and facts, and the startup-booster config writer (Galvoto.Revit).</summary>
/// <param name="gateway">The serialized Revit work lane (Galvoto.Revit).</param>
/// <param name="projectFactsReader">Reads the active project's element facts
/// (Galvoto.Revit.Validation).</param>
/// <param name="presetApplicationService">Activates presets for the active project
/// (Galvoto.Revit.Configuration).</param>
/// <param name="projectContextReader">The active project's preset identity
/// (Galvoto.Revit.Runtime).</param>
/// <param name="startupBoosterConfigGenerator">Writes the startup booster config
/// (Galvoto.Revit.Configuration).</param>
internal sealed class ConfigEditorProject(
    RevitGateway gateway,
    ProjectFactsReader projectFactsReader,
    IPresetApplicationService presetApplicationService,
    IActiveProjectPresetContextReader projectContextReader,
    StartupBoosterConfigGenerator startupBoosterConfigGenerator) :
    IConfigEditorProject
{
    /// <summary>
    /// Each dependency is checked as the instance is built, so a missing one throws
    /// ArgumentNullException at construction instead of later inside a lane call.
    /// </summary>
    private readonly RevitGateway _gateway = gateway ?? throw new System.ArgumentNullException(nameof(gateway));

    private readonly ProjectFactsReader _projectFactsReader = projectFactsReader ?? throw new System.ArgumentNullException(nameof(projectFactsReader));

    private readonly IPresetApplicationService _presetApplicationService = presetApplicationService ?? throw new System.ArgumentNullException(nameof(presetApplicationService));

    private readonly IActiveProjectPresetContextReader _projectContextReader = projectContextReader ?? throw new System.ArgumentNullException(nameof(projectContextReader));

    private readonly StartupBoosterConfigGenerator _startupBoosterConfigGenerator = startupBoosterConfigGenerator ?? throw new System.ArgumentNullException(nameof(startupBoosterConfigGenerator));

    /// <inheritdoc />
    public Task<ProjectPresetAssignmentContext?> ReadAssignmentContextAsync(
        CancellationToken cancellationToken = default) =>
        _gateway.RunAsync(
            "ConfigEditor.ReadProjectIdentity",
            RevitWorkLane.Interactive,
            TryReadAssignmentContext,
            cancellationToken);

    /// <inheritdoc />
    public Task<ProjectSnapshot> ReadSnapshotAsync(CancellationToken cancellationToken = default) =>
        _gateway.RunAsync(
            "ConfigEditor.ReadProject",
            RevitWorkLane.Interactive,
            () => _projectFactsReader.ReadSnapshot(ConfigEditorMappingScope.GroupsForProjectRead),
            cancellationToken);

    /// <inheritdoc />
    public Task<PresetActivationOutcome> ActivatePresetAsync(
        string presetId,
        PresetProjectIssuePolicy projectIssuePolicy,
        CancellationToken cancellationToken = default) =>
        _gateway.RunAsync(
            "ConfigEditor.ActivatePreset",
            RevitWorkLane.Interactive,
            () => _presetApplicationService.ActivatePreset(new PresetApplicationRequest(
                presetId,
                projectIssuePolicy,
                TryReadAssignmentContext())),
            cancellationToken);

    /// <inheritdoc />
    public Task<bool> HasMappableElementsInActiveViewAsync(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken = default) =>
        _gateway.RunAsync(
            "ConfigEditor.HasMappableElements",
            RevitWorkLane.Interactive,
            () => _startupBoosterConfigGenerator.HasMappableElementsInActiveView(targetGroups),
            cancellationToken);

    /// <inheritdoc />
    public async Task<StartupBoosterGenerationResult> GenerateStartupBoosterAsync(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken)
    {
        // Evidence is read on the interactive lane because it reads the Revit document. The token
        // goes both to the gateway and to ReadEvidence, so cancellation can apply before the work
        // is queued and while it runs.
        var evidence = await _gateway.RunAsync(
            "ConfigEditor.StartupBoosterEvidence",
            RevitWorkLane.Interactive,
            () => _startupBoosterConfigGenerator.ReadEvidence(targetGroups, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Completion runs on a thread-pool task, off the Revit lane, and works only from the
        // evidence already captured, so the lane is free while the booster config is finished. It
        // has to wait for the first step, since it consumes that step's result.
        return await Task.Run(
            () => _startupBoosterConfigGenerator.CompleteAsync(evidence, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Used as the delegate for ReadAssignmentContextAsync and inside the ActivatePreset request,
    /// so ReadCurrent always runs on the gateway lane. It returns null instead of throwing when the
    /// reader reports InvalidOperationException.
    /// </summary>
    private ProjectPresetAssignmentContext? TryReadAssignmentContext()
    {
        try
        {
            var context = _projectContextReader.ReadCurrent();
            // Only the key and name are copied from the reader's result into the editor's own
            // context record.
            return new ProjectPresetAssignmentContext(context.ProjectKey, context.ProjectName);
        }
        catch (InvalidOperationException)
        {
            // No open project document in this startup session.
            return null;
        }
    }
}
