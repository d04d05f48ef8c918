using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Windows;

namespace Galvoto.Revit.Host.Ribbon
{
    /// <summary>
    /// The host's own panel on the Galvoto tab: the Update button and the Developer Reload
    /// button, both routed by ClickRouter to their own external commands.
    /// </summary>
    internal static class UpdateButtonHelper
    {
        private const string HostPanelId = "Galvoto_Host";

        /// <summary>
        /// Runs after every ribbon build; a panel already in place is left as it is.
        /// </summary>
        public static void AddUpdateButton()
        {
            var tab = RibbonHotReloader.FindGalvotoTab()
                ?? throw new InvalidOperationException("The Galvoto ribbon tab was not found.");
            if (tab.Panels.Any(p => p.Source?.Id == HostPanelId))
            {
                return;
            }

            var source = new RibbonPanelSource { Id = HostPanelId, Title = "Update" };
            source.Items.Add(new RibbonButton
            {
                Id = ClickRouter.UpdateButtonId,
                Text = "Update",
                ToolTip = "Check for a newer Galvoto version and install it.",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
            });
            source.Items.Add(new RibbonButton
            {
                Id = ClickRouter.DeveloperReloadButtonId,
                Text = "Developer Reload",
                ToolTip = "Load the Developer Pack from dev-pending and reload it in this session.",
                ShowText = true,
                Size = RibbonItemSize.Standard,
            });
            tab.Panels.Add(new RibbonPanel { Source = source });
        }

        /// <summary>
        /// Gives the Update button the Galvoto icon of the current theme. A missing button is left
        /// alone; an icon that cannot be loaded is logged and the button keeps its text.
        /// </summary>
        public static void RefreshUpdateButtonIcon()
        {
            var button = RibbonHotReloader.FindGalvotoTab()?.Panels
                .Where(p => p.Source?.Id == HostPanelId)
                .SelectMany(p => p.Source!.Items)
                .FirstOrDefault(item => item.Id == ClickRouter.UpdateButtonId);
            if (button is null)
            {
                return;
            }

            try
            {
                button.LargeImage = LoadThemeIcon();
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"UpdateButtonHelper: update icon not loaded: {ex.GetType().Name}: {ex.Message}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object LoadThemeIcon() => Galvoto.Revit.UI.WindowBranding.GetThemeIcon();
    }
}
