/*
 * Measures, for each leader-bearing tag in the active view, how far Revit's drawn leader start
 * lies from the nearest side midpoint of several candidate head outlines, and writes a
 * tab-separated log. The first pass reads each tag's stored drawing and projects its points onto
 * the view's right/up axes in model millimetres. It also records per-tag errors against the view
 * bounding box, point-derived boxes and the optional reflected API outline. A second pass, inside
 * a transaction that is rolled back, turns leaders off so the bounding box is re-measured without
 * them and the inset-shrunk outlines can be scored. Summary counts and per-family medians are then
 * appended and the whole log is written to the app-data directory.
 */
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Measures where Revit draws each tag's leader start against the side midpoints of several
/// candidate tag outlines, and writes the errors (paper mm) with a summary to a log file.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugLeaderOutlineProbeCommand : IExternalCommand
{
    /// <summary>
    /// Revit's internal length unit is the foot, so multiplying by 304.8 gives model millimetres;
    /// dividing a model-mm length by the view scale then gives paper millimetres.
    /// </summary>
    private const double Mm = 304.8;
    /// <summary>
    /// Upper bound on tags collected, keeping the run and the rolled-back transaction bounded in
    /// large views.
    /// </summary>
    private const int MaxTags = 800;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument uiDocument = commandData.Application.ActiveUIDocument;
        Document document = uiDocument.Document;
        View view = document.ActiveView;
        StringBuilder log = new StringBuilder();
        XYZ right = view.RightDirection;
        XYZ up = view.UpDirection;
        double scale = view.Scale;
        log.AppendLine($"doc={document.Title} view={view.Name} id={view.Id.GetIdValue()} scale=1:{view.Scale} revit={document.Application.VersionNumber}|{document.Application.VersionBuild}");

        // A null reader is tolerated: every tag then logs "no drawing" and is skipped, but the
        // summary sections are still written.
        StoredDrawingReader? stored = StoredDrawingReader.TryOpen(document, out string openFailure);
        log.AppendLine($"storedDrawing={(stored == null ? "unavailable" : "ok")} {openFailure}");

        // Looked up by name through reflection so the command still runs when this type or method
        // is not present; a null result only leaves the API column empty.
        MethodInfo? api = Type.GetType("Autodesk.Revit.DB.AnnotationMultipleAlignmentUtils, RevitAPI")
            ?.GetMethod("GetAnnotationOutlineWithoutLeaders", BindingFlags.Public | BindingFlags.Static);
        log.AppendLine($"GetAnnotationOutlineWithoutLeaders={(api == null ? "missing" : "present")}");

        ICollection<ElementId> selected = uiDocument.Selection.GetElementIds();
        // With an empty selection every leader-bearing tag in the view is probed; otherwise only
        // selected ones are.
        List<IndependentTag> tags = new FilteredElementCollector(document, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => t.HasLeader && (selected.Count == 0 || selected.Contains(t.Id)))
            .Take(MaxTags).ToList();
        log.AppendLine($"tagsWithLeader={tags.Count} (selection filter={selected.Count > 0})");

        log.AppendLine("errors are paper mm from Revit's drawn leader start to the nearest side midpoint of each outline");
        log.AppendLine("id\tfamily\ttype\tstatic\tlabels\tunseen\tstartGap\tBB\tALL\tLABELS+GEOM\tLABELS+GEOM+UNSEEN\tOURS\tAPI\tstaticTexts");
        List<Row> rows = new List<Row>();
        List<(IndependentTag Tag, Point2D Start, List<Point2D> Labels, List<Point2D> StaticGeom, List<Point2D> Unseen)> leaderless =
            new List<(IndependentTag, Point2D, List<Point2D>, List<Point2D>, List<Point2D>)>();

        foreach (IndependentTag tag in tags)
        {
            StoredDrawing? drawing = stored?.ReadDrawing(view, tag.Id);
            if (drawing == null)
            {
                log.AppendLine($"{tag.Id.GetIdValue()}\tno drawing: {stored?.LastFailure}");
                continue;
            }

            FamilySymbol? type = document.GetElement(tag.GetTypeId()) as FamilySymbol;
            // Each projection keeps only the view-plane coordinates, dropping depth, so all boxes
            // below are 2D rectangles in model mm.
            List<Point2D> geom = drawing.Body.SelectMany(p => p.Points).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)).ToList();
            // Texts with fewer than four box points are dropped, so a text never contributes a
            // partial box.
            List<StoredDrawnText> texts = drawing.Texts.Where(t => !t.Unseen && t.InInstance && t.Box.Count >= 4).ToList();
            List<StoredDrawnText> staticTexts = drawing.Texts.Where(t => !t.Unseen && !t.InInstance && t.Box.Count >= 4).ToList();
            List<Point2D> labels = texts.SelectMany(t => t.Box).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)).ToList();
            List<Point2D> staticGeom = staticTexts.SelectMany(t => t.Box).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)).ToList();
            List<Point2D> unseen = drawing.Unseen.SelectMany(p => p.Points).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)).ToList();
            List<Point2D> outside = drawing.Outside.SelectMany(p => p.Points).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)).ToList();

            // Head box used only to pick the leader start; it must exist, and leader points must
            // exist, or the tag is skipped and never reaches the second pass.
            Rect2D? all = Box(geom.Concat(staticGeom).Concat(labels));
            if (all == null || outside.Count == 0)
            {
                log.AppendLine($"{tag.Id.GetIdValue()}\tskipped: head points={all != null} leader points={outside.Count}");
                continue;
            }

            // The leader start is taken as the leader point closest to the head box, with Distance
            // being zero for points inside it.
            Point2D start = outside.OrderBy(p => Distance(all.Value, p)).First();
            double gap = Distance(all.Value, start) / scale;
            Rect2D? bb = null;
            if (tag.get_BoundingBox(view) is BoundingBoxXYZ b)
            {
                bb = Box(Corners(b).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)));
            }

            // Queued before the API call so every tag that reaches this point is re-measured once
            // its leader is removed.
            leaderless.Add((tag, start, labels, geom.Concat(staticGeom).ToList(), unseen));

            Rect2D? apiBox = null;
            if (api != null)
            {
                try
                {
                    // Any return that is not a sequence of XYZ leaves apiBox null, which shows as
                    // "-" in the row.
                    if (api.Invoke(null, new object[] { tag }) is IEnumerable<XYZ> outlineWithout)
                    {
                        apiBox = Box(outlineWithout.Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)));
                    }
                }
                catch (TargetInvocationException ex)
                {
                    log.AppendLine($"{tag.Id.GetIdValue()}\tAPI threw {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}");
                }
            }

            // The Ours value is null here and OursUnseen is left unset; both, along with Bb, are
            // filled in by the leaderless pass.
            Row row = new Row(tag.Id.GetIdValue(), type?.FamilyName ?? "?", type?.Name ?? "?", texts.Count,
                staticTexts.Count, drawing.Unseen.Count, gap, Err(bb, start), Err(all, start),
                Err(Box(geom.Concat(staticGeom)), start), Err(Box(geom.Concat(staticGeom).Concat(unseen)), start),
                null, Err(apiBox, start), string.Join("|", texts.Select(t => t.Text.Trim())));
            rows.Add(row);
            log.AppendLine($"{row.Id}\t{row.Family}\t{row.Type}\t{row.Static}\t{row.Labels}\t{row.Unseen}\t{F(row.StartGap)}\t{F(row.Bb)}\t{F(row.All)}\t{F(row.LabelsGeom)}\t{F(row.LabelsGeomUnseen)}\t{F(row.Ours)}\t{F(row.Api)}\t{row.StaticTexts}");
        }

        // A second reading per tag, with the leader removed; the change is rolled back.
        using (Transaction probe = new Transaction(document, "Leader outline probe"))
        {
            probe.Start();
            foreach ((IndependentTag tag, Point2D start, List<Point2D> labels, List<Point2D> staticGeom, List<Point2D> unseen) in leaderless)
            {
                // Only tags queued in the first pass are changed; RollBack below restores every
                // HasLeader value.
                tag.HasLeader = false;
            }

            // Without regeneration get_BoundingBox would still report the extents computed with
            // leaders.
            document.Regenerate();
            log.AppendLine();
            log.AppendLine("LEADERLESS BB (T1-style): id\tBB\tOURS\tOURS+UNSEEN\tbbMinusUnseenBox(paper mm per side L R B T)");
            for (int index = 0; index < leaderless.Count; index += 1)
            {
                (IndependentTag tag, Point2D start, List<Point2D> labels, List<Point2D> staticGeom, List<Point2D> unseen) = leaderless[index];
                if (tag.get_BoundingBox(view) is not BoundingBoxXYZ lb)
                {
                    continue;
                }

                Rect2D? bb = Box(Corners(lb).Select(p => new Point2D(p.DotProduct(right) * Mm, p.DotProduct(up) * Mm)));
                if (bb == null)
                {
                    continue;
                }

                // When the resolved insets are none, the leaderless bounding box is scored as is;
                // otherwise it is shrunk by the resolved insets.
                LeaderOutlineInsets withoutUnseen = LeaderOutlineInsets.Resolve(labels, staticGeom, new Vector2D(1, 0));
                Rect2D ours = withoutUnseen.IsNone ? bb.Value : withoutUnseen.Shrink(bb.Value);
                LeaderOutlineInsets withUnseen = LeaderOutlineInsets.Resolve(labels, staticGeom.Concat(unseen).ToList(), new Vector2D(1, 0));
                Rect2D oursUnseen = withUnseen.IsNone ? bb.Value : withUnseen.Shrink(bb.Value);
                Rect2D? all = Box(staticGeom.Concat(unseen));
                // Per-side gaps in paper mm from the leaderless bounding box to the box of body,
                // static text and unseen points; a positive value means that side lies inside the
                // bounding box.
                string unseenBox = all is Rect2D a ? $"{F((a.MinX - bb.Value.MinX) / scale)} {F((bb.Value.MaxX - a.MaxX) / scale)} {F((a.MinY - bb.Value.MinY) / scale)} {F((bb.Value.MaxY - a.MaxY) / scale)}" : "-";
                Row? row = rows.FirstOrDefault(r => r.Id == tag.Id.GetIdValue());
                if (row != null)
                {
                    // Records are immutable, so a copy with the leaderless Bb and both inset
                    // results replaces the first-pass row in place.
                    rows[rows.IndexOf(row)] = row with { Bb = Err(bb, start), Ours = Err(ours, start), OursUnseen = Err(oursUnseen, start) };
                }

                log.AppendLine($"{tag.Id.GetIdValue()}\t{F(Err(bb, start))}\t{F(Err(ours, start))}\t{F(Err(oursUnseen, start))}\t{unseenBox}");
            }

            // Nothing from the probe is kept in the model; only the measurements in the log
            // remain.
            probe.RollBack();
        }

        log.AppendLine();
        // The 0.5 and 1.5 columns are cumulative, so a row at 0.3 counts in both.
        log.AppendLine("SUMMARY (tags within 0.5 / 1.5 paper mm, then worse, then missing)");
        Stat("BB", r => r.Bb);
        Stat("ALL", r => r.All);
        Stat("LABELS+GEOM", r => r.LabelsGeom);
        Stat("LABELS+GEOM+UNSEEN", r => r.LabelsGeomUnseen);
        Stat("OURS", r => r.Ours);
        Stat("OURS+UNSEEN", r => r.OursUnseen);
        Stat("API", r => r.Api);

        log.AppendLine();
        log.AppendLine("PER FAMILY (count, static, unseen, median BB / OURS / LABELS+GEOM+UNSEEN / API)");
        // Groups by family and type name, largest groups first.
        foreach (IGrouping<string, Row> group in rows.GroupBy(r => r.Family + " : " + r.Type).OrderByDescending(g => g.Count()))
        {
            log.AppendLine($"{group.Key}\tn={group.Count()}\tstatic={group.Max(r => r.Static)}\tunseen={group.Max(r => r.Unseen)}\t{F(Median(group, r => r.Bb))}\t{F(Median(group, r => r.Ours))}\t{F(Median(group, r => r.LabelsGeomUnseen))}\t{F(Median(group, r => r.Api))}");
        }

        string path = Path.Combine(TrailPaths.AppDataDirectory, "leader-outline-probe.log");
        // Created first because WriteAllText fails when the directory does not exist.
        Directory.CreateDirectory(TrailPaths.AppDataDirectory);
        File.WriteAllText(path, log.ToString());
        return Result.Succeeded;

        // Returns null when no box exists, which Stat counts as missing. Example: box x 0..20, y
        // 0..10 and start (22, 5) give midpoint distances 22, 2, about 12.2 and 12.2; the minimum
        // 2 at scale 100 yields 0.02 paper mm.
        double? Err(Rect2D? box, Point2D start)
        {
            if (box is not Rect2D b)
            {
                return null;
            }

            Point2D[] midpoints =
            {
                new Point2D(b.MinX, (b.MinY + b.MaxY) / 2),
                new Point2D(b.MaxX, (b.MinY + b.MaxY) / 2),
                new Point2D((b.MinX + b.MaxX) / 2, b.MinY),
                new Point2D((b.MinX + b.MaxX) / 2, b.MaxY),
            };
            return midpoints.Min(m => Math.Sqrt(((m.X - start.X) * (m.X - start.X)) + ((m.Y - start.Y) * (m.Y - start.Y)))) / scale;
        }

        // Comparisons with a null value are false, so missing rows appear only in the missing
        // count.
        void Stat(string name, Func<Row, double?> pick)
        {
            List<double?> values = rows.Select(pick).ToList();
            log.AppendLine($"{name,-20} <=0.5: {values.Count(v => v <= 0.5)}  <=1.5: {values.Count(v => v <= 1.5)}  worse: {values.Count(v => v > 1.5)}  missing: {values.Count(v => !v.HasValue)}");
        }
    }

    /// <summary>
    /// Axis-aligned bounds of the points, or null for an empty sequence so callers can tell "no
    /// geometry" from a real box.
    /// </summary>
    private static Rect2D? Box(IEnumerable<Point2D> points)
    {
        List<Point2D> buffer = points.ToList();
        return buffer.Count == 0 ? null : new Rect2D(buffer.Min(p => p.X), buffer.Min(p => p.Y), buffer.Max(p => p.X), buffer.Max(p => p.Y));
    }

    /// <summary>
    /// Euclidean distance from the point to the nearest edge of the box, zero when the point lies
    /// inside or on it.
    /// </summary>
    private static double Distance(Rect2D box, Point2D p)
    {
        double dx = Math.Max(0, Math.Max(box.MinX - p.X, p.X - box.MaxX));
        double dy = Math.Max(0, Math.Max(box.MinY - p.Y, p.Y - box.MaxY));
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Yields all eight corners through the box's transform, so a rotated box still projects to
    /// correct view-plane bounds.
    /// </summary>
    private static IEnumerable<XYZ> Corners(BoundingBoxXYZ b)
    {
        foreach (double x in new[] { b.Min.X, b.Max.X })
        {
            foreach (double y in new[] { b.Min.Y, b.Max.Y })
            {
                foreach (double z in new[] { b.Min.Z, b.Max.Z })
                {
                    yield return b.Transform.OfPoint(new XYZ(x, y, z));
                }
            }
        }
    }

    /// <summary>
    /// Null values are skipped; for an even count the upper middle is taken, so 1, 2, 3, 4 gives 3.
    /// </summary>
    private static double? Median(IEnumerable<Row> rows, Func<Row, double?> pick)
    {
        List<double> values = rows.Select(pick).OfType<double>().OrderBy(v => v).ToList();
        return values.Count == 0 ? null : values[values.Count / 2];
    }

    private static string F(double? value)
    {
        // Two decimals, with "-" marking a missing value in both the table and the summaries.
        return value is double v ? v.ToString("F2") : "-";
    }

    private sealed record Row(
        long Id,
        string Family,
        string Type,
        int Static,
        int Labels,
        int Unseen,
        double StartGap,
        double? Bb,
        double? All,
        double? LabelsGeom,
        double? LabelsGeomUnseen,
        double? Ours,
        double? Api,
        string StaticTexts)
    {
        /// <summary>
        /// Kept outside the positional parameters so first-pass rows can be built without it and
        /// the with expression can set it later.
        /// </summary>
        public double? OursUnseen { get; init; }
    }
}
