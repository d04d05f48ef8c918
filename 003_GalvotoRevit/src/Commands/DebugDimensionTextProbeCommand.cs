/*
 * Measures where and how large the drawn text of linear dimensions is in a view, and writes the
 * findings to a text report in the temp folder. Execute takes the selected dimensions, or the
 * view's linear ones. It runs an export pass that collects each dimension's text nodes as
 * DrawnText. Each section then uses those texts as the reference: against the view's stored
 * drawings, against the project's size prediction, against the dimension's own lines, and against
 * other dimensions. Last, it outlines every exported text with detail lines in the Ink colour,
 * after deleting any curves an earlier run left in that colour. ActiveProbe and Probe build
 * temporary dimensions inside transaction groups that are rolled back, and time how long creating
 * and reading them takes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Commands;

/// <summary>Reads the 2D text of the selected dimensions, or of the active view's, and reports on it.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugDimensionTextProbeCommand : IExternalCommand
{
    /// <summary>
    /// Revit's internal length unit is the foot; multiplying by 304.8 gives millimetres, e.g. 0.01
    /// ft becomes 3.048 mm, and dividing by it goes back to feet.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Colour of every box line this command draws; the next run finds earlier boxes by this exact
    /// RGB override and deletes them, so changing it leaves old boxes behind.
    /// </summary>
    private static readonly Autodesk.Revit.DB.Color Ink = new(40, 110, 240);

    /// <summary>Selected dimensions, else every linear one in the active view.</summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var interaction = data.Application.ActiveUIDocument;
        var document = interaction.Document;
        var view = document.ActiveView;
        // OfType drops selected elements that are not dimensions, so a selection of only walls
        // falls through to the view-wide set.
        var selected = interaction.Selection.GetElementIds()
            .Select(document.GetElement).OfType<Dimension>().ToList();
        // A non-empty selection wins even if it holds non-linear dimensions; only the fallback
        // collector filters to linear shape.
        var dimensions = selected.Count > 0
            ? selected
            : new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension))
                .Cast<Dimension>()
                .Where(d => d.DimensionShape == DimensionShape.Linear)
                .ToList();
        var report = new StringBuilder(
            $"view={view.Name} scale=1:{view.Scale} dimensions={dimensions.Count}\n");

        // The timing covers only the export pass in Read.
        var timer = Stopwatch.StartNew();
        // Ids are passed as long values because TextContext matches them against node element ids
        // during export.
        var texts = Read(document, view, dimensions.Select(d => d.Id.GetIdValue()));
        report.Append(
            $"read view dimensions: {timer.ElapsedMilliseconds} ms, texts={texts.Count}\n");
        // Every section below compares against the same exported texts; the order of these calls
        // sets the order of the sections in the report.
        report.Append(Stored(document, view, dimensions.Select(d => d.Id), texts));
        report.Append(Predicted(document, view, dimensions, texts));
        report.Append(Struck(document, view, dimensions, texts));
        report.Append(Overlaps(document, view, dimensions, texts));

        // Drawing boxes changes the model, so a manual transaction is opened, in line with
        // TransactionMode.Manual on the class.
        using (var transaction = new Transaction(document, "Debug dimension text"))
        {
            transaction.Start();
            // Curve elements in the view whose projection line colour override equals Ink are
            // taken as boxes from an earlier run.
            var old = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(CurveElement))
                .Where(e =>
                {
                    var colour = view.GetElementOverrides(e.Id).ProjectionLineColor;
                    // An invalid colour means no colour override, so such curves are kept.
                    return colour is not null && colour.IsValid
                        && colour.Red == Ink.Red && colour.Green == Ink.Green
                        && colour.Blue == Ink.Blue;
                })
                .Select(e => e.Id).ToList();
            // Delete is only called when something matched.
            if (old.Count > 0)
            {
                document.Delete(old);
            }
            foreach (var text in texts)
            {
                // One closed box per exported text, drawn through its corners.
                Box(document, view, text.Corners);
                var corners = text.Corners;
                // ink is the side lengths of the exported corner box, corner 0 to 1 and 1 to 2;
                // layout is the text node's own width and height. Both are shown so they can be
                // compared.
                report.Append($"Dimension {text.DimensionId} '{text.Node}' font={text.Font} " +
                              $"height={text.HeightMm:0.#} " +
                              $"ink={corners[0].DistanceTo(corners[1]) * MmPerFoot:0.#} x " +
                              $"{corners[1].DistanceTo(corners[2]) * MmPerFoot:0.#} mm " +
                              $"layout={text.LayoutWidthMm:0.#} x {text.LayoutHeightMm:0.#} mm\n");
            }
            // Committing keeps the boxes in the model until the next run deletes them.
            transaction.Commit();
        }
        // Fixed file name in the temp folder; each run overwrites it.
        var path = Path.Combine(Path.GetTempPath(), "galvoto-dimension-text.txt");
        File.WriteAllText(path, report.ToString());
        Galvoto.Compute.Logging.Logger.Info(
            $"DebugDimensionTextProbe: {texts.Count} texts; report at {path}");
        // Reports success even with no dimensions; the report then shows a count of zero.
        return Result.Succeeded;
    }

    /// <summary>What the view's stored drawing holds for each dimension, its
    /// text included, set against the exported text.</summary>
    private static string Stored(Document document, View view,
        IEnumerable<ElementId> ids, IReadOnlyList<DrawnText> exported)
    {
        // Length in mm between two corners of a four-corner box.
        static double Span(IReadOnlyList<XYZ> c, int a, int b) =>
            c[a].DistanceTo(c[b]) * MmPerFoot;
        // Centre is the midpoint of the diagonal from corner 0 to corner 2, which relies on the
        // corners running around the box in order.
        static XYZ Centre(IReadOnlyList<XYZ> c) => (c[0] + c[2]) / 2;
        var timer = Stopwatch.StartNew();
        // When the reader cannot be opened, this section shrinks to one line that carries the
        // reason.
        var reader = Galvoto.Revit.Pipeline.StoredDrawingReader.TryOpen(document, out var why);
        if (reader is null)
        {
            return $"stored drawings: unavailable ({why})\n";
        }
        // Opening time is kept apart so the summary can report open and read times separately.
        var reading = timer.ElapsedMilliseconds;
        var report = new StringBuilder();
        var drawings = 0;
        var texts = 0;
        var missing = 0;
        var worstDiff = 0.0;
        var worstInk = 0.0;
        var overExtents = 0;
        // For each dimension, read its stored drawing and count it. Then compare each visible
        // plain text with the exported text of the same dimension and string.
        foreach (var id in ids)
        {
            var drawing = reader.ReadDrawing(view, id);
            if (drawing is null)
            {
                missing++;
                continue;
            }
            drawings++;
            // Only the first three drawings get a detail line, which keeps the report short.
            if (drawings <= 3)
            {
                report.Append($"  drawing {id.GetIdValue()}: body={drawing.Body.Count} " +
                              $"outside={drawing.Outside.Count} texts={drawing.Texts.Count} " +
                              $"unseen={drawing.Texts.Count(t => t.Unseen)} names=[" +
                              $"{string.Join("|", drawing.Texts.Select(t => t.Text))}] " +
                              $"kinds=[{string.Join(",", drawing.Body.Concat(drawing.Outside).GroupBy(b => b.Kind).Select(g => $"{g.Key}:{g.Count()}"))}]\n");
            }
            // Unseen texts are skipped, so they count neither as texts nor in the worst
            // differences.
            foreach (var text in drawing.PlainTexts.Where(t => !t.Unseen))
            {
                var box = text.Box;
                texts++;
                // The match needs both dimension id and text string; if one dimension has the same
                // string twice, the first exported one is used.
                var drawn = exported.FirstOrDefault(e => e.DimensionId == id.GetIdValue()
                    && e.Node == text.Text);
                var vs = "";
                if (drawn is not null)
                {
                    // Width is the longer side and height the shorter, so a box turned 90 degrees
                    // compares the same way; sides of 4 and 12 mm give w=12, h=4.
                    var w = Math.Max(Span(box, 0, 1), Span(box, 1, 2));
                    var h = Math.Min(Span(box, 0, 1), Span(box, 1, 2));
                    var dw = Math.Abs(w - drawn.LayoutWidthMm);
                    var dh = Math.Abs(h - drawn.LayoutHeightMm);
                    // Centre shift is the distance between the diagonal midpoints of the stored
                    // box and the exported corners.
                    var ds = Centre(box).DistanceTo(Centre(drawn.Corners)) * MmPerFoot;
                    // worstDiff keeps the largest width, height or centre error over all matched
                    // texts.
                    worstDiff = Math.Max(worstDiff, Math.Max(Math.Max(dw, dh), ds));
                    vs = $" vs export layout {drawn.LayoutWidthMm:0.#}x{drawn.LayoutHeightMm:0.#}: " +
                         $"dW={dw:0.##} dH={dh:0.##} centre shift={ds:0.##} mm";
                    // InkCorners needs the dimension type and the view scale; without a type the
                    // ink comparison is skipped.
                    if (document.GetElement(id) is Dimension dim
                        && document.GetElement(dim.GetTypeId()) is DimensionType type)
                    {
                        var ink = Galvoto.Revit.Dimensioning.DimensionValueSizes
                            .InkCorners(text, type, view.Scale);
                        if (ink is not null)
                        {
                            // The largest gap between the two boxes' extents along model X and Y,
                            // in mm; e.g. a stored min X of 1.000 ft against an exported 1.002 ft
                            // gives about 0.6 mm.
                            var di = new[]
                            {
                                Math.Abs(ink.Min(c => c.X) - drawn.Corners.Min(c => c.X)),
                                Math.Abs(ink.Max(c => c.X) - drawn.Corners.Max(c => c.X)),
                                Math.Abs(ink.Min(c => c.Y) - drawn.Corners.Min(c => c.Y)),
                                Math.Abs(ink.Max(c => c.Y) - drawn.Corners.Max(c => c.Y)),
                            }.Max() * MmPerFoot;
                            worstInk = Math.Max(worstInk, di);
                            // overExtents counts the texts that took part in the ink comparison,
                            // for the summary.
                            overExtents++;
                            vs += $" inkDiff={di:0.##} mm";
                        }
                    }
                }
                // Detail lines stop once the section reaches 4000 characters, but counts and worst
                // values keep updating.
                if (report.Length < 4000)
                {
                    report.Append($"  stored {id.GetIdValue()} '{text.Text}' " +
                                  $"height={text.Height * MmPerFoot:0.#} modelWidth=" +
                                  $"{text.ModelWidth * MmPerFoot:0.#} " +
                                  $"corners=[{string.Join(" ", box.Select(c => $"({c.X * MmPerFoot:0},{c.Y * MmPerFoot:0})"))}] " +
                                  $"ink={Span(box, 0, 1):0.#} x {Span(box, 1, 2):0.#} mm{vs}\n");
                }
            }
        }
        // The summary is built last, once totals are known, and is placed before the detail lines.
        return $"stored drawings: open={reading} ms read={timer.ElapsedMilliseconds - reading} ms dimensions={drawings} missing={missing} " +
               $"texts={texts} worst diff vs export={worstDiff:0.##} mm, obstacle ink vs export ink worst={worstInk:0.##} mm over {overExtents} ({reader.LastFailure})\n{report}";
    }

    private static string Predicted(Document document, View view,
        IReadOnlyList<Dimension> dimensions, IReadOnlyList<DrawnText> exported)
    {
        // The sizing model is read once for the view. Measure is then timed on the values of
        // dimensions whose Value is not null, converted to mm.
        var values = Galvoto.Revit.Dimensioning.DimensionValueSizes.Read(document, view);
        var timer = Stopwatch.StartNew();
        var detail = values.Measure(document, view,
            dimensions.Where(d => d.Value is not null).Select(d => d.Value!.Value * MmPerFoot));
        var report = new StringBuilder($"auto dimension measure: {detail} total={timer.ElapsedMilliseconds} ms\n");
        double worstSize = 0, worstCentre = 0;
        var compared = 0;
        foreach (var dimension in dimensions)
        {
            // Dimensions with no exported text are left out of the comparison.
            if (exported.FirstOrDefault(e => e.DimensionId == dimension.Id.GetIdValue()) is not { } drawn)
            {
                continue;
            }
            // The drawn value string is what the ink size is predicted from; dimensions without
            // one are skipped.
            var body = Galvoto.Revit.Dimensioning.DimensionValueLength.Drawn(dimension);
            if (body is null)
            {
                continue;
            }
            if (values.Ink(body) is not { } ink)
            {
                continue;
            }
            // Only a straight dimension line gives a direction to build right and up from.
            if (dimension.Curve is not Line line)
            {
                continue;
            }
            // The line direction is flipped so that it points the way text reads in the view. A
            // direction pointing left is reversed, and so is a vertical one pointing down, e.g.
            // (0,-1) on screen becomes (0,1).
            var right = line.Direction;
            var along = right.DotProduct(view.RightDirection);
            var depth = right.DotProduct(view.UpDirection);
            if (along < -1e-6 || (Math.Abs(along) <= 1e-6 && depth < 0))
            {
                right = -right;
            }
            // Up lies in the view plane, perpendicular to right.
            var up = view.ViewDirection.CrossProduct(right).Normalize();
            // Reading angle in degrees from the view's right direction; it is only printed.
            var drawnRotation = Math.Atan2(
                right.DotProduct(view.UpDirection), right.DotProduct(view.RightDirection)) * 180 / Math.PI;
            var rotation = $"{drawnRotation:0.#} deg";
            // Predicted centre: start at the text position, move along right by the ink's centre
            // offset, and move along up by its bottom plus half its height, converting each mm
            // value to feet.
            var predictedCentre = dimension.TextPosition
                + right * (ink.CenterAlongMm / MmPerFoot)
                + up * ((ink.BottomMm + ink.HeightMm / 2) / MmPerFoot);
            var centre = (drawn.Corners[0] + drawn.Corners[2]) / 2;
            // Exported extents are measured along right and up, so a rotated box is sized in the
            // text's own frame.
            var actualWidth = drawn.Corners.Max(p => p.DotProduct(right))
                - drawn.Corners.Min(p => p.DotProduct(right));
            var actualHeight = drawn.Corners.Max(p => p.DotProduct(up))
                - drawn.Corners.Min(p => p.DotProduct(up));
            var widthError = ink.WidthMm - actualWidth * MmPerFoot;
            var heightError = ink.HeightMm - actualHeight * MmPerFoot;
            var centreMm = (predictedCentre - centre).GetLength() * MmPerFoot;
            worstSize = Math.Max(worstSize, Math.Max(Math.Abs(widthError), Math.Abs(heightError)));
            worstCentre = Math.Max(worstCentre, centreMm);
            compared++;
            // A detail line is written when any error exceeds 1 mm, or when the dimension runs
            // neither horizontal nor vertical in the view.
            if (Math.Abs(widthError) > 1 || Math.Abs(heightError) > 1 || centreMm > 1 || (Math.Abs(along) > 1e-6 && Math.Abs(depth) > 1e-6))
            {
                report.Append($"  {dimension.Id.GetIdValue()} '{body}' {rotation} " +
                              $"predicted {ink.WidthMm:0.#}x{ink.HeightMm:0.#} " +
                              $"actual {actualWidth * MmPerFoot:0.#}x{actualHeight * MmPerFoot:0.#} " +
                              $"dW={widthError:0.#} dH={heightError:0.#} " +
                              $"centre off by {centreMm:0.#} mm\n");
            }
        }
        // The summary goes in front after the loop, once totals are known.
        report.Insert(0, $"predicted vs exporter: compared={compared} " +
                         $"worst size diff={worstSize:0.#} mm worst centre diff={worstCentre:0.#} mm\n");
        return report.ToString();
    }

    /// <summary>For every dimension, does any of its own stored lines run
    /// through the box around its value's text?</summary>
    private static string Struck(Document document, View view,
        IReadOnlyList<Dimension> dimensions, IReadOnlyList<DrawnText> exported)
    {
        var reader = Galvoto.Revit.Pipeline.StoredDrawingReader.TryOpen(document, out var why);
        if (reader is null)
        {
            return "struck: stored drawings unavailable (" + why + ")\n";
        }
        var report = new StringBuilder();
        var checked_ = 0;
        var hit = 0;
        var inside = 0;
        foreach (var dimension in dimensions)
        {
            // Dimensions with no exported text, or whose curve is not a straight Line, are
            // skipped.
            if (exported.FirstOrDefault(e => e.DimensionId == dimension.Id.GetIdValue()) is not { } drawn
                || dimension.Curve is not Line line)
            {
                continue;
            }
            var drawing = reader.ReadDrawing(view, dimension.Id);
            if (drawing is null)
            {
                continue;
            }
            checked_++;
            var right = line.Direction;
            var up = view.ViewDirection.CrossProduct(right).Normalize();
            // Box frame: origin at the exported box's diagonal midpoint, with axes along the
            // dimension line and across it.
            var origin = (drawn.Corners[0] + drawn.Corners[2]) / 2;
            // Half extents are shrunk by 1 mm so a line that only grazes the box edge does not
            // count; a 10 mm wide box gives halfA of 4 mm.
            var halfA = drawn.Corners.Max(p => Math.Abs((p - origin).DotProduct(right))) - 1 / MmPerFoot;
            var halfB = drawn.Corners.Max(p => Math.Abs((p - origin).DotProduct(up))) - 1 / MmPerFoot;
            var crossings = new List<string>();
            // Control count: the same test with the half-height grown by 200 mm, reported beside
            // the real count for comparison.
            if ((drawing.Body.Concat(drawing.Outside))
                .Any(part => Enumerable.Range(0, Math.Max(0, part.Points.Count - 1)).Any(i =>
                    Crosses((part.Points[i] - origin).DotProduct(right), (part.Points[i] - origin).DotProduct(up),
                        (part.Points[i + 1] - origin).DotProduct(right), (part.Points[i + 1] - origin).DotProduct(up),
                        halfA, halfB + 200 / MmPerFoot))))
            {
                inside++;
            }
            // Each consecutive point pair of every body and outside part is tested against the
            // shrunk box.
            foreach (var part in drawing.Body.Concat(drawing.Outside))
            {
                for (var i = 0; i + 1 < part.Points.Count; i++)
                {
                    var a = part.Points[i];
                    var b = part.Points[i + 1];
                    if (Crosses((a - origin).DotProduct(right), (a - origin).DotProduct(up),
                        (b - origin).DotProduct(right), (b - origin).DotProduct(up), halfA, halfB))
                    {
                        var along = b - a;
                        // Angle between the crossing segment and the dimension line, from 0 to 90
                        // degrees; a zero-length segment reports 0 so a null vector is never
                        // normalized.
                        var angle = along.GetLength() < 1e-9
                            ? 0.0
                            : Math.Acos(Math.Min(1, Math.Abs(along.Normalize().DotProduct(right)))) * 180 / Math.PI;
                        crossings.Add($"{part.Kind} {along.GetLength() * MmPerFoot:0} mm at {angle:0} deg to the line");
                    }
                }
            }
            // Reference point on the line: its start for a bound line, otherwise its origin.
            var extension = line.IsBound ? line.GetEndPoint(0) : line.Origin;
            // Distance from the line to the box's nearer edge along up, in mm; it is positive only
            // when the whole box lies on the up side of the line.
            var nearEdgeMm = ((origin - extension).DotProduct(up) - halfB) * MmPerFoot;
            // Position of the box centre along the line from its start. fit tells whether it falls
            // within the line's length; alongMm of 120 on a 100 mm line reports 20 mm beyond.
            var alongMm = (origin - extension).DotProduct(right) * MmPerFoot;
            var lengthMm = line.IsBound ? line.Length * MmPerFoot : 0.0;
            var fit = !line.IsBound ? "unbound line"
                : alongMm >= 0 && alongMm <= lengthMm ? "over the line"
                : $"beyond the line by {(alongMm < 0 ? -alongMm : alongMm - lengthMm):0} mm";
            // The placement line is written for every checked dimension, whether it is crossed or
            // not.
            report.Append($"    place {dimension.Id.GetIdValue()}: digits' near edge {nearEdgeMm:0} mm from the line, {fit}, leader={dimension.HasLeader}\n");
            if (crossings.Count == 0)
            {
                continue;
            }
            hit++;
            report.Append($"  {dimension.Id.GetIdValue()} '{Galvoto.Revit.Dimensioning.DimensionValueLength.Drawn(dimension)}' " +
                          $"leader={dimension.HasLeader}: {string.Join("; ", crossings)}\n");
        }
        return $"struck: {hit}/{checked_} dimensions have a line through their digits " +
               $"(control with box grown 200 mm: {inside}/{checked_})\n" + report;
    }

    /// True when the segment crosses the axis-aligned box centred at the origin.
    private static bool Crosses(double x0, double y0, double x1, double y1, double ha, double hb)
    {
        // Liang–Barsky clipping. The segment is x0 + t*dx for t in [0,1]; each of the four box
        // sides narrows [lo,hi], and an empty interval means no crossing.
        var lo = 0.0;
        var hi = 1.0;
        var dx = x1 - x0;
        var dy = y1 - y0;
        // Pairs (p,q) for the left, right, bottom and top sides; q is negative where the start
        // point lies outside that side.
        foreach (var (p, q) in new[] { (-dx, x0 + ha), (dx, ha - x0), (-dy, y0 + hb), (dy, hb - y0) })
        {
            // The segment runs parallel to this side. If it lies outside, there is no hit; if
            // inside, this side sets no limit.
            if (Math.Abs(p) < 1e-12)
            {
                if (q < 0)
                {
                    return false;
                }
                continue;
            }
            // r is the parameter where the segment meets this side's line.
            var r = q / p;
            // p<0 means the segment enters across this side, which raises lo; p>0 means it leaves,
            // which lowers hi.
            if (p < 0)
            {
                if (r > hi) { return false; }
                if (r > lo) { lo = r; }
            }
            else
            {
                if (r < lo) { return false; }
                if (r < hi) { hi = r; }
            }
        }
        // A non-empty interval remains, so part of the segment is inside, including a segment
        // wholly inside. Example: (-2,0) to (2,0) with ha=1 gives lo=0.25 and hi=0.75.
        return true;
    }

    /// <summary>Which dimension values overlap another value, or are crossed
    /// by another dimension's stored lines.</summary>
    private static string Overlaps(Document document, View view,
        IReadOnlyList<Dimension> dimensions, IReadOnlyList<DrawnText> exported)
    {
        var reader = Galvoto.Revit.Pipeline.StoredDrawingReader.TryOpen(document, out var why);
        if (reader is null)
        {
            return "overlaps: stored drawings unavailable (" + why + ")\n";
        }
        // One entry per dimension that has exported text, a straight line and a stored drawing.
        // Each holds the same box frame as in Struck plus all its stored segments.
        var dims = new List<(long Id, string Text, XYZ Origin, XYZ Right, XYZ Up,
            double HalfA, double HalfB, (IReadOnlyList<XYZ> Corners, List<(XYZ, XYZ)> Lines) Drawn)>();
        foreach (var dimension in dimensions)
        {
            if (exported.FirstOrDefault(e => e.DimensionId == dimension.Id.GetIdValue()) is not { } drawn
                || dimension.Curve is not Line line)
            {
                continue;
            }
            var drawing = reader.ReadDrawing(view, dimension.Id);
            if (drawing is null)
            {
                continue;
            }
            var right = line.Direction;
            var up = view.ViewDirection.CrossProduct(right).Normalize();
            var origin = (drawn.Corners[0] + drawn.Corners[2]) / 2;
            // Parts are flattened into consecutive point pairs.
            var lines = drawing.Body.Concat(drawing.Outside).SelectMany(part =>
                Enumerable.Range(0, Math.Max(0, part.Points.Count - 1))
                    .Select(i => (part.Points[i], part.Points[i + 1]))).ToList();
            // Text falls back to ? when Drawn returns null.
            dims.Add((dimension.Id.GetIdValue(), Galvoto.Revit.Dimensioning.DimensionValueLength.Drawn(dimension) ?? "?", origin, right, up,
                drawn.Corners.Max(p => Math.Abs((p - origin).DotProduct(right))) - 1 / MmPerFoot,
                drawn.Corners.Max(p => Math.Abs((p - origin).DotProduct(up))) - 1 / MmPerFoot,
                (drawn.Corners, lines)));
        }
        var report = new StringBuilder();
        var crossedValues = 0;
        var crossedLines = 0;
        foreach (var a in dims)
        {
            // Hits tests one segment against a's shrunk box, in a's frame.
            bool Hits(XYZ p, XYZ q) =>
                Crosses((p - a.Origin).DotProduct(a.Right), (p - a.Origin).DotProduct(a.Up),
                    (q - a.Origin).DotProduct(a.Right), (q - a.Origin).DotProduct(a.Up), a.HalfA, a.HalfB);
            foreach (var b in dims)
            {
                if (a.Id == b.Id)
                {
                    continue;
                }
                // Value overlap means an edge of b's exported box crosses a's box. Only pairs with
                // b.Id above a.Id are tested, so each pair is counted once.
                if (b.Id > a.Id && Enumerable.Range(0, 4).Any(i =>
                    Hits(b.Drawn.Corners[i], b.Drawn.Corners[(i + 1) % 4])))
                {
                    crossedValues++;
                    report.Append($"  value {a.Id} '{a.Text}' overlaps value {b.Id} '{b.Text}'\n");
                }
                // Line crossings are checked both ways round, so a and b can each be reported as
                // crossed by the other.
                if (b.Drawn.Lines.Any(l => Hits(l.Item1, l.Item2)))
                {
                    crossedLines++;
                    report.Append($"  value {a.Id} '{a.Text}' is crossed by a line of dimension {b.Id}\n");
                }
            }
        }
        return $"overlaps: {crossedValues} value pairs overlap, {crossedLines} values crossed by another dimension's lines ({dims.Count} checked)\n{report}";
    }

    /// <summary>
    /// Runs the project's view exporter with TextContext and returns the collected texts in export
    /// order, one per measurable text node of a requested element.
    /// </summary>
    private static List<DrawnText> Read(
        Document document, View view, IEnumerable<long> ids)
    {
        // A hash set gives OnElementBegin2D a constant-time lookup for each element.
        var context = new TextContext(ids.ToHashSet());
        Galvoto.Revit.Pipeline.ViewVisuals.ViewVisualsCapture
            .NewExporter(document, context).Export(view);
        return context.Texts;
    }

    /// <summary>
    /// One exported text node: owning dimension id, text, font, and font height and layout size
    /// converted to mm, plus corner points in model coordinates.
    /// </summary>
    private sealed record DrawnText(
        long DimensionId, string Node, string Font, double HeightMm,
        double LayoutWidthMm, double LayoutHeightMm, IReadOnlyList<XYZ> Corners);

    /// <summary>
    /// Export context that skips geometry and collects only the text nodes of the requested
    /// elements.
    /// </summary>
    private sealed class TextContext : IExportContext2D
    {
        private readonly HashSet<long> _ids;
        /// <summary>
        /// Id of the requested element being exported, or -1 between elements; OnText records only
        /// while it is set.
        /// </summary>
        private long _current = -1;

        public TextContext(HashSet<long> ids) { _ids = ids; }
        public List<DrawnText> Texts { get; } = new();

        public bool Start() => true;
        public void Finish() { }
        public bool IsCanceled() => false;

        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }

        public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
        public void OnElementEnd(ElementId elementId) { }
        /// <summary>
        /// Linked models are skipped, and OnElementBegin2D also rejects elements that come from a
        /// link.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Skip;
        public void OnLinkEnd(LinkNode node) { }

        /// <summary>
        /// Starts recording for a requested host element; any other element is skipped together
        /// with its content.
        /// </summary>
        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            if (node.LinkInstanceId != ElementId.InvalidElementId
                || !_ids.Contains(node.ElementId.GetIdValue()))
            {
                return RenderNodeAction.Skip;
            }
            _current = node.ElementId.GetIdValue();
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Resetting here stops text of a later, unrequested element from being credited to this
        /// one.
        /// </summary>
        public void OnElementEnd2D(ElementNode node) => _current = -1;

        public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;
        public void OnInstanceEnd(InstanceNode node) { }
        /// <summary>
        /// Faces, edges, curves and polylines are skipped, so the export only walks what can carry
        /// text.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Skip;
        public void OnFaceEnd(FaceNode node) { }
        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) => RenderNodeAction.Skip;
        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) => RenderNodeAction.Skip;
        public RenderNodeAction OnCurve(CurveNode node) => RenderNodeAction.Skip;
        public RenderNodeAction OnPolyline(PolylineNode node) => RenderNodeAction.Skip;
        public void OnLight(LightNode node) { }
        public void OnMaterial(MaterialNode node) { }
        public void OnRPC(RPCNode node) { }
        public void OnPolymesh(PolymeshTopology node) { }
        public void OnLineSegment(LineSegment segment) { }
        public void OnPolylineSegments(PolylineSegments segments) { }

        public void OnText(TextNode node)
        {
            if (_current < 0)
            {
                return;
            }
            // Corners come from the project's text bounds helper. Nodes it cannot measure, or with
            // fewer than four corners, are dropped because later code indexes corners 0 to 3.
            if (!Galvoto.Revit.Pipeline.TagFootprintMeasurementExporter.TextBounds.TryFrom(node, out _, out var corners)
                || corners.Count < 4)
            {
                return;
            }
            Texts.Add(new DrawnText(
                _current, node.Text, node.FontName,
                node.FontHeight * MmPerFoot, node.Width * MmPerFoot, node.Height * MmPerFoot,
                corners));
        }
    }

    /// <summary>
    /// Draws a closed outline through the corners as detail lines, each given Ink and weight 1 so
    /// the next run can find and delete it.
    /// </summary>
    private static void Box(Document document, View view, IReadOnlyList<XYZ> corners)
    {
        var graphics = new OverrideGraphicSettings();
        graphics.SetProjectionLineColor(Ink);
        graphics.SetProjectionLineWeight(1);
        for (var i = 0; i < corners.Count; i++)
        {
            // Corners are first projected onto the view plane, because detail curves must lie in
            // it.
            var from = OnPlane(corners[i], view);
            var to = OnPlane(corners[(i + 1) % corners.Count], view);
            // Zero-length edges are skipped because Revit rejects a bound line that short.
            if (from.DistanceTo(to) < 1e-6)
            {
                continue;
            }
            var line = document.Create.NewDetailCurve(view, Line.CreateBound(from, to));
            view.SetElementOverrides(line.Id, graphics);
        }
    }

    /// <summary>Projects a point onto the view's plane, where detail lines
    /// must lie.</summary>
    private static XYZ OnPlane(XYZ point, View view) =>
        point - view.ViewDirection * (point - view.Origin).DotProduct(view.ViewDirection);

    /// <summary>
    /// Times creating count dimensions in the active view and reading their stored drawings, all
    /// inside a transaction group that is rolled back so nothing remains.
    /// </summary>
    private static string ActiveProbe(Document document, View view, int count)
    {
        var timer = Stopwatch.StartNew();
        using var outer = new TransactionGroup(document, "Dimension text probe (active view)");
        outer.Start();
        var ids = new List<ElementId>();
        using (var transaction = new Transaction(document, "Probe dimensions"))
        {
            transaction.Start();
            var crop = view.CropBox;
            // The crop box centre is mapped to model coordinates; points are placed at the view's
            // level elevation, or 0 without a level.
            var centre = crop.Transform.OfPoint((crop.Min + crop.Max) / 2);
            var right = view.RightDirection;
            var up = view.UpDirection;
            XYZ At(double a, double b) => new XYZ(centre.X, centre.Y,
                view.GenLevel?.Elevation ?? 0) + right * a + up * b;
            for (var i = 0; i < count; i++)
            {
                // Each dimension measures a different gap of 50 mm plus 37.3 mm per step, so the
                // third is 124.6 mm; rows sit 1500 mm apart along up.
                var offset = 50 + i * 37.3;
                var y = i * 1500 / MmPerFoot;
                var a = document.Create.NewDetailCurve(view,
                    Line.CreateBound(At(0, y), At(0, y + 1)));
                var b = document.Create.NewDetailCurve(view,
                    Line.CreateBound(At(offset / MmPerFoot, y), At(offset / MmPerFoot, y + 1)));
                // Two short detail lines serve as references, and the dimension runs along an
                // unbound line in the view's right direction.
                var refs = new ReferenceArray();
                refs.Append(new Reference(a));
                refs.Append(new Reference(b));
                ids.Add(document.Create.NewDimension(view,
                    Line.CreateUnbound(At(0, y + 0.5), right), refs).Id);
            }
            // Committed within the group; reading follows the commit, and the group rollback at
            // the end removes everything.
            transaction.Commit();
        }
        var created = timer.ElapsedMilliseconds;
        var reader = Galvoto.Revit.Pipeline.StoredDrawingReader
            .TryOpen(document, out var failure);
        var stored = 0;
        var withText = 0;
        var sample = new List<string>();
        foreach (var id in ids)
        {
            // With a null reader every drawing is null, so stored stays 0 and the TryOpen failure
            // text is reported.
            var drawing = reader?.ReadDrawing(view, id);
            if (drawing is null)
            {
                continue;
            }
            stored++;
            if (drawing.PlainTexts.Count > 0)
            {
                withText++;
            }
            // Only the first plain text of each drawing is sampled, with at most three samples in
            // all.
            foreach (var text in drawing.PlainTexts.Take(1))
            {
                if (sample.Count < 3)
                {
                    sample.Add($"'{text.Text}' box={text.Box[0].DistanceTo(text.Box[1]) * MmPerFoot:0.#}x" +
                               $"{text.Box[1].DistanceTo(text.Box[2]) * MmPerFoot:0.#} " +
                               $"modelWidth={text.ModelWidth * MmPerFoot:0.#} height={text.Height * MmPerFoot:0.#}");
                }
            }
        }
        var read = timer.ElapsedMilliseconds - created;
        // Rolling back the group undoes the committed transaction.
        outer.RollBack();
        return $"active-view probe x{count}: create+commit={created} ms " +
               $"read={read} ms stored={stored}/{count} with text={withText} " +
               $"e.g. {string.Join("; ", sample)} " +
               $"({reader?.LastFailure ?? failure}) total={timer.ElapsedMilliseconds} ms\n";
    }

    /// <summary>
    /// Runs the section probe three times, with 1, 1 and 300 dimensions. Each run uses a new
    /// temporary section view that is rolled back, and adds one report line of timings.
    /// </summary>
    private static string Probe(Document document, View view)
    {
        var report = new StringBuilder();
        // Uses the linear dimension type whose id equals the view's most common dimension type;
        // with none, the default type is used.
        var type = new FilteredElementCollector(document).OfClass(typeof(DimensionType))
            .Cast<DimensionType>()
            .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear
                && t.Id == ViewTypeOf(document, view));
        // First section view family type; First throws if the document has none.
        var family = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Section);
        var place = new XYZ(3280.839895013123, 3280.839895013123, 0);
        // The count 1 appears twice, giving two single-dimension runs before the large one.
        foreach (var n in new[] { 1, 1, 300 })
        {
        var drafting = (ViewSection?)null;
        var dimensions = new List<(Dimension, double Offset)>();
        var timer = Stopwatch.StartNew();
        using (var outer = new TransactionGroup(document, "Dimension text probe"))
        {
        outer.Start();
        using (var transaction = new Transaction(document, "Probe dimensions"))
        {
            transaction.Start();
            var sectionTimer = Stopwatch.StartNew();
            var transform = Transform.Identity;
            transform.Origin = place;
            // Section box about 40 m wide, with room for n rows 3000 mm apart plus 5000 mm; n=1
            // gives 8000 mm, and the depth is shallow.
            var box = new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(-5, -5, -1),
                Max = new XYZ(40000 / MmPerFoot, (n * 3000 + 5000) / MmPerFoot, 1),
            };
            drafting = ViewSection.CreateSection(document, family.Id, box);
            var createView = sectionTimer.ElapsedMilliseconds;
            // The view scale is copied from the active view so text sizes match it.
            drafting.Scale = view.Scale;
            drafting.SetCategoryHidden(new ElementId(-2001352L), true);
            var origin = drafting.Origin;
            var right = drafting.RightDirection;
            var up = drafting.UpDirection;
            // Stage timings are taken as differences of one running stopwatch.
            var scale = sectionTimer.ElapsedMilliseconds - createView;
            XYZ At(double x, double y) => origin + right * x + up * y;
            dimensions = new List<(Dimension, double)>();
            for (var i = 0; i < n; i++)
            {
                var offset = 50 + i * 37.3;
                var y = i * 3000 / MmPerFoot;
                var lineA = document.Create.NewDetailCurve(drafting,
                    Line.CreateBound(At(0, y), At(0, y + 1)));
                var lineB = document.Create.NewDetailCurve(drafting,
                    Line.CreateBound(At(offset / MmPerFoot, y), At(offset / MmPerFoot, y + 1)));
                var refs = new ReferenceArray();
                refs.Append(new Reference(lineA));
                refs.Append(new Reference(lineB));
                // Without a matching type, the dimension gets the document default.
                var dimension = type is null
                    ? document.Create.NewDimension(drafting,
                        Line.CreateUnbound(At(0, y + 0.5), right), refs)
                    : document.Create.NewDimension(drafting,
                        Line.CreateUnbound(At(0, y + 0.5), right), refs, type);
                dimensions.Add((dimension, offset));
            }
            var createDims = sectionTimer.ElapsedMilliseconds - createView - scale;
            // Regenerated before the export so the new dimensions are read in their updated state.
            document.Regenerate();
            var created = sectionTimer.ElapsedMilliseconds;
            var regen = created - createView - scale - createDims;
            // Restarted so the read time is measured from here alone.
            sectionTimer.Restart();
            string result;
            // A failed read is caught and reported as the result, so the commit and rollback below
            // still run.
            try
            {
                var texts = Read(document, drafting,
                    dimensions.Select(d => d.Item1.Id.GetIdValue()));
                var read = sectionTimer.ElapsedMilliseconds;
                var sample = texts.Take(3).Select(t =>
                {
                    // Samples use the first three texts; halfB here is the nearest corner's
                    // distance across the dimension line, in mm.
                    var dimension = dimensions.First(d => d.Item1.Id.GetIdValue() == t.DimensionId).Item1;
                    var lineOrigin = ((Line)dimension.Curve).Origin;
                    var halfB = t.Corners.Min(c => Math.Abs((c - lineOrigin).DotProduct(up))) * MmPerFoot;
                    return $"'{t.Node}' ink={t.Corners[0].DistanceTo(t.Corners[1]) * MmPerFoot:0.#}x" +
                           $"{t.Corners[1].DistanceTo(t.Corners[2]) * MmPerFoot:0.#} mm, {halfB:0.#} mm off the line";
                });
                var storeTimer = Stopwatch.StartNew();
                var storedReader = Galvoto.Revit.Pipeline.StoredDrawingReader
                    .TryOpen(document, out var storeFailure);
                // stored counts dimensions whose drawing holds at least one text, read before the
                // commit.
                var stored = dimensions.Count(d =>
                {
                    var drawing = storedReader?.ReadDrawing(drafting, d.Item1.Id);
                    return drawing?.Texts is { Count: > 0 };
                });
                var storeDiag = $" stored={stored}/{n} in {storeTimer.ElapsedMilliseconds} ms ({storedReader?.LastFailure})";
                // Elements in the temporary view are counted by category name, or by type name
                // without a category; up to twelve groups are printed.
                var elements = new FilteredElementCollector(document, drafting.Id)
                    .WhereElementIsNotElementType().Select(e => e.Category?.Name
                        ?? e.GetType().Name).GroupBy(n => n).Select(g => $"{g.Key}={g.Count()}");
                var dimension = dimensions[0].Item1;
                result = $"read={read} ms texts={texts.Count}/{n}{storeDiag} e.g. {string.Join("; ", sample)} | " +
                    $"view origin={drafting.Origin} dir={drafting.ViewDirection} right={drafting.RightDirection} " +
                    $"dim0 line={(dimension.Curve as Line)?.Origin} box={dimension.get_BoundingBox(drafting)?.Min} " +
                    $"visible: {string.Join(", ", elements.Take(12))}";
            }
            catch (Exception failure)
            {
                result = $"threw {failure.GetType().Name}: {failure.Message}";
            }
            var commitTimer = Stopwatch.StartNew();
            // After the commit the stored drawings are read again, this time counting drawings
            // only.
            transaction.Commit();
            var commit = commitTimer.ElapsedMilliseconds;
            var readerB = Galvoto.Revit.Pipeline.StoredDrawingReader
                .TryOpen(document, out var failureB);
            var storedB = 0;
            var textB = 0;
            foreach (var pair in dimensions)
            {
                var drawing = readerB?.ReadDrawing(drafting, pair.Item1.Id);
                if (drawing is null)
                {
                    continue;
                }
                storedB++;
            }
            result += $" | after commit ({commit} ms): stored={storedB}/{n} " +
                 $"in {commitTimer.ElapsedMilliseconds - commit} ms ({readerB?.LastFailure}) text={textB}";
            // The rollback removes the section view and everything created in it.
            outer.RollBack();
            report.Append($"section probe x{n}: create={created} ms (view={createView} " +
                          $"crop={scale} dims={createDims} regen={regen}) " +
                          $"{result} total={timer.ElapsedMilliseconds} ms\n");
        }
        }
        }
        return report.ToString();
    }

    /// <summary>
    /// Most frequent dimension type id among the view's dimensions. The stable sort lets ties go to
    /// the first group met, and a view without dimensions gives InvalidElementId.
    /// </summary>
    private static ElementId ViewTypeOf(Document document, View view) =>
        new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension))
            .Cast<Dimension>().GroupBy(d => d.GetTypeId()).OrderByDescending(g => g.Count())
                .Select(g => g.Key).FirstOrDefault() ?? ElementId.InvalidElementId;
}
