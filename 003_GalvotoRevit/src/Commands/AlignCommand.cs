/*
 * Runs a Revit command that, once the authentication and license gates pass, repeatedly asks the
 * user to pick a target element and then a point on a reference element, reads an axis direction
 * from the reference, and rotates the target to match. Each target/reference pair is applied in
 * its own transaction by an applier chosen from the target's kind. Pressing Esc on either pick
 * ends the loop. The command reports Succeeded only if at least one pair was aligned. Errors
 * inside one pair are shown in a dialog and the loop continues, while errors outside the loop are
 * recorded and returned as a failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Align;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Align;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Telemetry;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Galvoto - Align: pick an alignable target, then a rotation reference, and align
/// the target (tag, section box or element) to that reference.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AlignCommand : IExternalCommand
{
    /// <inheritdoc />
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The outer try splits cancellation, which returns Cancelled, from any other exception,
        // which is recorded and shown as a failure dialog.
        try
        {
            // Counts committed alignments; it sets both the trail text on Esc and the final
            // result, where zero means Cancelled.
            var aligned = 0;
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument
                ?? throw new InvalidOperationException("AlignCommand: no active UIDocument.");
            var doc = uidoc.Document
                ?? throw new InvalidOperationException("AlignCommand: no active document.");
            var activeView = uidoc.ActiveView
                ?? throw new InvalidOperationException("AlignCommand: no active view.");

            // The trail context starts before the gates, so the auth and license outcomes are
            // logged under this command.
            TrailCommandContext.BeginCommand("Align", commandData.Application);

            var sp = GalvotoApplication.EnsureServices();
            var authGate = sp.GetRequiredService<AuthenticationGate>();
            // Authentication is checked first, then the license; either refusal ends the command
            // as Cancelled before anything is picked or changed.
            if (!authGate.EnsureAuthenticated(uiapp))
            {
                Trail.Checkpoint("Align.Auth", "cancel");
                return Result.Cancelled;
            }

            var licenseGate = sp.GetRequiredService<LicenseGate>();
            if (!licenseGate.EnsureLicensed("Align.Startup", true))
            {
                Trail.Fail("Align.License", "blocked");
                return Result.Cancelled;
            }

            Trail.Checkpoint("Align.Gates", "ok");

            var telemetry = sp.GetRequiredService<RevitTelemetryReporter>();
            // Both filters are built once and reused for every pick in the loop; the reference
            // filter takes the document so it can inspect picked elements.
            var targetFilter = new AlignTargetSelectionFilter();
            var referenceFilter = new AlignReferenceSelectionFilter(doc);

            // Each pass aligns one target/reference pair, and only Esc on one of the two picks
            // leaves the loop.
            while (true)
            {
                Reference targetRef;
                try
                {
                    targetRef = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        targetFilter,
                        "Align: select a tag, section box, or element to rotate (Esc to finish).");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc on the target pick is how the user finishes, and the trail tells apart
                    // finishing with no alignments from finishing after some.
                    Trail.Checkpoint("Align.PickTarget", aligned == 0 ? "cancel" : $"done count={aligned}");
                    break;
                }

                var target = doc.GetElement(targetRef)
                    ?? throw new InvalidOperationException("Align: target element was not found.");
                // Classification throws for unsupported elements, and this sits outside the
                // per-pair try, so such a pick is caught by the outer handler and ends the whole
                // command with a failure dialog.
                var targetKind = ClassifyTarget(target);
                Trail.Checkpoint("Align.PickTarget", $"kind={targetKind} id={target.Id.GetIdValue()}");

                Reference referenceRef;
                try
                {
                    // PointOnElement lets the user pick an edge or a face point; the axis reader
                    // derives a direction from that reference.
                    referenceRef = uidoc.Selection.PickObject(
                        ObjectType.PointOnElement,
                        referenceFilter,
                        "Align: pick an edge or element body for its primary axis (Esc to finish).");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Trail.Checkpoint("Align.PickReference", aligned == 0 ? "cancel" : $"done count={aligned}");
                    break;
                }

                // Failures in axis reading, applying or committing are shown to the user and the
                // loop continues, so one bad pair does not end the session.
                try
                {
                    var axis = AlignReferenceAxisReader.ReadDirection(doc, referenceRef);
                    // Converts the XY angle from radians to degrees for the trail log only; for
                    // example, π/2 radians becomes 90.
                    var angleDeg = AlignAngleMath.ModelXyAngleRadians(axis.X, axis.Y) * 180d / Math.PI;
                    Trail.Checkpoint(
                        "Align.PickReference",
                        $"id={referenceRef.ElementId.GetIdValue()} dir=({axis.X:0.####},{axis.Y:0.####}) angleDeg={angleDeg:0.###}");

                    // One transaction per pair makes each alignment its own undo step; if an
                    // applier throws, disposing the uncommitted transaction rolls it back.
                    using (var tx = new Transaction(doc, "Galvoto Align"))
                    {
                        tx.Start();
                        switch (targetKind)
                        {
                            case AlignTargetKind.Tag:
                                AlignTagApplier.Apply(doc, (IndependentTag)target, axis);
                                break;
                            case AlignTargetKind.SectionBox:
                                // A section box is rotated through the 3D view that owns it, not
                                // through the picked box element.
                                AlignSectionBoxApplier.Apply(AlignSectionBoxApplier.ResolveOwnerView3D(doc, target), axis);
                                break;
                            case AlignTargetKind.ModelElement:
                                AlignModelElementApplier.Apply(doc, target, axis);
                                break;
                            default:
                                throw new InvalidOperationException($"Align: unsupported target kind '{targetKind}'.");
                        }

                        doc.Regenerate();
                        var status = tx.Commit();
                        // A status other than Committed is turned into an exception, so the pair's
                        // catch reports it and the count is not raised.
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException($"Align: transaction did not commit (status={status}).");
                    }

                    // Telemetry runs after commit and any error is swallowed, so it cannot turn a
                    // finished alignment into an error dialog.
                    try
                    {
                        AlignUsageTelemetry.RecordSuccess(telemetry, commandData.Application, doc, activeView, targetKind);
                    }
                    catch
                    {
                        /* telemetry never affects workflow */
                    }

                    aligned++;
                    Trail.Checkpoint("Align.Done", $"kind={targetKind} count={aligned}");
                }
                catch (Exception exPair)
                {
                    TaskDialog.Show("Galvoto - Align", exPair.Message);
                }
            }

            return aligned == 0 ? Result.Cancelled : Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // A cancellation thrown outside the two pick handlers ends the command as Cancelled
            // without a dialog.
            Trail.Checkpoint("Align.Cancel", null);
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "Align.Command");
            message = ex.Message;
            // If the exception summary is null, an empty string is passed as the dialog text.
            return ExternalCommandResults.FailedWithDialog(
                "Galvoto - Align",
                ExceptionLocation.Summarize(ex) ?? "");
        }
    }

    /// <summary>
    /// The order of checks matters: tags first, then the section-box category, then the general
    /// model-element test; anything else throws.
    /// </summary>
    private static AlignTargetKind ClassifyTarget(Element target)
    {
        if (target is IndependentTag)
            return AlignTargetKind.Tag;

        if (target.Category is { } c && c.GetBuiltInCategory() == BuiltInCategory.OST_SectionBox)
            return AlignTargetKind.SectionBox;

        if (AlignModelElementApplier.CanAlign(target))
            return AlignTargetKind.ModelElement;

        throw new InvalidOperationException("Align: select a tag, section box, or an element with a clear primary axis.");
    }
}
