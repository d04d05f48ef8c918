/*
 * Decides which view Galvoto should edit when normalizing the active view, then carries that
 * decision out. CreateTargetPlan only reads the document and returns a plan: edit the active view
 * when no template is assigned, block when the template id does not resolve, edit a template
 * already named with the Galvoto prefix, leave a template whose rule results are all correct,
 * reuse an existing Galvoto copy, or plan a new copy under a free name. ResolveEditableTarget
 * takes that plan and changes the model by assigning a reused template or duplicating the source
 * template and assigning the copy to the active view. Because it sets ViewTemplateId and creates
 * elements, it needs an open Revit transaction, while the plan step does not.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Data;
using System.Runtime;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Versioning;
using global::Autodesk.Revit.DB;
using System.Text.Json;
using System.Xaml;
using System.Windows;
using AdWindows = global::Autodesk.Windows;
namespace Galvoto.Revit.ViewNormalization;

public sealed class ViewTemplateOwnershipPolicy
{
    /// <summary>
    /// The prefix is compared case-insensitively in every check below.
    /// </summary>
    private const string GalvotoTemplatePrefix = "galvoto_";

    /// <summary>
    /// The checks run in a fixed order: a Galvoto-owned template is edited even if its rules are
    /// already correct, and the already-correct check comes before reuse so a satisfying template
    /// is never swapped for a copy.
    /// </summary>
    public ViewNormalizationTargetPlan CreateTargetPlan(
        Document document,
        View activeView,
        IReadOnlyList<ViewNormalizationRuleResult> existingTemplateRuleResults)
    {
        if (activeView.ViewTemplateId == ElementId.InvalidElementId)
        {
            return new ViewNormalizationTargetPlan(
                ViewNormalizationTargetKind.ActiveView,
                activeView,
                null,
                null,
                "No view template is assigned; Galvoto will edit the active view.");
        }

        // The id is set but no View comes back, so the plan is Blocked and carries no view at all.
        if (document.GetElement(activeView.ViewTemplateId) is not View template)
        {
            return new ViewNormalizationTargetPlan(
                ViewNormalizationTargetKind.Blocked,
                null,
                null,
                null,
                $"View template id '{activeView.ViewTemplateId.GetIdValue()}' was not found.");
        }

        if (IsGalvotoTemplate(template))
        {
            return new ViewNormalizationTargetPlan(
                ViewNormalizationTargetKind.GalvotoTemplate,
                template,
                null,
                null,
                $"Galvoto-owned template '{template.Name}' is assigned; Galvoto will edit the template.");
        }

        // An empty result list does not count as correct, so a template with no rule results falls
        // through to reuse or duplication.
        if (AllRulesAlreadyCorrect(existingTemplateRuleResults))
        {
            return new ViewNormalizationTargetPlan(
                ViewNormalizationTargetKind.ExistingTemplateAlreadyCorrect,
                template,
                null,
                null,
                $"Template '{template.Name}' already satisfies Galvoto view normalization.");
        }

        // A true result guarantees reusableTemplate is non-null, which is why the null-forgiving
        // operator is used in the message.
        if (TryFindReusableGalvotoTemplate(document, template.Name, out View? reusableTemplate))
        {
            return new ViewNormalizationTargetPlan(
                ViewNormalizationTargetKind.ReusedGalvotoTemplate,
                reusableTemplate,
                null,
                null,
                $"Existing Galvoto-owned template '{reusableTemplate!.Name}' will be assigned to '{activeView.Name}' and updated if needed.");
        }

        // The reuse lookup above found no template named exactly "galvoto_" plus the source name,
        // so that bare name is what comes back here.
        var duplicateName = CreateGalvotoTemplateName(document, template.Name);
        // The plan holds only the source id and the chosen name; the copy itself is made later in
        // ResolveEditableTarget.
        return new ViewNormalizationTargetPlan(
            ViewNormalizationTargetKind.DuplicatedGalvotoTemplate,
            null,
            template.Id,
            duplicateName,
            $"Template '{template.Name}' will be copied to '{duplicateName}' and assigned to '{activeView.Name}'.");
    }

    public ViewNormalizationTarget ResolveEditableTarget(
        Document document,
        View activeView,
        ViewNormalizationTargetPlan plan)
    {
        // Blocked still returns the active view as the target, so callers must check Kind before
        // editing it.
        if (plan.Kind == ViewNormalizationTargetKind.Blocked)
        {
            return new ViewNormalizationTarget(
                ViewNormalizationTargetKind.Blocked,
                activeView,
                plan.Message);
        }

        // The active view is switched to the reused template before that template is returned for
        // editing.
        if (plan.Kind == ViewNormalizationTargetKind.ReusedGalvotoTemplate && plan.ExistingEditableView is not null)
        {
            activeView.ViewTemplateId = plan.ExistingEditableView.Id;
            return new ViewNormalizationTarget(
                ViewNormalizationTargetKind.ReusedGalvotoTemplate,
                plan.ExistingEditableView,
                $"Existing Galvoto-owned template '{plan.ExistingEditableView.Name}' was assigned to '{activeView.Name}'.");
        }

        // This covers the active-view, Galvoto-template and already-correct plans: the view is
        // passed through unchanged with the plan's kind and message.
        if (plan.ExistingEditableView is not null)
        {
            return new ViewNormalizationTarget(plan.Kind, plan.ExistingEditableView, plan.Message);
        }

        // The source is looked up again by id; if it no longer resolves to a View, or the plan
        // lacks a duplicate kind, id or name, the result is Blocked instead of an exception.
        if (plan.Kind != ViewNormalizationTargetKind.DuplicatedGalvotoTemplate ||
            plan.SourceTemplateId is null ||
            string.IsNullOrWhiteSpace(plan.DuplicateName) ||
            document.GetElement(plan.SourceTemplateId) is not View sourceTemplate)
        {
            return new ViewNormalizationTarget(
                ViewNormalizationTargetKind.Blocked,
                activeView,
                "Galvoto could not resolve the editable view template target.");
        }

        var duplicate = DuplicateTemplate(document, activeView, sourceTemplate, plan.DuplicateName);
        activeView.ViewTemplateId = duplicate.Id;
        return new ViewNormalizationTarget(
            ViewNormalizationTargetKind.DuplicatedGalvotoTemplate,
            duplicate,
            $"Template '{sourceTemplate.Name}' was copied to '{duplicate.Name}' and assigned to '{activeView.Name}'.");
    }

    private static bool IsGalvotoTemplate(View template)
    {
        // Matching needs both a template and the prefix in any case, so "Galvoto_Plan" counts and
        // a plain view with that name does not.
        return template.IsTemplate && template.Name.StartsWith(GalvotoTemplatePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: results [AlreadyCorrect, AlreadyCorrect] give true, while an empty list or
    /// [AlreadyCorrect, any other status] give false.
    /// </summary>
    private static bool AllRulesAlreadyCorrect(IReadOnlyList<ViewNormalizationRuleResult> ruleResults)
    {
        return ruleResults.Count > 0 && ruleResults.All(result => result.Status == ViewNormalizationRuleStatus.AlreadyCorrect);
    }

    /// <summary>
    /// Three ways to obtain a new view are tried in order, each only if the previous one left the
    /// id invalid: a template created from the active view, a view-API duplicate of the source
    /// template, then a generic element copy of the source template. Whichever succeeds, the result
    /// is renamed and gets the source template's link visibility and parameter control.
    /// </summary>
    private static View DuplicateTemplate(
        Document document,
        View sourceView,
        View sourceTemplate,
        string duplicateName)
    {
        var duplicateId = ElementId.InvalidElementId;
        // This first attempt seeds the copy from the active view itself, not from the source
        // template.
        if (sourceView.IsViewValidForTemplateCreation())
        {
            try
            {
                duplicateId = sourceView.CreateViewTemplate().Id;
            }
            catch
            {
                // Some views are template-eligible in metadata but still not suitable to use as a seed.
            }
        }

        if (duplicateId == ElementId.InvalidElementId &&
            sourceTemplate.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
        {
            try
            {
                duplicateId = sourceTemplate.Duplicate(ViewDuplicateOption.Duplicate);
            }
            catch
            {
                // Hosted views can reject view API duplicate while still allowing generic element copy.
            }
        }

        // CopyElement at a zero offset is the last resort; an empty result maps to the invalid id.
        if (duplicateId == ElementId.InvalidElementId)
        {
            duplicateId = ElementTransformUtils.CopyElement(
                    document,
                    sourceTemplate.Id,
                    XYZ.Zero)
                .FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        // Reaching here without a View means every attempt failed, so the whole resolve step
        // throws.
        if (duplicateId == ElementId.InvalidElementId || document.GetElement(duplicateId) is not View duplicate)
        {
            throw new InvalidOperationException($"Duplicated template '{duplicateName}' could not be found.");
        }

        // The name was chosen during planning; it is set before the visibility and parameter
        // copies run.
        duplicate.Name = duplicateName;
        CopyLinkState(document, sourceTemplate, duplicate);
        TryCopyTemplateParameterControl(sourceTemplate, duplicate);
        return duplicate;
    }

    /// <summary>
    /// Any failure is swallowed, leaving the copy with whatever parameter control it already had.
    /// </summary>
    private static void TryCopyTemplateParameterControl(View sourceTemplate, View targetTemplate)
    {
        try
        {
            targetTemplate.SetNonControlledTemplateParameterIds(sourceTemplate.GetNonControlledTemplateParameterIds());
        }
        catch
        {
        }
    }

    /// <summary>
    /// For each Revit link type in the document, the hide state on the target is made to match the
    /// source; links already in the same state are left untouched.
    /// </summary>
    private static void CopyLinkState(Document document, View sourceTemplate, View targetTemplate)
    {
        // Ids are materialized into a list before the loop, which hides or unhides elements while
        // iterating.
        foreach (var linkTypeId in new FilteredElementCollector(document)
                     .OfCategory(BuiltInCategory.OST_RvtLinks)
                     .OfClass(typeof(RevitLinkType))
                     .ToElementIds()
                     .ToList())
        {
            try
            {
                // Ids that no longer resolve to a valid element are skipped.
                if (!Galvoto.Revit.Runtime.RevitApiObjectGuard.TryGetValidElement(document, linkTypeId, out var element))
                {
                    continue;
                }

                var sourceHidden = element!.IsHidden(sourceTemplate);
                var targetHidden = element.IsHidden(targetTemplate);
                if (sourceHidden == targetHidden)
                {
                    continue;
                }

                if (sourceHidden)
                {
                    targetTemplate.HideElements([linkTypeId]);
                }
                else
                {
                    targetTemplate.UnhideElements([linkTypeId]);
                }
            }
            catch
            {
                // Link visibility copy is best-effort because not all Revit object types expose template visibility.
            }
        }
    }

    /// <summary>
    /// Returns true only when a template passes both the name-pattern filter and the ownership
    /// filter below.
    /// </summary>
    private static bool TryFindReusableGalvotoTemplate(Document document, string sourceTemplateName, out View? reusableTemplate)
    {
        var baseName = GalvotoTemplatePrefix + sourceTemplateName;
        // Among matches, the shortest name wins, then case-insensitive order. For example
        // "galvoto_Plan" is picked before "galvoto_Plan_2", and "galvoto_Plan_2" before
        // "galvoto_Plan_10".
        var templates = new FilteredElementCollector(document)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(view => view.IsTemplate)
            .ToList();
        // Example: with templates "Plan_2" and "galvoto_Plan_2", a search for source "Plan"
        // rejects "galvoto_Plan_2" because stripping the prefix gives "Plan_2", an existing
        // template name.
        var templateNames = templates.Select(view => view.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A numbered name that is the copy name of another existing source template belongs to that template.
        reusableTemplate = templates
            .Where(view => IsReusableGalvotoTemplateName(view.Name, baseName))
            .Where(view => view.Name.Equals(baseName, StringComparison.OrdinalIgnoreCase) ||
                !templateNames.Contains(view.Name[GalvotoTemplatePrefix.Length..]))
            .OrderBy(view => view.Name.Length)
            .ThenBy(view => view.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        return reusableTemplate is not null;
    }

    private static bool IsReusableGalvotoTemplateName(string templateName, string baseName)
    {
        // The bare prefixed name matches in any letter case.
        if (templateName.Equals(baseName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A suffix counts when int.TryParse accepts it, so "galvoto_Plan_3" matches and
        // "galvoto_Plan_copy" does not.
        return templateName.StartsWith(baseName + "_", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(templateName[(baseName.Length + 1)..], out _);
    }

    /// <summary>
    /// Returns the bare prefixed name when it is free, otherwise the first free numbered form; e.g.
    /// with "galvoto_Plan" and "galvoto_Plan_2" taken, "Plan" yields "galvoto_Plan_3".
    /// </summary>
    private static string CreateGalvotoTemplateName(Document document, string sourceTemplateName)
    {
        var baseName = GalvotoTemplatePrefix + sourceTemplateName;
        // Only template names are checked, case-insensitively, so a non-template view with the
        // same name does not block a candidate.
        var existingNames = new FilteredElementCollector(document)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(view => view.IsTemplate)
            .Select(view => view.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existingNames.Contains(baseName))
        {
            return baseName;
        }

        // Numbering starts at 2 because the bare name counts as the first copy, and stops after
        // suffix 999.
        for (var suffix = 2; suffix < 1000; suffix++)
        {
            var candidate = $"{baseName}_{suffix}";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
        }

        // Reached only when the bare name and every suffix from 2 to 999 are taken.
        throw new InvalidOperationException($"Could not create a unique Galvoto template name from '{sourceTemplateName}'.");
    }
}
