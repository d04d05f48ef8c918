/*
 * Edits the element family selectors of one group and instance in the draft config and rebuilds
 * their tag binding data. Each edit builds new group, instance and selector records with `with`
 * expressions and passes the new config to CommitDraftEdit. Groups are matched by ElementGroup and
 * instances by InstanceName, both with ordinal comparison, and records that don't match are reused
 * unchanged. Deletion sets a busy flag and queues the real work at Background dispatcher priority;
 * the paired AfterBusyStateRenders methods clear their flag in a finally block. For tag bindings,
 * a selector's PhysicalTagBindings are expanded into editor cards, the cards are changed to enable
 * or disable one content type, and SerializeEditorBindingCards writes them back as
 * PhysicalTagBindings plus per-content-type AtomicTriggerSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    private void DuplicateFamilyAfterBusyStateRenders(
        FamilyViewModel family,
        string groupName,
        string instanceName)
    {
        // The finally block clears IsDuplicating on every exit path, including the early return
        // when there are no groups and any exception thrown by CommitDraftEdit, so the card never
        // stays stuck in its busy state.
        try
        {
            if (_config?.Groups is null)
                return;

            // Only the group whose name matches ordinally gets new Instances; inside it,
            // DuplicateSelectorInInstance touches only the named instance.
            var updatedGroups = _config.Groups.Select(group =>
                !string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                    ? group
                    : group with
                    {
                        Instances = DuplicateSelectorInInstance(
                            group.Instances, instanceName, family.SelectorIndex)
                    }).ToArray();

            CommitDraftEdit(_config with { Groups = updatedGroups });
        }
        finally
        {
            family.IsDuplicating = false;
        }
    }

    private void DeleteFamily(FamilyViewModel family)
    {
        // A family already busy, or no selected instance or groups, makes this a silent no-op: no
        // confirmation dialog is shown.
        if (family.IsBusy || SelectedInstance is null || _config?.Groups is null)
            return;

        var confirmation = MessageBox.Show(
            $"Delete selector '{family.FamilyAndTypeDisplay}'?",
            "Delete Element Family",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
            return;

        // Group and instance names are read now, before deferring, so the queued delete uses the
        // selection as it was at click time.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        // IsDeleting is set before queuing. Background priority runs below input and render work,
        // so the busy state can be drawn before the deletion runs.
        family.IsDeleting = true;

        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
        {
            RunDeferred("DeleteFamily", () =>
                DeleteFamilyAfterBusyStateRenders(family, groupName, instanceName));
        }), DispatcherPriority.Background);
    }

    private void DeleteFamilyAfterBusyStateRenders(
        FamilyViewModel family, string groupName, string instanceName)
    {
        try
        {
            // Only _config is checked here; the removal itself is done by
            // RemoveSelectorFromSparseConfig, and IsDeleting is still cleared by the finally block
            // if this returns early.
            if (_config is null)
                return;

            CommitDraftEdit(RemoveSelectorFromSparseConfig(
                _config, groupName, instanceName, family.SelectorIndex));
        }
        finally
        {
            family.IsDeleting = false;
        }
    }

    private static IReadOnlyList<InstanceMapping> AddSelectorToInstance(
        IReadOnlyList<InstanceMapping> instances,
        string instanceName,
        ElementFamilySelector selector)
    {
        // Appends the selector at the end of each instance whose name matches ordinally; other
        // instances are returned as the same objects.
        return instances.Select(instance =>
            !string.Equals(
                instance.InstanceName, instanceName, StringComparison.Ordinal)
                ? instance
                : instance with
                {
                    ElementFamilySelectors =
                        [.. instance.ElementFamilySelectors, selector]
                }).ToArray();
    }

    private static IReadOnlyList<InstanceMapping> DuplicateSelectorInInstance(
        IReadOnlyList<InstanceMapping> instances, string instanceName, int selectorIndex)
    {
        return instances.Select(instance =>
            !string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal)
                ? instance
                : instance with { ElementFamilySelectors = DuplicateAt(instance.ElementFamilySelectors, selectorIndex) }).ToArray();
    }

    /// <summary>
    /// Inserts a copy directly after the selector at index, keeping all its settings but with
    /// ElementFamilies emptied and a new Guid Id. Example: [A, B, C] with index 1 gives [A, B, B',
    /// C]. An index below 0 or at least Count matches no i, so the result is an unchanged copy.
    /// </summary>
    private static IReadOnlyList<ElementFamilySelector> DuplicateAt(IReadOnlyList<ElementFamilySelector> selectors, int index)
    {
        // Capacity is Count + 1 because at most one copy is added.
        var result = new List<ElementFamilySelector>(selectors.Count + 1);
        for (var i = 0; i < selectors.Count; i++)
        {
            result.Add(selectors[i]);
            if (i == index)
                result.Add(selectors[i] with
                {
                    ElementFamilies = [],
                    Id = Guid.NewGuid().ToString()
                });
        }
        return result;
    }

    /// <summary>
    /// Builds a selector from two empty collections, two nulls and a fresh Guid string as its last
    /// argument.
    /// </summary>
    private static ElementFamilySelector CreateBlankElementFamilySelector()
        => new(
            [],
            [],
            null,
            null,
            Guid.NewGuid().ToString());

    private void SetFamilyUseStandardPlacement(
        FamilyViewModel family, bool useStandardPlacement)
    {
        if (SelectedInstance is null || _config?.Groups is null)
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        _preferredSelectorIndex = family.SelectorIndex;
        // Only true is stored; turning the option off stores null, which leaves the field absent
        // rather than writing false.
        var stored = useStandardPlacement ? true : (bool?)null;
        var groups = _config.Groups.Select(group =>
            !string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group
                : group with
                {
                    Instances = UpdateSelectorInInstance(
                        group.Instances,
                        instanceName,
                        family.SelectorIndex,
                        selector => selector with
                        {
                            UseStandardPlacement = stored
                        })
                }).ToArray();

        CommitDraftEdit(_config with { Groups = groups });
    }

    private void SetFamilyPipeFlow(FamilyViewModel family, PipeFlow flow)
    {
        if (SelectedInstance is null || _config?.Groups is null)
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        // The edited selector's index is recorded before the commit, as in the standard placement
        // setter.
        _preferredSelectorIndex = family.SelectorIndex;
        var groups = _config.Groups.Select(group =>
            !string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group
                : group with
                {
                    Instances = UpdateSelectorInInstance(
                        group.Instances,
                        instanceName,
                        family.SelectorIndex,
                        selector => PipeFlowSwitch.Apply(selector, instanceName, flow))
                }).ToArray();

        CommitDraftEdit(_config with { Groups = groups });
    }

    private void SetFamilyEnabled(FamilyViewModel family, bool isEnabled)
    {
        if (SelectedInstance is null || _config?.Groups is null)
            return;

        // Names are captured before the callback is handed to SafeCallback.FireAndForget, so the
        // edit targets the instance selected when the switch changed.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        SafeCallback.FireAndForget(
            "ConfigEditor.ElementSetup.SetFamilyEnabled",
            () =>
            {
                SetFamilyEnabledAfterSwitchFeedback(family, isEnabled, groupName, instanceName);
                // The work is synchronous, so the callback returns an already completed task.
                return Task.CompletedTask;
            },
            null);
    }

    private void SetFamilyEnabledAfterSwitchFeedback(
        FamilyViewModel family, bool isEnabled, string groupName, string instanceName)
    {
        // Checks disposal and config again when the callback runs, and does nothing if either has
        // changed.
        if (_isDisposed || _config?.Groups is null)
            return;

        // The inverse of the standard placement rule: enabled is stored as null, so only a
        // disabled selector writes false.
        var isEnabledStored = isEnabled ? null : (bool?)false;
        var groups = _config.Groups.Select(group =>
            !string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group
                : group with
                {
                    Instances = UpdateSelectorInInstance(
                        group.Instances,
                        instanceName,
                        family.SelectorIndex,
                        selector => selector with { IsEnabled = isEnabledStored })
                }).ToArray();

        CommitDraftEdit(_config with { Groups = groups });
    }

    private static IReadOnlyList<InstanceMapping> UpdateSelectorInInstance(
        IReadOnlyList<InstanceMapping> instances,
        string instanceName,
        int selectorIndex,
        Func<ElementFamilySelector, ElementFamilySelector> updateSelector)
    {
        // Only the selector at selectorIndex in each matching instance is passed through
        // updateSelector; an out-of-range index leaves every selector as it was, though the arrays
        // are still rebuilt.
        return instances.Select(instance =>
            !string.Equals(
                instance.InstanceName, instanceName, StringComparison.Ordinal)
                ? instance
                : instance with
                {
                    ElementFamilySelectors = instance.ElementFamilySelectors
                        .Select((selector, index) =>
                            index != selectorIndex ? selector : updateSelector(selector))
                        .ToArray()
                }).ToArray();
    }

    private static ElementFamilySelector SetContentBindingState(
        ElementFamilySelector selector,
        string contentTypeName,
        bool isEnabled,
        EditorContentBinding? defaultBinding)
    {
        // ToList gives a mutable list, which EnsureStandaloneCard changes in place; its return
        // value is not used here.
        var cards = BuildEditorBindingCards(selector).ToList();
        var cardIndex = FindCardIndex(cards, defaultBinding?.PhysicalBindingId, contentTypeName);
        // When no card covers the content type, a disabled card with a null BindingId is made from
        // the default binding, with empty tag names if there is none, so the enable and disable
        // paths always have a current card to work from.
        var currentCard = cardIndex >= 0
            ? cards[cardIndex]
            : new EditorBindingCard(
                null,
                defaultBinding?.TagFamilyName ?? string.Empty,
                defaultBinding?.TagFamilyTypeName ?? string.Empty,
                false,
                [new EditorCardContent(contentTypeName, defaultBinding?.TriggerSettings)]);

        if (isEnabled)
        {
            EnsureStandaloneCard(cards, contentTypeName, currentCard, defaultBinding, selector);
            return SerializeEditorBindingCards(selector, cards);
        }

        // Disabling also returns override settings, which SerializeEditorBindingCards applies last
        // for this content type.
        var (disabledCards, overrideAtomicSettings) = DisableContentTypeInCards(
            cards, selector, contentTypeName, currentCard, defaultBinding);
        return SerializeEditorBindingCards(selector, disabledCards, overrideAtomicSettings);
    }

    private static IReadOnlyList<EditorBindingCard> BuildEditorBindingCards(
        ElementFamilySelector selector)
    {
        var settingsByContentType = BuildAtomicTriggerSettingsMap(selector);
        // Each physical binding becomes cards that reuse its Id, tag family names and IsEnabled,
        // with trigger settings looked up per content type in the selector's atomic settings map;
        // a missing entry gives null settings.
        return selector.PhysicalTagBindings.SelectMany<PhysicalTagBindingJson, EditorBindingCard>(physicalBinding =>
        {
            if (physicalBinding.CoveredContentTypes.Count > 0)
            {
                return [new EditorBindingCard(
                    physicalBinding.Id,
                    physicalBinding.TagFamilyName,
                    physicalBinding.TagFamilyTypeName,
                    physicalBinding.IsEnabled,
                    physicalBinding.CoveredContentTypes.Select(contentType =>
                        new EditorCardContent(
                            contentType,
                            settingsByContentType.GetValueOrDefault(contentType))).ToArray())
                    { AllowIncompleteTag = physicalBinding.AllowIncompleteTag == true }];
            }

            var contentCards = physicalBinding.CoveredContentTypes
                .OrderBy(contentType => string.Equals(
                    contentType, DuctContentTypes.StraightDuct, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(contentType => contentType, StringComparer.Ordinal)
                .ToArray();

            // For a binding that covers no content types, this returns one card with an empty
            // content list.
            if (contentCards.Length < 2)
                return [new EditorBindingCard(
                    physicalBinding.Id,
                    physicalBinding.TagFamilyName,
                    physicalBinding.TagFamilyTypeName,
                    physicalBinding.IsEnabled,
                    contentCards.Select(contentType =>
                        new EditorCardContent(
                            contentType,
                            settingsByContentType.GetValueOrDefault(contentType)))
                        .ToArray())];

            return [.. contentCards.Select(contentType => new EditorBindingCard(
                physicalBinding.Id,
                physicalBinding.TagFamilyName,
                physicalBinding.TagFamilyTypeName,
                physicalBinding.IsEnabled ?? true,
                [new EditorCardContent(
                    contentType,
                    settingsByContentType.GetValueOrDefault(contentType))]))];
        }).ToArray();
    }

    private static int FindCardIndex(
        IReadOnlyList<EditorBindingCard> cards, string? bindingId, string contentTypeName)
    {
        // Cards can share an Id, so an Id match must also list the content type. The content type
        // fallback only runs when no card carries both.
        if (!string.IsNullOrWhiteSpace(bindingId))
        {
            // FirstOrDefault yields a default tuple with a null card when nothing matches, which
            // is how the Id step falls through.
            var match = cards
                .Select((card, index) => (card, index))
                .FirstOrDefault(item => string.Equals(
                    item.card.BindingId,
                    bindingId,
                    StringComparison.Ordinal) && item.card.ContentTypes.Any(content =>
                    string.Equals(content.ContentType, contentTypeName, StringComparison.Ordinal)));
            if (match.card is not null)
                return match.index;
        }

        // Returns the index of the first card listing the type, or -1. Example: for cards [{X},
        // {A, B}] and type B with no Id, the result is 1.
        return cards
            .Select((card, index) => (card, index))
            .Where(item => item.card.ContentTypes.Any(content =>
                string.Equals(content.ContentType, contentTypeName, StringComparison.Ordinal)))
            .Select(item => item.index)
            .DefaultIfEmpty(-1)
            .First();
    }

    private static EditorBindingCard EnsureStandaloneCard(
        IList<EditorBindingCard> cards,
        string contentTypeName,
        EditorBindingCard currentCard,
        EditorContentBinding? defaultBinding,
        ElementFamilySelector selector)
    {
        // FindCardIndex takes a read-only list, so the IList is copied to an array for the search.
        var cardIndex = FindCardIndex(
            cards.ToArray(),
            currentCard.BindingId,
            contentTypeName);
        // The default binding's trigger settings come first here, then the current card's;
        // disabling uses the opposite order.
        var settings = defaultBinding?.TriggerSettings
            ?? currentCard.ContentTypes
                .FirstOrDefault(content => string.Equals(
                    content.ContentType,
                    contentTypeName,
                    StringComparison.Ordinal))?.TriggerSettings;

        // With no card for the type, a new enabled card gets a fresh binding Id and the default
        // tag names, or empty names, which SerializeEditorBindingCards then leaves out of
        // PhysicalTagBindings.
        if (cardIndex < 0)
        {
            var standalone = new EditorBindingCard(
                CreatePhysicalBindingId(selector, contentTypeName),
                defaultBinding?.TagFamilyName ?? string.Empty,
                defaultBinding?.TagFamilyTypeName ?? string.Empty,
                null,
                [new EditorCardContent(contentTypeName, settings)]);
            cards.Add(standalone);
            return standalone;
        }

        var existing = cards[cardIndex];
        // A card holding only this type is rewritten in place: it keeps its Id or gets a new one,
        // takes the default tag names when given, and has IsEnabled reset to null.
        if (existing.ContentTypes.Count == 1)
        {
            var updated = existing with
            {
                BindingId = existing.BindingId ?? CreatePhysicalBindingId(
                    selector,
                    contentTypeName),
                TagFamilyName = defaultBinding?.TagFamilyName ?? existing.TagFamilyName,
                TagFamilyTypeName = defaultBinding?.TagFamilyTypeName ?? existing.TagFamilyTypeName,
                IsEnabled = null,
                ContentTypes = [new EditorCardContent(contentTypeName, settings)]
            };
            cards[cardIndex] = updated;
            return updated;
        }

        // A card that shares several content types is returned as it is, so enabling a type inside
        // a shared card changes nothing.
        return existing;
    }

    private static (
        IReadOnlyList<EditorBindingCard> Cards,
        IReadOnlyDictionary<string, DuctAtomicTriggerSettingsJson> AtomicSettings)
        DisableContentTypeInCards(
            IReadOnlyList<EditorBindingCard> cards,
            ElementFamilySelector selector,
            string contentTypeName,
            EditorBindingCard currentCard,
            EditorContentBinding? defaultBinding)
    {
        var updatedCards = cards.ToList();
        var cardIndex = FindCardIndex(updatedCards, currentCard.BindingId, contentTypeName);
        var overrideAtomicSettings = new Dictionary<string, DuctAtomicTriggerSettingsJson>(
            StringComparer.Ordinal);
        // The current card's settings for the type come first, then the default binding's; the
        // result may be null and is still stored as the override.
        var settings = currentCard.ContentTypes
            .FirstOrDefault(content => string.Equals(
                content.ContentType,
                contentTypeName,
                StringComparison.Ordinal))?.TriggerSettings ?? defaultBinding?.TriggerSettings;
        overrideAtomicSettings[contentTypeName] = settings!;

        // With no card for the type, a disabled card with a fresh binding Id is appended.
        if (cardIndex < 0)
        {
            updatedCards.Add(new EditorBindingCard(
                CreatePhysicalBindingId(selector, contentTypeName),
                defaultBinding?.TagFamilyName ?? string.Empty,
                defaultBinding?.TagFamilyTypeName ?? string.Empty,
                false,
                [new EditorCardContent(contentTypeName, settings)]));
            return (updatedCards, overrideAtomicSettings);
        }

        var existing = updatedCards[cardIndex];
        // A card holding only this type keeps its Id, tag names and settings and is just marked
        // disabled.
        if (existing.ContentTypes.Count == 1)
        {
            updatedCards[cardIndex] = existing with { IsEnabled = false };
            return (updatedCards, overrideAtomicSettings);
        }

        // A shared card is split: the type is removed from it and a disabled card with a fresh Id
        // and the same tag family names is inserted right after it. Example: disabling B in card
        // {A, B} gives {A} followed by a disabled {B}.
        var remainingContents = existing.ContentTypes
            .Where(content => !string.Equals(
                content.ContentType,
                contentTypeName,
                StringComparison.Ordinal))
            .ToArray();
        updatedCards[cardIndex] = existing with { ContentTypes = remainingContents };
        updatedCards.Insert(cardIndex + 1, new EditorBindingCard(
            CreatePhysicalBindingId(selector, contentTypeName),
            existing.TagFamilyName,
            existing.TagFamilyTypeName,
            false,
            [new EditorCardContent(contentTypeName, settings)]));

        return (updatedCards, overrideAtomicSettings);
    }

    private static ElementFamilySelector SerializeEditorBindingCards(
        ElementFamilySelector selector,
        IReadOnlyList<EditorBindingCard> cards,
        IReadOnlyDictionary<string, DuctAtomicTriggerSettingsJson>? overrideAtomicSettings = null)
    {
        // Cards missing either tag family name or tag type name are not written as physical
        // bindings, but their content settings still feed the atomic settings below.
        var physicalBindings = cards
            .Where(card => card.TagFamilyName.Length > 0 && card.TagFamilyTypeName.Length > 0)
            .Select(card => new PhysicalTagBindingJson(
                card.BindingId,
                card.ContentTypes.Select(content => content.ContentType).ToArray(),
                card.TagFamilyName,
                card.TagFamilyTypeName,
                card.IsEnabled)
            {
                AllowIncompleteTag = card.AllowIncompleteTag ? true : null
            })
            .ToArray();

        // Precedence, lowest first: settings already on the selector, then each card's content
        // settings, then the overrides. A card content with null settings replaces a stored entry
        // with null.
        var settingsByContentType = new Dictionary<string, DuctAtomicTriggerSettingsJson>(
            StringComparer.Ordinal);
        if (selector.AtomicTriggerSettings is not null)
        {
            foreach (var item in selector.AtomicTriggerSettings)
                settingsByContentType[item.ContentType] = item.TriggerSettings;
        }

        foreach (var card in cards)
        {
            foreach (var content in card.ContentTypes)
                settingsByContentType[content.ContentType] = content.TriggerSettings!;
        }

        if (overrideAtomicSettings is not null)
        {
            foreach (var (contentType, settings) in overrideAtomicSettings)
                settingsByContentType[contentType] = settings;
        }

        // Only known content type names are kept. An empty result is stored as
        // null rather than an empty array.
        var atomicSettings = settingsByContentType
            .Where(item => Enum.TryParse<ContentType>(item.Key, true, out _))
            .Select(item => new AtomicContentTriggerSettingsJson(
                item.Key,
                item.Value))
            .ToArray();

        return selector with
        {
            PhysicalTagBindings = physicalBindings,
            AtomicTriggerSettings = atomicSettings.Length == 0 ? null : atomicSettings
        };
    }
}
