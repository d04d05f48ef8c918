/*
 * Immutable outcome of applying a preset, built through static factories that each fix the status,
 * the message, whether the UI should jump to the issues list, and any issues or repair-preset
 * pointer. Messages for issue lists are derived from counts. Warnings counts every issue it is
 * given, while the blocking variants count only issues whose severity is Blocking. For example, a
 * list of three issues with two blocking ones yields "2 blocking issues". Only Success lets a
 * caller turn off ValidateAgainstProject; every other factory leaves it true.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed record PresetApplyResult(
    PresetApplyStatus Status,
    string Message,
    bool NavigateToIssues,
    IReadOnlyList<ConfigEditorIssue> Issues,
    string RepairPresetId = null,
    string RepairPresetName = null,
    bool ValidateAgainstProject = true)
{
    public static PresetApplyResult Success(string message, bool validateAgainstProject = true)
        => new(PresetApplyStatus.Success, message, false, [], null, null, validateAgainstProject);

    public static PresetApplyResult Issue(string message)
        => new(PresetApplyStatus.Issue, message, true, [], null, null, true);

    /// <summary>
    /// Same status and default as Issue, but NavigateToIssues is false, so the caller stays where
    /// it is instead of opening the issues list.
    /// </summary>
    public static PresetApplyResult ValidationIssue(string message)
        => new(PresetApplyStatus.Issue, message, false, [], null, null, true);

    public static PresetApplyResult Info(string message)
        => new(PresetApplyStatus.Info, message, false, [], null, null, true);

    /// <summary>
    /// The message counts all supplied issues regardless of severity. The repair-preset fields keep
    /// their null defaults.
    /// </summary>
    public static PresetApplyResult Warnings(IReadOnlyList<ConfigEditorIssue> issues)
        => new(PresetApplyStatus.Warning, $"{issues.Count} warnings", true, issues);

    /// <summary>
    /// Counts only Blocking-severity entries, so non-blocking issues in the same list do not
    /// inflate the message number.
    /// </summary>
    public static PresetApplyResult BlockingIssues(IReadOnlyList<ConfigEditorIssue> issues)
        => new(PresetApplyStatus.Blocked, $"{issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking)} blocking issues", true, issues);

    /// <summary>
    /// The preset name is embedded in quotes in the message. No issues are attached, and the caller
    /// is not sent to the issues list.
    /// </summary>
    public static PresetApplyResult ConfigDamaged(string presetName)
        => new(PresetApplyStatus.Issue,
            $"Could not use \"{presetName}\". Its config looks damaged.",
            false,
            []);

    public static PresetApplyResult ConfigUnavailable(string reason)
        => new(PresetApplyStatus.Issue, reason, false, []);

    /// <summary>
    /// Same count and navigation as the shorter overload, plus the id and name of a preset the UI
    /// can offer for repair.
    /// </summary>
    public static PresetApplyResult BlockingIssues(
        IReadOnlyList<ConfigEditorIssue> issues,
        string repairPresetId,
        string repairPresetName)
        => new(PresetApplyStatus.Blocked, $"{issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking)} blocking issues", true, issues, repairPresetId, repairPresetName);

    /// <summary>
    /// Differs from the repair overload of BlockingIssues only in NavigateToIssues being false.
    /// </summary>
    public static PresetApplyResult AppliedWithBlockingIssues(
        IReadOnlyList<ConfigEditorIssue> issues,
        string repairPresetId,
        string repairPresetName)
        => new(PresetApplyStatus.Blocked, $"{issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking)} blocking issues", false, issues, repairPresetId, repairPresetName);
}
