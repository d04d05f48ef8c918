/*
 * When placement tracing is enabled, this records one comb's planned tag geometry and rendered
 * pipe-leader elements inside a sub-transaction. Planned footprint, leader and text boxes in
 * millimetres are converted to feet at the view's plane and drawn as green outlines. Rendered
 * elements' view bounds are logged in millimetres and outlined in orange, along with curve
 * tessellations and note positions. Outlines are drawn only when the geometry overlay flag is also
 * set, and each one carries the comb's ownership record. Any failure rolls back the
 * sub-transaction and is logged rather than rethrown.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Pipeline.PipeLeaders;

internal static class PipePlacementCapture
{
    public static void Capture(Document doc, View view,
        string combId, IReadOnlyList<PlacedTag> planned,
        IReadOnlyList<Element> rendered)
    {
        // Returns before any sub-transaction opens, so the document is untouched when tracing is
        // off.
        if (!PlacementTraceLogger.Enabled) return;

        using var trace = new SubTransaction(doc);
        trace.Start();
        try
        {
            // Regenerates so that get_BoundingBox reads geometry updated after the rendered
            // elements were created.
            doc.Regenerate();
            var hosts = planned.Select(static tag => tag.ElementId).Distinct().ToList();
            // Plan views use their level's elevation and other views use the origin's Z, so all
            // outlines share one plane.
            var z = (view as ViewPlan)?.GenLevel?.Elevation ?? view.Origin.Z;
            // Planned points are in millimetres, and dividing by 304.8 converts them to Revit
            // feet, so 609.6 mm becomes 2 ft.
            XYZ Model(Point2D p) => new(p.X / 304.8, p.Y / 304.8, z);
            XYZ ModelPoint(XYZ p) => new(p.X, p.Y, z);
            void Outline(IReadOnlyList<XYZ> corners, Color color)
            {
                if (!PlacementTraceLogger.PipeGeometryOverlayEnabled) return;
                for (int i = 0; i < corners.Count; i++)
                {
                    // The modulo closes the loop: with four corners, the last edge runs from
                    // corner 3 back to corner 0.
                    XYZ a = corners[i], b = corners[(i + 1) % corners.Count];
                    // Skips edges shorter than the short-curve tolerance, which Line.CreateBound
                    // would reject.
                    if (a.DistanceTo(b) < doc.Application.ShortCurveTolerance) continue;
                    var curve = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                    var graphics = new OverrideGraphicSettings();
                    graphics.SetProjectionLineColor(color);
                    view.SetElementOverrides(curve.Id, graphics);
                    // The pipeline stops at PDF export while the table is
                    // still in a rolled-back staging transaction. Persist the
                    // Pipe_ID token on the disposable geometry so post-export
                    // quality normalization can still recognise it.
                    PipeCombDrawingOwnershipStore.Write(curve,
                        view.Id.GetIdValue(), combId, hosts);
                }
            }
            foreach (var tag in planned)
            {
                foreach (var box in new[] { tag.Footprint.ExactBox }
                    .Concat(tag.DrawnLeaderBoxes).Concat(tag.DrawnTextBoxes))
                {
                    var corners = box.GetCorners().Select(Model).ToList();
                    Outline(corners, new Color(0, 220, 0));
                }
            }
            foreach (var element in rendered)
            {
                var box = element.get_BoundingBox(view);
                if (box is not null)
                {
                    var min = box.Min;
                    var max = box.Max;
                    var corners = new[]
                    {
                        new XYZ(min.X, min.Y, min.Z),
                        new XYZ(max.X, min.Y, min.Z),
                        new XYZ(max.X, max.Y, max.Z),
                        new XYZ(min.X, max.Y, max.Z),
                    }.Select(box.Transform.OfPoint).ToList();
                    PlacementTraceLogger.Write(
                        $"PIPE_RENDERED comb={combId} element={element.Id.GetIdValue()} type={element.GetType().Name} boundsMm={Points(corners)}");
                    Outline(corners.Select(ModelPoint).ToList(), new Color(255, 140, 0));
                }
                if (element is CurveElement curve)
                    PlacementTraceLogger.Write(
                        $"PIPE_CURVE comb={combId} element={element.Id.GetIdValue()} pointsMm={Points(curve.GeometryCurve.Tessellate())}");
                if (element is TextNote note)
                    PlacementTraceLogger.Write(
                        $"PIPE_NOTE comb={combId} element={element.Id.GetIdValue()} text={note.Text} coordMm={Points([note.Coord])} baseline={note.BaseDirection} up={note.UpDirection}");
            }
            trace.Commit();
        }
        catch (Exception ex)
        {
            // Rolling back discards any overlay curves drawn before the failure.
            trace.RollBack();
            PlacementTraceLogger.Write(
                $"PIPE_CAPTURE_ERROR comb={combId} error={ex}");
        }
    }
    /// <summary>
    /// Converts feet back to millimetres to three decimals with invariant culture, so the logs use
    /// '.' regardless of locale.
    /// </summary>
    private static string Points(IEnumerable<XYZ> points)
        => string.Join(";", points.Select(p => FormattableString.Invariant(
            $"{p.X * 304.8:F3},{p.Y * 304.8:F3},{p.Z * 304.8:F3}")));
}
