/*
 * Captures the Revit application, its active UI document, that document and its active view, plus
 * the calling thread's id, once at construction; later changes in Revit do not show up here.
 * Document and ActiveView are null when no UI document is active. Constructing it also records the
 * main window handle through RevitWindowHandle.
 */
using System;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Runtime;

public sealed class RevitCommandContext
{
    public RevitCommandContext(UIApplication uiApplication)
    {
        UiApplication = uiApplication ?? throw new ArgumentNullException(nameof(uiApplication));
        RevitWindowHandle.Capture(UiApplication);
        OwnerThreadId = Environment.CurrentManagedThreadId;
        UiDocument = uiApplication.ActiveUIDocument;
        Document = UiDocument?.Document;
        ActiveView = UiDocument?.ActiveView;
    }

    public UIApplication UiApplication { get; }

    public int OwnerThreadId { get; }

    /// <summary>
    /// Compares the current managed thread with the one recorded in the constructor;
    /// RevitContextAccessor uses this to refuse off-thread use.
    /// </summary>
    public bool IsOwnerThread => Environment.CurrentManagedThreadId == OwnerThreadId;

    public UIDocument? UiDocument { get; }

    public Document? Document { get; }

    public View? ActiveView { get; }
}
