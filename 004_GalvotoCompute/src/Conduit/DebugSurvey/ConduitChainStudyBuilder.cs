/*
 * Turns the members of one conduit run into an ordered list of chain steps: straights, bends,
 * couplings and direct joints. Build orders the nodes with ConduitChainWalker.Order and uses Split
 * to pick each node's entry and exit ports. It then emits a Straight step for each conduit and a
 * Joint step for every other node, inserting an extra joint between back-to-back conduits. For
 * real bends, Joint measures the virtual corner with Corner and PlaneOf. AddCornerSpans runs last
 * because it reads tangents from the neighbouring steps already built.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

/// <summary>
/// Lowers one ordered run into the fittings a colleague would order: each bend
/// carries the portion of the line it removes from each straight, measured out
/// along the original adjacency. Ordering mirrors the production assembler, so
/// the chain learned here is the chain it will generate (survey 1.1.3).
/// </summary>
public static class ConduitChainStudyBuilder
{
    /// <summary>
    /// A turn below this many degrees is reported as a coupling, with no plane, tangents or radius.
    /// </summary>
    private const double CouplingDegrees = 2;
    /// <summary>
    /// These are shares of a direction's Z component. At or above 0.95 counts as vertical, at or
    /// below 0.05 as horizontal, and anything between as sloped; Straight and PlaneOf both use
    /// them.
    /// </summary>
    private const double VerticalFraction = 0.95;
    private const double HorizontalFraction = 0.05;

    /// <summary>
    /// Returns null when the walker cannot order the members or when any node lacks exactly two
    /// ports. Each step's Index is steps.Count taken just before it is added, so indexes match list
    /// positions.
    /// </summary>
    public static ChainStudy? Build(long runId, IReadOnlyList<NetworkNode> members, string signature)
    {
        var ordered = ConduitChainWalker.Order(members);
        if (ordered is null)
        {
            return null;
        }

        var steps = new List<ChainStep>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var node = ordered[i];
            // The neighbouring ids carry the walk direction, so entry faces the previous node and
            // exit faces the next one; at either end of the run only one of them is known.
            var (entry, exit) = Split(node,
                previous: i > 0 ? ordered[i - 1].Id : null,
                next: i + 1 < ordered.Count ? ordered[i + 1].Id : null);
            if (entry is null || exit is null)
            {
                return null;
            }

            if (node.Kind == NetworkNodeKind.Conduit)
            {
                steps.Add(Straight(steps.Count, node, entry, exit));

                // Back to back straights still need a coupling between them.
                if (i + 1 < ordered.Count && ordered[i + 1].Kind == NetworkNodeKind.Conduit)
                {
                    var nextStraight = ordered[i + 1];
                    var shared = exit;
                    // The joint spans from this straight's exit to the next straight's port that
                    // points back at this node, so the turn compares the two facing ends.
                    var arrival = nextStraight.Ports.First(port => port.NeighborId == node.Id);
                    steps.Add(Joint(steps.Count, node.Id, "(direct conduit joint)", ChainStepKind.DirectJoint, shared, arrival));
                }
            }
            else
            {
                steps.Add(Joint(steps.Count, node.Id, node.Label, ChainStepKind.Bend, entry, exit));
            }
        }

        return new ChainStudy
        {
            RunId = runId,
            Steps = AddCornerSpans(steps),
            Signature = signature
        };
    }

    /// <summary>Which port leads into the run and which leads out of it.</summary>
    private static (NetworkPort? Entry, NetworkPort? Exit) Split(NetworkNode node, long? previous, long? next)
    {
        // Only a two-port node can sit in a linear chain; any other count aborts the whole build
        // through Build's null check.
        if (node.Ports.Count != 2)
        {
            return (null, null);
        }

        var exit = next is null ? null : node.Ports.FirstOrDefault(port => port.NeighborId == next);
        var entry = previous is null ? null : node.Ports.FirstOrDefault(port => port.NeighborId == previous);

        // An unknown or unmatched side takes the remaining port. Exit is resolved first, so at the
        // first node (previous null) exit matches the next node and entry gets the other port.
        exit ??= node.Ports.First(port => port != entry);
        entry ??= node.Ports.First(port => port != exit);
        return (entry, exit);
    }

    private static ChainStep Straight(int index, NetworkNode node, NetworkPort entry, NetworkPort exit)
    {
        var direction = exit.Origin - entry.Origin;
        var length = direction.Length;
        var unit = direction.Normalize();
        // This is |Z| over length. For example, direction (3,0,4) gives 4/5 = 0.8, which is 'S'. A
        // zero-length straight scores 0 and counts as 'H'.
        var vertical = length < 1e-6 ? 0 : Math.Abs(direction.Z) / length;

        return new ChainStep
        {
            Index = index,
            NodeId = node.Id,
            Kind = ChainStepKind.Straight,
            Label = node.Label,
            EntryMm = entry.Origin,
            ExitMm = exit.Origin,
            LengthMm = Math.Round(length, 1),
            Direction = new MillimetreVector(Math.Round(unit.X, 4), Math.Round(unit.Y, 4), Math.Round(unit.Z, 4)),
            Orientation = vertical >= VerticalFraction ? 'V' : vertical <= HorizontalFraction ? 'H' : 'S'
        };
    }

    private static ChainStep Joint(int index, long nodeId, string label, ChainStepKind kind,
        NetworkPort entry, NetworkPort exit)
    {
        // Outward vectors of a straight-through joint point opposite ways, 180° apart, giving a
        // turn of 0; a right-angle elbow's outward vectors are 90° apart, giving 90.
        var turn = 180 - entry.Outward.AngleDegreesTo(exit.Outward);
        var chord = (exit.Origin - entry.Origin).Length;

        // An almost-straight joint is not a bend: it is two straights joined by
        // a straight coupling, so it carries no corner geometry at all.
        var isCoupling = turn < CouplingDegrees;

        var step = new ChainStep
        {
            Index = index,
            NodeId = nodeId,
            Kind = isCoupling ? ChainStepKind.Coupling : kind,
            Label = label,
            EntryMm = entry.Origin,
            ExitMm = exit.Origin,
            AngleDegrees = Math.Round(turn, 2),
            ChordMm = Math.Round(chord, 1)
        };
        if (isCoupling)
        {
            return step;
        }

        // Corner yields null for parallel axes, and the step then keeps only its angle and chord.
        var measured = Corner(entry, exit);
        if (measured is null)
        {
            return step;
        }

        var (tangent, pastCorner, corner, miss) = measured.Value;
        var withCorner = step with
        {
            Plane = PlaneOf(entry.Outward, exit.Outward),
            TangentInMm = Math.Round(tangent, 1),
            TangentOutMm = Math.Round(pastCorner, 1),
            CornerMm = corner,
            AxisMissMm = Math.Round(miss, 2)
        };
        // turn·π/360 is half the turn in radians, so R = T / tan(turn/2). A 90° turn with a 100 mm
        // tangent gives 100 / tan 45° = 100 mm. The radius is omitted at 179° and above.
        return withCorner with
        {
            ImpliedRadiusMm = turn < 179 ? Math.Round(tangent / Math.Tan(turn * Math.PI / 360), 1) : null
        };
    }

    /// <summary>
    /// The virtual corner: where the two port axes meet. A near-doubling-back
    /// joint cannot be formed by projecting onto the chord, because the
    /// perpendicular is nearly the whole chord.
    /// </summary>
    private static (double Entry, double Exit, MillimetrePoint Corner, double Miss)? Corner(NetworkPort entry, NetworkPort exit)
    {
        var a = entry.Origin;
        var b = exit.Origin;
        var n1 = entry.Outward.Normalize();
        var n2 = exit.Outward.Normalize();
        var w = a - b;

        // This is the dot product of the unit axes, cos θ, so det is sin² θ; near zero the axes
        // are parallel and have no single closest pair.
        var cross = n1.X * n2.X + n1.Y * n2.Y + n1.Z * n2.Z;
        var det = 1 - cross * cross;
        if (det < 1e-9)
        {
            return null;
        }

        var dw = n1.X * w.X + n1.Y * w.Y + n1.Z * w.Z;
        var ew = n2.X * w.X + n2.Y * w.Y + n2.Z * w.Z;
        // t and u place the closest points on the lines a + t·n1 and b + u·n2. In a typical elbow
        // the corner lies behind each port, against Outward, so negating them gives positive
        // tangents.
        var t = (cross * ew - dw) / det;
        var u = (ew - cross * dw) / det;

        var onA = new MillimetrePoint(a.X + t * n1.X, a.Y + t * n1.Y, a.Z + t * n1.Z);
        var onB = new MillimetrePoint(b.X + u * n2.X, b.Y + u * n2.Y, b.Z + u * n2.Z);
        // The corner is the midpoint of the two closest points, and Miss is their gap, which is
        // zero when the axes truly intersect.
        var midway = new MillimetrePoint(
            (onA.X + onB.X) / 2, (onA.Y + onB.Y) / 2, (onA.Z + onB.Z) / 2);

        return (
            Entry: -t,
            Exit: -u,
            Corner: new MillimetrePoint(Math.Round(midway.X, 1), Math.Round(midway.Y, 1), Math.Round(midway.Z, 1)),
            Miss: (onA - onB).Length);
    }

    private static TurnPlane PlaneOf(MillimetreVector first, MillimetreVector second)
    {
        // The cross product is normal to the turn plane. A normal mostly along Z therefore means a
        // horizontal plane, which is why the labels below look swapped.
        var cross = new MillimetreVector(
            first.Y * second.Z - first.Z * second.Y,
            first.Z * second.X - first.X * second.Z,
            first.X * second.Y - first.Y * second.X);

        var length = cross.Length;
        if (length < 1e-6)
        {
            return TurnPlane.None;
        }

        var vertical = Math.Abs(cross.Z / length);
        if (vertical >= VerticalFraction)
        {
            return TurnPlane.Horizontal;
        }

        return vertical <= HorizontalFraction ? TurnPlane.Vertical : TurnPlane.Oblique;
    }

    /// <summary>
    /// Attaches the corner span to each straight: its own length plus the
    /// tangent each neighbouring bend takes from it.
    /// </summary>
    private static IReadOnlyList<ChainStep> AddCornerSpans(List<ChainStep> steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind != ChainStepKind.Straight)
            {
                continue;
            }

            // A 500 mm straight between a bend with TangentOut 60 and a bend with TangentIn 40
            // spans 600 mm. Couplings carry no tangents and add nothing.
            var span = steps[i].LengthMm ?? 0;
            if (i > 0 && steps[i - 1].TangentOutMm is { } before)
            {
                span += before;
            }

            if (i + 1 < steps.Count && steps[i + 1].TangentInMm is { } after)
            {
                span += after;
            }

            // Steps are init-only records, so each straight is replaced in place by a with-copy.
            steps[i] = steps[i] with { CornerSpanMm = Math.Round(span, 1) };
        }

        return steps;
    }
}
