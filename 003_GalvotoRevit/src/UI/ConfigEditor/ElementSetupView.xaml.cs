/*
 * Connects an element setup editor's WPF view to the ElementSetupViewModel found in its
 * DataContext. Each XAML event handler is a thin wrapper that passes a matching Core method to
 * RunUi, and most Core methods read the view model fresh from DataContext before acting. Three
 * popups (family type, ignored, tag type) follow one cycle: they are prepared when opened,
 * filtered by a search box, finished when closed, and discarded first on Escape where supported.
 * Content types can be dragged by a handle onto a tag binding card to merge them, or onto a split
 * zone to make a standalone card. The drag fields and the IssueTargetSelected subscription are the
 * only state kept between events.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using NumberBox = Wpf.Ui.Controls.NumberBox;
using NumberBoxValueChangedEventArgs = Wpf.Ui.Controls.NumberBoxValueChangedEventArgs;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class ElementSetupView : UserControl {
    /// <summary>
    /// Background for a split drop zone while a valid content type hovers over it. It is reset to
    /// TransparentDropZoneBrush on leave, on drop and when the hover is rejected.
    /// </summary>
    private static readonly Brush ActiveDropZoneBrush = SystemColors.ControlLightBrush;
    private static readonly Brush TransparentDropZoneBrush = Brushes.Transparent;
    /// <summary>
    /// The picker popup border is at least this wide, plus PickerPreviewPaneWidth when a preview
    /// pane is shown. PickerPopupWidth combines the two with the anchor button's width.
    /// </summary>
    private const double PickerListMinimumWidth = 360d;
    private const double PickerPreviewPaneWidth = 217d;
    /// <summary>
    /// Pointer position relative to this view at the moment a drag became possible. Moves are
    /// measured from it against the system drag thresholds.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Drag state is set on mouse down, or lazily on the first move. It is cleared on mouse up,
    /// when the content type turns disabled, and just before DoDragDrop starts.
    /// </summary>
    private ContentTypeViewModel? _draggedContentType;
    private FrameworkElement? _dragSource;
    /// <summary>
    /// The view model whose IssueTargetSelected event is currently hooked. It is kept so the
    /// handler can be removed when DataContext changes.
    /// </summary>
    private ElementSetupViewModel? _subscribedViewModel;

    public ElementSetupView() {
        InitializeComponent();
        DataContextChanged += ElementSetupView_DataContextChanged;
        Loaded += ElementSetupView_Loaded;
    }

    /// <summary>
    /// The caller's member name is supplied automatically, so a call from GroupButton_OnClick logs
    /// under "ConfigEditor.ElementSetup.GroupButton_OnClick". A call inside a lambda uses the
    /// enclosing method's name, such as "PrepareSearchBox".
    /// </summary>
    private static void RunUi(Action action, [CallerMemberName] string operation = "") {
        SafeCallback.Run($"ConfigEditor.ElementSetup.{operation}", action);
    }

    /// <summary>
    /// This wrapper and the ones below only route the event through RunUi to its Core method, so
    /// failures are reported under the handler's own name.
    /// </summary>
    private void ElementSetupView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        RunUi(() => ElementSetupView_DataContextChangedCore(sender, e));
    }

    private void ViewModel_OnIssueTargetSelected(ConfigEditorIssueTarget target) {
        RunUi(() => ViewModel_OnIssueTargetSelectedCore(target));
    }

    private void ElementSetupView_Loaded(object sender, RoutedEventArgs e) {
        RunUi(() => ElementSetupView_LoadedCore(sender, e));
    }

    private void FamilyListBoxItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        RunUi(() => FamilyListBoxItem_OnRequestBringIntoViewCore(sender, e));
    }

    private void GroupButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => GroupButton_OnClickCore(sender, e));
    }

    private void InstanceButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => InstanceButton_OnClickCore(sender, e));
    }

    private void UnclassifiedBucketButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => UnclassifiedBucketButton_OnClickCore(sender, e));
    }

    private void FamilySelectorButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => FamilySelectorButton_OnClickCore(sender, e));
    }

    private void FamilyPickerButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => FamilyPickerButton_OnClickCore(sender, e));
    }

    private void FamilyPickerPopup_OnOpened(object sender, EventArgs e) {
        RunUi(() => FamilyPickerPopup_OnOpenedCore(sender, e));
    }

    private void FamilyPickerPopup_OnClosed(object sender, EventArgs e) {
        RunUi(() => FamilyPickerPopup_OnClosedCore(sender, e));
    }

    private void FamilySearchBox_OnTextChanged(object sender, TextChangedEventArgs e) {
        RunUi(() => FamilySearchBox_OnTextChangedCore(sender, e));
    }

    private void FamilySearchBox_OnKeyDown(object sender, KeyEventArgs e) {
        RunUi(() => FamilySearchBox_OnKeyDownCore(sender, e));
    }

    private void FamilyOptionButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => FamilyOptionButton_OnClickCore(sender, e));
    }

    private void FamilyAllButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => FamilyAllButton_OnClickCore(sender, e));
    }

    /// <summary>
    /// Hovering and keyboard focus both preview an option row. They do so only while the family
    /// picker is open, with wholeFamily false for a single type row.
    /// </summary>
    private void FamilyOptionButton_OnMouseEnter(object sender, MouseEventArgs e) {
        RunUi(() => PreviewFamilyRow(sender, wholeFamily: false));
    }

    private void FamilyOptionButton_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        RunUi(() => PreviewFamilyRow(sender, wholeFamily: false));
    }

    /// <summary>
    /// The All row previews the whole family rather than one of its types.
    /// </summary>
    private void FamilyAllButton_OnMouseEnter(object sender, MouseEventArgs e) {
        RunUi(() => PreviewFamilyRow(sender, wholeFamily: true));
    }

    private void FamilyAllButton_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        RunUi(() => PreviewFamilyRow(sender, wholeFamily: true));
    }

    private void AddIgnoredButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => AddIgnoredButton_OnClickCore(sender, e));
    }

    private void IgnoredPickerPopup_OnOpened(object sender, EventArgs e) {
        RunUi(() => IgnoredPickerPopup_OnOpenedCore(sender, e));
    }

    private void IgnoredPickerPopup_OnClosed(object sender, EventArgs e) {
        RunUi(() => IgnoredPickerPopup_OnClosedCore(sender, e));
    }

    private void IgnoredSearchBox_OnTextChanged(object sender, TextChangedEventArgs e) {
        RunUi(() => IgnoredSearchBox_OnTextChangedCore(sender, e));
    }

    private void IgnoredSearchBox_OnKeyDown(object sender, KeyEventArgs e) {
        RunUi(() => IgnoredSearchBox_OnKeyDownCore(sender, e));
    }

    private void ClearFamilyTypeButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => ClearFamilyTypeButton_OnClickCore(sender, e));
    }

    private void ContentTagTypeButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => ContentTagTypeButton_OnClickCore(sender, e));
    }

    private void TagTypePickerButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => TagTypePickerButton_OnClickCore(sender, e));
    }

    private void FamilyEnabledToggle_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        RunUi(() => FamilyEnabledToggle_OnPreviewMouseLeftButtonDownCore(sender, e));
    }

    private void ContentTypeToggle_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        RunUi(() => ContentTypeToggle_OnPreviewMouseLeftButtonDownCore(sender, e));
    }

    private void TagTypePickerPopup_OnOpened(object sender, EventArgs e) {
        RunUi(() => TagTypePickerPopup_OnOpenedCore(sender, e));
    }

    private void TagTypePickerPopup_OnClosed(object sender, EventArgs e) {
        RunUi(() => TagTypePickerPopup_OnClosedCore(sender, e));
    }

    private void TagTypeSearchBox_OnTextChanged(object sender, TextChangedEventArgs e) {
        RunUi(() => TagTypeSearchBox_OnTextChangedCore(sender, e));
    }

    private void TagTypeSearchBox_OnKeyDown(object sender, KeyEventArgs e) {
        RunUi(() => TagTypeSearchBox_OnKeyDownCore(sender, e));
    }

    private void TagTypeOptionButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => TagTypeOptionButton_OnClickCore(sender, e));
    }

    private void TagTypeOptionButton_OnMouseEnter(object sender, MouseEventArgs e) {
        RunUi(() => PreviewTagRow(sender));
    }

    private void TagTypeOptionButton_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        RunUi(() => PreviewTagRow(sender));
    }

    private void ClearTagTypeButton_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => ClearTagTypeButton_OnClickCore(sender, e));
    }

    /// <summary>
    /// IsChecked is nullable; only true counts as allowing incomplete tags, so an unchecked or
    /// indeterminate box sends false. Nothing happens unless the box's DataContext is a tag binding
    /// card.
    /// </summary>
    private void AllowIncompleteTagCheckBox_OnClick(object sender, RoutedEventArgs e) {
        RunUi(() => {
            var viewModel = DataContext as ElementSetupViewModel;
            if (viewModel is not null && sender is CheckBox checkBox && checkBox.DataContext is TagBindingCardViewModel card) {
                viewModel.UpdateCardAllowIncompleteTag(
                    card,
                    checkBox.IsChecked == true);
            }
        });
    }

    /// <summary>
    /// The four trigger setting boxes share CommitTriggerSettingEdit and differ only in the view
    /// model update they call.
    /// </summary>
    private void FrequencyNumberBox_OnValueChanged(object sender, NumberBoxValueChangedEventArgs e) {
        RunUi(() => FrequencyNumberBox_OnValueChangedCore(sender, e));
    }

    private void MinimumLengthNumberBox_OnValueChanged(object sender, NumberBoxValueChangedEventArgs e) {
        RunUi(() => MinimumLengthNumberBox_OnValueChangedCore(sender, e));
    }

    private void DefaultLengthToSkipNumberBox_OnValueChanged(object sender, NumberBoxValueChangedEventArgs e) {
        RunUi(() => DefaultLengthToSkipNumberBox_OnValueChangedCore(sender, e));
    }

    private void DefaultSlopeNumberBox_OnValueChanged(object sender, NumberBoxValueChangedEventArgs e) {
        RunUi(() => DefaultSlopeNumberBox_OnValueChangedCore(sender, e));
    }

    /// <summary>
    /// Paste validation is attached and removed with each number box's load cycle, not once in
    /// XAML.
    /// </summary>
    private void TriggerSettingNumberBox_OnLoaded(object sender, RoutedEventArgs e) {
        RunUi(() => TriggerSettingNumberBox_OnLoadedCore(sender, e));
    }

    private void TriggerSettingNumberBox_OnUnloaded(object sender, RoutedEventArgs e) {
        RunUi(() => TriggerSettingNumberBox_OnUnloadedCore(sender, e));
    }

    /// <summary>
    /// Typed characters are checked against the box's kind: integer, unsigned decimal, or decimal
    /// with a leading minus.
    /// </summary>
    private void IntegerNumberBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
        RunUi(() => IntegerNumberBox_OnPreviewTextInputCore(sender, e));
    }

    private void DecimalNumberBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
        RunUi(() => DecimalNumberBox_OnPreviewTextInputCore(sender, e));
    }

    private void SignedDecimalNumberBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
        RunUi(() => SignedDecimalNumberBox_OnPreviewTextInputCore(sender, e));
    }

    private void TriggerSettingNumberBox_OnPaste(object sender, DataObjectPastingEventArgs e) {
        RunUi(() => TriggerSettingNumberBox_OnPasteCore(sender, e));
    }

    /// <summary>
    /// Drag handle events use the Preview phase, so they run before the handle or its children
    /// handle the mouse.
    /// </summary>
    private void DragHandle_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        RunUi(() => DragHandle_OnPreviewMouseLeftButtonDownCore(sender, e));
    }

    private void DragHandle_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        RunUi(() => DragHandle_OnPreviewMouseLeftButtonUpCore(sender, e));
    }

    private void DragHandle_OnPreviewMouseMove(object sender, MouseEventArgs e) {
        RunUi(() => DragHandle_OnPreviewMouseMoveCore(sender, e));
    }

    /// <summary>
    /// Dropping on a card merges the dragged content type into that card.
    /// </summary>
    private void TagBindingCard_OnDragEnter(object sender, DragEventArgs e) {
        RunUi(() => TagBindingCard_OnDragEnterCore(sender, e));
    }

    private void TagBindingCard_OnDragOver(object sender, DragEventArgs e) {
        RunUi(() => TagBindingCard_OnDragOverCore(sender, e));
    }

    private void TagBindingCard_OnDragLeave(object sender, DragEventArgs e) {
        RunUi(() => TagBindingCard_OnDragLeaveCore(sender, e));
    }

    private void TagBindingCard_OnDrop(object sender, DragEventArgs e) {
        RunUi(() => TagBindingCard_OnDropCore(sender, e));
    }

    /// <summary>
    /// Dropping on a split zone moves the dragged content type into a new standalone card.
    /// </summary>
    private void BindingSplitDropZone_OnDragEnter(object sender, DragEventArgs e) {
        RunUi(() => BindingSplitDropZone_OnDragEnterCore(sender, e));
    }

    private void BindingSplitDropZone_OnDragOver(object sender, DragEventArgs e) {
        RunUi(() => BindingSplitDropZone_OnDragOverCore(sender, e));
    }

    private void BindingSplitDropZone_OnDragLeave(object sender, DragEventArgs e) {
        RunUi(() => BindingSplitDropZone_OnDragLeaveCore(sender, e));
    }

    private void BindingSplitDropZone_OnDrop(object sender, DragEventArgs e) {
        RunUi(() => BindingSplitDropZone_OnDropCore(sender, e));
    }

    /// <summary>
    /// The Move to button opens its own context menu on a left click.
    /// </summary>
    private void MoveToButton_Click(object sender, RoutedEventArgs e) {
        RunUi(() => MoveToButton_ClickCore(sender, e));
    }

    private void MoveToContextMenu_OnOpened(object sender, RoutedEventArgs e) {
        RunUi(() => MoveToContextMenu_OnOpenedCore(sender, e));
    }

    private void MoveToContextMenu_OnClosed(object sender, RoutedEventArgs e) {
        RunUi(() => MoveToContextMenu_OnClosedCore(sender, e));
    }

    /// <summary>
    /// The old view model is unhooked before the new one is hooked, so a replaced view model can no
    /// longer scroll this view. A DataContext of any other type leaves no subscription.
    /// </summary>
    private void ElementSetupView_DataContextChangedCore(object sender, DependencyPropertyChangedEventArgs e) {
        if (_subscribedViewModel is not null) {
            _subscribedViewModel.IssueTargetSelected -= ViewModel_OnIssueTargetSelected;
        }

        _subscribedViewModel = e.NewValue as ElementSetupViewModel;
        if (_subscribedViewModel is not null) {
            _subscribedViewModel.IssueTargetSelected += ViewModel_OnIssueTargetSelected;
        }
    }

    /// <summary>
    /// Deferred to ApplicationIdle so bindings and layout for the newly selected family and content
    /// type settle before the visual tree is searched for the target's button.
    /// </summary>
    private void ViewModel_OnIssueTargetSelectedCore(ConfigEditorIssueTarget target) {
        Dispatcher.BeginInvoke(() => RunUi(() => ScrollIssueTargetIntoView(target)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The DPI is pushed first, then a target still pending when the view first loads is handled.
    /// This covers issues selected before the view existed.
    /// </summary>
    private void ElementSetupView_LoadedCore(object sender, RoutedEventArgs e) {
        UpdatePreviewPixelDensity();
        if (DataContext is not ElementSetupViewModel { PendingIssueTarget: { } target }) {
            return;
        }

        Dispatcher.BeginInvoke(() => RunUi(() => ScrollIssueTargetIntoView(target)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs when the window moves to a monitor with different scaling, so previews keep rendering
    /// at the new density.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
        base.OnDpiChanged(oldDpi, newDpi);
        RunUi(UpdatePreviewPixelDensity);
    }

    /// <summary>
    /// PixelsPerDip is the device pixel ratio, for example 1.5 at 144 DPI. It is skipped when there
    /// is no view model or its Previews is null.
    /// </summary>
    private void UpdatePreviewPixelDensity() {
        if (DataContext is ElementSetupViewModel { Previews: { } previews }) {
            previews.PixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        }
    }

    /// <summary>
    /// The row's Tag carries its option. Hover and focus are ignored while the popup is closed, so
    /// rows left over in the closed popup cannot change the preview.
    /// </summary>
    private void PreviewFamilyRow(object sender, bool wholeFamily) {
        if (!FamilyPickerPopup.IsOpen) {
            return;
        }

        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        var row = sender as FrameworkElement;
        var option = row?.Tag as ElementFamilyTypeOptionViewModel;
        if (option is not null) {
            viewModel.PreviewFamilyTypeOption(option, wholeFamily);
        }
    }

    /// <summary>
    /// Same rule as PreviewFamilyRow, for tag type rows and the tag type popup.
    /// </summary>
    private void PreviewTagRow(object sender) {
        if (!TagTypePickerPopup.IsOpen) {
            return;
        }

        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        var row = sender as FrameworkElement;
        var option = row?.Tag as TagTypeOptionViewModel;
        if (option is not null) {
            viewModel.PreviewTagTypeOption(option);
        }
    }

    /// <summary>
    /// Forces layout, then finds the container of SelectedFamily in FamiliesList. A target naming a
    /// content type focuses that content type's tag button and opens the tag picker; otherwise the
    /// family button and family picker are used. The pending target is cleared only once a
    /// container was found, so an early return leaves it pending.
    /// </summary>
    private void ScrollIssueTargetIntoView(ConfigEditorIssueTarget target) {
        if (DataContext is not ElementSetupViewModel viewModel || viewModel.SelectedFamily is null) {
            return;
        }

        // Layout is forced here because the family's container may not exist yet after a selection
        // change, and ContainerFromItem would return null.
        UpdateLayout();

        if (FamiliesList.ItemContainerGenerator.ContainerFromItem(viewModel.SelectedFamily) is not FrameworkElement selectedFamilyContainer) {
            return;
        }

        if (!string.IsNullOrWhiteSpace(target.ContentType) && viewModel.SelectedContentType is not null) {
            FocusTaggedButton(selectedFamilyContainer, viewModel.SelectedContentType, OpenTagTypePicker);
        } else {
            FocusTaggedButton(selectedFamilyContainer, viewModel.SelectedFamily, OpenFamilyPicker);
        }

        viewModel.ClearPendingIssueTarget(target);
    }

    /// <summary>
    /// Searches the container's visual tree for the first Button whose Tag is the same object
    /// instance; equal but distinct objects do not match. With no match, only the container is
    /// scrolled into view and no picker opens.
    /// </summary>
    private void FocusTaggedButton(DependencyObject root, object tag, Action<Button> openPicker) {
        var startButton = FindVisualChildren<Button>(root).FirstOrDefault(candidate => ReferenceEquals(candidate.Tag, tag));
        if (startButton is null) {
            ScrollToTarget(root as FrameworkElement);
            return;
        }

        ScrollToTarget(startButton);
        // Both the logical Focus and Keyboard.Focus are set so the button shows keyboard focus
        // before its picker opens.
        startButton.Focus();
        Keyboard.Focus(startButton);
        openPicker(startButton);
    }

    /// <summary>
    /// Each ScrollViewer around the target is scrolled in turn, innermost first. Each scroll is
    /// followed by a layout pass, so outer viewers measure the target's position after the inner
    /// ones have moved.
    /// </summary>
    private void ScrollToTarget(FrameworkElement? target) {
        if (target is null) {
            return;
        }

        foreach (var ancestorScrollViewer in FindVisualAncestors<ScrollViewer>(target)) {
            ScrollViewerToTarget(ancestorScrollViewer, target);
        }

        if (!FindVisualAncestors<ScrollViewer>(target).Contains(SetupScrollViewer)) {
            ScrollViewerToTarget(SetupScrollViewer, target);
        }
    }

    /// <summary>
    /// Marking the request handled stops a focused or selected family item from making an outer
    /// ScrollViewer jump on its own. Scrolling is done only by ScrollToTarget.
    /// </summary>
    private void FamilyListBoxItem_OnRequestBringIntoViewCore(object sender, RequestBringIntoViewEventArgs e) {
        e.Handled = true;
    }

    /// <summary>
    /// Aligns the target's top 28 units below the viewer's top, clamped to the scrollable range.
    /// For example, with VerticalOffset 100, target top 250 and ScrollableHeight 300, the desired
    /// offset is 100 + 250 − 28 = 322, which clamps to 300. Viewers that do not contain the target
    /// are skipped.
    /// </summary>
    private static void ScrollViewerToTarget(ScrollViewer scrollViewer, FrameworkElement target) {
        if (!scrollViewer.IsAncestorOf(target)) {
            return;
        }

        const double stickyAllRowTopInset = 28d;
        var targetTop = target.TransformToAncestor(scrollViewer).Transform(new Point(0d, 0d)).Y;
        var desiredOffset = scrollViewer.VerticalOffset + targetTop - stickyAllRowTopInset;
        scrollViewer.ScrollToVerticalOffset(Math.Max(0d, Math.Min(scrollViewer.ScrollableHeight, desiredOffset)));
        // Layout is updated right away so the next ancestor viewer's TransformToAncestor sees the
        // new offset.
        scrollViewer.UpdateLayout();
    }

    /// <summary>
    /// The picker is prepared before HasPreviews is read for sizing. PlacementTarget is set before
    /// IsOpen so the popup anchors at this button, and OnOpened can resize against it.
    /// </summary>
    private void OpenFamilyPicker(Button button) {
        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        if (button.Tag is not FamilyViewModel family) {
            return;
        }

        viewModel.PrepareFamilyTypePicker(family);
        FamilyPickerPopup.PlacementTarget = button;
        SizeFamilyPickerPopupToTarget(button, viewModel.HasPreviews);
        FamilyPickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Width is the larger of the list minimum and the anchor's width. A 300-wide button with
    /// previews gives max(360 + 217, 300) = 577; a 400-wide button without previews gives max(360,
    /// 400) = 400.
    /// </summary>
    private static double PickerPopupWidth(FrameworkElement target, bool showsPreviewPane) {
        return Math.Max(
            PickerListMinimumWidth + (showsPreviewPane ? PickerPreviewPaneWidth : 0d),
            target.ActualWidth);
    }

    private void SizeFamilyPickerPopupToTarget(FrameworkElement target, bool showsPreviewPane) {
        FamilyPickerPopupBorder.Width = PickerPopupWidth(target, showsPreviewPane);
    }

    private void OpenTagTypePicker(Button button) {
        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        if (button.Tag is not ContentTypeViewModel contentType) {
            return;
        }

        viewModel.PrepareTagTypePicker(contentType);
        TagTypePickerPopup.PlacementTarget = button;
        SizeTagTypePickerPopupToTarget(button, viewModel.HasTagPreviews);
        TagTypePickerPopup.IsOpen = true;
    }

    private void SizeTagTypePickerPopupToTarget(FrameworkElement target, bool showsPreviewPane) {
        TagTypePickerPopupBorder.Width = PickerPopupWidth(target, showsPreviewPane);
    }

    /// <summary>
    /// Lazy depth-first walk of every descendant. A match is yielded before its own children, so
    /// outer buttons come before nested ones.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typedChild) {
                yield return typedChild;
            }

            foreach (var nestedChild in FindVisualChildren<T>(child)) {
                yield return nestedChild;
            }
        }
    }

    /// <summary>
    /// Yields matching ancestors from nearest to farthest, up to the tree's root.
    /// </summary>
    private static IEnumerable<T> FindVisualAncestors<T>(DependencyObject child) where T : DependencyObject {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent is not null) {
            if (parent is T typedParent) {
                yield return typedParent;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }
    }

    /// <summary>
    /// Toggles the group's expansion. Expanding a group that has instances selects its first
    /// instance; collapsing leaves the current selection alone.
    /// </summary>
    private void GroupButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (sender is not Button { Tag: GroupNode node }) {
            return;
        }

        var expand = !node.IsExpanded;
        node.IsExpanded = expand;
        if (expand && node.Instances.Count > 0) {
            viewModel.SelectedInstance = node.Instances[0];
        }
    }

    /// <summary>
    /// The clicked button's Tag is the instance node to select.
    /// </summary>
    private void InstanceButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (sender is not Button { Tag: InstanceNode node }) {
            return;
        }

        viewModel.SelectedInstance = node;
    }

    /// <summary>
    /// The button's Tag is the parent group whose unclassified bucket the view model selects.
    /// </summary>
    private void UnclassifiedBucketButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (sender is not Button { Tag: GroupNode parent }) {
            return;
        }

        viewModel.SelectUnclassifiedBucket(parent);
    }

    /// <summary>
    /// Unlike FamilySelectorButton, this reuses whatever PlacementTarget and width the popup
    /// already had. The popup opens even without a view model or a selected family.
    /// </summary>
    private void FamilyPickerButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (DataContext is ElementSetupViewModel viewModel && viewModel.SelectedFamily is not null) {
            viewModel.PrepareFamilyTypePicker(viewModel.SelectedFamily);
        }

        FamilyPickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Prepares the picker for the family on the clicked button, anchors the popup there and sizes
    /// it before opening.
    /// </summary>
    private void FamilySelectorButton_OnClickCore(object sender, RoutedEventArgs e) {
        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        if (sender is not Button { Tag: FamilyViewModel family } button) {
            return;
        }

        viewModel.PrepareFamilyTypePicker(family);
        FamilyPickerPopup.PlacementTarget = button;
        SizeFamilyPickerPopupToTarget(button, viewModel.HasPreviews);
        FamilyPickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Runs after every opening. It resizes against the current anchor, clears the search, prepares
    /// the picker again for SelectedFamily, then scrolls the currently chosen option into view.
    /// </summary>
    private void FamilyPickerPopup_OnOpenedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (FamilyPickerPopup.PlacementTarget is FrameworkElement target) {
            SizeFamilyPickerPopupToTarget(target, viewModel.HasPreviews);
        }

        // Clearing raises TextChanged when text was present, which also resets FamilySearchText.
        FamilySearchBox.Clear();
        if (viewModel.SelectedFamily is not null) {
            viewModel.PrepareFamilyTypePicker(viewModel.SelectedFamily);
        }

        ScrollCurrentPickerOptionIntoView(FamilyTypeOptionsListBox, viewModel.CurrentFamilyTypeOption);
    }

    /// <summary>
    /// Closing always resets the filter and finishes the picker. After Escape,
    /// DiscardFamilyTypePicker has already run, so Discard is followed by Finish.
    /// </summary>
    private void FamilyPickerPopup_OnClosedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.FamilySearchText = string.Empty;
        FamilySearchBox.Clear();
        viewModel.FinishFamilyTypePicker();
    }

    private void FamilySearchBox_OnTextChangedCore(object sender, TextChangedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.FamilySearchText = FamilySearchBox.Text;
    }

    /// <summary>
    /// Escape discards the picker's changes before closing; Enter only closes, so Finish alone runs
    /// and the toggles made stay. Other keys pass through to the text box.
    /// </summary>
    private void FamilySearchBox_OnKeyDownCore(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            (DataContext as ElementSetupViewModel)?.DiscardFamilyTypePicker();
            FamilyPickerPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) {
            return;
        }

        FamilyPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// The same option row template serves the family type picker and the ignored picker; which
    /// popup is open decides which list the option toggles. Handled stops the click bubbling to the
    /// surrounding row.
    /// </summary>
    private void FamilyOptionButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: ElementFamilyTypeOptionViewModel option }) {
            return;
        }

        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (IgnoredPickerPopup.IsOpen) {
            viewModel.ToggleIgnoredOption(option);
        } else {
            viewModel.ToggleFamilyTypeOption(option);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The All row toggles every type of the option's family, in the ignored list or by family name
    /// in the family type picker.
    /// </summary>
    private void FamilyAllButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: ElementFamilyTypeOptionViewModel option }) {
            return;
        }

        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        if (IgnoredPickerPopup.IsOpen) {
            viewModel.ToggleIgnoredFamilyAll(option);
        } else {
            viewModel.ToggleFamilyAllOption(option.FamilyName!);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The ignored picker is always anchored to AddIgnoredButton.
    /// </summary>
    private void AddIgnoredButton_OnClickCore(object sender, RoutedEventArgs e) {
        IgnoredPickerPopup.PlacementTarget = AddIgnoredButton;
        IgnoredPickerPopup.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Prepares the ignored list, then clears the search box and queues keyboard focus into it.
    /// </summary>
    private void IgnoredPickerPopup_OnOpenedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.PrepareIgnoredPicker();
        PrepareSearchBox(IgnoredSearchBox);
    }

    /// <summary>
    /// Mirrors the family picker: reset the filter text, clear the box, then finish.
    /// </summary>
    private void IgnoredPickerPopup_OnClosedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.IgnoredSearchText = string.Empty;
        IgnoredSearchBox.Clear();
        viewModel.FinishIgnoredPicker();
    }

    private void IgnoredSearchBox_OnTextChangedCore(object sender, TextChangedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.IgnoredSearchText = IgnoredSearchBox.Text;
    }

    /// <summary>
    /// Escape discards and closes; Enter closes and keeps the changes through the Closed handler's
    /// Finish.
    /// </summary>
    private void IgnoredSearchBox_OnKeyDownCore(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            (DataContext as ElementSetupViewModel)?.DiscardIgnoredPicker();
            IgnoredPickerPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) {
            return;
        }

        IgnoredPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// Behaves like Escape in the search box: changes are discarded before the popup closes.
    /// </summary>
    private void ClearFamilyTypeButton_OnClickCore(object sender, RoutedEventArgs e) {
        (DataContext as ElementSetupViewModel)?.DiscardFamilyTypePicker();
        FamilyPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// Sizing uses the previous PlacementTarget if there was one; this handler does not set a new
    /// anchor.
    /// </summary>
    private void TagTypePickerButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (DataContext is ElementSetupViewModel viewModel && viewModel.SelectedContentType is not null) {
            viewModel.PrepareTagTypePicker(viewModel.SelectedContentType);
        }
        if (TagTypePickerPopup.PlacementTarget is FrameworkElement target) {
            SizeTagTypePickerPopupToTarget(target, (DataContext as ElementSetupViewModel)?.HasTagPreviews ?? false);
        }

        TagTypePickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Prepares the picker for the clicked content type, anchors and sizes the popup at that
    /// button, then opens it.
    /// </summary>
    private void ContentTagTypeButton_OnClickCore(object sender, RoutedEventArgs e) {
        var viewModel = DataContext as ElementSetupViewModel;
        if (viewModel is null) {
            return;
        }

        if (sender is not Button { Tag: ContentTypeViewModel contentType } button) {
            return;
        }

        viewModel.PrepareTagTypePicker(contentType);
        TagTypePickerPopup.PlacementTarget = button;
        SizeTagTypePickerPopupToTarget(button, viewModel.HasTagPreviews);
        TagTypePickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Flips IsEnabled directly and marks the press handled, so the toggle control does not also
    /// process the click. When CanToggleEnabled is false the press is left unhandled and reaches
    /// the control.
    /// </summary>
    private void ContentTypeToggle_OnPreviewMouseLeftButtonDownCore(object sender, MouseButtonEventArgs e) {
        if (sender is not FrameworkElement { DataContext: ContentTypeViewModel contentType }) {
            return;
        }

        if (!contentType.CanToggleEnabled) {
            return;
        }

        contentType.IsEnabled = !contentType.IsEnabled;
        e.Handled = true;
    }

    /// <summary>
    /// Unlike content types, a family has no guard here, so every press flips IsEnabled.
    /// </summary>
    private void FamilyEnabledToggle_OnPreviewMouseLeftButtonDownCore(object sender, MouseButtonEventArgs e) {
        if (sender is not FrameworkElement { DataContext: FamilyViewModel family }) {
            return;
        }

        family.IsEnabled = !family.IsEnabled;
        e.Handled = true;
    }

    /// <summary>
    /// Re-prepares the tag picker for SelectedContentType on every opening, then scrolls to the
    /// current option. Unlike the family picker it does not resize here.
    /// </summary>
    private void TagTypePickerPopup_OnOpenedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        TagTypeSearchBox.Clear();
        if (viewModel.SelectedContentType is not null) {
            viewModel.PrepareTagTypePicker(viewModel.SelectedContentType);
        }

        ScrollCurrentPickerOptionIntoView(TagTypeOptionsListBox, viewModel.CurrentTagTypeOption);
    }

    /// <summary>
    /// Clears the filter, then finishes the picker.
    /// </summary>
    private void TagTypePickerPopup_OnClosedCore(object sender, EventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.TagTypeSearchText = string.Empty;
        TagTypeSearchBox.Clear();
        viewModel.FinishTagTypePicker();
    }

    private void TagTypeSearchBox_OnTextChangedCore(object sender, TextChangedEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.TagTypeSearchText = TagTypeSearchBox.Text;
    }

    /// <summary>
    /// Escape only closes, with no discard step for tag types. Enter picks the first entry the
    /// filtered view shows, which also closes the popup.
    /// </summary>
    private void TagTypeSearchBox_OnKeyDownCore(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            TagTypePickerPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) {
            return;
        }

        SelectFirstVisibleTagType();
        e.Handled = true;
    }

    /// <summary>
    /// Clicking an option selects it and closes the popup.
    /// </summary>
    private void TagTypeOptionButton_OnClickCore(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: TagTypeOptionViewModel tagType }) {
            return;
        }

        SelectTagType(tagType);
    }

    /// <summary>
    /// Only closes the popup, so the Closed handler's Finish runs.
    /// </summary>
    private void ClearTagTypeButton_OnClickCore(object sender, RoutedEventArgs e) {
        TagTypePickerPopup.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// Sets the selected family and closes the family picker.
    /// </summary>
    private void SelectFamily(FamilyViewModel family) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.SelectedFamily = family;
        FamilyPickerPopup.IsOpen = false;
    }

    /// <summary>
    /// Takes the first TagTypeOptionViewModel in the view's current filtered order and skips
    /// entries of other types. With no match, nothing is selected and the popup stays open.
    /// </summary>
    private void SelectFirstVisibleTagType() {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        var tagType = viewModel.TagTypeOptionsView
            .Cast<object>()
            .OfType<TagTypeOptionViewModel>()
            .FirstOrDefault();

        if (tagType is not null) {
            SelectTagType(tagType);
        }
    }

    /// <summary>
    /// The selection is written first; closing then triggers FinishTagTypePicker with the new
    /// choice in place.
    /// </summary>
    private void SelectTagType(TagTypeOptionViewModel tagType) {
        if (DataContext is not ElementSetupViewModel viewModel) {
            return;
        }

        viewModel.SelectedTagTypeOption = tagType;
        TagTypePickerPopup.IsOpen = false;
    }

    /// <summary>
    /// Frequency is rounded to an int with Math.Round's default to-even rule, so 2.5 becomes 2 and
    /// 3.5 becomes 4. A cleared box passes null.
    /// </summary>
    private void FrequencyNumberBox_OnValueChangedCore(object sender, NumberBoxValueChangedEventArgs args) {
        CommitTriggerSettingEdit(
            sender as NumberBox,
            args.NewValue,
            (vm, card, value) => vm.UpdateCardFrequency(
                card,
                value.HasValue ? (int)Math.Round(value.Value) : null));
    }

    private void MinimumLengthNumberBox_OnValueChangedCore(object sender, NumberBoxValueChangedEventArgs args) {
        CommitTriggerSettingEdit(
            sender as NumberBox,
            args.NewValue,
            (vm, card, value) => vm.UpdateCardMinimumLength(card, value));
    }

    private void DefaultLengthToSkipNumberBox_OnValueChangedCore(object sender, NumberBoxValueChangedEventArgs args) {
        CommitTriggerSettingEdit(
            sender as NumberBox,
            args.NewValue,
            (vm, card, value) => vm.UpdateCardDefaultLengthToSkip(card, value));
    }

    private void DefaultSlopeNumberBox_OnValueChangedCore(object sender, NumberBoxValueChangedEventArgs args) {
        CommitTriggerSettingEdit(
            sender as NumberBox,
            args.NewValue,
            (vm, card, value) => vm.UpdateCardDefaultSlope(card, value));
    }

    /// <summary>
    /// Removing before adding keeps a box that is loaded more than once with a single paste
    /// handler.
    /// </summary>
    private void TriggerSettingNumberBox_OnLoadedCore(object sender, RoutedEventArgs e) {
        if (sender is not NumberBox numberBox) {
            return;
        }

        DataObject.RemovePastingHandler(numberBox, TriggerSettingNumberBox_OnPaste);
        DataObject.AddPastingHandler(numberBox, TriggerSettingNumberBox_OnPaste);
    }

    private void TriggerSettingNumberBox_OnUnloadedCore(object sender, RoutedEventArgs e) {
        if (sender is NumberBox numberBox) {
            DataObject.RemovePastingHandler(numberBox, TriggerSettingNumberBox_OnPaste);
        }
    }

    /// <summary>
    /// Integer boxes accept digits only; any decimal separator or minus is refused.
    /// </summary>
    private void IntegerNumberBox_OnPreviewTextInputCore(object sender, TextCompositionEventArgs e) {
        e.Handled = !CanApplyNumericInput(sender as NumberBox, e.Text, allowDecimal: false);
    }

    private void DecimalNumberBox_OnPreviewTextInputCore(object sender, TextCompositionEventArgs e) {
        e.Handled = !CanApplyNumericInput(sender as NumberBox, e.Text, allowDecimal: true);
    }

    private void SignedDecimalNumberBox_OnPreviewTextInputCore(object sender, TextCompositionEventArgs e) {
        e.Handled = !CanApplyNumericInput(sender as NumberBox, e.Text, allowDecimal: true, allowNegative: true);
    }

    /// <summary>
    /// Cancels a paste that has no Unicode text, only whitespace, or would make invalid text.
    /// Decimals are allowed when MaxDecimalPlaces is above zero; a minus is allowed only when the
    /// box's Tag is exactly "SignedDecimal".
    /// </summary>
    private void TriggerSettingNumberBox_OnPasteCore(object sender, DataObjectPastingEventArgs e) {
        if (sender is not NumberBox numberBox) {
            return;
        }

        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) {
            e.CancelCommand();
            return;
        }

        var input = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input)) {
            e.CancelCommand();
            return;
        }

        var allowDecimal = numberBox.MaxDecimalPlaces > 0;
        var allowNegative = string.Equals(numberBox.Tag as string, "SignedDecimal", StringComparison.Ordinal);
        if (!CanApplyNumericInput(numberBox, input, allowDecimal, allowNegative)) {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Runs the view model update for the box's card. If the update returns false, the binding
    /// target is refreshed so the box shows the view model's value again instead of the refused
    /// one. Nothing happens when the box's DataContext is not a tag binding card.
    /// </summary>
    private void CommitTriggerSettingEdit(
        NumberBox? numberBox,
        double? newValue,
        Func<ElementSetupViewModel, TagBindingCardViewModel, double?, bool> commit) {
        if (DataContext is not ElementSetupViewModel viewModel ||
            numberBox?.DataContext is not TagBindingCardViewModel card) {
            return;
        }

        if (commit(viewModel, card, newValue)) {
            return;
        }

        numberBox.GetBindingExpression(NumberBox.ValueProperty)?.UpdateTarget();
    }

    /// <summary>
    /// Validates the text the box would hold after the input replaces the current selection. It
    /// checks separator count, then each character (digits, a leading minus, the culture's
    /// separator), and finally parses. Unfinished decimal states such as ".", "-", "-." or "12."
    /// are accepted so typing can continue. With "." as separator, "1.2" plus "." is refused
    /// because it would hold two separators.
    /// </summary>
    private static bool CanApplyNumericInput(NumberBox? numberBox, string input, bool allowDecimal, bool allowNegative = false) {
        if (numberBox is null || string.IsNullOrEmpty(input)) {
            return false;
        }

        var resultText = BuildNextText(numberBox, input);
        if (string.IsNullOrWhiteSpace(resultText)) {
            return false;
        }

        var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        var decimalSeparatorCount = resultText.Split([decimalSeparator], StringSplitOptions.None).Length - 1;
        if (decimalSeparatorCount > (allowDecimal ? 1 : 0)) {
            return false;
        }

        for (var index = 0; index < resultText.Length; index++) {
            var character = resultText[index];
            if (char.IsDigit(character) ||
                (allowNegative && character == '-' && index == 0) ||
                (allowDecimal && character.ToString() == decimalSeparator)) {
                continue;
            }

            return false;
        }

        // Integer text that passed the character check is accepted without parsing, so "007" is
        // allowed.
        if (!allowDecimal) {
            return true;
        }

        if (resultText == decimalSeparator ||
            (allowNegative && (resultText == "-" || resultText == $"-{decimalSeparator}")) ||
            resultText.EndsWith(decimalSeparator, StringComparison.CurrentCulture)) {
            return true;
        }

        return double.TryParse(resultText, NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out _);
    }

    /// <summary>
    /// Replaces the selected span with the input and clamps out-of-range selections. Text "123"
    /// with SelectionStart 1, SelectionLength 1 and input "9" gives "193". A start beyond the text
    /// appends at the end, and an overlong length is trimmed to the text's end.
    /// </summary>
    private static string BuildNextText(NumberBox numberBox, string input) {
        var currentText = numberBox.Text ?? string.Empty;
        var selectionStart = numberBox.SelectionStart;
        var selectionLength = numberBox.SelectionLength;

        if (selectionStart < 0 || selectionStart > currentText.Length) {
            selectionStart = currentText.Length;
        }

        if (selectionLength < 0) {
            selectionLength = 0;
        }

        if (selectionStart + selectionLength > currentText.Length) {
            selectionLength = currentText.Length - selectionStart;
        }

        return currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, input);
    }

    /// <summary>
    /// Focus is queued at Input priority rather than set immediately, so it is applied after the
    /// popup's opening has been processed.
    /// </summary>
    private static void PrepareSearchBox(TextBox searchBox) {
        searchBox.Clear();
        searchBox.Dispatcher.BeginInvoke(() => RunUi(() => {
            searchBox.Focus();
            Keyboard.Focus(searchBox);
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Deferred to Loaded priority so the list has generated and laid out its items before
    /// scrolling. With no current option, the list is not scrolled.
    /// </summary>
    private static void ScrollCurrentPickerOptionIntoView(ListBox listBox, object? currentOption) {
        if (currentOption is null) {
            return;
        }

        listBox.Dispatcher.BeginInvoke(() => RunUi(() => {
            listBox.UpdateLayout();
            listBox.ScrollIntoView(currentOption);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Only an enabled content type can start a drag. Capturing the mouse keeps move and up events
    /// on the handle after the pointer leaves it.
    /// </summary>
    private void DragHandle_OnPreviewMouseLeftButtonDownCore(object sender, MouseButtonEventArgs e) {
        if (!TryResolveDragHandle(sender, e.OriginalSource, out var dragHandle, out var contentType)) {
            return;
        }

        if (!contentType.IsEnabled) {
            return;
        }

        _draggedContentType = contentType;
        _dragStartPoint = e.GetPosition(this);
        _dragSource = dragHandle;
        dragHandle.CaptureMouse();
    }

    /// <summary>
    /// Ends a click that never reached the drag threshold, releasing capture and forgetting the
    /// candidate.
    /// </summary>
    private void DragHandle_OnPreviewMouseLeftButtonUpCore(object sender, MouseButtonEventArgs e) {
        if (_dragSource?.IsMouseCaptured == true) {
            _dragSource.ReleaseMouseCapture();
        }

        _draggedContentType = null;
        _dragSource = null;
    }

    /// <summary>
    /// If mouse down did not record a drag, the first move with the button held records one and
    /// starts measuring from this position. A content type disabled mid-press cancels the drag. The
    /// drag starts only once either axis reaches its system minimum: with minimums of 4, a move of
    /// (3, 2) waits and a move of (5, 0) starts.
    /// </summary>
    private void DragHandle_OnPreviewMouseMoveCore(object sender, MouseEventArgs e) {
        if (e.LeftButton != MouseButtonState.Pressed) {
            return;
        }

        if (_draggedContentType is null || _dragSource is null
             ) {
            if (TryResolveDragHandle(sender, e.OriginalSource, out var dragHandle, out var contentType)) {
                _draggedContentType = contentType;
                _dragSource = dragHandle;
                _dragStartPoint = e.GetPosition(this);
            }
        }

        if (_draggedContentType is null || _dragSource is null) {
            return;
        }

        if (!_draggedContentType.IsEnabled) {
            if (_dragSource.IsMouseCaptured) {
                _dragSource.ReleaseMouseCapture();
            }
            _draggedContentType = null;
            _dragSource = null;
            return;
        }

        var currentPosition = e.GetPosition(this);
        if (
            Math.Abs(currentPosition.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(currentPosition.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance) {
            return;
        }

        // State is cleared and capture released before DoDragDrop. DoDragDrop does not return
        // until the drop ends, and capture on the handle would keep mouse input from the drop
        // targets.
        var draggedContentType = _draggedContentType;
        _draggedContentType = null;
        var dragSource = _dragSource;
        _dragSource = null;
        if (dragSource.IsMouseCaptured) {
            dragSource.ReleaseMouseCapture();
        }

        try {
            DragDrop.DoDragDrop(dragSource, new DataObject(typeof(ContentTypeViewModel), draggedContentType), DragDropEffects.Move);
        }
        finally {
            // Runs even when the drag is cancelled or throws, so no card stays highlighted.
            ClearDragStates();
        }
    }

    /// <summary>
    /// Prefers the sender when its Tag is a content type. Otherwise it walks up from the element
    /// actually hit to the nearest ancestor whose Tag is a content type.
    /// </summary>
    private static bool TryResolveDragHandle(object sender, object originalSource, out FrameworkElement dragHandle, out ContentTypeViewModel contentType) {
        dragHandle = null!;
        contentType = null!;

        if (sender is FrameworkElement { Tag: ContentTypeViewModel senderContentType } senderElement) {
            dragHandle = senderElement;
            contentType = senderContentType;
            return true;
        }

        var current = originalSource as DependencyObject;
        while (current is not null) {
            if (current is FrameworkElement { Tag: ContentTypeViewModel currentContentType } currentElement) {
                dragHandle = currentElement;
                contentType = currentContentType;
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Enter and over share one check, so a card's highlight follows the pointer.
    /// </summary>
    private void TagBindingCard_OnDragEnterCore(object sender, DragEventArgs e) {
        UpdateCardDropTarget(sender, e);
    }

    /// <summary>
    /// Handled keeps outer handlers from replacing the Effects set here.
    /// </summary>
    private void TagBindingCard_OnDragOverCore(object sender, DragEventArgs e) {
        UpdateCardDropTarget(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Leaving a card removes its highlight; the view model is untouched.
    /// </summary>
    private void TagBindingCard_OnDragLeaveCore(object sender, DragEventArgs e) {
        if (sender is FrameworkElement { DataContext: TagBindingCardViewModel card }) {
            card.IsDragTarget = false;
        }
    }

    /// <summary>
    /// Clears the highlight before merging. Without a view model, a card DataContext or a dragged
    /// content type, the drop is ignored.
    /// </summary>
    private void TagBindingCard_OnDropCore(object sender, DragEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel
            || sender is not FrameworkElement { DataContext: TagBindingCardViewModel targetCard }
            || !TryGetDraggedContentType(e, out var draggedContentType)) {
            return;
        }

        targetCard.IsDragTarget = false;
        viewModel.MergeContentTypeIntoCard(draggedContentType, targetCard);
        e.Handled = true;
    }

    /// <summary>
    /// Split zones use the same enter and over logic through UpdateSplitDropTarget.
    /// </summary>
    private void BindingSplitDropZone_OnDragEnterCore(object sender, DragEventArgs e) {
        UpdateSplitDropTarget(sender, e);
    }

    private void BindingSplitDropZone_OnDragOverCore(object sender, DragEventArgs e) {
        UpdateSplitDropTarget(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Resets both the zone's background and, when the zone belongs to a card, that card's split
    /// flag.
    /// </summary>
    private void BindingSplitDropZone_OnDragLeaveCore(object sender, DragEventArgs e) {
        if (sender is Border border) {
            border.Background = TransparentDropZoneBrush;
        }

        if (sender is FrameworkElement { DataContext: TagBindingCardViewModel card }) {
            card.IsSplitTarget = false;
        }
    }

    /// <summary>
    /// Resets the zone's visuals, works out where the new card goes from the zone's Tag, and asks
    /// the view model to split the content type there.
    /// </summary>
    private void BindingSplitDropZone_OnDropCore(object sender, DragEventArgs e) {
        if (DataContext is not ElementSetupViewModel viewModel
            || sender is not FrameworkElement zone
            || !TryGetDraggedContentType(e, out var draggedContentType)) {
            return;
        }

        if (sender is Border border) {
            border.Background = TransparentDropZoneBrush;
        }

        if (zone.DataContext is TagBindingCardViewModel card) {
            card.IsSplitTarget = false;
        }

        var insertIndex = ResolveSplitInsertIndex(zone);
        viewModel.SplitContentTypeIntoStandaloneCard(draggedContentType, insertIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Accepted only when the dragged content type belongs to the same family as the card and is
    /// not already in it. Any other case shows no-drop and removes the highlight.
    /// </summary>
    private void UpdateCardDropTarget(object sender, DragEventArgs e) {
        if (sender is not FrameworkElement { DataContext: TagBindingCardViewModel targetCard }) {
            return;
        }

        if (!TryGetDraggedContentType(e, out var draggedContentType)
            || !ReferenceEquals(draggedContentType.ParentFamily, targetCard.ParentFamily)
            || ReferenceEquals(draggedContentType.ParentCard, targetCard)) {
            e.Effects = DragDropEffects.None;
            targetCard.IsDragTarget = false;
            return;
        }

        e.Effects = DragDropEffects.Move;
        targetCard.IsDragTarget = true;
    }

    /// <summary>
    /// A content type that is its card's only member is refused, since splitting it would leave its
    /// source card empty. A content type with no parent card gives a null count, so it is accepted.
    /// </summary>
    private void UpdateSplitDropTarget(object sender, DragEventArgs e) {
        if (sender is not Border border || !TryGetDraggedContentType(e, out var draggedContentType)) {
            e.Effects = DragDropEffects.None;
            return;
        }

        var isSourceCardEmpty = draggedContentType.ParentCard?.ContentTypes.Count == 1;
        if (isSourceCardEmpty) {
            e.Effects = DragDropEffects.None;
            border.Background = TransparentDropZoneBrush;
            if (sender is FrameworkElement { DataContext: TagBindingCardViewModel disabledCard }) {
                disabledCard.IsSplitTarget = false;
            }
            return;
        }

        e.Effects = DragDropEffects.Move;
        border.Background = ActiveDropZoneBrush;
        if (sender is FrameworkElement { DataContext: TagBindingCardViewModel card }) {
            card.IsSplitTarget = true;
        }
    }

    /// <summary>
    /// Reads the content type stored under its own type key by DoDragDrop; data from other sources
    /// does not match.
    /// </summary>
    private static bool TryGetDraggedContentType(DragEventArgs e, out ContentTypeViewModel draggedContentType) {
        if (e.Data.GetData(typeof(ContentTypeViewModel)) is ContentTypeViewModel contentType) {
            draggedContentType = contentType;
            return true;
        }

        draggedContentType = null!;
        return false;
    }

    /// <summary>
    /// The zone's Tag may be a string from XAML or an int. A zone belonging to a card inserts after
    /// it (index + 1); other zones use the index as is. Tag "2" on a card's zone gives 3, Tag "0"
    /// elsewhere gives 0, and an unreadable Tag falls back to 0.
    /// </summary>
    private int ResolveSplitInsertIndex(FrameworkElement zone) {
        if (zone.Tag is string stringValue
            && int.TryParse(stringValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var zoneIndex)) {
            return zone.DataContext is TagBindingCardViewModel ? zoneIndex + 1 : zoneIndex;
        }

        if (zone.Tag is int intValue) {
            return zone.DataContext is TagBindingCardViewModel ? intValue + 1 : intValue;
        }

        return 0;
    }

    /// <summary>
    /// Only acts when the button has a context menu. Setting PlacementTarget anchors the menu at
    /// this button and lets the menu's Opened and Closed handlers find it.
    /// </summary>
    private void MoveToButton_ClickCore(object sender, RoutedEventArgs e) {
        if (sender is not Button button || button.ContextMenu is not { } menu) {
            return;
        }

        menu.PlacementTarget = button;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// The button stops taking hits while its menu is open, so a click on it then does not reach
    /// its Click handler and reopen the menu.
    /// </summary>
    private void MoveToContextMenu_OnOpenedCore(object sender, RoutedEventArgs e) {
        if (sender is not ContextMenu { PlacementTarget: Button button }) {
            return;
        }

        button.IsHitTestVisible = false;
    }

    /// <summary>
    /// Hit testing returns at Input priority, after the input that closed the menu is processed,
    /// and only if the menu has not been reopened in the meantime.
    /// </summary>
    private void MoveToContextMenu_OnClosedCore(object sender, RoutedEventArgs e) {
        if (sender is not ContextMenu { PlacementTarget: Button target } menu) {
            return;
        }

        target.Dispatcher.BeginInvoke(new Action(() => RunUi(() => {
            if (!menu.IsOpen) {
                target.IsHitTestVisible = true;
            }
        })), DispatcherPriority.Input);
    }

    /// <summary>
    /// Resets the merge and split highlights on every card of the selected family; cards of other
    /// families are not touched.
    /// </summary>
    private void ClearDragStates() {
        var selectedFamily = (DataContext as ElementSetupViewModel)?.SelectedFamily;
        if (selectedFamily is null) {
            return;
        }

        foreach (var card in selectedFamily.TagBindingCards) {
            card.IsDragTarget = false;
            card.IsSplitTarget = false;
        }
    }
}
