/*
 * Runs the diagnostic commands through their own Execute, or through the debug ribbon menu, on
 * JSON models opened with Document.Open. The tests check what the commands draw, colour, log or
 * show. Task dialogs end up on the console, so the constructor redirects Console.Out into a
 * StringWriter that the asserts read, and Dispose restores it. Session builds the
 * ExternalCommandData a command receives: the opened document, a UIDocument whose selection is
 * primed with the ids the next pick returns, and a UIApplication that exposes it as active.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Infrastructure.Ribbon;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>Diagnostic commands run through their own Execute on the sample model (stand-in Document).</summary>
public sealed class DebugCommandRunTests : IDisposable
{
    private readonly PackTestBackend _backend = new();
    /// <summary>Revit's task dialogs (the stand-in prints them).</summary>
    private readonly StringWriter _dialogs = new();
    /// <summary>
    /// Kept so that Dispose can restore whatever Console.Out was before this test replaced it.
    /// </summary>
    private readonly TextWriter _console = Console.Out;

    public DebugCommandRunTests()
    {
        // The returned provider is dropped; Build also publishes it as
        // GalvotoApplication.Services, which the PackCoreTests container test checks.
        PackBootstrapper.Build(_backend.NewHost(), "1.0.0-test");
        // Redirected only after Build, so output written while building is not captured.
        Console.SetOut(_dialogs);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        _backend.Dispose();
    }

    [Fact]
    public void Debug_menu_entry_runs_its_mapped_command_and_solid_lines_are_drawn_for_the_picked_duct()
    {
        var (data, document) = Session(pickedIds: 200);
        // Curve elements are counted first so that only the lines the command adds are checked
        // afterwards.
        int before = new FilteredElementCollector(document).OfClass(typeof(CurveElement)).GetElementCount();
        var source = DebugCommandTests.DebugPanel("Debug_SolidLines");
        // Apply turns the debug panel into a menu button whose items are categories of entries;
        // the one entry for Debug_SolidLines is then pulled out.
        DebugRibbonMenu.Apply();
        var entry = ((RibbonMenuButton)source.Items[0]).Items.Cast<RibbonMenuItem>().SelectMany(category => category.Items).Single();

        // The click queues the id; Revit then runs the raised external event's handler in API context.
        ((RibbonCommandItem)entry).CommandHandler!.Execute(entry);
        // TakeRaised and Handler are non-public, so reflection collects the events the click
        // raised and runs each handler against the session's UIApplication.
        var raised = (System.Collections.IEnumerable)typeof(ExternalEvent)
            .GetMethod("TakeRaised", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        foreach (var externalEvent in raised.Cast<ExternalEvent>())
            ((IExternalEventHandler)typeof(ExternalEvent).GetProperty("Handler", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(externalEvent)!).Execute(data.Application);

        var drawn = new FilteredElementCollector(document).OfClass(typeof(CurveElement)).Cast<CurveElement>().ToList();
        // The captured dialogs are the failure message, so any error the command showed appears in
        // the test output.
        Assert.True(drawn.Count > before, _dialogs.ToString());
        // Every newly added line must belong to the active view.
        Assert.All(drawn.Skip(before), line => Assert.Equal(document.ActiveView.Id, line.OwnerViewId));
    }

    [Fact]
    public void Pipe_runs_colour_each_picked_pipe_run_in_the_view()
    {
        // Both picked pipes must be coloured, and the dialog must state that the command works on
        // the selection only.
        var (data, document) = Session(pickedIds: [220, 221]);
        string message = string.Empty;

        var result = new DebugPipeRunsCommand().Execute(data, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Selection only.", _dialogs.ToString());
        // A valid ProjectionLineColor override on a pipe's element overrides is taken as proof
        // that the pipe was coloured.
        foreach (var pipeId in new long[] { 220, 221 })
            Assert.True(document.ActiveView.GetElementOverrides(new ElementId(pipeId)).ProjectionLineColor.IsValid, $"pipe {pipeId} not coloured");
    }

    [Fact]
    public void Fabrication_description_report_counts_an_identity_whose_fittings_disagree()
    {
        // Two elbows and a tee share service and CID 5; the elbow types describe them differently.
        var model = Path.Combine(_backend.AppDataDirectory, "fabrication.json");
        // Parts 300 and 301 share service 1 and custom id 5 but use types whose descriptions
        // differ, while 302 has custom id 7. This gives the two identities and the one conflicting
        // identity asserted below.
        File.WriteAllText(model, """
            { "format": "galvoto-revit-model/1", "title": "Fab", "activeViewId": 100, "elements": [
              { "id": 1, "class": "Level", "name": "L1", "elevation": 0 },
              { "id": 100, "class": "ViewPlan", "name": "Plan", "viewType": "FloorPlan", "levelId": 1, "scale": 50 },
              { "id": 30, "class": "FabricationPartType", "name": "Elbow A", "familyName": "Elbow",
                "parameters": [{ "name": "Fabrication Fitting Description", "storage": "String", "value": "Elbow 90" }] },
              { "id": 31, "class": "FabricationPartType", "name": "Elbow B", "familyName": "Elbow",
                "parameters": [{ "name": "Fabrication Fitting Description", "storage": "String", "value": "Radius Bend" }] },
              { "id": 300, "class": "FabricationPart", "category": "OST_FabricationDuctwork", "typeId": 30, "levelId": 1, "point": [0, 0, 9],
                "straight": false, "serviceId": 1, "serviceName": "Supply Air", "itemCustomId": 5 },
              { "id": 301, "class": "FabricationPart", "category": "OST_FabricationDuctwork", "typeId": 31, "levelId": 1, "point": [5, 0, 9],
                "straight": false, "serviceId": 1, "serviceName": "Supply Air", "itemCustomId": 5 },
              { "id": 302, "class": "FabricationPart", "category": "OST_FabricationDuctwork", "typeId": 30, "levelId": 1, "point": [9, 0, 9],
                "straight": false, "serviceId": 1, "serviceName": "Supply Air", "itemCustomId": 7 } ] }
            """);
        var (data, _) = Session(model);
        string message = string.Empty;

        var result = new DebugFabricationDescriptionProbeCommand().Execute(data, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        var dialog = _dialogs.ToString();
        Assert.Contains("Fitting identities: 2", dialog);
        Assert.Contains("Conflicting identities: 1", dialog);
    }

    [Fact]
    public void Pipe_data_draws_the_axes_of_an_accessory_picked_in_a_section()
    {
        // The valve is turned so its pipe runs along the section (view direction −Y).
        var model = Path.Combine(_backend.AppDataDirectory, "section.json");
        // The crop transform maps view x to world X, view y to world Z, and depth to −Y measured
        // from origin y 15. So the valve at (20, 5, 8) sits at view (20, 8) with depth 10, inside
        // the crop ranges −5..60, −1..14 and 0..30.
        File.WriteAllText(model, """
            { "format": "galvoto-revit-model/1", "title": "Section", "activeViewId": 102, "elements": [
              { "id": 1, "class": "Level", "name": "L1", "elevation": 0 },
              { "id": 102, "class": "ViewSection", "name": "Section 1", "viewType": "Section", "scale": 50,
                "cropBox": { "min": [-5, -1, 0], "max": [60, 14, 30], "transform": { "origin": [0, 15, 0], "basisX": [1, 0, 0], "basisY": [0, 0, 1], "basisZ": [0, -1, 0] } } },
              { "id": 71, "class": "TextNoteType", "name": "2.5mm Arial", "category": "OST_TextNotes", "textSize": 0.008202 },
              { "id": 67, "class": "FamilySymbol", "name": "50mm", "category": "OST_PipeAccessory" },
              { "id": 241, "class": "FamilyInstance", "category": "OST_PipeAccessory", "typeId": 67, "levelId": 1, "point": [20, 5, 8], "rotation": 1.5707963267948966 } ] }
            """);
        // The valve, 241, is the only picked element.
        var (data, document) = Session(model, 241);
        string message = string.Empty;

        var result = new DebugPipeDataCommand().Execute(data, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        // Primary and secondary axes and the two arms of the arrowhead.
        Assert.Equal(4, new FilteredElementCollector(document, document.ActiveView.Id).OfClass(typeof(CurveElement)).GetElementCount());
    }

    [Fact]
    public void Selected_element_parameters_are_logged_for_the_single_selected_duct()
    {
        var (data, _) = Session(pickedIds: 200);
        // The log sits in the shared app data directory, so it is deleted first to keep entries
        // from an earlier run from passing the test.
        var logPath = Path.Combine(Galvoto.Compute.Logging.TrailPaths.AppDataDirectory, "selected-element-parameters.log");
        File.Delete(logPath);
        string message = string.Empty;

        var result = new DebugSelectedElementParametersCommand().Execute(data, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        var log = File.ReadAllText(logPath);
        // Both the picked element's id and the text D-1 from the sample model must appear in the
        // log.
        Assert.Contains("200", log);
        Assert.Contains("D-1", log);
    }

    /// <summary>
    /// The params array lets a test pass a single id, several ids, or none.
    /// </summary>
    private static (ExternalCommandData Data, Document Document) Session(params long[] pickedIds) => Session(SampleModel(), pickedIds);

    /// <summary>The model opened with its active view and the given elements selected and handed to the next pick.</summary>
    private static (ExternalCommandData Data, Document Document) Session(string modelPath, params long[] pickedIds)
    {
        var application = new Autodesk.Revit.ApplicationServices.Application();
        var document = Document.Open(modelPath, application);
        var uiDocument = new UIDocument(document);
        // What the user picks is handed to the stand-in's selection as stubs/Revit's "select" does.
        var pickType = typeof(UIDocument).Assembly.GetType("Autodesk.Revit.UI.Selection.GivenPick", throwOnError: true)!;
        // The pick type is only known at run time, so the list is built with MakeGenericType.
        var picks = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(pickType))!;
        foreach (var id in pickedIds)
            picks.Add(pickType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [id.ToString()]));
        uiDocument.Selection.GetType().GetMethod("Give", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(uiDocument.Selection, [picks]);
        var uiApplication = new UIApplication(application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!
            .GetSetMethod(nonPublic: true)!.Invoke(uiApplication, [uiDocument]);
        // ExternalCommandData has no public constructor, so Activator creates it with nonPublic
        // set.
        var data = (ExternalCommandData)Activator.CreateInstance(typeof(ExternalCommandData), nonPublic: true)!;
        data.Application = uiApplication;
        return (data, document);
    }

    private static string SampleModel()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "Revit", "models", "sample.json");
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("stubs/Revit/models/sample.json");
    }
}
