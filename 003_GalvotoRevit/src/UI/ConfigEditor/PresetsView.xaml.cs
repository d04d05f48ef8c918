/*
 * Code-behind for a WPF preset list. It routes each UI event through RunUi and keeps a single
 * subscription to the current PresetsViewModel's RequestScrollIntoView event. Scroll requests from
 * load, visibility, data-context changes and the view model are queued at Loaded priority, then
 * resolved by matching row Id case-insensitively and asking the first VirtualizingStackPanel in
 * the visual tree to bring that index into view. Each row's "more" button opens its context menu
 * below itself, turns off its own hit testing while the menu is open, and restores it after close
 * unless the menu has reopened. Rename boxes take focus with text selected when shown, and Escape
 * or Enter cancel or commit the row edit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class PresetsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The view model whose RequestScrollIntoView event holds this view's handler, kept so the
    /// handler can be removed before attaching to a different view model.
    /// </summary>
    private PresetsViewModel? _subscribedViewModel;

    /// <summary>
    /// Runs the handler body through SafeCallback.Run under a label made from
    /// "ConfigEditor.Presets." plus the calling member's name, e.g.
    /// "ConfigEditor.Presets.OnLoaded".
    /// </summary>
    private static void RunUi(Action action, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
    {
        SafeCallback.Run("ConfigEditor.Presets." + operation, action);
    }

    /// <summary>
    /// Subscribing and scrolling are left to these handlers, since DataContext may not be set yet
    /// while the constructor runs.
    /// </summary>
    public PresetsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        RunUi(() => OnLoadedCore(sender, e));
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RunUi(() => OnDataContextChangedCore(sender, e));
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RunUi(() => OnIsVisibleChangedCore(e));
    }

    private void OnRequestScrollIntoView(string presetId)
    {
        RunUi(() => OnRequestScrollIntoViewCore(presetId));
    }

    private void PresetRow_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        RunUi(() => PresetRow_OnPreviewMouseLeftButtonDownCore(sender, e));
    }

    private void PresetMoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        RunUi(() => PresetMoreButton_OnClickCore(sender, e));
    }

    private void PresetMoreContextMenu_OnOpened(object sender, RoutedEventArgs e)
    {
        RunUi(() => PresetMoreContextMenu_OnOpenedCore(sender, e));
    }

    private void PresetMoreContextMenu_OnClosed(object sender, RoutedEventArgs e)
    {
        RunUi(() => PresetMoreContextMenu_OnClosedCore(sender, e));
    }

    private void RenameTextBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RunUi(() => RenameTextBox_OnIsVisibleChangedCore(sender, e));
    }

    private void RenameTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        RunUi(() => RenameTextBox_OnKeyDownCore(sender, e));
    }

    private void OnLoadedCore(object? sender, RoutedEventArgs e)
    {
        var verticalScrollBarWidth = SystemParameters.VerticalScrollBarWidth;
        // The right margin adds the system vertical scroll bar width, so the header leaves the
        // same room on the right as the list does when its scroll bar shows.
        PresetsHeaderColumns.Margin = new Thickness(16, 0, 16 + verticalScrollBarWidth, 0);
        SubscribeToViewModel(DataContext as PresetsViewModel);
        QueueScrollSelectedPresetIntoView();
    }

    private void OnIsVisibleChangedCore(DependencyPropertyChangedEventArgs e)
    {
        // Only a change to visible after load is handled, because OnLoaded already queues the
        // scroll for the first showing.
        if (e.NewValue is true && IsLoaded)
        {
            QueueScrollSelectedPresetIntoView();
        }
    }

    private void OnDataContextChangedCore(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The view resubscribes even before load so early scroll requests are caught; the queued
        // scroll checks IsLoaded again when it runs.
        SubscribeToViewModel(e.NewValue as PresetsViewModel);
        if (IsLoaded)
        {
            QueueScrollSelectedPresetIntoView();
        }
    }

    private void SubscribeToViewModel(PresetsViewModel? viewModel)
    {
        // The same instance, or null to null, keeps the current subscription, so repeated Loaded
        // events never attach the handler twice.
        if (ReferenceEquals(_subscribedViewModel, viewModel))
        {
            return;
        }

        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.RequestScrollIntoView -= OnRequestScrollIntoView;
        }

        _subscribedViewModel = viewModel;

        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.RequestScrollIntoView += OnRequestScrollIntoView;
        }
    }

    private void OnRequestScrollIntoViewCore(string presetId)
    {
        QueueScrollPresetIntoView(presetId);
    }

    private void QueueScrollSelectedPresetIntoView()
    {
        var presetId = _subscribedViewModel?.SelectedPresetId;
        // A missing or whitespace-only selection id means there is nothing to scroll to.
        if (!string.IsNullOrWhiteSpace(presetId))
        {
            QueueScrollPresetIntoView(presetId!);
        }
    }

    private void QueueScrollPresetIntoView(string presetId)
    {
        // Loaded priority runs after pending layout, so the item list is current before the index
        // lookup.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() => RunUi(() => ScrollPresetRowIntoView(presetId))));
    }

    private void ScrollPresetRowIntoView(string presetId)
    {
        // This is checked again because the view may unload between queueing and running.
        if (!IsLoaded || string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        var items = PresetsItemsControl.Items;
        // The search walks the item list, not the generated containers, so a row that has no
        // container under virtualization can still be found by its index.
        for (var index = 0; index < items.Count; index++)
        {
            if (items[index] is PresetRowViewModel row &&
                string.Equals(row.Id, presetId, StringComparison.OrdinalIgnoreCase))
            {
                // If no VirtualizingStackPanel exists yet, the request is dropped without
                // scrolling.
                FindItemsHost(PresetsItemsControl)?.BringIndexIntoViewPublic(index);
                return;
            }
        }
    }

    /// <summary>
    /// A depth-first walk over visual children that returns the first VirtualizingStackPanel found,
    /// or null when the tree has none, for example before the template is applied.
    /// </summary>
    private static VirtualizingStackPanel? FindItemsHost(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is VirtualizingStackPanel panel)
            {
                return panel;
            }

            var nested = FindItemsHost(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private void PresetRow_OnPreviewMouseLeftButtonDownCore(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Only presses on elements whose DataContext is a row select anything; other senders are
        // ignored.
        if (sender is not FrameworkElement { DataContext: PresetRowViewModel row })
        {
            return;
        }

        if (DataContext is PresetsViewModel viewModel)
        {
            // The tunnelling preview event lets the row select itself before a child control under
            // the pointer handles the press.
            viewModel.SelectPreset(row);
        }
    }

    private void PresetMoreButton_OnClickCore(object sender, RoutedEventArgs e)
    {
        // A sender without a ContextMenu does nothing.
        if (sender is not FrameworkElement element || element.ContextMenu is not { } menu)
        {
            return;
        }

        // ContextMenu is shared across Items (rows are recycled by
        // VirtualizingStackPanel), so DataContext must be assigned at open time
        // to avoid stale bindings pointing at an off-screen row.
        menu.PlacementTarget = element;
        // Because the placement target is the clicked button, the menu opens directly below that
        // row's button.
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void PresetMoreContextMenu_OnOpenedCore(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu { PlacementTarget: FrameworkElement target } menu)
        {
            return;
        }

        // The button stops receiving hits while its menu is open. The menu takes the button's
        // DataContext, so its items bind to the row that opened it.
        target.IsHitTestVisible = false;
        menu.DataContext = target.DataContext;
    }

    private void PresetMoreContextMenu_OnClosedCore(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.PlacementTarget is not FrameworkElement target)
        {
            return;
        }

        // Input priority defers re-enabling until input already queued from the closing click has
        // been processed.
        target.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => RunUi(() =>
            {
                // ContextMenu can open another popup from Opened while close handling
                // is still in flight; enabling hit-test then would let the chevron
                // capture mouse capture again and close that popup immediately.
                if (!menu.IsOpen)
                {
                    target.IsHitTestVisible = true;
                }
            })));
    }

    private void RenameTextBox_OnIsVisibleChangedCore(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to visible leads to focusing; hiding is ignored.
        if (e.NewValue is not true)
        {
            return;
        }

        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new System.Action(() => RunUi(() =>
            {
                // Focus is deferred to Input priority and re-checked, since the box may have been
                // hidden or disabled before this runs.
                if (!textBox.IsVisible || !textBox.IsEnabled)
                {
                    return;
                }

                textBox.Focus();
                textBox.SelectAll();
            })));
    }

    private void RenameTextBox_OnKeyDownCore(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PresetRowViewModel row })
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape outside editing is left unhandled for ancestors to process.
            if (!row.IsEditing)
            {
                return;
            }

            // Marking the key handled stops ancestors from reacting after the edit is cancelled.
            e.Handled = true;
            System.Windows.Input.Keyboard.ClearFocus();
            row.CancelEdit();
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // When EditCommand cannot run, Enter stays unhandled and the box keeps focus with the
        // current text.
        if (!row.EditCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        System.Windows.Input.Keyboard.ClearFocus();
        row.EditCommand.Execute(null);
    }
}
