/*
 * Shared result and target types for view normalization. Rules return a
 * ViewNormalizationRuleResult, and ViewNormalizationReport groups these results with the target
 * they ran against and sums them up.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ViewNormalization;

public enum ViewNormalizationRuleStatus
{
    /// <summary>
    /// AlreadyCorrect is 0 and Changed is 1 by position; the later members set their values
    /// explicitly.
    /// </summary>
    AlreadyCorrect,
    Changed,
    BlockedByTemplate = 2,
    NotSupported = 3,
    Failed = 4
}

public sealed record ViewNormalizationRuleResult(
    string RuleId,
    string DisplayName,
    ViewNormalizationRuleStatus Status,
    string Message);

public enum ViewNormalizationTargetKind
{
    UseSelectedView,
    DuplicateSelectedView,
    SelectTemplate,
    CreateTemplate,
    ApplySelectedTemplate,
    CreateAndApplyTemplate,
    Cancelled,
    ActiveView,
    Blocked,
    GalvotoTemplate,
    CreatedGalvotoTemplate,
    ReusedGalvotoTemplate,
    DuplicatedGalvotoTemplate,
    DuplicatedExistingTemplate,
    ExistingTemplateAlreadyCorrect
}

public sealed record ViewNormalizationTarget(
    ViewNormalizationTargetKind Kind,
    View? EditableView,
    string Message);

public sealed record ViewNormalizationTargetPlan(
    ViewNormalizationTargetKind Kind,
    View? ExistingEditableView,
    ElementId? SourceTemplateId,
    string? DuplicateName,
    string Message);

public sealed record ViewNormalizationReport(
    ViewNormalizationTargetKind TargetKind,
    string TargetMessage,
    IReadOnlyList<ViewNormalizationRuleResult> RuleResults)
{
    /// <summary>
    /// NotSupported counts as a failure here, so a report fails when a category is missing or can't
    /// be controlled in the view, not only when an exception is reported as Failed.
    /// </summary>
    public bool HasFailures => RuleResults.Any(result =>
        result.Status is ViewNormalizationRuleStatus.Failed
            or ViewNormalizationRuleStatus.NotSupported);

    /// <summary>
    /// True only if at least one rule reports Changed, which in check mode means a change is
    /// needed.
    /// </summary>
    public bool HasChanges => RuleResults.Any(result =>
        result.Status == ViewNormalizationRuleStatus.Changed);
}
