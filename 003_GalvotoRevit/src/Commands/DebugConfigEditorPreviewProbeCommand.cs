/*
 * Runs a Revit diagnostic probe of configuration-editor preview setup and writes a log plus PNG
 * images into a new folder under local application data. Execute opens a service scope and reads
 * one project snapshot. It then runs timed sections in order: element and tag preview sweeps,
 * fabrication palette timing, and, only when a stored-drawing reader opens, dumps of stored
 * drawings and geometry for transitions, fabrication parts, trial transition tags, flex ducts and
 * sensors. Every step appends to the shared _log buffer, which is written to probe.log in a
 * finally block, so a run that fails part-way still leaves its log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.Commands;

/// <summary>
/// One-off broad probe for configuration-editor preview setup. Rolls back any trial tag.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugConfigEditorPreviewProbeCommand : IExternalCommand
{
    /// <summary>
    /// Width over height of the saved images (400/320 = 1.25), passed as the aspect to every
    /// element and tag preview read.
    /// </summary>
    const double PaneAspect = 400d / 320d;
    const int ImageWidth = 400;
    const int ImageHeight = 320;
    /// <summary>
    /// Caps on how many subjects each sweep reads; the log still reports the full subject count
    /// next to the swept count.
    /// </summary>
    const int MaxElementSubjects = 200;
    const int MaxTagSubjects = 200;
    /// <summary>
    /// Tags are read two per call; the first batch is logged on its own and left out of the batch
    /// statistics.
    /// </summary>
    const int TagBatchSize = 2;
    /// <summary>
    /// Pixel sizes asked of the row and pane picture reads in the second element pass.
    /// </summary>
    const int RowPixels = 32;
    const int PanePixels = 160;
    const int MaxDumpedInstances = 3;
    const int MaxDumpedTags = 6;
    /// <summary>
    /// Limits how many body-plus-outside parts Dump lists for one stored drawing.
    /// </summary>
    const int MaxDumpedParts = 60;

    /// <summary>
    /// Set at the start of Execute; Save, SavePicture and the final log write all resolve file
    /// names against it, so they only work after Execute has set it.
    /// </summary>
    string _directory = "";
    readonly StringBuilder _log = new();

    public Result Execute(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        // The folder name has one-second resolution, so two runs started within the same second
        // share a folder and overwrite each other's files.
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Galvoto", "config-editor-preview-probe",
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(_directory);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The scope opened here stays open until the try block ends, which covers every
            // section that uses the context or the scope factory.
            var services = GalvotoApplication.EnsureServices();
            var scopes = services.GetRequiredService<IRevitContextScopeFactory>();
            var context = new RevitCommandContext(commandData.Application);
            using var _ = scopes.BeginScope(context);
            var document = commandData.Application.ActiveUIDocument.Document;
            var view = commandData.Application.ActiveUIDocument.ActiveView;
            var application = document.Application;
            Line($"ENV revit={application.VersionNumber}|{application.VersionBuild} " +
                 $"doc=\"{document.Title}\" view=\"{view.Name}\" viewType={view.ViewType} " +
                 $"scale={view.Scale} detail={view.DetailLevel}");
            Memory("start");

            // The snapshot is read once and shared by both sweeps, so both see the same families
            // and tag types.
            var snapshot = services.GetRequiredService<ProjectFactsReader>()
                .ReadSnapshot(ConfigEditorMappingScope.GroupsForProjectRead);
            // The preview source is created inside this lambda so nothing holds it after the
            // section; the forced collections below then measure memory without it.
            Section("sweeps", () =>
            {
                var source = new RevitElementSetupPreviewSource(context, scopes);
                Line($"SOURCE inViewUnavailable=\"{source.InViewUnavailableReason}\"");
                Section("element sweep", () => SweepElements(source, snapshot));
                Section("tag sweep", () => SweepTags(source, snapshot));
                Memory("after sweeps");
            });
            // Collect, run finalizers, collect again, so objects released by finalizers are freed
            // before the reading.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Memory("after source dropped");
            Section("palette timing", () => TimePalettes(document, view));
            // TryOpen returns null and reports its reason in gate when no reader can be opened;
            // all dumps below are skipped in that case.
            var reader = StoredDrawingReader.TryOpen(document, out var gate);
            Line($"STORED gate=\"{gate}\" open={reader != null}");
            if (reader != null)
            {
                // One frame for the active view, used by Dump to map model points into paper
                // coordinates.
                var frame = new ViewVisualsFrame(view);
                // Contains matches case-insensitively, and a null Symbol or family name simply
                // fails the filter.
                Section("transition dump", () => DumpInstances(document, view, reader, frame,
                    new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(instance => Contains(instance.Symbol?.FamilyName, "Transition"))));
                Section("fabrication dump", () => DumpInstances(document, view, reader, frame,
                    new FilteredElementCollector(document, view.Id).OfClass(typeof(FabricationPart))
                        .Cast<Element>()));
                Section("transition tag dump", () =>
                    DumpTransitionTags(document, view, reader, frame));
                Section("flex dump", () => DumpInstances(document, view, reader, frame,
                    new FilteredElementCollector(document, view.Id).OfClass(typeof(FlexDuct))
                        .Cast<Element>()));
                Section("sensor dump", () => DumpInstances(document, view, reader, frame,
                    new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(instance => Contains(instance.Symbol?.FamilyName, "Sensor"))));
            }
            Line(Invariant($"RESULT ok totalMs={stopwatch.Elapsed.TotalMilliseconds:F0}"));
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // Section already catches its own exceptions, so this only sees failures outside the
            // sections, such as service setup or the snapshot read.
            Line($"RESULT error={exception}");
            message = exception.Message;
            return Result.Failed;
        }
        finally
        {
            // Runs on both success and failure, so the log on disk always holds everything
            // appended before the end.
            File.WriteAllText(Path.Combine(_directory, "probe.log"), _log.ToString());
        }
    }

    /// <summary>
    /// Builds one family-level subject (TypeName null, counts summed) plus one subject per type for
    /// every family used in the active view. For a family "D" with type A used 3 times and B used 2
    /// times, the list gets (D, null, 5), (D, A, 3), (D, B, 2). Rows with zero usage are dropped,
    /// and rows whose TypeName is "*" get no per-type subject.
    /// </summary>
    void SweepElements(RevitElementSetupPreviewSource source, ProjectSnapshot snapshot)
    {
        var subjects = new List<(ElementPreviewSubject Subject, int Count)>();
        foreach (var (group, types) in snapshot.ElementTypesByGroup)
        {
            foreach (var family in types
                .Where(row => row.ActiveViewUsageCount > 0)
                .GroupBy(row => row.FamilyName))
            {
                subjects.Add((new ElementPreviewSubject(group, family.Key, null),
                    family.Sum(row => row.ActiveViewUsageCount)));
                foreach (var type in family.Where(row => row.TypeName != "*"))
                {
                    subjects.Add((new ElementPreviewSubject(group, type.FamilyName, type.TypeName),
                        type.ActiveViewUsageCount));
                }
            }
        }
        Line($"ELEMENTS subjects={subjects.Count} swept={Math.Min(subjects.Count, MaxElementSubjects)}");
        var times = new List<double>();
        int failures = 0, dumped = 0;
        // Each read is timed on its own; a preview without a sketch counts as a failure but is
        // still logged with its message.
        foreach (var (subject, count) in subjects.Take(MaxElementSubjects))
        {
            var timer = Stopwatch.StartNew();
            var preview = source.ReadElementInView(subject, PaneAspect);
            double ms = timer.Elapsed.TotalMilliseconds;
            times.Add(ms);
            if (preview.Sketch == null) failures++;
            // The post-increment numbers files e000, e001, … in subject order, and the counter
            // advances even when Save writes nothing and returns "-".
            string png = Save(Invariant($"e{dumped++:000}"),
                subject.FamilyName + "_" + (subject.TypeName ?? "all"), preview);
            Line(string.Create(CultureInfo.InvariantCulture, $"ELEMENT {subject.Group} \"{subject.FamilyName}\" " +
                           $"\"{subject.TypeName ?? "*"}\" inView={count} ms={ms:F1} " +
                           $"{Describe(preview)} png={png}"));
        }
        Line($"ELEMENTS failures={failures} {Stats(times)}");

        // Picture pads: the same rows the grid and the property popup draw, read the way
        // each of those surfaces reads them.
        var rows = new List<double>();
        var panes = new List<double>();
        // Reset so the r and p files of the second pass use the same indices as the e files of the
        // first pass.
        dumped = 0;
        foreach (var (subject, _) in subjects.Take(MaxElementSubjects))
        {
            var timer = Stopwatch.StartNew();
            var row = source.ReadRowPicture(subject, RowPixels);
            double rowMs = timer.Elapsed.TotalMilliseconds;
            // Restarting zeroes the timer, so paneMs measures only the pane read.
            timer.Restart();
            var pane = source.ReadPanePicture(subject, PanePixels);
            double paneMs = timer.Elapsed.TotalMilliseconds;
            rows.Add(rowMs);
            panes.Add(paneMs);
            string name = subject.FamilyName + "_" + (subject.TypeName ?? "all");
            Line(string.Create(CultureInfo.InvariantCulture, $"PICTURE {subject.Group} \"{subject.FamilyName}\" " +
                           $"\"{subject.TypeName ?? "*"}\" rowMs={rowMs:F1} " +
                           $"row={SavePicture($"r{dumped:000}", name, row)} paneMs={paneMs:F1} " +
                           $"pane={SavePicture($"p{dumped:000}", name, pane)}"));
            // Incremented after both saves so a subject's row and pane pictures share one index.
            dumped++;
        }
        Line("PICTURES row " + Stats(rows));
        Line("PICTURES pane " + Stats(panes));
    }

    /// <summary>
    /// Only a BitmapSource is encoded; null or any other image source returns "none". On success
    /// the returned text gives pixel size and file name.
    /// </summary>
    string SavePicture(string prefix, string name, System.Windows.Media.ImageSource? picture)
    {
        if (picture is not BitmapSource bitmap) return "none";
        string path = prefix + "_" + Sanitize(name) + ".png";
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(_directory, path));
        encoder.Save(stream);
        return Invariant($"{bitmap.PixelWidth}x{bitmap.PixelHeight}:{path}");
    }

    /// <summary>
    /// Flattens all tag types, moves families whose name contains TRANSITION (any case) to the
    /// front, then applies the cap. OrderBy is stable, so each bucket keeps its snapshot order.
    /// </summary>
    void SweepTags(RevitElementSetupPreviewSource source, ProjectSnapshot snapshot)
    {
        var subjects = snapshot.TagTypesByGroup
            .SelectMany(pair => pair.Value.Select(row =>
                new TagPreviewSubject(pair.Key, null, row.FamilyName, row.TypeName)))
            .OrderBy(subject => Contains(subject.TagFamilyName, "TRANSITION") ? 0 : 1)
            .Take(MaxTagSubjects)
            .ToList();
        Line($"TAGS subjects={snapshot.TagTypesByGroup.Sum(pair => pair.Value.Count)} " +
             $"swept={subjects.Count}");
        var batchTimes = new List<double>();
        int failures = 0;
        // Steps by the batch size; with 5 subjects the offsets are 0, 2, 4 and the last batch
        // holds one subject.
        for (int offset = 0; offset < subjects.Count; offset += TagBatchSize)
        {
            var batch = subjects.Skip(offset).Take(TagBatchSize).ToList();
            var timer = Stopwatch.StartNew();
            // The returned drawings are read by index, so they must come back in batch order, one
            // per subject.
            var drawings = source.ReadTagPreviews(batch, PaneAspect);
            double batchMs = timer.Elapsed.TotalMilliseconds;
            if (offset > 0) batchTimes.Add(batchMs);
            else Line(Invariant($"TAGS firstBatchMs={batchMs:F1}")); // warm-up, type seeding
            for (int index = 0; index < batch.Count; index++)
            {
                var subject = batch[index];
                var drawing = drawings[index];
                if (drawing.Sketch == null) failures++;
                // offset + index keeps the file number equal to the subject's position in the
                // swept list.
                string png = Save(Invariant($"t{offset + index:000}"),
                    subject.TagFamilyName + "_" + subject.TagTypeName, drawing);
                Line(string.Create(CultureInfo.InvariantCulture, $"TAG {subject.Group} \"{subject.TagFamilyName}\" " +
                               $"\"{subject.TagTypeName}\" batchMs={batchMs:F1} " +
                               $"{Describe(drawing)} png={png}"));
            }
        }
        Line($"TAGS failures={failures} batches(after first) {Stats(batchTimes)}");
    }

    /// <summary>
    /// A missing sketch reports the drawing's message; otherwise stroke, point and label counts,
    /// label texts, frame size and caption, all in invariant format.
    /// </summary>
    static string Describe(PreviewDrawing drawing)
    {
        var sketch = drawing.Sketch;
        if (sketch == null) return "none=\"" + drawing.Message + "\"";
        return string.Create(CultureInfo.InvariantCulture, $"strokes={sketch.Strokes.Count} " +
                         $"points={sketch.Strokes.Sum(stroke => stroke.Points.Count)} " +
                         $"labels={sketch.Labels.Count} " +
                         $"\"{string.Join("|", sketch.Labels.Select(label => label.Text))}\" " +
                         $"frameMm={sketch.Frame.Width:F1}x{sketch.Frame.Height:F1} " +
                         $"caption=\"{drawing.Caption}\"");
    }

    /// <summary>
    /// Times how long fabrication palettes take to walk for the services used in the active view.
    /// With no fabrication configuration it logs found=False and returns.
    /// </summary>
    void TimePalettes(Document document, View activeView)
    {
        var total = Stopwatch.StartNew();
        var configuration =
            FabricationConfiguration.GetFabricationConfiguration(document);
        Line(string.Create(CultureInfo.InvariantCulture, $"PALETTE configMs={total.Elapsed.TotalMilliseconds:F1} " +
                       $"found={configuration != null}"));
        if (configuration == null) return;
        var serviceIds = new FilteredElementCollector(document, activeView.Id)
            .OfClass(typeof(FabricationPart))
            .Cast<FabricationPart>()
            .Select(part => part.ServiceId)
            .Distinct()
            .ToList();
        // Service ids come from the distinct ServiceId values of fabrication parts in the active
        // view, so each service is walked once.
        foreach (int serviceId in serviceIds)
        {
            var timer = Stopwatch.StartNew();
            // Disposed at the end of each loop pass, so only one service object is open at a time.
            using var service = configuration.GetService(serviceId);
            double getMs = timer.Elapsed.TotalMilliseconds;
            int buttons = 0, lookups = 0, found = 0;
            double buttonMs = 0, lookupMs = 0;
            var sw = Stopwatch.StartNew();
            // One stopwatch is restarted before each timed call, so buttonMs and lookupMs add up
            // the calls alone, not the loop overhead or logging.
            for (int palette = 0; palette < service.PaletteCount; palette++)
            {
                int count = service.GetButtonCount(palette);
                for (int index = 0; index < count; index++)
                {
                    sw.Restart();
                    using var button = service.GetButton(palette, index);
                    // A null or invalid button still counts as a button but gets zero conditions,
                    // so it adds no lookups.
                    int conditions = button != null && button.IsValid() ? button.ConditionCount : 0;
                    buttonMs += sw.Elapsed.TotalMilliseconds;
                    buttons++;
                    for (int condition = 0; condition < conditions; condition++)
                    {
                        sw.Restart();
                        var type = FabricationPartType.Lookup(document, button, condition);
                        lookupMs += sw.Elapsed.TotalMilliseconds;
                        lookups++;
                        // A lookup counts as found only when it returns an id other than
                        // InvalidElementId.
                        if (type != null && type != ElementId.InvalidElementId) found++;
                    }
                }
            }
            Line(string.Create(CultureInfo.InvariantCulture, $"PALETTE service={serviceId} \"{service.Name}\" " +
                           $"getServiceMs={getMs:F1} palettes={service.PaletteCount} " +
                           $"buttons={buttons} buttonMs={buttonMs:F1} " +
                           $"lookups={lookups} lookupMs={lookupMs:F1} typesFound={found}"));
        }
    }

    /// <summary>
    /// Dumps one instance for each of the first three distinct type ids. Each gets the stored
    /// drawing read with its time, then the view-specific geometry tree.
    /// </summary>
    void DumpInstances(
        Document document,
        Autodesk.Revit.DB.View view,
        StoredDrawingReader reader,
        ViewVisualsFrame frame,
        IEnumerable<Element> instances)
    {
        foreach (var instance in instances
            .GroupBy(element => element.GetTypeId())
            .Select(group => group.First())
            .Take(MaxDumpedInstances))
        {
            var type = document.GetElement(instance.GetTypeId());
            Line($"INSTANCE id={instance.Id} class={instance.GetType().Name} " +
                 $"category=\"{instance.Category?.Name}\" " +
                 $"type=\"{type?.Name}\" name=\"{instance.Name}\"");
            var timer = Stopwatch.StartNew();
            var drawing = reader.ReadDrawing(view, instance.Id);
            Line(Invariant($"  readMs={timer.Elapsed.TotalMilliseconds:F2}"));
            Dump("stored", drawing, reader.LastFailure, frame);
            timer.Restart();
            var geometry = instance.get_Geometry(new Options { View = view });
            Line(Invariant($"  geometryMs={timer.Elapsed.TotalMilliseconds:F2}"));
            DumpGeometry(geometry, view.ViewDirection.Normalize(), "  ");
            // Flex ducts and pipes get a second geometry read, made without a view at the view's
            // detail level, with per-triangle facing and edge output turned on.
            if (instance is FlexDuct or FlexPipe)
            {
                Line("  BODY detail=" + view.DetailLevel);
                DumpGeometry(instance.get_Geometry(
                    new Options { DetailLevel = view.DetailLevel }),
                    view.ViewDirection.Normalize(), "  ", edges: true);
            }
        }
    }

    /// <summary>
    /// Walks a geometry tree recursively, indenting two more spaces at each nested instance and
    /// passing the edges flag down.
    /// </summary>
    void DumpGeometry(
        GeometryElement? geometry,
        XYZ viewDirection,
        string indent,
        bool edges = false)
    {
        if (geometry == null) { Line(indent + "G null"); return; }
        foreach (var item in geometry)
        {
            switch (item)
            {
                case GeometryInstance instance:
                    Line(indent + "G instance");
                    DumpGeometry(instance.GetInstanceGeometry(), viewDirection, indent + "  ",
                        edges);
                    break;
                case Solid solid:
                    var grouped = solid.Faces.Cast<Face>()
                        .GroupBy(face => face.GetType().Name)
                        .Select(group => $"{group.Key}={group.Count()}");
                    Line(string.Create(CultureInfo.InvariantCulture, $"{indent}G solid faces={solid.Faces.Size} " +
                                   $"edges={solid.Edges.Size} volume={solid.Volume:F4} " +
                                   $"[{string.Join(" ", grouped)}]"));
                    foreach (Face face in solid.Faces)
                    {
                        // Only curved faces are triangulated and listed.
                        if (face is PlanarFace) continue; // the drawn caps tell nothing alone
                        var mesh = face.Triangulate();
                        Line(string.Create(CultureInfo.InvariantCulture, $"{indent}  F {face.GetType().Name} triangles={mesh.NumTriangles} " +
                                       $"vertices={mesh.Vertices.Count} normals={mesh.DistributionOfNormals} " +
                                       $"loops={face.EdgeLoops.Size}"));
                        if (edges)
                        {
                            var facing = new List<string>();
                            // The facing value is the dot product of a triangle's unit normal with
                            // the view direction. For vertices (0,0,0), (1,0,0), (0,1,0) the cross
                            // product is (0,0,1), so with view direction (0,0,-1) it logs -1.00.
                            // Values near 0 mark triangles seen edge-on. Only the first 400
                            // triangles are computed and 80 are logged.
                            for (int index = 0; index < Math.Min(mesh.NumTriangles, 400); index++)
                            {
                                var triangle = mesh.get_Triangle(index);
                                var normal = (triangle.get_Vertex(1) - triangle.get_Vertex(0))
                                    .CrossProduct(triangle.get_Vertex(2) - triangle.get_Vertex(0));
                                // A normal shorter than 1e-12 comes from a degenerate triangle and
                                // is logged as "0" instead of being normalized.
                                facing.Add(normal.GetLength() < 1e-12 ? "0" : Invariant($"{normal.Normalize().DotProduct(viewDirection):F2}"));
                            }
                            Line(indent + "    facing " + string.Join(" ", facing.Take(80)));
                        }
                    }
                    if (edges)
                    {
                        foreach (Edge edge in solid.Edges)
                        {
                            var points = edge.Tessellate();
                            // 304.8 converts Revit's internal feet to millimetres, as Mm does for
                            // points.
                            Line(string.Create(CultureInfo.InvariantCulture, $"{indent}  E n={points.Count} " +
                                $"len={edge.ApproximateLength * 304.8:F0} " +
                                $"{Mm(points[0])} -> {Mm(points[points.Count - 1])}"));
                        }
                    }
                    break;
                case Mesh mesh:
                    Line($"{indent}G mesh triangles={mesh.NumTriangles}");
                    break;
                case Curve curve:
                    Line($"{indent}G curve {curve.GetType().Name} " +
                         $"{Mm(curve.GetEndPoint(0))} -> {Mm(curve.GetEndPoint(1))}");
                    break;
                case PolyLine polyLine:
                    Line($"{indent}G polyline n={polyLine.NumberOfCoordinates}");
                    break;
                default:
                    Line(indent + "G " + item.GetType().Name);
                    break;
            }
        }
    }

    /// <summary>
    /// Places trial tags for a few transition type symbols on a transition and renders the
    /// records the dispatch reader pairs them with. The transaction always rolls back.
    /// </summary>
    void DumpTransitionTags(Document document, Autodesk.Revit.DB.View view,
        StoredDrawingReader reader, ViewVisualsFrame frame)
    {
        // Takes up to six annotation symbols whose family name contains TRANSITION, plus the first
        // transition instance in the view as the host. Nothing is placed unless both exist.
        var symbols = new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(symbol => Contains(symbol.FamilyName, "TRANSITION") &&
                             symbol.Category?.CategoryType == CategoryType.Annotation)
            .Take(6)
            .ToList();
        var host = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .FirstOrDefault(instance => Contains(instance.Symbol?.FamilyName, "Transition"));
        Line($"TRANSITION TAGS symbols={symbols.Count} host={host?.Id}");
        if (host == null || symbols.Count == 0) return;
        // The rollback helper is begun before the transaction and is later told the RollBack
        // result, so it can report whether the rollback took effect.
        using var rollback = RolledBackWork.Begin(document);
        using var transaction = new Transaction(document, "Galvoto preview probe tags");
        var options = transaction.GetFailureHandlingOptions();
        // Failures posted while the tags exist are cleared when the transaction rolls back.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        try
        {
            // Tags are placed at the centre of the host's view bounding box, or at the model
            // origin when the host has none.
            var point = host.get_BoundingBox(view) is { } box
                ? (box.Min + box.Max) / 2d : XYZ.Zero;
            var tags = new List<(FamilySymbol Type, ElementId? Id, string? Error)>();
            foreach (var symbol in symbols)
            {
                // Each symbol is tried on its own, so a failed placement is recorded with its
                // message and the remaining symbols still get tags.
                try
                {
                    var tag = IndependentTag.Create(document, symbol.Id, view.Id,
                        new Reference(host), false, TagOrientation.Horizontal, point);
                    tags.Add((symbol, tag.Id, null));
                }
                catch (Exception exception)
                {
                    tags.Add((symbol, null, exception.Message));
                }
            }
            // Regenerates so the new tags have graphics before their stored drawings are read.
            document.Regenerate();
            foreach (var (type, id, error) in tags)
            {
                Line($"TAG TYPE \"{type.FamilyName}\" \"{type.Name}\" id={id} error=\"{error}\"");
                if (id != null)
                {
                    Dump("tag", reader.ReadDrawing(view, id), reader.LastFailure, frame);
                }
            }
        }
        finally
        {
            // RollBack runs even when a read throws, so the trial tags do not stay in the model; a
            // false result from the helper is logged.
            if (!rollback.RolledBack(transaction.RollBack()))
                Line("ROLLBACK FAILED: the probe's tags may still be in the model");
        }
    }

    /// <summary>
    /// A null drawing logs the reader's last failure. Otherwise it lists the visible texts that
    /// have a box of at least four points, then each listed part's paper bounds and how much of
    /// every text box that part covers.
    /// </summary>
    void Dump(string label, StoredDrawing? drawing, string failure, ViewVisualsFrame frame)
    {
        if (drawing == null) { Line($"  DUMP {label} null ({failure})"); return; }
        // The label's own box, in paper space.
        var texts = drawing.Texts.Where(text => !text.Unseen && text.Box.Count >= 4)
            .Select(text => (text.Text, Paper: PaperBounds(text.Box, frame)))
            .ToList();
        Line($"  DUMP {label} body={drawing.Body.Count} outside={drawing.Outside.Count} " +
             $"texts={drawing.Texts.Count} plain={drawing.PlainTexts.Count} " +
             $"conditional={drawing.ConditionalNodes}");
        foreach (var (text, paper) in texts)
            Line(Invariant($"    T \"{text}\" {Paper(paper)}"));
        // Body parts are tagged B and outside parts O; the cap counts both lists together, body
        // parts first.
        foreach (var (part, flag) in drawing.Body.Select(part => (part, "B"))
            .Concat(drawing.Outside.Select(part => (part, "O"))).Take(MaxDumpedParts))
        {
            var bounds = PaperBounds(part.Points, frame);
            var covers = texts.Select(text => text.Text + ":" +
                Cover(bounds, text.Paper).ToString("P0", CultureInfo.InvariantCulture));
            Line(string.Create(CultureInfo.InvariantCulture, $"    P {flag} {part.Kind} pts={part.Points.Count} " +
                           $"edges={part.EdgeStarts?.Count ?? 0} {Paper(bounds)} " +
                           $"covers[{string.Join(" ", covers)}]"));
        }
    }

    /// <summary>
    /// Grows an empty rectangle by each mapped point, so an empty point list returns
    /// PreviewRect.Empty.
    /// </summary>
    static PreviewRect PaperBounds(IReadOnlyList<XYZ> points, ViewVisualsFrame frame)
    {
        var rect = PreviewRect.Empty;
        foreach (var point in points)
        {
            var (x, y) = frame.ToPaper(point);
            rect = rect.Include(new PreviewPoint(x, y));
        }
        return rect;
    }

    /// <summary>How much of a label's box a face covers: 1 means the name vanishes into it.</summary>
    static double Cover(PreviewRect face, PreviewRect label)
    {
        // Overlap width and height go negative or zero when the boxes do not meet, which gives 0.
        double width = Math.Min(face.MaxX, label.MaxX) - Math.Max(face.MinX, label.MinX);
        double height = Math.Min(face.MaxY, label.MaxY) - Math.Max(face.MinY, label.MinY);
        double area = label.Width * label.Height;
        // For a label spanning x 0..2, y 0..1 (area 2) and a face spanning x 1..3, y 0..1, the
        // overlap is 1 × 1, so cover is 0.5, logged as 50%. A label with zero area also gives 0.
        return width <= 0 || height <= 0 || area <= 0 ? 0 : width * height / area;
    }

    static string Paper(PreviewRect bounds) => Invariant(
        $"paper x[{bounds.MinX:F2}..{bounds.MaxX:F2}] y[{bounds.MinY:F2}..{bounds.MaxY:F2}]");

    /// <summary>
    /// Returns "-" without writing when there is no sketch or its frame is empty, which also keeps
    /// Render from dividing by a zero frame size.
    /// </summary>
    string Save(string prefix, string name, PreviewDrawing drawing)
    {
        var sketch = drawing.Sketch;
        if (sketch == null || sketch.Frame.IsEmpty) return "-";
        string path = prefix + "_" + Sanitize(name) + ".png";
        using var bitmap = Render(sketch);
        bitmap.Save(Path.Combine(_directory, path), ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Fits the sketch frame into 400×320 while keeping its aspect, centres it, and flips Y because
    /// image rows grow downward. For a 100×40 frame the scale is min(4, 8) = 4, the drawing is
    /// 400×160, offsetY is 80, and the frame's minimum corner maps to (0, 240).
    /// </summary>
    static Bitmap Render(PreviewSketch sketch)
    {
        var frame = sketch.Frame;
        double scale = Math.Min(ImageWidth / frame.Width, ImageHeight / frame.Height);
        double offsetX = (ImageWidth - frame.Width * scale) / 2d;
        double offsetY = (ImageHeight - frame.Height * scale) / 2d;
        PointF Map(PreviewPoint point) => new(
            (float)(offsetX + (point.X - frame.MinX) * scale),
            (float)(ImageHeight - offsetY - (point.Y - frame.MinY) * scale));
        var bitmap = new Bitmap(ImageWidth, ImageHeight,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(System.Drawing.Color.White);
        using var pen = new Pen(System.Drawing.Color.Black, 1.4f);
        using var flat = new Pen(System.Drawing.Color.FromArgb(120, 160, 220), 1f);
        using var textBrush = new SolidBrush(System.Drawing.Color.FromArgb(0, 70, 160));
        // Strokes with fewer than two points are skipped because a polyline needs at least two.
        foreach (var stroke in sketch.Strokes.Where(stroke => stroke.Points.Count >= 2))
            graphics.DrawLines(pen, stroke.Points.Select(Map).ToArray());
        foreach (var label in sketch.Labels) // the tag's own box
        {
            // Along and Down, scaled by the label's width and height, give the two edge vectors
            // from TopLeft that span the four corners of the label box.
            var unit = new PreviewPoint(label.Along.X * label.Width, label.Along.Y * label.Width);
            var drop = new PreviewPoint(label.Down.X * label.Height, label.Down.Y * label.Height);
            var corner = label.TopLeft;
            graphics.DrawPolygon(flat, new[]
            {
                Map(corner),
                Map(new PreviewPoint(corner.X + unit.X, corner.Y + unit.Y)),
                Map(new PreviewPoint(corner.X + unit.X + drop.X, corner.Y + unit.Y + drop.Y)),
                Map(new PreviewPoint(corner.X + drop.X, corner.Y + drop.Y))
            });
            var origin = Map(corner);
            // The transform is saved and restored around each label, so the rotation of one label
            // does not carry over to the next.
            var state = graphics.Save();
            graphics.TranslateTransform(origin.X, origin.Y);
            // The angle is negated because the mapping flips Y, which reverses the sense of
            // rotation on screen.
            graphics.RotateTransform((float)(-Math.Atan2(label.Along.Y, label.Along.X) * 180d / Math.PI));
            // Text height is 85% of the label height in pixels, with a floor of 4 px so small
            // labels stay legible.
            using var font = new Font("Arial", (float)Math.Max(4d, label.Height * scale * 0.85),
                GraphicsUnit.Pixel);
            graphics.DrawString(label.Text, font, textBrush, 0, 0);
            graphics.Restore(state);
        }
        return bitmap;
    }

    /// <summary>
    /// Managed heap is read without forcing a collection, next to the process private bytes, both
    /// in MiB.
    /// </summary>
    void Memory(string label)
    {
        using var process = Process.GetCurrentProcess();
        Line(string.Create(CultureInfo.InvariantCulture, $"MEMORY {label} managedMb={GC.GetTotalMemory(false) / 1048576d:F1} " +
                       $"privateMb={process.PrivateMemorySize64 / 1048576d:F1}"));
    }

    /// <summary>
    /// Logs the elapsed time whether the body succeeds or throws; exceptions are logged with their
    /// stack trace and swallowed, so later sections still run.
    /// </summary>
    void Section(string name, Action body)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            body();
            Line(Invariant($"SECTION \"{name}\" ms={timer.Elapsed.TotalMilliseconds:F1}"));
        }
        catch (Exception exception)
        {
            Line(Invariant($"SECTION \"{name}\" ms={timer.Elapsed.TotalMilliseconds:F1} error={exception}"));
        }
    }

    void Line(string text) => _log.AppendLine(text);

    /// <summary>
    /// A null text gives a null comparison result, which is false, so null never matches.
    /// </summary>
    static bool Contains(string? text, string part) =>
        text?.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Uses nearest-rank percentiles on a sorted copy. With 10 values, p50 takes index ceil(5) - 1
    /// = 4 (the fifth smallest) and p95 takes index 9 (the largest); the Min keeps the index inside
    /// the list.
    /// </summary>
    static string Stats(List<double> values)
    {
        if (values.Count == 0) return "n=0";
        var sorted = values.OrderBy(value => value).ToList();
        double Percentile(double p) => sorted[Math.Min(sorted.Count - 1,
            (int)Math.Ceiling(p * sorted.Count) - 1)];
        return string.Create(CultureInfo.InvariantCulture,
            $"n={sorted.Count} sum={sorted.Sum():F1} p50={Percentile(0.5):F2} " +
            $"p95={Percentile(0.95):F2} max={sorted[sorted.Count - 1]:F2}");
    }

    static string Mm(XYZ point) => Invariant(
        $"({point.X * 304.8:F0},{point.Y * 304.8:F0},{point.Z * 304.8:F0})");

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore and cuts the
    /// result to 48 characters; a null name gives an empty string.
    /// </summary>
    static string Sanitize(string? value)
    {
        var safe = new string((value ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '_')
            .ToArray());
        return safe.Length <= 48 ? safe : safe[..48];
    }

    /// <summary>
    /// Formats numbers with a period decimal separator whatever the user's culture, so the log
    /// reads the same on every machine.
    /// </summary>
    static string Invariant(FormattableString value) => value.ToString(CultureInfo.InvariantCulture);
}
