namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Why one requested member received no dimension, derived only from the
/// frozen solution already computed.
/// </summary>
public enum DimensionUnplacedReason
{
    /// <summary>No corridor exists and none was cut off or too short.</summary>
    OnTheGrid,

    /// <summary>A corridor was rejected because the duct is too short.</summary>
    DuctTooShort,

    /// <summary>A corridor lies outside the view crop.</summary>
    OutsideCrop,

    /// <summary>No span offers room for the text, and nothing blocks any span.</summary>
    NoTextRoom,

    /// <summary>No span offers room for the text, and obstacles block spans.</summary>
    Obstructed,

    /// <summary>Room for the text exists, but no candidate survived.</summary>
    NoCandidate,

    /// <summary>Candidates exist, but the solver placed someone else there.</summary>
    CollisionLoss,
}

/// <summary>
/// One obstacle that blocks a span, aggregated by its source.
/// </summary>
/// <param name="Id">The shared source id.</param>
/// <param name="Kind">The shared obstacle kind.</param>
/// <param name="BlocksLine">True if it blocks the dimension line, false if it blocks the text.</param>
/// <param name="Spans">Distinct spans blocked by this source.</param>
public sealed record DimensionBlocker(
    string Id,
    DimensionObstacleKind Kind,
    bool BlocksLine,
    int Spans);

/// <summary>
/// One diagnosed member that received no dimension.
/// </summary>
/// <param name="RequestId">The stable member id.</param>
/// <param name="Reason">The cause.</param>
/// <param name="CorridorStatuses">How many corridors ended in each status.</param>
/// <param name="Spans">Number of free-space spans of the member.</param>
/// <param name="Candidates">Number of candidates of the member.</param>
/// <param name="Blockers">What stands in the way, by source.</param>
/// <param name="RelatedRequests">Related requests of the member's choice, if any.</param>
public sealed record DimensionUnplacedRequest(
    string RequestId,
    DimensionUnplacedReason Reason,
    IReadOnlyDictionary<DimensionCorridorStatus, int> CorridorStatuses,
    int Spans,
    int Candidates,
    IReadOnlyList<DimensionBlocker> Blockers,
    IReadOnlyList<string> RelatedRequests);

/// <summary>
/// Secondary diagnosis over a frozen <see cref="DimensionLayoutResult"/>.
/// </summary>
public static class DimensionLayoutDiagnosis
{
    /// <summary>
    /// Diagnoses every requested member that ended without a chosen candidate,
    /// in request order.
    /// </summary>
    /// <param name="layout">The frozen layout result.</param>
    public static IReadOnlyList<DimensionUnplacedRequest> Unplaced(DimensionLayoutResult layout)
    {
        if (layout == null)
        {
            throw new ArgumentNullException(nameof(layout));
        }

        // Each request id may appear at most once among the choices; ToDictionary throws on a
        // duplicate key.
        Dictionary<string, DimensionLayoutChoice> chosenById = layout.Solution.Joint.Choices
            .ToDictionary(choice => choice.RequestId);
        List<DimensionUnplacedRequest> diagnosed = new();
        foreach (DimensionRequestLayout value in layout.Requests)
        {
            // A member counts as unplaced both when it has no choice entry and when its choice
            // holds no candidate.
            DimensionLayoutChoice? choice = chosenById.GetValueOrDefault(value.Request.RequestId);
            if (choice?.Candidate != null)
            {
                continue;
            }

            bool hasTextRoom = value.FreeSpace.Any(span =>
                span.Result.TextCenterRegions.Count > 0);
            // The checks run in a fixed order. No free-space span at all defers to the corridor
            // statuses. Otherwise text room is checked before blockers, so a member with any
            // text-center region is never reported as obstructed. With text room, zero candidates
            // means none survived; otherwise the solver gave the place to others.
            DimensionUnplacedReason reason =
                value.FreeSpace.Count == 0 ? NoCorridor(value.Corridors)
                : hasTextRoom
                    ? value.Candidates.Count == 0
                      ? DimensionUnplacedReason.NoCandidate
                      : DimensionUnplacedReason.CollisionLoss
                    : value.FreeSpace.All(span =>
                        span.Result.LineBlockers.Count == 0
                        && span.Result.TextBlockers.Count == 0)
                      ? DimensionUnplacedReason.NoTextRoom
                      : DimensionUnplacedReason.Obstructed;

            diagnosed.Add(new DimensionUnplacedRequest(
                value.Request.RequestId,
                reason,
                value.Corridors
                    .GroupBy(corridor => corridor.Status)
                    .ToDictionary(group => group.Key, group => group.Count()),
                value.FreeSpace.Count,
                value.Candidates.Count,
                Blockers(value.FreeSpace),
                chosenById.GetValueOrDefault(value.Request.RequestId)?.RelatedRequests
                    ?? Array.Empty<string>()));
        }

        return diagnosed;
    }

