using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.UI.ConfigEditor
{
    public sealed partial class ElementSetupViewModel : ObservableObject
    {
        /// <summary>
        /// Milliseconds. The three constants below are limits for this screen model and are not
        /// shown to users.
        /// </summary>
        private const int ToggleSwitchFeedbackDelayMs = 190;

        private const int SearchDebounceDelayMs = 250;

        private const int ConfirmationListLimit = 8;

        private readonly Action<TagMappingConfiguration> _replaceDraft;

        private readonly Action _publishDraftReport;

        private readonly Func<ValidationReport> _getReport;

        private readonly Func<ProjectSnapshot> _getProjectSnapshot;

        private readonly ElementSetupPreviews<ImageSource>? _previews;

        private readonly Func<string> _getEditingPresetName;

        private TagMappingConfiguration _config;

        /// <summary>
        /// Prefixes the operation name for SafeCallback. For example, "Reload" becomes
        /// "ConfigEditor.ElementSetup.Reload".
        /// </summary>
        private static void RunDeferred(string operation, Action action)
        {
            SafeCallback.Run("ConfigEditor.ElementSetup." + operation, action);
        }

        public ElementSetupViewModel(
            TagMappingConfiguration config,
            Action<TagMappingConfiguration> replaceDraft,
            Action publishDraftReport,
            Func<string> getEditingPresetName,
            Func<ProjectSnapshot> getProjectSnapshot,
            Func<ValidationReport>? getReport = null,
            TagMappingPresetDomain mappingDomain = TagMappingPresetDomain.HVAC,
            ElementSetupPreviews<ImageSource>? previews = null)
        {
            // The four delegates are required. getReport and previews may be omitted.
            _replaceDraft = replaceDraft ?? throw new ArgumentNullException(nameof(replaceDraft));
            _publishDraftReport = publishDraftReport ?? throw new ArgumentNullException(nameof(publishDraftReport));
            _getEditingPresetName = getEditingPresetName ?? throw new ArgumentNullException(nameof(getEditingPresetName));
            _getProjectSnapshot = getProjectSnapshot ?? throw new ArgumentNullException(nameof(getProjectSnapshot));
            // With no report source, this returns null. CurrentReport relies on that and swaps in
            // an empty report.
            _getReport = getReport ?? (() => null!);
            _mappingDomain = mappingDomain;
            _previews = previews;
            _config = config;
            Groups = new ObservableCollection<GroupNode>();
            // GetDefaultView returns the shared default view of the collection. Grouping and
            // filtering set here apply to every binding of FamilyTypeOptions that does not supply
            // its own view.
            FamilyTypeOptionsView = CollectionViewSource.GetDefaultView(FamilyTypeOptions);
            FamilyTypeOptionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ElementFamilyTypeOptionViewModel.PickerGroupKey)));
            FamilyTypeOptionsView.Filter = FilterFamilyTypeOption;
            TagTypeOptionsView = CollectionViewSource.GetDefaultView(TagTypeOptions);
            TagTypeOptionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TagTypeOptionViewModel.TagFamilyName)));
            TagTypeOptionsView.Filter = FilterTagTypeOption;
            AddFamilyCommand = new DelegateCommand(BeginAddFamilySelector, () => CanAddFamily);
            DeleteAllFamiliesCommand = new DelegateCommand(BeginDeleteAllFamilies, () => CanDeleteAllFamilies);
            ClearSelectedFamilyTypeCommand = new DelegateCommand(ClearSelectedFamilyType, () => CanClearSelectedFamilyType);
            ClearSelectedTagTypeCommand = new DelegateCommand(ClearSelectedContentTagBinding);
            ShowUnclassifiedCommand = new DelegateCommand(ShowFirstUnclassifiedGroup);
            DismissGenerationBannerCommand = new DelegateCommand(DismissGenerationBanner);
            DeleteAllUnclassifiedCommand = new DelegateCommand(DeleteAllUnclassified);
            InitializeIgnored();
            LoadGroups();
        }

        public ElementSetupPreviews<ImageSource>? Previews => _previews;

        public bool HasPreviews => _previews is not null;

        /// <summary>
        /// This is false when previews were not supplied.
        /// </summary>
        public bool CanPreviewInView => _previews?.CanReadView == true;

        public bool HasTagPreviews => CanPreviewInView;

        public string EditingPresetName => _getEditingPresetName();

        public void NotifyEditingPresetChanged() => OnPropertyChanged(nameof(EditingPresetName));

        public void ReloadDraft(TagMappingConfiguration config, TagMappingPresetDomain? domain = null)
        {
            // Names are captured before _config is replaced, so that LoadGroups can reselect the
            // same group and instance by name in the new draft.
            var previousGroup = SelectedInstance?.ParentGroup.Name;
            var previousInstance = SelectedInstance?.Name;
            // A null domain keeps the current mapping domain.
            if (domain is { } selectedDomain)
                _mappingDomain = selectedDomain;
            _config = config;
            LoadGroups(previousGroup, previousInstance);
            RaisePlacementStyleChanged();
        }

        public void RefreshValidationSurfaces()
        {
            RefreshSidebarStatuses();
            foreach (var family in Families)
                ApplyInlineIssuesToFamily(family);
        }

        private ValidationReport CurrentReport => _getReport() ?? new ValidationReport(Array.Empty<Diagnostic>());

        private bool _isGenerationBannerVisible;

        public bool IsGenerationBannerVisible
        {
            get => _isGenerationBannerVisible;
            private set => SetProperty(ref _isGenerationBannerVisible, value);
        }

        private string _generationBannerText = string.Empty;

        public string GenerationBannerText
        {
            get => _generationBannerText;
            private set => SetProperty(ref _generationBannerText, value);
        }

        private bool _generationBannerHasUnclassified;

        public bool GenerationBannerHasUnclassified
        {
            get => _generationBannerHasUnclassified;
            private set => SetProperty(ref _generationBannerHasUnclassified, value);
        }

        private int? _bannerMappedCount;

        private int? _bannerTotalCount;

        private bool _bannerDraftUnsaved;

        public ICommand ShowUnclassifiedCommand { get; }

        public ICommand DismissGenerationBannerCommand { get; }

        public ICommand DeleteAllUnclassifiedCommand { get; }

        public ObservableCollection<UnclassifiedElementViewModel> UnclassifiedElements { get; } = new();

        public GroupNode? SelectedUnclassifiedGroup => _selectedUnclassifiedGroup;

        public bool IsUnclassifiedSelected => _selectedUnclassifiedGroup is not null;

        public bool ShowUnclassifiedEmptyState =>
            IsUnclassifiedSelected && UnclassifiedElements.Count == 0;

        /// <summary>
        /// This sums rows across all groups, not just the selected bucket.
        /// </summary>
        public int UnclassifiedRemainingCount => _unclassifiedByGroup.Values.Sum(rows => rows.Count);

        private GroupNode? _selectedUnclassifiedGroup;

        /// <summary>
        /// Keys are group names compared ordinally, matching GroupNode.Name. A key exists only
        /// while its list has at least one row.
        /// </summary>
        private readonly Dictionary<string, List<UnclassifiedElementViewModel>> _unclassifiedByGroup =
            new(StringComparer.Ordinal);

        public void ShowGenerationBanner(string text, bool hasUnclassified)
        {
            // A text-only banner clears the counts. Later row removals then leave this text as it
            // is, because RefreshGenerationBannerFromCounts returns early.
            _bannerMappedCount = null;
            _bannerTotalCount = null;
            _bannerDraftUnsaved = false;
            GenerationBannerText = text ?? string.Empty;
            GenerationBannerHasUnclassified = hasUnclassified;
            IsGenerationBannerVisible = true;
        }

        public void ShowGenerationSummaryBanner(int mappedCount, int totalCount, bool draftUnsaved)
        {
            _bannerMappedCount = mappedCount;
            _bannerTotalCount = totalCount;
            _bannerDraftUnsaved = draftUnsaved;
            RefreshGenerationBannerFromCounts();
            IsGenerationBannerVisible = true;
        }

        private void RefreshGenerationBannerFromCounts()
        {
            // Without both counts, there is no summary to rebuild.
            if (_bannerMappedCount is not { } mappedCount || _bannerTotalCount is not { } totalCount)
                return;

            var unclassifiedCount = UnclassifiedRemainingCount;
            // For example, with 40 of 50 mapped and 6 rows left, the text is "Mapped 40 of 50
            // element types: 6 unclassified." With 40 of 50 mapped and 0 rows left, the text says
            // all unclassified elements were placed. With 50 of 50 mapped and 0 rows left, it is
            // "Mapped all 50 element types."
            var summary = unclassifiedCount > 0
                ? $"Mapped {mappedCount} of {totalCount} element types: {unclassifiedCount} unclassified."
                : mappedCount == totalCount
                    ? $"Mapped all {totalCount} element types."
                    : $"Mapped {mappedCount} of {totalCount} element types: all unclassified elements placed.";
            GenerationBannerText = _bannerDraftUnsaved
                ? summary + " This draft was not saved — save it to keep it."
                : summary;
            GenerationBannerHasUnclassified = unclassifiedCount > 0;
        }

        public void ReplaceUnclassifiedResidual(IReadOnlyList<UnclassifiedElementSeed> seeds)
        {
            Guard.ThrowIfNull(seeds, nameof(seeds));
            // The selection is dropped first, so that UnclassifiedElements does not keep showing
            // rows from the list being replaced.
            ClearUnclassifiedSelection();
            _unclassifiedByGroup.Clear();

            // Rows are appended in this order, so each group's list is sorted by usage count
            // (highest first), then by family name and type name (ordinal).
            var orderedSeeds = seeds
                .OrderByDescending(item => item.UsageCount)
                .ThenBy(item => item.FamilyName, StringComparer.Ordinal)
                .ThenBy(item => item.TypeName, StringComparer.Ordinal);

            foreach (var seed in orderedSeeds)
            {
                var group = Groups.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, seed.ElementGroup, StringComparison.Ordinal));
                // A seed whose group is not in Groups is dropped without notice.
                if (group is null)
                    continue;

                // The move targets are the group's instances in Groups order, with Ignored always
                // last.
                IReadOnlyList<MoveTarget> moveTargets =
                [
                    .. group.Instances.Select(instance => new InstanceMoveTarget(instance.Name, instance.DisplayName)),
                    new IgnoredMoveTarget(),
                ];

                if (!_unclassifiedByGroup.TryGetValue(seed.ElementGroup, out var rows))
                {
                    rows = new List<UnclassifiedElementViewModel>();
                    _unclassifiedByGroup[seed.ElementGroup] = rows;
                }

                rows.Add(new UnclassifiedElementViewModel(
                    seed.ElementGroup,
                    seed.FamilyName,
                    seed.TypeName,
                    seed.UsageCount,
                    seed.Rationale,
                    moveTargets,
                    MoveUnclassifiedElementTo,
                    DeleteUnclassifiedElement));
            }

            ApplyUnclassifiedCountsToGroups();
            RefreshSidebarStatuses();
            OnPropertyChanged(nameof(UnclassifiedRemainingCount));
        }

        /// <summary>
        /// This returns new seed objects ordered by group first, so the output is the same
        /// regardless of dictionary order.
        /// </summary>
        public IReadOnlyList<UnclassifiedElementSeed> SnapshotUnclassifiedResidual()
        {
            return _unclassifiedByGroup.Values
                .SelectMany(rows => rows)
                .Select(row => new UnclassifiedElementSeed(row.GroupName, row.FamilyName, row.TypeName, row.UsageCount, row.Rationale))
                .OrderBy(seed => seed.ElementGroup, StringComparer.Ordinal)
                .ThenByDescending(seed => seed.UsageCount)
                .ThenBy(seed => seed.FamilyName, StringComparer.Ordinal)
                .ThenBy(seed => seed.TypeName, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// ApplyUnclassifiedCountsToGroups runs after the clear, so every group's count drops to 0.
        /// </summary>
        public void ClearGenerationState()
        {
            ClearUnclassifiedSelection();
            _unclassifiedByGroup.Clear();
            IsGenerationBannerVisible = false;
            GenerationBannerText = string.Empty;
            GenerationBannerHasUnclassified = false;
            _bannerMappedCount = null;
            _bannerTotalCount = null;
            _bannerDraftUnsaved = false;
            ApplyUnclassifiedCountsToGroups();
            RefreshSidebarStatuses();
            OnPropertyChanged(nameof(UnclassifiedRemainingCount));
        }

        public void SelectUnclassifiedBucket(GroupNode group)
        {
            Guard.ThrowIfNull(group, nameof(group));
            // Reselecting the current bucket does nothing. This avoids rebuilding
            // UnclassifiedElements.
            if (ReferenceEquals(_selectedUnclassifiedGroup, group))
                return;

            // The unclassified bucket takes over the detail pane. Instance, ignored, family,
            // content-type and tag selections are all cleared first.
            ClearSelectedInstance();
            ClearIgnoredSelection();
            Families.Clear();
            ContentTypes.Clear();
            ClearSelectedFamily();
            ClearSelectedContentType();
            ClearSelectedTagTypeOption();

            // Only one bucket may carry the selected flags at a time.
            if (_selectedUnclassifiedGroup is not null)
            {
                _selectedUnclassifiedGroup.IsSelected = false;
                _selectedUnclassifiedGroup.IsUnclassifiedSelected = false;
            }

            _selectedUnclassifiedGroup = group;
            group.IsSelected = true;
            group.IsUnclassifiedSelected = true;
            group.IsExpanded = true;

            UnclassifiedElements.Clear();
            // The rows are the same objects held in _unclassifiedByGroup. Removals must update
            // both collections, as RemoveUnclassifiedRow does.
            if (_unclassifiedByGroup.TryGetValue(group.Name, out var rows))
            {
                foreach (var row in rows)
                    UnclassifiedElements.Add(row);
            }

            OnPropertyChanged(nameof(SelectedUnclassifiedGroup));
            OnPropertyChanged(nameof(IsUnclassifiedSelected));
            OnPropertyChanged(nameof(ShowInstanceSelectionPrompt));
            OnPropertyChanged(nameof(ShowUnclassifiedEmptyState));
            OnPropertyChanged(nameof(HeaderText));
        }

        private void ClearUnclassifiedSelection()
        {
            if (_selectedUnclassifiedGroup is null)
                return;

            _selectedUnclassifiedGroup.IsSelected = false;
            _selectedUnclassifiedGroup.IsUnclassifiedSelected = false;
            _selectedUnclassifiedGroup = null;
            UnclassifiedElements.Clear();
            OnPropertyChanged(nameof(SelectedUnclassifiedGroup));
            OnPropertyChanged(nameof(IsUnclassifiedSelected));
            OnPropertyChanged(nameof(ShowInstanceSelectionPrompt));
            OnPropertyChanged(nameof(ShowUnclassifiedEmptyState));
            OnPropertyChanged(nameof(HeaderText));
        }

        private void ShowFirstUnclassifiedGroup()
        {
            // The first group in Groups order that has rows is selected. Every group with rows is
            // expanded.
            var firstGroup = Groups.FirstOrDefault(candidate => candidate.UnclassifiedCount > 0);
            if (firstGroup is null)
                return;

            foreach (var group in Groups.Where(candidate => candidate.UnclassifiedCount > 0))
                group.IsExpanded = true;

            SelectUnclassifiedBucket(firstGroup);
        }

        private void DismissGenerationBanner()
        {
            IsGenerationBannerVisible = false;
        }

        private void ApplyUnclassifiedCountsToGroups()
        {
            // A group with no key gets 0. This resets counts after rows or whole groups are
            // removed.
            foreach (var group in Groups)
                group.UnclassifiedCount = _unclassifiedByGroup.TryGetValue(group.Name, out var rows) ? rows.Count : 0;
        }

        private void MoveUnclassifiedElementTo(UnclassifiedElementViewModel row, MoveTarget target)
        {
            // Ignored is handled before the config check, so ignoring still works when _config or
            // its groups are null.
            if (target is IgnoredMoveTarget)
            {
                MoveUnclassifiedElementToIgnored(row);
                return;
            }

            // In these cases the row stays in the list.
            if (_config?.Groups is null || target is not InstanceMoveTarget instanceTarget)
                return;

            // The row is removed before the commit. When the draft is committed, the type already
            // appears in the config and no longer in the residual list.
            var updated = AddUnclassifiedElementTypeToSparseConfig(
                _config, row.GroupName, instanceTarget.InstanceName, row.FamilyName, row.TypeName);
            RemoveUnclassifiedRow(row);
            CommitDraftEdit(updated);
        }

        private void DeleteUnclassifiedElement(UnclassifiedElementViewModel row)
        {
            var result = MessageBox.Show(
                "Delete unclassified element '" + row.DisplayName + "'? It is not part of the config; it may appear again on the next Generate Config run.",
                "Delete Unclassified Element",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            // Only the residual list changes. The commit runs with the same config object.
            RemoveUnclassifiedRow(row);
            CommitDraftEdit(_config);
        }

        private void DeleteAllUnclassified()
        {
            // With no bucket selected, or an empty bucket, there is nothing to delete and no
            // prompt is shown.
            if (_selectedUnclassifiedGroup is null || UnclassifiedElements.Count == 0)
                return;

            var result = MessageBox.Show(
                $"Delete all {UnclassifiedElements.Count} unclassified elements from " +
                $"'{_selectedUnclassifiedGroup.DisplayName}'? They are not part of the config; " +
                "they may appear again on the next Generate Config run.",
                "Delete All Unclassified Elements",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            // The whole group key is removed at once. The bucket stays selected, so the empty
            // state shows.
            var groupName = _selectedUnclassifiedGroup.Name;
            _unclassifiedByGroup.Remove(groupName);
            UnclassifiedElements.Clear();
            ApplyUnclassifiedCountsToGroups();
            RefreshGenerationBannerFromCounts();
            RefreshSidebarStatuses();
            OnPropertyChanged(nameof(UnclassifiedRemainingCount));
            OnPropertyChanged(nameof(ShowUnclassifiedEmptyState));
            // The config content is unchanged here as well.
            CommitDraftEdit(_config);
        }

        private void RemoveUnclassifiedRow(UnclassifiedElementViewModel row)
        {
            if (_unclassifiedByGroup.TryGetValue(row.GroupName, out var rows))
            {
                rows.Remove(row);
                // Empty lists are removed so that keys exist only for groups that still have rows.
                if (rows.Count == 0)
                    _unclassifiedByGroup.Remove(row.GroupName);
            }

            UnclassifiedElements.Remove(row);
            ApplyUnclassifiedCountsToGroups();
            RefreshGenerationBannerFromCounts();
            OnPropertyChanged(nameof(UnclassifiedRemainingCount));
            OnPropertyChanged(nameof(ShowUnclassifiedEmptyState));
        }

        public IReadOnlyList<string> PipeLeaderConventionOptions { get; } =
            PipeLeaderConventions.All.Select(PipeLeaderConventions.DisplayName).ToArray();

        public ObservableCollection<FamilyViewModel> Families { get; } = new();

        public ObservableCollection<ElementFamilyTypeOptionViewModel> FamilyTypeOptions { get; } = new();

        public ObservableCollection<ContentTypeViewModel> ContentTypes { get; } = new();

        public ObservableCollection<TagTypeOptionViewModel> TagTypeOptions { get; } = new();

        private InstanceNode? _selectedInstance;
        private FamilyViewModel? _selectedFamily;
        private ContentTypeViewModel? _selectedContentType;
        private TagTypeOptionViewModel? _selectedTagTypeOption;
        private int? _preferredSelectorIndex;
        private bool _discardPendingPickerSelection;
        private bool _suppressTagTypeWriteBack;
        private bool _isAddingFamily;
        private bool _isDeletingAllFamilies;
        /// <summary>
        /// Keys are (family name, type name) pairs.
        /// </summary>
        private readonly HashSet<(string FamilyName, string TypeName)> _familyPickerKeptTypes = new();
        private bool _isLoadingInstanceDetails;
        private CancellationTokenSource? _familySearchDebounceCts;
        private CancellationTokenSource? _tagTypeSearchDebounceCts;
        private string? _instanceDetailsLoadError;
        private string _familySearchText = string.Empty;
        private string _tagTypeSearchText = string.Empty;
        private string _sidebarSearchText = string.Empty;
        /// <summary>
        /// Shown when the in-view filter is on and no element families are in the view.
        /// </summary>
        private const string NoTypesInViewText =
            "No element families in this view. Turn off \"Only in this view\" to see the rest.";
        private const string NoSearchMatchInViewText =
            "No element families match this search in this view. Turn off \"Only in this view\" to see matching types outside this view.";
        /// <summary>
        /// The list starts filtered to types in the current view.
        /// </summary>
        private bool _showOnlyInViewTypes = true;
        private bool _isDisposed;

        /// <summary>
        /// Family names are compared ordinally.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _pendingPickerTypesByFamily =
            new(StringComparer.Ordinal);

        public event Action<ConfigEditorIssueTarget>? IssueTargetSelected;

        private TagPreviewTarget? _tagPreviewTarget;
        private int _instanceDetailsLoadGeneration;
        private ConfigEditorIssueTarget? _pendingIssueTarget;

        private TagMappingPresetDomain _mappingDomain;

        public ObservableCollection<IgnoredFamilyRowViewModel> IgnoredFamilies { get; } = new();

        public ObservableCollection<ElementFamilyTypeOptionViewModel> IgnoredPickerOptions { get; } = new();
        private string _ignoredSearchText = string.Empty;
        /// <summary>
        /// Keys are (group name, family name) pairs. Each set holds type names.
        /// </summary>
        private readonly Dictionary<(string GroupName, string FamilyName), HashSet<string>> _pendingIgnoredTypes = new();
        private readonly HashSet<(string FamilyName, string TypeName, string InstanceName)> _ignoredPickerKeptTypes = new();
        private CancellationTokenSource? _ignoredSearchDebounceCts;
        private bool _isIgnoredSelected;
        private bool _discardPendingIgnoredSelection;
    }
}
