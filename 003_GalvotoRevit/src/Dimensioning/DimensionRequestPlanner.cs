/*
 * Builds dimension requests for selected ducts in stages that callers chain: Plan produces
 * requests and skips, and ExcludeAlreadyDimensioned or ExcludeShorterThan then move requests into
 * the skip list with a reason. Plan first turns each eligible duct into a Piece, which is its axis
 * end points projected into view millimetres. It then walks each run in position order to form
 * stretches, picks the nearest parallel grid in reach for each stretch, and lets
 * DimensionOffsetGrouping split the stretch into requests. Runs, ducts and grids are sorted with
 * explicit tie-breaks, so the same input yields the same request order and numbering.
 */
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Turns the selected ducts into dimension requests: each run is cut into straight stretches of
/// consecutive selected ducts, each stretch is measured from its nearest parallel grid, and split
/// where its size or offset from that grid changes. Every selected duct left out is named in a skip.
/// </summary>
internal static class DimensionRequestPlanner
{
    /// <summary>A duct shorter than this in plan has no direction to measure along.</summary>
    private const double MinimumPlanLengthMm = 1e-3;

    public static DimensionRequestPlan Plan(DimensionEmissionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var requests = new List<DimensionRequest>();
        var skips = new List<DimensionRequestSkip>();
        // Filters the model's ducts by the selected ids; a selected id with no matching duct
        // simply yields nothing.
        var selected = input.Model.Ducts.Where(duct => input.SelectedDuctIds.Contains(duct.ElementId)).ToList();

        var stretches = new List<List<Piece>>();
        // Runs are visited in ordinal RunId order, which fixes the order in which D numbers are
        // handed out.
        foreach (var run in selected.GroupBy(duct => duct.Run.RunId).OrderBy(run => run.Key, StringComparer.Ordinal))
        {
            var current = new List<Piece>();
            int? lastPosition = null;
            // Element id breaks ties when two ducts report the same position in a run.
            foreach (var duct in run.OrderBy(duct => duct.Run.PositionInRun).ThenBy(duct => duct.ElementId.ElementId))
            {
                // An ineligible duct leaves lastPosition unchanged. With positions 3, 4
                // (ineligible) and 5, 3 + 1 != 5, so 5 starts a new stretch.
                if (!TryPiece(duct, input, out var piece))
                {
                    skips.Add(new DimensionRequestSkip($"duct-{duct.ElementId.ElementId}", [duct.ElementId.ElementId], DimensionRequestSkipReason.DuctNotEligible));
                    continue;
                }

                // A gap in the run (an unselected or ineligible duct) or a turn ends the stretch.
                if (current.Count > 0 && (lastPosition + 1 != duct.Run.PositionInRun
                        || !DimensionGridSelection.IsParallel(new DimensionGridFrame(current[0].StartMm, current[0].Direction), piece.Direction)))
                {
                    stretches.Add(current);
                    current = [];
                }

                current.Add(piece);
                lastPosition = duct.Run.PositionInRun;
            }

            // Flushes the stretch that is still open when the run ends.
            if (current.Count > 0)
            {
                stretches.Add(current);
            }
        }

        foreach (var stretch in stretches)
        {
            var ids = stretch.Select(piece => piece.Duct.ElementId.ElementId).ToArray();
            var subject = $"run-{stretch[0].Duct.Run.RunId}-{ids[0]}";
            // With no grids at all, every stretch is skipped without checking directions.
            if (input.Grids.Count == 0)
            {
                skips.Add(new DimensionRequestSkip(subject, ids, DimensionRequestSkipReason.NoVisibleStraightGrid));
                continue;
            }

            // The longest piece (smaller id on a tie) supplies the direction the grids must be
            // parallel to.
            var longest = stretch.OrderByDescending(piece => piece.LengthMm).ThenBy(piece => piece.Duct.ElementId.ElementId).First();
            // Parallel grids that reach the stretch, nearest first; name then id break ties.
            var grids = input.Grids
                .Where(g => DimensionGridSelection.IsParallel(g.Frame, longest.Direction))
                .Select(g => (Grid: g, Distance: DistanceTo(stretch, g.Frame, input.ReachPastEndMm)))
                .Where(x => x.Distance is not null)
                .OrderBy(x => x.Distance)
                .ThenBy(x => x.Grid.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Grid.ElementId)
                .Select(x => x.Grid)
                .ToList();
            if (grids.Count == 0)
            {
                skips.Add(new DimensionRequestSkip(subject, ids, DimensionRequestSkipReason.NoParallelGrid));
                continue;
            }

            // The nearest grid is used, and every other grid in reach is offered as an
            // alternative.
            var grid = grids[0];
            // Each member's end points are turned into grid stations and offsets, which the
            // grouping splits on.
            var members = stretch.Select(piece => new DimensionOffsetMember(
                piece.Duct, grid.Frame.Project(piece.StartMm), grid.Frame.Project(piece.EndMm))).ToArray();
            var byId = members.ToDictionary(member => member.ElementId);
            var part = 0;
            // part numbers the groups of one stretch, giving subjects such as run-R1-42:0 and
            // run-R1-42:1.
            foreach (var group in DimensionOffsetGrouping.Group(members))
            {
                var groupMembers = group.MemberIds.Select(id => byId[id]).ToArray();
                // Filtering the stretch keeps run order, which Midpoint depends on.
                var pieces = stretch.Where(piece => group.MemberIds.Contains(piece.Duct.ElementId.ElementId)).ToArray();
                var midpoint = Midpoint(pieces);
                // Request ids count across all stretches, giving D1, D2 and so on in the order
                // requests are created.
                requests.Add(new DimensionRequest(
                    $"D{requests.Count + 1}",
                    $"{subject}:{part++}",
                    stretch[0].Duct.Run.RunId,
                    grid,
                    longest.Duct.ElementId.ElementId,
                    groupMembers.Cast<IDimensionMember>().ToArray(),
                    group.Reason,
                    group.OffsetChangeMm,
                    midpoint)
                {
                    Alternatives = grids.Skip(1).ToArray()
                });
            }
        }

        return new DimensionRequestPlan(requests, skips);
    }

