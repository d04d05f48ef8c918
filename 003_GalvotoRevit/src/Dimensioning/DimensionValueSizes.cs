using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Dimensioning;

/// <summary>What the dimension value text of the current settings looks like this session,
/// measured on the plugin's own print. Every new text is drawn and measured in the same
/// transaction group: one draw, one read, one rollback. What stays is measured per
/// (document, type, view scale): the ink of each text, the band the values occupy off the
/// dimension line, and how far the dimension's own strokes reach past its ends.</summary>
internal sealed class DimensionValueSizes
{
    private const double MmPerFoot = 304.8;
    private const double Spacings = 4.0;
    private const double Margin = 2.0;

    /// <summary>
    /// Null when the document has no default type. Then LengthMm is null and Measure returns "no
    /// dimension type".
    /// </summary>
    private readonly DimensionType? _type;
    private readonly DimensionValueFont? _font;
    private readonly Func<double, string>? _text;
    // GALVOTO_DIMENSION_VALUE_VERIFY=1 draws and probes every text and compares it with the ink
    // derived from the first probe of its shape, logging the differences.
    private int _verified, _verifyOver;
    private (double Width, double Height, double Bottom, double Center) _verifyMax;
    /// <summary>
    /// Reset by every Draw, so it counts only the latest run.
    /// </summary>
    private int _outsideCrop;

    private static bool VerifyRequested =>
        Environment.GetEnvironmentVariable("GALVOTO_DIMENSION_VALUE_VERIFY") == "1";

    private DimensionValueSizes(DimensionType? type, View view)
    {
        _type = type;
        if (type is null)
            return;
        _font = DimensionValueFont.Read(type, view.Scale);
        _text = DimensionValueLength.TextFor(type.Document, type);
        var key = SessionKey(type, view);
        // Debug verification must probe fresh even if this session already collected the same shape
        if (VerifyRequested)
            s_session.Remove(key);
        if (!s_session.TryGetValue(key, out _samples))
            s_session[key] = _samples = new Samples();
    }

