/*
 * Builds one JSON diagnostic record of a dimensioning run covering ducts, pipes and penetrations,
 * writes it under a per-user folder and returns the file path, or null when reporting is off or
 * the write fails. Write checks IsEnabled first, then assembles an anonymous object whose sections
 * come from LayoutTotals, DuctCounts, LayoutRequests and PipeSection. The duct and penetration
 * results share one layout slot in the report, and the duct side takes precedence whenever it
 * supplies a value. Serialization uses web defaults with enums written as names, and listed IO and
 * JSON errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Dimensioning;

/// <summary>Writes one JSON record per dimension run for the offline playground.</summary>
/// <remarks>
/// <para>Gated by the auto-tag diagnostics switch or the environment variable.</para>
/// <para>Each request ships at most <see cref="CandidatesPerRequest"/> candidates, together with
/// its full candidate count.</para>
/// </remarks>
internal static class DimensionRunReport
{
    /// <summary>
    /// True when the performance diagnostics switch is on, or when the environment variable is
    /// exactly "1" under ordinal comparison, so values like "true", "yes" or " 1" leave reporting
    /// off.
    /// </summary>
    public static bool IsEnabled =>
        AutoTagPerformanceDiagnosticsLogger.Enabled ||
        string.Equals(Environment.GetEnvironmentVariable(
            "GALVOTO_DIMENSION_RUN_REPORT"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Evaluated once when the class is first used, under the roaming application data folder;
    /// Write creates the directory on demand, so it need not exist beforehand.
    /// </summary>
    public static string Folder { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galvoto", "dimension-playground", "runs");

    /// <summary>
    /// Only the first twelve candidates of each request are serialized, ranked from 1, while
    /// CandidateCount keeps the full total; for example a request with 30 candidates yields ranks 1
    /// to 12 and CandidateCount 30.
    /// </summary>
    private const int CandidatesPerRequest = 12;

    /// <summary>
    /// Writes the run as JSON into <see cref="Folder"/>. <paramref name="valueLengths"/> is
    /// the candidate library's length-duplicate closure (document unit to document unit, the one
    /// the band checks read); pass it so the offline band functions replay exactly. Null leaves
    /// the run's exact-equality unit model.
    /// </summary>
    public static string? Write(
        long viewId,
        string viewName,
        string scope,
        DuctDimensionRunResult? ducts,
        PipeDimensionRunResult? pipes,
        PenoDimensionRunResult? penos,
        int obstacleRegions,
        DimensionRunTimings timings,
        IReadOnlyDictionary<double, double>? valueLengths = null)
    {
        // Checking first means a disabled run builds no report object, touches no files and
        // reports null, the same value a failed write returns.
        if (!IsEnabled)
        {
            return null;
        }

        // The filter covers only IO, permission, unsupported-path and JSON errors; anything else,
        // including exceptions raised while the report object or its lookups are built, propagates
        // to the caller.
        try
        {
            // When the ducts result carries a layout input it is used even if the penetration
            // result has one too; the penetration value is used only when ducts is null or its own
            // value is null, and the next line applies the same rule to the layout.
            var layoutInput = ducts?.LayoutInput ?? penos?.LayoutInput;
            var layout = ducts?.Layout ?? penos?.Layout;
            // Schema is a fixed number written into every file. Null sections stay in the output
            // as JSON null because web defaults do not ignore nulls. Pipes is told whether a duct
            // or penetration layout input exists, so its obstacles are not written a second time
            // beside the Input snapshot; valueLengths passes straight into that snapshot.
            var report = new
            {
                Schema = 8,
                CreatedUtc = DateTime.UtcNow,
                View = new { Id = viewId, Name = viewName },
                Scope = scope,
                Timings = timings,
                Layout = LayoutTotals(layoutInput, layout, obstacleRegions),
                Counts = ducts is null ? null : DuctCounts(ducts),
                Skips = ducts?.Plan.Skips,
                Requests = LayoutRequests(ducts, penos),
                Input = layoutInput is null
                    ? null
                    : DimensionLayoutSnapshot.From(layoutInput, valueLengths),
                Pipes = pipes is null ? null : PipeSection(pipes, obstacleRegions, ducts?.LayoutInput is not null || penos?.LayoutInput is not null),
                Penetrations = penos is null ? null : new
                {
                    Requests = penos.Plan.Requests.Count,
                    Created = penos.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created),
                    Failed = penos.Outcomes
                        .Where(outcome => outcome.Status != DimensionWriteStatus.Created)
                        .Select(outcome => new { outcome.RequestId, outcome.Status, outcome.Detail }),
                    Unplaced = penos.Unplaced
                        .GroupBy(request => request.Reason)
                        .ToDictionary(group => group.Key.ToString(), group => group.Count()),
                    Skips = penos.Plan.Skips
                }
            };

            // CreateDirectory returns without error when the folder already exists, so this is
            // safe to run on every report.
            Directory.CreateDirectory(Folder);
            // The name uses the view id and local time to the second; two runs of the same view
            // within one second produce the same name, and the later WriteAllText replaces the
            // earlier file.
            var path = System.IO.Path.Combine(
                Folder,
                $"dimension-run-{viewId}-{DateTime.Now:yyyyMMdd'T'HHmmss}.json");
            // Web defaults give camelCase property names, and the added converter writes enum
            // values as their names rather than numbers, so the offline reader must expect
            // strings.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new JsonStringEnumConverter());
            // Serialization finishes before WriteAllText opens the file, so a JsonException leaves
            // no partial file behind.
            File.WriteAllText(path, JsonSerializer.Serialize(report, options));
            return path;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException
                or NotSupportedException or JsonException)
        {
            // Only the exception message is logged; returning null lets the dimensioning run
            // continue as if reporting were off.
            Compute.Logging.Logger.Warn("DimensionRunReport: could not write the run report: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// The strip's own counts: how hard the joint placement worked, which blockers the run met
    /// and how the joint plan compares with the greedy one.
    /// </summary>
    private static object? LayoutTotals(
        DimensionLayoutInput? input, DimensionLayoutResult? layout, int obstacleRegions) =>
        input is null || layout is null
            ? null
            : new
            {
                Placed = layout.Solution.Joint.Placed,
                GreedyPlaced = layout.Solution.Greedy.Placed,
                Obstacles = input.Obstacles
                    .GroupBy(obstacle => obstacle.Kind)
                    .ToDictionary(group => group.Key.ToString(), group => group.Count()),
                ObstacleRegions = obstacleRegions,
                Groups = layout.Solution.Groups,
                BudgetLimitedGroups = layout.Solution.BudgetLimitedGroups,
                VisitedStates = layout.Solution.VisitedStates,
                AlignedPairs = layout.Solution.Joint.AlignedPairs
            };

    /// <summary>Which part of the pipeline stopped each planned dimension.</summary>
    private static object? DuctCounts(DuctDimensionRunResult ducts)
    {
        // Counts are produced only when the ducts result carries a layout; without one the whole
        // section is null even if the plan holds requests.
        if (ducts.Layout is null)
        {
            return null;
        }

        var outcomes = ducts.Outcomes;
        // Created and WriteFailures split every outcome by status; Fallbacks are created outcomes
        // with at least one rejected attempt, and RejectedAttempts sums rejections over all
        // outcomes, so outcomes with 0, 2 and 1 rejections give Fallbacks 2 and RejectedAttempts
        // 3. Unplaced and Skipped are keyed by reason name.
        return new
        {
            Requests = ducts.Plan.Requests.Count,
            Created = outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created),
            CreatedPastEnd = ducts.AddedPastEnd,
            WriteFailures = outcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created),
            Fallbacks = outcomes.Count(
                outcome => outcome.Status == DimensionWriteStatus.Created && outcome.Rejected.Count > 0),
            RejectedAttempts = outcomes.Sum(outcome => outcome.Rejected.Count),
            Unplaced = ducts.Unplaced
                .GroupBy(request => request.Reason)
                .ToDictionary(group => group.Key.ToString(), group => group.Count()),
            Skipped = ducts.Plan.Skips
                .GroupBy(skip => skip.Reason)
                .ToDictionary(group => group.Key.ToString(), group => group.Count())
        };
    }

    /// <summary>
    /// Every request the layout holds, with its members, corridors, free space, leading
    /// candidates, the joint choice, why it stayed unplaced if it did, and its writes.
    /// </summary>
    private static IEnumerable<object>? LayoutRequests(
        DuctDimensionRunResult? ducts,
        PenoDimensionRunResult? penos)
    {
        // Same precedence as in Write: the duct layout is used when present, otherwise the
        // penetration layout, and with neither the section is null.
        var layout = ducts?.Layout ?? penos?.Layout;
        if (layout is null)
        {
            return null;
        }

        // Request ids from the penetration plan; each layout request is labelled "penetration"
        // when its id is in this set and "duct" otherwise.
        var penoIds = new HashSet<string>(
            penos?.Plan.Requests.Select(request => request.RequestId) ?? Array.Empty<string>(),
            StringComparer.Ordinal);
        // Joint choices are keyed by request id, so each id may appear only once; a duplicate
        // makes ToDictionary throw ArgumentException, which Write's filter does not catch.
        var choices = layout.Solution.Joint.Choices
            .ToDictionary(choice => choice.RequestId);
        // Unplaced requests from ducts and penetrations are merged into one dictionary, so a
        // request id must not appear on both sides or in either list twice.
        var unplacedById = (ducts?.Unplaced ?? Array.Empty<DimensionUnplacedRequest>())
            .Concat(penos?.Unplaced ?? Array.Empty<DimensionUnplacedRequest>())
            .ToDictionary(request => request.RequestId);
        // A lookup, unlike a dictionary, allows several write outcomes per request, and an id with
        // no outcomes yields an empty sequence instead of throwing.
        var outcomesById = (ducts?.Outcomes ?? Array.Empty<DimensionWriteOutcome>())
            .Concat(penos?.Outcomes ?? Array.Empty<DimensionWriteOutcome>())
            .ToLookup(outcome => outcome.RequestId);
        // The projection is lazy and runs only when the serializer enumerates it, still inside
        // Write's try block, using the set, dictionaries and lookup captured above.
        return layout.Requests.Select(request =>
        {
            // Requests without a joint choice, or never marked unplaced, get null here, and their
            // Choice or Unplaced section is written as null.
            var choice = choices.GetValueOrDefault(request.Request.RequestId);
            var unplaced = unplacedById.GetValueOrDefault(request.Request.RequestId);
            return new
            {
                Kind = penoIds.Contains(request.Request.RequestId) ? "penetration" : "duct",
                RequestId = request.Request.RequestId,
                ParentSegmentId = request.Request.ParentSegmentId,
                RunId = request.Request.RunId,
                Grid = new
                {
                    Id = request.Request.Grid.ElementId,
                    Name = request.Request.Grid.Name,
                    OriginMm = Point(request.Request.Grid.Frame.OriginMm),
                    Along = new[] { request.Request.Grid.Frame.UnitAlong.X, request.Request.Grid.Frame.UnitAlong.Y }
                },
                SplitReason = request.Request.SplitReason,
                OffsetChangeMm = request.Request.OffsetChangeMm,
                MidpointMm = Point(request.Request.MidpointMm),
                Members = request.Request.MembersInOrder.Select(member => new
                {
                    Id = member.ElementId,
                    ReferenceUsesFace = DimensionReferenceTarget.UsesFace(member),
                    Start = new[] { member.Start.StationMm, member.Start.SignedOffsetMm },
                    End = new[] { member.End.StationMm, member.End.SignedOffsetMm }
                }),
                Corridors = request.Corridors.Select(corridor => new
                {
                    ElementId = corridor.ElementId,
                    Status = corridor.Status,
                    Spans = corridor.Spans.Count
                }),
                FreeSpace = request.FreeSpace.Select(span => new
                {
                    MemberId = span.MemberId,
                    ReferenceMm = new[] { Point(span.Span.ReferenceStartMm), Point(span.Span.ReferenceEndMm) },
                    GridMm = new[] { Point(span.Span.GridStartMm), Point(span.Span.GridEndMm) },
                    ClearLine = span.Result.ClearLineStations.Select(range => new[] { range.MinMm, range.MaxMm }),
                    BlockedLine = span.Result.BlockedLineStations.Select(range => new[] { range.MinMm, range.MaxMm }),
                    TextRegions = span.Result.TextCenterRegions.Count,
                    LineBlockers = span.Result.LineBlockers.Select(obstacle => obstacle.Id).Distinct(),
                    TextBlockers = span.Result.TextBlockers.Select(obstacle => obstacle.Id).Distinct()
                }),
                CandidateCount = request.Candidates.Count,
                Candidates = request.Candidates.Take(CandidatesPerRequest).Select((candidate, rank) => new
                {
                    Rank = rank + 1,
                    MemberId = candidate.MemberId,
                    SpanIndex = candidate.SpanIndex,
                    PocketIndex = candidate.PocketIndex,
                    StationMm = candidate.StationMm,
                    DuctParameter = candidate.DuctParameter,
                    ReferencePointMm = Point(candidate.ReferencePointMm),
                    GridPointMm = Point(candidate.GridPointMm),
                    TextCenterMm = Point(candidate.TextCenterMm),
                    Metrics = candidate.Metrics,
                    Cost = candidate.Cost,
                    AlignsWithRequest = candidate.AlignsWithRequest,
                    RetainedFor = candidate.RetainedFor,
                    TextPastGrid = candidate.TextPastGrid,
                    ExtensionFromMm = candidate.ExtensionFromMm is { } extension ? Point(extension) : null
                }),
                Choice = choice is null ? null : new { Rank = choice.Rank, Group = choice.Group, RelatedRequests = choice.RelatedRequests },
                Unplaced = unplaced is null ? null : new
                {
                    Reason = unplaced.Reason,
                    CorridorStatuses = unplaced.CorridorStatuses.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
                    Spans = unplaced.Spans,
                    Candidates = unplaced.Candidates,
                    Blockers = unplaced.Blockers
                },
                Writes = outcomesById[request.Request.RequestId]
            };
        });
    }

    /// <summary>
    /// The pipe section of the report: its counts, the plan's skips and bundles, the stacks,
    /// the unplaced legs and the writes. The layout input rides along when the run built one.
    /// </summary>
    private static object? PipeSection(
        PipeDimensionRunResult pipes,
        int obstacleRegions,
        bool obstaclesInDuctInput) => new
        {
            Counts = new
            {
                Bundles = pipes.Plan.Bundles.Count,
                Legs = pipes.Plan.Bundles.Sum(bundle => bundle.Legs.Count),
                Stacks = pipes.Layout?.Stacks.Count ?? 0,
                Created = pipes.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created),
                CreatedPastEnd = pipes.AddedPastEnd,
                WriteFailures = pipes.Outcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created),
                Unplaced = (pipes.Layout?.Unplaced ?? Array.Empty<PipeDimensionUnplaced>())
                    .GroupBy(leg => leg.Reason)
                    .ToDictionary(group => group.Key.ToString(), group => group.Count()),
                Skipped = pipes.Plan.Skips
                    .GroupBy(skip => skip.Reason)
                    .ToDictionary(group => group.Key.ToString(), group => group.Count()),
                ObstacleRegions = obstacleRegions
            },
            Skips = pipes.Plan.Skips,
            Bundles = pipes.Plan.Bundles,
            Stacks = pipes.Layout?.Stacks,
            Unplaced = pipes.Layout?.Unplaced,
            Writes = pipes.Outcomes,
            Input = pipes.LayoutInput is null
                ? null
                : new
                {
                    pipes.LayoutInput.Settings,
                    pipes.LayoutInput.CropMm,
                    pipes.LayoutInput.Occupied,
                    ObstaclesInDuctInput = obstaclesInDuctInput,
                    // Kept in the ducts input when there is one, so the pipe input
                    // stays a pipes-only contract.
                    Obstacles = obstaclesInDuctInput ? null : pipes.LayoutInput.Obstacles
                }
        };

    /// <summary>
    /// Every point in the report is written as a two-element array, X then Y, in the same units as
    /// the Point2D it comes from.
    /// </summary>
    private static double[] Point(Point2D point) => new[] { point.X, point.Y };
}
