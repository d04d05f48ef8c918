/*
 * Brings a Revit view, or the primary view behind a dependent view, into line with a fixed set of
 * category rules, and reports one result per rule. Normalize resolves the target view and builds
 * tag rules from the requested categories. It then checks any foreign template already assigned,
 * without writing, and asks the ownership policy for a plan. Depending on the plan it returns a
 * Blocked report, returns a read-only report, or edits a template inside one transaction group.
 * Every path that returns a report, and is not Blocked, ends by checking that the required tag
 * categories are not hidden on the active view itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ViewNormalization;

/// <summary>
/// Normalises a Revit view to Galvoto's defaults: a dedicated view template
/// owning the visibility/graphics normal intensity, plus a set of category-visibility rules.
/// </summary>
/// <remarks>
/// Every rule follows a check-then-act contract (see <see cref="CategoryVisibilityRule"/>).
/// Normalisation runs inside a single <see cref="TransactionGroup"/>: any failure rolls the
/// whole operation back so the view is never left half-normalised.
/// </remarks>
public sealed class ViewNormalizationService
{
    /// <summary>
    /// Shared by all instances and evaluated by EvaluateAllRules after the instance rules and
    /// before the tag rules, so it always sits at the same place in every result list.
    /// </summary>
    private static readonly CategoryHalftoneRule LinesAtNormalIntensity = new(
        "lines.normal-intensity",
        "Lines normal intensity",
        BuiltInCategory.OST_Lines);

    /// <summary>
    /// Decides which template may be edited or duplicated; Normalize calls it for a plan, and the
    /// two Normalize helpers call it again inside a transaction to get the editable view.
    /// </summary>
    private readonly ViewTemplateOwnershipPolicy _ownershipPolicy;
    /// <summary>
    /// Fixed per instance and independent of the document; the tag rules, by contrast, are rebuilt
    /// on every Normalize call from the requested categories.
    /// </summary>
    private readonly IReadOnlyList<CategoryVisibilityRule> _visibilityRules;

    public ViewNormalizationService(ViewTemplateOwnershipPolicy ownershipPolicy)
    {
        _ownershipPolicy = ownershipPolicy;
        // Holds a single rule that hides the Center line subcategory of duct curves; rules added
        // here are both checked and applied by EvaluateAllRules.
        _visibilityRules =
        [
            new("duct.center_line.hidden", "Ducts > Center line hidden", BuiltInCategory.OST_DuctCurves, "Center line", hidden: true)
        ];
    }

    public ViewNormalizationReport Normalize(
        Document document,
        View activeView,
        IReadOnlyCollection<BuiltInCategory>? requiredTagCategories)
    {
        // A null list behaves like an empty one: no tag rules are built and
        // CheckEffectiveTagVisibility appends nothing.
        requiredTagCategories ??= Array.Empty<BuiltInCategory>();

        // For a dependent view this returns its primary view, and primaryViewId stays valid so the
        // messages can explain the switch; otherwise the active view itself is the target.
        var normalizationView = ResolveNormalizationView(document, activeView, out var primaryViewId);
        var tagVisibilityRules = BuildTagVisibilityRules(document, requiredTagCategories);

        // Read-only first pass: surface rules the view's existing assigned template already
        // controls BEFORE any ownership decision, so the user sees them even when the target
        // view carries a non-galvoto template we refuse to modify.
        var observedTemplateRules = CheckAssignedTemplate(document, normalizationView, tagVisibilityRules);

        // The policy sees the observed rules from the foreign template, so its decision can depend
        // on how many rules that template already satisfies.
        var targetPlan = _ownershipPolicy.CreateTargetPlan(document, normalizationView, observedTemplateRules);
        if (targetPlan.Kind == ViewNormalizationTargetKind.Blocked)
        {
            // Returned before any transaction is opened, so a blocked plan never touches the
            // document.
            return new ViewNormalizationReport(
                targetPlan.Kind,
                DescribeTargetMessage(targetPlan.Message!, activeView, normalizationView, primaryViewId),
                new[]
                {
                    new ViewNormalizationRuleResult("view.template.ownership", "View template ownership", ViewNormalizationRuleStatus.BlockedByTemplate, targetPlan.Message)
                });
        }

        // The assigned galvoto template already satisfies every rule — nothing to write.
        // Still inspect the view itself: Visibility/Graphics overrides live on the view, outside
        // ViewTemplateId, so a template can be fully compliant while the user's active view hides
        // category X.
        if (targetPlan.Kind == ViewNormalizationTargetKind.ExistingTemplateAlreadyCorrect)
        {
            // No transaction is opened on this path; the report carries the observed rules, which
            // are empty when the assigned template is a galvoto one.
            var unchangedReport = new ViewNormalizationReport(
                targetPlan.Kind,
                DescribeTargetMessage(targetPlan.Message!, activeView, normalizationView, primaryViewId),
                observedTemplateRules);

            return CheckEffectiveTagVisibility(unchangedReport, document, activeView, requiredTagCategories);
        }

        // Groups the one or two inner transactions started by the helpers so they can be undone
        // together, or merged into one undo step by Assimilate.
        using var group = new TransactionGroup(document, "Galvoto: Normalize View");
        if (group.Start() != TransactionStatus.Started)
        {
            throw new InvalidOperationException("Galvoto could not start view normalization.");
        }

        try
        {
            // Duplicated and newly created templates need a separate assignment transaction before
            // editing, while every other plan kind edits the resolved target in a single
            // transaction.
            var report = targetPlan.Kind is ViewNormalizationTargetKind.DuplicatedExistingTemplate or ViewNormalizationTargetKind.CreatedGalvotoTemplate
                ? NormalizeDuplicatedTemplate(document, activeView, normalizationView, targetPlan, tagVisibilityRules)
                : NormalizeExistingEditableTarget(document, activeView, normalizationView, targetPlan, tagVisibilityRules);

            // A Blocked result from the helper has nothing to verify, and it is rolled back below
            // anyway.
            if (report.TargetKind != ViewNormalizationTargetKind.Blocked)
            {
                // Template rules are applied; now verify the ACTIVE VIEW shows the tags.
                // Surfaces this instead of reporting a false green.
                report = CheckEffectiveTagVisibility(report, document, activeView, requiredTagCategories);
            }

            // A Failed status from any rule, including the tag check appended just above, undoes
            // every inner transaction, so a category hidden on the active view also discards the
            // template edits.
            if (report.TargetKind == ViewNormalizationTargetKind.Blocked
                || report.RuleResults.Any(rule => rule.Status == ViewNormalizationRuleStatus.Failed))
            {
                if (group.RollBack() != TransactionStatus.RolledBack)
                {
                    throw new InvalidOperationException("Galvoto could not roll back failed view normalization.");
                }
                // The report is still returned after rollback, so callers see which rule caused
                // it.
                return report;
            }

            if (group.Assimilate() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Galvoto could not commit view normalization.");
            }
            return report;
        }
        catch
        {
            // Only roll back a group that is still open; if the group was already rolled back or
            // merged, the original exception is rethrown as is.
            if (group.GetStatus() == TransactionStatus.Started)
            {
                group.RollBack();
            }
            throw;
        }
    }

    /// <summary>
    /// Checks the Visibility/Graphics overrides on the active view for every required tag
    /// category. When any of them is still hidden, a <c>Failed</c> result naming those
    /// categories is appended to the report; otherwise the report is returned unchanged.
    /// </summary>
    private static ViewNormalizationReport CheckEffectiveTagVisibility(
        ViewNormalizationReport report,
        Document document,
        View activeView,
        IReadOnlyCollection<BuiltInCategory> requiredTagCategories)
    {
        // Holds category display names, as Revit reports them, for the failure message.
        var notVisibleLabels = new List<string>();

        // Distinct prevents a category requested twice from being named twice in the message.
        foreach (var builtInCategory in requiredTagCategories.Distinct())
        {
            var category = Category.GetCategory(document, builtInCategory);
            // Categories absent from this document cannot be hidden and are skipped without a
            // result.
            if (category is null)
            {
                continue;
            }

            // All three conditions must hold: a category outside visibility control, or one the
            // view cannot hide, is treated as visible.
            if (category.AllowsVisibilityControl(activeView)
                && activeView.CanCategoryBeHidden(category.Id)
                && activeView.GetCategoryHidden(category.Id))
            {
                notVisibleLabels.Add(category.Name);
            }
        }

        if (notVisibleLabels.Count == 0)
        {
            return report;
        }

        // The record copy keeps the target kind and message and adds exactly one Failed result,
        // which makes Normalize roll back when it runs inside the group.
        return report with
        {
            RuleResults = report.RuleResults.Append(
                new ViewNormalizationRuleResult(
                    "tags.effective.visible",
                    "Tag category visibility",
                    ViewNormalizationRuleStatus.Failed,
                    $"The active view still hides {string.Join(", ", notVisibleLabels)}. " +
                    "Show them in Visibility/Graphics or correct the assigned view template.")).ToArray()
        };
    }

    /// <summary>
    /// Resolves the editable target and applies every rule within one transaction, so assignment
    /// and rule edits commit or roll back together.
    /// </summary>
    private ViewNormalizationReport NormalizeExistingEditableTarget(
        Document document,
        View activeView,
        View normalizationView,
        ViewNormalizationTargetPlan targetPlan,
        IReadOnlyList<CategoryVisibilityRule> tagVisibilityRules)
    {
        // Built before the transaction so the message does not depend on anything the policy
        // changes; GetPrimaryViewId gives the same id Normalize resolved earlier.
        var message = DescribeTargetMessage(
            targetPlan.Message!,
            activeView,
            normalizationView,
            activeView.GetPrimaryViewId());

        using var editTransaction = new Transaction(document, "Galvoto: Normalize View");
        editTransaction.Start();

        try
        {
            var target = _ownershipPolicy.ResolveEditableTarget(document, normalizationView, targetPlan);
            // Rolling back here undoes whatever the policy did before it decided to block;
            // Normalize then rolls back the enclosing group as well.
            if (target.Kind == ViewNormalizationTargetKind.Blocked)
            {
                editTransaction.RollBack();
                return new ViewNormalizationReport(
                    target.Kind,
                    message,
                    new[]
                    {
                        new ViewNormalizationRuleResult("view.template.ownership", "View template ownership", ViewNormalizationRuleStatus.BlockedByTemplate, target.Message)
                    });
            }

            // EditableView is expected to be set whenever the kind is not Blocked; applyChange
            // true makes each rule write its change.
            var results = EvaluateAllRules(document, target.EditableView!, tagVisibilityRules, applyChange: true);

            if (editTransaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Galvoto could not commit the view changes.");
            }

            return new ViewNormalizationReport(target.Kind, message, results);
        }
        catch
        {
            if (editTransaction.GetStatus() == TransactionStatus.Started)
            {
                editTransaction.RollBack();
            }
            throw;
        }
    }

    /// <summary>
    /// Uses two transactions: the first lets the policy duplicate or create the template and assign
    /// it, and the second edits that template only after the assignment is committed and confirmed.
    /// </summary>
    private ViewNormalizationReport NormalizeDuplicatedTemplate(
        Document document,
        View activeView,
        View normalizationView,
        ViewNormalizationTargetPlan targetPlan,
        IReadOnlyList<CategoryVisibilityRule> tagVisibilityRules)
    {
        // Only the id leaves the first transaction; the element itself is fetched again from the
        // document after commit.
        ElementId editableViewId;
        string usageMessage;

        using (var usageTransaction = new Transaction(document, "Galvoto: Assign View Template"))
        {
            usageTransaction.Start();

            try
            {
                var target = _ownershipPolicy.ResolveEditableTarget(document, normalizationView, targetPlan);
                if (target.Kind == ViewNormalizationTargetKind.Blocked)
                {
                    usageTransaction.RollBack();
                    // Unlike the other paths, this message is not passed through
                    // DescribeTargetMessage, so it carries no note about a dependent view.
                    return new ViewNormalizationReport(target.Kind, target.Message!, new[]
                    {
                        new ViewNormalizationRuleResult("view.template.ownership", "View template ownership", ViewNormalizationRuleStatus.BlockedByTemplate, target.Message)
                    });
                }

                editableViewId = target.EditableView!.Id;
                usageMessage = DescribeTargetMessage(
                    target.Message!,
                    activeView,
                    normalizationView,
                    activeView.GetPrimaryViewId());

                if (usageTransaction.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Galvoto could not assign the view template.");
                }
            }
            catch
            {
                if (usageTransaction.GetStatus() == TransactionStatus.Started)
                {
                    usageTransaction.RollBack();
                }
                throw;
            }
        }

        // Reload the target view from the document after the first transaction commits,
        // then verify the template assignment actually persisted before editing the template.
        // Fail closed if the assignment did not persist.
        if (document.GetElement(normalizationView.Id) is not View freshView)
        {
            throw new InvalidOperationException(
                $"NormalizeDuplicatedTemplate: target view '{normalizationView.Id.GetIdValue()}' could not be reloaded after template assignment.");
        }

        // The editable view must be the template now assigned to the target view; any other id
        // means editing it would not affect the view being normalized.
        if (freshView.ViewTemplateId != editableViewId)
        {
            throw new InvalidOperationException(
                $"NormalizeDuplicatedTemplate: assigned template '{editableViewId.GetIdValue()}' did not persist after commit. " +
                $"Target view '{freshView.Name}' now references template '{freshView.ViewTemplateId.GetIdValue()}'.");
        }

        // These checks throw outside any transaction, so Normalize's catch rolls back the group,
        // which also undoes the committed assignment.
        if (document.GetElement(editableViewId) is not View editableView)
        {
            throw new InvalidOperationException(
                $"NormalizeDuplicatedTemplate: duplicated template '{editableViewId.GetIdValue()}' could not be reloaded after assignment.");
        }

        using var editTransaction = new Transaction(document, "Galvoto: Normalize Duplicated Template");
        editTransaction.Start();

        try
        {
            var results = EvaluateAllRules(document, editableView, tagVisibilityRules, applyChange: true);

            if (editTransaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Galvoto could not commit the template changes.");
            }

            // Reports the plan's kind, not the resolved target's kind, because this path only
            // continues when the resolved target was not Blocked.
            return new ViewNormalizationReport(targetPlan.Kind, usageMessage, results);
        }
        catch
        {
            if (editTransaction.GetStatus() == TransactionStatus.Started)
            {
                editTransaction.RollBack();
            }
            throw;
        }
    }

    /// <summary>
    /// Receives the normalization view, not always the user's active view. Returns results only for
    /// a foreign template, evaluated read-only, so it is safe to call before any transaction
    /// exists.
    /// </summary>
    private IReadOnlyList<ViewNormalizationRuleResult> CheckAssignedTemplate(
        Document document,
        View activeView,
        IReadOnlyList<CategoryVisibilityRule> tagVisibilityRules)
    {
        if (activeView.ViewTemplateId == ElementId.InvalidElementId)
        {
            return Array.Empty<ViewNormalizationRuleResult>();
        }

        // A missing template element or a galvoto template yields no observed rules. Only foreign
        // templates are inspected here.
        if (document.GetElement(activeView.ViewTemplateId) is not View template || IsGalvotoTemplate(template))
        {
            return Array.Empty<ViewNormalizationRuleResult>();
        }

        var results = EvaluateAllRules(document, template, tagVisibilityRules, applyChange: false);
        // Tag rules the template would change but that the view already shows are downgraded, so
        // the policy is not told about differences the user cannot see.
        return ApplyEffectiveTagVisibility(document, activeView, tagVisibilityRules, results);
    }

    /// <summary>
    /// Overrides a <see cref="ViewNormalizationRuleStatus.Changed"/> result to
    /// <see cref="ViewNormalizationRuleStatus.AlreadyCorrect"/> when the target view already
    /// satisfies the category's visibility regardless of the assigned template.
    /// </summary>
    private static IReadOnlyList<ViewNormalizationRuleResult> ApplyEffectiveTagVisibility(
        Document document,
        View view,
        IReadOnlyList<CategoryVisibilityRule> tagVisibilityRules,
        IReadOnlyList<ViewNormalizationRuleResult> results)
    {
        // With no tag rules there is nothing to downgrade, and the list is returned as the same
        // instance.
        if (tagVisibilityRules.Count == 0)
        {
            return results;
        }

        // Keyed by rule id, so only tag rule results can match; duct and lines results pass
        // through untouched.
        var effectiveVisibleByRuleId = new Dictionary<string, bool>();
        foreach (var rule in tagVisibilityRules)
        {
            var category = Category.GetCategory(document, rule.ParentCategory);
            if (category is null)
            {
                continue;
            }

            if (category.AllowsVisibilityControl(view) && view.CanCategoryBeHidden(category.Id))
            {
                // Example: if the template check for tags.visible.OST_DuctTags returned Changed
                // but the view shows that category, the entry is true and the result becomes
                // AlreadyCorrect.
                effectiveVisibleByRuleId[rule.Id] = !view.GetCategoryHidden(category.Id);
            }
        }

        // No category could be checked on the view, so the results stay as they were.
        if (effectiveVisibleByRuleId.Count == 0)
        {
            return results;
        }

        var overridden = new List<ViewNormalizationRuleResult>(results.Count);
        foreach (var result in results)
        {
            if (result.Status == ViewNormalizationRuleStatus.Changed
                && effectiveVisibleByRuleId.TryGetValue(result.RuleId, out var visibleOnView)
                && visibleOnView)
            {
                overridden.Add(new ViewNormalizationRuleResult(
                    result.RuleId,
                    result.DisplayName,
                    ViewNormalizationRuleStatus.AlreadyCorrect,
                    $"Category '{result.DisplayName}' is already visible in the active view; the template does not control it."));
                continue;
            }

            overridden.Add(result);
        }

        return overridden;
    }

    /// <summary>
    /// Order is fixed: instance rules, then the lines rule, then tag rules; the capacity counts the
    /// one lines rule in the middle.
    /// </summary>
    private List<ViewNormalizationRuleResult> EvaluateAllRules(
        Document document,
        View view,
        IReadOnlyList<CategoryVisibilityRule> tagVisibilityRules,
        bool applyChange)
    {
        var results = new List<ViewNormalizationRuleResult>(_visibilityRules.Count + 1 + tagVisibilityRules.Count);

        foreach (var rule in _visibilityRules)
        {
            // Check is used for read-only evaluation and Apply for writes; Apply is only called
            // from inside a started transaction.
            results.Add(applyChange ? rule.Apply(document, view) : rule.Check(document, view));
        }

        results.Add(applyChange
            ? LinesAtNormalIntensity.Apply(document, view)
            : LinesAtNormalIntensity.Check(document, view));

        foreach (var rule in tagVisibilityRules)
        {
            results.Add(applyChange ? rule.Apply(document, view) : rule.Check(document, view));
        }

        return results;
    }

    /// <summary>
    /// Ids are built from the enum name, for example tags.visible.OST_DuctTags, which are the same
    /// ids ApplyEffectiveTagVisibility matches against.
    /// </summary>
    private static List<CategoryVisibilityRule> BuildTagVisibilityRules(
        Document document,
        IReadOnlyCollection<BuiltInCategory> requiredTagCategories)
    {
        var rules = new List<CategoryVisibilityRule>(requiredTagCategories.Count);
        // Distinct keeps one rule per category, so each rule id appears only once in the results.
        foreach (var builtInCategory in requiredTagCategories.Distinct())
        {
            var category = Category.GetCategory(document, builtInCategory);
            rules.Add(new CategoryVisibilityRule(
                $"tags.visible.{builtInCategory}",
                category?.Name ?? builtInCategory.ToString(),
                builtInCategory));
        }
        return rules;
    }

    private static bool IsGalvotoTemplate(View template)
    {
        // The view must be a template, and the prefix match ignores case, so "Galvoto_Plan"
        // counts.
        return template.IsTemplate
            && template.Name.StartsWith("galvoto_", StringComparison.OrdinalIgnoreCase);
    }

    private static View ResolveNormalizationView(Document document, View activeView, out ElementId primaryViewId)
    {
        // InvalidElementId means the view is not dependent and is normalized directly.
        primaryViewId = activeView.GetPrimaryViewId();
        if (primaryViewId == ElementId.InvalidElementId)
        {
            return activeView;
        }

        // A primary id that does not load as a View is treated as an error instead of silently
        // falling back to the dependent view.
        return document.GetElement(primaryViewId) as View
            ?? throw new InvalidOperationException(
                $"ViewNormalization: primary view '{primaryViewId.GetIdValue()}' could not be loaded for dependent view '{activeView.Name}'.");
    }

    private static string DescribeTargetMessage(string baseMessage, View activeView, View normalizationView, ElementId primaryViewId)
    {
        // Only a dependent active view whose target differs gets the extra sentence; for example,
        // base message "Assigned template." becomes that text plus a note naming both views.
        if (primaryViewId == ElementId.InvalidElementId || activeView.Id == normalizationView.Id)
        {
            return baseMessage;
        }

        return $"{baseMessage} Active view '{activeView.Name}' is dependent, so Galvoto normalized primary view '{normalizationView.Name}' instead.";
    }
}
