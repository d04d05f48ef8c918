// Part of the Revit stand-in: the few calls into the RevitAPI stand-in that open, list and save a model.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitStandIn;

internal static class Db
{
    public static Application CreateApplication() => new Application();

    public static ControlledApplication CreateControlledApplication(Application application) => new ControlledApplication(application);

    public static Document Open(Application application, string path) => Document.Open(path, application);

    public static IReadOnlyList<View> Views(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();

    public static void Save(Document document, string path) => document.WriteModel(path);
}
