/*
 * Gathers counters and blocker tallies during one primary zone placement search, then logs them as
 * one summary line only if the search was slow. Start returns null when performance logging is
 * off, so callers hold a nullable instance and must null-check each call. The caller sets the
 * search space, reports bands, candidate centers, attempts and rejects as they occur, then ends
 * with WriteResult or WriteNotFound. Either of those stops the timer and writes the line only when
 * at least 250 ms have elapsed. Blockers are counted per element and entry kind, and the most
 * frequent ones are listed.
 */
using System.Diagnostics;
using System.Globalization;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>Bounded diagnostics for one primary zone placement search.</summary>
internal sealed class PrimaryZoneSearchDiagnostics
{
    /// <summary>
    /// Limits how many blocker pairs appear in the log line; the tally itself keeps every pair.
    /// </summary>
    private const int MaxBlockerKinds = 8;

    private readonly PlacementCandidate _candidate;
    private readonly Zones.IZone _zone;
    private readonly CollisionPaddingMode _paddingMode;
    /// <summary>
    /// The stopwatch starts when Start creates the instance, so the elapsed time covers the whole
    /// search up to Write.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// The same element can appear once for each entry kind that blocked a candidate.
    /// </summary>
    private readonly Dictionary<(ElementKey ElementId, SpatialEntryKind Kind), int> _blockers = new();

    private Rect2D _queryRegion;
    private int _zoneEntryCount;
    private int _orientationCount;
    private double _idealT;
    private int _bandCount;
    private int _bandsVisited;
    private int _candidateCenters;
    private int _validationAttempts;
    private int _relaxationAttempts;
    private int _containmentRejects;
    private int _cropRejects;
    private int _collisionRejects;
    private int _corridorRejects;
    private int _ownershipRejects;
    private int _forbiddenIntervals;

    private PrimaryZoneSearchDiagnostics(
        PlacementCandidate candidate,
        Zones.IZone zone,
        CollisionPaddingMode paddingMode)
    {
        _candidate = candidate;
        _zone = zone;
        _paddingMode = paddingMode;
    }

    /// <summary>
    /// When logging is disabled, nothing is allocated and every record call on the null result must
    /// be skipped.
    /// </summary>
    internal static PrimaryZoneSearchDiagnostics? Start(
        PlacementCandidate candidate,
        Zones.IZone zone,
        CollisionPaddingMode paddingMode)
    {
        if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
            return null;

        return new PrimaryZoneSearchDiagnostics(candidate, zone, paddingMode);
    }

    /// <summary>
    /// Values are overwritten, not added, so only the last call's search space is reported.
    /// </summary>
    internal void SetSearchSpace(
        Rect2D queryRegion,
        int zoneEntryCount,
        int orientationCount,
        double idealT)
    {
        _queryRegion = queryRegion;
        _zoneEntryCount = zoneEntryCount;
        _orientationCount = orientationCount;
        _idealT = idealT;
    }

    internal void AddBands(int count) => _bandCount += count;

    internal void VisitBand() => _bandsVisited++;

    internal void AddCandidateCenters(int count) => _candidateCenters += count;

    internal void RecordValidationAttempt() => _validationAttempts++;

    internal void RecordRelaxationAttempt() => _relaxationAttempts++;

    internal void RecordContainmentReject() => _containmentRejects++;

    internal void RecordForbidden(SpatialEntry entry)
    {
        _forbiddenIntervals++;
        RecordBlocker(entry.ElementId, entry.Kind);
    }

    /// <summary>
    /// OutOfBounds collisions count as crop rejects and every other kind counts as a collision
    /// reject. Blockers are tallied in both cases.
    /// </summary>
    internal void RecordCollisionReject(CollisionResult collision)
    {
        if (collision.Kind == CollisionKind.OutOfBounds)
            _cropRejects++;
        else
            _collisionRejects++;

        if (collision.Blockers is null)
            return;

        foreach (CollisionBlocker blocker in collision.Blockers)
            RecordBlocker(blocker.ElementId, blocker.Kind);
    }

    internal void RecordCorridorReject(SpatialEntry? blocker)
    {
        _corridorRejects++;
        if (blocker is { } result)
            RecordBlocker(result.ElementId, result.Kind);
    }

