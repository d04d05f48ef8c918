/*
 * Shows a Revit task dialog saying a newer version exists, with text built by
 * AutoUpdateCheckLogic, and reports whether the user chose to update now.
 */
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Host.Update;

internal static class UpdateAvailableDialog
{
    public const string Title = "Galvoto Update Available";

    public static bool Show(
        string currentVersion,
        string availableVersion,
        string? releaseNotes,
        bool offerUpdate = true)
    {
        var dialog = new TaskDialog(Title)
        {
            MainInstruction = AutoUpdateCheckLogic.BuildUpdateAvailableMainInstruction(currentVersion, availableVersion),
            MainContent = AutoUpdateCheckLogic.BuildUpdateAvailableMainContent(releaseNotes),
            CommonButtons = TaskDialogCommonButtons.Close,
            DefaultButton = TaskDialogResult.Close,
        };

        if (offerUpdate)
        {
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                "Update",
                "Save first if needed, then download and install now.");
        }

        var result = dialog.Show();
        // Returns true only when the Update link was offered and then clicked. Choosing Close,
        // taking the default or dismissing the dialog gives false.
        return offerUpdate && result == (TaskDialogResult)TaskDialogCommandLinkId.CommandLink1;
    }
}
