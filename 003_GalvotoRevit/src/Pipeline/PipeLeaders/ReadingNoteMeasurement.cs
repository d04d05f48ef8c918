using Autodesk.Revit.DB;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Pipeline.PipeLeaders;

/// <summary>
/// Revit-owned uncommitted text probe used as a reusable system footprint.
/// </summary>
public sealed class ReadingNoteMeasurement
{
    /// <summary>
    /// One probe pair per text note type. Prepare returns early for a type it has already seen.
    /// </summary>
    private readonly Dictionary<ElementId, TextNote[]> _probes = new();
    /// <summary>
    /// Keyed by type and trimmed text, and kept after DeleteProbes so Size and Get still answer.
    /// </summary>
    private readonly Dictionary<(ElementId Type, string Text), Bounds> _bounds = new();
    internal void Prepare(Document doc, View view, ElementId typeId)
    {
        if (_probes.ContainsKey(typeId)) return;
        if (typeId == ElementId.InvalidElementId)
            throw new InvalidOperationException(
                "No text note type is available for pipe reading notes.");
        var origin = ViewCropExtractor.GetAnnotationProbePoint(view);
        var options = new TextNoteOptions(typeId)
        {
            HorizontalAlignment = HorizontalTextAlignment.Right,
            KeepRotatedTextReadable = false, Rotation = 0,
        };
        // Both direction texts are probed so that Size can reserve room for whichever is larger.
        _probes[typeId] = new[] { "T TO B", "L TO R" }
            .Select(text =>
            {
                var note = TextNote.Create(doc, view.Id, origin,
                    text, options);
                // Leader datum markers use Revit's exact single-rule drafting
                // line. Strikethrough is a separately styled Unicode mark which
                // leaves the baseline rule visibly short; use the native
                // underline decoration for a continuous drafting line.
                PipeCombDrawingWriter.Underline(note);
                return note;
            })
            .ToArray();
    }

    internal IEnumerable<ElementId> ProbeIds =>
        _probes.Values.SelectMany(notes => notes).Select(note => note.Id);

    /// <summary>
    /// Expects Prepare to have run. Footprints are looked up by probe note id, and a missing entry
    /// falls back to Revit bounds.
    /// </summary>
    internal void Complete(View view,
        IReadOnlyDictionary<ElementId, TagFootprintMeasurement> measurements)
    {
        // Normalised axes make the dot products below lengths in feet along the view's right and
        // up.
        var right = view.RightDirection.Normalize();
        var up = view.UpDirection.Normalize();
        foreach (var entry in _probes)
        {
            foreach (var note in entry.Value)
            {
                var hasPreciseFootprint = measurements.TryGetValue(note.Id,
                    out var footprint);
                var measured = hasPreciseFootprint
                    ? FromPreciseFootprint(note, footprint!, right, up)
                    : FromRevitBounds(note, view, right, up);
                // A zero or negative extent throws instead of storing a footprint that would
                // reserve no room.
                if (measured.WidthFeet <= 0 || measured.HeightFeet <= 0)
                    throw new InvalidOperationException(
                        $"Empty pipe reading-note footprint for '{note.Text}'.");
                // Trimmed so lookups with the literal sample text match even if the note's text
                // carries surrounding whitespace.
                _bounds[(entry.Key, note.Text.Trim())] = measured;
                PlacementTraceLogger.Write(FormattableString.Invariant(
                    $"READING_NOTE_MEASURED type={entry.Key} text={note.Text.Trim()} precise={hasPreciseFootprint} source={(hasPreciseFootprint ? footprint!.Source.ToString() : "RevitBoundsFallback")} widthMm={measured.WidthFeet * 304.8} heightMm={measured.HeightFeet * 304.8} centreRightMm={measured.CentreRightFeet * 304.8} centreUpMm={measured.CentreUpFeet * 304.8}"));
            }
        }
    }

    private static Bounds FromPreciseFootprint(TextNote note,
        TagFootprintMeasurement footprint, XYZ right, XYZ up)
    {
        // The exact footprint includes Revit's rendered halo/pixel allowance.
        // Preserve that measurement and translate it into the text-note datum.
        var exact = footprint.ExactVisualBounds;
        // The centre is stored as an offset from the note's Coord. Anchor right 10 ft with centre
        // 10.5 ft stores 0.5 ft.
        var anchorRight = note.Coord.DotProduct(right);
        var anchorUp = note.Coord.DotProduct(up);
        return new Bounds(exact.Width, exact.Height,
            exact.CenterX - anchorRight, exact.CenterY - anchorUp);
    }

    private static Bounds FromRevitBounds(TextNote note, View view,
        XYZ right, XYZ up)
    {
        var box = note.get_BoundingBox(view)
            ?? throw new InvalidOperationException(
                $"Cannot measure pipe reading note '{note.Text}'.");
        // Revit commonly reports a loose Min.Z/Max.Z section box for
        // view-depth annotation. Drafting notes form one planar shape: Min/Max
        // X/Y plus the four X/Y extent combinations.
        XYZ[] corners =
        {
            new(box.Min.X, box.Min.Y, box.Min.Z),
            new(box.Max.X, box.Min.Y, box.Min.Z),
            new(box.Max.X, box.Max.Y, box.Max.Z),
            new(box.Min.X, box.Max.Y, box.Max.Z),
        };
        corners = corners.Select(box.Transform.OfPoint).ToArray();
        // Corners are moved to model space, then made relative to the note's Coord before
        // projecting.
        corners = corners.Select(point => point - note.Coord).ToArray();
        var rightValues = corners.Select(point => point.DotProduct(right)).ToArray();
        var upValues = corners.Select(point => point.DotProduct(up)).ToArray();
        // With right values spanning -2 to 1 ft, the width is 3 ft and the centre offset is -0.5
        // ft.
        return new Bounds(rightValues.Max() - rightValues.Min(),
            upValues.Max() - upValues.Min(),
            (rightValues.Max() + rightValues.Min()) / 2.0,
            (upValues.Max() + upValues.Min()) / 2.0);
    }

    /// <summary>
    /// Takes the larger width and the larger height of the two probes, in millimetres. It throws if
    /// Complete has not measured this type.
    /// </summary>
    internal ReadingNoteSizeMm Size(ElementId typeId)
    {
        var measurements = new[] { Get(typeId, "T TO B"), Get(typeId, "L TO R") };
        return new(measurements.Max(b => b.WidthFeet) * 304.8,
            measurements.Max(b => b.HeightFeet) * 304.8);
    }

    internal Bounds Get(ElementId typeId, string text)
        => _bounds[(typeId, text)];

    /// <summary>Delete probes after all reusable two-rule footprints have been
    /// measured. Committed reading notes are created only after placement
    /// chooses one of these two footprints.</summary>
    internal void DeleteProbes(Document doc)
    {
        var ids = _probes.Values.SelectMany(notes => notes)
            .Select(note => note.Id).ToList();
        // Delete is skipped when there are no probes. Clearing lets a later Prepare create fresh
        // probes.
        if (ids.Count > 0) doc.Delete(ids);
        _probes.Clear();
    }

    internal sealed record Bounds(double WidthFeet, double HeightFeet,
        double CentreRightFeet, double CentreUpFeet);
}
