using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// Builds the <see cref="PipeRunInput"/> of one view from the raw extraction of that view: every pipe segment, fitting, accessory and piece of equipment,
/// each with its connectors.
///
/// When the same element is listed by more than one of the input's lists, the first one offered is kept and the rest are ignored.
///
/// An accessory that reports no connection and has no connector of another node of its own link instance close to any of its connectors is left out.
/// </summary>
public static class PipeRunInputBuilder
{
    /// <param name="rawData">The raw extraction of the view.</param>
    /// <param name="pipeAngles">
    ///   The angle thresholds each pipe segment is classified against as a riser, a sloped segment or a steep offset.
    /// </param>
    /// <param name="showsElevation">
    ///   Whether a pipe segment's elevation would be reported; every segment reports one when this is null.
    /// </param>
    /// <param name="tooShortFor">
    ///   The kinds of content a pipe segment is too short for; none when this is null or returns null.
    /// </param>
    public static PipeRunInput Build(RawPipelineData rawData, PipeAngleLimits pipeAngles,
        Func<RawPipeSegment, bool>? showsElevation = null,
        Func<RawPipeSegment, IReadOnlySet<ContentType>>? tooShortFor = null)
    {
        ArgumentNullException.ThrowIfNull(rawData);

        // The capacity is an upper bound; duplicates and detached accessories leave it partly
        // unused.
        var nodes = new List<PipeRunInputNode>(rawData.PipeSegments.Count + rawData.PipeFittings.Count + rawData.PipeTopologyBridgeFittings.Count +
                                               rawData.PipeAccessories.Count + rawData.PipeTopologyBridgeAccessories.Count +
                                               rawData.MechanicalEquipment.Count + rawData.PipeTopologyBridgeEquipment.Count);
        var seen = new HashSet<ElementKey>();

        // Segments are offered first, then fittings, accessories and equipment, so an element
        // listed as both a segment and a fitting stays a pipe.
        static void Offer(List<PipeRunInputNode> nodes, HashSet<ElementKey> seen, PipeRunInputNode node)
        {
            if (seen.Add(node.ElementId)) nodes.Add(node);
        }

        foreach (var segment in rawData.PipeSegments)
        {
            var node = new PipeRunInputNode
            {
                ElementId = segment.ElementId,
                Kind = PipeRunNodeKind.Pipe,
                Connectors = segment.Connectors,
                NominalDiameterMm = segment.Diameter,
                IsThroughViewContinuation = pipeAngles.IsRiser(segment.StartPoint, segment.EndPoint, rawData.ViewContext),
                IsSloped = pipeAngles.IsSloped(segment.StartPoint, segment.EndPoint),
                IsSteepOffset = pipeAngles.IsSteepOffset(segment.StartPoint, segment.EndPoint, rawData.ViewContext),
                ShowsElevation = showsElevation?.Invoke(segment) ?? true,
                TooShortFor = tooShortFor?.Invoke(segment) ?? ReadOnlySetHelper.Create(new HashSet<ContentType>()),
                Label = BuildLabel(segment.FamilyName, segment.TypeName)
            };
            Offer(nodes, seen, node);
        }
        foreach (var fitting in rawData.PipeFittings.Concat(rawData.PipeTopologyBridgeFittings))
            Offer(nodes, seen, new PipeRunInputNode
            {
                ElementId = fitting.ElementId,
                Kind = PipeRunNodeKind.Fitting,
                Connectors = fitting.Connectors,
                Label = BuildLabel(fitting.FamilyName, fitting.TypeName)
            });
        foreach (var accessory in rawData.PipeAccessories.Concat(rawData.PipeTopologyBridgeAccessories))
            Offer(nodes, seen, new PipeRunInputNode
            {
                ElementId = accessory.ElementId,
                Kind = PipeRunNodeKind.Accessory,
                Connectors = accessory.Connectors,
                Label = BuildLabel(accessory.FamilyName, accessory.TypeName)
            });
        foreach (var equipment in rawData.MechanicalEquipment.Concat(rawData.PipeTopologyBridgeEquipment))
            Offer(nodes, seen, new PipeRunInputNode
            {
                ElementId = equipment.ElementId,
                Kind = PipeRunNodeKind.Equipment,
                Connectors = equipment.Connectors,
                Label = BuildLabel(equipment.FamilyName, equipment.TypeName)
            });

        return new PipeRunInput { Nodes = Attached(nodes) };
    }

