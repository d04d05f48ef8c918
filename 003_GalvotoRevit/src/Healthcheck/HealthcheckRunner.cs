/*
 * Runs the healthchecks for one pipeline profile, then normalizes the active view. Run reads a
 * document snapshot and, only when a document exists, a view snapshot; a failed read becomes an
 * immediate Block. RunChecksAndShow passes both snapshots through the checks in GetChecks order
 * and stops at the first Block. If nothing blocks, NormalizeActiveView turns a blocked target,
 * failed rules or any exception into a Block. A Block makes ShowResult display the dialog and
 * return Failed. Success returns warnings plus normalization notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Healthcheck.Checks;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.ViewNormalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Healthcheck;

/// <summary>
/// Orchestrates all registered healthchecks for the Auto Tag / Auto IndexTag pipelines.
/// </summary>
public class HealthcheckRunner
{
    /// <summary>
    /// Passed as the view snapshot when no document is open, with empty names and kind Unknown, so
    /// the checks run without calling the view reader.
    /// </summary>
    private static readonly ActiveViewSnapshot MissingActiveViewSnapshot = new ActiveViewSnapshot(
        string.Empty, string.Empty, RevitViewKind.Unknown, 0, false, false, null);

    private readonly IActiveDocumentReader _activeDocumentReader;
    private readonly IActiveViewReader _activeViewReader;
    private readonly IRevitContextAccessor _contextAccessor;
    private readonly Compute.Configuration.IConfigService _configService;
    private readonly ViewNormalizationService _viewNormalizationService;

    public HealthcheckRunner(
        IActiveDocumentReader activeDocumentReader,
        IActiveViewReader activeViewReader,
        IRevitContextAccessor contextAccessor,
        Compute.Configuration.IConfigService configService,
        ViewNormalizationService viewNormalizationService)
    {
        _activeDocumentReader = activeDocumentReader;
        _activeViewReader = activeViewReader;
        _contextAccessor = contextAccessor;
        _configService = configService;
        _viewNormalizationService = viewNormalizationService;
    }

    /// <summary>
    /// Order matters because the run stops at the first Block. A read-only document open in a 3D
    /// view reports only the read-only issue, since ReadOnlyDocumentCheck comes before
    /// SupportedViewTypeCheck. New check instances are created on every run.
    /// </summary>
    private IEnumerable<IHealthcheck> GetChecks(Galvoto.Revit.Commands.AutoTagPipelineProfile profile)
    {
        yield return new ActiveDocumentCheck();
        yield return new WorksharingBindingCheck();
        yield return new ReadOnlyDocumentCheck();
        // Sections are allowed exactly when the profile is not Emz. This matches the condition
        // below, so the section configuration check only sees sections that passed the view-type
        // check.
        yield return new SupportedViewTypeCheck(profile.DisplayName, supportsSections: !profile.IsEmz);
        if (!profile.IsEmz)
            yield return new SupportedSectionConfigurationCheck(_contextAccessor);
        yield return new LocalFileValidationCheck();
        yield return new CloudModelAccessCheck();
    }

    internal HealthcheckRunOutcome Run(Galvoto.Revit.Commands.AutoTagPipelineProfile profile)
    {
        var result = new HealthcheckResult();

        ActiveDocumentSnapshot documentSnapshot;
        // Only InvalidOperationException is turned into a Block; any other exception from the
        // reader propagates to the caller.
        try
        {
            documentSnapshot = _activeDocumentReader.Read();
        }
        catch (InvalidOperationException ex)
        {
            result.AddIssue(new HealthcheckIssue(
                CheckSeverity.Block,
                "Galvoto couldn't read the open model. " + ex.Message,
                "Click in a view of the project, then run " + profile.DisplayName + " again."));
            return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
        }

        // With no document, the view reader is skipped and the checks still run, so
        // ActiveDocumentCheck reports the missing project.
        if (!documentSnapshot.Exists)
            return RunChecksAndShow(documentSnapshot, MissingActiveViewSnapshot, result, profile);

        ActiveViewSnapshot viewSnapshot;
        try
        {
            viewSnapshot = _activeViewReader.Read();
        }
        catch (InvalidOperationException ex)
        {
            // The fix hint mentions sections only for profiles that allow them.
            var viewKindHint = profile.IsEmz ? "floor plan or ceiling plan" : "floor plan, ceiling plan, or section";
            result.AddIssue(new HealthcheckIssue(
                CheckSeverity.Block,
                "Galvoto couldn't read the active view. " + ex.Message,
                $"Click in a {viewKindHint}, then run {profile.DisplayName} again."));
            return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
        }

        return RunChecksAndShow(documentSnapshot, viewSnapshot, result, profile);
    }

    private HealthcheckRunOutcome RunChecksAndShow(
        ActiveDocumentSnapshot documentSnapshot,
        ActiveViewSnapshot viewSnapshot,
        HealthcheckResult result,
        Galvoto.Revit.Commands.AutoTagPipelineProfile profile)
    {
        foreach (var check in GetChecks(profile))
        {
            foreach (var issue in check.Run(documentSnapshot, viewSnapshot))
            {
                // The issue is added before its severity is tested, so the blocking issue is in
                // the result that ShowResult displays. Warnings gathered earlier stay in the
                // result but are left out of the returned notices.
                result.AddIssue(issue);
                if (issue.Severity == CheckSeverity.Block)
                    return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
            }
        }

        // Normalization runs only when no check blocked, and a non-success outcome from it is
        // returned unchanged.
        var normalizationOutcome = NormalizeActiveView(result, profile);
        if (normalizationOutcome.Result != Result.Succeeded)
            return normalizationOutcome;

        // Check warning messages come first, then normalization notices. For example, a cloud sync
        // warning is followed by 'Assigned an existing Galvoto view template.'
        return new HealthcheckRunOutcome(
            Result.Succeeded,
            result.Warnings.Select(issue => issue.Message).Concat(normalizationOutcome.Notices).ToArray());
    }

    private HealthcheckRunOutcome NormalizeActiveView(
        HealthcheckResult result,
        Galvoto.Revit.Commands.AutoTagPipelineProfile profile)
    {
        try
        {
            // Reads the live Revit context rather than the snapshots. Any exception here or below
            // is caught at the end and becomes a Block.
            var context = _contextAccessor.GetRequiredContext();
            var document = context.Document;
            var activeView = context.UiDocument?.ActiveView;
            // A missing document or active view skips normalization and still succeeds, with no
            // notices.
            if (document is null || activeView is null)
                return new HealthcheckRunOutcome(Result.Succeeded, Array.Empty<string>());

            var config = _configService.Current;
            // Without a loaded configuration, normalization receives an empty tag-category list.
            var tagCategories = config is null
                ? Array.Empty<BuiltInCategory>()
                : Galvoto.Revit.Adapters.Families.ConfiguredTagFamilyResolver.ResolveTagCategories(document, config);
            var report = _viewNormalizationService.Normalize(document, activeView, tagCategories);
            if (report.TargetKind == ViewNormalizationTargetKind.Blocked)
            {
                result.AddIssue(new HealthcheckIssue(
                    CheckSeverity.Block,
                    "Galvoto couldn't set up the view template for this view. " + report.TargetMessage,
                    "Remove the view template from this view or assign a different one, then run " + profile.DisplayName + " again."));
                return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
            }

            // All failed rules are joined into one message. For example, two failures give 'Rule
            // A: msg; Rule B: msg'.
            var failedRules = report.RuleResults
                .Where(rule => rule.Status == ViewNormalizationRuleStatus.Failed)
                .ToArray();
            if (failedRules.Length > 0)
            {
                result.AddIssue(new HealthcheckIssue(
                    CheckSeverity.Block,
                    "Galvoto couldn't prepare this view for " + profile.DisplayName + ". " +
                    string.Join("; ", failedRules.Select(rule => rule.DisplayName + ": " + rule.Message)),
                    "Check the view's Visibility/Graphics and view template settings, then run " +
                    profile.DisplayName + " again."));
                return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
            }

            // Only reusing or copying a Galvoto template produces a notice. Other target kinds
            // are silent.
            var notices = report.TargetKind switch
            {
                ViewNormalizationTargetKind.ReusedGalvotoTemplate =>
                    new[] { "Assigned an existing Galvoto view template." },
                ViewNormalizationTargetKind.DuplicatedGalvotoTemplate =>
                    new[] { "Copied and assigned a Galvoto view template." },
                _ => Array.Empty<string>()
            };
            return new HealthcheckRunOutcome(Result.Succeeded, notices);
        }
        catch (Exception ex)
        {
            result.AddIssue(new HealthcheckIssue(
                CheckSeverity.Block,
                "Galvoto couldn't prepare this view for " + profile.DisplayName + ". " + ex.Message,
                "Check the view's Visibility/Graphics and view template settings, then run " +
                profile.DisplayName + " again."));
            return new HealthcheckRunOutcome(ShowResult(result, profile.ToastHeading), Array.Empty<string>());
        }
    }

    /// <summary>
    /// The dialog appears only when the result holds a Block; otherwise Succeeded is returned and
    /// nothing is shown.
    /// </summary>
    private static Result ShowResult(HealthcheckResult result, string heading)
    {
        if (result.CanProceed)
            return Result.Succeeded;
        HealthcheckDialog.ShowBlocks(result, heading);
        return Result.Failed;
    }
}