    /// <summary>Drops requests with a member that an existing dimension already ties to the request's grid.</summary>
    public static DimensionRequestPlan ExcludeAlreadyDimensioned(DimensionRequestPlan plan, IReadOnlySet<(long First, long Second)> dimensionedPairs)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(dimensionedPairs);
        // The pair tested is (grid id, member id). One already tied member is enough to drop the
        // whole request.
        return Exclude(plan,
            request => request.MembersInOrder.Any(member => dimensionedPairs.Contains((request.Grid.ElementId, member.ElementId))),
            DimensionRequestSkipReason.AlreadyDimensioned);
    }

    /// <summary>Drops requests whose members span less than <paramref name="minimumMm"/> along their grid.</summary>
    public static DimensionRequestPlan ExcludeShorterThan(DimensionRequestPlan plan, int minimumMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Span example: member stations 0, 1200, 1200 and 3000 give 3000 mm; a minimum of 3500
        // drops the request.
        return Exclude(plan, request => SpanMm(request) < minimumMm, DimensionRequestSkipReason.ShorterThanMinimum);
    }

    private static DimensionRequestPlan Exclude(DimensionRequestPlan plan, Func<DimensionRequest, bool> drop, DimensionRequestSkipReason reason)
    {
        var kept = new List<DimensionRequest>();
        // Existing skips are kept first and new ones are appended after them; kept requests retain
        // their order.
        var skips = plan.Skips.ToList();
        foreach (var request in plan.Requests)
        {
            if (drop(request))
            {
                skips.Add(new DimensionRequestSkip(request.ParentSegmentId, request.MembersInOrder.Select(member => member.ElementId).ToArray(), reason));
            }
            else
            {
                kept.Add(request);
            }
        }

        return new DimensionRequestPlan(kept, skips);
    }

    private static double SpanMm(DimensionRequest request)
    {
        var stations = request.MembersInOrder.SelectMany(member => new[] { member.Start.StationMm, member.End.StationMm }).ToArray();
        // With no members the span is 0, so any positive minimum drops the request.
        return stations.Length == 0 ? 0 : stations.Max() - stations.Min();
    }

    /// <summary>Offset of the stretch's middle from the grid, or null when the stretch lies beyond the grid's reach.</summary>
    private static double? DistanceTo(IReadOnlyList<Piece> stretch, DimensionGridFrame grid, double reachPastEndMm)
    {
        var points = stretch.SelectMany(piece => new[] { grid.Project(piece.StartMm), grid.Project(piece.EndMm) }).ToArray();
        // Only grids with station bounds are checked for reach; an unbounded grid reaches every
        // stretch.
        if (grid.Stations is { } reach)
        {
            // Example: stretch stations 100..900 and grid reach 1000..5000 give overlap 900 − 1000
            // = −100. A reach of 200 keeps the grid (100 > 0); a reach of 100 drops it, because a
            // total of exactly 0 counts as out of reach.
            var overlap = Math.Min(points.Max(p => p.StationMm), reach.MaxMm) - Math.Max(points.Min(p => p.StationMm), reach.MinMm);
            if (overlap + reachPastEndMm <= 0)
            {
                return null;
            }
        }

        // The distance is taken at the stretch midpoint, and the absolute value lets grids on
        // either side compete equally.
        return Math.Abs(grid.Project(Midpoint(stretch)).SignedOffsetMm);
    }

    private static Point2D Midpoint(IReadOnlyList<Piece> pieces)
    {
        // Uses the first start and the last end rather than an average of all points, so pieces
        // must be in run order.
        var first = pieces[0].StartMm;
        var last = pieces[pieces.Count - 1].EndMm;
        return new Point2D((first.X + last.X) / 2, (first.Y + last.Y) / 2);
    }

    private static bool TryPiece(NormalizedDuct duct, DimensionEmissionInput input, out Piece piece)
    {
        piece = null!;
        var geometry = duct.Geometry;
        // Sloped ducts, continuations through the view and ducts crossing the cut plane have no
        // plan stretch to measure.
        if (geometry is null || geometry.IsSloped || geometry.IsThroughViewContinuation || duct.ViewGeometry.CrossesViewCutPlane)
        {
            return false;
        }

        var half = duct.Length / 2;
        Point3D start, end;
        // The 3D axis is preferred. The 2D fallback keeps the midpoint's height for both ends.
        if (geometry.ModelAxis3D is { } axis)
        {
            start = new Point3D(geometry.Midpoint.X - axis.X * half, geometry.Midpoint.Y - axis.Y * half, geometry.Midpoint.Z - axis.Z * half);
            end = new Point3D(geometry.Midpoint.X + axis.X * half, geometry.Midpoint.Y + axis.Y * half, geometry.Midpoint.Z + axis.Z * half);
        }
        else if (geometry.AxisVector2D is { } flat)
        {
            start = new Point3D(geometry.Midpoint.X - flat.X * half, geometry.Midpoint.Y - flat.Y * half, geometry.Midpoint.Z);
            end = new Point3D(geometry.Midpoint.X + flat.X * half, geometry.Midpoint.Y + flat.Y * half, geometry.Midpoint.Z);
        }
        else
        {
            return false;
        }

        piece = new Piece(duct, input.ViewFrame.ProjectModelPointToViewMm(start), input.ViewFrame.ProjectModelPointToViewMm(end));
        // A duct whose axis runs almost along the view direction projects to nearly a point and is
        // rejected.
        return piece.LengthMm >= MinimumPlanLengthMm;
    }

    private sealed record Piece(NormalizedDuct Duct, Point2D StartMm, Point2D EndMm)
    {
        public double LengthMm => (EndMm - StartMm).Length;

        public Vector2D Direction => (EndMm - StartMm).Normalize();
    }
}
