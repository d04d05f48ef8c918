/*
 * Colours the pipe runs found in the active view or in a selection so they can be checked by eye,
 * and writes a text report of how the runs were built. Execute reads the visible pipe data once
 * through the builder service. It narrows that data to the selection when there is one, runs the
 * pipe run engine, saves a playground scene, and then, inside one transaction, applies per-run
 * colour overrides and draws elevation notes. BuildReport turns the same input and result into the
 * report text, which goes to the log and the clipboard. DrawNotes, Describe and TryDrawNote place
 * the text notes, and CreateOverrideSettings and FindSolidFillPatternId build the colour
 * overrides.
 */
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Playground;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Compute.Topology.PipeRuns;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Color = Autodesk.Revit.DB.Color;
using View = Autodesk.Revit.DB.View;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Colours the elements of every pipe run the pipe run engine finds in the active view
/// (or in the selection), one colour per run, and marks elevation changes with text notes.
/// Everything it has to say goes to the Galvoto log and the clipboard.
/// Tee branch ports, caps and unconnected elements are left uncoloured.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugPipeRunsCommand : IExternalCommand
{
    /// <summary>
    /// Runs are coloured by run index modulo the 15 entries, so colours repeat once there are more
    /// runs than entries: run 16 gets 16 % 15 = 1, the same second colour as run 1.
    /// </summary>
    static readonly Color[] Palette =
    [
        new(230, 57, 70),
        new(243, 114, 44),
        new(249, 199, 79),
        new(67, 170, 139),
        new(87, 126, 181),
        new(58, 134, 255),
        new(131, 56, 236),
        new(181, 23, 158),
        new(0, 214, 160),
        new(17, 138, 178),
        new(239, 71, 111),
        new(255, 209, 102),
        new(165, 93, 53),
        new(106, 76, 147),
        new(188, 71, 73),
    ];

    /// <summary>
    /// Revit's internal length unit is the foot, so TryDrawNote divides millimetre coordinates by
    /// this value; 3048 mm becomes 10 ft.
    /// </summary>
    const double MmPerFoot = 304.8;
    /// <summary>
    /// These caps only limit the whole-view report; with a selection every run, member, free end
    /// and diagnostic is printed.
    /// </summary>
    const int MaxDetailedRuns = 5;
    const int MaxDetailedMembers = 20;
    const int MaxFreeEndsListed = 30;
    const int MaxDiagnosticsPerCode = 10;
    const int MaxExampleIds = 8;

    public Result Execute(
        ExternalCommandData       commandData,
        ref string                message,
        ElementSet                elements)
    {
        // A Revit OperationCanceledException becomes Cancelled; any other exception is logged,
        // copied into message, shown in a dialog, and turned into Failed.
        try
        {
            var sp           = GalvotoApplication.EnsureServices();
            var scopeFactory = sp.GetRequiredService<IRevitContextScopeFactory>();
            var accessor     = sp.GetRequiredService<IRevitContextAccessor>();

            // The using declaration keeps the scope open to the end of Execute, so the accessor
            // can return this command's context on the next line.
            using var scope   = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
            var context       = accessor.GetRequiredContext();

            var doc           = context.Document
                ?? throw new InvalidOperationException("DebugPipeRunsCommand: no active document.");
            var view          = context.UiDocument?.ActiveView
                ?? throw new InvalidOperationException("DebugPipeRunsCommand: no active view.");
            var uiDoc = context.UiDocument
                ?? throw new InvalidOperationException("DebugPipeRunsCommand: no active UI document.");

            // If nothing is preselected, the user is asked to pick; pressing Escape there returns
            // an empty list, which means the whole view is read.
            var selectedIds = uiDoc.Selection.GetElementIds().ToList();
            if (selectedIds.Count == 0)
                selectedIds = PickElements(uiDoc);

            // Raw data always covers everything visible in the view; the selection only filters
            // the nodes built from it below.
            var rawData = sp.GetRequiredService<IRevitDataBuilder>()
                .BuildVisiblePipeRunDebugData();

            var pipeAngles = sp.GetRequiredService<IConfigService>().Current
                .GlobalSettings.PipeAngleLimits;

            // With a selection, keep the selected elements plus the fittings they
            // connect to, and build runs only from those.
            var input = PipeRunInputBuilder.Build(rawData, pipeAngles);
            var selected = selectedIds.Count > 0;

            if (selected)
            {
                // Ids are compared as plain long values here, while fittingIds holds node id
                // objects and is tested against connector neighbour ids.
                var wanted = selectedIds.Select(id => id.GetIdValue()).ToHashSet();
                var fittingIds = input.Nodes
                    .Where(node => node.Kind == PipeRunNodeKind.Fitting)
                    .Select(node => node.ElementId)
                    .ToHashSet();

                // wanted grows during this loop, so a fitting added earlier is expanded in turn if
                // it comes later in Nodes, and can pull in fittings joined to it.
                foreach (var node in input.Nodes)
                {
                    if (!wanted.Contains(node.ElementId.ElementId))
                        continue;

                    foreach (var connector in node.Connectors)
                    {
                        foreach (var neighbourId in connector.ConnectedToElementIds)
                        {
                            // Only fittings are added as neighbours; an unselected pipe joined to
                            // a selected one stays out of the input.
                            if (fittingIds.Contains(neighbourId))
                                wanted.Add(neighbourId.ElementId);
                        }
                    }
                }

                input = new PipeRunInput
                {
                    Nodes = input.Nodes
                        .Where(node => wanted.Contains(node.ElementId.ElementId))
                        .ToList(),
                };
            }

            var result = PipeRunEngine.Discover(input);

            // Only pipe segments that survived the narrowing go into the scene, each flagged as
            // riser or sloped by the configured angle limits.
            var capturedIds = input.Nodes.Select(node => node.ElementId).ToHashSet();
            var capturedPipes = rawData.PipeSegments
                .Where(pipe => capturedIds.Contains(pipe.ElementId))
                .Select(pipe => new PipeGroupingInput(
                    pipe.ElementId,
                    new Point3D(pipe.StartPoint.X, pipe.StartPoint.Y, pipe.StartPoint.Z),
                    new Point3D(pipe.EndPoint.X, pipe.EndPoint.Y, pipe.EndPoint.Z),
                    pipe.Diameter,
                    pipe.SystemAbbreviation,
                    pipe.CenterElevation)
                {
                    InsulationThicknessMm     = pipe.InsulationThicknessMm,
                    IsThroughViewContinuation = pipeAngles.IsRiser(pipe.StartPoint, pipe.EndPoint, rawData.ViewContext),
                    IsSloped                  = pipeAngles.IsSloped(pipe.StartPoint, pipe.EndPoint),
                })
                .ToList();

            // The scene is written before the run count is checked, so a capture exists even when
            // no runs are found; a null path is reported as a failed capture in the final dialog.
            var sceneFile = PipeRunSceneDump.Write(new PipeRunScene
            {
                Name        = doc.Title + " - " + view.Name,
                CapturedAt  = DateTime.Now.ToString("s"),
                FromSelection = selected,
                Input       = input,
                Pipes       = capturedPipes,
                ViewScale   = view.Scale,
            });

            // With no runs, the command returns before any transaction, so the view is left
            // unchanged.
            if (result.Runs.Count == 0)
            {
                TaskDialog.Show("Galvoto Debug Pipe Runs",
                    selected
                        ? "Nothing in the selection is a pipe."
                        : "No pipes were found in the active view.");
                return Result.Cancelled;
            }

            // The pattern is looked up before the transaction starts. An invalid id here means
            // only line colours are overridden.
            var solidFillPatternId = FindSolidFillPatternId(doc);

            // Colours and notes share this one transaction, so a single Undo removes both.
            using var transaction = new Transaction(doc, "Galvoto - Debug Pipe Runs");
            transaction.Start();

            for (int runIndex = 0; runIndex < result.Runs.Count; runIndex++)
            {
                var overrides = CreateOverrideSettings(Palette[runIndex % Palette.Length], solidFillPatternId);

                // Only members of runs are overridden; elements in UnusedElementIds keep their
                // normal graphics.
                foreach (var member in result.Runs[runIndex].Members)
                    view.SetElementOverrides(member.ElementId.ElementId.CreateElementId(), overrides);
            }

            // Size changes are only counted for the dialog. Elevation changes are also drawn as
            // notes before the commit.
            var sizeChanges = PipeRunSizeChangeDetector.Detect(input, result);
            var elevationChanges = PipeRunElevationChangeDetector.Detect(input, result);
            var drawnNotes = DrawNotes(doc, view, elevationChanges);

            transaction.Commit();

            var report = BuildReport(doc, input, result, view.Name, selected);
            Logger.Info(report);

            // A clipboard failure is ignored so the summary dialog still appears; the report is
            // already in the log.
            try { DebugClipboard.SetText(report); } catch { }

            // Despite its name, this is every run's member count sorted largest first. First()
            // cannot throw because the zero-run case returned earlier, and counting the 1s gives
            // the number of single-element runs.
            var longestRunLength = result.Runs
                .Select(run => run.Members.Count)
                .OrderByDescending(count => count)
                .ToList();

            TaskDialog.Show("Galvoto Debug Pipe Runs",
                $"{(selected ? "Selection only.\n" : "Whole view.\n")}" +
                $"Elements read: {input.Nodes.Count}\n" +
                $"Runs: {result.Runs.Count}\n" +
                $"Longest run: {longestRunLength.First()} element(s)\n" +
                $"Single-element runs: {longestRunLength.Count(count => count == 1)}\n" +
                $"Not on any run (uncoloured): {result.UnusedElementIds.Count}\n" +
                $"Size changes: {sizeChanges.Count}\n" +
                $"Elevation changes: {elevationChanges.Count(change => change.IsTaggable)} taggable, " +
                $"{elevationChanges.Count(change => change.Suppression == PipeRunElevationSuppression.HeadStrut)} head struts, " +
                $"{elevationChanges.Count(change => change.Suppression == PipeRunElevationSuppression.BelowTheNoiseFloor)} below the noise floor\n" +
                $"Notes drawn: {drawnNotes}\n" +
                $"Free ends soft-joined: {result.Diagnostics.Count(d => d.Code == "SoftJoinAdded")}\n" +
                $"Connected to elements we never read: {result.OutOfScopeNeighbourIds.Count}\n" +
                $"{(sceneFile == null ? "Playground capture: failed, see the Galvoto log.\n\n" : "Playground capture:\n" + sceneFile + "\n\n")}" +
                "Tee branch ports, caps and unconnected elements are intentionally not coloured.\n" +
                "The full report is in the Galvoto log and on the clipboard.\n\n" +
                "Undo (Ctrl+Z) to remove the colours.");

            return Result.Succeeded;
        }
        catch (OperationCanceledException)
        {
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            Logger.Error("Debug Pipe Runs: " + ex.Message);
            message = "Debug Pipe Runs failed: " + ex.Message;
            TaskDialog.Show("Galvoto", message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Revit throws OperationCanceledException when the user presses Escape during the pick; this
    /// returns an empty list so Execute falls back to the whole view.
    /// </summary>
    static List<ElementId> PickElements(UIDocument uiDoc)
    {
        try
        {
            return uiDoc.Selection
                .PickObjects(ObjectType.Element, "Select pipes to inspect, then click Finish. Escape reads the whole view.")
                .Select(reference => reference.ElementId)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns how many notes were actually placed. Changes that are not taggable are skipped, and
    /// a note that fails to draw is logged without stopping the rest.
    /// </summary>
    static int DrawNotes(
        Document                                doc,
        View                                    view,
        IReadOnlyList<PipeRunElevationChange>   elevationChanges)
    {
        if (elevationChanges.Count == 0)
            return 0;

        var textNoteTypeId = DebugPipeReader.GetSmallestTextNoteTypeId(doc);

        // Without any text note type no note can be placed, so the method gives up and the
        // transaction still commits the colours.
        if (textNoteTypeId == ElementId.InvalidElementId)
        {
            Logger.Warn("DebugPipeRunsCommand: no text note type, so elevation changes were not marked.");
            return 0;
        }

        var drawn = 0;

        foreach (var change in elevationChanges)
        {
            if (!change.IsTaggable)
                continue;

            if (TryDrawNote(doc, view, textNoteTypeId, change.At, Describe(change)))
                drawn++;
        }

        return drawn;
    }

    /// <summary>
    /// For example, PipesCrossed 2 with centreline 2450 to 2700 gives "elevation change over 2
    /// pipe(s)" followed by a line like "c 2450 -&gt; 2700 | bot ... | top ...". Missing values
    /// print as "?".
    /// </summary>
    static string Describe(PipeRunElevationChange change)
    {
        var headline = change.PipesCrossed == 0
            ? "elevation change"
            : $"elevation change over {change.PipesCrossed} pipe(s)";

        return headline + "\n" +
               $"c {FormatMm(change.From.CentrelineMm)} -> {FormatMm(change.To.CentrelineMm)} | " +
               $"bot {FormatMm(change.From.BottomMm)} -> {FormatMm(change.To.BottomMm)} | " +
               $"top {FormatMm(change.From.TopMm)} -> {FormatMm(change.To.TopMm)}";
    }

    static bool TryDrawNote(Document doc, View view, ElementId textNoteTypeId, RawPoint at, string text)
    {
        // The change position is in millimetres and TextNote.Create takes feet, so each axis is
        // divided by MmPerFoot.
        var xyz = new XYZ(at.X / MmPerFoot, at.Y / MmPerFoot, at.Z / MmPerFoot);

        try
        {
            TextNote.Create(doc, view.Id, xyz, text, textNoteTypeId);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("DebugPipeRunsCommand: could not mark '" + text + "': " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Prints at most one decimal, so 2450.0 gives "2450" and 12.34 gives "12.3"; null gives "?".
    /// </summary>
    static string FormatMm(double? millimetres)
        => millimetres?.ToString("0.#") ?? "?";

    /// <summary>
    /// Builds the report from counts grouped by kind, pairing basis, run length and stop reason. It
    /// then lists run details, out-of-scope neighbours, unused elements and free ends. Over the
    /// whole view these lists are capped; with a selection, everything is printed, including the
    /// elevation working and all connectors.
    /// </summary>
    static string BuildReport(
        Document                                            doc,
        PipeRunInput                                        input,
        PipeRunResult                                       result,
        string                                              viewName,
        bool                                                narrowedToSelection)
    {
        // Labels are keyed by the long id; if two nodes share an id, the later one's label is
        // kept.
        var labelById = new Dictionary<long, string>();

        foreach (var node in input.Nodes)
            labelById[node.ElementId.ElementId] = $"{node.Kind} {node.Label}";

        var sb = new StringBuilder();
        sb.AppendLine("=== GALVOTO PIPE RUN DEBUG ===");
        sb.AppendLine(
            $"Exported at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(
            $"View: {viewName}");
        sb.AppendLine($"Scope: {(narrowedToSelection ? "selection only" : "whole view")}");

        foreach (var group in input.Nodes
                     .GroupBy(node => node.Kind)
                     .OrderBy(group => group.Key.ToString()))
        {
            sb.AppendLine($"{group.Key}: {group.Count()}");
        }

        sb.AppendLine(
            $"Runs: {result.Runs.Count}");

        sb.AppendLine();
        sb.AppendLine("THROUGH-PATH PAIRING:");
        foreach (var group in result.Pairings
                     .GroupBy(p => p.Basis)
                     .OrderBy(g => g.Key.ToString()))
        {
            sb.AppendLine($"  {group.Key}: {group.Count()}");
        }

        sb.AppendLine();
        sb.AppendLine("RUN LENGTHS:");
        foreach (var group in result.Runs
                     .GroupBy(run => run.Members.Count)
                     .OrderBy(group => group.Key))
        {
            sb.AppendLine($"  {group.Key} element(s): {group.Count()} run(s)");
        }

        sb.AppendLine();
        sb.AppendLine("WHY RUNS STOPPED:");
        // Each run adds both its start and end reason, so these counts add up to twice the number
        // of runs.
        foreach (var group in result.Runs
                     .SelectMany(run => new[] { run.StartReason, run.EndReason })
                     .GroupBy(reason => reason)
                     .OrderByDescending(group => group.Count()))
        {
            sb.AppendLine($"  {group.Key}: {group.Count()}");
        }

        sb.AppendLine();

        // On a selection every run is printed; over the whole view only the
        // longest few.
        var runs = narrowedToSelection
            ? result.Runs
            : result.Runs
                .OrderByDescending(run => run.Members.Count)
                .Take(MaxDetailedRuns)
                .ToList();

        sb.AppendLine(narrowedToSelection
            ? "RUNS:"
            : $"LONGEST {runs.Count} RUNS (select elements to see all of them):");

        foreach (var run in runs)
        {
            sb.AppendLine(
                $"  {run.RunId}: {run.Members.Count} element(s), " +
                $"starts because {run.StartReason}, ends because {run.EndReason}");

            // Over the whole view, each run lists at most MaxDetailedMembers members; a run of 27
            // gets 20 lines plus "... and 7 more".
            foreach (var member in run.Members.Take(narrowedToSelection ? int.MaxValue : MaxDetailedMembers))
            {
                // A member whose id is not among the input nodes gets a null label and prints with
                // an empty label.
                labelById.TryGetValue(member.ElementId.ElementId, out var label);

                sb.AppendLine(
                    $"    [{member.PositionInRun}] {member.ElementId} {label}");
            }

            if (!narrowedToSelection && run.Members.Count > MaxDetailedMembers)
                sb.AppendLine($"    ... and {run.Members.Count - MaxDetailedMembers} more");
        }

        if (result.OutOfScopeNeighbourIds.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(
                $"CONNECTED TO SOMETHING WE NEVER READ ({result.OutOfScopeNeighbourIds.Count} " +
                $"element(s)):");

            // Out-of-scope ids are grouped by their Revit category name. Ids the document cannot
            // resolve fall under "not in this document", and the largest group is printed first
            // with up to MaxExampleIds example ids.
            var byCategory = new Dictionary<string, List<long>>(StringComparer.Ordinal);

            foreach (var id in result.OutOfScopeNeighbourIds)
            {
                var category = doc.GetElement(id.ElementId.CreateElementId())?.Category?.Name ?? "not in this document";

                if (!byCategory.TryGetValue(category, out var ids))
                    byCategory[category] = ids = [];

                ids.Add(id.ElementId);
            }

            foreach (var entry in byCategory.OrderByDescending(entry => entry.Value.Count))
            {
                var examples = string.Join(", ", entry.Value.Take(MaxExampleIds));
                sb.AppendLine($"  {entry.Key}: {entry.Value.Count} (e.g. {examples})");
            }
        }

        if (result.UnusedElementIds.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"NOT ON ANY RUN: {result.UnusedElementIds.Count}");

            // Unused ids are capped at MaxExampleIds over the whole view, with no "more" line; the
            // header already carries the total.
            foreach (var id in result.UnusedElementIds.Take(narrowedToSelection ? int.MaxValue : MaxExampleIds))
            {
                labelById.TryGetValue(id.ElementId, out var label);
                sb.AppendLine($"  {id} {label}");
            }
        }

        // A selection is small, so only then are the elevation working and
        // every connector of every element printed.
        if (narrowedToSelection)
        {
            sb.AppendLine();
            sb.AppendLine("ELEVATION WORKING:");

            // These lines come from the detector's own explanation of how it worked out elevations
            // for this input and result.
            foreach (var line in PipeRunElevationChangeDetector.Explain(input, result))
                sb.AppendLine(line);

            sb.AppendLine();
            sb.AppendLine("ELEVATION CHANGES:");

            // Unlike the notes, this listing includes suppressed changes, each printed with its
            // Suppression value.
            foreach (var change in PipeRunElevationChangeDetector.Detect(input, result))
            {
                sb.AppendLine(
                    $"  E{change.FromElementId} -> E{change.ToElementId}: " +
                    $"c {change.From.CentrelineMm:0.##} -> {change.To.CentrelineMm:0.##}, " +
                    $"crossed {change.PipesCrossed}, {change.Suppression}");
            }
        }

        if (narrowedToSelection)
        {
            sb.AppendLine();
            sb.AppendLine("CONNECTORS:");

            foreach (var node in input.Nodes.OrderBy(node => node.ElementId))
            {
                sb.AppendLine($"  E{node.ElementId} {node.Kind} {node.Label}");

                foreach (var connector in node.Connectors)
                {
                    var direction = connector.Direction is null
                        ? "no direction"
                        : $"dir ({connector.Direction.X:F3}, {connector.Direction.Y:F3}, {connector.Direction.Z:F3})";

                    // A connector can report being connected while naming no element; that case is
                    // spelt out so it is not mistaken for a free end.
                    var state = connector.IsConnected
                        ? "-> " + (connector.ConnectedToElementIds.Count == 0
                            ? "connected, but names nobody"
                            : string.Join(", ", connector.ConnectedToElementIds.Select(id => $"E{id}")))
                        : "-> free";

                    sb.AppendLine(
                        $"    c#{connector.Id} " +
                        $"at ({connector.Origin.X:F2}, {connector.Origin.Y:F2}, {connector.Origin.Z:F2}) " +
                        $"{direction} dia {connector.Diameter?.ToString("F1") ?? "unknown"} {state}");
                }
            }
        }

        // A free end is any connector that reports no connection, gathered with its owning node
        // for printing.
        var freeEnds = input.Nodes
            .SelectMany(node => node.Connectors
                .Where(connector => !connector.IsConnected)
                .Select(connector => (node, connector)))
            .ToList();

        if (freeEnds.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"FREE ENDS (nothing connected in Revit): {freeEnds.Count}");

            // Over the whole view, at most MaxFreeEndsListed free ends are printed; the header
            // shows the full count.
            foreach (var (node, connector) in freeEnds.Take(
                         narrowedToSelection ? int.MaxValue : MaxFreeEndsListed))
            {
                var direction = connector.Direction is null
                    ? "no direction"
                    : $"dir ({connector.Direction.X:F3}, {connector.Direction.Y:F3}, {connector.Direction.Z:F3})";

                sb.AppendLine(
                    $"  E{node.ElementId}.c#{connector.Id} " +
                    $"at ({connector.Origin.X:F2}, {connector.Origin.Y:F2}, {connector.Origin.Z:F2}) " +
                    $"{direction} dia {connector.Diameter?.ToString("F1") ?? "unknown"} " +
                    $"[{node.Label}]");
            }
        }

        sb.AppendLine();
        sb.AppendLine("DIAGNOSTICS:");

        // Diagnostics are grouped by code, most frequent first. Over the whole view each code
        // prints at most MaxDiagnosticsPerCode messages and then a count of the rest.
        foreach (var group in result.Diagnostics
                     .GroupBy(diagnostic => diagnostic.Code)
                     .OrderByDescending(group => group.Count()))
        {
            sb.AppendLine($"  {group.Key}: {group.Count()}");

            foreach (var diagnostic in group.Take(narrowedToSelection ? int.MaxValue : MaxDiagnosticsPerCode))
                sb.AppendLine($"    {diagnostic.Message}");

            if (!narrowedToSelection && group.Count() > MaxDiagnosticsPerCode)
                sb.AppendLine($"    ... and {group.Count() - MaxDiagnosticsPerCode} more");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Projection and cut lines always take the run colour. Surface and cut fills are only set when
    /// a solid fill pattern exists, since a fill colour without a pattern would not show.
    /// </summary>
    static OverrideGraphicSettings CreateOverrideSettings(Color color, ElementId solidFillPatternId)
    {
        var override_ = new OverrideGraphicSettings();
        override_.SetProjectionLineColor(color);
        override_.SetCutLineColor(color);

        if (solidFillPatternId != ElementId.InvalidElementId)
        {
            override_.SetSurfaceForegroundPatternId(solidFillPatternId);
            override_.SetSurfaceForegroundPatternColor(color);
            override_.SetCutForegroundPatternId(solidFillPatternId);
            override_.SetCutForegroundPatternColor(color);
        }

        return override_;
    }

    /// <summary>
    /// Takes the first fill pattern element whose pattern is a solid fill, or InvalidElementId if
    /// the document has none.
    /// </summary>
    static ElementId FindSolidFillPatternId(Document doc)
    {
        var pattern = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);

        return pattern?.Id ?? ElementId.InvalidElementId;
    }
}
