/*
 * Connects two chosen conduits. After authentication and license gates, a Revit context scope is
 * opened. The command takes exactly two distinct conduits from the selection or a pick prompt,
 * validates the pair, detects the join case, measures elbow sizing and reads a preview scene. It
 * then shows a modal dialog and builds the plan the user accepts. Refusals go through Stop, which
 * records the reason and returns Cancelled. Unexpected exceptions are logged, sent to telemetry
 * and returned as Failed with their message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Conduit;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Auth;
using Galvoto.Revit.ConduitConnect;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.ConnectConduits;

namespace Galvoto.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ConnectConduitsCommand : IExternalCommand
    {
        const string Title = "Galvoto Connect Conduits";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            JoinDetection detection = null;
            try
            {
                // The trail starts before the gates, so auth and license outcomes are recorded
                // under this command.
                TrailCommandContext.BeginCommand("ConnectConduits", commandData.Application);
                IServiceProvider services = GalvotoApplication.EnsureServices();
                if (!services.GetRequiredService<AuthenticationGate>().EnsureAuthenticated(commandData.Application))
                {
                    Trail.Checkpoint("ConnectConduits.Auth", "cancel");
                    return Result.Cancelled;
                }
                if (!services.GetRequiredService<LicenseGate>().EnsureLicensed("ConnectConduits.Startup"))
                {
                    Trail.Fail("ConnectConduits.License", "blocked");
                    return Result.Cancelled;
                }
                Trail.Checkpoint("ConnectConduits.Gates", "ok");
                RevitTelemetryReporter reporter = services.GetRequiredService<RevitTelemetryReporter>();
                IRevitContextScopeFactory scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                IRevitContextAccessor contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
                // The scope stays open for the whole workflow, so the context read back through
                // the accessor belongs to this command's application.
                using (IDisposable contextScope = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    RevitCommandContext context = contextAccessor.GetRequiredContext();
                    Document document = context.Document
                        ?? throw new InvalidOperationException(Title + ": no active document.");
                    UIDocument uiDocument = context.UiDocument
                        ?? throw new InvalidOperationException(Title + ": no active UI document.");
                    List<Conduit> picked = SelectedConduits(document, uiDocument);
                    // Exactly two distinct conduits are needed. One conduit, or three, ends in a
                    // refusal rather than a guess.
                    if (picked.Count != 2) return Stop("Select two conduits.");

                    Stopwatch watch = Stopwatch.StartNew();
                    ConduitConnectWork.Pair pair;
                    string reason;
                    // A true result fills the pair with its end rays, coupling flag, diameter and
                    // type id, which are used later. A false result carries the text shown to the
                    // user.
                    if (!ConduitConnectWork.TryValidate(document, picked[0], picked[1], out pair, out reason))
                        return Stop(reason);
                    IReadOnlyList<ConduitEndRay> firstEnds = pair.FirstEnds;
                    IReadOnlyList<ConduitEndRay> secondEnds = pair.SecondEnds;
                    bool hasCoupling = pair.HasCoupling;
                    // A null detection is refused even when TryDetect reports success, because
                    // every later step reads its Case.
                    if (!JoinCaseDetector.TryDetect(firstEnds, secondEnds, out detection, out reason)
                        || detection == null)
                        return Stop(reason);
                    // Only the in-line case needs a coupling; other join cases go ahead without
                    // one.
                    if (detection.Case == JoinCase.InLine && !hasCoupling)
                        return Stop("These conduits are in line, but the conduit type has no coupling "
                            + "assigned to join them.");
                    // The three timings come from one stopwatch. Suppose checksMs is 40 and the
                    // probe ends at 65 ms; probeMs is then 25. gathered then reads the running
                    // total, say 90 ms, after the scene read.
                    long checksMs = watch.ElapsedMilliseconds;

                    ElbowSizing elbowSizing;
                    if (!ElbowSizingProbe.TryMeasure(document, picked[0], out elbowSizing, out reason))
                        return Stop(reason);
                    long probeMs = watch.ElapsedMilliseconds - checksMs;
                    string prepareDetail;
                    PreviewScene scene = JoinSceneReader.Read(document, picked[0], picked[1], detection, out prepareDetail);
                    long gathered = watch.ElapsedMilliseconds;

                    RememberedJoinOptions remembered = ConnectSettingsStore.Load();
                    // Two option sets are built. The first is seeded from remembered settings; the
                    // second comes from an empty remembered set, giving plain defaults beside
                    // them.
                    ConnectConduitsViewModel model = new ConnectConduitsViewModel(detection, scene, elbowSizing,
                        JoinOptions.DefaultsFor(detection, pair.DiameterMm, remembered),
                        JoinOptions.DefaultsFor(detection, pair.DiameterMm, new RememberedJoinOptions()));
                    bool? accepted = ShowWindow(model, RevitWindowHandle.GetHandle(commandData.Application));
                    // A false or null dialog result, or no chosen plan, counts as cancellation,
                    // and nothing is saved or built.
                    if (accepted != true || model.ChosenPlan == null)
                    {
                        Trail.Checkpoint("ConnectConduits.Panel", "cancel");
                        return Result.Cancelled;
                    }
                    JoinPlan plan = model.ChosenPlan;
                    Trail.Checkpoint("ConnectConduits.Panel", "connect case=" + detection.Case);
                    // Settings are saved before the build, so the user's choices persist even when
                    // the build does not succeed.
                    ConnectSettingsStore.Save(remembered, plan, pair.DiameterMm);

                    // The restart makes the watch measure only the build from here on.
                    watch.Restart();
                    ConduitConnectWork.ConnectOutcome outcome = ConduitConnectWork.Run(document, plan, pair.TypeId);
                    string report = outcome.Text + Environment.NewLine
                        + "Time: prepare " + gathered + " ms, build " + watch.ElapsedMilliseconds + " ms.";
                    // The last-run record adds the preparation breakdown, which the user-facing
                    // report leaves out.
                    ConduitConnectWork.WriteLastRun(report + Environment.NewLine
                        + "Prepare: checks " + checksMs + " ms, elbow probe " + probeMs + " ms. " + prepareDetail);
                    Trail.Checkpoint("ConnectConduits.Build", "result=" + outcome.Result);
                    // Telemetry errors are swallowed so they cannot change the command's result.
                    try
                    {
                        ConnectConduitsUsageTelemetry.RecordRun(reporter, commandData.Application,
                            document, uiDocument.ActiveView, detection.Case, outcome.Result);
                    }
                    catch (Exception)
                    {
                    }
                    // Only a non-success shows the report, and only Failed passes its text back to
                    // Revit as the message.
                    if (outcome.Result != Result.Succeeded) TaskDialog.Show(Title, report);
                    if (outcome.Result == Result.Failed) message = outcome.Text;
                    return outcome.Result;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation from any step ends quietly, without logging or a dialog.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                CommandErrorTelemetry.TryRecord(commandData, exception, "ConnectConduits.Command");
                Logger.Error(Title + ": " + exception);
                message = exception.Message;
                TaskDialog.Show(Title, exception.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Kept apart so a runtime without WPF fails on this call, inside the caller's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool? ShowWindow(ConnectConduitsViewModel model, IntPtr owner)
        {
            // The hold is released when the using block exits after the dialog closes.
            using (GpuRendering.Hold())
            {
                ConnectConduitsWindow dialog = new ConnectConduitsWindow(model);
                RevitDialogHelper.SetOwner(dialog, owner, RevitWindowChrome.BlockingDialog);
                return dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Each refusal is written to the last-run record with a "Refused: " prefix, shown to the
        /// user, and reported as Cancelled, not Failed.
        /// </summary>
        static Result Stop(string reason)
        {
            ConduitConnectWork.WriteLastRun("Refused: " + reason);
            TaskDialog.Show(Title, reason);
            return Result.Cancelled;
        }

        /// <summary>
        /// A pre-selection is used only if it yields exactly two distinct conduits. Two conduits
        /// plus a wall still qualify, because non-conduits are dropped. Otherwise the user is
        /// prompted, and cancelling the prompt gives an empty list that the caller refuses.
        /// </summary>
        static List<Conduit> SelectedConduits(Document document, UIDocument uiDocument)
        {
            List<Conduit> fromSelection = Distinct(uiDocument.Selection.GetElementIds().Select(id => document.GetElement(id)));
            if (fromSelection.Count == 2) return fromSelection;
            try
            {
                return Distinct(uiDocument.Selection
                    .PickObjects(ObjectType.Element, new ConduitOnlyFilter(), "Select two conduits, then click Finish.")
                    .Select(reference => document.GetElement(reference.ElementId)));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new List<Conduit>();
            }
        }

        /// <summary>
        /// Non-conduits are dropped, repeated ids collapse to one entry, and the rest are ordered
        /// by id. So picked[0] is the lower id whatever order the user clicked.
        /// </summary>
        static List<Conduit> Distinct(IEnumerable<Element> elements)
        {
            return elements.OfType<Conduit>().GroupBy(conduit => conduit.Id.GetIdValue())
                .Select(group => group.First()).OrderBy(conduit => conduit.Id.GetIdValue()).ToList();
        }

        /// <summary>
        /// Restricts the pick prompt to conduit elements; subelement references are always
        /// rejected.
        /// </summary>
        sealed class ConduitOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return element is Conduit; }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
    }
}
