/*
 * Handles per-card trigger-setting edits, tag-binding clears and drag merges, along with family
 * and tag-type picker filtering, debounced search refresh and disposal for the element setup
 * editor. Each edit builds a new config immutably with record `with` expressions. The group and
 * instance are found by case-insensitive name and the selector by index, and the result is passed
 * to CommitDraftEdit. Picker refreshes recompute the IsCurrent flags, re-run the collection view
 * filter and raise change notifications for the derived properties. Clearing a tag binding first
 * shows a pending state, then commits later through a Background-priority dispatcher call.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Applies the value only to the card's length content types. Returns false when there is no
    /// selected instance or config, or when no bound length content type supports trigger settings.
    /// A null value clears the field.
    /// </summary>
    public bool UpdateCardDefaultLengthToSkip(TagBindingCardViewModel card, double? value)
        => UpdateCardTriggerSetting(
            card,
            value,
            (settings, parsedValue) => settings with { DefaultLengthToSkipMm = parsedValue },
            contentType => contentType.IsLengthContentType);

    /// <summary>
    /// Same flow as the length setter, but limited to slope content types through
    /// IsSlopeContentType.
    /// </summary>
    public bool UpdateCardDefaultSlope(TagBindingCardViewModel card, double? value)
        => UpdateCardTriggerSetting(
            card,
            value,
            (settings, parsedValue) => settings with { DefaultSlope = parsedValue },
            contentType => contentType.IsSlopeContentType);

    /// <summary>
    /// Filters the card's content types, computes new normalized settings for each one, and writes
    /// them into the selector of the selected instance inside the selected group. T is constrained
    /// to struct, so T? is Nullable&lt;T&gt; and null passes straight to the update lambda. A null
    /// predicate includes every bound, trigger-capable content type.
    /// </summary>
    private bool UpdateCardTriggerSetting<T>(
        TagBindingCardViewModel card,
        T? parsedValue,
        Func<DuctAtomicTriggerSettingsJson, T?, DuctAtomicTriggerSettingsJson> update,
        Func<ContentTypeViewModel, bool>? includeContentType = null)
        where T : struct
    {
        if (SelectedInstance == null || _config?.Groups == null)
        {
            return false;
        }

        // Content types without a binding or without trigger-setting support are dropped before
        // the optional predicate runs, so the predicate never sees them.
        var contentTypes = card.ContentTypes
            .Where(contentType =>
                contentType.Binding != null
                && contentType.SupportsBindingTriggerSettings)
            .Where(contentType => includeContentType?.Invoke(contentType) ?? true)
            .ToArray();
        if (contentTypes.Length == 0)
        {
            return false;
        }

        // Keyed by content type name with ordinal comparison, so names must be distinct under that
        // comparison, because ToDictionary rejects duplicate keys. A binding with no settings
        // starts from all-null settings, then the update is applied and the result normalized.
        Dictionary<string, DuctAtomicTriggerSettingsJson> nextByContentType =
            contentTypes.ToDictionary(
                contentType => contentType.Name,
                contentType => CombinedBindingTriggerSettings.Normalize(
                    update(contentType.Binding!.TriggerSettings ?? new DuctAtomicTriggerSettingsJson(null, null, null), parsedValue)),
                StringComparer.Ordinal);
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = card.ParentFamily.SelectorIndex;
        // Set before CommitDraftEdit, so any code that reads _preferredSelectorIndex during the
        // commit sees this card's selector.
        _preferredSelectorIndex = selectorIndex;
        // Only the group whose name matches case-insensitively is rebuilt; other groups are
        // returned as the same instances. Inside that group, UpdateSelectorInInstance rewrites
        // only the selector at selectorIndex in the named instance.
        var updatedGroups = _config.Groups
            .Select(group =>
            {
                if (!string.Equals(group.ElementGroup, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    return group;
                }

                return group with
                {
                    Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex, selector =>
                        selector with
                        {
                            AtomicTriggerSettings = UpsertAtomicTriggerSettings(
                                selector.AtomicTriggerSettings,
                                nextByContentType)
                        })
                };
            })
            .ToArray();
        CommitDraftEdit(_config with { Groups = updatedGroups });
        return true;
    }

	    /// <summary>
	    /// A null binding yields null rather than "Not configured", and a binding is always
	    /// formatted as not missing.
	    /// </summary>
	    private static string? FormatTagFamilyAndTypeDisplay(EditorContentBinding? binding)
	        => binding == null
	            ? null
	            : FormatTagFamilyAndTypeDisplay(binding.TagFamilyName, binding.TagFamilyTypeName, isMissing: false);

	    private static string FormatTagFamilyAndTypeDisplay(TagTypeOptionViewModel tagType)
	        => FormatTagFamilyAndTypeDisplay(tagType.TagFamilyName, tagType.TagTypeName, tagType.IsMissing);

    /// <summary>
    /// Example: ("Door Tag", "Standard", true) gives "Door Tag / Standard (missing)", while a blank
    /// or whitespace name on either side gives "Not configured" whatever isMissing is.
    /// </summary>
    private static string FormatTagFamilyAndTypeDisplay(string? tagFamilyName, string? tagTypeName, bool isMissing)
        => string.IsNullOrWhiteSpace(tagFamilyName) || string.IsNullOrWhiteSpace(tagTypeName)
            ? "Not configured"
            : isMissing
                ? tagFamilyName + " / " + tagTypeName + " (missing)"
                : tagFamilyName + " / " + tagTypeName;

    /// <summary>
    /// Same text returns early with no events. Otherwise any pending debounced refresh is
    /// cancelled, because the view refreshes immediately below. The cancelled source is not
    /// disposed here.
    /// </summary>
    private void SetFamilySearchText(string value)
    {
        if (_familySearchText == value)
        {
            return;
        }

        _familySearchDebounceCts?.Cancel();
        _familySearchText = value;
        OnPropertyChanged(nameof(FamilySearchText));
        RefreshFamilyTypeOptionsView();
    }

    /// <summary>
    /// Mirrors SetFamilySearchText, using the tag-type debounce source and view.
    /// </summary>
    private void SetTagTypeSearchText(string value)
    {
        if (_tagTypeSearchText == value)
        {
            return;
        }

        _tagTypeSearchDebounceCts?.Cancel();
        _tagTypeSearchText = value;
        OnPropertyChanged(nameof(TagTypeSearchText));
        RefreshTagTypeOptionsView();
    }

    /// <summary>
    /// Every pending picker type is added to _familyPickerKeptTypes before the view is refreshed;
    /// nothing is removed from that set here. After the flags update, Refresh re-runs the view's
    /// filter, and the notifications let bindings re-read the properties derived from the filtered
    /// list.
    /// </summary>
    private void RefreshFamilyTypeOptionsView()
    {
        foreach (var (familyName, typeNames) in _pendingPickerTypesByFamily)
        {
            foreach (var typeName in typeNames)
            {
                _familyPickerKeptTypes.Add((familyName, typeName));
            }
        }
        UpdateFamilyTypeOptionCurrentFlags();
        FamilyTypeOptionsView.Refresh();
        OnPropertyChanged(nameof(ShowFamilyPickerEmptyState));
        OnPropertyChanged(nameof(FamilyPickerEmptyText));
        OnPropertyChanged(nameof(CurrentFamilyTypeOption));
        OnPropertyChanged(nameof(OutOfViewHiddenCount));
        OnPropertyChanged(nameof(ShowOnlyInViewLabel));
        // Refreshes the add and duplicate availability, since the current-family flags may have
        // changed.
        OnFamilyAvailabilityChanged();
    }

    private void RefreshTagTypeOptionsView()
    {
        UpdateTagTypeOptionCurrentFlags();
        TagTypeOptionsView.Refresh();
        OnPropertyChanged(nameof(ShowTagTypePickerEmptyState));
        OnPropertyChanged(nameof(TagTypePickerEmptyText));
        OnPropertyChanged(nameof(CurrentTagTypeOption));
    }

    /// <summary>
    /// IsCurrent compares each option against the tag binding of the selected content type, or of
    /// its card's representative content type.
    /// </summary>
    private void UpdateTagTypeOptionCurrentFlags()
    {
        foreach (var option in TagTypeOptions)
        {
            option.IsCurrent = IsCurrentTagTypeOption(option);
        }
    }

    /// <summary>
    /// Returns the first flagged option, or null when no option is current.
    /// </summary>
    public ElementFamilyTypeOptionViewModel? CurrentFamilyTypeOption
        => FamilyTypeOptions.FirstOrDefault(option => option.IsCurrent);

    public TagTypeOptionViewModel? CurrentTagTypeOption
        => TagTypeOptions.FirstOrDefault(option => option.IsCurrent);

    /// <summary>
    /// Waits SearchDebounceDelayMs, then runs refreshAction through RunDeferred at Background
    /// priority on Dispatcher.CurrentDispatcher, which belongs to whichever thread the code resumes
    /// on after the delay. Cancelling the token during the delay throws OperationCanceledException,
    /// which is swallowed. The check after the delay also skips the refresh when the model was
    /// disposed or the token was cancelled just as the delay finished.
    /// </summary>
    private async Task DebouncedRefreshAsync(CancellationTokenSource cts, Action refreshAction)
    {
        try
        {
            await Task.Delay(SearchDebounceDelayMs, cts.Token);
            if (_isDisposed || cts.IsCancellationRequested)
            {
                return;
            }
            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(
                () => RunDeferred("DebouncedRefresh", refreshAction),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Idempotent. Each debounce source is cancelled, disposed and set to null, so the
    /// null-conditional Cancel calls in the search setters do nothing after disposal.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _instanceDetailsLoadGeneration++;
        _isLoadingInstanceDetails = false;
        _familySearchDebounceCts?.Cancel();
        _familySearchDebounceCts?.Dispose();
        _familySearchDebounceCts = null;
        _tagTypeSearchDebounceCts?.Cancel();
        _tagTypeSearchDebounceCts?.Dispose();
        _tagTypeSearchDebounceCts = null;
    }

    /// <summary>
    /// Filter callback for TagTypeOptionsView. isMatch stays false unless the core returns a value,
    /// so if the core throws before assigning, the item is hidden.
    /// </summary>
    private bool FilterTagTypeOption(object item)
    {
        var isMatch = false;
        SafeCallback.Run(
            "ConfigEditor.ElementSetup.FilterTagTypes",
            () => isMatch = FilterTagTypeOptionCore(item));
        return isMatch;
    }

    /// <summary>
    /// Non-option items are excluded, and a blank search keeps every option. Otherwise an option
    /// matches on a case-insensitive substring, or on FuzzyMatch.ContainsFuzzy, but the fuzzy match
    /// is tried only for searches of three or more characters. For example, "dr" needs an exact
    /// substring, while "drx" may still match fuzzily.
    /// </summary>
    private bool FilterTagTypeOptionCore(object item)
    {
        if (item is not TagTypeOptionViewModel option)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(TagTypeSearchText)
            && !option.SearchText.Contains(TagTypeSearchText, StringComparison.OrdinalIgnoreCase)
            && !(TagTypeSearchText.Length >= 3
                 && FuzzyMatch.ContainsFuzzy(option.SearchText, TagTypeSearchText)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Current only while a family is selected and that family's pending picker types include this
    /// option's type name.
    /// </summary>
    private bool IsCurrentFamilyTypeOption(ElementFamilyTypeOptionViewModel option)
        => SelectedFamily != null
           && _pendingPickerTypesByFamily.TryGetValue(option.FamilyName, out var typeNames)
           && typeNames.Contains(option.TypeName);

    /// <summary>
    /// Current options stay visible even when another selector in the group already uses them; all
    /// other options are hidden once another selector claims them.
    /// </summary>
    private bool IsFamilyTypeShownInPicker(ElementFamilyTypeOptionViewModel option)
        => IsCurrentFamilyTypeOption(option) || !IsFamilyTypeUsedByOtherSelectorForPicker(option);

    /// <summary>
    /// Checks every selector in the selected group except the selected family's own selector.
    /// Returns false when there is no selected group.
    /// </summary>
    private bool IsFamilyTypeUsedByOtherSelectorForPicker(ElementFamilyTypeOptionViewModel option)
    {
        var groupMapping = GetSelectedGroupMapping();
        return groupMapping != null
               && EnumerateGroupSelectorsExceptSelectedFamily(groupMapping).Any(selector =>
                   SelectorUsesFamilyType(selector.Selector, option.FamilyName, option.TypeName));
    }

    /// <summary>
    /// Family names match case-insensitively, and type names are deduplicated ordinally. A type
    /// must be both shown in the picker and in view to be selectable.
    /// </summary>
    private IReadOnlyList<string> EnumerateSelectableTypeNamesForFamily(string familyName)
        => FamilyTypeOptions
            .Where(option =>
                string.Equals(option.FamilyName, familyName, StringComparison.OrdinalIgnoreCase)
                && IsFamilyTypeShownInPicker(option)
                && IsFamilyTypeInViewForPicker(option))
            .Select(option => option.TypeName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Unlike the picker check, this counts the selected family's own selector as a user too. It
    /// skips missing options and returns null when every option is missing or used. With no
    /// selected group, only the missing flag is checked.
    /// </summary>
    private ElementFamilyTypeOptionViewModel? FindFirstUnusedFamilyTypeOption()
    {
        var groupMapping = GetSelectedGroupMapping();
        if (groupMapping == null)
        {
            return FamilyTypeOptions.FirstOrDefault(option => !option.IsMissing);
        }

        return FamilyTypeOptions.FirstOrDefault(option =>
            !option.IsMissing
            && !EnumerateGroupSelectors(groupMapping).Any(selector =>
                SelectorUsesFamilyType(selector.Selector, option.FamilyName, option.TypeName)));
    }

    /// <summary>
    /// Each family's CanDuplicate mirrors HasUnusedFamilyTypeOption, because duplicating needs an
    /// unused family type just as adding does.
    /// </summary>
    private void OnFamilyAvailabilityChanged()
    {
        OnPropertyChanged(nameof(HasUnusedFamilyTypeOption));
        OnPropertyChanged(nameof(CanAddFamily));
        OnPropertyChanged(nameof(AddFamilyButtonText));
        OnPropertyChanged(nameof(ShowFamilyOptionsExhaustedMessage));
        OnPropertyChanged(nameof(FamilyOptionsExhaustedMessage));
        ((DelegateCommand)AddFamilyCommand).RaiseCanExecuteChanged();

        var canDuplicate = HasUnusedFamilyTypeOption;
        foreach (var family in Families)
        {
            family.CanDuplicate = canDuplicate;
        }
    }

    /// <summary>
    /// Collects saved type names from entries whose family matches case-insensitively. With no
    /// saved types, nothing matches. A query of "*" matches any saved type. Otherwise a saved "*"
    /// matches every type, and any other saved name must match exactly by ordinal comparison. For
    /// example, saved ["Type A"] does not match a query of "type a".
    /// </summary>
    private static bool SelectorUsesFamilyType(ElementFamilySelector selector, string familyName, string typeName)
    {
        var typeNames = selector.ElementFamilies
            .Where(entry => string.Equals(entry.ElementFamilyName, familyName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(EnumerateSavedFamilyTypes)
            .ToArray();
        return typeNames.Length != 0
               && (typeName == "*"
                   ? typeNames.Length != 0
                   : typeNames.Contains("*", StringComparer.Ordinal)
                     || typeNames.Contains(typeName, StringComparer.Ordinal));
    }

    /// <summary>
    /// Falls back to the card's representative content type when the selected content type has no
    /// binding. A binding with a blank family or type name never marks any option current, and both
    /// names compare case-insensitively.
    /// </summary>
    private bool IsCurrentTagTypeOption(TagTypeOptionViewModel option)
    {
        var binding = SelectedContentType?.Binding ?? SelectedContentType?.ParentCard?.RepresentativeContentType.Binding;
        if (binding == null
            || string.IsNullOrWhiteSpace(binding.TagFamilyName)
            || string.IsNullOrWhiteSpace(binding.TagFamilyTypeName))
        {
            return false;
        }

        return string.Equals(binding.TagFamilyName, option.TagFamilyName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(binding.TagFamilyTypeName, option.TagTypeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetSelectedConfigGroupName is evaluated again for each group the predicate checks.
    /// </summary>
    private GroupMapping? GetSelectedGroupMapping()
    {
        if (SelectedInstance == null || _config?.Groups == null)
        {
            return null;
        }

        return _config.Groups.FirstOrDefault(group =>
            string.Equals(group.ElementGroup, GetSelectedConfigGroupName(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null when there is no selected instance, no matching group, or no instance whose name
    /// matches case-insensitively.
    /// </summary>
    private InstanceMapping? GetSelectedInstanceMapping()
    {
        if (SelectedInstance == null)
        {
            return null;
        }
        var group = GetSelectedGroupMapping();
        if (group == null)
        {
            return null;
        }

        return group.Instances.FirstOrDefault(instance =>
            string.Equals(instance.InstanceName, GetSelectedConfigInstanceName(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Skips only the selector at the selected family's index in the selected instance. With no
    /// selected instance or family, every selector is yielded.
    /// </summary>
    private IEnumerable<GroupSelectorReference> EnumerateGroupSelectorsExceptSelectedFamily(GroupMapping groupMapping)
    {
        foreach (var selector in EnumerateGroupSelectors(groupMapping))
        {
            if (SelectedInstance == null
                || SelectedFamily == null
                || !string.Equals(selector.InstanceName, GetSelectedConfigInstanceName(), StringComparison.OrdinalIgnoreCase)
                || selector.SelectorIndex != SelectedFamily.SelectorIndex)
            {
                yield return selector;
            }
        }
    }

    /// <summary>
    /// Lazily yields each selector with its instance name and position, in instance order and then
    /// index order.
    /// </summary>
    private static IEnumerable<GroupSelectorReference> EnumerateGroupSelectors(GroupMapping groupMapping)
    {
        foreach (var instance in groupMapping.Instances)
        {
            for (var selectorIndex = 0; selectorIndex < instance.ElementFamilySelectors.Count; selectorIndex++)
            {
                yield return new GroupSelectorReference(
                    instance.InstanceName,
                    selectorIndex,
                    instance.ElementFamilySelectors[selectorIndex]);
            }
        }
    }

    /// <summary>
    /// A null name list gives an empty array. Blank names are dropped and duplicates removed by
    /// ordinal comparison.
    /// </summary>
    private static IReadOnlyList<string> EnumerateSavedFamilyTypes(ElementFamilyTypes family)
        => family.ElementFamilyTypeNames?
               .Where(typeName => !string.IsNullOrWhiteSpace(typeName))
               .Distinct(StringComparer.Ordinal)
               .ToArray()
           ?? Array.Empty<string>();

    /// <summary>
    /// CanClearSelectedTagType is raised first, even when no content type is selected. When there
    /// is no binding, or no option matches its family and type case-insensitively, the selection is
    /// cleared.
    /// </summary>
    private void SelectTagTypeOptionForContentType()
    {
        OnPropertyChanged(nameof(CanClearSelectedTagType));

        if (SelectedContentType == null)
        {
            return;
        }

        var binding = SelectedContentType.Binding;
        if (binding == null)
        {
            ClearSelectedTagTypeOption();
            return;
        }

        var existing = TagTypeOptions.FirstOrDefault(option =>
            string.Equals(option.TagFamilyName, binding.TagFamilyName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(option.TagTypeName, binding.TagFamilyTypeName, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // The flag is held true only while the setter runs, and the finally block resets it
            // even if the setter throws.
            _suppressTagTypeWriteBack = true;
            try
            {
                SelectedTagTypeOption = existing;
            }
            finally
            {
                _suppressTagTypeWriteBack = false;
            }
        }
        else
        {
            ClearSelectedTagTypeOption();
        }
    }

    /// <summary>
    /// Does nothing when the selection is incomplete, the config has no groups, or both tag names
    /// are already blank.
    /// </summary>
    private void ClearSelectedContentTagBinding()
    {
        if (SelectedInstance == null
            || SelectedFamily == null
            || SelectedContentType is not { } contentType
            || contentType.Binding is not { } binding
            || _config?.Groups == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(binding.TagFamilyName)
            && string.IsNullOrWhiteSpace(binding.TagFamilyTypeName))
        {
            return;
        }

        // Group, instance, selector index and content type name are captured now, so the deferred
        // commit targets the selection as it was when the clear started, even if the selection
        // changes before the commit runs.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = SelectedFamily.SelectorIndex;
        var contentTypeName = binding.ContentType;
        _preferredSelectorIndex = selectorIndex;

        // Shows "Not configured" as a pending value until the deferred commit finishes.
        contentType.PendingTagFamilyAndTypeDisplay = "Not configured";
        contentType.IsTagTypePending = true;

        // Lets the pending state render before the config commit runs.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
            new Action(() => RunDeferred("ClearTagBinding", () =>
                ClearSelectedContentTagBindingAfterBusyStateRenders(
                    contentType,
                    groupName,
                    instanceName,
                    selectorIndex,
                    contentTypeName))),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rewrites the content type's card in the captured selector with empty tag family and type
    /// names, then commits. The finally block clears the pending state even when the config is gone
    /// or the commit throws, so the row never stays stuck as pending.
    /// </summary>
    private void ClearSelectedContentTagBindingAfterBusyStateRenders(
        ContentTypeViewModel contentType,
        string groupName,
        string instanceName,
        int selectorIndex,
        string contentTypeName)
    {
        try
        {
            if (_config?.Groups == null)
            {
                return;
            }
            var updatedGroups = _config.Groups
                .Select(group =>
                {
                    if (!string.Equals(group.ElementGroup, groupName, StringComparison.OrdinalIgnoreCase))
                    {
                        return group;
                    }

                    return group with
                    {
                        Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex, selector =>
                            UpdateCardTagType(selector, contentType, string.Empty, string.Empty))
                    };
                })
                .ToArray();

            CommitDraftEdit(_config with { Groups = updatedGroups });
        }
        finally
        {
            contentType.IsTagTypePending = false;
            contentType.PendingTagFamilyAndTypeDisplay = null;
        }
    }

    /// <summary>
    /// Works on the selector's editor cards. When the content type's parent card cannot be found,
    /// or there is no parent card, a new card is appended with a fresh binding id, this content
    /// type alone, its current trigger settings and an enabled value stored as false or null.
    /// Otherwise the found card gets the new tag names, plus a binding id if it had none. The
    /// result is serialized back into a new selector.
    /// </summary>
    private static ElementFamilySelector UpdateCardTagType(
        ElementFamilySelector selector,
        ContentTypeViewModel contentType,
        string tagFamilyName,
        string tagFamilyTypeName)
    {
        var cards = BuildEditorBindingCards(selector).ToList();
        var parentCard = contentType.ParentCard;
        var targetCardIndex = parentCard == null ? -1 : FindCardIndex(cards, parentCard.BindingId, contentType.Name);
        if (targetCardIndex < 0)
        {
            var bindingId = CreatePhysicalBindingId(
                selector,
                contentType.Name);
            cards.Add(new EditorBindingCard(
                bindingId,
                tagFamilyName,
                tagFamilyTypeName,
                contentType.IsEnabled ? null : false,
                [new EditorCardContent(contentType.Name, contentType.Binding?.TriggerSettings)]));
        }
        else
        {
            var card = cards[targetCardIndex];
            cards[targetCardIndex] = card with
            {
                BindingId = card.BindingId ?? CreatePhysicalBindingId(
                    selector,
                    contentType.Name),
                TagFamilyName = tagFamilyName,
                TagFamilyTypeName = tagFamilyTypeName,
            };
        }

        return SerializeEditorBindingCards(selector, cards);
    }

    /// <summary>
    /// Moves the dragged content type from its card into the target card, then serializes the
    /// result back into the selector. The selector is returned unchanged when either card is not
    /// found, when both are the same card, or when the target already holds that content type.
    /// </summary>
    private static ElementFamilySelector MergeContentTypeIntoCard(
        ElementFamilySelector selector,
        ContentTypeViewModel draggedContentType,
        TagBindingCardViewModel targetCard)
    {
        var cards = BuildEditorBindingCards(selector).ToList();
        var sourceCardIndex = FindCardIndex(
            cards,
            draggedContentType.ParentCard?.BindingId,
            draggedContentType.Name);
        var targetCardIndex = FindCardIndex(
            cards,
            targetCard.BindingId,
            targetCard.ContentTypes[0].Name);
        if (sourceCardIndex < 0 || targetCardIndex < 0 || sourceCardIndex == targetCardIndex)
        {
            return selector;
        }

        var sourceCard = cards[sourceCardIndex];
        var targetCardBeforeMove = cards[targetCardIndex];
        var movedContent = sourceCard.ContentTypes.First(content =>
            string.Equals(content.ContentType, draggedContentType.Name, StringComparison.OrdinalIgnoreCase));
        if (targetCardBeforeMove.ContentTypes.Any(content =>
                string.Equals(content.ContentType, movedContent.ContentType, StringComparison.OrdinalIgnoreCase)))
        {
            return selector;
        }

        var remainingContent = sourceCard.ContentTypes
            .Where(content => !string.Equals(content.ContentType, movedContent.ContentType, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        cards[sourceCardIndex] = sourceCard with { ContentTypes = remainingContent };

        // Shared settings are taken from the target's first content type before the moved item is
        // appended. Every merged entry is aligned to them, and the entries are ordered by their
        // Order in the dragged content type's family.
        var sharedSource = targetCardBeforeMove.ContentTypes[0].TriggerSettings;
        var targetBindingId = targetCardBeforeMove.BindingId
                              ?? CreatePhysicalBindingId(selector, movedContent.ContentType);
        var updatedContent = targetCardBeforeMove.ContentTypes
            .Append(movedContent)
            .OrderBy(content => draggedContentType.ParentFamily.ContentTypes
                .First(row => string.Equals(row.Name, content.ContentType, StringComparison.OrdinalIgnoreCase)).Order)
            .Select(content => content with
            {
                TriggerSettings = CombinedBindingTriggerSettings.AlignSharedSettings(
                    content.ContentType,
                    content.TriggerSettings,
                    sharedSource)
            })
            .ToArray();
        cards[targetCardIndex] = targetCardBeforeMove with
        {
            BindingId = targetBindingId,
            ContentTypes = updatedContent
        };

        // Removing the emptied source card only after the target card has been written keeps
        // targetCardIndex valid. Removing it earlier would shift the target's index when the
        // source comes before it.
        if (cards[sourceCardIndex].ContentTypes.Count == 0)
        {
            cards.RemoveAt(sourceCardIndex);
        }

        return SerializeEditorBindingCards(selector, cards);
    }
}
