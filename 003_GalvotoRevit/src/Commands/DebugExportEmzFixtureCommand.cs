/*
 * Exports the active plan view and a user-chosen set of mapped HVAC elements as an EMZ scene
 * fixture: a pretty-printed JSON payload plus a binary file of view lines. Execute reloads
 * settings, opens a Revit context scope, checks the view and the tag mapping index, then asks
 * ResolveSelection for the elements and hands them to EmzSessionCapture. A Ready capture goes to
 * WriteFixture, and the command reports the site and tag counts. Any other outcome, a cancel or a
 * failed check ends as Cancelled, and unexpected exceptions are logged and end as Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Captures the current view and its mapped elements into a fixture file the EMZ viewer
    /// opens. Captured elements are the mapped elements in the selection: pre-selected mapped
    /// host elements, pre-selected loaded links, or a fresh pick of host elements.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugExportEmzFixtureCommand : IExternalCommand
    {
        private const string DialogTitle = "Galvoto EMZ Fixture";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var configService = services.GetRequiredService<IConfigService>();
                // Current is read only after Reload, so this run uses the settings as just
                // reloaded.
                configService.Reload();
                var settings = configService.Current;

                var scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();

                // Everything that reads the context accessor runs inside this scope, and the scope
                // is disposed on every return or throw.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var uiDocument = contextAccessor.GetRequiredContext().UiDocument
                        ?? throw new InvalidOperationException("EMZ fixture: no active document.");
                    var document = uiDocument.Document;
                    var view = uiDocument.ActiveView;
                    // An unsupported view ends the command before any prompt, so the user is never
                    // asked to pick elements in a view that cannot be captured.
                    if (!EmzSessionCapture.IsSupportedView(view))
                    {
                        TaskDialog.Show(DialogTitle, "This command only works in a floor plan or ceiling plan view.");
                        return Result.Cancelled;
                    }

                    var mappingIndex = settings.MappingIndex;
                    // The selection filter, the linked picker and the capture all depend on this
                    // index, so nothing can proceed without it.
                    if (mappingIndex is null)
                    {
                        TaskDialog.Show(DialogTitle, "The tag mapping file did not load. Open the Config Editor and fix it first.");
                        return Result.Cancelled;
                    }

                    var filter = MappedElementSelectionFilter.FromMappingIndex(mappingIndex);
                    var selection = ResolveSelection(uiDocument, view, mappingIndex, filter);
                    // Null means the user cancelled a pick or chose an unsupported link, and
                    // ResolveSelection has already shown any dialog, so the command exits without
                    // another one.
                    if (selection is null)
                    {
                        return Result.Cancelled;
                    }

                    if (selection.IsEmpty)
                    {
                        TaskDialog.Show(DialogTitle, "No mapped element was selected.");
                        return Result.Cancelled;
                    }

                    // The capture returns either Ready with a snapshot or Stopped with an optional
                    // pipeline outcome; any other type reaches the default branch.
                    var captured = EmzSessionCapture.Capture(services, settings, document, view, selection);
                    switch (captured)
                    {
                        case EmzCaptureOutcome.Ready readyCapture:
                            var snapshot = readyCapture.Snapshot;
                            var path = WriteFixture(snapshot.Payload, snapshot.ViewLines);
                            Trail.Checkpoint("Debug.ExportEmzFixture",
                                $"sites={snapshot.Payload.Sites.Count} path={path}");
                            TaskDialog.Show(
                                DialogTitle,
                                $"Saved an EMZ scene with {snapshot.Payload.Sites.Count} sites " +
                                $"({snapshot.EmzCandidates.Count} EMZ tags, {snapshot.StandardCandidates.Count} Standard tags).\n\n{path}");
                            return Result.Succeeded;

                        case EmzCaptureOutcome.Stopped stopped:
                            var pipelineOutcome = stopped.Outcome;
                            // Three Stopped cases: a user message is shown as is; a Succeeded
                            // result with no message means the pipeline ran but produced no tags;
                            // anything else, including a null outcome, cancels silently.
                            if (pipelineOutcome?.UserMessage is { } userMessage)
                            {
                                TaskDialog.Show(DialogTitle, userMessage);
                                return Result.Cancelled;
                            }

                            if (pipelineOutcome?.CommandResult == Result.Succeeded)
                            {
                                TaskDialog.Show(DialogTitle, "Nothing to export: no tag rule produced a tag for the selection.");
                                return Result.Cancelled;
                            }

                            return Result.Cancelled;

                        default:
                            // This throw is caught by the general handler below, so an unknown
                            // outcome is logged and reported as Failed.
                            throw new InvalidOperationException("Unknown EMZ capture outcome.");
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit cancellations raised outside ResolveSelection's own handlers, such as
                // during capture, end quietly.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                Logger.Error($"Debug Export EMZ Fixture: {exception}");
                // Setting message hands the error text back to Revit as well as showing it in the
                // dialog.
                message = $"Debug Export EMZ Fixture failed: {exception.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>Pre-selected elements when the user already picked mapped elements; otherwise
        /// loaded-link instances pre-selected in Revit, or the normal host element pick. Returns
        /// null when the user cancels the pick or a selected link is not supported.</summary>
        private static ElementSelection? ResolveSelection(
            UIDocument uiDocument,
            View view,
            IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex,
            ISelectionFilter filter)
        {
            var preselectedIds = uiDocument.Selection.GetElementIds();
            // Only pre-selected elements that still resolve and pass the mapping filter are kept.
            var preselected = preselectedIds
                .Where(id =>
                {
                    var candidate = uiDocument.Document.GetElement(id);
                    return candidate is not null && filter.AllowElement(candidate);
                })
                .ToList();
            // Unmapped pre-selected elements are dropped without notice; for example, with two
            // mapped ducts and one wall pre-selected, only the two ducts are captured.
            if (preselected.Count > 0)
            {
                return ElementSelection.FromHostIds(preselected);
            }

            // Links are only considered when no mapped host element was pre-selected.
            var links = preselectedIds
                .Select(id => uiDocument.Document.GetElement(id))
                .OfType<RevitLinkInstance>()
                .ToList();
            // Every pre-selected id must be a link instance, so a selection of two links and one
            // wall falls through to the fresh host pick instead. An empty pre-selection also falls
            // through, because links.Count is zero.
            if (links.Count > 0 && links.Count == preselectedIds.Count)
            {
                var linkedPicker = new LinkedDuctPicker(view, links, mappingIndex);
                // If any selected link is unsupported, the whole request is refused rather than
                // using only the supported ones.
                if (linkedPicker.SupportedLinkCount != links.Count)
                {
                    TaskDialog.Show(DialogTitle,
                        "Select loaded links shown By Host View, By Linked View, or Custom in a floor or ceiling plan.");
                    return null;
                }

                try
                {
                    return ElementSelection.FromLinkedPicks(linkedPicker.Pick(uiDocument.Selection));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return null;
                }
            }

            try
            {
                // The filter limits which elements the user can click during the pick; pressing
                // Escape throws, and that is turned into null below.
                var references = uiDocument.Selection.PickObjects(
                    ObjectType.Element, filter, "Select the HVAC elements to capture for EMZ");
                return ElementSelection.FromHostIds(references.Select(reference => reference.ElementId).ToList());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>Writes the payload as JSON beside a <c>.lines.bin</c> with the
        /// view geometry.</summary>
        private static string WriteFixture(EmzScenePayload payload, byte[] viewLines)
        {
            // Creating the folder does nothing if it already exists, so this is run on every
            // export.
            var folder = Path.Combine(TrailPaths.AppDataDirectory, "emz-fixtures");
            Directory.CreateDirectory(folder);
            // The name is the cleaned view name plus local time to the second, so two exports of
            // the same view within one second get the same path.
            var fileName = $"{SafeFileName(payload.ViewName)}-{DateTime.Now:yyyyMMdd-HHmmss}.json";
            var path = Path.Combine(folder, fileName);
            File.WriteAllText(path, EmzJson.Serialize(payload, true));
            // ChangeExtension replaces the trailing ".json", so "Plan-x.json" becomes
            // "Plan-x.lines.bin" in the same folder.
            File.WriteAllBytes(Path.ChangeExtension(path, ".lines.bin"), viewLines);
            // The JSON path is returned for the log line and the dialog.
            return path;
        }

        private static string SafeFileName(string name)
        {
            var invalidCharacters = new HashSet<char>(Path.GetInvalidFileNameChars());
            // Invalid and control characters become '_' before trimming, so only leading and
            // trailing whitespace is removed by Trim.
            var cleaned = new string(name.Select(
                    c => invalidCharacters.Contains(c) || char.IsControl(c) ? '_' : c)
                .ToArray()).Trim();
            // A name made only of spaces trims to empty and falls back to "view", which keeps the
            // file name from starting with the timestamp's dash.
            return cleaned.Length == 0 ? "view" : cleaned;
        }
    }
}
