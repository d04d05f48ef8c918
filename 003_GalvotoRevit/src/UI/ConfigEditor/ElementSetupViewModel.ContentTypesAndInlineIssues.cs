/*
 * Builds the content-type rows for each family, attaches validation issues inline to families and
 * content rows, and writes tag-binding edits back into the draft configuration. Issue matching
 * first narrows the current report to the selected group and instance by exact name. It then
 * matches by selector id. For content rows it also matches by content type, or by the ids of
 * physical tag bindings whose covered content types include that row's name. Edits rebuild the
 * config with `with` expressions through UpdateSelectorInInstance and hand the result to
 * CommitDraftEdit. Toggle and tag-type edits first mark the row as pending, then run the commit in
 * a Background-priority dispatcher callback whose finally block clears that pending state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.UI.ConfigEditor.Validation;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
///     Main ViewModel for the Element Setup page.
///     Manages group/instance selection, element family + content mapping, and record CRUD.
/// </summary>
public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Collects the tag family/type pairs that active bindings of the selected instance reference
    /// but the project lacks, so they can still be offered as choices marked missing. With no
    /// selected instance mapping the list is empty. For example, bindings ("A","T2"), ("A","T1")
    /// and ("A","T1") yield two options, ("A","T1") then ("A","T2"), because duplicates are dropped
    /// and the result is sorted ordinally by family and then by type.
    /// </summary>
    private IReadOnlyList<TagTypeOptionViewModel> EnumerateMissingSavedTagTypes(
        IReadOnlyList<ProjectTagType> projectTagTypes)
    {
        var group = GetSelectedInstanceMapping();
        if (group == null) return [];
        // Tuple equality compares the two strings with default string equality, so the lookup is
        // exact and case-sensitive.
        var projectTagFamilyTypes = projectTagTypes
            .Select(type => (type.FamilyName, type.TypeName))
            .ToHashSet();
        return group.ElementFamilySelectors
            .SelectMany(EnumerateEditableContentBindings)
            .Where(binding => binding.IsActive && IsMissingTagFamilyType(binding, projectTagFamilyTypes))
            .Select(binding => new TagTypeOptionViewModel(
                binding.TagFamilyName, binding.TagFamilyTypeName, isMissing: true))
            .DistinctBy(option => (option.TagFamilyName, option.TagTypeName))
            .OrderBy(option => option.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(option => option.TagTypeName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A pair with a blank family or type name never counts as missing here. Only a fully named
    /// pair that is absent from the project set does.
    /// </summary>
    private static bool IsMissingTagFamilyType(
        EditorContentBinding binding, ISet<(string FamilyName, string TypeName)> projectTagFamilyTypes)
    {
        return !string.IsNullOrWhiteSpace(binding.TagFamilyName) &&
               !string.IsNullOrWhiteSpace(binding.TagFamilyTypeName) &&
               !projectTagFamilyTypes.Contains((binding.TagFamilyName, binding.TagFamilyTypeName));
    }

    /// <summary>
    /// Yields one row per content type the catalog supports for the selected group, instance and
    /// the family's pipe flow, in ascending enum value order. With no selected instance, no runtime
    /// group, or an invalid instance, no rows are built at all, even if the selector has bindings.
    /// </summary>
    private IReadOnlyList<ContentTypeViewModel> BuildContentTypes(FamilyViewModel family)
    {
        var contentTypeNames = new List<string>();
        var group = GetSelectedRuntimeGroup();
        var instanceName = GetSelectedConfigInstanceName();
        if (SelectedInstance != null &&
            group != null &&
            SoftwareCatalog.IsValidInstance(group.Value, instanceName))
        {
            var supportedContentTypes = SoftwareCatalog.GetSupportedContentTypes(
                    group.Value,
                    instanceName,
                    PipeFlowValue.Parse(family.Selector.PipeFlow))
                .OrderBy(contentType => (int)contentType);
            contentTypeNames.AddRange(supportedContentTypes.Select(contentType => contentType.ToString()));
        }

        // Maps each content-type name to its position in catalog order, which each row receives as
        // its index.
        var orderedIndexByName = contentTypeNames
            .Select((name, index) => (Name: name, Index: index))
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.Ordinal);

        // When several editable bindings share a ContentType, only the first one backs the row and
        // the others are ignored here.
        var editableBindings = EnumerateEditableContentBindings(family.Selector)
            .GroupBy(binding => binding.ContentType, StringComparer.Ordinal)
            .ToDictionary(grouping => grouping.Key, grouping => grouping.First(), StringComparer.Ordinal);

        return contentTypeNames.Select(name =>
        {
            // A content type with no binding gets a null binding and starts unchecked. The
            // missing-tag flag starts false and is set later by ApplyContentReportFlags.
            editableBindings.TryGetValue(name, out var editableBinding);
            // Straight ducts and pipes take trigger settings for every content type. Duct and pipe
            // fittings take them only for TopExtension and BottomExtension.
            return new ContentTypeViewModel(
                family,
                name,
                CatalogDisplayNames.ForContentType(name),
                editableBinding,
                orderedIndexByName[name],
                editableBinding?.IsActive ?? false,
                hasMissingTagType: false,
                supportsBindingTriggerSettings: group is ElementGroup.Duct or ElementGroup.FabricationDuct or ElementGroup.Pipe ||
                                            (group is ElementGroup.DuctFitting or ElementGroup.PipeFitting &&
                                             name is "TopExtension" or "BottomExtension"),
                inlineIssue: FindContentInlineIssue(family, name),
                toggleContentType: ToggleContentType);
        }).ToArray();
    }

    /// <summary>
    /// Selector-level issues are rows for this selector whose node id has neither a binding id nor
    /// a content type. Errors come first, and the stable OrderBy keeps the presenter's order within
    /// each severity.
    /// </summary>
    private IReadOnlyList<IssueRow> FindSelectorInlineIssues(FamilyViewModel family)
    {
        if (SelectedInstance == null) return Array.Empty<IssueRow>();
        return PresentedRowsForCurrentInstance()
            .Where(row =>
                string.Equals(row.NodeId.SelectorId, family.Selector.Id, StringComparison.Ordinal) &&
                row.NodeId.BindingId == null &&
                row.NodeId.ContentType == null)
            .OrderBy(row => row.Severity == ValidationSeverity.Error ? 0 : 1)
            .ToArray();
    }

    /// <summary>
    /// Refreshes every inline flag for the family from CurrentReport. The node id with null binding
    /// and content type asks only for selector-level diagnostics. With no selected instance, both
    /// family flags become false. The content rows are refreshed after the selector issues.
    /// </summary>
    private void ApplyInlineIssuesToFamily(FamilyViewModel family)
    {
        var nodeId = SelectedInstance == null
            ? null
            : new MappingNodeId(
                SelectedInstance.ParentGroup.Name,
                SelectedInstance.Name,
                family.Selector.Id,
                null,
                null);
        var diagnostics = nodeId == null ? Array.Empty<Diagnostic>() : CurrentReport.For(nodeId);
        // Incomplete-family kinds are counted at any severity, while the missing family/type flag
        // counts only errors.
        family.HasIncompleteFamilyType = diagnostics.Any(diagnostic =>
            diagnostic.Kind is "EmptyElementFamilies" or "EmptyElementFamilyName"
                or "EmptyElementFamilyTypeNames" or "BlankElementFamilyTypeName");
        family.HasMissingFamilyType = diagnostics.Any(diagnostic =>
            diagnostic.Severity == ValidationSeverity.Error &&
            diagnostic.Kind is "MissingElementFamily" or "MissingElementType");
        ApplySelectorInlineIssues(family, FindSelectorInlineIssues(family));
        foreach (var contentType in family.ContentTypes)
        {
            ApplyContentReportFlags(family, contentType);
            contentType.InlineIssue = FindContentInlineIssue(family, contentType.Name);
        }
    }

    /// <summary>
    /// Reads the raw report rather than presented rows, and only errors. A diagnostic matches when
    /// its content type equals the row's, or when its binding id belongs to a binding covering the
    /// row. Unlike FindContentInlineIssue, a binding match counts here even if the diagnostic also
    /// names another content type.
    /// </summary>
    private void ApplyContentReportFlags(FamilyViewModel family, ContentTypeViewModel contentType)
    {
        if (SelectedInstance == null)
        {
            contentType.HasIncompleteBinding = false;
            contentType.HasMissingTagType = false;
            return;
        }

        var coveringBindingIds = BindingIdsCovering(family.Selector, contentType.Name);
        // This query is lazy, so each of the two Any calls below re-scans the whole report.
        var contentDiagnostics = CurrentReport.All.Where(diagnostic =>
            diagnostic.Severity == ValidationSeverity.Error &&
            string.Equals(diagnostic.NodeId.ElementGroup, SelectedInstance.ParentGroup.Name, StringComparison.Ordinal) &&
            string.Equals(diagnostic.NodeId.InstanceName, SelectedInstance.Name, StringComparison.Ordinal) &&
            string.Equals(diagnostic.NodeId.SelectorId, family.Selector.Id, StringComparison.Ordinal) &&
            (string.Equals(diagnostic.NodeId.ContentType, contentType.Name, StringComparison.Ordinal) ||
             (diagnostic.NodeId.BindingId != null &&
              coveringBindingIds.Contains(diagnostic.NodeId.BindingId))));

        contentType.HasIncompleteBinding = contentDiagnostics.Any(diagnostic =>
            diagnostic.Kind is "EmptyTagFamily" or "EmptyTagType" or "EmptyCoveredContentTypes");
        contentType.HasMissingTagType = contentDiagnostics.Any(diagnostic =>
            diagnostic.Kind is "MissingTagFamily" or "MissingTagType");
    }

    /// <summary>
    /// The first "No tag rules" or "No active tag rules" row feeds TagRuleIssueText, and the first
    /// row of any other title feeds InlineIssueText. Either one is null when no such row exists.
    /// Because the input comes sorted errors-first, each picks the most severe candidate.
    /// </summary>
    private static void ApplySelectorInlineIssues(FamilyViewModel family, IReadOnlyList<IssueRow> issues)
    {
        family.TagRuleIssueText = issues.FirstOrDefault(issue =>
                issue.Title is "No tag rules" or "No active tag rules")?.Description;
        var inlineIssue = issues.FirstOrDefault(issue =>
            issue.Title is not ("No tag rules" or "No active tag rules"));
        family.InlineIssueText = inlineIssue?.Description;
    }

    /// <summary>
    /// Returns the single highest-priority row for one content row. For example, if binding b1
    /// covers ["Top","Bottom"], a row with BindingId b1 and no content type attaches to both Top
    /// and Bottom. A row with BindingId b1 and ContentType "Top" attaches only to Top.
    /// </summary>
    private IssueRow? FindContentInlineIssue(FamilyViewModel family, string contentType)
    {
        if (SelectedInstance == null) return null;
        var coveringBindingIds = BindingIdsCovering(family.Selector, contentType);
        return PresentedRowsForCurrentInstance()
            .Where(row =>
                string.Equals(row.NodeId.SelectorId, family.Selector.Id, StringComparison.Ordinal) &&
                (string.Equals(row.NodeId.ContentType, contentType, StringComparison.Ordinal) ||
                 (row.NodeId.BindingId != null &&
                  coveringBindingIds.Contains(row.NodeId.BindingId) &&
                  row.NodeId.ContentType == null)))
            .OrderBy(row => row.Severity == ValidationSeverity.Error ? 0 : 1)
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs IssuePresenter over the whole report on every call and keeps rows whose group and
    /// instance names match exactly. It is called once per family and once per content row during a
    /// refresh.
    /// </summary>
    private IReadOnlyList<IssueRow> PresentedRowsForCurrentInstance()
    {
        if (SelectedInstance == null) return Array.Empty<IssueRow>();
        var groupName = SelectedInstance.ParentGroup.Name;
        var instanceName = SelectedInstance.Name;
        return IssuePresenter.Present(CurrentReport)
            .Where(row =>
                string.Equals(row.NodeId.ElementGroup, groupName, StringComparison.Ordinal) &&
                string.Equals(row.NodeId.InstanceName, instanceName, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    ///     Binding ids that materialize <paramref name="contentType" />.
    ///     Read from the actual bindings so issue association tracks the Family panel togglers —
    ///     never derived from tag-type names.
    /// </summary>
    private static HashSet<string> BindingIdsCovering(
        ElementFamilySelector selector, string contentType)
    {
        // A null binding list or a null covered-content list is treated as empty. The comparison
        // is ordinal, so a name differing only in case does not cover the content type.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>())
        {
            if ((binding.CoveredContentTypes ?? Array.Empty<string>())
                .Any(name => string.Equals(name, contentType, StringComparison.Ordinal)))
                ids.Add(binding.Id);
        }
        return ids;
    }

    /// <summary>
    /// A target belongs to the current instance only if its page is exactly "Element Setup" and
    /// both its group and instance names match the selection.
    /// </summary>
    private bool IsCurrentInstanceTarget(ConfigEditorIssueTarget target)
    {
        if (SelectedInstance == null ||
            !string.Equals(target.Page, "Element Setup", StringComparison.Ordinal))
            return false;
        return string.Equals(target.ElementGroup, SelectedInstance.ParentGroup.Name, StringComparison.Ordinal) &&
               string.Equals(target.InstanceName, SelectedInstance.Name, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank selector id never targets any family.
    /// </summary>
    private static bool IsTargetingFamily(ConfigEditorIssueTarget target, FamilyViewModel family)
        => !string.IsNullOrWhiteSpace(target.SelectorId) &&
           string.Equals(target.SelectorId, family.Selector.Id, StringComparison.Ordinal);

    /// <summary>
    /// Runs when the user flips a content-type switch. With no instance or no config groups, it
    /// only clears the pending flag and stops.
    /// </summary>
    private void ToggleContentType(ContentTypeViewModel contentType, bool isEnabled)
    {
        if (SelectedInstance == null || _config?.Groups == null)
        {
            contentType.IsEnabledPending = false;
            return;
        }

        // The group, instance and selector index are captured now, so the deferred commit edits
        // the selector that was toggled even if the selection changes meanwhile.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = contentType.ParentFamily.SelectorIndex;
        var defaultTagBinding = isEnabled
            ? contentType.Binding
            : contentType.Binding;
        _preferredSelectorIndex = selectorIndex;
        // Shows the binding's tag family and type on the row while the commit is still pending.
        contentType.PendingTagFamilyAndTypeDisplay = FormatTagFamilyAndTypeDisplay(defaultTagBinding);
        // Starts the async continuation without awaiting it, so this handler returns straight
        // away.
        SafeCallback.FireAndForget("ConfigEditor.ElementSetup.ToggleContentType",
            () => ToggleContentTypeAfterSwitchFeedbackAsync(
                contentType, isEnabled, groupName, instanceName, selectorIndex, defaultTagBinding));
    }

    /// <summary>
    /// Waits ToggleSwitchFeedbackDelayMs before committing. The finally block clears the pending
    /// state even if the delay or the dispatch fails.
    /// </summary>
    private async global::System.Threading.Tasks.Task ToggleContentTypeAfterSwitchFeedbackAsync(
        ContentTypeViewModel contentType,
        bool isEnabled,
        string groupName,
        string instanceName,
        int selectorIndex,
        EditorContentBinding defaultTagBinding)
    {
        try
        {
            await global::System.Threading.Tasks.Task.Delay(ToggleSwitchFeedbackDelayMs);
            // Yield to the dispatcher so the busy/disabled toggle state renders BEFORE
            // the modal dialog blocks the thread inside CommitDraftEdit.
            await global::System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(
                () => RunDeferred("ToggleContentTypeAfterBusyStateRenders", () =>
                    ToggleContentTypeAfterBusyStateRenders(
                        contentType, isEnabled, groupName, instanceName, selectorIndex, defaultTagBinding)),
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            contentType.IsEnabledPending = false;
            contentType.PendingTagFamilyAndTypeDisplay = null;
        }
    }

    /// <summary>
    /// Stops without editing if the view model was disposed or the config lost its groups during
    /// the wait. The finally block still clears the pending state.
    /// </summary>
    private void ToggleContentTypeAfterBusyStateRenders(
        ContentTypeViewModel contentType,
        bool isEnabled,
        string groupName,
        string instanceName,
        int selectorIndex,
        EditorContentBinding defaultTagBinding)
    {
        try
        {
            if (_isDisposed || _config?.Groups == null)
                return;

            // Only the matching group is rebuilt; every other group is passed through unchanged.
            var updatedGroups = _config.Groups.Select(group =>
            {
                if (!string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)) return group;
                return group with
                {
                    Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex,
                        selector =>
                        {
                            // SetContentBindingState returns both new physical tag bindings and
                            // new trigger settings, and both replace the selector's old values
                            // together.
                            var updatedBindings = SetContentBindingState(
                                selector, contentType.Name, isEnabled, defaultTagBinding);
                            return selector with
                            {
                                PhysicalTagBindings = updatedBindings.PhysicalTagBindings,
                                AtomicTriggerSettings = updatedBindings.AtomicTriggerSettings
                            };
                        })
                };
            }).ToArray();

            CommitDraftEdit(_config with { Groups = updatedGroups });
        }
        finally
        {
            contentType.IsEnabledPending = false;
            contentType.PendingTagFamilyAndTypeDisplay = null;
        }
    }

    /// <summary>
    /// Needs a selected instance, family, a content row that has a binding, and config groups.
    /// Choosing the tag family and type the row already has does nothing and commits nothing.
    /// </summary>
    private void UpdateSelectedContentTagBinding(TagTypeOptionViewModel tagType)
    {
        if (SelectedInstance == null || SelectedFamily == null ||
            SelectedContentType is not { Binding: { } } contentType ||
            _config?.Groups == null)
            return;

        var binding = contentType.Binding;
        if (string.Equals(binding.TagFamilyName, tagType.TagFamilyName, StringComparison.Ordinal) &&
            string.Equals(binding.TagFamilyTypeName, tagType.TagTypeName, StringComparison.Ordinal))
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = SelectedFamily.SelectorIndex;
        var contentTypeName = binding.ContentType;
        _preferredSelectorIndex = selectorIndex;

        // Shows the chosen tag on the row at once, before the deferred commit runs.
        contentType.PendingTagFamilyAndTypeDisplay = FormatTagFamilyAndTypeDisplay(tagType);
        contentType.IsTagTypePending = true;

        // Defer heavy work to next dispatcher cycle so the combobox dropdown can close and
        // the busy state can render before the update is committed.
        global::System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            RunDeferred("UpdateTagBinding", () =>
                UpdateSelectedContentTagBindingAfterBusyStateRenders(
                    contentType, tagType, groupName, instanceName, selectorIndex, contentTypeName))),
            global::System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rewrites only the selector at the captured index within the captured group and instance,
    /// swapping its tag type through UpdateCardTagType. The finally block clears the pending flags
    /// even when it returns early because config groups are null.
    /// </summary>
    private void UpdateSelectedContentTagBindingAfterBusyStateRenders(
        ContentTypeViewModel contentType,
        TagTypeOptionViewModel tagType,
        string groupName,
        string instanceName,
        int selectorIndex,
        string contentTypeName)
    {
        try
        {
            if (_config?.Groups == null)
                return;

            var updatedGroups = _config.Groups.Select(group =>
            {
                if (!string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)) return group;
                return group with
                {
                    Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex,
                        selector => UpdateCardTagType(
                            selector, contentType, tagType.TagFamilyName, tagType.TagTypeName))
                };
            }).ToArray();

            CommitDraftEdit(_config with { Groups = updatedGroups });
        }
        finally
        {
            contentType.IsTagTypePending = false;
            contentType.PendingTagFamilyAndTypeDisplay = null;
        }
    }

    /// <summary>
    /// Commits a <see cref="TagBindingCardViewModel.AllowIncompleteTag"/> change (per
    /// tag type). Writes the draft-backed model only; no disk I/O, browse, or modal
    /// dialogs. Changes are written on Save.
    /// </summary>
    public void UpdateCardAllowIncompleteTag(TagBindingCardViewModel card, bool allow)
    {
        // Does nothing for a card without a binding id or when the value is unchanged. Unlike the
        // toggle and tag-type edits, this commits at once, on the calling thread.
        if (SelectedInstance == null || _config?.Groups == null ||
            card.BindingId is null || card.AllowIncompleteTag == allow)
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = card.ParentFamily.SelectorIndex;
        _preferredSelectorIndex = selectorIndex;

        // Uses the same pattern as the other edits: the matching group gets a rebuilt instance
        // list, and every other group is reused as is.
        var updatedGroups = _config.Groups.Select(group =>
        {
            if (!string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)) return group;
            return group with
            {
                Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex,
                    selector => UpdateCardAllowIncomplete(selector, card, allow))
            };
        }).ToArray();

        CommitDraftEdit(_config with { Groups = updatedGroups });
    }

    /// <summary>
    /// Commits a <see cref="TagBindingCardViewModel.Frequency"/> change from inline
    /// editing. Returns false when the control should keep its previous value.
    /// </summary>
    public bool UpdateCardFrequency(TagBindingCardViewModel card, int? value)
        => UpdateCardTriggerSetting(
            card,
            value,
            (settings, parsedValue) => settings with { Frequency = parsedValue });

    /// <summary>
    /// Commits a duct or pipe <see cref="TagBindingCardViewModel.MinimumLength"/> change.
    /// Duct and pipe editors share this path; pipe families store the pipe length, others the duct length.
    /// </summary>
    public bool UpdateCardMinimumLength(TagBindingCardViewModel card, double? value)
        => UpdateCardTriggerSetting(
            card,
            value,
            (settings, parsedValue) => card.ParentFamily.SupportsPipeFlow
                ? settings with { MinimumPipeLengthMm = parsedValue }
                : settings with { MinimumDuctLengthMm = parsedValue });
}
