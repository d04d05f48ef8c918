/*
 * Turns an embedded zip resource into a path lookup for the playground's static files, and defines
 * the records that carry a captured tagging session or the reason capture stopped. Load copies
 * each allowed archive entry into memory with status 200. If the resource is missing, the archive
 * is invalid or it has no index.html, the lookup returns a 503 notice page for index.html only. A
 * capture yields either Ready, holding an EmzSessionSnapshot, or Stopped, holding the pipeline
 * context and outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Revit.Pipeline;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Galvoto.Revit.Emz
{
    internal static class EmzEmbeddedAssets
    {
        private const string ResourceName = "Galvoto.Revit.Resources.emz-playground.zip";

        internal static Func<string, EmzStaticAsset?> Load()
        {
            // The stream is disposed when this method returns, which works because the overload
            // reads every entry into byte arrays before the lookup is handed back.
            using var resource = typeof(EmzEmbeddedAssets).Assembly.GetManifestResourceStream(ResourceName);
            return Load(resource);
        }

        internal static Func<string, EmzStaticAsset?> Load(Stream? resource)
        {
            if (resource is not null)
            {
                try
                {
                    // leaveOpen keeps the caller's stream open, so disposing it stays with whoever
                    // passed it in.
                    using var archive = new ZipArchive(resource, ZipArchiveMode.Read, leaveOpen: true);
                    var files = new Dictionary<string, EmzStaticAsset>(StringComparer.Ordinal);
                    foreach (var entry in archive.Entries)
                    {
                        // Only index.html and entries under assets/ or fonts/ are served, so for
                        // example readme.txt or src/app.js in the archive are skipped.
                        if (entry.FullName != "index.html"
                            && !entry.FullName.StartsWith("assets/", StringComparison.Ordinal)
                            && !entry.FullName.StartsWith("fonts/", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // An empty Name marks a directory entry such as assets/, which has no
                        // content to serve.
                        if (entry.Name.Length == 0)
                        {
                            continue;
                        }

                        using var stream = entry.Open();
                        using var buffer = new MemoryStream();
                        stream.CopyTo(buffer);
                        // A duplicate FullName makes Add throw ArgumentException, which the
                        // InvalidDataException handler below does not catch.
                        files.Add(entry.FullName, new EmzStaticAsset(buffer.ToArray(), 200));
                    }

                    // An archive without index.html falls through to the fallback page, the same
                    // as a missing resource.
                    if (files.ContainsKey("index.html"))
                    {
                        return path => files.TryGetValue(path, out var asset) ? asset : null;
                    }
                }
                catch (InvalidDataException exception)
                {
                    Logger.Error("EMZ embedded playground archive is invalid: " + exception.Message);
                }
            }

            var fallback = new EmzStaticAsset(System.Text.Encoding.UTF8.GetBytes(
                "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>EMZ Playground unavailable</title>"
                + "<h1>EMZ Playground unavailable</h1><p>This Galvoto build does not include the playground files. "
                + "Cancel the session in Revit and install a build with the playground package.</p></html>"), 503);
            // Any other path, such as assets/app.js, yields null.
            return path => path == "index.html" ? fallback : null;
        }
    }

    /// <summary>
    /// Holds all the view, candidate and placement data captured for one session, so later steps
    /// read one object rather than querying Revit again.
    /// </summary>
    internal sealed record EmzSessionSnapshot
    {
        public required AtomicTaggingPipelineContext Context { get; init; }

        public required EmzScenePayload Payload { get; init; }

        public required IReadOnlyDictionary<string, EmzSiteBinding> SiteBindings { get; init; }

        public required int ViewScale { get; init; }

        public required EmzViewDrawing Drawing { get; init; }

        public required byte[] ViewLines { get; init; }

        public required EmzDrawingFrame Frame { get; init; }

        public required OverflowVisualFrame VisualFrame { get; init; }

        public required PlacementCropBoundary CropBoundary { get; init; }

        public required IReadOnlyList<PreExistingTagObstacle> PreExistingTags { get; init; }

        public required IReadOnlyList<PhysicalTagCandidate> StandardCandidates { get; init; }

        public required IReadOnlyList<PhysicalTagCandidate> EmzCandidates { get; init; }

        public required TagSizeMap TagSizes { get; init; }

        public required PlacementOutput StandardPlacement { get; init; }

        public required IReadOnlyList<TagMeasurementSkippedCandidate> MeasurementSkipped { get; init; }

        public required IReadOnlyList<PhysicalTagCandidate> UnmeasuredCandidates { get; init; }

        public required IReadOnlyList<PhysicalTagCandidate> UnsupportedHostCandidates { get; init; }
    }

    internal abstract record EmzCaptureOutcome
    {
        /// <summary>
        /// The private constructor limits subclasses to the nested Ready and Stopped records, so
        /// callers can match on exactly these two cases.
        /// </summary>
        private EmzCaptureOutcome()
        {
        }

        public sealed record Ready(EmzSessionSnapshot Snapshot) : EmzCaptureOutcome;

        public sealed record Stopped(
            AtomicTaggingPipelineContext Context,
            TaggingPipelineOutcome Outcome) : EmzCaptureOutcome;
    }
}