    /// <summary>
    /// The nodes without each accessory that reports no connection on any of its connectors and has no connector of another node of the same link
    /// instance within five millimetres of any of its own. The nodes are returned as they are when no accessory is left out.
    /// </summary>
    private static List<PipeRunInputNode> Attached(List<PipeRunInputNode> nodes)
    {
        // Only accessories none of whose connectors reports a connection are candidates for leaving out.
        var accessories = nodes.Where(node => node.Kind == PipeRunNodeKind.Accessory &&
                                              !node.Connectors.Any(connector => connector.IsConnected || connector.ConnectedToElementIds.Count > 0))
                               .ToList();
        // The same list instance comes back when nothing is left out.
        if (accessories.Count == 0) return nodes;

        // Group every connector of every node by the five-millimetre cell its origin lies in, so each candidate is compared only with the connectors in
        // its own and the neighbouring cells.
        var cells = new Dictionary<ValueTuple<long, long, long>, List<ValueTuple<ElementKey, RawPoint>>>();
        foreach (var node in nodes)
            foreach (var connector in node.Connectors)
            {
                var cell = CellOf(connector.Origin);
                if (!cells.TryGetValue(cell, out var inCell))
                {
                    inCell = [];
                    cells[cell] = inCell;
                }
                inCell.Add((node.ElementId, connector.Origin));
            }

        // This is compared with a squared distance, so 25 square millimetres means a gap of at
        // most 5 mm between connector origins.
        const double detachedGapMm = 25.0;
        var detached = new HashSet<ElementKey>();
        foreach (var accessory in accessories)
        {
            var attached = false;
            foreach (var connector in accessory.Connectors)
            {
                var (cx, cy, cz) = CellOf(connector.Origin);
                // A 5 mm cell and its 26 neighbours cover every point within 5 mm, since each
                // coordinate then differs by at most one cell. A larger gap would need a wider
                // search.
                for (long dx = -1; dx <= 1 && !attached; dx++)
                    for (long dy = -1; dy <= 1 && !attached; dy++)
                        for (long dz = -1; dz <= 1 && !attached; dz++)
                        {
                            if (!cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var near)) continue;
                            foreach (var (elementId, position) in near)
                            {
                                // An accessory's own connectors share its cells, so they are
                                // skipped here or every accessory would count as touching itself.
                                if (elementId == accessory.ElementId) continue;
                                // Only a connector of a node in the same link instance counts as touching.
                                if (elementId.LinkInstanceId == accessory.ElementId.LinkInstanceId &&
                                    PipeRunJoints.DistanceSquared(connector.Origin, position) <= detachedGapMm)
                                {
                                    attached = true;
                                    break;
                                }
                            }
                        }
                if (attached) break;
            }
            if (!attached) detached.Add(accessory.ElementId);
        }
        // Only a list without the detached accessories is new; the order of the remaining nodes is
        // kept.
        if (detached.Count == 0) return nodes;
        return nodes.Where(node => !detached.Contains(node.ElementId)).ToList();
    }

    /// <summary>The five-millimetre cell a point lies in.</summary>
    private static (long X, long Y, long Z) CellOf(RawPoint point) =>
        ((long)Math.Floor(point.X / 5.0), (long)Math.Floor(point.Y / 5.0), (long)Math.Floor(point.Z / 5.0));

    /// <summary>"Family / Type", the family alone when its type carries no name of its own.</summary>
    private static string BuildLabel(string familyName, string typeName)
        => string.IsNullOrWhiteSpace(typeName) ? familyName : $"{familyName} / {typeName}";
}
