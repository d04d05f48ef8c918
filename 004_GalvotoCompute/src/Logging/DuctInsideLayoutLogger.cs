/*
 * Writes a text trace of the duct-inside tag layout to one fixed file in the app data directory.
 * Arm sets the shared option flag and truncates the file with a header line. Disarm writes a final
 * line and clears the flag. The internal methods in between each format one stage of a host's
 * group: its zones and items, the external entries, the solver outcome, placement failures, and
 * the placed and failed tags closed by GROUP_END. Each line opens, appends to and closes the file
 * under one lock, so no writer stays open.
 */
using System.Globalization;

namespace Galvoto.Compute.Logging;

public static class DuctInsideLayoutLogger
{
    /// <summary>
    /// The name is fixed, so each Arm overwrites the previous run's log.
    /// </summary>
    public static string LogFilePath { get; } = Path.Combine(
        TrailPaths.AppDataDirectory,
        "duct-inside-layout-debug.log");

    private static readonly object Gate = new();

    /// <summary>
    /// Every logging method checks this flag itself; the private Write does not.
    /// </summary>
    public static bool Enabled => LoggingOptions.EnableDuctInsideLayoutDiagnostics;

    public static string Arm(string reason)
    {
        LoggingOptions.EnableDuctInsideLayoutDiagnostics = true;
        lock (Gate)
        {
            Directory.CreateDirectory(TrailPaths.AppDataDirectory);
            // Unlike Write, this truncating write has no try, so a failure to create the file
            // reaches Arm's caller.
            File.WriteAllText(
                LogFilePath,
                $"=== DuctInsideLayout diagnostics armed {DateTime.Now:O} reason={reason} ==={Environment.NewLine}");
        }
        Write($"ARM reason={reason} file={LogFilePath}");
        return LogFilePath;
    }

    public static void Disarm()
    {
        // Returns early when the flag is off, so no DISARM line is written for a run that was
        // never armed.
        if (!Enabled) return;
        Write("DISARM");
        LoggingOptions.EnableDuctInsideLayoutDiagnostics = false;
    }

    internal static void GroupStart(
        Elements.ElementKey hostElementId,
        Placement.Zones.IZone strictZone,
        Placement.Zones.IZone relaxedZone,
        Placement.DuctInsideCoordinateFrame frame,
        int itemCount,
        int externalEntryCount)
    {
        if (!Enabled) return;
        // Frame signs print with no decimals, e.g. a sign of -1 prints as -1.
        Write(
            $"GROUP_START host={hostElementId} items={itemCount} externalEntries={externalEntryCount} " +
            $"frame(tSign={frame.TSign:F0},dSign={frame.DSign:F0}) " +
            $"strictZone={FormatZone(strictZone)} " +
            $"relaxedZone={FormatZone(relaxedZone)}");
    }

    internal static void GroupItem(
        Placement.DuctInsideAlignmentItem item,
        Configuration.DuctInsideLayoutRole role,
        int contentPriority)
    {
        if (!Enabled) return;
        Write(
            $"  ITEM cand={item.Candidate.CandidateId} content={item.ContentType} " +
            $"role={role} contentPriority={contentPriority} " +
            $"extentT={item.Extents.ExtentInT:F2} extentD={item.Extents.ExtentInD:F2} " +
            $"tagSize=({item.Candidate.TagSize.WidthMm:F2}x{item.Candidate.TagSize.HeightMm:F2}) " +
            $"orientation={item.Orientation.Orientation}");
    }

    internal static void ExternalEntries(IReadOnlyList<Placement.SpatialEntry> entries)
    {
        if (!Enabled) return;
        // The index is the entry's position in the given list, so each line can be matched back to
        // its entry.
        for (var i = 0; i < entries.Count; i++)
        {
            // An oriented box takes precedence, then a non-empty polygon, and otherwise the entry
            // is marked aabb; e.g. no box and a 5-point polygon prints polygonPoints=5, while an
            // empty polygon prints aabb.
            var entry = entries[i];
            // A polygon contributes only its point count.
            var shape = entry.OrientedBox is { } box
                ? $"obb=center{FormatPoint(box.Center)} extents=({box.ExtentX:F2},{box.ExtentY:F2}) " +
                  $"axis=({box.AxisX.X:F3},{box.AxisX.Y:F3})"
                : entry.ConvexPolygon is { Length: > 0 } polygon
                    ? $"polygonPoints={polygon.Length}"
                    : "aabb";
            // A null candidate id prints as -.
            Write(
                $"  EXTERNAL index={i} element={entry.ElementId} kind={entry.Kind} " +
                $"candidate={entry.TagCandidateId ?? "-"} bounds={FormatRect(entry.BoundingBox)} " +
                shape);
        }
    }

