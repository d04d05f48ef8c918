using System.Linq;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Healthcheck;

/// <summary>Tells the user which checks blocked the run and how to fix each.</summary>
internal static class HealthcheckDialog
{
    public static void ShowBlocks(HealthcheckResult result, string heading)
    {
        var lines = result.Blocks.Select(issue =>
            string.IsNullOrWhiteSpace(issue.FixHint) ? "• " + issue.Message : $"• {issue.Message}\n   {issue.FixHint}");
        var dialog = new TaskDialog("Galvoto")
        {
            MainInstruction = heading,
            MainContent = string.Join("\n", lines),
            CommonButtons = TaskDialogCommonButtons.Close
        };
        dialog.Show();
    }
}
