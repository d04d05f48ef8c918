/*
 * Opens the tagging review window for Revit's active document and its current view, filling the
 * window with sample review data instead of results computed from the model. A Revit cancellation
 * ends the command as cancelled; any other error is logged, shown in a dialog and returned as a
 * failure.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.TaggingReview;
using static System.RevitApiCompatibilityExtensions;
using RevitOperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Galvoto.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class DebugTaggingReviewCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // The review model comes from sample data, not from the document.
            TaggingReviewModel model = TaggingReviewSampleData.Create();
            Document document = commandData.Application.ActiveUIDocument.Document;
            TaggingReviewSource source = new(
                document,
                document.ActiveView.Id.GetIdValue());
            // The Revit main window's handle is passed as the owner window.
            TaggingReviewWindowLauncher.Show(
                model,
                source,
                RevitWindowHandle.GetHandle(commandData.Application),
                false);
            return Result.Succeeded;
        }
        catch (RevitOperationCanceledException)
        {
            // Cancellation is kept apart from the general catch so it is neither logged nor shown
            // as an error.
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            Logger.Error($"Debug Tagging Review: {ex.Message}");
            message = $"Debug Tagging Review failed: {ex.Message}";
            TaskDialog.Show("Galvoto", message);
            return Result.Failed;
        }
    }
}
