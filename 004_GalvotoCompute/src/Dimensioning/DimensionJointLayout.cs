/*
 * Chooses at most one candidate option for each dimension request of a metric. No two chosen
 * options may conflict, as many requests as possible are placed, and the summed option and pair
 * costs are kept lowest. Every candidate becomes a Shape of oriented boxes, and InteractionGraph
 * judges the option pairs of any two requests whose fences meet, keeping as edges only pairs with
 * a conflict, a cost or an alignment. Solve then works one connected group at a time with a greedy
 * fill, a pairwise repair and a capped branch-and-bound search. Assignments are int arrays indexed
 * by request, holding an option index or -1 for unplaced.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// A metric's dimensions laid out together rather than one at a time (СПДС chs.
/// 2.6 / 2.9).
/// <para>
/// Every dimension's candidate geometry is fixed by its own rules before anything is
/// searched; relations between them are <em>measured</em> once per candidate pair, and
/// the search then reasons over those measurements.
/// </para>
/// <para>
/// Two candidates conflict when a text overlaps the other's text, line, connector or
/// witnesses, when a reach crosses the other's bare line or texts, or when two parallel
/// lines share length closer than the parallel gap.  Parallel lines that share length
/// without conflicting are priced by how close they sit, crossing bare lines cost a flat
/// penalty, and opposite companions on the same grid whose grid points nearly coincide
/// earn the alignment reward.
/// </para>
/// </summary>
public static partial class DimensionJointLayout
{
    /// <summary>
    /// Tolerance used in score comparison, the shared-length test and the line margins, so
    /// rounding-level differences neither trigger a clash nor count as an improvement.
    /// </summary>
    private const double Epsilon = 1e-8;

    /// <summary>
    /// The guard added to each margin of a conflict zone's linear boundary (≈10 µm).
    /// </summary>
    private const double ZoneGuardMm = 0.01;

    /// <summary>
    /// Solves one metric.  <paramref name="viewScale"/> is the paper scale of the view
    /// the metric belongs to; <paramref name="statesPerGroup"/> caps the search of each
    /// interacting group.
    /// </summary>
    public static DimensionJointResult Solve(IReadOnlyList<DimensionLayoutRequest> requests,
        DimensionSearchProfile profile, double viewScale, int statesPerGroup = 20_000, double alignmentReward = 1.25)
    {
        // Every relevant option pair is judged once here; the steps that follow only look
        // relations up.
        var graph = new InteractionGraph(requests, profile, viewScale, alignmentReward);
        int n = requests.Count;
        // A baseline over all requests in index order; it is returned as its own plan beside the
        // joint one.
        int[] greedy = Empty(n);
        graph.FillGreedy(greedy, Enumerable.Range(0, n));
        int[] joint = Empty(n);
        var groups = new int?[n];
        int next = 0, inconclusive = 0;
        long states = 0;
        // Groups share no edges, so each group's entries in joint are solved on their own;
        // requests without options belong to no group and keep a null group.
        foreach (var members in graph.Components())
        {
            foreach (var i in members) groups[i] = next;
            next++;
            // Fewest options first, then most neighbors, then index, so constrained requests are
            // fixed early and the bound prunes sooner.
            var order = members.OrderBy(i => requests[i].Options.Count).ThenByDescending(i => graph.Neighbors[i].Count)
                .ThenBy(i => i).ToArray();
            graph.FillGreedy(joint, order);
            // Keeps whichever greedy result scores better on this group; on a tie the ordered fill
            // stays, since Better needs a strict win.
            if (Better(graph.Score(greedy, members), graph.Score(joint, members)))
                foreach (var i in members) joint[i] = greedy[i];
            graph.Repair(joint, members);
            // best seeds the bound; joint is replaced only by a strictly better complete
            // assignment.
            var best = graph.Score(joint, members);
            // A single-member group skips the search and keeps its greedy choice.
            if (members.Length > 1)
            {
                var work = Empty(n);
                int explored = 0;
                bool exhausted = false;
                // work starts all unplaced; exhausted reports that the state cap cut this group's
                // search short.
                Search(0, new Score(0, 0), work, ref explored, ref exhausted);
                states += explored;
                if (exhausted) inconclusive++;

                void Search(int depth, Score current, int[] working, ref int count, ref bool hit)
                {
                    // Once the cap is hit the flag unwinds every level, and the best assignment
                    // found so far stays in joint.
                    if (count >= statesPerGroup) { hit = true; return; }
                    count++;
                    // Prunes when placing every remaining member still cannot reach best's count.
                    // Example: best places 5, depth 3 of 6 with 1 placed gives 1 + 3 = 4 < 5.
                    // Equal counts go on, since a lower cost could still win.
                    if (current.Placed + order.Length - depth < best.Placed) return;
                    if (depth == order.Length)
                    {
                        if (!Better(current, best)) return;
                        best = current;
                        // Only this group's members are copied, leaving other groups' entries
                        // untouched.
                        foreach (var member in members) joint[member] = working[member];
                        return;
                    }
                    int i = order[depth];
                    for (int k = 0; k < requests[i].Options.Count; k++)
                    {
                        // Cost of option k against the members already placed in working; infinity
                        // means it conflicts with one of them.
                        double add = graph.AddCost(i, k, working);
                        if (double.IsPositiveInfinity(add)) continue;
                        working[i] = k;
                        Search(depth + 1, new Score(current.Placed + 1, current.Cost + add), working, ref count, ref hit);
                        // Undone before the next option so that sibling branches see the same
                        // partial assignment.
                        working[i] = -1;
                        if (hit) return;
                    }
                    // Final branch leaves this member unplaced.
                    Search(depth + 1, current, working, ref count, ref hit);
                }
            }
        }
        // next is the group count, inconclusive counts groups whose search hit the cap, and states
        // sums the states explored.
        return new DimensionJointResult(
            graph.Plan(joint, groups), graph.Plan(greedy, groups),
            next, inconclusive, states);
    }

    /// <summary>
    /// The one conflict rule, exposed so the same two shapes can be judged directly
    /// without building a whole metric.
    /// </summary>
    public static bool Conflicts(RankedDimensionCandidate a, RankedDimensionCandidate b,
        DimensionSearchProfile profile, double viewScale) =>
        Conflicts(DimensionFootprint.Of(a), DimensionFootprint.Of(b), profile, viewScale);

    /// <summary>
    /// The conflict rule itself, on recorded footprints; candidate pairs route here
    /// unchanged.
    /// </summary>
    public static bool Conflicts(DimensionFootprint a, DimensionFootprint b,
        DimensionSearchProfile profile, double viewScale) =>
        Judge(Shape.Of(a, profile), Shape.Of(b, profile),
            sameGrid: false, Padding(profile), viewScale, 0).Conflict;

    /// <summary>
    /// Hard tests keep texts half a millimetre beyond the profile's clearance.
    /// </summary>
    private static double Padding(DimensionSearchProfile profile) =>
        profile.ClearanceMm + 0.5;

    /// <summary>
    /// The conflict relation between two detached <see cref="Shape"/>s — candidate
    /// pairs and footprints both route here, one rule set.
    /// </summary>
    private static Pair Judge(Shape a, Shape b, bool sameGrid, double padding, double scale, double alignmentReward)
    {
        // Pairs farther apart than the padding, or than the larger parallel gap plus one scale
        // unit, return the neutral default: no conflict, zero cost, not aligned.
        var relationBounds = a.Bounds.Inflate(Math.Max(padding, Math.Max(a.ParallelGap, b.ParallelGap) + scale));
        if (!relationBounds.Intersects(b.Bounds)) return default;
        var hard = HardConflicts(a, b, padding);
        // One test with all margins non-negative makes a hard conflict, and such a pair is not
        // priced.
        if (hard.Any(margins => margins.All(margin => margin >= 0))) return new Pair(true, 0, false);
        bool parallel = Parallel(a, b);
        double across = a.Line.AxisX.DotProduct(b.Line.AxisX);
        if (parallel)
        {
            var along = b.BareLine.Center - a.BareLine.Center;
            // Overlap of the two bare lines along a's axis. Example: extents 10 and 5 with b's
            // centre 12 along give min(10, 17) − max(−10, 7) = 3.
            double sharedLength = Math.Min(a.BareLine.ExtentX, along.DotProduct(a.BareLine.AxisX) + b.BareLine.ExtentX)
                         - Math.Max(-a.BareLine.ExtentX, along.DotProduct(a.BareLine.AxisX) - b.BareLine.ExtentX);
            double gap = Math.Abs(along.DotProduct(a.BareLine.AxisY));
            // Opposite companions on one grid whose grid points lie within 0.4 scale units align
            // and earn a negative cost; this is checked before the gap price, so aligned pairs are
            // not also charged.
            if (sameGrid && across < 0 && (a.GridPoint - b.GridPoint).Length <= 0.4 * scale) return new Pair(false, -alignmentReward, true);
            double clash = Math.Max(a.ParallelGap, b.ParallelGap) + scale;
            // Parallel lines sharing length inside the clash band pay a price falling linearly
            // from 0.5 at gap = clash − scale to 0 at gap = clash. Example: parallel gap 7 and
            // scale 1 give clash 8, and gap 7.5 costs 0.5 × (1 − 0.5) = 0.25.
            if (sharedLength > Epsilon && gap < clash)
                return new Pair(false, 0.5 * (1 - (gap - clash + scale) / scale), false);
        }
        else if (Overlap(a.BareLine, b.BareLine, 0)) return new Pair(false, 0.8, false);
        return default;
    }

    /// <summary>
    /// The margins of every hard test between two shapes; a test fires when all of its
    /// margins are non-negative.
    /// </summary>
    private static IEnumerable<IEnumerable<double>> HardConflicts(Shape a, Shape b, double padding)
    {
        // a's texts against every drawn part of b; text-to-text pairs are produced only here, so
        // the next loop leaves them out.
        foreach (var ours in a.Texts)
        {
            foreach (var theirs in b.Texts) yield return OverlapMargins(ours, theirs, padding);
            yield return OverlapMargins(ours, b.Line, padding);
            if (b.Connector is { } connector) yield return OverlapMargins(ours, connector, padding);
            foreach (var witness in b.Witnesses) yield return OverlapMargins(ours, witness, padding);
        }
        foreach (var theirs in b.Texts)
        {
            yield return OverlapMargins(a.Line, theirs, padding);
            if (a.Connector is { } connector) yield return OverlapMargins(connector, theirs, padding);
            foreach (var witness in a.Witnesses) yield return OverlapMargins(witness, theirs, padding);
        }
        // A reach against the other's bare line uses no padding, so only real overlap fires;
        // against texts the padding applies.
        foreach (var reach in a.Reaches)
        {
            yield return OverlapMargins(reach, b.BareLine, 0);
            foreach (var text in b.Texts) yield return OverlapMargins(reach, text, padding);
        }
        foreach (var reach in b.Reaches)
        {
            yield return OverlapMargins(a.BareLine, reach, 0);
            foreach (var text in a.Texts) yield return OverlapMargins(text, reach, padding);
        }
        // Parallel lines also face the shared-length test with the larger of their parallel gaps.
        if (Parallel(a, b))
            yield return SharedLengthMargins(a.BareLine, b.BareLine, Math.Max(a.ParallelGap, b.ParallelGap));
    }

    /// <summary>
    /// Compared by Better: Placed first, then Cost.
    /// </summary>
    private readonly record struct Score(int Placed, double Cost);
    /// <summary>
    /// The relation between two options; default is the neutral relation.
    /// </summary>
    private readonly record struct Pair(bool Conflict, double Cost, bool Aligned);

    /// <summary>
    /// Edges are keyed with the lower request index first, and each matrix is indexed [option of
    /// lower, option of higher].
    /// </summary>
    private sealed class InteractionGraph
    {
        private readonly IReadOnlyList<DimensionLayoutRequest> _requests;
        private readonly Dictionary<(int, int), Pair[,]> _edges = new ();
        public List<int>[] Neighbors { get; }

        public InteractionGraph(IReadOnlyList<DimensionLayoutRequest> requests, DimensionSearchProfile profile,
            double scale, double alignmentReward)
        {
            _requests = requests;
            Neighbors = requests.Select(_ => new List<int>()).ToArray();
            var shapes = requests.Select(r => r.Options.Select(c => Shape.Of(DimensionFootprint.Of(c), profile)).ToArray()).ToArray();
            double pad = Padding(profile);
            // A request's fence is the union of all its options' bounds, inflated as in Judge;
            // requests without options get default and no edges.
            var fences = shapes.Select(s => s.Length == 0 ? default : s.Select(x => x.Bounds)
                .Aggregate(Union).Inflate(Math.Max(pad, ParallelGapMm(profile) + scale))).ToArray();
            for (int i = 0; i < requests.Count; i++)
            for (int j = i + 1; j < requests.Count; j++)
            {
                // When the fences do not meet, no option pair can reach Judge's relation bounds,
                // so judging is skipped.
                if (shapes[i].Length == 0 || shapes[j].Length == 0 || !fences[i].Intersects(fences[j])) continue;
                var pairs = new Pair[shapes[i].Length, shapes[j].Length];
                bool edge = false;
                // True only when both requests have a grid id and the two ids are equal.
                bool sameGrid = requests[i].GridId is { } grid && grid == requests[j].GridId;
                for (int a = 0; a < shapes[i].Length; a++) for (int b = 0; b < shapes[j].Length; b++)
                {
                    var p = Judge(shapes[i][a], shapes[j][b], sameGrid, pad, scale, alignmentReward);
                    pairs[a, b] = p;
                    // The edge is kept only if some option pair conflicts, has a cost or aligns.
                    edge |= p.Conflict || p.Cost != 0 || p.Aligned;
                }
                if (!edge) continue;
                _edges.Add((i, j), pairs);
                Neighbors[i].Add(j);
                Neighbors[j].Add(i);
            }
        }

        /// <summary>
        /// Breadth-first walk over Neighbors, with the list doubling as the queue; each group is
        /// returned sorted by index.
        /// </summary>
        public IEnumerable<int[]> Components()
        {
            var seen = new bool[_requests.Count];
            for (int i = 0; i < seen.Length; i++)
            {
                if (seen[i] || _requests[i].Options.Count == 0) continue;
                var stack = new List<int> { i }; seen[i] = true;
                for (int k = 0; k < stack.Count; k++) foreach (var n in Neighbors[stack[k]]) if (!seen[n]) { seen[n] = true; stack.Add(n); }
                stack.Sort();
                yield return stack.ToArray();
            }
        }

        /// <summary>
        /// Reads the stored matrix in whichever key order it was saved, swapping the option indices
        /// for the reversed order; callers pass only neighbors.
        /// </summary>
        private Pair Relation(int i, int k, int j, int l) => i < j ? _edges[(i, j)][k, l] : _edges[(j, i)][l, k];

        /// <summary>
        /// Marginal cost of giving request i option k against the neighbors already assigned: its
        /// own cost plus each relation cost, or infinity at the first conflict. An unplaced choice
        /// (k &lt; 0) costs 0.
        /// </summary>
        public double AddCost(int i, int k, int[] assigned)
        {
            if (k < 0) return 0;
            double value = _requests[i].Options[k].Cost;
            foreach (var j in Neighbors[i]) if (assigned[j] >= 0)
            {
                var relation = Relation(i, k, j, assigned[j]);
                if (relation.Conflict) return double.PositiveInfinity;
                value += relation.Cost;
            }
            return value;
        }

        /// <summary>
        /// Gives each request, in order, its first option free of conflict with what is assigned so
        /// far; if every option conflicts, the entry is left as it was.
        /// </summary>
        public void FillGreedy(int[] assigned, IEnumerable<int> order)
        {
            foreach (int i in order) for (int k = 0; k < _requests[i].Options.Count; k++)
            {
                if (double.IsPositiveInfinity(AddCost(i, k, assigned))) continue;
                assigned[i] = k;
                break;
            }
        }

        /// <summary>
        /// Counts each pair's relation once, from the lower index; unplaced neighbors add nothing.
        /// </summary>
        public Score Score(int[] assigned, IEnumerable<int> members)
        {
            int placed = 0;
            double cost = 0;
            foreach (int i in members) if (assigned[i] >= 0)
            {
                placed++; cost += _requests[i].Options[assigned[i]].Cost;
                foreach (var j in Neighbors[i]) if (j > i && assigned[j] >= 0) cost += Relation(i, assigned[i], j, assigned[j]).Cost;
            }
            return new Score(placed, cost);
        }

        /// <summary>
        /// Pairwise local search: for every neighboring pair both entries are cleared, and every
        /// combination of their options, unplaced included, is priced against the rest. A strictly
        /// better combination replaces them. It runs at most three passes and stops after a pass
        /// with no change.
        /// </summary>
        public void Repair(int[] assigned, IReadOnlyList<int> members)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                bool changed = false;
                foreach (int i in members) foreach (int j in Neighbors[i]) if (j > i)
                {
                    int oldI = assigned[i], oldJ = assigned[j];
                    assigned[i] = assigned[j] = -1;
                    // The pair's current choices priced the same way as the candidates, so they
                    // compete on equal terms.
                    var current = new Score((oldI >= 0 ? 1 : 0) + (oldJ >= 0 ? 1 : 0),
                        AddCost(i, oldI, assigned) + AddCost(j, oldJ, assigned) + (oldI < 0 || oldJ < 0 ? 0 : Relation(i, oldI, j, oldJ).Cost));
                    int bestI = oldI, bestJ = oldJ;
                    // Holds request j's costs against the rest, indexed by option + 1 so that slot
                    // 0 is unplaced; with i cleared they do not depend on i's option.
                    var candidatesI = Enumerable.Range(-1, _requests[j].Options.Count + 1).Select(k => AddCost(j, k, assigned)).ToArray();
                    for (int a = -1; a < _requests[i].Options.Count; a++)
                    {
                        double costI = AddCost(i, a, assigned);
                        if (double.IsPositiveInfinity(costI)) continue;
                        for (int b = -1; b < _requests[j].Options.Count; b++)
                        {
                            if (double.IsPositiveInfinity(candidatesI[b + 1])) continue;
                            // Their mutual relation is added here, because both entries are
                            // cleared in assigned.
                            var pair = a < 0 || b < 0 ? default : Relation(i, a, j, b);
                            if (pair.Conflict) continue;
                            var score = new Score((a >= 0 ? 1 : 0) + (b >= 0 ? 1 : 0), costI + candidatesI[b + 1] + pair.Cost);
                            if (!Better(score, current)) continue;
                            current = score; bestI = a; bestJ = b;
                        }
                    }
                    changed |= bestI != oldI || bestJ != oldJ;
                    (assigned[i], assigned[j]) = (bestI, bestJ);
                }
                if (!changed) return;
            }
        }

        /// <summary>
        /// Option numbers are reported 1-based, null when unplaced. A placed request lists
        /// neighbors whose choices align with it; an unplaced one lists placed neighbors that
        /// conflict with at least one of its options.
        /// </summary>
        public DimensionLayoutPlan Plan(int[] assigned, int?[] groups)
        {
            int aligned = 0;
            var choices = _requests.Select((r, i) =>
            {
                int k = assigned[i];
                var reused = k >= 0 ? Neighbors[i].Where(j => assigned[j] >= 0 && Relation(i, k, j, assigned[j]).Aligned).ToArray()
                    : Neighbors[i].Where(j => assigned[j] >= 0 && Enumerable.Range(0, r.Options.Count)
                        .Any(o => Relation(i, o, j, assigned[j]).Conflict)).ToArray();
                // Each aligned pair is counted once, from its lower index.
                if (k >= 0) aligned += reused.Count(j => j > i);
                return new DimensionLayoutChoice(r.Id,
                    k < 0 ? null : k + 1, k >= 0 ? r.Options[k] : null, groups[i], reused.Select(j => _requests[j].Id).ToArray());
            }).ToArray();
            var score = Score(assigned, Enumerable.Range(0, assigned.Length));
            return new DimensionLayoutPlan(choices, score.Placed, score.Cost, aligned);
        }
    }

    internal static double ParallelGapMm(DimensionSearchProfile p)
    {
        return p.ParallelLineGapMm;
    }

    /// <summary>
    /// The drawn parts of one candidate — text, optional chain text, the extended
    /// dimension line and the bare line it is built from, an optional extension
    /// connector, witness lines and reaches back to the body — with their joint bounds.
    /// </summary>
    private readonly record struct Shape(
        OBB Text, OBB? ChainText, OBB Line, OBB BareLine, OBB? Connector,
        OBB[] Witnesses, Point2D GridPoint, Rect2D Bounds, double ParallelGap, OBB[] Reaches)
    {
        /// <summary>
        /// The bare line runs from the grid point to the chain's far point if present, else to the
        /// reference point; the drawn line grows its half-length by the end extension.
        /// </summary>
        public static Shape Of(DimensionFootprint c, DimensionSearchProfile p)
        {
            var last = c.Chain?.FarPointMm ?? c.ReferencePointMm;
            var bare = OBB.FromLineAndWidth(c.GridPointMm, last, 2 * p.LineHalfWidthMm);
            var line = bare;
            line.ExtentX += p.LineEndExtensionMm;
            // Texts share the line's axes; a footprint's own text length overrides the profile
            // default.
            var text = new OBB(c.TextCenterMm, line.AxisX, line.AxisY,
                (c.TextLengthMm is { } len ? len : p.TextLengthMm) / 2,
                p.TextHeightMm / 2);
            var chain = c.Chain is { } tail
                ? new OBB(tail.TextCenterMm, line.AxisX, line.AxisY, tail.TextLengthMm / 2, p.TextHeightMm / 2)
                : (OBB?)null;
            var ext = c.ExtensionFromMm is { } from
                ? OBB.FromLineAndWidth(from, c.ReferencePointMm, 2 * p.LineHalfWidthMm)
                : (OBB?)null;
            var bounds = Union(line.ToAABB(), text.ToAABB());
            if (chain is { } tb) bounds = Union(bounds, tb.ToAABB());
            if (ext is { } ee) bounds = Union(bounds, ee.ToAABB());
            var linkPoints = c.Chain is { } ch ? new[] { c.GridPointMm, c.ReferencePointMm, ch.FarPointMm }
                : new[] { c.GridPointMm, c.ReferencePointMm };
            // Witnesses cross the line at the grid, reference and chain far points, reaching
            // WitnessExtensionMm to each side; there are none when that extension is not positive.
            var witnesses = p.WitnessExtensionMm > 0
                ? linkPoints.Select(point => OBB.FromLineAndWidth(
                    point - bare.AxisY * p.WitnessExtensionMm,
                    point + bare.AxisY * p.WitnessExtensionMm, 2 * p.LineHalfWidthMm)).ToArray()
                : Array.Empty<OBB>();
            foreach (var witness in witnesses) bounds = Union(bounds, witness.ToAABB());
            var reaches = Array.Empty<OBB>();
            // The offset from the reference point to the witness foot is applied at the reference
            // point and at a chain's far point alike.
            if (c.WitnessFromMm is { } foot)
            {
                var toBody = foot - c.ReferencePointMm;
                reaches = (c.Chain is { } chain2 ? new[] { c.ReferencePointMm, chain2.FarPointMm }
                    : new[] { c.ReferencePointMm })
                    .Select(point => OBB.FromLineAndWidth(point, point + toBody, 2 * p.LineHalfWidthMm)).ToArray();
                foreach (var reach in reaches) bounds = Union(bounds, reach.ToAABB());
            }
            return new Shape(text, chain, line, bare, ext, witnesses, c.GridPointMm, bounds, ParallelGapMm(p), reaches);
        }

        public IEnumerable<OBB> Texts => ChainText is { } c ? [Text, c] : [Text];
    }

    /// <summary>
    /// Either direction counts; |cos| &gt; 0.999998 means the axes differ by under about 0.115
    /// degrees.
    /// </summary>
    private static bool Parallel(Shape a, Shape b) => Math.Abs(a.Line.AxisX.DotProduct(b.Line.AxisX)) > 0.999998;

    /// <summary>
    /// The margins by which two parallel lines share length and lie within
    /// <paramref name="minimumGap"/> of each other across; all non-negative is a clash.
    /// </summary>
    private static IEnumerable<double> SharedLengthMargins(OBB a, OBB b, double minimumGap)
    {
        // The first two margins need both lines to have length, the middle two that their spans
        // overlap along a's axis, and the last two that the across offset is at most minimumGap.
        // Example: extents 10 and 5, 12 apart along and 4 across with gap 7, give margins 20, 10,
        // 3, 27, 3 and 11, so they clash.
        var along = b.Center - a.Center;
        double separationAlong = along.DotProduct(a.AxisX);
        double separationAcross = along.DotProduct(a.AxisY);
        yield return 2 * a.ExtentX - Epsilon;
        yield return 2 * b.ExtentX - Epsilon;
        yield return (a.ExtentX + b.ExtentX) - separationAlong - Epsilon;
        yield return (a.ExtentX + b.ExtentX) + separationAlong - Epsilon;
        yield return minimumGap - separationAcross - Epsilon;
        yield return minimumGap + separationAcross - Epsilon;
    }

    private static bool Overlap(OBB a, OBB b, double pad)
    {
        return OverlapMargins(a, b, pad).All(margin => margin >= 0);
    }

    /// <summary>
    /// Separating-axis test for two oriented boxes: on each of the four box axes the padded sum of
    /// projected half-extents r is compared with the projected centre distance v, as r − v and r +
    /// v. All eight non-negative means no axis separates the boxes. Example: axis-aligned boxes of
    /// unit extents 3 apart on x with pad 0.5 give r = 2.5 and r − v = −0.5, so they are apart.
    /// </summary>
    private static IEnumerable<double> OverlapMargins(OBB a, OBB b, double pad)
    {
        var d = b.Center - a.Center;
        foreach (var axis in new[] { a.AxisX, a.AxisY, b.AxisX, b.AxisY })
        {
            double r = pad + Math.Abs(a.AxisX.DotProduct(axis)) * a.ExtentX + Math.Abs(a.AxisY.DotProduct(axis)) * a.ExtentY +
                      Math.Abs(b.AxisX.DotProduct(axis)) * b.ExtentX + Math.Abs(b.AxisY.DotProduct(axis)) * b.ExtentY;
            double v = d.DotProduct(axis);
            yield return r - v;
            yield return r + v;
        }
    }

    private static Rect2D Union(Rect2D a, Rect2D b) =>
        new(Math.Min(a.MinX, b.MinX), Math.Min(a.MinY, b.MinY), Math.Max(a.MaxX, b.MaxX), Math.Max(a.MaxY, b.MaxY));
    /// <summary>
    /// An assignment with every request unplaced.
    /// </summary>
    private static int[] Empty(int count) => Enumerable.Repeat(-1, count).ToArray();
    /// <summary>
    /// More placements always win; at equal placements the cost must be lower by more than Epsilon,
    /// so equal scores are not better.
    /// </summary>
    private static bool Better(Score a, Score b) => a.Placed > b.Placed || a.Placed == b.Placed && a.Cost < b.Cost - Epsilon;
}
