/*
 * Covers reading a sheet list from CSV and Excel with CreateSheetsFileParser, and the Create
 * Sheets view model's blocked state when a required column is missing. It also checks that the Cut
 * Ducts dialog restores its saved length. Each test instance gets a temp folder created in the
 * constructor and deleted in Dispose.
 */
using System.Reflection;
using ClosedXML.Excel;
using Galvoto.Revit.UI.CreateSheets;
using Galvoto.Revit.UI.CutDucts;
using Xunit;

namespace Galvoto.Revit.UI.Tests;

public sealed class CreateSheetsAndCutDuctsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galvoto-ui-tests", Guid.NewGuid().ToString("N"));

    public CreateSheetsAndCutDuctsTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_sheet_list_is_read_from_csv_and_xlsx()
    {
        var csv = Path.Combine(_folder, "sheets.csv");
        // The header is matched regardless of case and Notes is ignored. The quoted comma stays
        // inside the name, the blank line is skipped without a warning, and M-102 with an empty
        // name yields the single warning.
        File.WriteAllText(csv, "SHEET NUMBER,Sheet Name,Notes\nM-101,\"Level 1, Ducts\",x\n\nM-102,,y\nM-103,Level 3\n");
        var xlsx = Path.Combine(_folder, "sheets.xlsx");
        // The workbook holds the same rows starting at B2, with the columns swapped and an
        // underscore in Sheet_Number. So the parser has to find the header row wherever it sits
        // and accept that header spelling.
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Sheets");
            sheet.Cell(2, 2).Value = "Sheet Name";
            sheet.Cell(2, 3).Value = "Sheet_Number";
            sheet.Cell(3, 2).Value = "Level 1, Ducts";
            sheet.Cell(3, 3).Value = "M-101";
            sheet.Cell(4, 3).Value = "M-102";
            sheet.Cell(5, 2).Value = "Level 3";
            sheet.Cell(5, 3).Value = "M-103";
            workbook.SaveAs(xlsx);
        }

        foreach (var file in new[] { csv, xlsx })
        {
            var result = CreateSheetsFileParser.Parse(file);

            Assert.False(result.HasFatalError, result.FatalError?.Reason);
            Assert.Equal([("M-101", "Level 1, Ducts"), ("M-103", "Level 3")], result.Rows.Select(row => (row.SheetNumber, row.SheetName)));
            var warning = Assert.Single(result.Warnings);
            Assert.Equal("Missing Sheet Name: row skipped.", warning.Reason);
        }
    }

    [Fact]
    public void A_file_without_a_sheet_number_column_is_refused()
    {
        var csv = Path.Combine(_folder, "no-number.csv");
        // "Sheet No." is not accepted as the Sheet Number header, so the whole file is refused and
        // no rows are read.
        File.WriteAllText(csv, "Sheet No.,Sheet Name\nM-101,Level 1\n");

        var result = CreateSheetsFileParser.Parse(csv);

        Assert.True(result.HasFatalError);
        Assert.StartsWith("Missing required column 'Sheet Number'", result.FatalError!.Reason);
        Assert.Empty(result.Rows);
        // The Create Sheets window's view model gives the parse message as the reason Create is blocked.
        var viewModel = new CreateSheetsViewModel([new TitleBlockOption { Id = new(1), FamilyName = "A1", TypeName = "Standard" }]);
        viewModel.DefaultTitleBlock = viewModel.AllTitleBlocks[0];
        // Sets the path and runs the non-public ParseSelectedFile through reflection, so the parse
        // is driven without any window interaction.
        typeof(CreateSheetsViewModel).GetProperty(nameof(viewModel.SelectedFilePath))!.SetValue(viewModel, csv);
        typeof(CreateSheetsViewModel).GetMethod("ParseSelectedFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null);
        Assert.False(viewModel.CanCreate);
        Assert.Equal(result.FatalError.Reason, viewModel.CreateBlockedReason);
    }

    [Fact]
    public void Cut_ducts_offers_the_length_kept_from_the_last_session()
    {
        // The dialog keeps its last length in the user's Galvoto folder (ApplicationData, which
        // Mono takes from XDG_CONFIG_HOME).
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        // 1250 is written to the state file under the redirected folder. The view model must show
        // it both as text and as a number, and enable picking.
        var state = Path.Combine(_folder, "Galvoto", "AutoTag", "cut-ducts-dialog.json");
        Directory.CreateDirectory(Path.GetDirectoryName(state)!);
        File.WriteAllText(state, "{ \"LastCutLengthMm\": 1250 }");

        var viewModel = new CutDuctsViewModel("Level 1 - Mechanical");

        Assert.Equal("1250", viewModel.CutLengthText);
        Assert.Equal(1250, viewModel.CutLengthMm);
        Assert.True(viewModel.CanPickAndCut);
    }
}
