using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// The points where a pipe run's elevation changes — the speed tees — found after
/// merge-back, because only then is the whole route visible: a junction evaluated
/// member by member cannot tell a mid-run tee from the end of a run.
///
/// It detects rather than repairs. Nothing is split and no element is touched: the
/// answer is read-only, and a producer that wants to act on it can carry its own
/// transaction.
///
/// Three things are worth reporting.
///
/// The centrelines at a pairing whose two ends are at different heights. That is a
/// real level change between two pipes. A step between two flat pipes is a head
/// strut: it is recorded, but marked as suppressed rather than dropped.
///
/// A diameter step at the same centreline. Connector elevation is where the pipe
/// centreline is, so a flat step shows up only in the bottom and top of the pipe.
///
/// A change that is only visible through a climb. A flat pipe left by a sloped one
/// is followed through the sloped pipes to the nearest flat pipe beyond, and that
/// pair is reported once, with the number of pipes crossed on the way.
/// </summary>
public static class PipeRunElevationChangeDetector
{
   /// <summary>
   /// Centrelines within this many millimetres are one level.
   /// </summary>
   public const double SameLevelToleranceMm = 2.0;

   public static bool ElevationChanged(PipeElevation from, PipeElevation to)
   {
      // A diameter step at the same centreline still counts as a change through the bottom or top.
      // For example, centreline 100 on both sides with diameters 100 and 150 gives bottoms 50 and
      // 25, a 25mm move.
      return Moved(from.CentrelineMm, to.CentrelineMm)
         || Moved(from.BottomMm, to.BottomMm)
         || Moved(from.TopMm, to.TopMm);
   }

   private static bool Moved(double? from, double? to)
   {
      // A missing value on either side never counts as a move, so pipes without a diameter are
      // compared on the centreline alone. The comparison is strict: a difference of exactly 2.0mm
      // is still one level.
      return from.HasValue
         && to.HasValue
         && Math.Abs(from.Value - to.Value) > SameLevelToleranceMm;
   }

   /// <summary>
   /// Every elevation change the run's pipes make with one another. One entry per
   /// pair of pipes; a pair whose levels agree within the tolerance is kept but
   /// marked as below the noise floor.
   /// </summary>
   public static IReadOnlyList<PipeRunElevationChange> Detect(PipeRunInput input, PipeRunResult result)
   {
      ArgumentNullException.ThrowIfNull(input);
      ArgumentNullException.ThrowIfNull(result);

      // If an element id appears twice among the nodes, the later node replaces the earlier one.
      Dictionary<ElementKey, PipeRunInputNode> nodes = new Dictionary<ElementKey, PipeRunInputNode>();
      foreach (PipeRunInputNode node in input.Nodes)
         nodes[node.ElementId] = node;

      Dictionary<ElementKey, PipeRunNodePairing> pairings = new Dictionary<ElementKey, PipeRunNodePairing>();
      foreach (PipeRunNodePairing pairing in result.Pairings)
         pairings[pairing.ElementId] = pairing;

      List<PipeRunElevationChange> changes = new List<PipeRunElevationChange>();
      IReadOnlyDictionary<(ElementKey, int), (ElementKey, int)> softJoins = PipeRunJoints.SoftJoinLookup(result.SoftJoins);
      foreach (PipeRun run in result.Runs)
      {
         Dictionary<ElementKey, PipeRunInputNode> members = PipeRunJoints.MembersOf(run, nodes);
         IReadOnlyList<PipeRunJoint> joints = JointsOf(run, members, pairings, softJoins);
         HashSet<ElementKey> flat = FlatPipeIds(run, members);

         // Two joints can connect the same pair of pipes — one at each overlap end —
         // and the level between them is reported once.
         HashSet<(ElementKey, ElementKey)> reported = new HashSet<(ElementKey, ElementKey)>();
         foreach (PipeRunJoint joint in joints)
         {
            // A step between two flat pipes is a head strut: reporting it as a plain
            // change would be a speed tee that is not one.
            bool headStrut = flat.Contains(joint.From.ElementId) && flat.Contains(joint.To.ElementId);
            PipeRunElevationSuppression suppression
               = headStrut ? PipeRunElevationSuppression.HeadStrut : PipeRunElevationSuppression.None;
            // Direct joints cross no intermediate pipes.
            Add(changes, reported, run, joint.From, joint.To, joint.At, pipesCrossed: 0, suppression);
         }

         // And the climbs, summarised: one entry per flat pipe left and flat pipe
         // reached, with the number of pipes crossed in between.
         foreach ((PipeRunInputNode from, PipeRunInputNode to, RawPoint at, int leaves) in ClimbCrossings(joints, flat))
            Add(changes, reported, run, from, to, at, leaves, PipeRunElevationSuppression.None);
      }

      return changes;
   }

