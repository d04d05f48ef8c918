/*
 * Builds and maintains the config editor's sidebar tree of element groups and their instances,
 * tracks which instance is selected, and exposes the pipe-leader and partial-support settings tied
 * to that selection. LoadGroups takes the catalog's groups, filtered for the current mapping
 * domain, and either reuses the existing nodes or rebuilds them. It then restores a preferred
 * selection and recomputes status badges from the configuration and the validation report. Setting
 * SelectedInstance clears the other selections, updates node flags, raises dependent notifications
 * and starts loading the instance's details. Setting edits copy the current configuration into a
 * draft and pass it through CommitDraftEdit, which normalizes the draft, hands it on and refreshes
 * the sidebar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Returns a configuration with the type added, built from record `with` copies, so the input
    /// is never mutated. Group, instance and family are matched by exact ordinal name. If a
    /// selector under that instance already lists the family, the type name is appended there.
    /// Otherwise a new selector with no tag bindings and a fresh GUID id is added. Example: family
    /// "F" with types ["A"] plus "B" gives ["A","B"].
    /// </summary>
    internal static TagMappingConfiguration AddUnclassifiedElementTypeToSparseConfig(
        TagMappingConfiguration config,
        string groupName,
        string instanceName,
        string familyName,
        string typeName)
    {
        GroupMapping? existingGroup = config.Groups?
            .FirstOrDefault(group => string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal));
        InstanceMapping? existingInstance = existingGroup?.Instances?
            .FirstOrDefault(instance => string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal));
        // Only the first selector that lists the family is considered, and later selectors naming
        // the same family are left alone.
        ElementFamilySelector? existingSelector = existingInstance?.ElementFamilySelectors?
            .FirstOrDefault(selector => selector.ElementFamilies.Any(family =>
                string.Equals(family.ElementFamilyName, familyName, StringComparison.Ordinal)));

        if (existingSelector is not null)
        {
            // This First cannot throw, because the selector was found by Any with the same
            // predicate.
            ElementFamilyTypes existingFamily = existingSelector.ElementFamilies.First(family =>
                string.Equals(family.ElementFamilyName, familyName, StringComparison.Ordinal));
            IReadOnlyList<string> typeNames = existingFamily.ElementFamilyTypeNames ?? Array.Empty<string>();
            // A list that already holds "*" or the exact type name returns the same config object,
            // so repeated calls do not add duplicates.
            if (typeNames.Contains("*", StringComparer.Ordinal) ||
                typeNames.Contains(typeName, StringComparer.Ordinal))
            {
                return config;
            }

            // ReferenceEquals picks out the one family object found above, so a second family
            // entry with the same name is not changed.
            ElementFamilySelector mergedSelector = existingSelector with
            {
                ElementFamilies = existingSelector.ElementFamilies
                    .Select(family => ReferenceEquals(family, existingFamily)
                        ? family with { ElementFamilyTypeNames = typeNames.Append(typeName).ToArray() }
                        : family)
                    .ToArray()
            };

            // Each level is copied and only the objects matched by reference are swapped in.
            // Groups and Instances are non-null here, because reaching this branch required
            // finding a selector through them.
            return config with
            {
                Groups = config.Groups.Select(group => ReferenceEquals(group, existingGroup)
                    ? group with
                    {
                        Instances = group.Instances.Select(instance => ReferenceEquals(instance, existingInstance)
                            ? instance with
                            {
                                ElementFamilySelectors = instance.ElementFamilySelectors
                                    .Select(selector => ReferenceEquals(selector, existingSelector)
                                        ? mergedSelector
                                        : selector)
                                    .ToArray()
                            }
                            : instance).ToArray()
                    }
                    : group).ToArray()
            };
        }

        // This path handles a group, instance or family that is not present yet.
        return AddSelectorToSparseConfig(
            config,
            groupName,
            instanceName,
            new ElementFamilySelector(
                new[] { new ElementFamilyTypes(familyName, new[] { typeName }) },
                Array.Empty<PhysicalTagBindingJson>(),
                Id: Guid.NewGuid().ToString()));
    }

    /// <summary>
    /// Every selection and detail collection is cleared first, so no family, content-type or tag
    /// state from the previous instance survives the reload.
    /// </summary>
    private void LoadGroups(string? preferredGroupName = null, string? preferredInstanceName = null)
    {
        ClearSelectedInstance();
        ClearUnclassifiedSelection();
        Families.Clear();
        FamilyTypeOptions.Clear();
        ContentTypes.Clear();
        ClearSelectedFamily();
        ClearSelectedContentType();
        ClearSelectedTagTypeOption();
        OnPropertyChanged(nameof(HeaderText));
        // The desired tree keeps only the groups visible in _mappingDomain, and the instances that
        // ShouldShowCatalogInstance allows, in catalog order.
        List<(ElementGroup Group, List<string> Instances)> desiredGroups = SoftwareCatalog.Groups
            .Where(group => ConfigEditorMappingScope.IsVisibleElementGroup(_mappingDomain, group.Group))
            .Select(group => (
            group.Group,
            Instances: group.Instances
                .Select(instance => instance.InstanceName)
                .Where(instanceName => ShouldShowCatalogInstance(group.Group, instanceName))
                .ToList()))
            .ToList();

        // Zip stops at the shorter sequence, so the count check comes first. When every group name
        // and its ordered instance names match, the existing node objects are kept and only their
        // flags are reset.
        if (Groups.Count == desiredGroups.Count &&
            Groups.Zip(desiredGroups, (node, group) => node.Name == group.Group.ToString() &&
                                                       node.Instances.Select(instance => instance.Name)
                                                           .SequenceEqual(group.Instances))
                .All(same => same))
        {
            foreach (GroupNode group in Groups)
            {
                group.IsExpanded = false;
                group.IsSelected = false;
                group.IsUnclassifiedSelected = false;
                foreach (InstanceNode instance in group.Instances)
                {
                    instance.IsSelected = false;
                }
            }
        }
        else
        {
            Groups.Clear();
            foreach ((ElementGroup group, List<string> instances) in desiredGroups)
            {
                GroupNode groupNode = new(group.ToString(), CatalogDisplayNames.ForGroup(group));
                foreach (string instanceName in instances)
                {
                    groupNode.Instances.Add(new(instanceName, CatalogDisplayNames.ForInstance(group, instanceName), groupNode));
                }

                Groups.Add(groupNode);
            }
        }

        // Unclassified counts are applied after the tree is settled, so the reused path and the
        // rebuilt path both get them.
        ApplyUnclassifiedCountsToGroups();

        // The preferred group is expanded even if the preferred instance is blank or not found.
        GroupNode? preferredGroup = string.IsNullOrWhiteSpace(preferredGroupName)
            ? null
            : Groups.FirstOrDefault(group => string.Equals(group.Name, preferredGroupName, StringComparison.Ordinal));
        if (preferredGroup is not null)
        {
            preferredGroup.IsExpanded = true;
            if (!string.IsNullOrWhiteSpace(preferredInstanceName))
            {
                InstanceNode? preferredInstance = preferredGroup.Instances
                    .FirstOrDefault(instance => string.Equals(instance.Name, preferredInstanceName, StringComparison.Ordinal));
                if (preferredInstance is not null)
                {
                    // Assigning through the property runs the full selection logic, including the
                    // detail load.
                    SelectedInstance = preferredInstance;
                }
            }
        }

        // The refreshes run after the selection is restored, so statuses reflect the final tree.
        RefreshIgnoredRows();
        RefreshSidebarStatuses();
    }

    /// <summary>
    /// Hides "Unclassified" only under MechanicalEquipment. An instance with that name in any other group
    /// is still shown.
    /// </summary>
    private static bool ShouldShowCatalogInstance(ElementGroup group, string instanceName) =>
        group != ElementGroup.MechanicalEquipment || !string.Equals(instanceName, "Unclassified", StringComparison.Ordinal);

    /// <summary>
    /// Holds the sidebar's group nodes. LoadGroups either keeps these node objects or replaces the
    /// whole contents.
    /// </summary>
    public ObservableCollection<GroupNode> Groups { get; }

    /// <summary>
    /// Other selections are cleared only when an instance is chosen, so setting null leaves the
    /// unclassified and ignored selections alone. The old node and its parent group are unmarked
    /// before the new ones are marked. For a new instance in the same group, the group flag is
    /// cleared and then set again.
    /// </summary>
    public InstanceNode? SelectedInstance
    {
        get => _selectedInstance;
        set
        {
            if (ReferenceEquals(_selectedInstance, value))
            {
                return;
            }

            if (value is not null)
            {
                ClearUnclassifiedSelection();
                ClearIgnoredSelection();
            }

            if (_selectedInstance is not null)
            {
                _selectedInstance.IsSelected = false;
                _selectedInstance.ParentGroup.IsSelected = false;
            }

            // Notifications and the detail load run only when SetProperty reports a change.
            if (SetProperty(ref _selectedInstance, value))
            {
                if (value is not null)
                {
                    value.IsSelected = true;
                    value.ParentGroup.IsSelected = true;
                    value.ParentGroup.IsExpanded = true;
                }

                OnPropertyChanged(nameof(HeaderText));
                OnPropertyChanged(nameof(IsInstanceSelected));
                OnPropertyChanged(nameof(ShowInstanceSelectionPrompt));
                OnPropertyChanged(nameof(ShowPipeLeaderConvention));
                OnPropertyChanged(nameof(PartialSupportNote));
                OnPropertyChanged(nameof(ShowPartialSupportNote));
                OnPropertyChanged(nameof(SelectedPipeLeaderConventionOption));
                OnPropertyChanged(nameof(AllowAngledPipeLeaders));
                // The detail load also starts when the selection becomes null.
                BeginLoadSelectedInstanceDetails();
            }
        }
    }

    /// <summary>
    /// A change here re-raises the availability of the add-family and delete-all-families actions
    /// and asks both commands to re-query CanExecute.
    /// </summary>
    public bool IsLoadingInstanceDetails
    {
        get => _isLoadingInstanceDetails;
        private set
        {
            if (!SetProperty(ref _isLoadingInstanceDetails, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanAddFamily));
            OnPropertyChanged(nameof(CanDeleteAllFamilies));
            ((DelegateCommand)AddFamilyCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)DeleteAllFamiliesCommand).RaiseCanExecuteChanged();
        }
    }

    public string? InstanceDetailsLoadError
    {
        get => _instanceDetailsLoadError;
        private set
        {
            if (SetProperty(ref _instanceDetailsLoadError, value))
            {
                OnPropertyChanged(nameof(HasInstanceDetailsLoadError));
            }
        }
    }

    public bool HasInstanceDetailsLoadError => !string.IsNullOrWhiteSpace(InstanceDetailsLoadError);
    public bool IsInstanceSelected => SelectedInstance is not null;

    /// <summary>
    /// The convention option is shown only when the parent group's name is exactly "Pipe".
    /// </summary>
    public bool ShowPipeLeaderConvention =>
        SelectedInstance is not null &&
        string.Equals(SelectedInstance.ParentGroup.Name, "Pipe", StringComparison.Ordinal);

    /// <summary>
    /// The runtime group is parsed from the parent group name, and a note is produced only for
    /// PipeFitting or DuctFitting. Tee, Wye and Cross get the supported-tag list. Transition gets
    /// fixed text in either fitting group, and any other instance gets null.
    /// </summary>
    public string? PartialSupportNote
    {
        get
        {
            ElementGroup? runtimeGroup = GetSelectedRuntimeGroup();
            if (SelectedInstance is null || runtimeGroup is not
                (ElementGroup.PipeFitting or ElementGroup.DuctFitting))
            {
                return null;
            }

            return SelectedInstance.Name switch
            {
                "Tee" or "Wye" or "Cross" => BranchFittingNote(runtimeGroup.Value, SelectedInstance.Name),
                "Transition" => "Arrow tags point the way you set them up here. They do not follow the duct's airflow yet.",
                _ => null
            };
        }
    }

    /// <summary>
    /// Supported content types are looked up for pressurized flow, mapped to display names and
    /// sorted ordinally. Example: two types give "Only A and B can be tagged on this fitting."
    /// </summary>
    private static string? BranchFittingNote(ElementGroup group, string instanceName)
    {
        string[] supportedTags = InstanceBehaviorRegistry
            .GetSupportedContentTypes(group, instanceName, PipeFlow.Pressurized)
            .Select(CatalogDisplayNames.ForContentType)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        return $"Only {JoinWithAnd(supportedTags)} can be tagged on this fitting. " +
               "Branch angles, branch sizes, and other branch values are not supported yet.";
    }

    public bool ShowPartialSupportNote => PartialSupportNote is not null;

    /// <summary>
    /// Example: ["A","B","C"] gives "A, B, and C", ["A","B"] gives "A and B", and an empty list
    /// gives an empty string.
    /// </summary>
    private static string JoinWithAnd(IReadOnlyList<string> items)
    {
        return items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            2 => $"{items[0]} and {items[1]}",
            _ => $"{string.Join(", ", items.Take(items.Count - 1))}, and {items[^1]}"
        };
    }

    /// <summary>
    /// The getter parses the stored JSON value, falling back to the default convention when it is
    /// absent. The setter ignores the call when there is no config or the display name is
    /// unchanged. A name that matches no convention resolves to the type's default value through
    /// FirstOrDefault.
    /// </summary>
    public string? SelectedPipeLeaderConventionOption
    {
        get => PipeLeaderConventions.DisplayName(
            PipeLeaderConventions.ParseOrDefault(_config?.PipeLeaderConvention));
        set
        {
            if (_config is null || string.Equals(value, SelectedPipeLeaderConventionOption, StringComparison.Ordinal))
            {
                return;
            }

            PipeLeaderConvention convention = PipeLeaderConventions.All.FirstOrDefault(candidate =>
                string.Equals(PipeLeaderConventions.DisplayName(candidate), value, StringComparison.Ordinal));
            // The `with { }` copy lets the draft be mutated without touching _config until the
            // commit.
            var draft = _config with { };
            draft.PipeLeaderConvention = PipeLeaderConventions.ToJson(convention);
            CommitDraftEdit(draft);
            // CommitDraftEdit raises this notification itself only when normalization yields a
            // config. Raising it here also covers the case where it yields null.
            OnPropertyChanged(nameof(SelectedPipeLeaderConventionOption));
        }
    }

    /// <summary>
    /// Reads as false when no configuration is loaded.
    /// </summary>
    public bool AllowAngledPipeLeaders
    {
        get => _config?.AllowAngledPipeLeaders ?? false;
        set
        {
            if (_config is null || value == AllowAngledPipeLeaders)
            {
                return;
            }

            var draft = _config with { };
            draft.AllowAngledPipeLeaders = value;
            CommitDraftEdit(draft);
            OnPropertyChanged(nameof(AllowAngledPipeLeaders));
        }
    }

    /// <summary>
    /// False when no configuration is loaded. Otherwise it depends on the style resolved from the
    /// whole configuration.
    /// </summary>
    public bool IsEmzPlacement => _config is not null &&
                                  PlacementStylePolicy.Resolve(_config) == PlacementStyle.Emz;

    /// <summary>
    /// The draft is normalized for the current mapping domain. If that yields null, _config is left
    /// null and none of the following steps run.
    /// </summary>
    private void CommitDraftEdit(TagMappingConfiguration draft)
    {
        _config = ConfigEditorMappingScope.Normalize(draft, _mappingDomain);
        if (_config is null)
        {
            return;
        }

        _replaceDraft(_config);
        OnPropertyChanged(nameof(SelectedPipeLeaderConventionOption));
        OnPropertyChanged(nameof(AllowAngledPipeLeaders));
        RefreshIgnoredRows();
        RefreshSidebarStatuses();
        SyncFamiliesFromCurrentInstance();
    }

    /// <summary>
    /// Active-mapping flags are computed from the AutoTagCopy derived from the configuration, not
    /// from _config directly. A group's severity is the higher of its diagnostic severity and
    /// Warning when it has unclassified elements. Example: no diagnostics and 3 unclassified
    /// elements gives Warning, while an error gives Blocking.
    /// </summary>
    private void RefreshSidebarStatuses()
    {
        TagMappingConfiguration? autoTagConfig = _config is null ? null : AutoTagCopy.From(_config);
        foreach (GroupNode group in Groups)
        {
            group.HasActiveMappings = HasActiveMappings(autoTagConfig, group.Name);
            SidebarIssueSeverity groupSeverity = GetIssueSeverity(group.Name, null);
            SidebarIssueSeverity unclassifiedSeverity = group.UnclassifiedCount > 0
                ? SidebarIssueSeverity.Warning
                : SidebarIssueSeverity.None;
            // Math.Max on the underlying integers relies on the numeric order of
            // SidebarIssueSeverity values.
            group.IssueSeverity = (SidebarIssueSeverity)Math.Max((int)groupSeverity, (int)unclassifiedSeverity);

            foreach (InstanceNode instance in group.Instances)
            {
                instance.HasActiveMappings = HasActiveMappings(autoTagConfig, group.Name, instance.Name);
                instance.IssueSeverity = GetIssueSeverity(group.Name, instance.Name);
            }
        }
    }

    /// <summary>
    /// A blank instanceName checks every instance in the group. The result is true if any selector
    /// holds an active tag binding, and null collections count as empty.
    /// </summary>
    private static bool HasActiveMappings(
        TagMappingConfiguration? autoTagConfig,
        string groupName,
        string? instanceName = null)
    {
        GroupMapping? group = autoTagConfig?.Groups?.FirstOrDefault(candidate =>
            string.Equals(candidate.ElementGroup, groupName, StringComparison.Ordinal));
        if (group?.Instances is null)
        {
            return false;
        }

        IEnumerable<InstanceMapping> instances = string.IsNullOrWhiteSpace(instanceName)
            ? group.Instances
            : group.Instances.Where(instance =>
                string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal));

        return instances.Any(instance => (instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
            .Any(selector => (selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>())
                .Any(binding => binding.IsActive)));
    }

    /// <summary>
    /// Builds a node id with only the group, or the group and instance, filled in, and asks the
    /// current report for diagnostics under it. Any error gives Blocking, and otherwise any warning
    /// gives Warning.
    /// </summary>
    private SidebarIssueSeverity GetIssueSeverity(string groupName, string? instanceName)
    {
        var nodeId = instanceName is null
            ? new MappingNodeId(groupName, null, null, null, null)
            : new MappingNodeId(groupName, instanceName, null, null, null);
        IReadOnlyList<Diagnostic> diagnostics = CurrentReport.Under(nodeId);
        if (diagnostics.Any(diagnostic => diagnostic.Severity == ValidationSeverity.Error))
        {
            return SidebarIssueSeverity.Blocking;
        }

        return diagnostics.Any(diagnostic => diagnostic.Severity == ValidationSeverity.Warning)
            ? SidebarIssueSeverity.Warning
            : SidebarIssueSeverity.None;
    }

    /// <summary>
    /// A blank name on either side never matches.
    /// </summary>
    internal static bool MatchesGroupTarget(ConfigEditorIssueTarget target, string groupName)
    {
        if (string.IsNullOrWhiteSpace(target.ElementGroup) || string.IsNullOrWhiteSpace(groupName))
        {
            return false;
        }

        return string.Equals(target.ElementGroup, groupName, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank instanceName means a group-level check, which matches any target. A target without
    /// an instance name does not match a specific instance.
    /// </summary>
    internal static bool MatchesInstanceTarget(ConfigEditorIssueTarget target, string? instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(target.InstanceName))
        {
            return false;
        }

        return string.Equals(target.InstanceName, instanceName, StringComparison.Ordinal);
    }

    /// <summary>
    /// With no selection the name is empty, TryParse fails and the result is null.
    /// </summary>
    private ElementGroup? GetSelectedRuntimeGroup() =>
        Enum.TryParse<ElementGroup>(GetSelectedConfigGroupName(), out ElementGroup group) ? group : null;

    private bool IsProjectElementTypeVisibleForCurrentSource(ProjectElementType type)
    {
        return true;
    }

    private bool IsProjectTagTypeVisibleForCurrentSource(ProjectTagType type)
    {
        return true;
    }

    private bool IsSelectorVisibleForCurrentSource(ElementFamilySelector selector)
    {
        return true;
    }

    /// <summary>
    /// Returns an empty string when no instance is selected, as does GetSelectedConfigInstanceName.
    /// </summary>
    private string GetSelectedConfigGroupName() => SelectedInstance?.ParentGroup.Name ?? string.Empty;

    private string GetSelectedConfigInstanceName() => SelectedInstance?.Name ?? string.Empty;
}
