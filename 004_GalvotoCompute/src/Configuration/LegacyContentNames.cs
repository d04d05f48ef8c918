/*
 * Rewrites a tag mapping configuration so that every use of the retired content name becomes
 * Identifier. One MigrationPass walks groups, then instances, then selectors, and then their
 * bindings, trigger settings and placement conventions. Each level hands back the very object it
 * was given when nothing beneath it changed, so parents compare references to decide whether to
 * rebuild. Leaf steps set the pass's shared Changed flag, which Migrate reports and uses to return
 * the untouched config when no retired name was found.
 */
namespace Galvoto.Compute.Configuration;

/// <summary>
/// Content names that no trigger produces any more, and the migration that follows.
///
/// `Mark` has no producer. A configuration that still asks for it results in every selector
/// pair that declared it being silently ignored. It is rewritten to `Identifier`.
/// </summary>
public static class LegacyContentNames
{
    private const string RetiredMark = "Mark";

    /// <summary>
    /// Trims and ignores case, so " mark " counts as retired; a null name never does.
    /// </summary>
    public static bool IsRetired(string? name) => string.Equals(name?.Trim(), RetiredMark, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites every trigger, binding interior and placement convention that names a retired
    /// content type, and reports whether anything changed.
    /// </summary>
    public static TagMappingConfiguration Migrate(TagMappingConfiguration config, out bool changed)
    {
        Guard.ThrowIfNull(config);

        // A fresh pass per call keeps Changed from carrying over from one configuration to the
        // next.
        var pass = new MigrationPass();
        var migrated = pass.Map(config.Groups, pass.MigrateGroup);

        changed = pass.Changed;
        return changed ? config with { Groups = migrated } : config;
    }

    /// <summary>
    /// Only the leaf migrators set Changed; the structural levels just propagate new references
    /// upward.
    /// </summary>
    private sealed class MigrationPass
    {
        public bool Changed { get; private set; }

        public IReadOnlyList<T>? Map<T>(IReadOnlyList<T>? items, Func<T, T> migrate) where T : class
        {
            if (items is null)
            {
                return null;
            }

            // The array is made only at the first item that migrates to a new reference, and the
            // earlier items are copied into it then. For [a, b, c] where only b changes, it is
            // allocated at i = 1 with a copied, then b' and c are stored. If no item changes, the
            // input list itself is returned.
            T[]? replacement = null;
            for (var i = 0; i < items.Count; i++)
            {
                var migrated = migrate(items[i]);
                if (replacement is null && !ReferenceEquals(migrated, items[i]))
                {
                    replacement = new T[items.Count];
                    for (var j = 0; j < i; j++)
                    {
                        replacement[j] = items[j];
                    }
                }

                if (replacement is not null)
                {
                    replacement[i] = migrated;
                }
            }

            return replacement ?? items;
        }

        public GroupMapping MigrateGroup(GroupMapping group)
        {
            var instances = Map(group.Instances, MigrateInstance);
            return ReferenceEquals(instances, group.Instances) ? group : group with { Instances = instances };
        }

        private InstanceMapping MigrateInstance(InstanceMapping instance)
        {
            var selectors = Map(instance.ElementFamilySelectors, MigrateSelector);
            var conventions = Map(instance.PlacementConventions, MigrateConvention);
            // Rebuilt when either child list came back as a new reference; a null list stays null
            // because Map returns null for it.
            return ReferenceEquals(selectors, instance.ElementFamilySelectors) && ReferenceEquals(conventions, instance.PlacementConventions)
                ? instance
                : instance with { ElementFamilySelectors = selectors, PlacementConventions = conventions };
        }

        private ElementFamilySelector MigrateSelector(ElementFamilySelector selector)
        {
            var bindings = Map(selector.PhysicalTagBindings, MigrateBinding);
            var triggerSettings = MigrateSettings(selector.AtomicTriggerSettings);
            var conventions = Map(selector.PlacementConventions, MigrateConvention);
            // All three child results must be the original references for the selector to be
            // reused unchanged.
            return ReferenceEquals(bindings, selector.PhysicalTagBindings) && ReferenceEquals(triggerSettings, selector.AtomicTriggerSettings) && ReferenceEquals(conventions, selector.PlacementConventions)
                ? selector
                : selector with { PhysicalTagBindings = bindings, AtomicTriggerSettings = triggerSettings, PlacementConventions = conventions };
        }

        private PhysicalTagBindingJson MigrateBinding(PhysicalTagBindingJson binding)
        {
            var covered = binding.CoveredContentTypes;
            if (covered is null || !covered.Any(IsRetired))
            {
                return binding;
            }

            Changed = true;
            // Retired names become Identifier and duplicates are dropped case-insensitively,
            // keeping the first position: ["Size", "Mark", "identifier"] becomes ["Size",
            // "Identifier"].
            var renamed = new List<string>(covered.Count);
            foreach (var name in covered)
            {
                var current = IsRetired(name) ? TagContentTypes.Identifier : name;
                if (!renamed.Contains(current, StringComparer.OrdinalIgnoreCase))
                {
                    renamed.Add(current);
                }
            }

            return binding with { CoveredContentTypes = renamed };
        }

        private IReadOnlyList<AtomicContentTriggerSettingsJson>? MigrateSettings(IReadOnlyList<AtomicContentTriggerSettingsJson>? settings)
        {
            if (settings is null || !settings.Any(setting => IsRetired(setting.ContentType)))
            {
                return settings;
            }

            Changed = true;
            // If an Identifier row already exists, every retired row is dropped. Otherwise the
            // first retired row is renamed in place and the flag then drops any later retired
            // rows, so the migration adds at most one Identifier row.
            var keepExistingIdentifier = settings.Any(setting => string.Equals(setting.ContentType, TagContentTypes.Identifier, StringComparison.OrdinalIgnoreCase));
            var migrated = new List<AtomicContentTriggerSettingsJson>(settings.Count);
            foreach (var setting in settings)
            {
                if (!IsRetired(setting.ContentType))
                {
                    migrated.Add(setting);
                    continue;
                }

                // A configuration that already has an identifier row, or one that was
                // hand-edited into that shape, must not end up with two.
                if (!keepExistingIdentifier)
                {
                    migrated.Add(setting with { ContentType = TagContentTypes.Identifier });
                    keepExistingIdentifier = true;
                }
            }

            return migrated;
        }

        private PlacementConventionJson MigrateConvention(PlacementConventionJson convention)
        {
            var priority = MigrateKeys(convention.ContentTypePriority);
            var bias = MigrateKeys(convention.ContentTypeBias);
            // A convention is rebuilt when its own content type is retired or when either key
            // table was replaced.
            if (!IsRetired(convention.ContentType) && ReferenceEquals(priority, convention.ContentTypePriority) && ReferenceEquals(bias, convention.ContentTypeBias))
            {
                return convention;
            }

            Changed = true;
            return convention with
            {
                ContentType = IsRetired(convention.ContentType) ? TagContentTypes.Identifier : convention.ContentType,
                ContentTypePriority = priority,
                ContentTypeBias = bias,
            };
        }

        private IReadOnlyDictionary<string, TValue>? MigrateKeys<TValue>(IReadOnlyDictionary<string, TValue>? table)
        {
            if (table is null || !table.Keys.Any(IsRetired))
            {
                return table;
            }

            Changed = true;
            // This dictionary uses the default case-sensitive comparer, but the Identifier check
            // below ignores case. So {"identifier": 3, "Mark": 1} becomes {"identifier": 3}, not a
            // table with two spellings.
            var migrated = new Dictionary<string, TValue>(table.Count);

            // Existing keys win over a retired key that migrates onto them.
            foreach (var (key, value) in table)
            {
                if (!IsRetired(key))
                {
                    migrated[key] = value;
                }
            }

            // Once a retired key has been written as Identifier, the check fails for any further
            // retired keys. Only the value of whichever retired key the table enumerates first
            // survives.
            foreach (var (key, value) in table)
            {
                if (IsRetired(key) && !migrated.Keys.Contains(TagContentTypes.Identifier, StringComparer.OrdinalIgnoreCase))
                {
                    migrated[TagContentTypes.Identifier] = value;
                }
            }

            return migrated;
        }
    }
}
