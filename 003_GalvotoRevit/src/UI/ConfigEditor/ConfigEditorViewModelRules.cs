/*
 * Stateless decisions for the configuration editor view model; each depends only on its arguments,
 * so calls need no order.
 */
using System.Linq;
using Galvoto.Compute.Configuration.Validation;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Pure decisions used by the configuration editor view model.</summary>
internal static class ConfigEditorViewModelRules
{
    internal static ConfigEditorBackDestination ResolveBackDestination(
        bool isIssuesPage,
        ConfigEditorBackDestination issuesReturnDestination)
        => isIssuesPage ? issuesReturnDestination : ConfigEditorBackDestination.Presets;

    /// <summary>
    /// Ids match ignoring case; a blank editing id never triggers a reapply, even when the active
    /// id is blank too.
    /// </summary>
    internal static bool ShouldReapplyAfterSave(string? editingPresetId, string? activePresetId)
        => !string.IsNullOrWhiteSpace(editingPresetId)
           && string.Equals(editingPresetId, activePresetId, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A project name of " Tower " becomes "Tower"; a blank name uses the view-based name.
    /// </summary>
    internal static string ResolveGeneratedPresetName(string? projectName, string viewBasedPresetName)
        => string.IsNullOrWhiteSpace(projectName) ? viewBasedPresetName : projectName.Trim();

    /// <summary>
    /// A null report counts 0, and only warnings of the two tag-binding kinds count.
    /// </summary>
    internal static int CountSelectorsWithoutTagRules(ValidationReport? report)
        => report?.All.Count(diagnostic =>
            diagnostic.Severity == ValidationSeverity.Warning
            && diagnostic.Kind is "EmptyPhysicalTagBindings" or "NoActiveTagBindings") ?? 0;
}
