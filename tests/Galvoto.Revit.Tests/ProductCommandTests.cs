/*
 * Exercises the product commands' work on the sample model, each test calling the code a command
 * runs once its gates let it through: cutting ducts, connecting conduits, aligning a tag, creating
 * sheets and syncing parameters. xUnit builds a new instance for each test, so each one gets its
 * own temporary folder, created in the constructor and deleted in Dispose. Open finds sample.json
 * by walking up from the test's base directory, and Create wraps each setup change in its own
 * committed transaction.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Revit.Align;
using Galvoto.Revit.Commands;
using Galvoto.Revit.ConduitConnect;
using Galvoto.Revit.ParameterSync;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.CreateSheets;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>
/// The product commands' work after their sign-in and licence gates, on the Revit stand-in's sample model: the code
/// each command calls once the gates let it through.
/// </summary>
public sealed partial class ProductCommandTests : IDisposable
{
    /// <summary>
    /// Revit stores lengths in feet, and one foot is 304.8 mm; this converts in both directions
    /// throughout these tests.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// A fresh GUID folder per test instance keeps generated sheet files from colliding between
    /// tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galvoto-product-tests", Guid.NewGuid().ToString("N"));

    public ProductCommandTests() => Directory.CreateDirectory(_folder);

    /// <summary>
    /// Recursive delete removes the CSV and workbook that the sheet test writes.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Cut_ducts_splits_a_ten_metre_duct_into_the_chosen_lengths_joined_by_unions()
    {
        var (document, uiDocument) = Open();
        // The duct runs from x = 0 to 10000 mm at y = 40 ft. Cutting at 3000 mm gives cuts at
        // 3000, 6000 and 9000, so three cuts and pieces of 3000, 3000, 3000 and 1000 mm.
        var duct = Create(document, d => Duct.Create(d, new ElementId(20L), new ElementId(10L), new ElementId(1L),
            new XYZ(0, 40, 9), new XYZ(10000 / MmPerFoot, 40, 9)));

        var result = CutDuctsCommand.CutDuctOrchestrator.Cut(document, uiDocument, [duct.Id], 3000);

        Assert.Empty(result.Failures);
        Assert.Equal(3, result.TotalCutsApplied);
        // Pieces are picked by their start point lying on y = 40, which leaves out the sample
        // model's other ducts, and sorted by x so that neighbours sit next to each other in the
        // list.
        var pieces = new FilteredElementCollector(document).OfClass(typeof(Duct)).Cast<Duct>()
            .Where(piece => Math.Abs(((LocationCurve)piece.Location).Curve.GetEndPoint(0).Y - 40) < 1e-6)
            .OrderBy(piece => ((LocationCurve)piece.Location).Curve.GetEndPoint(0).X)
            .ToList();
        Assert.Equal([3000d, 3000d, 3000d, 1000d], pieces.Select(piece => Math.Round(((LocationCurve)piece.Location).Curve.Length * MmPerFoot)));
        // Each cut is closed again by a union fitting holding both pieces.
        for (var i = 0; i + 1 < pieces.Count; i++)
        {
            // Each piece's connector with Id 1 must lead to exactly one fitting, which has to be a
            // union that also connects to the next piece.
            var end = pieces[i].ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Id == 1);
            var union = end.AllRefs.Cast<Connector>().Select(c => c.Owner).OfType<FamilyInstance>().Single();
            Assert.Equal(PartType.Union, ((MechanicalFitting)union.MEPModel).PartType);
            Assert.Contains(union.MEPModel.ConnectorManager.Connectors.Cast<Connector>(),
                c => c.AllRefs.Cast<Connector>().Any(other => other.Owner.Id == pieces[i + 1].Id));
        }
    }

    [Fact]
    public void Connect_conduits_joins_two_runs_whose_lines_meet_with_one_elbow()
    {
        var (document, _) = Open();
        var first = (Conduit)document.GetElement(new ElementId(230L));
        var second = (Conduit)document.GetElement(new ElementId(231L));

        // Each step's failure reason becomes the assertion message; the detected case must be
        // LinesMeet before a single elbow can be planned.
        Assert.True(ConduitConnectWork.TryValidate(document, first, second, out var pair, out var reason), reason);
        Assert.True(JoinCaseDetector.TryDetect(pair.FirstEnds, pair.SecondEnds, out var detection, out reason), reason);
        Assert.Equal(JoinCase.LinesMeet, detection!.Case);
        Assert.True(ElbowSizingProbe.TryMeasure(document, first, out var sizing, out reason), reason);
        var plan = JoinPlanner.Plan(detection, JoinOptions.DefaultsFor(detection, pair.DiameterMm, new RememberedJoinOptions()), sizing);
        var outcome = ConduitConnectWork.Run(document, plan, pair.TypeId);

        Assert.Equal(Result.Succeeded, outcome.Result);
        // Single assumes the sample model holds no other conduit fittings, so the one elbow found
        // is the one just created.
        var elbow = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_ConduitFitting).Cast<FamilyInstance>().Single();
        var joined = elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
            .SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner.Id.Value).OrderBy(id => id);
        Assert.Equal([230L, 231L], joined);
    }

    [Fact]
    public void Align_turns_a_tag_to_the_picked_elements_axis()
    {
        var (document, _) = Open();
        // A 30 degree duct gives the axis; the tag's rotation must match it to 6 decimal places
        // after the align.
        var angle = Math.PI / 6;
        var reference = Create(document, d => Duct.Create(d, new ElementId(20L), new ElementId(10L), new ElementId(1L),
            new XYZ(5, 5, 9), new XYZ(5 + 20 * Math.Cos(angle), 5 + 20 * Math.Sin(angle), 9)));
        var tag = (IndependentTag)document.GetElement(new ElementId(280L));

        var axis = AlignReferenceAxisReader.ReadDirection(document, new Reference(reference));
        // The tag change is made inside a transaction that must commit.
        using (var transaction = new Transaction(document, "Galvoto Align"))
        {
            transaction.Start();
            AlignTagApplier.Apply(document, tag, axis);
            Assert.Equal(TransactionStatus.Committed, transaction.Commit());
        }

        Assert.Equal(TagOrientation.AnyModelDirection, tag.TagOrientation);
        Assert.Equal(angle, tag.RotationAngle, 6);
    }

    [Fact]
    public void Create_sheets_makes_the_listed_sheets_and_refuses_a_number_the_project_has()
    {
        var (document, _) = Open();
        // The first title block the orchestrator offers is used for every row of both files.
        var titleBlock = CreateSheetsOrchestrator.GetTitleBlocks(document).First().Id;
        var csv = Path.Combine(_folder, "sheets.csv");
        File.WriteAllText(csv, "Sheet Number,Sheet Name\nM201,Supply Air\nM202,Return Air\n");
        var xlsx = Path.Combine(_folder, "sheets.xlsx");
        // The workbook lists M203 and then M101, which the project already has, so the whole
        // second batch must be refused.
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Sheets");
            sheet.Cell(1, 1).Value = "Sheet Number";
            sheet.Cell(1, 2).Value = "Sheet Name";
            sheet.Cell(2, 1).Value = "M203";
            sheet.Cell(2, 2).Value = "Exhaust";
            sheet.Cell(3, 1).Value = "M101";
            sheet.Cell(3, 2).Value = "Mechanical Plan again";
            workbook.SaveAs(xlsx);
        }

        // The CSV batch runs first, so its M201 and M202 exist before the refused batch is tried.
        var created = CreateSheetsOrchestrator.CreateSheets(document, Assign(csv, titleBlock));
        var refused = CreateSheetsOrchestrator.CreateSheets(document, Assign(xlsx, titleBlock));

        Assert.True(created.Succeeded, created.Failure?.Reason);
        Assert.Equal(2, created.CreatedCount);
        Assert.False(refused.Succeeded);
        Assert.Equal("M101", refused.Failure!.SheetNumber);
        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Select(sheet => sheet.SheetNumber + " " + sheet.Name).OrderBy(text => text, StringComparer.Ordinal);
        // The refused batch is rolled back whole: M203 is not created either.
        Assert.Equal(["M101 Mechanical Plan", "M201 Supply Air", "M202 Return Air"], sheets);
    }

    [Fact]
    public void Parameter_sync_copies_a_value_and_reports_a_target_parameter_the_elements_lack()
    {
        var (document, uiDocument) = Open();
        var duct = document.GetElement(new ElementId(200L));
        // Set runs through Create so that it happens inside a committed transaction.
        Create(document, d => duct.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("SA-01"));
        var comments = ParameterSyncRuntimeHelpers.BuildIdentity(duct.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        var mark = ParameterSyncRuntimeHelpers.BuildIdentity(duct.get_Parameter(BuiltInParameter.ALL_MODEL_MARK));
        // A shared parameter identity that the duct does not carry, so its mapping must be refused
        // with TargetParameterMissing.
        var absent = new ParameterSyncParameterIdentity(ParameterSyncParameterIdentityKind.Shared,
            "shared:3d0c1b0e-0000-4000-8000-000000000001", null, new Guid("3d0c1b0e-0000-4000-8000-000000000001"), null, "Damper Code");
        var scope = new ParameterSyncScopeSelection(ParameterSyncRevitElementGroup.Duct,
            ((DuctType)document.GetElement(duct.GetTypeId())).FamilyName, new ParameterSyncSecondaryScope.All());
        // Each section maps the duct's Comments onto one target, scoped to the duct's type family
        // name and all of its secondary scope.
        ParameterSyncSectionDefinition Section(ParameterSyncParameterIdentity target) =>
            new(Guid.NewGuid(), ParameterSyncRevitElementGroup.Duct, scope, [new ParameterSyncParameterMapping(Guid.NewGuid(), comments, target)]);
        var application = new UIApplication(document.Application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!.Invoke(application, [uiDocument]);
        var accessor = new RevitContextAccessor();

        ParameterSyncChangeOutcome copied, refused;
        // Both changes run inside one context scope on the same runner; the first copies SA-01
        // into Mark.
        using (accessor.BeginScope(new RevitCommandContext(application)))
        {
            var runner = new ParameterSyncSectionRunner(accessor);
            copied = runner.Change(Section(mark));
            refused = runner.Change(Section(absent));
        }

        Assert.True(copied.IsSuccess, copied.Error?.Message);
        Assert.Equal("SA-01", duct.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        Assert.Equal(ParameterSyncUserErrorCode.TargetParameterMissing, refused.Error!.Code);
        Assert.Contains("Damper Code", refused.Error.Message);
    }

    private static SheetAssignment[] Assign(string file, ElementId titleBlock)
    {
        // A fatal parse error fails the test with its reason; each parsed row is then paired with
        // the chosen title block.
        var parsed = CreateSheetsFileParser.Parse(file);
        Assert.False(parsed.HasFatalError, parsed.FatalError?.Reason);
        return parsed.Rows.Select(row => new SheetAssignment { Row = row, TitleBlockId = titleBlock }).ToArray();
    }

    private static T Create<T>(Document document, Func<Document, T> create)
    {
        // The setup work is committed in its own transaction, and the created value is returned to
        // the caller.
        using var transaction = new Transaction(document, "Test setup");
        transaction.Start();
        var created = create(document);
        transaction.Commit();
        return created;
    }

    /// <summary>The sample model with its mechanical plan active.</summary>
    private static (Document Document, UIDocument UiDocument) Open()
    {
        var application = new Autodesk.Revit.ApplicationServices.Application();
        var document = Document.Open(SampleModel(), application);
        return (document, new UIDocument(document));
    }

    private static string SampleModel()
    {
        // Walks from the test output directory up to the drive root; the first ancestor holding
        // stubs/Revit/models/sample.json wins, otherwise FileNotFoundException is thrown.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "Revit", "models", "sample.json");
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("stubs/Revit/models/sample.json");
    }
}
