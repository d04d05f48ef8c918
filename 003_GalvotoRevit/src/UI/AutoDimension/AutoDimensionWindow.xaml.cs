/*
 * Shows the auto-dimension options, lets clicks on the toggle rows flip the view model's category
 * flags, and closes when the view model raises RequestClose with a chosen scope or null. Scope
 * carries that choice back to the caller after the dialog returns. Each handler runs inside
 * SafeCallback.Run under its own handler name, and closing unhooks the window from the view model
 * and clears the DataContext.
 */
using System;
using System.Windows.Input;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Markup;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.AutoDimension
{
    public partial class AutoDimensionWindow : FluentWindow
    {
        private readonly AutoDimensionViewModel _viewModel;

        public AutoDimensionWindow(AutoDimensionViewModel viewModel)
        {
            InitializeComponent();
            WindowBranding.Apply(this, AppTitleBar);

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            _viewModel.RequestClose += OnRequestClose;
            Closed += OnClosed;
        }

        /// <summary>
        /// The scope the user chose, or <c>null</c> when they cancelled.
        /// </summary>
        public AutoDimensionScope? Scope { get; private set; }

        private void OnRequestClose(AutoDimensionScope? scope)
        {
            SafeCallback.Run("AutoDimension.RequestClose", () =>
            {
                // Scope is stored before Close, so the caller can read it once ShowDialog has
                // returned.
                Scope = scope;
                // A null scope gives a false dialog result, which the caller sees as a cancel.
                DialogResult = scope.HasValue;
                Close();
            });
        }

        private void DuctsToggle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SafeCallback.Run("AutoDimension.ToggleDucts", () =>
            {
                // A click on a disabled category is ignored, leaving its flag unchanged.
                if (_viewModel.DuctsEnabled)
                    _viewModel.DimensionDucts = !_viewModel.DimensionDucts;
            });
        }

        private void PipesToggle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SafeCallback.Run("AutoDimension.TogglePipes", () =>
            {
                if (_viewModel.PipesEnabled)
                    _viewModel.DimensionPipes = !_viewModel.DimensionPipes;
            });
        }

        private void PenetrationsToggle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SafeCallback.Run("AutoDimension.TogglePenetrations", () =>
            {
                if (_viewModel.PenetrationsEnabled)
                    _viewModel.DimensionPenetrations = !_viewModel.DimensionPenetrations;
            });
        }

        private void EquipmentToggle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SafeCallback.Run("AutoDimension.ToggleEquipment", () =>
            {
                if (_viewModel.EquipmentEnabled)
                    _viewModel.DimensionEquipment = !_viewModel.DimensionEquipment;
            });
        }

        private void Switch_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SafeCallback.Run("AutoDimension.ToggleSwitch", () =>
            {
                // Handles any Border whose child is a ToggleButton; other senders are ignored. A
                // null IsChecked counts as false, so it becomes true. SetCurrentValue changes the
                // value without replacing a binding on IsChecked.
                if (sender is System.Windows.Controls.Border border
                    && border.Child is System.Windows.Controls.Primitives.ToggleButton toggle)
                    toggle.SetCurrentValue(
                        System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        !toggle.IsChecked.GetValueOrDefault());
            });
        }

        private void OnClosed(object sender, EventArgs e)
        {
            SafeCallback.Run("AutoDimension.Closed", () =>
            {
                // Unlike AccountWindow, there is no once-only flag here; the unhooking simply runs
                // on each Closed event received.
                Closed -= OnClosed;
                _viewModel.RequestClose -= OnRequestClose;
                DataContext = null;
            });
        }
    }
}