   /// <summary>
   /// A readable account of the same analysis: each run's pipes, joints and climbs,
   /// one line each.
   /// </summary>
   public static IReadOnlyList<string> Explain(PipeRunInput input, PipeRunResult result)
   {
      ArgumentNullException.ThrowIfNull(input);
      ArgumentNullException.ThrowIfNull(result);

      Dictionary<ElementKey, PipeRunInputNode> nodes = new Dictionary<ElementKey, PipeRunInputNode>();
      foreach (PipeRunInputNode node in input.Nodes)
         nodes[node.ElementId] = node;

      Dictionary<ElementKey, PipeRunNodePairing> pairings = new Dictionary<ElementKey, PipeRunNodePairing>();
      foreach (PipeRunNodePairing pairing in result.Pairings)
         pairings[pairing.ElementId] = pairing;

      List<string> lines = new List<string>();
      IReadOnlyDictionary<(ElementKey, int), (ElementKey, int)> softJoins = PipeRunJoints.SoftJoinLookup(result.SoftJoins);
      foreach (PipeRun run in result.Runs)
      {
         Dictionary<ElementKey, PipeRunInputNode> members = PipeRunJoints.MembersOf(run, nodes);
         IReadOnlyList<PipeRunJoint> joints = JointsOf(run, members, pairings, softJoins);
         HashSet<ElementKey> flat = FlatPipeIds(run, members);
         lines.Add($"{run.RunId}: {run.Members.Count} member(s)");

         // Every pipe's rise and slope as it stands in this model.
         lines.Add("  pipes:");
         foreach (PipeRunMember member in run.Members)
         {
            if (member.Kind != PipeRunNodeKind.Pipe
               || !members.TryGetValue(member.ElementId, out PipeRunInputNode? pipe))
               continue;
            (double Rise, double Slope)? riseAndSlope = RiseAndSlopeOf(pipe);
            string shape = riseAndSlope == null
               ? "no readable ends"
               : $"rise {riseAndSlope.Value.Rise:0.##}mm, slope {riseAndSlope.Value.Slope:0.###}deg";
            string ends = string.Join(" ",
               pipe.Connectors.Select(connector => $"c#{connector.Id}(z {connector.Origin.Z:0.##}, dia {connector.Diameter ?? 0:0.#})"));
            lines.Add($"    E{pipe.ElementId} {(flat.Contains(pipe.ElementId) ? "FLAT" : "sloped")} {shape} | {ends}");
         }

         lines.Add("  joints:");
         foreach (PipeRunJoint joint in joints)
         {
            PipeElevation a = ElevationAt(joint.From, joint.At);
            PipeElevation b = ElevationAt(joint.To, joint.At);
            double diff = b.CentrelineMm - a.CentrelineMm;
            lines.Add($"    E{joint.From.ElementId} -> E{joint.To.ElementId}: "
               + $"c {a.CentrelineMm:0.##} -> {b.CentrelineMm:0.##} (delta {diff:0.##}mm), "
               + $"{(flat.Contains(joint.From.ElementId) ? "flat" : "sloped")}/"
               + $"{(flat.Contains(joint.To.ElementId) ? "flat" : "sloped")}");
         }

         // And the climbs: a sloped pipe leaving a flat one. Each entry is the flat
         // pipe the climb leaves and the flat pipe it reaches.
         IReadOnlyList<(PipeRunInputNode from, PipeRunInputNode to, RawPoint at, int leaves)> climbs
            = ClimbCrossings(joints, flat);
         lines.Add($"  climbs: {climbs.Count}");
         foreach ((PipeRunInputNode from, PipeRunInputNode to, RawPoint at, int leaves) in climbs)
         {
            lines.Add($"    E{from.ElementId} at c {ElevationAt(from, at).CentrelineMm:0.##} "
               + $"-> {leaves} pipe(s) -> "
               + $"E{to.ElementId} at c {ElevationAt(to, at).CentrelineMm:0.##}");
         }
      }

      return lines;
   }