    internal static void Solved(
        Elements.ElementKey hostElementId,
        string layoutName,
        Placement.DuctInsideSolverInput input,
        Placement.DuctInsideSolverResult result)
    {
        if (!Enabled) return;
        // Outside shapes are only counted; the BOX lines below list just the inside ones.
        Write(
            $"  SOLVED host={hostElementId} layout=\"{layoutName}\" length={input.Length:F2} width={input.Width:F2} " +
            $"inset={input.Inset:F2} pad={input.Pad:F2} shapes={input.Shapes.Count} " +
            $"inside={result.Inside.Count} outside={result.Outside.Count} drawn={result.Drawn} " +
            $"stretches={result.Stretches} tried={result.Tried}");
        foreach (var b in result.Inside)
        {
            Write($"    BOX tag={b.Id} x={b.X:F2} y={b.Y:F2} w={b.Width:F2} h={b.Height:F2}");
        }
    }

    internal static void PlaceFailed(
        Elements.ElementKey hostElementId,
        Placement.DuctInsideAlignmentItem item,
        string reason)
    {
        if (!Enabled) return;
        Write($"  PLACE_FAIL host={hostElementId} content={item.ContentType} " +
              $"cand={item.Candidate.CandidateId} reason={reason}");
    }

    internal static void GroupResult(
        Elements.ElementKey hostElementId,
        IReadOnlyList<Placement.DuctInsidePlacedCell> placed,
        IReadOnlyList<Placement.DuctInsideAlignmentItem> failed)
    {
        if (!Enabled) return;
        // Placed tags print their t/d cell coordinates and world anchor, and failed items print
        // only their identity; GROUP_END then gives both counts.
        foreach (var p in placed)
        {
            Write(
                $"  RESULT_PLACED host={hostElementId} content={p.Cell.Item.ContentType} " +
                $"cand={p.Cell.Item.Candidate.CandidateId} " +
                $"t={p.Cell.T:F2} d={p.Cell.D:F2} profile={p.Cell.Profile.Mode} " +
                $"world={FormatPoint(p.Tag.AnchorPosition)} zone={p.Tag.PlacedInZone}");
        }
        foreach (var item in failed)
        {
            Write($"  RESULT_FAILED host={hostElementId} content={item.ContentType} cand={item.Candidate.CandidateId}");
        }
        Write($"GROUP_END host={hostElementId} placed={placed.Count} failed={failed.Count}");
    }

    /// <summary>
    /// Adds the prefix and timestamp and appends without checking Enabled; errors are swallowed, so
    /// a failed file write does not reach the layout code.
    /// </summary>
    private static void Write(string message)
    {
        var line = "[DuctInsideLayout] " + message;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Prints both axis ranges and the region to two and one decimals, and the two axis directions
    /// to three.
    /// </summary>
    private static string FormatZone(Placement.Zones.IZone zone) =>
        $"type={zone.TypeName} t=[{zone.T_min:F2},{zone.T_max:F2}] d=[{zone.D_min:F2},{zone.D_max:F2}] " +
        $"region={FormatRect(zone.Region)} " +
        $"primary=({zone.PrimaryAxisDirection.X:F3},{zone.PrimaryAxisDirection.Y:F3}) " +
        $"secondary=({zone.SecondaryAxisDirection.X:F3},{zone.SecondaryAxisDirection.Y:F3})";

    private static string FormatPoint(Placement.Math.Point2D point) =>
        $"({point.X.ToString("F2", CultureInfo.InvariantCulture)},{point.Y.ToString("F2", CultureInfo.InvariantCulture)})";

    /// <summary>
    /// Rectangles use one decimal and the current culture's number format, whereas FormatPoint
    /// forces invariant culture.
    /// </summary>
    private static string FormatRect(Placement.Math.Rect2D rect) =>
        $"[{rect.MinX:F1},{rect.MinY:F1}]-[{rect.MaxX:F1},{rect.MaxY:F1}]";
}
