/*
 * Writes a per-run placement trace to its own timestamped file and gates the run through the
 * shared LoggingOptions flag. Arm opens a fresh file under LogDirectory and turns the flag on. The
 * typed methods each format one tagged line: CANDIDATE, CONVENTION, ZONE, SEARCH, OFF_PREFERRED,
 * PRIMARY, PRIMARY_FAILED, SECONDARY, SECONDARY_FAILED and WRITE. They pass that line to Write,
 * which appends it under Gate and flushes. Disarm writes a closing line, closes the file and
 * clears the flag, so calls made outside an Arm/Disarm window cost only the Enabled check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Logging;

public static class PlacementTraceLogger
{
    public static string LogDirectory { get; } = Path.Combine(TrailPaths.AppDataDirectory, "placement-traces");

    private static readonly object Gate = new();
    private static StreamWriter? _writer;

    public static string? LogFilePath { get; private set; }

    public static bool Enabled => LoggingOptions.EnablePlacementTraceDiagnostics;

    public static bool PipeGeometryOverlayEnabled { get; private set; }

    public static string Arm(string reason, string label)
    {
        // The label is sanitized into the file name and the timestamp has one-second resolution,
        // so two arms with the same label in the same second get the same path, and
        // FileMode.Create below truncates the earlier file.
        LogFilePath = Path.Combine(LogDirectory, $"placement-trace-{DateTime.Now:yyyyMMdd-HHmmss}-{FileNameSafe(label)}.log");
        LoggingOptions.EnablePlacementTraceDiagnostics = true;
        // The pipe geometry overlay is switched on only for this exact reason string; any other
        // reason arms tracing without it.
        PipeGeometryOverlayEnabled = reason == "DebugPlacementTrace";
        lock (Gate)
        {
            try
            {
                // Closes a writer left over from an earlier Arm that had no Disarm before a new
                // one replaces it.
                _writer?.Dispose();
                Directory.CreateDirectory(LogDirectory);
                // FileShare.ReadWrite lets the trace be opened and read by other programs while
                // this writer still holds it.
                _writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                _writer.WriteLine($"=== Placement trace armed {DateTime.Now:O} reason={reason} label={label} ===");
                _writer.Flush();
            }
            catch
            {
                // If the directory or file cannot be created, tracing stays enabled, but Write has
                // no writer and silently drops every line.
                _writer = null;
            }
        }

        // The path is returned even when opening the file failed, so the caller may get a path
        // that does not exist.
        return LogFilePath;
    }

    public static void Disarm()
    {
        if (!Enabled) return;
        // DISARM must be written before the writer is disposed and before the flag is cleared,
        // because Write returns early once Enabled is false.
        Write("DISARM");
        lock (Gate)
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
            }

            _writer = null;
        }

        LoggingOptions.EnablePlacementTraceDiagnostics = false;
        PipeGeometryOverlayEnabled = false;
    }

    public static void Write(string line)
    {
        if (!Enabled) return;
        lock (Gate)
        {
            try
            {
                _writer?.WriteLine(line);
                // Each line is flushed right away, so the file already holds everything written if
                // the host stops before Disarm.
                _writer?.Flush();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The factory runs only when tracing is on, so an expensive line costs nothing while disarmed.
    /// </summary>
    public static void WriteLazy(Func<string> buildLine)
    {
        if (!Enabled) return;
        Write(buildLine());
    }

    public static void CandidateStart(PlacementCandidate candidate, string pass)
    {
        // Each typed method checks Enabled before reading candidate fields, so no interpolation
        // work is done while disarmed.
        if (!Enabled) return;
        var geometry = candidate.Geometry;
        Write(
            $"CANDIDATE pass={pass} id={candidate.CandidateId} element={candidate.ElementId} " +
            $"group={candidate.ElementGroup} instance={candidate.InstanceName} family={Q(candidate.FamilyName)} " +
            $"content={candidate.PlacementContentType} binding={candidate.PhysicalBindingId.Value} " +
            $"tagSize={F(candidate.TagSize.WidthMm)}x{F(candidate.TagSize.HeightMm)} " +
            $"readingFrameTagSize={(candidate.ReadingFrameTagSize is { } readingFrameTagSize ? F(readingFrameTagSize.WidthMm) + "x" + F(readingFrameTagSize.HeightMm) : "<none>")} " +
            $"measuredText={Q(candidate.MeasuredText)} " +
            $"orientationPref={candidate.Convention.Orientation} " +
            $"center={P(geometry.Center)} primaryAxis={V(geometry.PrimaryAxis)} " +
            $"primaryExtent={F(geometry.PrimaryExtent)} secondaryExtent={F(geometry.SecondaryExtent)} " +
            $"bbox={R(geometry.BoundingBox)} " +
            $"anchorOffset={V(candidate.MeasurementTagCenterToAnchorOffset)} " +
            $"rotCorrDeg={F(candidate.MeasurementRotationCorrectionRadians * 180.0 / Math.PI)}");
    }

    /// <summary>
    /// Records the zone type names chosen for the candidate, in the order given, as one
    /// comma-joined list.
    /// </summary>
    public static void ConventionZones(PlacementCandidate candidate, IReadOnlyList<string> zoneNames)
    {
        if (!Enabled) return;
        Write($"CONVENTION id={candidate.CandidateId} zones=[{string.Join(",", zoneNames)}]");
    }

    /// <summary>
    /// The occupied ratio is logged as a percentage, so 0.25 becomes "25.0%".
    /// </summary>
    public static void ZoneOrdered(
        PlacementCandidate candidate,
        int rank,
        IZone zone,
        double occupiedRatio)
    {
        if (!Enabled) return;
        Write(
            $"ZONE id={candidate.CandidateId} rank={rank} type={zone.TypeName} " +
            $"occ={F(occupiedRatio * 100.0)}% anchor={P(zone.Anchor)} " +
            $"tAxis={V(zone.PrimaryAxisDirection)} dAxis={V(zone.SecondaryAxisDirection)} " +
            $"t=[{F(zone.T_min)},{F(zone.T_max)}] d=[{F(zone.D_min)},{F(zone.D_max)}] " +
            $"region={R(zone.Region)}");
    }

    public static void ZoneSearch(
        PlacementCandidate candidate,
        IZone zone,
        PositionResult result)
    {
        if (!Enabled) return;
        // A failed search logs only the zone type, because Position, Footprint and the other
        // result fields are not written for it.
        if (!result.Found)
        {
            Write($"SEARCH id={candidate.CandidateId} zone={zone.TypeName} found=no");
            return;
        }

        Write(
            $"SEARCH id={candidate.CandidateId} zone={zone.TypeName} found=yes " +
            $"pos={P(result.Position)} layer={result.Layer} orientation={result.Orientation} " +
            $"rotDeg={F(result.RotationRadians * 180.0 / Math.PI)} " +
            $"tagEnvelope={R(result.Footprint.Envelope)}");
    }

    public static void PreferredPositionBlocked(
        PlacementCandidate candidate,
        IZone zone,
        double preferredT,
        double placedT,
        double d,
        CollisionResult collision)
    {
        if (!Enabled) return;
        // Lists each blocker as id:kind followed by its box. When Blockers is null or empty, only
        // the collision's Kind name is written.
        var blockerText = collision.Blockers is { Count: > 0 } blockers
            ? string.Join(",", blockers.Select(blocker => $"{blocker.ElementId}:{blocker.Kind}{R(blocker.BoundingBox)}"))
            : collision.Kind.ToString();
        Write(
            $"OFF_PREFERRED id={candidate.CandidateId} zone={zone.TypeName} preferredT={F(preferredT)} " +
            $"placedT={F(placedT)} d={F(d)} blockers=[{blockerText}]");
    }

    public static void PrimaryPlaced(PlacementCandidate candidate, PlacedTag placed)
    {
        if (!Enabled) return;
        Write(
            $"PRIMARY id={candidate.CandidateId} element={candidate.ElementId} zone={placed.PlacedInZone} " +
            $"layer={placed.Layer} center={P(placed.AnchorPosition)} " +
            $"envelope={R(placed.Footprint.Envelope)} orientation={placed.Orientation} " +
            $"rotDeg={F(placed.RotationRadians * 180.0 / Math.PI)} hasLeader={placed.HasLeader}");
    }

    public static void PrimaryFailed(PlacementCandidate candidate, string pass)
    {
        if (!Enabled) return;
        Write($"PRIMARY_FAILED pass={pass} id={candidate.CandidateId} element={candidate.ElementId}");
    }

    public static void SecondaryPlacedMember(Elements.ElementKey hostElementId, PlacedTag placed)
    {
        if (!Enabled) return;
        Write(
            $"SECONDARY host={hostElementId} id={placed.CandidateId} element={placed.ElementId} " +
            $"center={P(placed.AnchorPosition)} envelope={R(placed.Footprint.Envelope)} " +
            $"orientation={placed.Orientation} rotDeg={F(placed.RotationRadians * 180.0 / Math.PI)} " +
            $"hasLeader={placed.HasLeader} " +
            $"touch={(placed.LeaderTouchPoint is { } touch ? P(touch) : "<none>")}");
    }

    public static void SecondaryGroupFailed(Elements.ElementKey hostElementId, int memberCount, string reason)
    {
        if (!Enabled) return;
        Write($"SECONDARY_FAILED host={hostElementId} members={memberCount} reason={Q(reason)}");
    }

    /// <summary>
    /// The rotation is converted from radians to degrees like the other lines, so Math.PI / 2 is
    /// written as "90.0".
    /// </summary>
    public static void Written(
        string candidateId,
        Elements.ElementKey hostElementId,
        long tagElementId,
        Compute.Placement.Math.Point2D computeCenter,
        Compute.Placement.Math.Vector2D anchorOffsetWorld,
        Compute.Placement.Math.Point2D headPosition,
        double finalRotationRadians,
        bool hasLeader)
    {
        if (!Enabled) return;
        Write(
            $"WRITE id={candidateId} element={hostElementId} tag={tagElementId} " +
            $"computeCenter={P(computeCenter)} anchorOffsetWorld={V(anchorOffsetWorld)} " +
            $"head={P(headPosition)} rotDeg={F(finalRotationRadians * 180.0 / Math.PI)} " +
            $"hasLeader={hasLeader}");
    }

    /// <summary>
    /// Uses one decimal place and the invariant culture, so 12.34 is always written as "12.3", with
    /// a dot in every locale.
    /// </summary>
    private static string F(double value) => value.ToString("F1", CultureInfo.InvariantCulture);

    private static string P(Compute.Placement.Math.Point2D point) => $"({F(point.X)},{F(point.Y)})";

    private static string V(Compute.Placement.Math.Vector2D vector) => $"({F(vector.X)},{F(vector.Y)})";

    /// <summary>
    /// Writes a rectangle as [minX,minY..maxX,maxY].
    /// </summary>
    private static string R(Compute.Placement.Math.Rect2D rect) =>
        $"[{F(rect.MinX)},{F(rect.MinY)}..{F(rect.MaxX)},{F(rect.MaxY)}]";

    private static string FileNameSafe(string label)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trims the label, then replaces every invalid file-name character and every whitespace
        // character with '_'. For example, "Level 1/A" becomes "Level_1_A".
        var text = new string(label.Trim().ToCharArray().Select(c => Array.IndexOf(invalid, c) >= 0 || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        // An empty or all-whitespace label trims to nothing, so "view" is used instead.
        return string.IsNullOrWhiteSpace(text) ? "view" : text;
    }

    private static string Q(string? value) => string.IsNullOrEmpty(value) ? "<none>" : "'" + value + "'";
}
