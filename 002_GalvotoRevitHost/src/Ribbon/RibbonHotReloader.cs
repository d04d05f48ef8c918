using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using Galvoto.Revit.Host.Manifest;

namespace Galvoto.Revit.Host.Ribbon
{
    /// <summary>
    /// Builds the Galvoto ribbon tab from the pack manifest through AdWindows, and rebuilds it in
    /// place when a pack swap brings a new manifest. Each item's Id is the manifest button Id,
    /// which is what ClickRouter matches on.
    /// </summary>
    public sealed class RibbonHotReloader
    {
        public const string TabId = "Galvoto";

        private readonly UIControlledApplication _application;
        private bool _themeSubscribed;

        public RibbonHotReloader(UIControlledApplication application)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
        }

        /// <summary>
        /// Reuses the tab when it exists, so its position survives a reload; its panels are
        /// replaced by the manifest's.
        /// </summary>
        public void ApplyRibbon(CommandPackManifest manifest, string packDirectory)
        {
            var ribbon = ComponentManager.Ribbon
                ?? throw new InvalidOperationException("The Revit ribbon is not available.");

            var tab = FindGalvotoTab();
            if (tab is null)
            {
                tab = new RibbonTab { Id = TabId, Title = TabId };
                ribbon.Tabs.Add(tab);
            }

            tab.Panels.Clear();
            foreach (var panel in manifest.Panels)
            {
                var source = new RibbonPanelSource { Id = panel.Id, Title = panel.Title };
                foreach (var button in panel.Buttons)
                {
                    source.Items.Add(CreateItem(button, packDirectory));
                }

                tab.Panels.Add(new RibbonPanel { Source = source });
            }

            if (!_themeSubscribed)
            {
                _application.ThemeChanged += OnThemeChanged;
                _themeSubscribed = true;
            }

            DiagnosticLogger.Log($"RibbonHotReloader.ApplyRibbon: tab '{TabId}' built with {manifest.Panels.Count} panel(s).");
        }

        public void Stop()
        {
            if (!_themeSubscribed)
            {
                return;
            }

            _application.ThemeChanged -= OnThemeChanged;
            _themeSubscribed = false;
        }

        internal static RibbonTab? FindGalvotoTab() =>
            ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == TabId);

        private static void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
        {
            UpdateButtonHelper.RefreshUpdateButtonIcon();
        }

        private static RibbonItem CreateItem(ManifestButton button, string packDirectory)
        {
            if (button.IsSeparator)
            {
                return new RibbonSeparator();
            }

            if (button.StackedButtons is { Count: > 0 })
            {
                // A stacked group is one row panel with a row break between its buttons.
                var row = new RibbonRowPanel { Id = button.Id };
                for (var i = 0; i < button.StackedButtons.Count; i++)
                {
                    if (i > 0)
                    {
                        row.Items.Add(new RibbonRowBreak());
                    }

                    row.Items.Add(CreateButton(button.StackedButtons[i], packDirectory, RibbonItemSize.Standard));
                }

                return row;
            }

            return CreateButton(button, packDirectory, RibbonItemSize.Large);
        }

        private static RibbonButton CreateButton(ManifestButton button, string packDirectory, RibbonItemSize size)
        {
            var item = new RibbonButton
            {
                Id = button.Id,
                Text = button.Text,
                ToolTip = button.ToolTip,
                ShowText = true,
                Size = size,
            };

            if (!string.IsNullOrWhiteSpace(button.LargeIconPath))
            {
                var icon = LoadIcon(System.IO.Path.Combine(packDirectory, button.LargeIconPath));
                if (icon is not null)
                {
                    item.ShowImage = true;
                    if (size == RibbonItemSize.Large)
                        item.LargeImage = icon;
                    else
                        item.Image = icon;
                }
            }

            return item;
        }

        /// <summary>
        /// A button whose icon cannot be decoded keeps its text; the failure is logged.
        /// </summary>
        internal static object? LoadIcon(string path)
        {
            try
            {
                return LoadBitmap(path);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"RibbonHotReloader: icon '{path}' not loaded: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object LoadBitmap(string path)
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
