// Part of the Revit stand-in: the session. Starts the .addin applications, keeps the open document, and runs
// posted commands, raised external events and the Idling event when it idles, as Revit does.
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Windows;

namespace RevitStandIn;

internal sealed class RevitSession
{
    private readonly IReadOnlyList<AddinEntry> _addins;
    private readonly Dictionary<string, AddinEntry> _commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IExternalApplication> _applications = new();
    private readonly HashSet<string> _addinFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly UIApplication _uiApplication;
    private readonly UIControlledApplication _uiControlledApplication;
    private bool _shutDown;

    public RevitSession(IReadOnlyList<AddinEntry> addins)
    {
        _addins = addins;
        var application = new Autodesk.Revit.ApplicationServices.Application();
        _uiApplication = new UIApplication(application);
        _uiControlledApplication = new UIControlledApplication(_uiApplication, new Autodesk.Revit.ApplicationServices.ControlledApplication(application));
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddinFolders;
    }

    public void Start()
    {
        foreach (var command in _addins.Where(a => a.Type == "Command"))
        {
            if (command.AddInId is null)
            {
                Console.WriteLine($"[Revit] command {command.FullClassName} has no AddInId; not registered.");
                continue;
            }
            _commands[command.AddInId] = command;
            RevitCommandId.Register(command.AddInId);
            Console.WriteLine($"[Revit] registered command {command.AddInId} -> {command.FullClassName}");
        }

        foreach (var entry in _addins.Where(a => a.Type == "Application"))
        {
            try
            {
                var application = (IExternalApplication)Activator.CreateInstance(LoadType(entry))!;
                _applications.Add(application);
                Console.WriteLine($"[Revit] {entry.FullClassName}.OnStartup ...");
                var result = application.OnStartup(_uiControlledApplication);
                Console.WriteLine($"[Revit] {entry.FullClassName}.OnStartup -> {result}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Revit] application {entry.FullClassName} failed to start: {ex}");
            }
        }

        PrintRibbon();
    }

