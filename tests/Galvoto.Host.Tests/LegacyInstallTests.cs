/*
 * Checks that the legacy-install detector, given separate app data, program data and program files
 * roots, reports a leftover .addin manifest and a leftover add-in folder found under Revit year
 * folders, in that order, while skipping a year it does not cover and another add-in's manifest in
 * the same folder.
 */
using System.IO;
using Galvoto.Revit.Host;
using Xunit;

namespace Galvoto.Host.Tests;

public class LegacyInstallTests
{
    [Fact]
    public void Finds_addin_files_and_folders_left_in_revit_year_addin_folders()
    {
        var appData = TestPack.NewDirectory();
        var programData = TestPack.NewDirectory();
        var programFiles = TestPack.NewDirectory();
        var addin = Path.Combine(appData, "Autodesk", "Revit", "Addins", "2024", "Galvoto.addin");
        var folder = Path.Combine(programData, "Autodesk", "Revit", "Addins", "2022", "Galvoto");
        Directory.CreateDirectory(Path.GetDirectoryName(addin)!);
        File.WriteAllText(addin, "<RevitAddIns/>");
        Directory.CreateDirectory(folder);
        // A year the detector does not cover and an unrelated add-in stay out.
        Directory.CreateDirectory(Path.Combine(programFiles, "Autodesk", "Revit", "Addins", "2019", "Galvoto"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(addin)!, "Other.addin"), "<RevitAddIns/>");

        var found = LegacyInstallDetector.FindLeftoverPaths(appData, programData, programFiles);

        Assert.Equal(new[] { addin, folder }, found);
    }
}
