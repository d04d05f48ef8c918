/*
 * Runs a tagging command (Place, Retag or EMZ) from a Revit external command. It checks its
 * arguments, optionally times the whole run, and opens a Revit context scope. It then runs
 * preflight configuration checks and resolves which elements to act on: elements passed in,
 * preselected host elements, preselected link instances, or an interactive pick. Finally it opens
 * a progress window and hands off to the EMZ session runner or the standard pipeline runner.
 * Exceptions become Cancelled or a failure report, and live progress is reset on every exit;
 * AutoTagPipelineProfile supplies the fixed strings and flags that steer each step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.Progress;
using AutoTagStartDialog = Galvoto.Revit.UI.AutoTagStartDialog;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Shared entry point used by the ribbon and other surfaces; the surface value only changes how
    /// reports are shown, while the profile decides names, prompts and the runner used.
    /// </summary>
    internal static class AutoTagCommandLauncher
    {
        /// <summary>
        /// Null commandData or profile throws immediately, outside the try, so these argument
        /// errors are not turned into a failure report.
        /// </summary>
        public static Result Execute(
            ExternalCommandData commandData,
            AutoTagPipelineProfile profile,
            AutoTagRunSurface surface = AutoTagRunSurface.Ribbon,
            ElementSelection preselectedElements = null)
        {
            if (commandData == null)
            {
                throw new ArgumentNullException(nameof(commandData));
            }

            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // Cancellation comes in two kinds. Revit's own OperationCanceledException (for example
            // Esc during a pick that was not caught during selection) returns Cancelled quietly.
            // System.OperationCanceledException, raised from the progress window, also records a
            // trail checkpoint. Every other exception becomes a user-facing failure report.
            try
            {
                return ExecuteWithOptionalTiming(commandData, profile, surface, preselectedElements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                AutoTagLiveProgress.MarkReviewShown();
                return Result.Cancelled;
            }
            catch (System.OperationCanceledException)
            {
                AutoTagLiveProgress.MarkReviewShown();
                Trail.Checkpoint(profile.TrailCommandName + ".Cancelled", "progress-window");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Telemetry is recorded before the report so the error is captured even if showing
                // the report fails; the message uses only the summarized exception location, not
                // the full stack.
                CommandErrorTelemetry.TryRecord(commandData, ex, profile.TrailCommandName + ".Command");
                AutoTagLiveProgress.MarkReviewShown();
                return AutoTagRunReport.Fail(
                    surface,
                    profile,
                    $"{profile.DisplayName} failed: {ExceptionLocation.Summarize(ex)}. The command stopped before finishing. Try again or use Found a bug? if it keeps failing.");
            }
            finally
            {
                // Runs after success as well as failure, turning off the live progress that
                // ExecutePipeline enabled before handing off to a runner.
                AutoTagLiveProgress.Reset(false);
            }
        }

        /// <summary>
        /// When performance diagnostics are off, the pipeline runs with no extra timing. Otherwise
        /// the total elapsed time is measured, and the finally block logs phase timings even when
        /// the pipeline throws. A run that stopped before any phase was recorded writes nothing.
        /// </summary>
        private static Result ExecuteWithOptionalTiming(
            ExternalCommandData commandData,
            AutoTagPipelineProfile profile,
            AutoTagRunSurface surface,
            ElementSelection preselectedElements)
        {
            if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
            {
                return ExecutePipeline(commandData, profile, surface, preselectedElements);
            }

            Stopwatch total = Stopwatch.StartNew();
            try
            {
                return ExecutePipeline(commandData, profile, surface, preselectedElements);
            }
            finally
            {
                total.Stop();
                PipelineRunTiming timing = PipelineStopwatch.Build();
                if (timing.Phases.Count > 0)
                {
                    AutoTagPerformanceDiagnosticsLogger.WritePipelineTiming(timing, total.Elapsed);
                }
            }
        }

        private static Result ExecutePipeline(
            ExternalCommandData commandData,
            AutoTagPipelineProfile profile,
            AutoTagRunSurface surface,
            ElementSelection preselectedElements)
        {
            // The trail command context is started first so that every later checkpoint and
            // failure in this run is attributed to this command.
            TrailCommandContext.BeginCommand(profile.TrailCommandName, commandData.Application);
            AutoTagPerformanceDiagnosticsLogger.Write("COMMAND_START name=" + profile.TrailCommandName);
            Stopwatch commandStopwatch = Stopwatch.StartNew();

            // GetRequiredService throws if a service is not registered; that exception reaches
            // Execute's general catch and produces a failure report.
            IServiceProvider services = GalvotoApplication.EnsureServices();
            RevitTelemetryReporter telemetryReporter = services.GetRequiredService<RevitTelemetryReporter>();
            LicenseGate licenseGate = services.GetRequiredService<LicenseGate>();
            IRevitContextScopeFactory contextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
            IRevitContextAccessor accessor = services.GetRequiredService<IRevitContextAccessor>();

            // The scope makes the command's UI application visible through the accessor for the
            // rest of the run and ends when this block exits, including on early returns.
            using (contextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
            {
                RevitCommandContext context = accessor.GetRequiredContext();
                View activeView = context.UiDocument?.ActiveView;
                if (activeView == null)
                {
                    Trail.Fail(profile.TrailCommandName + ".Environment", "no active view");
                    return AutoTagRunReport.Fail(surface, profile,
                        $"{profile.DisplayName}: no active view found. Open {SupportedViewsText(profile)} before running {profile.DisplayName}.");
                }

                // The current Revit selection is read before preflight, but only when the caller
                // did not supply elements; with supplied elements this stays null and the
                // selection is ignored.
                List<ElementId> preselectedRetagIds = preselectedElements != null
                    ? null
                    : context.UiDocument?.Selection.GetElementIds().ToList();

                AutoTagPreflightRunner preflightRunner = new AutoTagPreflightRunner(services, profile);
                // Preflight runs with a no-op progress callback, since no progress window exists
                // yet at this point.
                AutoTagStartDialog.AutoTagPreflightOutcome preflight = preflightRunner.Run((_, _) => { });

                if (preflight.Disposition == AutoTagStartDialog.AutoTagPreflightDisposition.RedirectToConfiguration)
                {
                    Trail.Checkpoint(profile.TrailCommandName + ".Preflight", "redirect-config");
                    ConfigEditorWindowLauncher.Show(commandData.Application);
                    return Result.Cancelled;
                }

                // Any disposition other than a confirmed matching config, or a confirmed one with
                // no config, cancels without a message; the disposition is logged so the reason
                // can be seen in the trail.
                if (preflight.Disposition != AutoTagStartDialog.AutoTagPreflightDisposition.ConfirmedMatchingGalvotoConfig ||
                    preflight.Config == null)
                {
                    Trail.Checkpoint(profile.TrailCommandName + ".Preflight", "disposition=" + preflight.Disposition);
                    return Result.Cancelled;
                }

                Trail.Checkpoint(profile.TrailCommandName + ".Preflight", "ok");

                RuntimeGalvotoSettings loaded = preflight.Config;
                // The context and active view are read again after preflight, so a view that was
                // closed or changed during the checks is caught before selection begins.
                context = accessor.GetRequiredContext();
                activeView = context.UiDocument?.ActiveView;
                if (activeView == null)
                {
                    Trail.Fail(profile.TrailCommandName + ".Environment", "no active view after preflight");
                    return AutoTagRunReport.Fail(surface, profile, profile.DisplayName +
                        ": no active view found after startup checks completed. Re-open " +
                        SupportedViewsText(profile) + " and try again.");
                }

                ElementSelection selection;
                bool linkedRun = false;
                // Assigned only after selection succeeds, from the final selection, whichever path
                // produced it.
                int linkedCount;
                string selectionSource;

                try
                {
                    // These throws are not caught by the selection catch below, which handles only
                    // Revit cancellation; they reach Execute and become a failure report.
                    UIDocument uiDocument = context.UiDocument ?? throw new System.InvalidOperationException("No active UI document.");
                    IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping> mappedElementIndex =
                        loaded.MappingIndex ?? throw new System.InvalidOperationException(
                            profile.DisplayName + ": mapping index is missing after preflight.");
                    // The filter restricts both preselection and interactive picking to elements
                    // that have a mapping in the loaded configuration.
                    MappedElementSelectionFilter filter = MappedElementSelectionFilter.FromMappingIndex(mappedElementIndex);

                    // Supplied elements are used as given, without passing through the mapping
                    // filter.
                    if (preselectedElements != null)
                    {
                        selection = preselectedElements;
                        linkedRun = preselectedElements.HasLinkedElements;
                        selectionSource = "provided";
                    }
                    else
                    {
                        List<ElementId> preselectedPlaceIds = null;
                        // For Retag this list stays null, so a host preselection is never reused
                        // and Retag goes to the linked or interactive path. For Place, with five
                        // selected ids of which three are mapped, the selection becomes those
                        // three.
                        if (!ReferenceEquals(profile, AutoTagPipelineProfile.Retag))
                        {
                            preselectedPlaceIds = preselectedRetagIds?
                                .Where(id =>
                                {
                                    Element element = uiDocument.Document.GetElement(id);
                                    return element != null && filter.AllowElement(element);
                                })
                                .ToList();
                        }

                        // A null or empty filtered list falls through to the linked or interactive
                        // paths.
                        if (preselectedPlaceIds is { Count: > 0 })
                        {
                            selection = ElementSelection.FromHostIds(preselectedPlaceIds);
                            selectionSource = "preselected";
                        }
                        else
                        {
                            // The linked path is taken only when every preselected id resolves to
                            // a link instance. Two links plus one duct gives two against three, so
                            // the user picks interactively. Ids that resolve to null are dropped
                            // by OfType and also make the counts differ.
                            List<RevitLinkInstance> preselectedLinkedElements = preselectedRetagIds != null && preselectedRetagIds.Count > 0
                                ? preselectedRetagIds
                                    .Select(id => uiDocument.Document.GetElement(id))
                                    .OfType<RevitLinkInstance>()
                                    .ToList()
                                : null;
                            // The null-forgiving operator holds because a non-empty link list can
                            // only come from a non-null preselectedRetagIds.
                            if (preselectedLinkedElements is { Count: > 0 } && preselectedLinkedElements.Count == preselectedRetagIds!.Count)
                            {
                                LinkedDuctPicker linkedPicker = new LinkedDuctPicker(activeView, preselectedLinkedElements, mappedElementIndex);
                                // If any selected link is not supported in the active view, the
                                // whole command stops with guidance instead of tagging only the
                                // supported links.
                                if (linkedPicker.SupportedLinkCount != preselectedLinkedElements.Count)
                                {
                                    Trail.Checkpoint(profile.TrailCommandName + ".Select", "unsupported-linked-plan");
                                    AutoTagRunReport.Inform(surface, profile,
                                        "Select loaded links shown By Host View, By Linked View, or Custom in a floor or ceiling plan, then run " +
                                        profile.DisplayName + " again.");
                                    return Result.Cancelled;
                                }

                                // The linked picker prompts the user inside the selected links; a
                                // cancel there is handled by the catch below, like a cancel of the
                                // host pick.
                                IReadOnlyList<LinkedElementPick> linkedPicks = linkedPicker.Pick(uiDocument.Selection);
                                selection = ElementSelection.FromLinkedPicks(linkedPicks);
                                linkedRun = true;
                                selectionSource = "native-linked";
                            }
                            else
                            {
                                // The filter keeps unmapped elements from being picked; pressing
                                // Esc raises Revit's OperationCanceledException.
                                IList<Reference> picks = uiDocument.Selection.PickObjects(
                                    ObjectType.Element,
                                    filter,
                                    profile.SelectionPrompt);

                                List<ElementId> hostIds = picks.Select(reference => reference.ElementId).ToList();
                                selection = ElementSelection.FromHostIds(hostIds);
                                selectionSource = "interactive";
                            }
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Only cancellation during selection is handled here, logged as "cancel"; any
                    // later Revit cancellation reaches Execute.
                    Trail.Checkpoint(profile.TrailCommandName + ".Select", "cancel");
                    return Result.Cancelled;
                }

                // The count comes from the selection's own element keys, so a supplied selection
                // mixing host and linked elements is counted correctly even when linkedRun came
                // from HasLinkedElements.
                linkedCount = selection.Elements.Count(k => k.IsLinked);
                Trail.Checkpoint(
                    profile.TrailCommandName + ".Select",
                    "selected=" + selection.Count + " linked=" + linkedCount + " source=" + selectionSource);
                AutoTagPerformanceDiagnosticsLogger.Write(
                    string.Concat(
                        "SELECT selected=",
                        selection.Count,
                        " linked=",
                        linkedCount));
                // The join over every selected key is passed to the logger as a delegate instead
                // of being built here.
                AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
                    "SELECTED_IDS ids=" +
                    string.Join(",", selection.Elements.Select(k => k.ToStorageString())));
                if (linkedCount > 0)
                {
                    AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
                        $"LINKED_TARGETS count={linkedCount} keys={string.Join(",", selection.Elements.Where(k => k.IsLinked).Select(k => k.ToStorageString()))}");
                }

                // An empty selection counts as success, not cancellation. The message depends on
                // linkedRun: host runs ask the user to select and finish, and linked runs point to
                // the type mappings.
                if (selection.Count == 0)
                {
                    Trail.Checkpoint(profile.TrailCommandName + ".Done", "no-selection");
                    AutoTagRunReport.Inform(surface, profile, !linkedRun
                        ? profile.DisplayName + ": no elements were selected.\n\nSelect host-model MEP elements and click Finish."
                        : "No linked elements were selected. Check your type mappings under Element Setup.");
                    return Result.Succeeded;
                }

                // A missing document throws and is reported by Execute as a failure.
                Document document = context.Document
                                    ?? throw new System.InvalidOperationException(
                                        profile.TrailCommandName +
                                        ": no active document. Ensure a Revit document is open before running " +
                                        profile.DisplayName + ".");
                // Live progress is enabled just before the window opens; Execute's finally turns
                // it off again whatever the runner returns.
                AutoTagLiveProgress.Reset(enabled: true);
                // TryOpen may return null, which is why disposal uses the null-conditional call.
                AutoTagProgressWindowSession progressWindowSession = AutoTagProgressWindowSession.TryOpen(profile.ProgressWindow);
                try
                {
                    AutoTagLiveProgress.MarkRunStarted();

                    // The EMZ runner receives neither the license gate nor a separate pipeline
                    // stopwatch; the standard runner receives both.
                    if (profile.IsEmz)
                    {
                        return EmzSessionRunner.Run(commandData, profile, surface, services, telemetryReporter,
                            loaded, preflight.RevitWindowHandle, document, activeView,
                            selection, commandStopwatch);
                    }

                    return AutoTagPipelineRunner.Run(commandData, profile, services, telemetryReporter, licenseGate, loaded,
                        preflight.RevitWindowHandle, document, activeView,
                        selection, commandStopwatch, Stopwatch.StartNew(), surface);
                }
                finally
                {
                    progressWindowSession?.Dispose();
                }
            }
        }

        /// <summary>
        /// EMZ messages leave out section views, matching the plan-only wording used for linked
        /// selections.
        /// </summary>
        private static string SupportedViewsText(AutoTagPipelineProfile profile)
        {
            return profile.IsEmz
                ? "a floor plan or ceiling plan"
                : "a floor plan, ceiling plan, or supported section view";
        }

    }

    /// <summary>
    /// The constructor is private, so the only instances are the three static profiles; this is
    /// what lets the launcher compare profiles with ReferenceEquals.
    /// </summary>
    public sealed class AutoTagPipelineProfile
    {
        private AutoTagPipelineProfile(
            string trailCommandName,
            string displayName,
            string toastHeading,
            string transactionGroupName,
            string telemetryEventName,
            string selectionPrompt,
            bool removesExistingTagsOnConfiguredHosts,
            bool isEmz = false)
        {
            TrailCommandName = trailCommandName;
            DisplayName = displayName;
            ToastHeading = toastHeading;
            TransactionGroupName = transactionGroupName;
            TelemetryEventName = telemetryEventName;
            SelectionPrompt = selectionPrompt;
            RemovesExistingTagsOnConfiguredHosts = removesExistingTagsOnConfiguredHosts;
            IsEmz = isEmz;
        }

        public string TrailCommandName { get; }
        public string DisplayName { get; }
        public string ToastHeading { get; }
        public string TransactionGroupName { get; }
        public string TelemetryEventName { get; }
        public string SelectionPrompt { get; }
        public bool RemovesExistingTagsOnConfiguredHosts { get; }

        public bool IsEmz { get; }

        /// <summary>
        /// Both the progress window style and the required placement style come from IsEmz alone.
        /// </summary>
        internal ProgressWindowProfile ProgressWindow =>
            IsEmz ? ProgressWindowProfile.Emz : ProgressWindowProfile.AutoTag;

        internal PlacementStyle RequiredPlacementStyle =>
            IsEmz ? PlacementStyle.Emz : PlacementStyle.Standard;

        /// <summary>
        /// Piping presets and missing saved configurations always count as Standard; only other
        /// domains with a saved configuration are resolved through the placement style policy.
        /// </summary>
        internal static PlacementStyle EffectivePresetStyle(
            TagMappingPresetDomain domain,
            TagMappingConfiguration saved)
        {
            if (domain == TagMappingPresetDomain.Piping || saved == null)
            {
                return PlacementStyle.Standard;
            }

            return PlacementStylePolicy.Resolve(saved);
        }

        /// <summary>
        /// Returns null when the preset is accepted. EMZ with a piping preset is refused with the
        /// more specific reason before the style check would also reject it. For Place, a
        /// non-piping preset whose saved configuration resolves to a style other than Standard
        /// gives WrongStyle.
        /// </summary>
        internal PresetRefusal? RefusePreset(TagMappingPresetDomain domain, TagMappingConfiguration saved)
        {
            if (IsEmz && domain == TagMappingPresetDomain.Piping)
            {
                return PresetRefusal.PipingPresetForEmz;
            }

            if (EffectivePresetStyle(domain, saved) != RequiredPlacementStyle)
            {
                return PresetRefusal.WrongStyle;
            }

            return null;
        }

        /// <summary>
        /// Place leaves existing tags on configured hosts in place.
        /// </summary>
        public static AutoTagPipelineProfile Place { get; } = new AutoTagPipelineProfile(
            "AutoTag",
            "Auto Tag",
            "Galvoto Auto-Tag",
            "Galvoto: Auto Tag",
            "auto_tag_completed",
            "Select elements to tag, then click Finish on the ribbon.",
            removesExistingTagsOnConfiguredHosts: false);

        /// <summary>
        /// Retag is the only profile that removes existing tags on configured hosts.
        /// </summary>
        public static AutoTagPipelineProfile Retag { get; } = new AutoTagPipelineProfile(
            "Retag",
            "Retag",
            "Galvoto Retag",
            "Galvoto: Retag",
            "retag_completed",
            "Select elements to retag, then click Finish on the ribbon.",
            removesExistingTagsOnConfiguredHosts: true);

        /// <summary>
        /// The only profile with isEmz set, which selects the EMZ runner, progress window and
        /// placement style.
        /// </summary>
        public static AutoTagPipelineProfile Emz { get; } = new AutoTagPipelineProfile(
            "Emz",
            "EMZ",
            "Galvoto EMZ",
            "Galvoto: EMZ",
            "emz_completed",
            "Select HVAC elements to tag in EMZ.",
            removesExistingTagsOnConfiguredHosts: false,
            isEmz: true);

    }

    /// <summary>
    /// Groups a pipeline outcome with its review model and any exception raised while building the
    /// review.
    /// </summary>
    internal sealed record AtomicRunResult(
        TaggingPipelineOutcome Outcome,
        TaggingReviewModel Review,
        Exception ReviewFailure);
}
