/*
 * Builds editor cards from the stored tag bindings and writes editor changes back as new immutable
 * config records. BuildSelectorBindingCards turns each binding into one card. A disabled binding
 * covering several content types becomes one disabled card per content type instead. Each card
 * content gets trigger settings looked up by content type name. SplitStandaloneContentTypeToCard
 * copies the model with `with`, rebuilding only the matching group's selector, and passes the
 * result to ConfigDataChanged. LoadFromConfig builds the ignored-family rows in catalog group
 * order, then refreshes the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    // Toggle switch: wait for the switch animation to finish, then apply the
    // change as a separate low-priority dispatcher operation.
    private async Task ApplyFamilyEnabledWithFeedbackAsync(
        FamilyViewModel family, bool isEnabled, string groupName, string instanceName)
    {
        await Task.Delay(ToggleSwitchFeedbackDelayMs);
        // Background priority runs the change after pending input and render work, so the switch
        // can finish drawing first.
        await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(
            () => RunDeferred(
                "SetFamilyEnabledAfterSwitchFeedback",
                () => SetFamilyEnabledAfterSwitchFeedback(family, isEnabled, groupName, instanceName)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    public static IReadOnlyList<EditorBindingCard> BuildSelectorBindingCards(
        IReadOnlyList<PhysicalTagBindingJson>? bindings,
        ElementFamilySelector selector,
        IReadOnlyDictionary<string, DuctAtomicTriggerSettingsJson>? settingsByContentType)
    {
        // A null map becomes an empty one, so every lookup below misses and the content gets null
        // settings.
        settingsByContentType ??= new Dictionary<string, DuctAtomicTriggerSettingsJson>(StringComparer.Ordinal);

        return (bindings ?? Array.Empty<PhysicalTagBindingJson>())
            .SelectMany(binding =>
            {
                // Blank names are dropped and duplicates are merged case-sensitively. For example,
                // ["Supply", "", "Supply", "Return"] becomes ["Supply", "Return"].
                var coveredContents = binding.CoveredContentTypes
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

                // Only a binding explicitly set to false that has two or more distinct contents is
                // split; a null IsEnabled takes the single-card path.
                if (binding.IsEnabled == false && coveredContents.Length > 1)
                {
                    // A split card's id comes from CreatePhysicalBindingId(selector, contentType)
                    // rather than binding.Id, so each split card gets its own id.
                    return coveredContents.Select(contentType => new EditorBindingCard(
                        CreatePhysicalBindingId(selector, contentType),
                        binding.TagFamilyName,
                        binding.TagFamilyTypeName,
                        false,
                        new[]
                        {
                            new EditorCardContent(
                                contentType,
                                settingsByContentType.TryGetValue(contentType, out var settings) ? settings : null),
                        })
                    {
                        // A null AllowIncompleteTag is read as false.
                        AllowIncompleteTag = binding.AllowIncompleteTag == true,
                    });
                }

                // All other bindings give exactly one card that keeps the binding's id and
                // IsEnabled, even when its content list is empty.
                return new[]
                {
                    new EditorBindingCard(
                        binding.Id,
                        binding.TagFamilyName,
                        binding.TagFamilyTypeName,
                        binding.IsEnabled,
                        coveredContents.Select(contentType => new EditorCardContent(
                            contentType,
                            settingsByContentType.TryGetValue(contentType, out var settings) ? settings : null)).ToArray())
                    {
                        AllowIncompleteTag = binding.AllowIncompleteTag == true,
                    },
                };
            })
            .ToArray();
    }

    private void SplitStandaloneContentTypeToCard(Galvoto.Revit.UI.EditorLayout.SelectorCardViewModel selectorCard, ContentTypeViewModel draggedContentType, int insertIndex)
    {
        var groupName = selectorCard.GroupName;
        var instanceName = selectorCard.InstanceName;
        var selectorIndex = selectorCard.SelectorIndex;

        var updatedConfig = ConfigEditor.Model with
        {
            Groups = ConfigEditor.Model.Groups.Select(group =>
            {
                // Groups that don't match the name ordinally are returned unchanged, so only one
                // group is rebuilt.
                if (!string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal))
                    return group;

                return group with
                {
                    Instances = UpdateSelectorInInstance(
                        group.Instances,
                        instanceName,
                        selectorIndex,
                        selector => SplitContentTypeIntoStandaloneCard(selector, draggedContentType, insertIndex))
                };
            }).ToArray()
        };

        // The new config is handed on here; nothing above changes ConfigEditor.Model in place.
        ConfigDataChanged(updatedConfig);
    }

    private void LoadFromConfig(ConfigEditorViewModel configEditor)
    {
        var model = configEditor.Model;
        var groupOrder = Catalog.OrderedGroupNames.ToList();

        // A group missing from the catalog order gets IndexOf -1, which is mapped to int.MaxValue
        // so it sorts last. With order [A, B] and groups [X, B, A], the rows come out A, B, X.
        IgnoredTypes = model.IgnoredElementFamilies
            .OrderBy(i => groupOrder.IndexOf(i.ElementGroup) switch { < 0 => int.MaxValue, var idx => idx })
            .SelectMany(i => i.ElementFamilies.Select(f => new IgnoredFamilyRowViewModel(
                i.ElementGroup,
                GroupDisplayName(i.ElementGroup),
                f.ElementFamilyName,
                IgnoredTypeLines(i.ElementGroup, f),
                DeleteIgnoredFamily)))
            .ToArray();

        RefreshSelectedView();
    }
}
