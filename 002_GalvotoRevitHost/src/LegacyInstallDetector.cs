/*
 * Looks for Galvoto.addin files and Galvoto folders under each Revit Addins year folder, 2021
 * through 2027, in roaming app data, ProgramData and Program Files. It also formats any hits into
 * a support message. Each root can be passed in to replace its special folder, and a null argument
 * falls back to the system location. Blank roots are skipped, and probe errors count as absent, so
 * the search returns a possibly empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galvoto.Revit.Host
{
    /// <summary>Detects machine-folder install leftovers that could cause a duplicate-load
    /// symptom, and builds the support warning shown when any are found.</summary>
    internal static class LegacyInstallDetector
    {
        internal const string SupportEmail = "support@vendor.example";

        private static readonly string[] RevitYears = { "2021", "2022", "2023", "2024", "2025", "2026", "2027" };

        public static IReadOnlyList<string> FindLeftoverPaths(
            string applicationDataDirectory = null,
            string commonApplicationDataDirectory = null,
            string programFilesDirectory = null)
        {
            var appData = applicationDataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var programData = commonApplicationDataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var programFiles = programFilesDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Results are ordered by root (app data, ProgramData, Program Files), then by year,
            // with the .addin file before the folder.
            var found = new List<string>();

            if (!string.IsNullOrWhiteSpace(appData))
                CollectAddinLeftovers(found, Path.Combine(appData, "Autodesk", "Revit", "Addins"));
            if (!string.IsNullOrWhiteSpace(programData))
                CollectAddinLeftovers(found, Path.Combine(programData, "Autodesk", "Revit", "Addins"));
            if (!string.IsNullOrWhiteSpace(programFiles))
                CollectAddinLeftovers(found, Path.Combine(programFiles, "Autodesk", "Revit", "Addins"));

            return found;
        }

        public static string BuildWarningMessage(IReadOnlyList<string> leftoverPaths)
        {
            if (leftoverPaths == null || leftoverPaths.Count == 0)
                throw new ArgumentException("At least one leftover path is required.", nameof(leftoverPaths));

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Leftover files from an older Galvoto install were found.");
            sb.AppendLine("These can prevent the plugin from working correctly (duplicate load).");
            sb.AppendLine();
            sb.AppendLine("Please email " + SupportEmail + " with a screenshot of this dialog");
            sb.AppendLine("so we can help clean it up.");
            sb.AppendLine();
            sb.AppendLine("Found:");
            // At most 12 paths are listed; for example, 15 paths print 12 lines and then "… and 3
            // more".
            foreach (var path in leftoverPaths.Take(12))
                sb.AppendLine("  • " + path);
            if (leftoverPaths.Count > 12)
                sb.AppendLine($"  … and {leftoverPaths.Count - 12} more");
            // TrimEnd removes the newline left by the final AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static void CollectAddinLeftovers(List<string> found, string addinsRoot)
        {
            foreach (var year in RevitYears)
            {
                var folder = Path.Combine(addinsRoot, year);
                // AddIfExists accepts either a file or a directory at each path, so each year can
                // contribute up to two entries per root.
                AddIfExists(found, Path.Combine(folder, "Galvoto.addin"));
                AddIfExists(found, Path.Combine(folder, "Galvoto"));
            }
        }

        private static void AddIfExists(List<string> found, string path)
        {
            try
            {
                // The empty catch treats a path that cannot be probed as absent, so one unreadable
                // location does not stop the scan.
                if (File.Exists(path) || Directory.Exists(path))
                    found.Add(path);
            }
            catch
            {
            }
        }
    }
}
