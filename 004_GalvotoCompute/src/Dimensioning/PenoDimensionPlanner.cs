/*
 * Plans dimension requests that tie each penetration sleeve or fire damper in a view to a parallel
 * grid line, and supplies their bounding boxes as obstacles for dimension placement. Classify
 * sorts elements into dampers or penetrations, with wall or floor mounting, from name tokens.
 * WithPartners widens a selection so a damper and the sleeve it sits in travel together. Plan
 * pairs each damper with a sleeve centred within SamePointToleranceMm in the same link, skips
 * dampers so covered, and for each remaining item and measured axis ranks grids and emits either
 * one request or a skip reason. Host is the pairing rule shared by Plan and WithPartners.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.NameMatching;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static class PenoDimensionPlanner
{
    /// <summary>
    /// Model millimetres between damper and sleeve centres; the bound is inclusive because Host
    /// compares with &lt;=.
    /// </summary>
    public const double SamePointToleranceMm = 5.0;
    /// <summary>
    /// Paper lengths are multiplied by the view scale in Plan, so at scale 100 this adds 2000 model
    /// mm beyond the item's half size.
    /// </summary>
    public const double ReachPaperMm = 20.0;
    public const double BodyClearancePaperMm = 2.0;
    /// <summary>
    /// Matched against whole tokens with ordinal comparison, so case must agree with what the
    /// tokenizer yields.
    /// </summary>
    private static readonly string[] FireDamperCodes = ["fd", "fsd"];
    private static readonly string[] FloorWords = ["floor", "slab"];
    public static IReadOnlyList<DimensionAvoidanceObstacle> BodyObstacles(
        IEnumerable<PenoDimensionItem> items) =>
        items.Select(item =>
        {
            // The box is axis-aligned around a possibly rotated item: each half extent sums the
            // absolute components of both half vectors. Run (1,0) size 100 and across (0,1) size
            // 40 give half_x 50 and half_y 20; rotating the item 90 degrees swaps them.
            Vector2D along = item.Run.Direction * (item.Run.SizeMm / 2.0);
            Vector2D wide = item.Across.Direction * (item.Across.SizeMm / 2.0);
            double half_x = Math.Abs(along.X) + Math.Abs(wide.X);
            double half_y = Math.Abs(along.Y) + Math.Abs(wide.Y);
            return new DimensionAvoidanceObstacle(
                $"peno:{item.Id.ElementId}",
                DimensionObstacleKind.Model,
                new Rect2D(
                    item.CentreMm.X - half_x,
                    item.CentreMm.Y - half_y,
                    item.CentreMm.X + half_x,
                    item.CentreMm.Y + half_y));
        }).ToArray();
    public static PenoDimensionPlan Plan(PenoDimensionEmissionInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Duplicate ids keep only their first item.
        PenoDimensionItem[] items = input.Items.GroupBy(item => item.Id).Select(group => group.First()).ToArray();
        PenoDimensionItem[] sleeves = items.Where(item => item.Kind == PenoKind.Penetration).ToArray();
        List<DimensionRequest> requests = [];
        List<PenoDimensionSkip> skipped = [];
        Dictionary<ElementKey, List<long>> covered = [];
        // The first pass records every damper under its host sleeve before any request is built,
        // so a sleeve's linked ids are complete whatever the item order.
        foreach (PenoDimensionItem damper in items.Where(item => item.Kind == PenoKind.FireDamper))
        {
            PenoDimensionItem? host = Host(damper, sleeves);
            if (host is not null)
            {
                if (!covered.TryGetValue(host.Id, out List<long>? ids))
                    covered[host.Id] = ids = [];
                ids.Add(damper.Id.ElementId);
            }
        }
        foreach (PenoDimensionItem item in items)
        {
            // The same Host test as the first pass, so each damper recorded there is skipped here,
            // reported against its across direction.
            if (item.Kind == PenoKind.FireDamper && Host(item, sleeves) is not null)
            {
                skipped.Add(new PenoDimensionSkip(
                    item.Id,
                    item.Across.Direction,
                    PenoDimensionSkipReason.CoveredByPenetration));
                continue;
            }
            // The host id comes first, followed by its covered dampers; an existing dimension to
            // any of them counts for the whole group.
            long[] ids = covered.TryGetValue(item.Id, out List<long>? linked)
                ? linked.Prepend(item.Id.ElementId).ToArray() : [item.Id.ElementId];
            int index = 0;
            foreach ((PenoAxis measured, PenoAxis half_axis) in MeasuredAxes(item))
            {
                // Link 7, element 42, second axis gives "peno:7/42:1".
                string tag = $"peno:{Key(item.Id)}:{index++}";
                // Rotating (x,y) to (-y,x) gives the perpendicular: measured direction (1,0)
                // yields run (0,1).
                Vector2D run = new Vector2D(-measured.Direction.Y, measured.Direction.X).Normalize();
                // Half-axis size 200 at scale 100: reach 100 + 2000 = 2100, clearance 100 + 200 =
                // 300, so the body range is 1800 to 2400.
                double reach = half_axis.SizeMm / 2.0 + ReachPaperMm * input.ViewScale;
                double clearance = half_axis.SizeMm / 2.0 + BodyClearancePaperMm * input.ViewScale;
                DimensionStationRange body = new(reach - clearance, reach + clearance);
                Func<DimensionGridFrame, PenoMember> member = frame => new PenoMember(
                    item.Id, frame.Project(item.CentreMm - run * reach),
                    frame.Project(item.CentreMm + run * reach), measured.HasFaces,
                    measured.SizeMm, measured.Direction, body);
                // The score is the absolute offset of the item's centre from the grid when the
                // corridor builder finds faces, and null otherwise; the first grid returned
                // becomes the request's target.
                IReadOnlyList<DimensionGrid> grids = DimensionGridSelection.RankedParallel(
                    input.Grids, run, frame =>
                    {
                        IDimensionMember placed = member(frame);
                        return DimensionCorridorBuilder.Faces(placed, frame, input.ReachPastEndMm)
                            ? Math.Abs(frame.Project(item.CentreMm).SignedOffsetMm) : null;
                    });
                if (grids.Count == 0)
                {
                    skipped.Add(new PenoDimensionSkip(
                        item.Id,
                        measured.Direction,
                        PenoDimensionSkipReason.NoParallelGrid));
                    continue;
                }
                // Every ranked grid is checked, not only the first.
                if (grids.Any(grid => ids.Any(element => input.DimensionedPairs.Contains((grid.ElementId, element)))))
                {
                    skipped.Add(new PenoDimensionSkip(
                        item.Id,
                        measured.Direction,
                        PenoDimensionSkipReason.AlreadyDimensioned));
                    continue;
                }
                DimensionGrid grid0 = grids[0];
                // The remaining ranked grids are kept as alternatives in their ranked order.
                requests.Add(new(tag, tag, tag, grid0, item.Id.ElementId,
                    [member(grid0.Frame)], DimensionOffsetSplitReason.None, null, item.CentreMm)
                {
                    Alternatives = grids.Skip(1).ToArray()
                });
            }
        }
        return new PenoDimensionPlan(requests, skipped);
    }
    public static (PenoKind kind, PenoMounting mounting)? Classify(
        ElementGroup group, string familyName, string typeName)
    {
        // Tokens from both names are pooled, so a code in either name is enough.
        HashSet<string> words = NameTokenizer.Tokenize(familyName)
            .Concat(NameTokenizer.Tokenize(typeName)).ToHashSet(StringComparer.Ordinal);
        switch (group)
        {
            // A duct accessory that fails this guard reaches the default case and yields null.
            case ElementGroup.DuctAccessory when IsFireDamper(words):
                return (PenoKind.FireDamper, words.Overlaps(FloorWords)
                    ? PenoMounting.Floor : PenoMounting.Wall);
            case ElementGroup.MechanicalEquipment:
            case ElementGroup.GenericModel:
                string dedicated = group == ElementGroup.GenericModel
                    ? "WallPenetration"
                    : "WallPenetration";
                ElementTypeName type = new(familyName, typeName);
                // Only one type is passed, so index 0 is its result.
                IReadOnlyList<string> matches = ElementInstanceNameMatcher.Match(group, [type],
                    DefaultNameVocabulary.Instance)[0].MatchedInstanceNames;
                return matches.Contains(dedicated)
                    ? (PenoKind.Penetration, words.Overlaps(FloorWords)
                        ? PenoMounting.Floor : PenoMounting.Wall)
                    : null;
            default:
                return null;
        }
    }
    private static bool IsFireDamper(HashSet<string> words)
    {
        // && binds tighter than ||: "fd" or "fsd" alone suffices, otherwise both "fire" and
        // "damper" are needed.
        return words.Overlaps(FireDamperCodes)
            || words.Contains("fire") && words.Contains("damper");
    }
    private static IEnumerable<(PenoAxis measured, PenoAxis half)> MeasuredAxes(PenoDimensionItem item)
    {
        // Wall items yield one pair and floor items two, so Plan makes at most one or two requests
        // per item.
        yield return (item.Across, item.Run);
        if (item.Mounting == PenoMounting.Floor)
            yield return (item.Run, item.Across);
    }
    public static IReadOnlyList<PenoDimensionItem> WithPartners(
        IReadOnlyList<PenoDimensionItem> picked,
        IReadOnlyList<PenoDimensionItem> nearby)
    {
        if (picked == null) throw new ArgumentNullException(nameof(picked));
        if (nearby == null) throw new ArgumentNullException(nameof(nearby));
        HashSet<ElementKey> pickedIds = picked.Select(item => item.Id).ToHashSet();
        // Sleeves from both lists are searched, so a picked damper still finds a host that was
        // only nearby.
        PenoDimensionItem[] penetrations = picked.Concat(nearby).Where(item => item.Kind == PenoKind.Penetration)
            .GroupBy(item => item.Id).Select(group => group.First()).ToArray();
        HashSet<ElementKey> hosts = picked.Where(item => item.Kind == PenoKind.FireDamper)
            .Select(damper => Host(damper, penetrations)?.Id).OfType<ElementKey>().ToHashSet();
        // A nearby item joins if it is a sleeve hosting a picked damper, or a damper whose host is
        // picked; items already picked are excluded.
        IEnumerable<PenoDimensionItem> partners = nearby.Where(item => !pickedIds.Contains(item.Id)
            && (item.Kind == PenoKind.Penetration && hosts.Contains(item.Id)
            || item.Kind == PenoKind.FireDamper && Host(item, penetrations) is PenoDimensionItem host
            && pickedIds.Contains(host.Id)));
        // Picked items keep their order and are not deduplicated; partners are appended once each.
        return picked.Concat(partners.GroupBy(item => item.Id).Select(group => group.First())).ToArray();
    }
    /// <summary>
    /// Returns the nearest sleeve in the same link within tolerance, the earlier one on equal
    /// distance, or null when none qualifies.
    /// </summary>
    private static PenoDimensionItem? Host(PenoDimensionItem damper,
        IReadOnlyList<PenoDimensionItem> penetrations) =>
        penetrations.Where(p => p.Id.LinkInstanceId == damper.Id.LinkInstanceId
            && (p.CentreMm - damper.CentreMm).Length <= SamePointToleranceMm)
            .OrderBy(p => (p.CentreMm - damper.CentreMm).Length).FirstOrDefault();
    /// <summary>
    /// Element 42 gives "42" outside a link and "7/42" in link 7.
    /// </summary>
    private static string Key(ElementKey id) => id.LinkInstanceId == 0
        ? $"{id.ElementId}" : $"{id.LinkInstanceId}/{id.ElementId}";
}
