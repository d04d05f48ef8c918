/*
 * Gathers the stored drawing of every non-type element visible in the active Revit view and turns
 * it into paper-space line segments and text labels for a debug display. Services come from
 * GalvotoApplication, and a context scope wraps the command so the accessor can supply the UI
 * document. StoredDrawingReader reads one drawing per element id. Each drawing's body and outside
 * parts go into a shared segment buffer, and its texts go into a list. PocViewVisualsHost then
 * receives these with timings and element counts. An unavailable reader cancels the command; any
 * exception is logged, shown and reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Revit opens no write transaction for this command, and the code below only reads the document.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class DebugViewVisualsGRepCommand : IExternalCommand
{
    private const string DialogTitle = "Galvoto POC — View Visuals (GRep)";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var sp = GalvotoApplication.EnsureServices();
            var factory = sp.GetRequiredService<IRevitContextScopeFactory>();
            var accessor = sp.GetRequiredService<IRevitContextAccessor>();

            // The accessor call inside must stay within this scope; disposing it at the end of the
            // block also runs when an exception leaves early.
            using (factory.BeginScope(new RevitCommandContext(commandData.Application)))
            {
                var uidoc = accessor.GetRequiredContext().UiDocument;
                if (uidoc == null)
                {
                    throw new InvalidOperationException("No active document.");
                }

                var doc = uidoc.Document;
                var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active view.");
                var total = Stopwatch.StartNew();

                // A null reader comes with a reason in failure, and that ends the command as
                // Cancelled rather than Failed.
                var reader = StoredDrawingReader.TryOpen(doc, out var failure);
                if (reader == null)
                {
                    TaskDialog.Show(DialogTitle, "StoredDrawingReader unavailable: " + failure);
                    return Result.Cancelled;
                }

                var collectSw = Stopwatch.StartNew();
                // Passing the view id limits the collector to elements visible in this view.
                var ids = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElementIds();
                collectSw.Stop();

                var readSw = Stopwatch.StartNew();
                var frame = new ViewVisualsFrame(view);
                var buffer = new ViewVisualSegmentBuffer(1024);
                var texts = new List<ViewVisualText>();
                int sidecarElements = 0;
                int fallbackElements = 0;

                foreach (var id in ids)
                {
                    var drawing = reader.ReadDrawing(view, id);
                    if (drawing is null)
                    {
                        // Only the exact ordinal text "no stored drawing" is an expected absence;
                        // any other failure counts the element as a fallback, so elements without
                        // a stored drawing are counted in neither tally.
                        if (!string.Equals(reader.LastFailure, "no stored drawing", StringComparison.Ordinal))
                        {
                            fallbackElements++;
                        }
                        continue;
                    }

                    bool emitted = false;
                    // The compound |= evaluates both AddParts calls, so the outside parts are
                    // drawn even when the body already emitted segments.
                    emitted |= AddParts(drawing.Body, 24, 24, 27, 0.18f, frame, buffer);
                    emitted |= AddParts(drawing.Outside, 51, 65, 85, 0.15f, frame, buffer);
                    foreach (var text in drawing.Texts)
                    {
                        if (text.Unseen || string.IsNullOrWhiteSpace(text.Text))
                        {
                            continue;
                        }

                        var (x, y) = frame.ToPaper(text.Origin);
                        double rot = 0;
                        // Rotation is the paper-space direction from the first to the second box
                        // point, in radians; a box from (0,0) to (1,1) gives Atan2(1,1) ≈ 0.7854,
                        // and fewer than two points leave it at 0.
                        if (text.Box.Count >= 2)
                        {
                            var (bx, by) = frame.ToPaper(text.Box[0]);
                            var (ex, ey) = frame.ToPaper(text.Box[1]);
                            rot = Math.Round(Math.Atan2(ey - by, ex - bx), 4);
                        }

                        texts.Add(new ViewVisualText(
                            x,
                            y,
                            text.Text.Trim(),
                            Math.Round(text.SizeMm, 3),
                            rot,
                            "#18181b"));
                        emitted = true;
                    }

                    // An element that has a drawing but produces no segment and no visible text is
                    // counted neither as sidecar nor as fallback.
                    if (emitted)
                    {
                        sidecarElements++;
                    }
                }

                var cropLoops = PocViewVisualsHost.ReadCropLoops(view, frame);
                readSw.Stop();
                PocViewVisualsHost.WriteAndOpen(
                    "GRep (C++ Internals)",
                    "NOCACHE",
                    doc,
                    view,
                    collectSw.ElapsedMilliseconds,
                    readSw.ElapsedMilliseconds,
                    0,
                    ids.Count,
                    sidecarElements,
                    fallbackElements,
                    buffer,
                    texts,
                    cropLoops,
                    total);
                return Result.Succeeded;
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while Revit and the dialog receive only its
            // message.
            Logger.Error($"DebugViewVisualsGRepCommand failed: {ex}");
            message = ex.Message;
            TaskDialog.Show(DialogTitle, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Writes each part as a chain of opaque segments joining consecutive points, so three points
    /// give two segments (p0–p1, p1–p2). Parts with fewer than two points add nothing, and the
    /// result is true only if at least one segment was added.
    /// </summary>
    private static bool AddParts(
        IReadOnlyList<StoredDrawnPart> parts,
        byte r,
        byte g,
        byte b,
        float widthMm,
        ViewVisualsFrame frame,
        ViewVisualSegmentBuffer segments)
    {
        bool emitted = false;
        foreach (var part in parts)
        {
            int count = part.Points.Count;
            if (count < 2)
            {
                continue;
            }

            var (ax, ay) = frame.ToPaperFloat(part.Points[0]);
            for (int i = 1; i < count; i++)
            {
                var (bx, by) = frame.ToPaperFloat(part.Points[i]);
                segments.AddSegment(ax, ay, bx, by, r, g, b, 255, widthMm);
                // The end point becomes the next segment's start, which keeps the polyline
                // connected without converting any point twice.
                ax = bx;
                ay = by;
                emitted = true;
            }
        }

        return emitted;
    }
}