    /// <summary>Everything the probed draw and dimension depend on.</summary>
    private static string SessionKey(DimensionType type, View view)
    {
        var key = new StringBuilder()
            .Append(type.Document.PathName).Append('|')
            .Append(type.Document.Title).Append('|')
            .Append(type.UniqueId).Append('|')
            .Append(view.Scale);
        // Parameters are ordered by id and then name, so the key is the same whatever order the
        // type reports them in. Any parameter change yields a new key and a fresh probe.
        foreach (var parameter in type.Parameters.Cast<Parameter>().OrderBy(p => p.Id.GetIdValue()).ThenBy(p => p.Definition?.Name, StringComparer.Ordinal))
            key.Append('|').Append(parameter.Id.GetIdValue()).Append('=')
                .Append(parameter.StorageType switch
                {
                    StorageType.Double => parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture),
                    StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
                    StorageType.String => parameter.AsString(),
                    StorageType.ElementId => parameter.AsElementId().GetIdValue().ToString(CultureInfo.InvariantCulture),
                    _ => ""
                });
        return key.ToString();
    }

    public static DimensionValueSizes Read(Document document, View view) =>
        new(DimensionWriter.DefaultType(document), view);

    /// <summary>The printed width of the value text for a distance, or null while it is not known
    /// (no type, or neither measured nor derivable from the font).</summary>
    public Func<double, double?>? LengthMm =>
        _text is null ? null : distanceMm =>
        {
            if (_lengths.TryGetValue(distanceMm, out var cached))
                return cached;
            var ink = Ink(_text(distanceMm))?.WidthMm;
            // A null result is not cached, so a later Measure can still fill that distance.
            return ink is null ? null : _lengths[distanceMm] = ink.Value;
        };

    /// <summary>The lengths <see cref="LengthMm"/> answered since the last <see cref="Measure"/>.</summary>
    public IReadOnlyDictionary<double, double> Lengths => _lengths;
    private readonly Dictionary<double, double> _lengths = [];

    /// <summary>Carries the measured text band and line end reach into the search profile.</summary>
    public DimensionSearchProfile Apply(DimensionSearchProfile profile) =>
        !(_samples.FarEdgeMm > _samples.NearEdgeMm) ? profile : profile with
        {
            TextGapMm = _samples.NearEdgeMm,
            TextHeightMm = _samples.FarEdgeMm - _samples.NearEdgeMm,
            EndReachMm = _samples.EndReachMm >= 0 ? _samples.EndReachMm : profile.EndReachMm,
            LineEndExtensionMm = _samples.EndReachMm >= 0 ? _samples.EndReachMm : profile.LineEndExtensionMm
        };

    // Samples are per (document, type, view scale and type parameters), shared by every instance
    // this session.
    private static readonly Dictionary<string, Samples> s_session = new(StringComparer.Ordinal);

    private readonly Samples _samples = new();
    private sealed class Samples
    {
        public readonly Dictionary<string, DimensionValueInk> Measured = new(StringComparer.Ordinal);
        /// <summary>
        /// Infinities mean nothing measured yet. Every probe and derived text widens the band by
        /// min/max.
        /// </summary>
        public double NearEdgeMm = double.PositiveInfinity, FarEdgeMm = double.NegativeInfinity;
        /// <summary>
        /// Stays negative until a stroke is read. Apply then keeps the profile's own reach.
        /// </summary>
        public double EndReachMm = double.NegativeInfinity;
    }

    /// <summary>The measured ink of a text this session, otherwise the font's estimate; null when
    /// neither is known.</summary>
    public DimensionValueInk? Ink(string text) =>
        _samples.Measured.TryGetValue(text, out var sampled) ? sampled : _font is null ? null : FontInk(text);

    /// <summary>The font's estimate, kept apart so a runtime without WPF reaches it only when there is a font.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private DimensionValueInk? FontInk(string text) => _font!.Ink(text);

    /// <summary>Measures the value text for these distances on the plugin's own print: draws query
    /// dimensions, reads their stored drawings and rolls the whole group back. Returns a summary of
    /// the run, or the reason nothing was measured.</summary>
    public string Measure(Document document, View view, IEnumerable<double> distancesMm)
    {
        // Cleared so answers from font estimates are asked again once measurements may have
        // replaced them.
        _lengths.Clear();
        if (_type is null || _text is null)
            return "no dimension type";
        var wanted = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var distance in distancesMm)
        {
            // Non-positive distances are never drawn.
            if (distance <= 0)
                continue;
            var text = _text(distance);
            // Keyed by printed text, so two distances that print the same text are drawn once,
            // with the first distance.
            if (!_samples.Measured.ContainsKey(text) && !wanted.ContainsKey(text))
                wanted[text] = distance;
        }
        if (wanted.Count == 0)
            return $"nothing new to measure ({_samples.Measured.Count} known this session)";
        // Probes are drawn and read only in the document's active view.
        if (document.ActiveView?.Id != view.Id)
            return "view is not active";
        string? readError;
        StoredDrawingReader? reader;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.openReader"))
        reader = StoredDrawingReader.TryOpen(document, out readError);
        if (reader is null)
            return $"stored drawings unavailable ({readError})";
        // Texts with the same advance key share one drawn probe; the others are derived from its
        // strokes.
        var shapes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var text in wanted.Keys)
        {
            // Without a font, every text is its own shape and gets its own probe.
            var key = _font?.AdvanceKey(text) ?? $"text:{text}";
            if (!shapes.TryGetValue(key, out var members))
                shapes[key] = members = [];
            members.Add(text);
        }
        var verify = VerifyRequested;
        // When verifying, every text is drawn. Otherwise only the first text of each shape is
        // drawn.
        var drawn = verify ? wanted : shapes.Values.Select(texts => texts[0])
            .ToDictionary(text => text, text => wanted[text], StringComparer.Ordinal);
        var sw = Stopwatch.StartNew();
        var mismatched = 0;
        var missing = 0;
        var derived = 0;
        // Begun before the group, so it is disposed after it. The finally block reports the
        // group's rollback to it.
        using var doc = RolledBackWork.Begin(document);
        // The draw and the read form one group, rolled back as one.
        using var group = new TransactionGroup(document, "Measure dimension values");
        group.Start();
        try
        {
            List<(string Text, ElementId DimensionId, XYZ TextPosition, double OffsetMm)> created;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.draw"))
                created = Draw(document, view, drawn);
            // Includes the time spent opening the reader and grouping shapes, since the stopwatch
            // started before them.
            var drawMs = sw.ElapsedMilliseconds;
            var right = view.RightDirection;
            var up = view.UpDirection;
            var why = new Dictionary<string, int>(StringComparer.Ordinal);
            void Missing(string reason) { missing++; why[reason] = why.TryGetValue(reason, out var n) ? n + 1 : 1; }
            // The first drawing read is timed apart from the rest.
            var first = 0;
            foreach (var (text, dimensionId, textPosition, offsetMm) in created)
            {
                if (document.GetElement(dimensionId) is not Dimension dimension)
                { Missing("noDimension"); continue; }
                StoredDrawing? drawing;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming(first++ == 0 ? "dim.values.readDrawing.first" : "dim.values.readDrawing"))
                drawing = reader.ReadDrawing(view, dimensionId);
                if (drawing is null)
                { Missing(reader.LastFailure ?? "noDrawing"); continue; }
                // Only the first visible text of the drawing is used.
                var drawnText = drawing.PlainTexts.FirstOrDefault(t => !t.Unseen);
                if (drawnText is null)
                { Missing("noText"); continue; }
                // A probe that printed different text is skipped whole. Its shape's other texts
                // then stay on the font estimate.
                if (!string.Equals(drawnText.Text, text, StringComparison.Ordinal))
                { mismatched++; continue; }
                // One real probe per advance key (every text when verifying); the other texts of
                // the shape are derived from the probe's own strokes.
                var along = ((dimension.TextPosition - textPosition).DotProduct(up)) * MmPerFoot;
                // The key must be built exactly as when grouping, or the lookup into shapes would
                // miss.
                var writtenTexts = verify ? new List<string> { text } : shapes[_font?.AdvanceKey(text) ?? $"text:{text}"];
                foreach (var writtenText in writtenTexts)
                {
                    // The probe's own text is stored below from its own ink.
                    if (writtenText == text)
                        continue;
                    DimensionValueInk inkOf;
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.deriveInk"))
                    inkOf = InkOf(drawnText with { Text = writtenText }, dimension.TextPosition, view);
                    _samples.Measured[writtenText] = inkOf;
                    _samples.NearEdgeMm = Math.Min(_samples.NearEdgeMm, along + inkOf.BottomMm);
                    _samples.FarEdgeMm = Math.Max(_samples.FarEdgeMm, along + inkOf.BottomMm + inkOf.HeightMm);
                    derived++;
                }
                DimensionValueInk ink;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.probeInk"))
                ink = InkOf(drawnText, dimension.TextPosition, view);
                _samples.Measured[text] = ink;
                if (verify)
                    Verify(text, ink, drawnText, dimension.TextPosition, view);
                AutoTagPerformanceDiagnosticsLogger.WriteLazy(() => FormattableString.Invariant(
                    $"VALUE_INK text=\"{text}\" widthMm={ink.WidthMm:R} heightMm={ink.HeightMm:R} bottomMm={ink.BottomMm:R} centerMm={ink.CenterAlongMm:R} fontWidthMm={_font?.Ink(text)?.WidthMm:R} box={string.Join(";", drawnText.Box.Select(p => $"{(p - dimension.TextPosition).DotProduct(right) * MmPerFoot:R},{(p - dimension.TextPosition).DotProduct(up) * MmPerFoot:R}"))}"));
                var bottom = along + ink.BottomMm;
                _samples.NearEdgeMm = Math.Min(_samples.NearEdgeMm, bottom);
                _samples.FarEdgeMm = Math.Max(_samples.FarEdgeMm, bottom + ink.HeightMm);
                // The dimension's own strokes: how far past either end of the measured span they reach.
                foreach (var p in drawing.Body.Concat(drawing.Outside).SelectMany(part => part.Points))
                {
                    var offset = (p - textPosition).DotProduct(right);
                    // Draw stores the span in feet in OffsetMm, and offset is in feet from the
                    // probe's left end, so a stroke reaches past the far end by offset minus the
                    // span and past the near end by -offset. Example: a 0.1 ft span and a stroke
                    // at 0.11 ft reach 0.01 ft, which is 3.048 mm.
                    _samples.EndReachMm = Math.Max(_samples.EndReachMm, Math.Max(offset - offsetMm, -offset) * MmPerFoot);
                }
            }
            if (verify)
                AutoTagPerformanceDiagnosticsLogger.Write(FormattableString.Invariant(
                    $"VALUE_VERIFY compared={_verified} maxWidthDiffMm={_verifyMax.Width:R} maxHeightDiffMm={_verifyMax.Height:R} maxBottomDiffMm={_verifyMax.Bottom:R} maxCenterDiffMm={_verifyMax.Center:R} over1e-6={_verifyOver}"));
            return $"measured={created.Count - missing - mismatched}/{wanted.Count} " +
                   $"probes={created.Count} derived={derived} shapes={shapes.Count} missing={missing} " +
                   $"({string.Join(",", why.Select(p => $"{p.Key}:{p.Value}"))}) " +
                   $"outsideCrop={_outsideCrop} mismatched={mismatched} " +
                   $"digits={_samples.NearEdgeMm:0.#}..{_samples.FarEdgeMm:0.#} mm off the line, line ends reach {_samples.EndReachMm:0.#} mm " +
                   $"drawMs={drawMs} readMs={sw.ElapsedMilliseconds - drawMs}";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation becomes the returned text. Cancellation propagates
            // after the rollback.
            return $"failed: {exception.GetType().Name}: {exception.Message}";
        }
        finally
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.rollback"))
                if (group.HasStarted() && !group.HasEnded()) doc.RolledBack(group.RollBack());
        }
    }

    // Query dimensions in a grid inside the view's crop, starting at its lower left corner: each
    // dimension spans two short detail lines as far apart as the distance it prints.
    private List<(string Text, ElementId DimensionId, XYZ TextPosition, double OffsetMm)> Draw(Document document, View view, Dictionary<string, double> wanted)
    {
        var marks = new List<(string, ElementId, XYZ, double)>(wanted.Count);
        var right = view.RightDirection;
        var up = view.UpDirection;
        XYZ origin = ProbeOrigin(view);
        XYZ At(double along, double across) => origin + right * along + up * across;
        // The type's value times the view scale, or 0.01 when the parameter is absent. It sets the
        // probe line length, the row spacing (4x) and the margin (2x). Example: 0.01 at scale 100
        // gives 1 ft lines, 4 ft rows and a 2 ft margin.
        var thick = (_type!.get_Parameter((BuiltInParameter)(-1006301L))?.AsDouble() ?? 0.01) * view.Scale;
        var line = thick;
        var spacing = Spacings * thick;
        var (minAlong, minAcross, cropWidth, cropHeight) = CropInView(view, origin);
        var margin = Margin * thick;
        var column = minAlong + margin;
        var row = minAcross + margin;
        _outsideCrop = 0;
        using var transaction = new Transaction(document, "Measure dimension values");
        transaction.Start();
        foreach (var (text, digitsMm) in wanted)
        {
            var digits = digitsMm / MmPerFoot;
            // Each column is at least ten line lengths wide, so even short spans keep neighbouring
            // texts apart.
            var columnWidth = Math.Max(digits, 10 * thick) + margin;
            // A column that would not fit inside the crop: advance to the next row.
            if (column > minAlong + margin && column + columnWidth > minAlong + cropWidth - margin)
            {
                column = minAlong + margin;
                row += spacing;
            }
            var left = column;
            column += columnWidth;
            var bottom = row;
            // Probes beyond the crop are still drawn; they are only counted.
            if (bottom + line > minAcross + cropHeight - margin
                || left + digits > minAlong + cropWidth - margin)
                _outsideCrop++;
            double rightEdge = left + digits;
            var startLine = document.Create.NewDetailCurve(view, Line.CreateBound(At(left, bottom), At(left, bottom + line)));
            var endLine = document.Create.NewDetailCurve(view, Line.CreateBound(At(rightEdge, bottom), At(rightEdge, bottom + line)));
            var references = new ReferenceArray();
            references.Append(new Reference(startLine));
            references.Append(new Reference(endLine));
            // The unbound line runs along right through the middle of both detail lines.
            var mark = document.Create.NewDimension(view, Line.CreateUnbound(At(left, bottom + line / 2), right),
                references, _type);
            // The stored text position is the dimension line's point at the left end. The span is
            // stored in feet.
            marks.Add((text, mark.Id, At(left, bottom + line / 2), digits));
        }
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.draw.commit"))
            transaction.Commit();
        return marks;
    }

    /// <summary>Compares a probed text with the ink derived from the first probe of its shape and
    /// logs any difference above 1e-6 mm.</summary>
    private void Verify(string text, DimensionValueInk measured, StoredPlainText drawn, XYZ textPosition, View view)
    {
        var key = _font?.AdvanceKey(text) ?? $"text:{text}";
        // The first probe of a shape becomes the reference and is not compared.
        if (!_verifyFirst.TryGetValue(key, out var first))
        {
            _verifyFirst[key] = (drawn, textPosition);
            return;
        }
        var derived = InkOf(first.Drawn with { Text = text }, first.TextPosition, view);
        var widthDiff = Math.Abs(derived.WidthMm - measured.WidthMm);
        var heightDiff = Math.Abs(derived.HeightMm - measured.HeightMm);
        var bottomDiff = Math.Abs(derived.BottomMm - measured.BottomMm);
        var centerDiff = Math.Abs(derived.CenterAlongMm - measured.CenterAlongMm);
        _verified++;
        // Max diffs are tracked over every comparison, including those under the threshold.
        if (Math.Max(Math.Max(widthDiff, heightDiff), Math.Max(bottomDiff, centerDiff)) > 1e-6)
        {
            _verifyOver++;
            AutoTagPerformanceDiagnosticsLogger.Write($"VALUE_VERIFY_DIFF text=\"{text}\" first=\"{first.Drawn.Text}\" w={widthDiff:R} h={heightDiff:R} b={bottomDiff:R} c={centerDiff:R}");
        }
        _verifyMax = (Math.Max(_verifyMax.Width, widthDiff), Math.Max(_verifyMax.Height, heightDiff),
            Math.Max(_verifyMax.Bottom, bottomDiff), Math.Max(_verifyMax.Center, centerDiff));
    }
    private readonly Dictionary<string, (StoredPlainText Drawn, XYZ TextPosition)> _verifyFirst = new(StringComparer.Ordinal);

    /// <summary>The view's crop box in view coordinates (along right, across up, offsets from the
    /// given origin).</summary>
    private static (double MinAlong, double MinAcross, double Width, double Height) CropInView(View view, XYZ origin)
    {
        var box = view.CropBox;
        var right = view.RightDirection;
        var up = view.UpDirection;
        var minAlong = double.PositiveInfinity;
        var maxAlong = double.NegativeInfinity;
        var minAcross = double.PositiveInfinity;
        var maxAcross = double.NegativeInfinity;
        foreach (var x in new[] { box.Min.X, box.Max.X })
        foreach (var y in new[] { box.Min.Y, box.Max.Y })
        {
            // Only the four corners at the box's minimum Z are projected. The result is offsets
            // along right and up from origin.
            var offset = box.Transform.OfPoint(new XYZ(x, y, box.Min.Z)) - origin;
            var along = offset.DotProduct(right);
            var across = offset.DotProduct(up);
            minAlong = Math.Min(minAlong, along);
            maxAlong = Math.Max(maxAlong, along);
            minAcross = Math.Min(minAcross, across);
            maxAcross = Math.Max(maxAcross, across);
        }
        return (minAlong, minAcross, maxAlong - minAlong, maxAcross - minAcross);
    }

    /// <summary>The view's probe origin: the crop box centre, at the generated level's elevation
    /// for plans and projected onto the view plane otherwise.</summary>
    private static XYZ ProbeOrigin(View view)
    {
        var box = view.CropBox;
        var mid = box.Transform.OfPoint((box.Min + box.Max) / 2);
        // Plans are probed at their level's elevation. Other views use the crop centre moved along
        // the view direction onto the plane through the view origin.
        if (view is ViewPlan && view.GenLevel is { } level)
            return new XYZ(mid.X, mid.Y, level.Elevation);
        var direction = view.ViewDirection;
        return mid - direction * (mid - view.Origin).DotProduct(direction);
    }

    /// <summary>The text's corners as the footprint exporter bounds them, or the drawn box
    /// reordered when it cannot; null when the drawn box has fewer than four corners.</summary>
    internal static IReadOnlyList<XYZ>? InkCorners(StoredPlainText drawn, DimensionType type, double viewScale)
    {
        // Fewer than four drawn corners give no ink corners.
        if (drawn.Box.Count < 4)
            return null;
        var inkCorners = drawn.Box;
        // Both branches start from drawn corner 1, the same point passed as the anchor.
        return TagFootprintMeasurementExporter.TextBounds.TryFromDrawnText(new StoredDrawnText(
            drawn.Text, inkCorners[1],
            false,
            false,
            type.get_Parameter((BuiltInParameter)(-1006300L))?.AsString() ?? "",
            (type.get_Parameter((BuiltInParameter)(-1006301L))?.AsDouble() ?? 0) * MmPerFoot,
            type.get_Parameter((BuiltInParameter)(-1006327L))?.AsDouble() ?? 1.0,
            type.get_Parameter((BuiltInParameter)(-1006311L))?.AsInteger() == 1,
            type.get_Parameter((BuiltInParameter)(-1006312L))?.AsInteger() == 1,
            type.get_Parameter((BuiltInParameter)(-1006313L))?.AsInteger() == 1,
            new[] { inkCorners[0], inkCorners[3], inkCorners[2], inkCorners[1] }), viewScale, out _, out var corners)
            ? corners : new[] { inkCorners[1], inkCorners[2], inkCorners[3], inkCorners[0] };
    }

    // The ink of a drawn text relative to the dimension's text position: the axis-aligned box of
    // its drawn corners, refined by the footprint exporter's text bounds when they resolve.
    private DimensionValueInk InkOf(StoredPlainText drawn, XYZ textPosition, View view)
    {
        var right = view.RightDirection;
        var up = view.UpDirection;
        // Offsets in feet from the text position, along right and up.
        var local = drawn.Box.Select(p => ((p - textPosition).DotProduct(right), (p - textPosition).DotProduct(up))).ToArray();
        var minAlong = local.Min(p => p.Item1);
        var maxAlong = local.Max(p => p.Item1);
        var minAcross = local.Min(p => p.Item2);
        var maxAcross = local.Max(p => p.Item2);
        XYZ At(double a, double b) => textPosition + right * a + up * b;
        var type = _type!;
        // The exporter gets the axis-aligned box, anchored at its minimum corner. When it
        // resolves, its corners replace the drawn box.
        if (TagFootprintMeasurementExporter.TextBounds.TryFromDrawnText(new StoredDrawnText(
            drawn.Text, At(minAlong, minAcross),
            false,
            false,
            type.get_Parameter((BuiltInParameter)(-1006300L))?.AsString() ?? "",
            (type.get_Parameter((BuiltInParameter)(-1006301L))?.AsDouble() ?? 0) * MmPerFoot,
            type.get_Parameter((BuiltInParameter)(-1006327L))?.AsDouble() ?? 1.0,
            type.get_Parameter((BuiltInParameter)(-1006311L))?.AsInteger() == 1,
            type.get_Parameter((BuiltInParameter)(-1006312L))?.AsInteger() == 1,
            type.get_Parameter((BuiltInParameter)(-1006313L))?.AsInteger() == 1,
            new[] { At(minAlong, maxAcross), At(maxAlong, maxAcross), At(maxAlong, minAcross), At(minAlong, minAcross) }),
            view.Scale, out _, out var corners))
        {
            local = corners.Select(p => ((p - textPosition).DotProduct(right), (p - textPosition).DotProduct(up))).ToArray();
            minAlong = local.Min(p => p.Item1);
            maxAlong = local.Max(p => p.Item1);
            minAcross = local.Min(p => p.Item2);
            maxAcross = local.Max(p => p.Item2);
        }
        // Positional order: across minimum, across extent, along extent, along centre, all in mm.
        // Example: along -0.01..0.02 ft gives an extent of 9.144 mm and a centre of 1.524 mm.
        return new DimensionValueInk(minAcross * MmPerFoot, (maxAcross - minAcross) * MmPerFoot,
            (maxAlong - minAlong) * MmPerFoot, (minAlong + maxAlong) / 2 * MmPerFoot);
    }
}