   private static void Add(
      List<PipeRunElevationChange> changes,
      HashSet<(ElementKey, ElementKey)> reported,
      PipeRun run,
      PipeRunInputNode from,
      PipeRunInputNode to,
      RawPoint at,
      int pipesCrossed,
      PipeRunElevationSuppression suppression)
   {
      (ElementKey, ElementKey) pair = from.ElementId.CompareTo(to.ElementId) < 0
         ? (from.ElementId, to.ElementId)
         : (to.ElementId, from.ElementId);
      if (!reported.Add(pair))
         return;

      PipeElevation fromElevation = ElevationAt(from, at);
      PipeElevation toElevation = ElevationAt(to, at);
      // This overrides HeadStrut too: a joint whose levels agree is marked below the noise floor,
      // whatever else it was.
      if (!ElevationChanged(fromElevation, toElevation))
         suppression = PipeRunElevationSuppression.BelowTheNoiseFloor;
      changes.Add(new PipeRunElevationChange
      {
         RunId = run.RunId,
         FromElementId = from.ElementId,
         ToElementId = to.ElementId,
         From = fromElevation,
         To = toElevation,
         At = at,
         PipesCrossed = pipesCrossed,
         Suppression = suppression,
      });
   }

   private static IReadOnlyList<PipeRunJoint> JointsOf(
      PipeRun run,
      IReadOnlyDictionary<ElementKey, PipeRunInputNode> members,
      IReadOnlyDictionary<ElementKey, PipeRunNodePairing> pairings,
      IReadOnlyDictionary<(ElementKey, int), (ElementKey, int)> softJoins)
   {
      List<PipeRunJoint> joints = new List<PipeRunJoint>();
      foreach (PipeRunMember member in run.Members)
      {
         if (member.Kind == PipeRunNodeKind.Pipe
            && members.TryGetValue(member.ElementId, out PipeRunInputNode? node))
         {
            joints.AddRange(PipeRunJoints.From(node, members, pairings, softJoins));
         }
      }

      return joints;
   }

   /// <summary>
   /// Every place a sloped pipe leaves a flat pipe, paired with the nearest flat pipe
   /// reached beyond it through the joints — which names the level the climb arrives
   /// at. The search stops there, so each climb names one level.
   /// </summary>
   private static IReadOnlyList<(PipeRunInputNode From, PipeRunInputNode To, RawPoint At, int Leaves)> ClimbCrossings(
      IReadOnlyList<PipeRunJoint> joints,
      HashSet<ElementKey> flat)
   {
      Dictionary<ElementKey, List<PipeRunInputNode>> neighbours = new Dictionary<ElementKey, List<PipeRunInputNode>>();
      foreach (PipeRunJoint joint in joints)
      {
         // Neighbours follow joints only from From to To. A climb is therefore followed only in
         // the directions the joints record.
         if (!neighbours.TryGetValue(joint.From.ElementId, out List<PipeRunInputNode>? list))
         {
            list = new List<PipeRunInputNode>();
            neighbours[joint.From.ElementId] = list;
         }

         list.Add(joint.To);
      }

      List<(PipeRunInputNode, PipeRunInputNode, RawPoint, int)> climbs
         = new List<(PipeRunInputNode, PipeRunInputNode, RawPoint, int)>();
      foreach (PipeRunJoint joint in joints)
      {
         // A climb starts only where a flat pipe meets a sloped one. Sloped-to-sloped and
         // flat-to-flat joints are covered by the plain joint entries.
         if (!flat.Contains(joint.From.ElementId) || flat.Contains(joint.To.ElementId))
            continue;

         (PipeRunInputNode To, int Leaves)? beyond = NearestLevelBeyond(joint.From, joint.To, neighbours, flat);
         if (beyond is not null)
            climbs.Add((joint.From, beyond.Value.To, joint.At, beyond.Value.Leaves));
      }

      return climbs;
   }

