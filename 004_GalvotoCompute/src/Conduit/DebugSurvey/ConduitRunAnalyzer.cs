/*
 * Groups network nodes into connected runs and reports geometry and fitting statistics about each
 * run and about all runs together. Analyze merges nodes whose ports name each other with a
 * union-find over node ids, then BuildRun turns each group into a ConduitRun. A run records bends
 * at two-port fittings and at direct conduit-to-conduit joints, its length, elevation span,
 * orientation letters and branching, plus a direction-independent signature string when it is
 * linear. Summarize folds a list of runs into counts, spreads and the most frequent signatures.
 * Every method is static and they share only the constants below.
 */
using System.Globalization;
using System.Text;

namespace Galvoto.Compute.Conduit.DebugSurvey;

public static class ConduitRunAnalyzer
{
    /// <summary>
    /// A run whose port elevations span more than this many millimetres counts as changing
    /// elevation; a span of exactly 10 mm still counts as flat.
    /// </summary>
    private const double FlatToleranceMm = 10.0;
    /// <summary>
    /// Used two ways: in Orient as |dz| over segment length, and in PlaneOf as the z share of the
    /// turn-plane normal, where a near-vertical normal means a turn made in the horizontal plane.
    /// </summary>
    private const double VerticalFraction = 0.95;
    private const double HorizontalFraction = 0.05;
    /// <summary>
    /// Turns below this many degrees are treated as straight through: BuildRun records no bend and
    /// BendToken writes "=".
    /// </summary>
    private const double StraightThroughDegrees = 2.0;
    private const double HeadingToleranceDegrees = 5.0;
    /// <summary>
    /// A conduit needs a plan (XY) component of at least this share of its length before it gets a
    /// heading.
    /// </summary>
    private const double MinPlanFraction = 0.2;
    /// <summary>
    /// Implied radii are computed and summarised only for turns of at least this angle, since a
    /// tiny turn makes the radius formula divide by a very small sine.
    /// </summary>
    private const double RadiusMinBendDegrees = 10.0;
    private const int MaxSignatures = 40;
    private const int ExampleNodeCount = 24;
    private const string DirectJointLabel = "(direct conduit joint)";

    /// <summary>
    /// Returns one ConduitRun per connected group, ordered by the smallest node id in each group.
    /// </summary>
    public static IReadOnlyList<ConduitRun> Analyze(IReadOnlyList<NetworkNode> nodes)
    {
        // If two nodes share an id, the later one in the list replaces the earlier one.
        Dictionary<long, NetworkNode> byId = [];
        foreach (NetworkNode node in nodes)
        {
            byId[node.Id] = node;
        }
        // Union-find parents: every id starts as its own root.
        Dictionary<long, long> parent = byId.Keys.ToDictionary(id => id, id => id);
        // Path halving: each step points the visited id at its grandparent, so later lookups walk
        // shorter chains.
        long Root(long id)
        {
            while (parent[id] != id)
            {
                parent[id] = parent[parent[id]];
                id = parent[id];
            }
            return id;
        }
        foreach (NetworkNode node in byId.Values)
        {
            foreach (NetworkPort port in node.Ports)
            {
                // Neighbour ids that are not in the node list are ignored, so they never merge
                // groups.
                if (port.NeighborId is { } neighborId && byId.ContainsKey(neighborId))
                {
                    // A link named from only one side still merges both groups, because the root
                    // of one is simply pointed at the root of the other.
                    parent[Root(node.Id)] = Root(neighborId);
                }
            }
        }
        // Members are sorted by id, so members[0] in BuildRun is the smallest id and becomes the
        // run's Id.
        return byId.Values
            .GroupBy(node => Root(node.Id))
            .Select(group => BuildRun(group.OrderBy(node => node.Id).ToList(), byId))
            .OrderBy(run => run.Id)
            .ToList();
    }