    /// <summary>
    /// Why one member produced no perpendicular line at all:
    /// <list type="bullet">
    /// <item><description><c>null</c> — the corridor has a positive grid span;</description></item>
    /// <item><description>"crossing" — the member has no length along the station;</description></item>
    /// <item><description>"throughDuct" — on neither side do both reference ends lie
    /// strictly off the grid;</description></item>
    /// <item><description>"notAlongside" — otherwise.</description></item>
    /// </list>
    /// </summary>
    /// <param name="member">The chain member.</param>
    /// <param name="target">The routable target, for its frame.</param>
    /// <returns>The cause kind, or <c>null</c> when a line should appear.</returns>
    public static string? NoLineCause(IDimensionMember member, DimensionGrid target)
    {
        // Only a NoPositiveGridSpan corridor leads on to a cause. Any other status, including
        // cropping or too short, yields null here.
        if (DimensionCorridorBuilder.Build(member, target.Frame, null, 100).Status
            != DimensionCorridorStatus.NoPositiveGridSpan)
        {
            return null;
        }

        // Start and end stations within 1e-9 mm of each other count as no length, and this is
        // checked before either side is tested.
        if (System.Math.Abs(member.End.StationMm - member.Start.StationMm) <= 1e-9)
        {
            return "crossing";
        }

        bool oneSideClear = false;
        // The loop tests the negative side, then the positive side. One clear side is enough for
        // "notAlongside".
        for (int offsetSign = -1; offsetSign <= 1; offsetSign += 2)
        {
            (DimensionGridPoint startGrid, DimensionGridPoint endGrid) =
                DimensionGridReferenceGeometry.ReferenceLine(member, offsetSign);
            // Both ends must lie strictly on the tested side. An offset of exactly zero leaves
            // that side not clear.
            if ((offsetSign * startGrid.SignedOffsetMm > 0d)
                && (offsetSign * endGrid.SignedOffsetMm > 0d))
            {
                oneSideClear = true;
            }
        }

        return oneSideClear ? "notAlongside" : "throughDuct";
    }

    private static DimensionUnplacedReason NoCorridor(
        IReadOnlyList<DimensionMemberCorridor> corridors)
    {
        // Cropping takes precedence over a too-short duct. An empty corridor list falls through to
        // OnTheGrid.
        bool croppedOut = corridors.Any(corridor => corridor.Status == DimensionCorridorStatus.OutsideViewCrop);
        if (croppedOut)
        {
            return DimensionUnplacedReason.OutsideCrop;
        }

        return corridors.Any(corridor => corridor.Status == DimensionCorridorStatus.DuctTooShort)
            ? DimensionUnplacedReason.DuctTooShort
            : DimensionUnplacedReason.OnTheGrid;
    }

    /// <summary>
    /// Whether a reason is a duct-limit cause rather than an obstruction.
    /// </summary>
    public static bool IsDuctLimit(DimensionUnplacedReason reason)
        => reason is DimensionUnplacedReason.OnTheGrid or DimensionUnplacedReason.DuctTooShort;

    /// <summary>
    /// The blockers of a member, aggregated by source id, kind and whether the
    /// line or the text is blocked, each counted per distinct blocked span.
    /// </summary>
    private static IReadOnlyList<DimensionBlocker> Blockers(
        IReadOnlyList<DimensionSpanFreeSpace> spans)
    {
        // The span index lets a source be counted once per span, however many hits it has there.
        // Line and text hits are grouped apart, so one source can yield two blockers. For example,
        // a source blocking the line in spans 0 and 2 and the text in span 2 gives Spans 2 and
        // Spans 1. The sort puts the widest blockers first and breaks ties by ordinal id, so the
        // order is repeatable.
        return spans
            .SelectMany((span, index) => span.Result.LineBlockers
                .Select(obstacle => (Obstacle: obstacle, Line: true, Index: index))
                .Concat(span.Result.TextBlockers
                    .Select(obstacle => (Obstacle: obstacle, Line: false, Index: index))))
            .GroupBy(hit => (hit.Obstacle.Id, hit.Obstacle.Kind, hit.Line))
            .Select(group => new DimensionBlocker(
                group.Key.Id,
                group.Key.Kind,
                group.Key.Line,
                group.Select(hit => hit.Index).Distinct().Count()))
            .OrderByDescending(blocker => blocker.Spans)
            .ThenBy(blocker => blocker.Id, StringComparer.Ordinal)
            .ToArray();
    }
}