   private static (PipeRunInputNode To, int Leaves)? NearestLevelBeyond(
      PipeRunInputNode left,
      PipeRunInputNode firstClimbed,
      IReadOnlyDictionary<ElementKey, List<PipeRunInputNode>> neighbours,
      HashSet<ElementKey> flat)
   {
      // Seeding with the flat pipe left keeps the search from coming back to its own starting
      // level through a loop.
      HashSet<ElementKey> seen = new HashSet<ElementKey> { left.ElementId, firstClimbed.ElementId };
      Queue<(PipeRunInputNode Node, int Depth)> pending = new Queue<(PipeRunInputNode Node, int Depth)>();
      // Depth counts sloped pipes crossed. A flat pipe that joins the first climbed pipe directly
      // is reached with depth 1.
      pending.Enqueue((firstClimbed, 1));

      // The search is breadth-first, so the first flat pipe found is the one the fewest pipes
      // away. It returns null when no flat pipe can be reached onward.
      while (pending.Count > 0)
      {
         (PipeRunInputNode node, int depth) = pending.Dequeue();
         if (!neighbours.TryGetValue(node.ElementId, out List<PipeRunInputNode>? onward))
            continue;

         foreach (PipeRunInputNode next in onward)
         {
            if (!seen.Add(next.ElementId))
               continue;

            if (flat.Contains(next.ElementId))
               return (next, depth);
            pending.Enqueue((next, depth + 1));
         }
      }

      return null;
   }

   private static HashSet<ElementKey> FlatPipeIds(PipeRun run, IReadOnlyDictionary<ElementKey, PipeRunInputNode> members)
   {
      HashSet<ElementKey> flat = new HashSet<ElementKey>();
      foreach (PipeRunMember member in run.Members)
      {
         // Only pipe segments can be flat. A fitting is never in the set, so a joint touching one
         // is never a head strut.
         if (member.Kind == PipeRunNodeKind.Pipe
            && members.TryGetValue(member.ElementId, out PipeRunInputNode? node)
            && !node.IsSloped)
         {
            flat.Add(node.ElementId);
         }
      }

      return flat;
   }

   private static (double Rise, double Slope)? RiseAndSlopeOf(PipeRunInputNode pipe)
   {
      (RawPoint, RawPoint)? bounds = PipeRunJoints.Extent(pipe);
      if (bounds == null)
         return null;

      (RawPoint a, RawPoint b) = bounds.Value;
      double rise = Math.Abs(b.Z - a.Z);
      double length = Math.Sqrt(PipeRunJoints.DistanceSquared(a, b));
      // The clamp keeps rounding from pushing the ratio past 1, which would make Asin return NaN.
      // A zero-length pipe has no slope. For example, a rise of 50 over 100 gives asin(0.5) = 30
      // degrees.
      return length <= 0 ? null : (rise, Math.Asin(Math.Min(1.0, rise / length)) * 180.0 / Math.PI);
   }

   public static PipeElevation ElevationAt(PipeRunInputNode pipe, RawPoint point)
   {
      // A pipe with no connectors reads as centreline 0 with no bottom or top.
      double z = 0;
      double? radius = null;
      double best = double.MaxValue;
      foreach (RawConnector connector in pipe.Connectors)
      {
         double distance = PipeRunJoints.DistanceSquared(point, connector.Origin);
         // Strict less-than keeps the first connector when two are equally near.
         if (distance < best)
         {
            best = distance;
            z = connector.Origin.Z;
            // A zero or missing diameter gives no radius, leaving bottom and top unset.
            radius = connector.Diameter is > 0 ? connector.Diameter.Value / 2.0 : null;
         }
      }

      return new PipeElevation
      {
         CentrelineMm = z,
         BottomMm = radius == null ? null : z - radius.Value,
         TopMm = radius == null ? null : z + radius.Value,
      };
   }
}
