/*
 * Builds a linked-model dimension fixture in two scratch projects, probes dimensions from the
 * host's duct to linked references, saves and reopens the host, and checks that those dimensions
 * survived. Execute builds and saves a reference project with Populate. It then builds a shifted
 * host that links the saved file and writes the probe report from
 * DebugLinkDimensionProbeCommand.Probe to before.json. After reopening, each dimension is looked
 * up by unique id and compared with that in-memory report, and VerifyCapture checks that the
 * production capture recognizes the saved dimensions. All output lands in one per-run temp folder
 * whose path ends the dialog text.
 */
namespace Galvoto.Revit.Commands;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Galvoto.Revit.Dimensioning;
using System.Text.Json;
using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;

[Transaction(TransactionMode.Manual)]
public sealed class DebugLinkDimensionReopenCommand : UI.IExternalCommand
{
    public UI.Result Execute(UI.ExternalCommandData data, ref string message, ElementSet elements)
    {
        var app = data.Application.Application;
        // A fresh GUID folder per run keeps separate runs apart, and it is left in place so the
        // JSON and text files can be inspected.
        var dir = Path.Combine(Path.GetTempPath(), "GalvotoLinkDimension", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The path depends on the running Revit version number; if the template is absent,
            // NewProjectDocument throws and the catch records it.
            var template = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk",
                "RVT " + app.VersionNumber,
                "Templates",
                "English",
                "Default-Multi-Discipline_Metric.rte");
            var linkPath = Path.Combine(dir, "Reference.rvt");
            var hostPath = Path.Combine(dir, "Host.rvt");
            using (var link = app.NewProjectDocument(template))
            {
                // The reference must be saved and closed before the host can link it by path.
                try { Populate(link, false, null); link.SaveAs(linkPath); }
                finally { link.Close(false); }
            }
            DebugLinkDimensionProbeCommand.ProbeReport report;
            using (var host = app.NewProjectDocument(template))
            {
                try
                {
                    var view = Populate(host, true, linkPath);
                    report = DebugLinkDimensionProbeCommand.Probe(host, view, true);
                    File.WriteAllText(Path.Combine(dir, "before.json"), JsonSerializer.Serialize(report));
                    // The report stays in memory, and the reopened document is compared against it
                    // rather than against before.json.
                    host.SaveAs(hostPath);
                }
                finally { host.Close(false); }
            }
            using (var opened = app.OpenDocumentFile(hostPath))
            {
                try
                {
                    // The view is found through the first attempt that produced a dimension; if
                    // none did, First throws and the run ends in the catch.
                    var view = new FilteredElementCollector(opened).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First(v => v.Id == ((Dimension)opened.GetElement(
                        report.Attempts.First(a => a.DimensionUniqueId != null).DimensionUniqueId)).OwnerViewId);
                    var existingForLinkTypes = VerifyCapture(opened, view, dir);
                    var after = report.Attempts.Where(r => r.DimensionUniqueId != null).Select(r =>
                    {
                        var d = opened.GetElement(r.DimensionUniqueId) as Dimension;
                        var refs = d?.References?.Cast<Reference>().ToArray() ?? Array.Empty<Reference>();
                        var stable = refs.Select(x => x.ConvertToStableRepresentation(opened)).ToArray();
                        // References match only when there are exactly two and their stable
                        // strings equal the saved ones in the same order.
                        var match = refs.Length == 2 && stable.SequenceEqual(r.References.Select(x => x.Stable));
                        // A linked reference resolves only if its element exists in the loaded
                        // link document, and a host reference only if its element exists in the
                        // host.
                        var valid = refs.Length == 2 && refs.All(x => opened.GetElement(x.ElementId) is RevitLinkInstance l
                            ? l.GetLinkDocument()?.GetElement(x.LinkedElementId) is not null
                            : opened.GetElement(x.ElementId) is not null);
                        // Value is in feet, so 1.0 ft becomes 304.8 mm; the result is null when
                        // the dimension is missing or has no single value.
                        var value = d?.Value * 304.8;
                        // A pass needs matching, resolvable references and both the pre-save and
                        // reopened values within 0.01 mm of the expected value.
                        var pass = match && valid && r.ExpectedMm is { } e && value is { } v && Math.Abs(v - e) < .01 && r.ValueMm is { } rv && Math.Abs(rv - e) < .01;
                        return new { r.Case, r.ExpectedMm, BeforeMm = r.ValueMm, AfterMm = value, sameRefs = match, resolved = valid, pass };
                    }).ToArray();
                    File.WriteAllText(Path.Combine(dir, "after.json"), JsonSerializer.Serialize(after));
                    // Cases are grouped by the text before the first '[', so 'Wall [center]' and
                    // 'Wall [face]' form one group, which counts only if none of its attempts made
                    // a dimension.
                    var missingByType = report.Attempts.GroupBy(x => x.Case.Split('[')[0].Trim())
                        .Count(g => !g.Any(r => r.DimensionUniqueId is not null));
                    var msg = $"{after.Count(x => x.pass)}/{after.Length} dimensions verified after reopening; {missingByType} cases without dimensions. Found existing dimensions for {existingForLinkTypes} linked reference types using production capture. {dir}";
                    TaskDialog.Show("Galvoto Link Dimension Reopen", msg);
                    return UI.Result.Succeeded;
                }
                finally { opened.Close(false); }
            }
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(dir, "error.txt"), ex.ToString());
            TaskDialog.Show("Galvoto Link Dimension Reopen", "Probe stopped: " + ex.Message + "\n" + dir);
            // Failures still return Succeeded; the details go to error.txt and the dialog instead.
            return UI.Result.Succeeded;
        }
    }

    /// <summary>
    /// Runs the production capture twice, once with the link's grids and face/center measuring and
    /// once with no grid source and centerline/face measuring. In each pass it records every linked
    /// target kind that has an existing pair with the host duct. The Single calls require exactly
    /// one link choice and one duct in the view. A kind matched again in either pass throws, and
    /// any total other than five throws, so a normal return is always five.
    /// </summary>
    private static int VerifyCapture(Document host, ViewPlan view, string dir)
    {
        var link = VisibleGridReader.LinkChoices(host, view).Single();
        // The collector sees only host elements, so this is the host fixture's own duct.
        var hostDuct = new FilteredElementCollector(host, view.Id).OfClass(typeof(Duct)).Single().Id.GetIdValue();
        var seen = new HashSet<Galvoto.Compute.Dimensioning.DimensionTargetKind>();
        var choices = new[]
        {
            new DimensionReferenceChoices(new DimensionGridSource.Link(link.Item1), WallMeasureTo.NearestFace, ColumnMeasureTo.Center),
            new DimensionReferenceChoices(null, WallMeasureTo.Centerline, ColumnMeasureTo.NearestFace)
        };
        foreach (var choice in choices)
        {
            var frame = Galvoto.Revit.Adapters.Views.RevitViewContextReader.ReadCoordinateFrame(view);
            var capture = DimensionTargetCapture.Read(host, view, frame, choice, null);
            // Every target of both passes is appended with its stable reference for inspection.
            File.AppendAllLines(Path.Combine(dir, "captured.txt"), capture.Targets.Select(t => $"{t.Kind} {t.Key.Element}: {capture.References[t.Key].ConvertToStableRepresentation(host)}"));
            foreach (var target in capture.Targets.Where(t => t.Key.Element.LinkInstanceId == link.Item1))
                if (capture.ExistingPairs.Any(p => p.Item1 == target.Key && p.Item2.IsHost && p.Item2.ElementId == hostDuct) && !seen.Add(target.Kind))
                    throw new InvalidOperationException($"More than one {target.Kind} matched one saved duct dimension.");
        }
        if (seen.Count != 5)
            throw new InvalidOperationException("Expected saved host dimensions to all five linked reference types. Found: " + string.Join(", ", seen));
        return seen.Count;
    }

    /// <summary>
    /// Builds the fixture in one transaction and returns the new plan view. Relative to the
    /// reference, the host moves the grid from y 10 to 14 and the duct from y 0 to -3 (feet), while
    /// pipe and wall keep the same place in both. When a link path is given, that file is linked
    /// in.
    /// </summary>
    private static ViewPlan Populate(Document doc, bool host, string? link)
    {
        using var t = new Transaction(doc, "Build scratch dimension fixture");
        t.Start();
        // The level nearest elevation zero carries both the view and the elements.
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.ProjectElevation)).First();
        var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.FloorPlan);
        var view = ViewPlan.Create(doc, type.Id, level.Id);
        // Clearing the template lets the view's own settings, such as the discipline set next,
        // take effect.
        view.ViewTemplateId = ElementId.InvalidElementId;
        view.Discipline = ViewDiscipline.Coordination;
        double z = level.ProjectElevation;
        // Gives a 40 ft line along x at height h above the level.
        Line Axis(double y, double h) => Line.CreateBound(new XYZ(0, y, z + h), new XYZ(40, y, z + h));
        Grid.Create(doc, Axis(host ? 14 : 10, 0));
        var ductType = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().First(t => t.Shape == ConnectorProfileType.Rectangular);
        var system = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).FirstElementId();
        var dLine = Axis(host ? -3 : 0, 3);
        // Width is in feet, so 2 means 609.6 mm.
        Duct.Create(doc, system, ductType.Id, level.Id, dLine.GetEndPoint(0), dLine.GetEndPoint(1)).get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(2);
        var pipeType = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId();
        var pipeSystem = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
        var pLine = Axis(-6, 3);
        Pipe.Create(doc, pipeSystem, pipeType, level.Id, pLine.GetEndPoint(0), pLine.GetEndPoint(1));
        Wall.Create(doc, Axis(18, 0), level.Id, false);
        // Picks a symbol from one of the two listed categories, preferring family names containing
        // 'Rectang'; if none is loaded, nothing is placed.
        var family = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Category?.Id.Value is -2001330 or -2000100)
            .OrderByDescending(s => s.FamilyName.Contains("Rectang", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (family is not null)
        {
            // A symbol must be active before placement, and Regenerate applies the activation.
            if (!family.IsActive) { family.Activate(); doc.Regenerate(); }
            // The structural type follows the category: one id places it as non-structural, the
            // other as a structural column.
            doc.Create.NewFamilyInstance(new XYZ(20, 24, z), family, level, family.Category.Id.Value == -2000100
                ? Autodesk.Revit.DB.Structure.StructuralType.NonStructural
                : Autodesk.Revit.DB.Structure.StructuralType.Column);
        }
        if (link is not null)
        {
            var result = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(link), new RevitLinkOptions(false));
            // One instance is created, matching VerifyCapture's expectation of exactly one link
            // choice.
            RevitLinkInstance.Create(doc, result.ElementId);
        }
        // A failed commit throws instead of returning a view from a rolled-back fixture.
        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Fixture did not commit.");
        return view;
    }
}
