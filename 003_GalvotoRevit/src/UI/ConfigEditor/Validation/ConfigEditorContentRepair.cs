/*
 * Returns a copy of the draft with one content type removed from a single selector, or null when
 * the target cannot be repaired. The group, instance and selector are found by exact ordinal match
 * on name or id, while the content type is matched ignoring case. The copy is rebuilt level by
 * level with with-expressions, replacing only the item at each found index, so the draft passed in
 * is not modified. Null covers the wrong field name, blank target parts, null groups, a path that
 * does not match, and a content type that is not present.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor.Validation;

/// <summary>
/// Pure repair action for a removable content type target.
/// Removes one content type from its bindings; drops emptied bindings or trigger settings.
/// </summary>
public static class ConfigEditorContentRepair
{
    /// <summary>Target field name that marks an issue this repair can handle.</summary>
    public const string RemovableContentField = "RemovableContentType";

    public static TagMappingConfiguration? RemoveContent(TagMappingConfiguration draft, ConfigEditorIssueTarget target)
    {
        Guard.ThrowIfNull(draft, nameof(draft));
        Guard.ThrowIfNull(target, nameof(target));
        // Every target part must be non-blank; a missing one means this issue is not this repair's
        // to handle.
        if (target.FieldName != RemovableContentField
            || string.IsNullOrWhiteSpace(target.ContentType)
            || string.IsNullOrWhiteSpace(target.ElementGroup)
            || string.IsNullOrWhiteSpace(target.InstanceName)
            || string.IsNullOrWhiteSpace(target.SelectorId)
            || draft.Groups is null)
        {
            return null;
        }

        // If names are duplicated, the first match is used, and the same index is replaced when
        // rebuilding.
        var groupIndex = draft.Groups.ToList().FindIndex(item => string.Equals(item.ElementGroup, target.ElementGroup, StringComparison.Ordinal));
        if (groupIndex < 0)
        {
            return null;
        }

        var group = draft.Groups[groupIndex];
        var instanceIndex = group.Instances.ToList().FindIndex(item => string.Equals(item.InstanceName, target.InstanceName, StringComparison.Ordinal));
        if (instanceIndex < 0)
        {
            return null;
        }

        var instance = group.Instances[instanceIndex];
        var selectorIndex = instance.ElementFamilySelectors.ToList().FindIndex(item => string.Equals(item.Id, target.SelectorId, StringComparison.Ordinal));
        if (selectorIndex < 0)
        {
            return null;
        }

        var selector = instance.ElementFamilySelectors[selectorIndex];
        // The content type must appear in a binding or a trigger setting first, so null means
        // "nothing to remove" instead of returning a copy with no change.
        var removes = selector.PhysicalTagBindings.Any(binding => binding.CoveredContentTypes.Any(contentType => string.Equals(contentType, target.ContentType, StringComparison.OrdinalIgnoreCase)))
            || (selector.AtomicTriggerSettings?.Any(setting => string.Equals(setting.ContentType, target.ContentType, StringComparison.OrdinalIgnoreCase)) ?? false);
        if (removes is false)
        {
            return null;
        }

        // A binding covering ["A","B"] with target "a" keeps ["B"], while a binding covering only
        // ["A"] is dropped. Matching trigger settings are removed, and null settings stay null.
        var repairedSelector = selector with
        {
            PhysicalTagBindings = selector.PhysicalTagBindings
                .Select(binding => binding with
                {
                    CoveredContentTypes = binding.CoveredContentTypes.Where(contentType => !string.Equals(contentType, target.ContentType, StringComparison.OrdinalIgnoreCase)).ToArray()
                })
                .Where(binding => binding.CoveredContentTypes.Count > 0)
                .ToArray(),
            AtomicTriggerSettings = selector.AtomicTriggerSettings?
                .Where(setting => !string.Equals(setting.ContentType, target.ContentType, StringComparison.OrdinalIgnoreCase))
                .ToArray()
        };

        // Replacing by index keeps the other selectors in place and in their original order.
        var repairedInstance = instance with
        {
            ElementFamilySelectors = instance.ElementFamilySelectors
                .Select((item, index) => index == selectorIndex ? repairedSelector : item)
                .ToArray()
        };
        var repairedGroup = group with
        {
            Instances = group.Instances
                .Select((item, index) => index == instanceIndex ? repairedInstance : item)
                .ToArray()
        };
        // The groups are rebuilt as an array with only the repaired group swapped in.
        return draft with
        {
            Groups = draft.Groups
                .Select((item, index) => index == groupIndex ? repairedGroup : item)
                .ToArray()
        };
    }
}