    public static ConduitSurveySummary Summarize(IReadOnlyList<ConduitRun> runs, int maxSignatures = MaxSignatures)
    {
        // Flattens every recorded bend from every run so that per-label and per-angle tallies
        // cover the whole survey.
        List<BendFact> bends = runs.SelectMany(run => run.Bends).ToList();
        // Labels are ordered by bend count with the most frequent first. Radii come only from
        // bends of at least 10 degrees that have a radius, rounded to whole millimetres, so 99.6
        // and 100.4 tally together under "100".
        List<FittingBendStats> fittingStats = bends.GroupBy(bend => bend.Label).OrderByDescending(group => group.Count())
            .Select(group => new FittingBendStats
            {
                Label = group.Key,
                BendCount = group.Count(),
                Angles = Counts(group.Select(bend => Number(bend.AngleDegrees))),
                ImpliedRadiiMm = Counts(group.Where(bend => bend.AngleDegrees >= RadiusMinBendDegrees && bend.ImpliedRadiusMm is not null)
                    .Select(bend => Number(Math.Round(bend.ImpliedRadiusMm!.Value)))),
            }).ToList();
        // Runs without a signature are skipped. The remaining groups are ordered by run count,
        // ties broken by ordinal signature text, and cut to maxSignatures.
        List<SignaturePattern> patterns = runs.Where(run => run.Signature is not null).GroupBy(run => run.Signature)
            .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal).Take(maxSignatures)
            .Select(group =>
            {
                // The example is the first run in input order that carries this signature, and at
                // most ExampleNodeCount of its node ids are kept.
                ConduitRun example = group.First();
                return new SignaturePattern
                {
                    Signature = group.Key!,
                    RunCount = group.Count(),
                    ExampleRunId = example.Id,
                    ExampleNodeIds = example.NodeIds.Take(ExampleNodeCount).ToList(),
                };
            }).ToList();
        // Per-run label counts are expanded back into repeated keys so that Counts can merge them
        // across runs; for example, {"elbow": 2} becomes "elbow", "elbow".
        return new ConduitSurveySummary
        {
            RunCount = runs.Count,
            StraightCount = runs.Sum(run => run.StraightCount),
            FittingCount = runs.Sum(run => run.FittingCount),
            LinearRunCount = runs.Count(run => run.IsLinear),
            BranchedRunCount = runs.Count(run => run.BranchCount > 0),
            RunsWithRiser = runs.Count(run => run.VerticalSegmentCount > 0),
            RunClasses = Counts(runs.Select(run => run.Class.ToString())),
            StraightsPerRun = Spread(runs.Select(run => (double)run.StraightCount)),
            BendsPerRun = Spread(runs.Select(run => (double)run.Bends.Count)),
            RunLengthMm = Spread(runs.Select(run => run.LengthMm)),
            BendAngles = Counts(bends.Select(bend => Number(bend.AngleDegrees) + " deg " + PlaneName(bend.Plane))),
            DiametersMm = Counts(runs.SelectMany(run => run.DiametersMm).Select(Number)),
            FittingUsage = Counts(runs.SelectMany(run => run.FittingsByLabel.SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Value)))),
            FittingBends = fittingStats,
            Terminations = Counts(runs.SelectMany(run => run.Terminations.SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Value)))),
            Signatures = patterns,
        };
    }

    private static ConduitRun BuildRun(IReadOnlyList<NetworkNode> members, IReadOnlyDictionary<long, NetworkNode> byId)
    {
        List<NetworkNode> straights = members.Where(node => node.Kind == NetworkNodeKind.Conduit).ToList();
        List<NetworkNode> fittings = members.Where(node => node.Kind == NetworkNodeKind.Fitting).ToList();
        List<BendFact> bends = [];
        // Only fittings with exactly two ports are measured; fittings with any other port count
        // add no bend.
        foreach (NetworkNode fitting in fittings.Where(node => node.Ports.Count == 2))
        {
            BendFact bend = MeasureBend(fitting.Id, fitting.Label, fitting.Ports[0], fitting.Ports[1]);
            if (bend.AngleDegrees >= StraightThroughDegrees)
            {
                bends.Add(bend);
            }
        }
        // Conduits joined directly to each other, with no fitting between them, can also turn, and
        // those bends are measured here.
        foreach (NetworkNode conduit in straights)
        {
            foreach (NetworkPort port in conduit.Ports)
            {
                // The neighborId <= conduit.Id test means each conduit-to-conduit joint is
                // measured only once, from its lower-id side. Links to fittings or to unknown ids
                // are skipped.
                if (port.NeighborId is not { } neighborId || neighborId <= conduit.Id || !byId.TryGetValue(neighborId, out NetworkNode? joint) || joint.Kind != NetworkNodeKind.Conduit)
                {
                    continue;
                }
                // The joint counts only if the neighbour has a port that points back at this
                // conduit.
                NetworkPort? other = joint.Ports.FirstOrDefault(item => item.NeighborId == conduit.Id);
                if (other is null)
                {
                    continue;
                }
                BendFact bend = MeasureBend(conduit.Id, DirectJointLabel, port, other);
                if (bend.AngleDegrees >= StraightThroughDegrees)
                {
                    bends.Add(bend);
                }
            }
        }
        List<NetworkPort> ports = members.SelectMany(node => node.Ports).ToList();
        HashSet<long> memberIds = [.. members.Select(node => node.Id)];
        // Elevations come from the port origins of every member, fittings included.
        List<double> zValues = ports.Select(port => port.Origin.Z).ToList();
        Dictionary<long, Orientation> orientations = straights.ToDictionary(node => node.Id, Orient);
        // A run whose members have no ports gets 0 for both minimum and maximum.
        double minZ = zValues.Count == 0 ? 0 : zValues.Min();
        double maxZ = zValues.Count == 0 ? 0 : zValues.Max();
        bool elevationChange = maxZ - minZ > FlatToleranceMm;
        // Conduits without a heading, such as near-vertical ones, are left out, so a riser alone
        // never counts as a change of direction.
        bool directionChange = AnyHeadingDiffers(straights.Select(node => orientations[node.Id].HeadingRadians).Where(heading => heading is not null).Select(heading => heading!.Value).ToList());
        // For each member, counts how many distinct members of the same run its ports link to.
        Dictionary<long, int> joints = members.ToDictionary(node => node.Id, node => node.Ports
            .Where(port => port.NeighborId is { } neighborId && memberIds.Contains(neighborId))
            .Select(port => port.NeighborId!.Value).Distinct().Count());
        int branch = joints.Count(pair => pair.Value >= 3);
        // A link named from both ends is counted twice, so halving gives the number of links; for
        // example, a chain A-B-C gives 1+2+1=4, which halves to 2.
        int internalLinks = joints.Values.Sum() / 2;
        // With no node of degree three or more and exactly n-1 links, the run is a simple chain.
        // For example, 5 nodes with 4 links pass, while a closed loop of 5 nodes has 5 links and
        // fails.
        bool linear = branch == 0 && internalLinks == members.Count - 1;
        return new ConduitRun
        {
            Id = members[0].Id,
            NodeIds = members.Select(node => node.Id).ToList(),
            StraightCount = straights.Count,
            FittingCount = fittings.Count,
            LengthMm = Math.Round(straights.Sum(Length), 1),
            ConduitTypes = straights.Select(node => node.Label).Distinct().OrderBy(label => label, StringComparer.Ordinal).ToList(),
            DiametersMm = straights.Where(node => node.DiameterMm is not null).Select(node => Math.Round(node.DiameterMm!.Value, 1)).Distinct().OrderBy(value => value).ToList(),
            FittingsByLabel = Counts(fittings.Select(node => node.Label)),
            Bends = bends,
            BranchCount = branch,
            FreeEndCount = ports.Count(port => port.NeighborId is null && port.ExternalCategory is null),
            Terminations = Counts(ports.Where(port => port.ExternalCategory is not null).Select(port => port.ExternalCategory!)),
            MinZMm = Math.Round(minZ, 1),
            MaxZMm = Math.Round(maxZ, 1),
            VerticalSegmentCount = orientations.Values.Count(item => item.Letter == 'V'),
            HasDirectionChange = directionChange,
            Class = Classify(elevationChange, directionChange),
            IsLinear = linear,
            Signature = linear ? Signature(members, orientations) : null,
        };
    }

    private static RunClass Classify(bool elevationChange, bool directionChange) => elevationChange switch
    {
        false when !directionChange => RunClass.Flat,
        false => RunClass.FlatTurning,
        true when !directionChange => RunClass.ElevationChange,
        true => RunClass.ElevationChangeWithTurn,
    };

    /// <summary>
    /// Builds a token string for an ordered chain; a null result from ConduitChainWalker.Order
    /// leaves the run without a signature.
    /// </summary>
    private static string? Signature(IReadOnlyList<NetworkNode> members, IReadOnlyDictionary<long, Orientation> orientations)
    {
        IReadOnlyList<NetworkNode>? ordered = ConduitChainWalker.Order(members);
        if (ordered is null)
        {
            return null;
        }
        List<string> tokens = [];
        for (int index = 0; index < ordered.Count; index++)
        {
            NetworkNode current = ordered[index];
            // Conduits add their orientation letter and two-port fittings add a bend token.
            // Fittings with any other port count add nothing.
            if (current.Kind == NetworkNodeKind.Conduit)
            {
                tokens.Add(orientations[current.Id].Letter.ToString());
            }
            else if (current.Ports.Count == 2)
            {
                tokens.Add(BendToken(MeasureBend(current.Id, current.Label, current.Ports[0], current.Ports[1])));
            }
            // Two conduits next to each other in the order get a joint token between them,
            // measured from the ports that face each other.
            if (index + 1 < ordered.Count && current.Kind == NetworkNodeKind.Conduit && ordered[index + 1].Kind == NetworkNodeKind.Conduit)
            {
                NetworkNode next = ordered[index + 1];
                NetworkPort outPort = current.Ports.First(port => port.NeighborId == next.Id);
                NetworkPort inPort = next.Ports.First(port => port.NeighborId == current.Id);
                tokens.Add(BendToken(MeasureBend(current.Id, DirectJointLabel, outPort, inPort)));
            }
        }
        // Of the forward and reversed strings, the ordinally smaller one is kept, so the same
        // chain read from either end gives one signature.
        string forward = Join(tokens);
        tokens.Reverse();
        string backward = Join(tokens);
        return string.CompareOrdinal(forward, backward) <= 0 ? forward : backward;
    }

    /// <summary>
    /// Single letters are concatenated and "=" is appended bare, while longer tokens are wrapped in
    /// " -…- ". For example, H, 90h, V gives "H -90h- V", and H, =, H gives "H=H".
    /// </summary>
    private static string Join(IReadOnlyList<string> tokens)
    {
        StringBuilder text = new();
        for (int index = 0; index < tokens.Count; index++)
        {
            string token = tokens[index];
            bool marker = token.Length > 1 || token == "=";
            if (token == "=")
            {
                text.Append('=');
            }
            else if (marker)
            {
                text.Append(" -").Append(token).Append("- ");
            }
            else
            {
                text.Append(token);
            }
        }
        // Trim removes the spaces left when a bend token opens or closes the string.
        return text.ToString().Trim();
    }

    private static string BendToken(BendFact bend)
    {
        if (bend.AngleDegrees < StraightThroughDegrees)
        {
            return "=";
        }
        char plane = bend.Plane switch
        {
            TurnPlane.Horizontal => 'h',
            TurnPlane.Vertical => 'v',
            _ => 'o',
        };
        // Formats the bend as its angle followed by a plane letter, for example "45h" or "22.5o".
        return Number(bend.AngleDegrees) + plane;
    }

    private static BendFact MeasureBend(long nodeId, string label, NetworkPort first, NetworkPort second)
    {
        // Outward directions of a straight-through fitting point opposite ways (180 degrees
        // apart), giving a turn of 0; perpendicular outward directions give a turn of 90.
        double turn = 180.0 - first.Outward.AngleDegreesTo(second.Outward);
        double chord = (first.Origin - second.Origin).Length;
        double? radius = null;
        // The upper limit keeps near-U-turns, where the port origins lie almost beside each other,
        // out of the radius estimate.
        if (turn >= RadiusMinBendDegrees && turn < 179.0)
        {
            // A circular arc has chord = 2·r·sin(turn/2), and turn·π/360 is half the turn in
            // radians. For example, a 90-degree turn with a chord of 141.4 gives 141.4 /
            // (2·0.7071) ≈ 100.
            radius = Math.Round(chord / (2.0 * Math.Sin(turn * Math.PI / 360.0)), 1);
        }
        // The angle is rounded to the nearest half degree, so 44.8 becomes 45. The plane test uses
        // the unrounded turn.
        return new BendFact
        {
            NodeId = nodeId,
            Label = label,
            AngleDegrees = Math.Round(turn * 2) / 2,
            Plane = turn < StraightThroughDegrees ? TurnPlane.None : PlaneOf(first.Outward, second.Outward),
            ChordMm = Math.Round(chord, 1),
            ImpliedRadiusMm = radius,
        };
    }

    private static TurnPlane PlaneOf(MillimetreVector first, MillimetreVector second)
    {
        // The cross product is the normal of the plane that both directions lie in.
        MillimetreVector normal = new(
            first.Y * second.Z - first.Z * second.Y,
            first.Z * second.X - first.X * second.Z,
            first.X * second.Y - first.Y * second.X);
        double length = normal.Length;
        // Parallel or opposite directions have no single plane and report None.
        if (length < 1e-6)
        {
            return TurnPlane.None;
        }
        double uptilt = Math.Abs(normal.Z / length);
        // A normal close to the Z axis means the turn happens in a horizontal plane; a normal
        // lying almost flat means the turn is in a vertical plane.
        return uptilt >= VerticalFraction ? TurnPlane.Horizontal : uptilt <= HorizontalFraction ? TurnPlane.Vertical : TurnPlane.Oblique;
    }

    /// <summary>
    /// Labels a conduit V, H or S (steep) by the share of its length that lies along Z, and gives
    /// it an undirected plan heading.
    /// </summary>
    private static Orientation Orient(NetworkNode conduit)
    {
        if (conduit.Ports.Count != 2)
        {
            // Conduits that do not have exactly two ports, or whose ports coincide, get '?' and no
            // heading.
            return new Orientation('?', null);
        }
        MillimetreVector direction = conduit.Ports[1].Origin - conduit.Ports[0].Origin;
        double length = direction.Length;
        if (length < 1e-6)
        {
            return new Orientation('?', null);
        }
        double uptilt = Math.Abs(direction.Z) / length;
        char letter = uptilt >= VerticalFraction ? 'V' : uptilt <= HorizontalFraction ? 'H' : 'S';
        // Taking the result modulo π makes opposite directions share one heading; for example,
        // atan2 of (0, -1) is π, which folds to 0.
        double? heading = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y) / length >= MinPlanFraction
            ? Math.Atan2(direction.Y, direction.X) % Math.PI : null;
        // The C# % operator keeps the sign of its left operand, so negative results are shifted
        // into the range [0, π); for example, -π/2 becomes π/2.
        if (heading is < 0)
        {
            heading += Math.PI;
        }
        return new Orientation(letter, heading);
    }

    private readonly record struct Orientation(char Letter, double? HeadingRadians);

    /// <summary>
    /// Compares every heading against the first one only. An empty list or a single heading returns
    /// false.
    /// </summary>
    private static bool AnyHeadingDiffers(IReadOnlyList<double> headings)
    {
        const double Tolerance = HeadingToleranceDegrees * Math.PI / 180.0;
        for (int index = 1; index < headings.Count; index++)
        {
            double difference = Math.Abs(headings[index] - headings[0]);
            // Headings are undirected, so the difference is folded across π. For example, 1° and
            // 179° are 178° apart, which folds to 2° and stays within tolerance.
            difference = Math.Min(difference, Math.PI - difference);
            if (difference > Tolerance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Conduits that do not have exactly two ports contribute no length.
    /// </summary>
    private static double Length(NetworkNode conduit) =>
        conduit.Ports.Count == 2 ? (conduit.Ports[1].Origin - conduit.Ports[0].Origin).Length : 0.0;

    private static NumberSpread Spread(IEnumerable<double> values)
    {
        List<double> sorted = values.OrderBy(value => value).ToList();
        // Picks index floor(fraction·count), clamped to the last item. With 4 values, 0.5 picks
        // index 2, the upper middle value; with 10 values, 0.9 picks index 9, the maximum.
        double At(double fraction) => sorted[(int)Math.Min(sorted.Count - 1, Math.Floor(fraction * sorted.Count))];
        // The five values are minimum, the 0.5 and 0.9 picks, maximum and mean, each rounded to
        // one decimal; an empty input gives all zeros.
        return sorted.Count == 0 ? new NumberSpread(0, 0, 0, 0, 0) : new NumberSpread(
            Math.Round(sorted[0], 1), Math.Round(At(0.5), 1), Math.Round(At(0.9), 1), Math.Round(sorted[^1], 1),
            Math.Round(sorted.Average(), 1));
    }

    private static Dictionary<string, int> Counts(IEnumerable<string> keys)
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            counts[key] = counts.TryGetValue(key, out int current) ? current + 1 : 1;
        }
        // Re-inserts the tallies ordered by count with the highest first, ties broken by ordinal
        // key.
        Dictionary<string, int> sorted = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> pair in counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal))
        {
            sorted[pair.Key] = pair.Value;
        }
        return sorted;
    }

    /// <summary>
    /// Writes at most two decimals with invariant formatting, so 90 gives "90" and 22.5 gives
    /// "22.5".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// TurnPlane.None, used for bends under the straight-through threshold, is reported as
    /// "straight".
    /// </summary>
    private static string PlaneName(TurnPlane plane) => plane switch
    {
        TurnPlane.Horizontal => "horizontal",
        TurnPlane.Vertical => "vertical",
        TurnPlane.Oblique => "oblique",
        _ => "straight",
    };
}
