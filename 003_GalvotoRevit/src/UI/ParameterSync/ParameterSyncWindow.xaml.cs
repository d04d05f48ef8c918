/*
 * Code-behind for a parameter synchronization dialog. It forwards button, popup and key events
 * from section rows and their mapping rows to a ParameterSyncDialogViewModel. The affected row is
 * found through the DataContext of the sending element or of an ancestor in the visual tree.
 * Picker popups open and close by setting flags on the row view models, and they are all shut when
 * the window deactivates or when a left click lands outside every open popup and its anchor.
 * Closing is refused while any section is busy; otherwise settings are saved, and on Closed the
 * handlers are detached and the view model is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync
{
    /// <summary>
    /// Interaction logic for ParameterSyncWindow.xaml.
    /// </summary>
    public partial class ParameterSyncWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Every handler goes through this view model for section and mapping work. It is disposed
        /// in OnClosed.
        /// </summary>
        private readonly ParameterSyncDialogViewModel _viewModel;
        /// <summary>
        /// Set once in OnClosed, so the teardown runs a single time even if Closed is raised again.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Requires a non-null view model. After wiring, the view model can close the window by
        /// raising RequestClose, and the window's lifecycle events drive picker dismissal, the busy
        /// check and teardown.
        /// </summary>
        public ParameterSyncWindow(ParameterSyncDialogViewModel viewModel)
        {
            // InitializeComponent must run first because it creates AppTitleBar, which the
            // branding call receives.
            InitializeComponent();
            WindowBranding.Apply(this, AppTitleBar);

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            _viewModel.RequestClose += OnRequestClose;
            Closed += OnClosed;
            Closing += OnClosing;
            Deactivated += OnDeactivated;
            // Registered with handledEventsToo set to true, so the dismiss check still runs when a
            // control on the route has already marked the click handled.
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDownDismissPickers), true);
        }

        /// <summary>
        /// Closes every picker in every section when the window loses activation, so no popup is
        /// left open while the window is inactive.
        /// </summary>
        private void OnDeactivated(object? sender, EventArgs e)
            => RunUi("ParameterSync.Deactivated", CloseAllPickers);

        private void OnPreviewMouseLeftButtonDownDismissPickers(object sender, MouseButtonEventArgs e)
            => RunUi("ParameterSync.DismissPickers", () =>
            {
                // Without a DependencyObject source there is no tree to walk, so nothing is
                // closed.
                if (e.OriginalSource is not DependencyObject source)
                    return;

                // Clicks inside an open popup, or on the element it is placed against, are left
                // alone so that element's own handler decides what happens.
                if (IsClickInsideOpenPicker(source))
                    return;

                CloseAllPickers();
            });

        /// <summary>
        /// A WPF event handler has to be async void here, and RunUiAsync wraps the awaited work
        /// under its source label.
        /// </summary>
        private async void OnChangeSectionClick(object sender, RoutedEventArgs e)
            => await RunUiAsync("ParameterSync.ChangeSection", async () =>
            {
                // The button inherits the section row it was templated for as its DataContext. A
                // click from anything else is ignored.
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // ConfigureAwait(true) keeps the continuation on the captured UI context.
                await _viewModel.ChangeSectionAsync(section.SectionId)
                    .ConfigureAwait(true);
            });

        private async void OnVerifySectionClick(object sender, RoutedEventArgs e)
            => await RunUiAsync("ParameterSync.VerifySection", async () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                await _viewModel.VerifySectionAsync(section.SectionId)
                    .ConfigureAwait(true);
            });

        private void OnRemoveSectionClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.RemoveSection", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Removal, duplication and adding a mapping are synchronous view model calls keyed
                // by SectionId rather than by the row object.
                _viewModel.RemoveSection(section.SectionId);
            });

        private void OnDuplicateSectionClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.DuplicateSection", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                _viewModel.DuplicateSection(section.SectionId);
            });

        private void OnAddParameterMappingClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.AddParameterMapping", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                _viewModel.AddParameterMapping(section.SectionId);
            });

        private void OnRemoveParameterMappingClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.RemoveParameterMapping", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                // The button sits inside a mapping row, so its own DataContext is the mapping. The
                // owning section is the first ancestor whose DataContext is a section row; if none
                // is found, nothing is removed.
                var section = FindParent<ParameterSyncSectionRowViewModel>(sender as DependencyObject);
                if (section == null)
                    return;

                _viewModel.RemoveParameterMapping(section.SectionId, mapping.MappingId);
            });

        private void OnRevitGroupPickerClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.RevitGroupPicker", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // The open flag is read before ToggleSectionPicker closes the section's pickers. A
                // picker that was open therefore ends closed, while a closed one opens after its
                // siblings are shut.
                ToggleSectionPicker(
                    section,
                    section.IsRevitGroupPickerOpen,
                    () => section.IsRevitGroupPickerOpen = true);
                // Marking the click handled stops it from bubbling further up the tree.
                e.Handled = true;
            });

        private void OnRevitGroupPickerOpened(object? sender, EventArgs e)
            => RunUi("ParameterSync.RevitGroupPickerOpened", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Scrolling is deferred inside ScrollSelectedPickerOptionIntoView; with no
                // selected group option nothing happens.
                ScrollSelectedPickerOptionIntoView(popup, section.SelectedRevitGroupOption);
            });

        private void OnRevitGroupOptionClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.SelectRevitGroup", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncRevitElementGroupOption option)
                    return;

                // The option button's DataContext is the group option, so the section has to be
                // found among its ancestors.
                var section = FindParent<ParameterSyncSectionRowViewModel>(control);
                if (section == null)
                    return;

                _viewModel.SelectRevitElementGroup(section.SectionId, option.Group);
                e.Handled = true;
            });

        private void OnPrimaryPickerClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.PrimaryPicker", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                ToggleSectionPicker(
                    section,
                    section.IsPrimaryPickerOpen,
                    () => section.IsPrimaryPickerOpen = true);
                e.Handled = true;
            });

        private void OnPrimaryPickerOpened(object? sender, EventArgs e)
            => RunUi("ParameterSync.PrimaryPickerOpened", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Search state is reset on open so the list starts unfiltered. PrepareSearchBox
                // then empties and focuses the box.
                section.ClearPrimarySearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                if (searchBox != null)
                    PrepareSearchBox(searchBox);
                // Scrolls to the section's first checked row rather than to a single selected
                // option.
                ScrollSelectedPickerOptionIntoView(popup, section.FirstCheckedPickerRow);
            });

        private void OnPrimaryPickerClosed(object? sender, EventArgs e)
            => RunUi("ParameterSync.PrimaryPickerClosed", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Reset again on close so a typed filter does not carry over. Clearing the box
                // also raises TextChanged, which writes the empty text back to the section.
                section.ClearPrimarySearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                searchBox?.Clear();
            });

        private void OnPrimarySearchTextChanged(object sender, TextChangedEventArgs e)
            => RunUi("ParameterSync.PrimarySearch", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Each change copies the whole box text into the section's PrimarySearchText.
                section.PrimarySearchText = textBox.Text;
            });

        private void OnPrimarySearchBoxKeyDown(object sender, KeyEventArgs e)
            => RunUi("ParameterSync.PrimarySearchKey", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                // Escape and Enter both close the primary picker and mark the key handled. Unlike
                // the source and target boxes, Enter selects nothing here. Other keys pass through
                // to the text box.
                if (e.Key == Key.Escape)
                {
                    section.IsPrimaryPickerOpen = false;
                    e.Handled = true;
                    return;
                }

                if (e.Key != Key.Enter)
                    return;

                section.IsPrimaryPickerOpen = false;
                e.Handled = true;
            });

        private void OnScopePrimaryClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.ToggleScopePrimary", () =>
            {
                // Unlike the other handlers, the row comes from the control's Tag rather than its
                // DataContext. The section search starts at the control itself, so the control's
                // own DataContext can be the match.
                if (sender is not Control control ||
                    control.Tag is not ParameterSyncScopePickerRow row)
                    return;

                var section = FindParent<ParameterSyncSectionRowViewModel>(control);
                if (section == null)
                    return;

                // The primary toggle passes only the row's PrimaryKey; the secondary handler
                // passes both keys.
                _viewModel.ToggleScopePrimary(section.SectionId, row.PrimaryKey);
                e.Handled = true;
            });

        private void OnScopeSecondaryClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.ToggleScopeSecondary", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncScopePickerRow row)
                    return;

                var section = FindParent<ParameterSyncSectionRowViewModel>(control);
                if (section == null)
                    return;

                _viewModel.ToggleScopeSecondary(section.SectionId, row.PrimaryKey, row.SecondaryKey);
                e.Handled = true;
            });

        private void OnClearScopeClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.ClearScope", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncSectionRowViewModel section)
                    return;

                _viewModel.ClearScope(section.SectionId);
                e.Handled = true;
            });

        private void OnSourceParameterPickerClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.SourceParameterPicker", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                // Same toggle rule as the section pickers, but the open flag lives on the mapping
                // row. ClosePickers still shuts every picker of the owning section, including the
                // pickers on other mappings.
                var section = FindParent<ParameterSyncSectionRowViewModel>(sender as DependencyObject);
                if (section == null)
                    return;

                ToggleSectionPicker(
                    section,
                    mapping.IsSourceParameterPickerOpen,
                    () => mapping.IsSourceParameterPickerOpen = true);
                e.Handled = true;
            });

        private void OnSourceParameterPickerOpened(object? sender, EventArgs e)
            => RunUi("ParameterSync.SourceParameterPickerOpened", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.ClearSourceParameterSearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                if (searchBox != null)
                    PrepareSearchBox(searchBox);
                // The source picker scrolls to the currently selected choice.
                ScrollSelectedPickerOptionIntoView(popup, mapping.SelectedSourceChoice);
            });

        private void OnSourceParameterPickerClosed(object? sender, EventArgs e)
            => RunUi("ParameterSync.SourceParameterPickerClosed", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.ClearSourceParameterSearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                searchBox?.Clear();
            });

        private void OnSourceParameterSearchTextChanged(object sender, TextChangedEventArgs e)
            => RunUi("ParameterSync.SourceParameterSearch", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.SourceParameterSearchText = textBox.Text;
            });

        private void OnSourceParameterSearchBoxKeyDown(object sender, KeyEventArgs e)
            => RunUi("ParameterSync.SourceParameterSearchKey", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                if (e.Key == Key.Escape)
                {
                    mapping.IsSourceParameterPickerOpen = false;
                    e.Handled = true;
                    return;
                }

                if (e.Key != Key.Enter)
                    return;

                // Enter picks the first option the current filter leaves visible. With no visible
                // option the key is neither acted on nor marked handled.
                var choice = mapping.GetFirstVisibleSourceParameterOption();
                if (choice == null)
                    return;

                // A mapping without a Section selects nothing, yet Enter is still marked handled.
                if (mapping.Section != null)
                    _viewModel.SelectSourceParameter(mapping.Section.SectionId, mapping.MappingId, choice.Option.Identity);
                e.Handled = true;
            });

        private void OnSourceParameterOptionClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.SelectSourceParameter", () =>
            {
                // Disabled choices are ignored: clicking one selects nothing and leaves the click
                // unhandled.
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncParameterChoice choice ||
                    !choice.IsEnabled)
                    return;

                var mapping = FindParent<ParameterSyncParameterMappingRowViewModel>(control);
                if (mapping == null ||
                    mapping.Section == null)
                    return;

                _viewModel.SelectSourceParameter(mapping.Section.SectionId, mapping.MappingId, choice.Option.Identity);
                e.Handled = true;
            });

        private void OnTargetParameterPickerClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.TargetParameterPicker", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                var section = FindParent<ParameterSyncSectionRowViewModel>(sender as DependencyObject);
                if (section == null)
                    return;

                ToggleSectionPicker(
                    section,
                    mapping.IsTargetParameterPickerOpen,
                    () => mapping.IsTargetParameterPickerOpen = true);
                e.Handled = true;
            });

        private void OnTargetParameterPickerOpened(object? sender, EventArgs e)
            => RunUi("ParameterSync.TargetParameterPickerOpened", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.ClearTargetParameterSearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                if (searchBox != null)
                    PrepareSearchBox(searchBox);
                // The target picker scrolls to its selected choice, mirroring the source picker.
                ScrollSelectedPickerOptionIntoView(popup, mapping.SelectedTargetChoice);
            });

        private void OnTargetParameterPickerClosed(object? sender, EventArgs e)
            => RunUi("ParameterSync.TargetParameterPickerClosed", () =>
            {
                if (sender is not Popup popup ||
                    popup.PlacementTarget is not FrameworkElement element ||
                    element.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.ClearTargetParameterSearch();
                var searchBox = FindVisualChild<TextBox>(popup);
                searchBox?.Clear();
            });

        private void OnTargetParameterSearchTextChanged(object sender, TextChangedEventArgs e)
            => RunUi("ParameterSync.TargetParameterSearch", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                mapping.TargetParameterSearchText = textBox.Text;
            });

        private void OnTargetParameterSearchBoxKeyDown(object sender, KeyEventArgs e)
            => RunUi("ParameterSync.TargetParameterSearchKey", () =>
            {
                if (sender is not TextBox textBox ||
                    textBox.DataContext is not ParameterSyncParameterMappingRowViewModel mapping)
                    return;

                if (e.Key == Key.Escape)
                {
                    mapping.IsTargetParameterPickerOpen = false;
                    e.Handled = true;
                    return;
                }

                if (e.Key != Key.Enter)
                    return;

                // Same Enter rule as the source box: the first visible target option, or nothing
                // when the filter leaves none.
                var choice = mapping.GetFirstVisibleTargetParameterOption();
                if (choice == null)
                    return;

                if (mapping.Section != null)
                    _viewModel.SelectTargetParameter(mapping.Section.SectionId, mapping.MappingId, choice.Option.Identity);
                e.Handled = true;
            });

        private void OnTargetParameterOptionClick(object sender, RoutedEventArgs e)
            => RunUi("ParameterSync.SelectTargetParameter", () =>
            {
                if (sender is not Control control ||
                    control.DataContext is not ParameterSyncParameterChoice choice ||
                    !choice.IsEnabled)
                    return;

                var mapping = FindParent<ParameterSyncParameterMappingRowViewModel>(control);
                if (mapping == null ||
                    mapping.Section == null)
                    return;

                _viewModel.SelectTargetParameter(mapping.Section.SectionId, mapping.MappingId, choice.Option.Identity);
                e.Handled = true;
            });

        private void OnRequestClose(bool dialogResult)
            => RunUi("ParameterSync.RequestClose", () =>
            {
                // DialogResult is set before Close so that a ShowDialog caller receives the view
                // model's result. This path still passes through OnClosing and its busy check.
                DialogResult = dialogResult;
                Close();
            });

        private void OnClosing(object? sender, CancelEventArgs e)
            => RunUi("ParameterSync.Closing", () =>
            {
                // Closing is cancelled while any section reports busy. Settings are saved only
                // when the close goes ahead.
                if (_viewModel.IsAnySectionBusy)
                {
                    e.Cancel = true;
                    return;
                }

                _viewModel.SaveSettings();
            });

        private void OnClosed(object? sender, EventArgs e)
            => RunUi("ParameterSync.Closed", () =>
            {
                if (_isDisposed)
                    return;

                _isDisposed = true;
                // Removing the window's own handlers and the RequestClose subscription stops later
                // view model events from reaching this window. DataContext is cleared before
                // Dispose so bindings let go of the view model first.
                Closed -= OnClosed;
                Closing -= OnClosing;
                Deactivated -= OnDeactivated;
                _viewModel.RequestClose -= OnRequestClose;
                DataContext = null;
                _viewModel.Dispose();
            });

        /// <summary>
        /// Every handler goes through these wrappers, which tag the work with a source label for
        /// SafeCallback.
        /// </summary>
        private static void RunUi(string source, Action action)
            => SafeCallback.Run(source, action);

        private static Task RunUiAsync(string source, Func<Task> action)
            => SafeCallback.RunAsync(source, action);

        /// <summary>
        /// Walks visual parents, starting with child itself, and returns the first DataContext of
        /// type T, or null at the root. Because DataContext is inherited, a nested button usually
        /// resolves to the nearest templated row of that type.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : class
        {
            while (child != null)
            {
                if (child is FrameworkElement element &&
                    element.DataContext is T match)
                    return match;

                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first element of type T, the root included. A
        /// Popup's content is not among its visual children, so the search continues from
        /// Popup.Child; this is how FindVisualChild&lt;TextBox&gt;(popup) reaches the search box
        /// inside a picker.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root == null)
                return null;

            if (root is Popup popup &&
                popup.Child is DependencyObject popupChild)
                root = popupChild;

            if (root is T match)
                return match;

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                    return typed;

                var nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Clears every open flag in one section: the group picker, the primary picker, and both
        /// pickers on each mapping row.
        /// </summary>
        private static void ClosePickers(ParameterSyncSectionRowViewModel section)
        {
            section.IsRevitGroupPickerOpen = false;
            section.IsPrimaryPickerOpen = false;

            foreach (var mapping in section.ParameterMappings)
            {
                mapping.IsSourceParameterPickerOpen = false;
                mapping.IsTargetParameterPickerOpen = false;
            }
        }

        /// <summary>
        /// Closes pickers in all sections. It is used on deactivation and on clicks outside any
        /// open picker.
        /// </summary>
        private void CloseAllPickers()
        {
            foreach (var section in _viewModel.Sections)
                ClosePickers(section);
        }

        /// <summary>
        /// isOpen must be the state read before this call. All of the section's pickers are closed,
        /// then open runs only if that picker had been closed. For example, with the primary picker
        /// open, clicking its button passes true and it simply closes; clicking the group button
        /// passes false, so primary closes and group opens.
        /// </summary>
        private void ToggleSectionPicker(
            ParameterSyncSectionRowViewModel section,
            bool isOpen,
            Action open)
        {
            ClosePickers(section);

            if (!isOpen)
                open();
        }

        /// <summary>
        /// Scans the window's visual tree for open popups. A click counts as inside when its source
        /// lies under a popup's content or under that popup's placement target.
        /// </summary>
        private bool IsClickInsideOpenPicker(DependencyObject source)
        {
            foreach (var popup in FindVisualChildren<Popup>(this))
            {
                if (!popup.IsOpen)
                    continue;

                if (popup.Child is DependencyObject popupChild &&
                    IsDescendantOf(source, popupChild))
                    return true;

                // The placement target counts as inside. Otherwise a click on a picker's own
                // button would first close it here, and the toggle handler would then read it as
                // closed and reopen it.
                if (popup.PlacementTarget is DependencyObject placementTarget &&
                    IsDescendantOf(source, placementTarget))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks up from node to root, comparing by reference. When an element has no visual
        /// parent, the walk falls back to its logical parent so it can continue upward.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? node, DependencyObject root)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, root))
                    return true;

                node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            }

            return false;
        }

        /// <summary>
        /// Lazily yields every T in the visual subtree, excluding root, in depth-first order.
        /// Unlike FindVisualChild it does not step into Popup.Child, so popups are found as
        /// elements of the window tree but their content is not searched.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root == null)
                yield break;

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                    yield return typed;

                foreach (var nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// Clearing first also raises TextChanged, which resets the row's search text. Focus is
        /// queued at Input priority so it runs after the popup-opening work, and it is skipped if
        /// the box is no longer visible by then, for example because the popup has closed.
        /// </summary>
        private static void PrepareSearchBox(TextBox searchBox)
        {
            searchBox.Clear();
            searchBox.Dispatcher.BeginInvoke(new Action(() => SafeCallback.Run("ParameterSync.FocusSearch", () =>
            {
                if (!searchBox.IsVisible)
                    return;

                searchBox.Focus();
                Keyboard.Focus(searchBox);
                // After Clear the text is normally empty, so the caret usually lands at index 0; a
                // null Text also gives 0.
                searchBox.CaretIndex = searchBox.Text?.Length ?? 0;
            })), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Deferred to Loaded priority so the popup's ListBox exists when the scroll runs, and
        /// UpdateLayout forces a layout pass before ScrollIntoView. A null selection, or a popup
        /// without a ListBox, does nothing.
        /// </summary>
        private static void ScrollSelectedPickerOptionIntoView(Popup popup, object? selectedOption)
        {
            if (selectedOption == null)
                return;

            popup.Dispatcher.BeginInvoke(new Action(() => SafeCallback.Run("ParameterSync.ScrollPicker", () =>
            {
                var listBox = FindVisualChild<ListBox>(popup);
                if (listBox == null)
                    return;

                listBox.UpdateLayout();
                listBox.ScrollIntoView(selectedOption);
            })), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
