using System.Text.Json;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// The rule for ids on a current-format configuration, and the legacy upgrade path that fills
/// missing selector/binding ids.
///
/// For a current-format file a blank id is damage, and the fix is a fresh preset rather than
/// an id invented over the file's content.
/// </summary>
public static class MappingIdentity
{
    /// <summary>A new opaque id in GUID text form.</summary>
    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>
    /// True when any selector or physical binding in the configuration has no id. Check
    /// <see cref="TagMappingSchema.IsCurrent(TagMappingConfiguration?)"/> first: on a legacy
    /// envelope these are pre-identity fields by definition, and
    /// <see cref="AssignMissingIds"/> is how they are identified.
    /// </summary>
    public static bool HasBlankIds(TagMappingConfiguration config)
    {
        Guard.ThrowIfNull(config);

        // A null list at any level counts as empty, so a configuration with no groups has no blank
        // ids. A whitespace-only id counts as blank.
        foreach (var group in config.Groups ?? Array.Empty<GroupMapping>())
        {
            foreach (var instance in group.Instances ?? Array.Empty<InstanceMapping>())
            {
                foreach (var selector in instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
                {
                    if (string.IsNullOrWhiteSpace(selector.Id))
                    {
                        return true;
                    }

                    foreach (var binding in selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>())
                    {
                        if (string.IsNullOrWhiteSpace(binding.Id))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fills every missing selector and binding id with a fresh one. Meant for a legacy
    /// configuration during its upgrade.
    /// </summary>
    /// <returns>The patched configuration and whether anything changed.</returns>
    public static TagMappingConfiguration AssignMissingIds(TagMappingConfiguration config, out bool changed)
    {
        Guard.ThrowIfNull(config);

        // Copy-on-write at every level. An array is copied only when something beneath it changed,
        // so untouched groups, instances, selectors and bindings keep their identity. A single
        // blank binding id in one group yields a new groups array in which only that group's chain
        // is new.
        changed = false;
        var groups = config.Groups ?? Array.Empty<GroupMapping>();
        GroupMapping[]? patchedGroups = null;

        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            var instances = group.Instances ?? Array.Empty<InstanceMapping>();
            InstanceMapping[]? patchedInstances = null;

            for (var instanceIndex = 0; instanceIndex < instances.Count; instanceIndex++)
            {
                var instance = instances[instanceIndex];
                var selectors = instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>();
                ElementFamilySelector[]? patchedSelectors = null;

                for (var selectorIndex = 0; selectorIndex < selectors.Count; selectorIndex++)
                {
                    var selector = selectors[selectorIndex];
                    var selectorId = selector.Id;
                    var selectorChanged = false;
                    if (string.IsNullOrWhiteSpace(selectorId))
                    {
                        selectorId = NewId();
                        selectorChanged = true;
                    }

                    var bindings = selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>();
                    PhysicalTagBindingJson[]? patchedBindings = null;
                    for (var bindingIndex = 0; bindingIndex < bindings.Count; bindingIndex++)
                    {
                        var binding = bindings[bindingIndex];
                        if (string.IsNullOrWhiteSpace(binding.Id))
                        {
                            // The binding array is copied at the first blank binding, and later
                            // blanks are patched in that same copy.
                            patchedBindings ??= [.. bindings];
                            patchedBindings[bindingIndex] = binding with { Id = NewId() };
                        }
                    }

                    if (selectorChanged || patchedBindings is not null)
                    {
                        patchedSelectors ??= [.. selectors];
                        // When only the selector id was filled, a null binding list is written
                        // back as an empty one.
                        patchedSelectors[selectorIndex] = selector with { Id = selectorId, PhysicalTagBindings = patchedBindings ?? bindings };
                    }
                }

                if (patchedSelectors is not null)
                {
                    patchedInstances ??= [.. instances];
                    patchedInstances[instanceIndex] = instance with { ElementFamilySelectors = patchedSelectors };
                }
            }

            if (patchedInstances is not null)
            {
                patchedGroups ??= [.. groups];
                patchedGroups[groupIndex] = group with { Instances = patchedInstances };
            }
        }

        // A configuration with nothing to fill is returned as the same instance, and changed stays
        // false.
        if (patchedGroups is null)
        {
            return config;
        }

        changed = true;
        return config with { Groups = patchedGroups };
    }

    /// <summary>
    /// Fails loudly on a configuration that reaches an endpoint while still carrying ids the
    /// loader must not invent.
    /// </summary>
    public static void ThrowIfBlankIds(TagMappingConfiguration config, string sourceDescription)
    {
        // Does nothing when every selector and binding already has an id.
        if (!HasBlankIds(config))
        {
            return;
        }

        throw new InvalidOperationException($"This config cannot be used. '{sourceDescription}' is missing selector or binding ids. Create a new preset, or contact the founders if you need this one recovered.");
    }
}
