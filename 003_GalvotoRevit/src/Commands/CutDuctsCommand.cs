using Galvoto.Compute.Logging;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI; // RevitDialogHelper / RevitWindowChrome
using Galvoto.Revit.UI.CutDucts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Cut Ducts — Revit-only command that asks the user for a cut length,
    /// prompts for one or more ducts in the active view, and breaks each
    /// selected duct into pieces of that length along its own centerline
    /// direction. Standard ducts are split with
    /// <see cref="MechanicalUtils.BreakCurve"/> and rejoined with a union
    /// fitting; fabrication straights are split with
    /// <see cref="FabricationPart.SplitStraight"/> and coupled again.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Flow (see inline comments for the per-step details):
    /// </para>
    /// <list type="number">
    ///   <item><description>
    ///     Gates first: <see cref="AuthenticationGate"/> and
    ///     <see cref="LicenseGate"/>; a denial returns <see cref="Result.Cancelled"/>.
    ///   </description></item>
    ///   <item><description>
    ///     Open a small modal WPF window with one numeric field: cut length.
    ///     Cancel here ends the command without changes.
    ///   </description></item>
    ///   <item><description>
    ///     Pick ducts via <see cref="CuttableDuctPicker.PickDucts"/>, filtering to
    ///     <c>OST_DuctCurves</c> and <c>OST_FabricationDuctwork</c>; ducts
    ///     perpendicular to the view fail and non-cuttable ducts are skipped
    ///     according to <see cref="CutDuctPlanBuilder.Build"/>.
    ///   </description></item>
    ///   <item><description>
    ///     Apply the plans via <see cref="CutDuctOrchestrator.Cut"/>: one
    ///     transaction for the whole batch, one sub-transaction per duct, so
    ///     a failure on one duct does not roll back the others.
    ///   </description></item>
    ///   <item><description>
    ///     A summary dialog only appears when at least one duct failed.
    ///   </description></item>
    /// </list>
    /// </remarks>
    [Transaction(TransactionMode.Manual)]
    public sealed class CutDuctsCommand : IExternalCommand
    {
        /// <summary>
        /// Executes the Cut Ducts workflow.
        /// </summary>
        /// <param name="commandData">Revit command context for the active document.</param>
        /// <param name="message">Command message returned by Revit.</param>
        /// <param name="elements">Model elements to highlight if the command fails.</param>
        /// <returns>Succeeded on completion or when the dialog or selection is cancelled; Cancelled when a gate denies or Revit cancels; Failed for unexpected exceptions.</returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument
                    ?? throw new InvalidOperationException($"{nameof(CutDuctsCommand)}.{nameof(Execute)}: no active UIDocument.");
                var doc = uiDoc.Document
                    ?? throw new InvalidOperationException($"{nameof(CutDuctsCommand)}.{nameof(Execute)}: no active document.");
                var activeView = uiDoc.ActiveView
                    ?? throw new InvalidOperationException($"{nameof(CutDuctsCommand)}.{nameof(Execute)}: no active view.");

                // The command trail begins before the gates, so their outcomes are recorded under
                // this command.
                TrailCommandContext.BeginCommand("CutDucts", commandData.Application);
                var services = GalvotoApplication.EnsureServices();

                var authGate = services.GetRequiredService<AuthenticationGate>();
                if (!authGate.EnsureAuthenticated(commandData.Application))
                {
                    Trail.Checkpoint("CutDucts.Auth", "cancel");
                    return Result.Cancelled;
                }

                var gate = services.GetRequiredService<LicenseGate>();
                if (!gate.EnsureLicensed("CutDucts.Startup", forceProbe: true))
                {
                    Trail.Fail("CutDucts.License", "blocked");
                    return Result.Cancelled;
                }
                Trail.Checkpoint("CutDucts.Gates", "ok");

                var telemetry = services.GetRequiredService<RevitTelemetryReporter>();

                // Step 1 — prompt for the cut length before asking the user to pick
                // ducts so the same dialog experience stands regardless of how many
                // ducts the user eventually selects.
                var viewModel = new CutDuctsViewModel(activeView.Name);
                var dialogResult = ShowWindow(viewModel, RevitWindowHandle.GetHandle(commandData.Application));

                // A false or null dialog result counts as a cancel. The command ends as Succeeded
                // with no model change.
                if (dialogResult != true)
                {
                    Trail.Checkpoint("CutDucts.Dialog", "cancel");
                    return Result.Succeeded;
                }

                // Input that fails validation also ends quietly as Succeeded, even after the
                // dialog is confirmed.
                if (!viewModel.CanPickAndCut)
                {
                    Trail.Checkpoint("CutDucts.Dialog", "validation-blocked");
                    return Result.Succeeded;
                }

                // CutLengthMm is in millimetres; CutDuctOrchestrator.Cut() converts it
                // once to Revit's internal feet.
                var cutLengthMm = viewModel.CutLengthMm;
                Trail.Checkpoint("CutDucts.Dialog", $"cutLengthMm={cutLengthMm}");

                // Step 2 — selection runs with the modal already dismissed.
                var selectedIds = CuttableDuctPicker.PickDucts(uiDoc);
                // Both Escape and an empty pick arrive here as an empty list and end as Succeeded.
                if (selectedIds.Count == 0)
                {
                    Trail.Checkpoint("CutDucts.Select", "cancel");
                    return Result.Succeeded;
                }
                Trail.Checkpoint("CutDucts.Select", $"selected={selectedIds.Count}");

                // Step 3 — cut every cuttable duct and gather a per-duct result. The
                // cut axis is resolved against the active view's directions.
                var outcome = CutDuctOrchestrator.Cut(doc, uiDoc, selectedIds, cutLengthMm);
                Trail.Checkpoint(
                    "CutDucts.Cut",
                    $"cut={outcome.CutDuctIds.Count} skipped={outcome.SkippedDuctIds.Count} failures={outcome.Failures.Count}");

                // Record usage telemetry. Telemetry must never block the user flow.
                try
                {
                    // The selected count includes ducts that later failed or were skipped.
                    CutDuctUsageTelemetry.RecordRun(
                        telemetry,
                        commandData.Application,
                        doc,
                        activeView,
                        selectedIds.Count,
                        outcome.CutDuctIds.Count,
                        outcome.SkippedDuctIds.Count,
                        outcome.Failures.Count);
                }
                catch (Exception telemetryEx)
                {
                    // The exception is discarded on purpose so the cut results already committed
                    // are still reported.
                    _ = telemetryEx; // best-effort: never surface telemetry errors to the user
                }

                // Step 4 — silent on full success. Show a TaskDialog when at least
                // one duct failed.
                if (outcome.Failures.Count > 0)
                {
                    var failureCount = outcome.Failures.Count;
                    var header = failureCount == 1
                        ? "1 duct could not be processed."
                        : $"{failureCount} ducts could not be processed.";

                    // Ordinal grouping is case-sensitive, so names differing only in case get
                    // separate lines. Example: two "Rectangular" and one "Round" failure give "  •
                    // Rectangular: 2" then "  • Round: 1".
                    var failureLines = outcome.Failures
                        .GroupBy(f => f.FamilyName, StringComparer.Ordinal)
                        .OrderBy(g => g.Key, StringComparer.Ordinal)
                        .Select(g => $"  • {g.Key}: {g.Count()}");

                    // The remediation block is appended once when any failure matches, however
                    // many ducts were affected.
                    var hasMissingUnion = outcome.Failures.Any(IsMissingUnionFailure);
                    var remediationLines = hasMissingUnion
                        ? new[]
                        {
                            string.Empty,
                            "Why it failed:",
                            "  • A required union fitting is not loaded in this Revit project.",
                            "What to do:",
                            "  • Load the matching union fitting family for the affected duct type.",
                            "  • Run Cut Ducts again after loading the union.",
                        }
                        : Array.Empty<string>();

                    var combined = string.Join(
                        "\n",
                        new[] { header }
                            .Concat(failureLines)
                            .Concat(remediationLines));
                    TaskDialog.Show("Galvoto - Cut Ducts", combined);
                }

                Trail.Checkpoint("CutDucts.Done");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Trail.Checkpoint("CutDucts.Cancel");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The error is recorded before the failure dialog is shown.
                CommandErrorTelemetry.TryRecord(commandData, ex, "CutDucts.Command");
                return ExternalCommandResults.FailedWithDialog(
                    "Galvoto - Cut Ducts",
                    $"CutDuctsCommand failed: {ExceptionLocation.Summarize(ex)}");
            }
        }

        /// <summary>
        /// Kept apart so a runtime without WPF fails on this call, inside the caller's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool? ShowWindow(CutDuctsViewModel viewModel, IntPtr owner)
        {
            System.Windows.Window window = new CutDuctsWindow(viewModel);
            // The window is owned by Revit's main window and shown modally, so Revit stays
            // blocked until it closes.
            RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.BlockingDialog);
            return window.ShowDialog();
        }

        /// <summary>
        /// This is a case-insensitive substring match against the message thrown by
        /// CutDuctCutter.CutOnce when the union insert fails. The two texts must stay in step.
        /// </summary>
        private static bool IsMissingUnionFailure(CutDuctFailure failure)
            => failure.Reason.Contains("Union fitting is not loaded", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Internal per-duct failure record surfaced on <see cref="CutDuctResult.Failures"/>.
        /// </summary>
        internal sealed record CutDuctFailure
        {
            /// <summary>Duct element id (long form of the Revit element id).</summary>
            public required long DuctId { get; init; }

            /// <summary>Family or fabrication service name used to group failures in the summary dialog.</summary>
            public required string FamilyName { get; init; }

            /// <summary>Human-readable failure reason pulled from the underlying exception.</summary>
            public required string Reason { get; init; }
        }

        /// <summary>Internal result container for <see cref="CutDuctOrchestrator.Cut"/>.</summary>
        internal sealed record CutDuctResult
        {
            /// <summary>Ids of the selected ducts that received at least one cut.</summary>
            public required IReadOnlyList<long> CutDuctIds { get; init; }

            /// <summary>Duct ids that were skipped because their cut plan was not cuttable.</summary>
            public required IReadOnlyList<long> SkippedDuctIds { get; init; }

            /// <summary>Per-duct failures (could not be split or fit, exception text included).</summary>
            public required IReadOnlyList<CutDuctFailure> Failures { get; init; }

            /// <summary>Total successful cuts applied across all ducts.</summary>
            public required int TotalCutsApplied { get; init; }
        }

        /// <summary>
        /// Selection filter that only lets duct curves and fabrication ductwork
        /// through the user's manual pick. Tolerates null elements / categories
        /// and rejects every reference.
        /// </summary>
        internal sealed class CuttableDuctSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element? elem)
            {
                if (elem is null)
                {
                    return false;
                }

                var category = elem.Category;
                if (category is null)
                {
                    return false;
                }

                // Every element in these two categories passes, including fabrication parts that
                // are not straights. ProcessOneDuct reports those as failures.
                var categoryId = category.Id.GetIdValue();
                return categoryId == (long)BuiltInCategory.OST_DuctCurves
                    || categoryId == (long)BuiltInCategory.OST_FabricationDuctwork;
            }

            public bool AllowReference(Reference? reference, XYZ? position) => false;
        }

        /// <summary>
        /// Splits one duct at a point and rejoins the two halves: standard ducts
        /// via <see cref="MechanicalUtils.BreakCurve"/> plus a union fitting,
        /// fabrication straights via <see cref="FabricationPart.SplitStraight"/>
        /// plus <see cref="FabricationPart.ConnectAndCouple"/>.
        /// </summary>
        internal static class CutDuctCutter
        {
            // Maximum distance between a fabrication connector and the cut point to count as a match.
            private const double FabricationConnectorMatchToleranceFeet = 0.01;

            /// <summary>
            /// Cuts the duct once at <paramref name="cutPoint"/> and returns the id of the
            /// newly created piece; the original id keeps the other piece.
            /// </summary>
            public static ElementId CutOnce(Document doc, ElementId ductId, XYZ cutPoint, DuctSourceKind sourceKind)
            {
                if (doc is null)
                {
                    throw new ArgumentNullException(nameof(doc));
                }

                if (ductId is null)
                {
                    throw new ArgumentNullException(nameof(ductId));
                }

                if (cutPoint is null)
                {
                    throw new ArgumentNullException(nameof(cutPoint));
                }

                if (sourceKind == DuctSourceKind.Fabrication)
                {
                    if (!RevitApiObjectGuard.TryGetValidElement<FabricationPart>(doc, ductId, out var part))
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: element {ductId.GetIdValue()} is not a FabricationPart.");
                    }

                    // This check up front gives a specific failure message before SplitStraight is
                    // attempted.
                    if (!part.CanSplitStraight(cutPoint))
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: fabrication part {ductId.GetIdValue()} cannot be split at {cutPoint}.");
                    }

                    var newPartId = part.SplitStraight(cutPoint);
                    if (newPartId == ElementId.InvalidElementId)
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: SplitStraight returned an invalid element id for fabrication part {ductId.GetIdValue()} at {cutPoint}.");
                    }

                    // Regenerate before re-reading the parts so their connectors reflect the
                    // split.
                    doc.Regenerate();

                    // Both parts are fetched again after the split rather than reusing the handle
                    // taken before it.
                    if (!RevitApiObjectGuard.TryGetValidElement<FabricationPart>(doc, ductId, out var originalPart))
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: original element {ductId.GetIdValue()} is no longer a FabricationPart after SplitStraight.");
                    }

                    if (!RevitApiObjectGuard.TryGetValidElement<FabricationPart>(doc, newPartId, out var newPart))
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: new element {newPartId.GetIdValue()} is not a FabricationPart after SplitStraight.");
                    }

                    // After a split, both pieces have a connector at the cut point, and those two
                    // are coupled. FabricationConnectorMatchToleranceFeet is 0.01 ft, about 3 mm.
                    var originalConnector = FindFabricationConnectorNearPoint(originalPart, cutPoint);
                    var newConnector = FindFabricationConnectorNearPoint(newPart, cutPoint);
                    if (!FabricationPart.ConnectAndCouple(doc, originalConnector, newConnector))
                    {
                        throw new InvalidOperationException(
                            $"CutDuctCutter.CutOnce: FabricationPart.ConnectAndCouple returned false for fabrication part {ductId.GetIdValue()} at {cutPoint}.");
                    }

                    doc.Regenerate();
                    return newPartId;
                }

                // The original id keeps one piece and the returned id holds the other. The caller
                // decides which piece continues by comparing distances to the axis end.
                var newDuctId = MechanicalUtils.BreakCurve(doc, ductId, cutPoint);
                if (newDuctId == ElementId.InvalidElementId)
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.CutOnce: BreakCurve returned an invalid element id for duct {ductId.GetIdValue()} at {cutPoint}."
                        + " The cut point may not lie on the duct's LocationCurve within Revit's tolerance.");
                }

                // Regenerate so the connectors at the new cut exist before they are looked up.
                doc.Regenerate();

                if (!RevitApiObjectGuard.TryGetValidElement<Duct>(doc, ductId, out var originalDuct))
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.CutOnce: original element {ductId.GetIdValue()} is no longer a Duct after BreakCurve.");
                }

                if (!RevitApiObjectGuard.TryGetValidElement<Duct>(doc, newDuctId, out var newDuct))
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.CutOnce: new element {newDuctId.GetIdValue()} is not a Duct.");
                }

                // Unlike the fabrication lookup, this takes the nearest connector with no distance
                // limit. It throws only when the duct has no connectors at all.
                var firstConnector = FindConnectorNearPoint(originalDuct, cutPoint);
                var secondConnector = FindConnectorNearPoint(newDuct, cutPoint);
                try
                {
                    doc.Create.NewUnionFitting(firstConnector, secondConnector);
                }
                catch (Exception)
                {
                    // Any exception from NewUnionFitting is reported with this text.
                    // IsMissingUnionFailure matches on it, so changing the wording removes the
                    // remediation lines from the summary dialog.
                    throw new InvalidOperationException("Union fitting is not loaded. Failed to insert union.");
                }

                // After this regenerate, location curves reflect the length the union consumed.
                // The calibration measurements rely on that.
                doc.Regenerate();
                return newDuctId;
            }

            private static Connector FindConnectorNearPoint(MEPCurve duct, XYZ point)
            {
                Connector? nearest = null;
                var nearestDistance = double.MaxValue;
                // The strict comparison keeps the first connector found when two are equally near.
                foreach (Connector connector in duct.ConnectorManager.Connectors)
                {
                    var distance = connector.Origin.DistanceTo(point);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = connector;
                    }
                }

                if (nearest is null)
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.FindConnectorNearPoint: duct {duct.Id} has no connectors.");
                }

                return nearest;
            }

            private static Connector FindFabricationConnectorNearPoint(FabricationPart part, XYZ point)
            {
                Connector? nearest = null;
                var nearestDistance = double.MaxValue;
                foreach (Connector connector in part.ConnectorManager.Connectors)
                {
                    if (TryGetConnectorOrigin(connector, out var origin))
                    {
                        var distance = origin.DistanceTo(point);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = connector;
                        }
                    }
                }

                if (nearest is null)
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.FindFabricationConnectorNearPoint: fabrication part {part.Id} has no physical connectors near the cut point.");
                }

                // A nearest connector farther than the tolerance is rejected, so coupling never
                // joins connectors that are not at the cut.
                if (nearestDistance > FabricationConnectorMatchToleranceFeet)
                {
                    throw new InvalidOperationException(
                        $"CutDuctCutter.FindFabricationConnectorNearPoint: no fabrication connector on part {part.Id} matched the cut point within tolerance.");
                }

                return nearest;
            }

            // Some connectors have no physical origin; Revit throws for those.
            private static bool TryGetConnectorOrigin(Connector connector, out XYZ? origin)
            {
                // Only Revit's own InvalidOperationException is caught here, not
                // System.InvalidOperationException.
                try
                {
                    origin = connector.Origin;
                    return origin is not null;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    origin = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Picks one or more ducts in the active view using a filtered manual
        /// selection. Escape yields an empty list so the command ends quietly.
        /// </summary>
        internal static class CuttableDuctPicker
        {
            /// <summary>
            /// Picks duct curves from the active view and returns their element IDs in pick order.
            /// Escape returns an empty list so orchestration treats it as a normal cancel.
            /// </summary>
            /// <param name="uiDoc">Active UI document used by the selection UI.</param>
            /// <returns>Selected cuttable duct ids, or an empty list when the user cancels.</returns>
            public static IReadOnlyList<ElementId> PickDucts(UIDocument uiDoc)
            {
                if (uiDoc is null)
                {
                    throw new ArgumentNullException(nameof(uiDoc));
                }

                var filter = new CuttableDuctSelectionFilter();

                IList<Reference> references;
                try
                {
                    references = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        filter,
                        "Select ducts to cut. Press Finish when done, or Escape to cancel.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Escape raises OperationCanceledException inside PickObjects. Swallowing it
                    // here keeps Execute's cancel catch from returning Cancelled for a normal pick
                    // cancel.
                    return Array.Empty<ElementId>();
                }

                // A null or empty list can still come back while the UI closes,
                // so treat both as a cancel instead of failing the command.
                if (references is null || references.Count == 0)
                {
                    return Array.Empty<ElementId>();
                }

                var list = new List<ElementId>(references.Count);
                foreach (var reference in references)
                {
                    // The filter already permits only ductwork, so the element id is
                    // usable directly here.
                    list.Add(reference.ElementId);
                }

                return list;
            }
        }

        /// <summary>
        /// Executes cut plans for the selected ducts: one transaction for the
        /// batch, one sub-transaction per duct, a rolled-back trial cut to
        /// calibrate fitting losses, then the repeated cuts.
        /// </summary>
        internal static class CutDuctOrchestrator
        {
            /// <summary>
            /// Active-view facing cut entry point. The orchestrator opens a single
            /// transaction spanning the user's pick batch: each
            /// <paramref name="ductIds"/> entry is processed inside a
            /// <see cref="SubTransaction"/> so a single failure rolls back that
            /// duct without aborting ducts cut before it. The active view's
            /// <see cref="View.RightDirection"/> and <see cref="View.UpDirection"/>
            /// drive the cut direction.
            /// </summary>
            /// <param name="doc">Revit document owning every selected duct.</param>
            /// <param name="uiDoc">Active UI document used for selection and view context.</param>
            /// <param name="ductIds">Ordered non-null list of selected duct <see cref="ElementId"/>s.</param>
            /// <param name="cutLengthMm">Per-cut spacing in millimetres (must be positive and finite). Converted to feet before any geometry call.</param>
            /// <returns>Outcome record with per-duct successes, skips, and failures.</returns>
            public static CutDuctResult Cut(
                Document doc,
                UIDocument uiDoc,
                IReadOnlyList<ElementId> ductIds,
                double cutLengthMm)
            {
                if (doc is null)
                {
                    throw new ArgumentNullException(nameof(doc));
                }

                if (uiDoc is null)
                {
                    throw new ArgumentNullException(nameof(uiDoc));
                }

                if (ductIds is null)
                {
                    throw new ArgumentNullException(nameof(ductIds));
                }

                // NaN is tested explicitly because NaN <= 0 is false and would otherwise pass the
                // range check.
                if (double.IsNaN(cutLengthMm) || double.IsInfinity(cutLengthMm) || cutLengthMm <= 0d)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(cutLengthMm),
                        cutLengthMm,
                        "Cut length must be a positive finite value (in millimetres).");
                }

                // Convert the user's mm input to Revit's native foot unit at the
                // API boundary; every downstream geometry call works in feet.
                var cutLengthFeet = UnitUtils.ConvertToInternalUnits(cutLengthMm, UnitTypeId.Millimeters);

                var activeView = uiDoc.ActiveView
                    ?? throw new InvalidOperationException(
                        $"{nameof(CutDuctOrchestrator)}.{nameof(Cut)}: no active view; cannot resolve screen-left for the cut axis.");
                var viewRight = activeView.RightDirection;
                var viewUp = activeView.UpDirection;

                var cutDuctIds = new List<long>();
                var skippedDuctIds = new List<long>();
                var failures = new List<CutDuctFailure>();

                int totalCuts = 0;

                using var tx = new Transaction(doc, "Galvoto - Cut Ducts");
                var failureHandlingPreprocessor = new CaptureFailureMessagesPreprocessor();
                var failureHandlingOptions = tx.GetFailureHandlingOptions();
                // The preprocessor must be attached before Start for it to see failures raised
                // during this transaction.
                failureHandlingOptions.SetFailuresPreprocessor(failureHandlingPreprocessor);
                tx.SetFailureHandlingOptions(failureHandlingOptions);
                tx.Start();

                foreach (var id in ductIds)
                {
                    using var st = new SubTransaction(doc);
                    st.Start();
                    try
                    {
                        // A skipped duct still commits its sub-transaction; nothing was changed on
                        // it.
                        if (ProcessOneDuct(doc, id, cutLengthFeet, viewRight, viewUp, skippedDuctIds, ref totalCuts))
                        {
                            cutDuctIds.Add(id.GetIdValue());
                        }

                        st.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes only this duct's cuts and fittings. Ducts committed
                        // earlier in the batch stay cut.
                        st.RollBack();
                        failures.Add(new CutDuctFailure()
                        {
                            DuctId = id.GetIdValue(),
                            FamilyName = ResolveFamilyName(doc, id),
                            Reason = ex.Message,
                        });
                    }
                }

                // A commit that Revit refuses throws here. The exception reaches Execute's general
                // catch and ends the command as Failed, with the captured failure messages in the
                // text.
                var committed = tx.Commit();
                if (committed != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        $"Transaction '{"Galvoto - Cut Ducts"}' was not committed by Revit. " +
                        $"Status={committed}. FailureMessages=[{string.Join("; ", failureHandlingPreprocessor.FailureMessages)}]");
                }

                return new CutDuctResult()
                {
                    CutDuctIds = cutDuctIds,
                    SkippedDuctIds = skippedDuctIds,
                    Failures = failures,
                    TotalCutsApplied = totalCuts,
                };
            }

            // Returns true when at least one cut was applied to the duct; false when
            // it was skipped (its id is added to skippedDuctIds) or no cut fit.
            // Throws on any unexpected failure (caller catches and rolls back).
            private static bool ProcessOneDuct(
                Document doc,
                ElementId id,
                double cutLengthFeet,
                XYZ viewRight,
                XYZ viewUp,
                List<long> skippedDuctIds,
                ref int totalCuts)
            {
                if (!RevitApiObjectGuard.TryGetValidElement(doc, id, out var element))
                {
                    throw new InvalidOperationException(
                        $"Element {id.GetIdValue()} was not found in the active document.");
                }

                DuctSourceKind sourceKind;
                LocationCurve locCurve;
                // Both standard ducts and fabrication straights expose their
                // centerline as a LocationCurve, so measurement and cut planning
                // share one path; only the cutter differs per kind.
                if (element is Duct basicDuct)
                {
                    sourceKind = DuctSourceKind.Standard;
                    locCurve = basicDuct.Location as LocationCurve
                        ?? throw new InvalidOperationException(
                            $"Duct {id.GetIdValue()} has no LocationCurve.");
                }
                else if (element is FabricationPart fabricationPart)
                {
                    if (!fabricationPart.IsAStraight())
                    {
                        throw new InvalidOperationException(
                            $"Fabrication part {id.GetIdValue()} is not a straight; only fabrication straights can be cut.");
                    }

                    sourceKind = DuctSourceKind.Fabrication;
                    locCurve = fabricationPart.Location as LocationCurve
                        ?? throw new InvalidOperationException(
                            $"Fabrication part {id.GetIdValue()} has no LocationCurve.");
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Element {id.GetIdValue()} is not a standard duct or fabrication straight.");
                }

                var curve = locCurve.Curve
                    ?? throw new InvalidOperationException(
                        $"Duct {id.GetIdValue()} has a null LocationCurve.Curve.");
                var ep0 = curve.GetEndPoint(0);
                var ep1 = curve.GetEndPoint(1);
                var ductLengthFeet = curve.Length;

                // The planner works in single-precision vectors, still in feet.
                var startPointFf = new System.Numerics.Vector3((float)ep0.X, (float)ep0.Y, (float)ep0.Z);
                var endPointFf = new System.Numerics.Vector3((float)ep1.X, (float)ep1.Y, (float)ep1.Z);
                var viewRightFf = new System.Numerics.Vector3((float)viewRight.X, (float)viewRight.Y, (float)viewRight.Z);
                var viewUpFf = new System.Numerics.Vector3((float)viewUp.X, (float)viewUp.Y, (float)viewUp.Z);

                var plan = CutDuctPlanBuilder.Build(
                    id.GetIdValue(),
                    sourceKind,
                    startPointFf,
                    endPointFf,
                    (float)ductLengthFeet,
                    (float)cutLengthFeet,
                    viewRightFf,
                    viewUpFf);

                // A duct perpendicular to the view has no usable cut direction.
                if (plan.DirectionResolution == CutDuctDirectionResolution.Unresolved)
                {
                    throw new InvalidOperationException(
                        $"Duct {id.GetIdValue()} is perpendicular to the active view; cannot resolve a cut direction.");
                }

                // Non-cuttable plan: record the skip and leave the duct untouched.
                if (!plan.IsCuttable)
                {
                    skippedDuctIds.Add(id.GetIdValue());
                    return false;
                }

                CutGeometryCalibration geometryCalibration = sourceKind switch
                {
                    DuctSourceKind.Standard => CalibrateBasicDuctCut(doc, id, plan.StartsAtOriginalStart ? ep1 : ep0, cutLengthFeet),
                    DuctSourceKind.Fabrication => CalibrateFabricationDuctCut(doc, id, plan.StartsAtOriginalStart ? ep1 : ep0, cutLengthFeet),
                    _ => CutGeometryCalibration.Zero,
                };

                var axisEndXyz = plan.StartsAtOriginalStart ? ep1 : ep0;
                int perDuctCutCount;
                // totalCuts is shared across every duct in the batch, so this duct's own cuts are
                // measured against a snapshot taken before the loop.
                perDuctCutCount = totalCuts;
                var currentOriginalId = id;
                // The plan's distance count only caps the number of iterations. Each actual cut
                // point is recomputed from the live remaining curve, and the length check below
                // can end the loop sooner.
                for (int pieceIndex = 0; pieceIndex < plan.CutDistances.Count; pieceIndex++)
                {
                    // The remaining piece is re-read on every pass, because each cut and its
                    // fitting move that piece's endpoints.
                    var currentCurve = GetRemainingCurveOrientedTowardEnd(doc, currentOriginalId, axisEndXyz);
                    // The cut sits past the requested length by the upstream fitting loss, and the
                    // piece left behind must still hold the downstream loss plus Revit's
                    // short-curve tolerance. For example, with a 2 ft spacing and losses of 0.1 ft
                    // on each side, the cut goes 2.1 ft from Start, and the loop stops once the
                    // remaining curve is shorter than 2.2 ft plus the tolerance.
                    var cutDistanceFromCurveStart = cutLengthFeet + geometryCalibration.UpstreamLossFeet;
                    var minimumUsablePieceLength = geometryCalibration.DownstreamLossFeet
                        + doc.Application.ShortCurveTolerance;
                    if (currentCurve.LengthFeet < cutDistanceFromCurveStart + minimumUsablePieceLength)
                    {
                        break;
                    }

                    var unitDirection = currentCurve.UnitDirection;
                    var cutPointFeet = currentCurve.Start.Add(unitDirection.Multiply(cutDistanceFromCurveStart));

                    var newDuctId = CutDuctCutter.CutOnce(doc, currentOriginalId, cutPointFeet, sourceKind);
                    // The next iteration continues on whichever piece lies toward the
                    // axis end, so the cuts keep moving forward along the duct.
                    var remainingReferencePiece = PickRemainingPieceTowardEnd(
                        doc,
                        currentOriginalId,
                        newDuctId,
                        axisEndXyz);
                    // Only the piece toward the axis end is carried forward. Cut-off pieces behind
                    // it are never touched again.
                    currentOriginalId = remainingReferencePiece;
                    totalCuts++;
                }

                // This is true only when this duct received at least one cut. If the very first
                // length check breaks the loop, the duct is neither cut nor counted as skipped.
                return totalCuts > perDuctCutCount;
            }

            // Returns the curve of the remaining piece, oriented so that Start is the
            // end away from axisEndXyz and End is the end toward it. This keeps the
            // cut-distance formula valid in both original-start-first and
            // original-end-first plans.
            private static OrientedCurve GetRemainingCurveOrientedTowardEnd(
                Document doc,
                ElementId ductId,
                XYZ axisEndXyz)
            {
                var curve = GetLocationCurve(doc, ductId);
                var curveEnd0 = curve.GetEndPoint(0);
                var curveEnd1 = curve.GetEndPoint(1);

                // Start is always the endpoint farther from the axis end. On a tie, end1 becomes
                // Start.
                if (curveEnd0.DistanceTo(axisEndXyz) <= curveEnd1.DistanceTo(axisEndXyz))
                {
                    return new OrientedCurve(curveEnd1, curveEnd0, curve.Length);
                }

                return new OrientedCurve(curveEnd0, curveEnd1, curve.Length);
            }

            // After a cut the original id and the new id hold one piece each. The
            // remaining piece is the one with an endpoint closer to the requested
            // moving-axis end; ties keep the first id.
            private static ElementId PickRemainingPieceTowardEnd(
                Document doc,
                ElementId firstOld,
                ElementId secondNew,
                XYZ axisEndXyz)
            {
                var firstMin = DistanceFromCurveEndpointToPoint(doc, firstOld, axisEndXyz);
                var secondMin = DistanceFromCurveEndpointToPoint(doc, secondNew, axisEndXyz);
                // On equal distances the original id is kept as the remaining piece.
                return firstMin <= secondMin ? firstOld : secondNew;
            }

            private static double DistanceFromCurveEndpointToPoint(Document doc, ElementId ductId, XYZ point)
            {
                var curve = GetLocationCurve(doc, ductId);
                var ep0 = curve.GetEndPoint(0);
                var ep1 = curve.GetEndPoint(1);
                // A piece is judged by whichever of its two endpoints lies nearer the point.
                return Math.Min(ep0.DistanceTo(point), ep1.DistanceTo(point));
            }

            private static Curve GetLocationCurve(Document doc, ElementId ductId)
            {
                if (!RevitApiObjectGuard.TryGetValidElement(doc, ductId, out var element))
                {
                    throw new InvalidOperationException(
                        $"Element {ductId.GetIdValue()} was not found after splitting.");
                }

                var locCurve = element.Location as LocationCurve
                    ?? throw new InvalidOperationException(
                        $"Element {ductId.GetIdValue()} has no LocationCurve after splitting.");
                return locCurve.Curve
                    ?? throw new InvalidOperationException(
                        $"Element {ductId.GetIdValue()} has a null LocationCurve.Curve after splitting.");
            }

            // Reads the "Length" dimension of a FabricationPart via
            // FabricationPart.GetDimensionValue, i.e. the physical material length
            // rather than the connector-to-connector curve length.
            private static double? TryReadFabricationLengthFeet(Document doc, ElementId id)
            {
                // A missing part or missing 'Length' dimension is a soft failure
                // (return null), not an exception.
                try
                {
                    if (!RevitApiObjectGuard.TryGetValidElement<FabricationPart>(doc, id, out var part))
                    {
                        return null;
                    }

                    IList<FabricationDimensionDefinition>? dimensions = part.GetDimensions();
                    if (dimensions is null)
                    {
                        return null;
                    }

                    foreach (var d in dimensions)
                    {
                        if (string.Equals(d.Name, "Length", StringComparison.OrdinalIgnoreCase))
                        {
                            return part.GetDimensionValue(d);
                        }
                    }
                }
                catch (Exception)
                {
                    // Soft failure; caller falls back.
                }

                return null;
            }

            // Trial-cut the standard duct once and measure how much length the fitting
            // takes on each side of the requested spacing. The sub-transaction is
            // intentionally rolled back; only derived loss values leave.
            private static CutGeometryCalibration CalibrateBasicDuctCut(
                Document doc,
                ElementId ductId,
                XYZ axisEndXyz,
                double requestedCutLengthFeet)
            {
                // This sub-transaction nests inside the per-duct sub-transaction opened by Cut.
                // The rollback in finally discards the trial cut even when CutOnce throws. In that
                // case the exception still reaches Cut, and the whole duct is recorded as a
                // failure.
                using var sub = new SubTransaction(doc);
                sub.Start();
                try
                {
                    // The probe uses the raw requested length with no losses applied, because the
                    // losses are exactly what this trial measures.
                    var preCurve = GetRemainingCurveOrientedTowardEnd(doc, ductId, axisEndXyz);
                    var probePoint = preCurve.Start.Add(preCurve.UnitDirection.Multiply(requestedCutLengthFeet));

                    var newId = CutDuctCutter.CutOnce(doc, ductId, probePoint, DuctSourceKind.Standard);

                    var upstreamFinalLengthFeet = GetLocationCurve(doc, ductId).Length;
                    var downstreamFinalLengthFeet = GetLocationCurve(doc, newId).Length;
                    var remainingReferencePiece = PickRemainingPieceTowardEnd(doc, ductId, newId, axisEndXyz);
                    var remainingFinalLengthFeet = remainingReferencePiece == ductId
                        ? upstreamFinalLengthFeet
                        : downstreamFinalLengthFeet;
                    var cutSideFinalLengthFeet = remainingReferencePiece == ductId
                        ? downstreamFinalLengthFeet
                        : upstreamFinalLengthFeet;

                    // The cut-off piece is short of requestedCutLengthFeet by the
                    // length the fitting consumed on that side.
                    var upstreamLossFeet = Math.Max(
                        0,
                        requestedCutLengthFeet - cutSideFinalLengthFeet);

                    // Whatever the remaining piece lost beyond the requested length
                    // was consumed by the fitting on the remaining side.
                    var downstreamLossFeet = Math.Max(
                        0,
                        preCurve.LengthFeet - requestedCutLengthFeet - remainingFinalLengthFeet);

                    return new CutGeometryCalibration(upstreamLossFeet, downstreamLossFeet);
                }
                finally
                {
                    sub.RollBack();
                }
            }

            // FabricationPart counterpart. The trial cut is identical; the losses are
            // measured against the parts' physical "Length" dimensions.
            private static CutGeometryCalibration CalibrateFabricationDuctCut(
                Document doc,
                ElementId ductId,
                XYZ axisEndXyz,
                double requestedCutLengthFeet)
            {
                using var sub = new SubTransaction(doc);
                sub.Start();
                try
                {
                    var preCurve = GetRemainingCurveOrientedTowardEnd(doc, ductId, axisEndXyz);
                    var probePoint = preCurve.Start.Add(preCurve.UnitDirection.Multiply(requestedCutLengthFeet));

                    var newId = CutDuctCutter.CutOnce(doc, ductId, probePoint, DuctSourceKind.Fabrication);

                    var upstreamFinalLengthFeet = GetLocationCurve(doc, ductId).Length;
                    var downstreamFinalLengthFeet = GetLocationCurve(doc, newId).Length;
                    var remainingReferencePiece = PickRemainingPieceTowardEnd(doc, ductId, newId, axisEndXyz);
                    // This is the cut-off piece, the one not toward the axis end. Its material
                    // length is what gets compared with the requested spacing.
                    var finalUpstreamId = remainingReferencePiece == ductId ? newId : ductId;
                    var finalRemainingIsUpstream = remainingReferencePiece == ductId;
                    var remainingFinalLengthFeet = finalRemainingIsUpstream
                        ? upstreamFinalLengthFeet
                        : downstreamFinalLengthFeet;

                    var fitMaterialFeet = TryReadFabricationLengthFeet(doc, finalUpstreamId);
                    var remainingMaterialFeet = TryReadFabricationLengthFeet(doc, remainingReferencePiece);
                    // When either length is null, both losses become zero, and the cut loop then
                    // uses the plain spacing.
                    if (fitMaterialFeet is null || remainingMaterialFeet is null)
                    {
                        // Without both material lengths there is nothing to calibrate
                        // against; fall back to zero loss.
                        return CutGeometryCalibration.Zero;
                    }

                    // Here the losses compare against material lengths rather than curve lengths.
                    // Example: a 5 ft request with a cut-off piece of 4.9 ft material gives 0.1 ft
                    // upstream. A remaining curve of 20 ft holding 19.95 ft of material gives 0.05
                    // ft downstream.
                    var upstreamLossFeet = Math.Max(0d, requestedCutLengthFeet - fitMaterialFeet.Value);
                    var downstreamLossFeet = Math.Max(0d, remainingFinalLengthFeet - remainingMaterialFeet.Value);

                    return new CutGeometryCalibration(upstreamLossFeet, downstreamLossFeet);
                }
                finally
                {
                    sub.RollBack();
                }
            }

            // Labels a failed duct for the summary dialog: the duct type's family
            // name, the fabrication service name, or the element's type name.
            private static string ResolveFamilyName(
                Document doc,
                ElementId id)
            {
                try
                {
                    if (!RevitApiObjectGuard.TryGetValidElement(doc, id, out var element))
                    {
                        return "<unknown>";
                    }

                    // Order matters: ducts use their type's family name, and fabrication parts use
                    // the service name when it is not blank, otherwise a fixed label.
                    return element switch
                    {
                        Duct basicDuct => basicDuct.DuctType?.FamilyName ?? "<unknown>",
                        FabricationPart fabricationPart when !string.IsNullOrWhiteSpace(fabricationPart.ServiceName) => fabricationPart.ServiceName,
                        FabricationPart => "Fabrication Part",
                        _ => element.GetType().Name,
                    };
                }
                catch
                {
                    return "<unknown>";
                }
            }

            private readonly record struct OrientedCurve(XYZ Start, XYZ End, double LengthFeet)
            {
                /// <summary>
                /// The direction runs from the end away from the axis end toward the axis end,
                /// matching how the cut point is advanced from Start.
                /// </summary>
                public XYZ UnitDirection => End.Subtract(Start).Normalize();
            }

            private readonly record struct CutGeometryCalibration(
                double UpstreamLossFeet,
                double DownstreamLossFeet)
            {
                /// <summary>
                /// Zero loss means cuts fall at exactly the requested spacing.
                /// </summary>
                public static CutGeometryCalibration Zero => new(0, 0);
            }

            // Captures Revit failure messages raised during the transaction so a
            // failed commit can report them.
            private sealed class CaptureFailureMessagesPreprocessor : IFailuresPreprocessor
            {
                public List<string> FailureMessages { get; } = new List<string>();

                public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
                {
                    foreach (var message in failuresAccessor.GetFailureMessages())
                    {
                        // Each entry reads like "[Warning] text", using the severity enum name.
                        FailureMessages.Add($"[{message.GetSeverity()}] {message.GetDescriptionText()}");
                    }

                    // Continue leaves every failure in place for Revit's normal handling; this
                    // preprocessor only records the messages.
                    return FailureProcessingResult.Continue;
                }
            }
        }
    }
}