    /// <summary>
    /// The verdict carries only the rival's id, so it is tallied under the HostBody kind.
    /// </summary>
    internal void RecordOwnershipReject(OwnershipVerdict verdict)
    {
        _ownershipRejects++;
        if (verdict.RivalElementId is { } rival)
            RecordBlocker(rival, SpatialEntryKind.HostBody);
    }

    /// <summary>
    /// hostDistanceMm is the straight-line distance from the placed position to the candidate's
    /// geometry center. For example, a position of (3,4) with a center of (0,0) gives 5.0.
    /// </summary>
    internal void WriteResult(
        PositionResult result,
        double coarseD,
        double finalD) =>
        Write(
            "found",
            $"pos={Point(result.Position)} hostDistanceMm={Distance(result.Position, _candidate.Geometry.Center):F1} " +
            $"layer={result.Layer} coarseD={coarseD:F1} finalD={finalD:F1}");

    internal void WriteNotFound() => Write("not-found", string.Empty);

    /// <summary>
    /// Stopping the timer first makes the threshold check and the logged elapsedMs use the same
    /// value.
    /// </summary>
    private void Write(string outcome, string resultFields)
    {
        _stopwatch.Stop();
        // Searches under 250 ms write nothing.
        if (_stopwatch.Elapsed.TotalMilliseconds < 250d)
            return;
        // Pairs are sorted by count, highest first, with ties broken by element id so the order is
        // stable. The list is then cut to MaxBlockerKinds entries, each written as id:KindxCount.
        string blockers = string.Join(
            ",",
            _blockers
                .OrderByDescending(static pair => pair.Value)
                .ThenBy(static pair => pair.Key.ElementId)
                .Take(MaxBlockerKinds)
                .Select(static pair => $"{pair.Key.ElementId}:{pair.Key.Kind}x{pair.Value}"));

        // TrimEnd removes the trailing space left behind when resultFields is empty, as it is for
        // not-found.
        string diagnostics = $"PRIMARY_SLOW_ZONE id={_candidate.CandidateId} element={_candidate.ElementId} " +
                             $"zone={_zone.TypeName} padding={_paddingMode} outcome={outcome} " +
                             $"elapsedMs={_stopwatch.Elapsed.TotalMilliseconds:F1} " +
                             $"query={Rect(_queryRegion)} entries={_zoneEntryCount} orientations={_orientationCount} " +
                             $"idealT={_idealT:F1} bands={_bandCount} visitedBands={_bandsVisited} " +
                             $"candidateCenters={_candidateCenters} validations={_validationAttempts} " +
                             $"relaxations={_relaxationAttempts} forbiddenIntervals={_forbiddenIntervals} " +
                             $"containmentRejects={_containmentRejects} cropRejects={_cropRejects} " +
                             $"collisionRejects={_collisionRejects} corridorRejects={_corridorRejects} " +
                             $"ownershipRejects={_ownershipRejects} " +
                             $"blockers=[{blockers}] {resultFields}".TrimEnd();
        AutoTagPerformanceDiagnosticsLogger.Write(diagnostics);
    }

    /// <summary>
    /// For a new key, TryGetValue leaves count at 0, so the first sighting stores 1.
    /// </summary>
    private void RecordBlocker(ElementKey elementId, SpatialEntryKind kind)
    {
        var key = (elementId, kind);
        _blockers.TryGetValue(key, out int count);
        _blockers[key] = count + 1;
    }

    private static double Distance(Point2D a, Point2D b) => (a - b).Length;

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point, so the comma only ever separates
    /// coordinates.
    /// </summary>
    private static string Point(Point2D point) => $"({point.X.ToString("F1", CultureInfo.InvariantCulture)}," +
                                                  $"{point.Y.ToString("F1", CultureInfo.InvariantCulture)})";

    private static string Rect(Rect2D rect) => $"[{rect.MinX.ToString("F1", CultureInfo.InvariantCulture)}," +
                                               $"{rect.MinY.ToString("F1", CultureInfo.InvariantCulture)}.." +
                                               $"{rect.MaxX.ToString("F1", CultureInfo.InvariantCulture)}," +
                                               $"{rect.MaxY.ToString("F1", CultureInfo.InvariantCulture)}]";
}
