using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Telemetry;

/// <summary>
/// Revit-side helpers for opening a command trail. Everything that calls Autodesk.Revit.UI
/// lives here so Galvoto.Compute stays free of the Revit API.
/// </summary>
internal static class TrailCommandContext
{
    /// <summary>
    /// Marks the start of a user command: tells Trail which Revit process this is (in case
    /// two run side by side) and records a one-line snapshot of the document state.
    /// </summary>
    public static void BeginCommand(string commandName, UIApplication? application)
    {
        if (application is not null)
        {
            // Without an application the window is not captured, and the snapshot reads doc=none.
            RevitWindowHandle.Capture(application);
        }

        Trail.BeginCommand(commandName, DescribeDocumentState(application));
    }

    /// <summary>
    /// A short, privacy-safe summary of the model the user was working on. Document and view
    /// names are deliberately left out of the log.
    /// </summary>
    public static string DescribeDocumentState(UIApplication? application)
    {
        try
        {
            var uiDocument = application?.ActiveUIDocument;
            var document = uiDocument?.Document;
            if (document is null)
            {
                return "doc=none";
            }

            bool isValid;
            // Reading IsValidObject on a closed document may itself throw; both that case and
            // false report doc=invalid.
            try
            {
                isValid = document.IsValidObject;
            }
            catch
            {
                return "doc=invalid";
            }

            if (!isValid)
            {
                return "doc=invalid";
            }

            var kind = ClassifyDocument(document);
            var readOnly = SafeIsReadOnly(document) ? 1 : 0;
            var view = DescribeViewKind(uiDocument?.ActiveView);

            return $"doc={kind} readonly={readOnly} view={view}";
        }
        catch
        {
            // Any other failure gives doc=unknown, so starting a command trail never throws here.
            return "doc=unknown";
        }
    }

    /// <summary>
    /// Check order sets the label: family, then cloud, then workshared or detached, else local. A
    /// property that throws falls through to the next check, so an unreadable model ends up as
    /// local.
    /// </summary>
    private static string ClassifyDocument(Document document)
    {
        try
        {
            if (document.IsFamilyDocument)
            {
                return "family";
            }
        }
        catch
        {
        }

        if (SafeIsCloudModel(document))
        {
            return "cloud";
        }

        try
        {
            if (document.IsWorkshared)
            {
                return document.IsDetached ? "workshared-detached" : "workshared";
            }
        }
        catch
        {
        }

        return "local";
    }

    private static bool SafeIsCloudModel(Document document)
    {
        try
        {
            if (!document.IsWorkshared)
            {
                return false;
            }

            // Cloud is detected only for workshared models, through the central model path.
            var central = document.GetWorksharingCentralModelPath();
            return central is not null && central.CloudPath;
        }
        catch
        {
            return false;
        }
    }

    private static bool SafeIsReadOnly(Document document)
    {
        try
        {
            return document.IsReadOnly;
        }
        catch
        {
            // Unreadable state is reported as writable, i.e. readonly=0.
            return false;
        }
    }

    private static string DescribeViewKind(View? view)
    {
        if (view is null)
        {
            return "none";
        }

        try
        {
            if (!view.IsValidObject)
            {
                return "invalid";
            }

            // Only the view type is logged, never the view's name.
            return view.ViewType.ToString();
        }
        catch
        {
            return "unknown";
        }
    }
}