    /// <summary>Performs one scripted action; false ends the session.</summary>
    public bool Perform(string action)
    {
        var space = action.IndexOf(' ');
        var verb = (space < 0 ? action : action.Substring(0, space)).ToLowerInvariant();
        var argument = space < 0 ? "" : action.Substring(space + 1).Trim();
        try
        {
            switch (verb)
            {
                case "open": Open(argument); break;
                case "view": SetView(argument); break;
                case "select": Select(argument); break;
                case "click": Click(argument); break;
                case "answer": TaskDialog.QueueAnswer((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), argument, true)); break;
                case "idle": Idle(argument.Length == 0 ? 1 : int.Parse(argument)); break;
                case "ribbon": PrintRibbon(); break;
                case "save": Save(argument); break;
                case "shutdown": return false;
                default: Console.WriteLine($"[Revit] unknown action '{verb}'"); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Revit] {verb} failed: {ex.GetType().Name}: {ex.Message}");
        }
        return true;
    }

    public void Shutdown()
    {
        if (_shutDown) return;
        _shutDown = true;
        foreach (var document in _uiApplication.Application.Documents.Cast<Document>().ToList())
            document.Close(false);
        foreach (var application in Enumerable.Reverse(_applications))
        {
            try
            {
                var result = application.OnShutdown(_uiControlledApplication);
                Console.WriteLine($"[Revit] {application.GetType().FullName}.OnShutdown -> {result}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Revit] {application.GetType().FullName}.OnShutdown threw: {ex}");
            }
        }
        Console.WriteLine("[Revit] session ended.");
    }

    private void Open(string path)
    {
        var document = _uiApplication.Application.OpenDocumentFile(path);
        var uiDocument = new UIDocument(document);
        _uiApplication.ActiveUIDocument = uiDocument;
        Console.WriteLine($"[Revit] opened '{document.Title}'; active view: {uiDocument.ActiveView?.Name ?? "(none)"}");
        foreach (var view in Views(document))
            Console.WriteLine($"    view {view.Id}: {view.Name}");
    }

    private void SetView(string nameOrId)
    {
        var uiDocument = RequireDocument();
        var views = Views(uiDocument.Document);
        var view = views.FirstOrDefault(v => v.Id.ToString() == nameOrId)
            ?? views.FirstOrDefault(v => string.Equals(v.Name, nameOrId, StringComparison.Ordinal))
            ?? throw new ArgumentException($"no view '{nameOrId}'");
        uiDocument.Activate(view);
    }

    /// <summary>Ids separated by spaces or commas; "link:element" names an element of a linked model, "@x,y,z" adds the picked point.</summary>
    private void Select(string argument)
    {
        var uiDocument = RequireDocument();
        var picks = argument
            .Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(GivenPick.Parse)
            .ToList();
        uiDocument.Selection.Give(picks);
        Console.WriteLine($"[Revit] selection: {string.Join(" ", picks)}");
    }

    private void Click(string itemId)
    {
        var item = FindItem(itemId) ?? throw new ArgumentException($"no ribbon item with Id '{itemId}'");
        if (!item.IsEnabled)
        {
            Console.WriteLine($"[Revit] ribbon item '{itemId}' is disabled.");
            return;
        }
        Console.WriteLine($"[Revit] click '{item.Text}' ({itemId})");
        ComponentManager.Activate(item);
    }

    private void Idle(int rounds)
    {
        for (var round = 0; round < rounds; round++)
        {
            if (round > 0) Thread.Sleep(200);
            _uiApplication.ActiveUIDocument?.ApplyRequestedViewChange();
            if (_uiApplication.TakePostedCommand() is { } posted) RunCommand(posted);
            foreach (var raised in ExternalEvent.TakeRaised())
            {
                var handler = raised.Handler;
                try
                {
                    Console.WriteLine($"[Revit] external event '{handler.GetName()}'");
                    handler.Execute(_uiApplication);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Revit] external event handler threw: {ex}");
                }
            }
            _uiApplication.RaiseIdling();
        }
    }

    /// <summary>As Revit does, a command that ends Failed or Cancelled (or throws) leaves the document as it found it.</summary>
    private void RunCommand(RevitCommandId commandId)
    {
        var entry = _commands[commandId.Name];
        Console.WriteLine($"[Revit] running command {entry.FullClassName}");
        var document = _uiApplication.ActiveUIDocument?.Document;
        using var changes = document is null ? null : new TransactionGroup(document, entry.Name);
        changes?.Start();
        var result = Result.Failed;
        try
        {
            var command = (IExternalCommand)Activator.CreateInstance(LoadType(entry))!;
            using var data = new ExternalCommandData { Application = _uiApplication };
            var message = "";
            result = command.Execute(data, ref message, new ElementSet());
            Console.WriteLine($"[Revit] command {entry.FullClassName} -> {result}");
            if (result == Result.Failed && message.Length > 0)
                Console.WriteLine($"[Revit] error: {message}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Revit] command {entry.FullClassName} threw: {ex}");
        }

        if (changes is null || changes.HasEnded()) return;
        try
        {
            if (result == Result.Succeeded)
            {
                changes.Assimilate();
                return;
            }
        }
        catch (Exception ex)
        {
            // A transaction the command left open.
            Console.WriteLine($"[Revit] {ex.Message}");
        }
        changes.RollBack();
        Console.WriteLine("[Revit] the command's changes were rolled back.");
    }

    private void Save(string path)
    {
        var uiDocument = RequireDocument();
        uiDocument.Document.SaveAs(path);
        Console.WriteLine($"[Revit] saved '{uiDocument.Document.Title}' to {path}");
    }

    private static IReadOnlyList<View> Views(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();

    private UIDocument RequireDocument() =>
        _uiApplication.ActiveUIDocument ?? throw new InvalidOperationException("no document is open");

    private Type LoadType(AddinEntry entry)
    {
        var path = Path.GetFullPath(entry.AssemblyPath);
        _addinFolders.Add(Path.GetDirectoryName(path)!);
        var assembly = Assembly.LoadFrom(path);
        return assembly.GetType(entry.FullClassName, throwOnError: true)!;
    }

    /// <summary>Revit finds an add-in's dependencies beside the add-in.</summary>
    private Assembly? ResolveFromAddinFolders(object? sender, ResolveEventArgs args)
    {
        var name = new AssemblyName(args.Name).Name + ".dll";
        foreach (var folder in _addinFolders)
        {
            var candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
        }
        return null;
    }

    private static RibbonItem? FindItem(string id)
    {
        return ComponentManager.Ribbon.Tabs
            .SelectMany(tab => tab.Panels)
            .SelectMany(panel => panel.Source?.Items ?? Enumerable.Empty<RibbonItem>())
            .SelectMany(Flatten)
            .FirstOrDefault(item => item.Id == id);
    }

    private static IEnumerable<RibbonItem> Flatten(RibbonItem item)
    {
        yield return item;
        foreach (var child in Children(item).SelectMany(Flatten)) yield return child;
    }

    private static IEnumerable<RibbonItem> Children(RibbonItem item) => item switch
    {
        RibbonListButton list => list.Items,
        RibbonMenuItem menu => menu.Items,
        RibbonRowPanel row => row.Items,
        _ => Enumerable.Empty<RibbonItem>(),
    };

    private static void PrintRibbon()
    {
        Console.WriteLine("[Ribbon]");
        foreach (var tab in ComponentManager.Ribbon.Tabs)
        {
            Console.WriteLine($"  tab {tab.Title ?? tab.Id} (Id={tab.Id})");
            foreach (var panel in tab.Panels)
            {
                Console.WriteLine($"    panel {panel.Source?.Title} (Id={panel.Source?.Id})");
                foreach (var item in panel.Source?.Items ?? Enumerable.Empty<RibbonItem>())
                    PrintItem(item, "      ");
            }
        }
    }

    private static void PrintItem(RibbonItem item, string indent)
    {
        var text = item.Text?.Replace("\r", " ").Replace("\n", " ");
        Console.WriteLine($"{indent}{item.GetType().Name} Id={item.Id} \"{text}\"" + (item.IsEnabled ? "" : " (disabled)"));
        foreach (var child in Children(item)) PrintItem(child, indent + "  ");
    }
}
