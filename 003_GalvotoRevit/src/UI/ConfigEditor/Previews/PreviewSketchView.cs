/*
 * Draws a PreviewSketch inside this WPF element, scaled uniformly to fit and centred. OnRender
 * works out one scale and offset from the sketch frame and flips the Y axis, so larger sketch Y
 * values appear higher on screen. It draws context strokes first and subject strokes on top, with
 * one frozen geometry and pen per ink. Labels come last: each is laid out at a fixed em size, then
 * scaled to fit its box and rotated along its direction. A static cache of typefaces is shared by
 * every instance.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

public sealed class PreviewSketchView : FrameworkElement
{
    /// <summary>
    /// AffectsRender means that setting this property, or either brush property below, makes WPF
    /// call OnRender again.
    /// </summary>
    public static readonly DependencyProperty SketchProperty =
        DependencyProperty.Register(
            nameof(Sketch),
            typeof(PreviewSketch),
            typeof(PreviewSketchView),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubjectBrushProperty =
        DependencyProperty.Register(
            nameof(SubjectBrush),
            typeof(Brush),
            typeof(PreviewSketchView),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ContextBrushProperty =
        DependencyProperty.Register(
            nameof(ContextBrush),
            typeof(Brush),
            typeof(PreviewSketchView),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private const double SubjectThickness = 1.25;
    private const double ContextThickness = 1.0;
    /// <summary>
    /// Text is measured at this size and then scaled, so the label's box sets the final glyph size,
    /// not this value.
    /// </summary>
    private const double LayoutEmSize = 100.0;
    /// <summary>
    /// A label whose box height maps to fewer than this many device-independent units is skipped.
    /// </summary>
    private const double MinimumTextHeight = 3.0;
    private const string DefaultFont = "Arial";

    /// <summary>
    /// The key is font name, bold and italic, and each new combination adds one entry.
    /// </summary>
    private static readonly Dictionary<(string Font, bool Bold, bool Italic), Typeface> Typefaces = new();

    public PreviewSketchView()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    public PreviewSketch? Sketch
    {
        get => (PreviewSketch?)GetValue(SketchProperty);
        set => SetValue(SketchProperty, value);
    }

    public Brush? SubjectBrush
    {
        get => (Brush?)GetValue(SubjectBrushProperty);
        set => SetValue(SubjectBrushProperty, value);
    }

    public Brush? ContextBrush
    {
        get => (Brush?)GetValue(ContextBrushProperty);
        set => SetValue(ContextBrushProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var sketch = Sketch;
        var frame = sketch?.Frame ?? PreviewRect.Empty;
        // A zero or negative frame or control size would make the scale infinite or meaningless,
        // so nothing is drawn.
        if (sketch is null || frame.IsEmpty || frame.Width <= 0.0 || frame.Height <= 0.0
            || ActualWidth <= 0.0 || ActualHeight <= 0.0)
            return;

        // Example: a 200x100 frame in a 400x400 control gives scale min(2, 4) = 2, a drawing
        // 400x200, offsetX 0 and offsetY 100.
        var scale = Math.Min(ActualWidth / frame.Width, ActualHeight / frame.Height);
        var offsetX = (ActualWidth - (frame.Width * scale)) / 2.0;
        var offsetY = (ActualHeight - (frame.Height * scale)) / 2.0;

        // Frame MinX maps to the left edge of the drawing and MaxY to its top, which flips the Y
        // axis.
        Point MapPoint(PreviewPoint point)
            => new(
                offsetX + ((point.X - frame.MinX) * scale),
                offsetY + ((frame.MaxY - point.Y) * scale));

        // Context is drawn first so subject strokes paint over it.
        DrawStrokes(drawingContext, sketch, PreviewInk.Context, ContextBrush, ContextThickness, MapPoint);
        DrawStrokes(drawingContext, sketch, PreviewInk.Subject, SubjectBrush, SubjectThickness, MapPoint);

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var label in sketch.Labels)
        {
            // Any ink other than Subject uses ContextBrush, and a null brush skips the label.
            var brush = label.Ink == PreviewInk.Subject ? SubjectBrush : ContextBrush;
            if (brush is not null)
                DrawLabel(drawingContext, label, brush, scale, pixelsPerDip, MapPoint);
        }
    }

    private static void DrawStrokes(
        DrawingContext drawingContext,
        PreviewSketch sketch,
        PreviewInk ink,
        Brush? brush,
        double thickness,
        Func<PreviewPoint, Point> map)
    {
        if (brush is null)
            return;

        // All strokes of one ink go into a single geometry, so each ink costs one DrawGeometry
        // call.
        var geometry = new StreamGeometry();
        var hasFigures = false;
        using (var context = geometry.Open())
        {
            foreach (var stroke in sketch.Strokes)
            {
                // Strokes of the other ink are skipped, as are strokes with fewer than two points,
                // since they can't form a line.
                if (stroke.Ink != ink || stroke.Points.Count < 2)
                    continue;

                // The two false arguments start an unfilled, open figure.
                context.BeginFigure(map(stroke.Points[0]), false, false);
                var points = new Point[stroke.Points.Count - 1];
                for (var i = 1; i < stroke.Points.Count; i++)
                    points[i - 1] = map(stroke.Points[i]);
                context.PolyLineTo(points, true, false);
                hasFigures = true;
            }
        }

        // If no stroke matched, nothing is drawn.
        if (!hasFigures)
            return;

        geometry.Freeze();
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private static void DrawLabel(
        DrawingContext drawingContext,
        PreviewLabel label,
        Brush brush,
        double scale,
        double pixelsPerDip,
        Func<PreviewPoint, Point> map)
    {
        // Label width and height are in sketch units; multiplying by scale turns them into
        // device-independent units.
        var widthPixels = label.Width * scale;
        var heightPixels = label.Height * scale;
        if (heightPixels < MinimumTextHeight)
            return;

        var text = new FormattedText(
            label.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            TypefaceFor(label),
            LayoutEmSize,
            brush,
            pixelsPerDip);
        // Empty text has zero width and would divide by zero below.
        if (text.Height <= 0.0 || text.WidthIncludingTrailingWhitespace <= 0.0)
            return;

        // Example: a 50x10 box with text measuring 400x115 gives min(0.087, 0.125) = 0.087, so
        // height limits the size.
        var localScale = Math.Min(
            heightPixels / text.Height,
            widthPixels / text.WidthIncludingTrailingWhitespace);
        var topLeft = map(label.TopLeft);
        // The angle is negated because screen Y points down. Along (1, 1) gives -45 degrees, which
        // tilts the text upward to the right.
        var angle = -Math.Atan2(label.Along.Y, label.Along.X) * 180.0 / Math.PI;

        // The pushes run in reverse order on the text: it is scaled, then rotated about its
        // top-left, then moved. The three Pops undo them.
        drawingContext.PushTransform(new TranslateTransform(topLeft.X, topLeft.Y));
        drawingContext.PushTransform(new RotateTransform(angle));
        drawingContext.PushTransform(new ScaleTransform(localScale, localScale));
        // Dividing heightPixels by localScale gives the box height in unscaled text units, so the
        // text is centred vertically in the box.
        drawingContext.DrawText(text, new Point(0.0, ((heightPixels / localScale) - text.Height) / 2.0));
        drawingContext.Pop();
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Typeface TypefaceFor(PreviewLabel label)
    {
        // A blank or whitespace font name falls back to Arial.
        var font = string.IsNullOrWhiteSpace(label.FontName) ? DefaultFont : label.FontName;
        // The assignment expression both stores the new typeface and returns it.
        return Typefaces.TryGetValue((font, label.Bold, label.Italic), out var typeface)
            ? typeface
            : Typefaces[(font, label.Bold, label.Italic)] = new Typeface(
                new FontFamily(font),
                label.Italic ? FontStyles.Italic : FontStyles.Normal,
                label.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
    }
}
