using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Dimensioning;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Draws the footprint Galvoto assumes for every value of the selected linear dimensions
/// (or of every linear dimension in the active view when nothing is selected): the digit
/// band and the clearance band around it, as coloured detail lines. Boxes left by earlier
/// runs are removed first. The figures are written to
/// <c>%TEMP%\galvoto-dimension-footprints.txt</c>, and a PNG of a few boxed values per
/// orientation goes to <c>%TEMP%\galvoto-dimension-footprints</c>.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugDimensionFootprintCommand : IExternalCommand
{
    private static readonly Color Digits = new(30, 170, 60);
    private static readonly Color Clearance = new(240, 150, 0);
    // Not drawn here; only recognised when removing boxes of earlier runs.
    private static readonly Color Earlier = new(220, 30, 30);
    private const double MmPerFoot = 304.8;

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        UIDocument ui = data.Application.ActiveUIDocument;
        Document document = ui.Document;
        View view = document.ActiveView;

        // Selected linear dimensions, falling back to every one in the view.
        var selected = ui.Selection.GetElementIds()
            .Select(document.GetElement).OfType<Dimension>().ToList();
        var dimensions = selected.Count > 0
            ? selected
            : new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension))
                .Cast<Dimension>().Where(static d => d.DimensionShape == DimensionShape.Linear).ToList();

        DimensionSearchProfile profile = DimensionLayoutSettings
            .ForScale(view.Scale, DimensionWriter.TextStyle(document))
            .Profile;

        var report = new StringBuilder(
            $"view={view.Name} scale=1:{view.Scale} dimensions={dimensions.Count} " +
            $"textHeight={profile.TextHeightMm:0} clearance={profile.ClearanceMm:0} (drawing mm)\n");

        int drawn = 0;
        var typesReported = new System.Collections.Generic.HashSet<long>();
        // Up to three examples per orientation are framed for images, not every one.
        var framed = new System.Collections.Generic.List<(string Name, XYZ Centre, double Width)>();
        using var transaction = new Transaction(document, "Debug dimension footprints");
        transaction.Start();

        // Remove boxes left over from earlier runs.
        var stale = new FilteredElementCollector(document, view.Id).OfClass(typeof(CurveElement))
            .Where(e => IsBoxColour(view.GetElementOverrides(e.Id).ProjectionLineColor))
            .Select(e => e.Id).ToList();
        // An empty list is not passed to Delete.
        if (stale.Count > 0)
        {
            document.Delete(stale);
        }

        report.Append($"removed {stale.Count} lines of earlier boxes\n");

        foreach (Dimension dimension in dimensions)
        {
            // Dimensions whose curve is not a straight line are skipped and not counted as drawn.
            if (dimension.Curve is not Line curve)
            {
                continue;
            }

            if (document.GetElement(dimension.GetTypeId()) is DimensionType type)
            {
                // Each dimension type's formatting is written to the report once, however many
                // dimensions use it.
                if (typesReported.Add(type.Id.GetIdValue()))
                {
                    report.Append(Format(document, type));
                }

                DimensionValueFont? font = DimensionValueFont.Read(type, view.Scale);
                Func<double, string> measure = DimensionValueLength.TextFor(document, type);

                // A segmented dimension carries one label per leg, each with its own
                // length and its own text position; a single-segment one carries its
                // own. Box every one of them.
                var labels = dimension.NumberOfSegments > 0
                    ? dimension.Segments.Cast<DimensionSegment>().Select(s => (s.Value, s.ValueString,
                        s.IsTextPositionAdjustable() ? s.TextPosition : null))
                    : new[] { (dimension.Value, dimension.ValueString,
                        dimension.IsTextPositionAdjustable() ? dimension.TextPosition : null) };

                XYZ direction = curve.Direction.Normalize();
                // Crossing the view direction with the leg gives the perpendicular to the leg
                // within the view plane.
                XYZ across = view.ViewDirection.CrossProduct(direction).Normalize();
                foreach ((double? value, string valueString, XYZ? textPosition) in labels)
                {
                    // Labels with no value, or whose text position cannot be read, are not boxed.
                    if (value is not double lengthFeet || textPosition is null)
                    {
                        continue;
                    }

                    // Dimension values are in Revit's internal feet, so multiplying by 304.8 gives
                    // the millimetres the formatter expects, e.g. 3.28084 ft becomes 1000 mm.
                    string text = measure(lengthFeet * MmPerFoot);
                    DimensionValueInk? ink = font?.Ink(text);

                    // The reading sits on the upright side of the leg.
                    XYZ up = ReadingUp(across);
                    // When the font cannot be read, the box falls back to a zero bottom, the
                    // profile's text height and its text length, and the report marks it as a
                    // guess.
                    double bottom = ink?.BottomMm ?? 0d;
                    double digitHeight = ink?.HeightMm ?? profile.TextHeightMm;
                    // The digit box is centred above the text position by the ink's bottom plus
                    // half its height, converted from mm to feet, e.g. (0.5 + 2.5 / 2) mm = 1.75
                    // mm ≈ 0.00574 ft.
                    XYZ digitCenter = textPosition + up * ((bottom + digitHeight / 2d) / MmPerFoot);

                    double width = ink?.WidthMm ?? profile.TextLengthMm;
                    // The clearance is added on both sides plus 0.5 mm each, e.g. a clearance of 1
                    // mm widens and heightens the box by 3 mm.
                    double pad = 2d * (profile.ClearanceMm + 0.5);
                    Box(document, view, digitCenter, direction, up, width, digitHeight, Digits);
                    // The clearance box takes its height from the profile rather than the ink, and
                    // its width from the measured value.
                    Box(document, view, digitCenter, direction, up, width + pad, profile.TextHeightMm + pad, Clearance);
                    drawn++;

                    // Whichever of X or Y dominates decides the orientation, and a 45° leg counts
                    // as horizontal.
                    string orientation = Math.Abs(direction.X) >= Math.Abs(direction.Y)
                        ? "horizontal" : "vertical";
                    if (framed.Count(x => x.Name.StartsWith(orientation)) < 3)
                    {
                        // The frame is 1.6 times the clearance box so the image shows some margin
                        // around it. Names start with the orientation so the count above can tell
                        // them apart.
                        framed.Add(($"{orientation}-{dimension.Id.GetIdValue()}-{framed.Count}", digitCenter, (width + pad) * 1.6));
                    }

                    report.Append(
                        $"Dimension {dimension.Id.GetIdValue()} {orientation} drawn='{text}' valueString='{valueString}' " +
                        $"length={width:0} mm{(ink is null ? "  (font unreadable, 4-digit guess)" : string.Empty)}\n");
                }
            }
        }

        // Commit before zooming and exporting so the images show the new boxes.
        transaction.Commit();

        // A PNG of each framed value, zoomed onto its box.
        string outputDirectory = Path.Combine(Path.GetTempPath(), "galvoto-dimension-footprints");
        Directory.CreateDirectory(outputDirectory);
        // Only this run's images remain in the folder.
        foreach (string oldImage in Directory.GetFiles(outputDirectory, "*.png"))
        {
            File.Delete(oldImage);
        }

        UIView? openView = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
        // Images are made only when the view is open in a window; otherwise the framed list goes
        // unused.
        if (openView is not null)
        {
            foreach ((string name, XYZ centre, double width) in framed)
            {
                // Offsetting along right and up together gives opposite corners of a square of the
                // frame width, centred on the box.
                XYZ halfSpan = (view.RightDirection + view.UpDirection) * (width / 2d / MmPerFoot);
                openView.ZoomAndCenterRectangle(centre - halfSpan, centre + halfSpan);
                document.ExportImage(new ImageExportOptions
                {
                    ExportRange = ExportRange.VisibleRegionOfCurrentView,
                    FilePath = Path.Combine(outputDirectory, name),
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1200,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                });
            }
        }

        string reportPath = Path.Combine(Path.GetTempPath(), "galvoto-dimension-footprints.txt");
        File.WriteAllText(reportPath, report.ToString());
        Logger.Info($"DebugDimensionFootprint: {drawn} values boxed; report at {reportPath}");
        return Result.Succeeded;
    }

    /// <summary>
    /// Draws a rectangle centred on <paramref name="center"/> as four detail lines in the
    /// view, each given the colour as its projection-line override.
    /// </summary>
    private static void Box(
        Document document, View view, XYZ center, XYZ along, XYZ up,
        double lengthMm, double heightMm, Color color)
    {
        XYZ x = along * (lengthMm / 2d / MmPerFoot);
        XYZ y = up * (heightMm / 2d / MmPerFoot);
        XYZ[] corners =
        {
            center - x - y, center + x - y, center + x + y, center - x + y,
        };

        var overrides = new OverrideGraphicSettings();
        overrides.SetProjectionLineColor(color);
        overrides.SetProjectionLineWeight(1);
        for (int side = 0; side < 4; side++)
        {
            // The modulo closes the fourth side back to the first corner.
            var line = document.Create.NewDetailCurve(
                view, Line.CreateBound(corners[side], corners[(side + 1) % 4]));
            view.SetElementOverrides(line.Id, overrides);
        }
    }

    /// <summary>
    /// Describes the length formatting of a dimension type and of the project, followed by
    /// the type's parameters whose names mention units or alternate units.
    /// </summary>
    private static string Format(Document document, DimensionType type)
    {
        // With UseDefault the type follows the project's formatting, which is why the project's
        // length options are reported too.
        static string Describe(FormatOptions o) => o.UseDefault ? "default"
            : $"unit={o.GetUnitTypeId().TypeId} accuracy={o.Accuracy} rounding={o.RoundingMethod} " +
              $"suppressLeadingZeros={o.SuppressLeadingZeros} suppressTrailingZeros={o.SuppressTrailingZeros} " +
              $"suppressSpaces={o.SuppressSpaces} digitGrouping={o.UseDigitGrouping}";

        FormatOptions projectLength = document.GetUnits().GetFormatOptions(SpecTypeId.Length);
        string project = Describe(projectLength);

        // Every parameter whose name suggests it is about units, so its value is
        // visible rather than guessed at.
        string stringParameters = string.Join("\n", type.Parameters.Cast<Parameter>()
            .Where(p => p.Definition is { } d && (d.Name.IndexOf("unit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                   d.Name.IndexOf("alternate", StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(p => $"  '{p.Definition.Name}' ({(p.Definition as InternalDefinition)?.BuiltInParameter}) = " +
                         (p.AsValueString() ?? p.AsString() ?? p.AsInteger().ToString())));

        return $"type {type.Id.GetIdValue()} '{type.Name}': {Describe(type.GetUnitsFormatOptions())}; project: {project}\n{stringParameters}\n";
    }

    /// <summary>
    /// Whether a projection-line colour is one of the box colours this command
    /// recognises, so that boxes of earlier runs can be found and removed.
    /// </summary>
    private static bool IsBoxColour(Color color) =>
        color.IsValid && new[] { Digits, Clearance, Earlier }
            .Any(c => c.Red == color.Red && c.Green == color.Green && c.Blue == color.Blue);

    /// <summary>
    /// The side of the leg the reading sits on: the one facing +Y, or −X when the
    /// perpendicular has no Y component.
    /// </summary>
    private static XYZ ReadingUp(XYZ across)
    {
        const double flat = 1e-9;
        // The tolerance treats a near-zero Y as zero, so vertical legs always read towards −X
        // instead of flipping on rounding noise.
        return across.Y > flat || (Math.Abs(across.Y) <= flat && across.X < 0) ? across : -across;
    }
}
