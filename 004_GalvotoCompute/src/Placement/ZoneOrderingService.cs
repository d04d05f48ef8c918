/*
 * Decides the order in which a placement candidate's eligible zones are tried. A base order is
 * picked from the convention's ZoneOrdering mode, then a fixed sequence of passes refines it:
 * grid-direction promotion, flex-path anchoring (FlexPath mode only), sweep elbow outer zones,
 * mitered elbow legs, tap run-side zones, and finally host corners moved to the end. The flex,
 * sweep, mitered and tap passes each permute one zone type only within the slots that type already
 * holds, so other zones keep their positions. No step adds or drops zones.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Placement.Conventions;

namespace Galvoto.Compute.Placement;

internal static class ZoneOrderingService
{
    /// <summary>
    /// Pass order matters: a zone promoted to the front for its grid direction can still be moved
    /// by a later same-type slot pass, or sent to the back if it is a host corner, because host
    /// corners are moved last.
    /// </summary>
    internal static List<PlacementOrchestrator.EligibleZone> OrderZones(
        PlacementCandidate candidate,
        List<PlacementOrchestrator.EligibleZone> eligibleZones,
        ZoneOrderingContext context)
    {
        var preference = candidate.Convention.ZoneOrdering;
        // ConventionOrder keeps OriginalIndex order. InsideFirstThenDensity puts zones allowing
        // own-body overlap first, then most free space, with ties broken by OriginalIndex.
        // FlexPath, DefaultDensity and unknown modes use density order, which PenetrationRunAxis
        // then refines.
        var ordered = preference.Mode switch
        {
            ZoneOrderingMode.ConventionOrder => OrderByConvention(eligibleZones),
            ZoneOrderingMode.InsideFirstThenDensity => [.. eligibleZones
                .OrderBy(zone => zone.Zone.AllowOwnBodyOverlap ? 0 : 1)
                .ThenByDescending(zone => zone.Occupancy.FreeRatio)
                .ThenBy(zone => zone.OriginalIndex)],
            ZoneOrderingMode.FlexPath => OrderByDensity(eligibleZones),
            ZoneOrderingMode.PenetrationRunAxis => OrderByPenetrationRunAxis(candidate, eligibleZones),
            ZoneOrderingMode.DefaultDensity => OrderByDensity(eligibleZones),
            _ => OrderByDensity(eligibleZones),
        };
        // Runs after every mode, so the assigned direction can override the base order for one
        // zone.
        ApplyGridDirectionPriority(ordered, context.AssignedGridDirection);
        if (preference.Mode == ZoneOrderingMode.FlexPath)
        {
            ApplyFlexPathSegmentOrdering(ordered, candidate, preference.FlexPathAnchor);
        }

        ApplySweepElbowOuterOrdering(candidate, ordered);
        ApplyMiteredElbowLegOrdering(ordered);
        ApplyTapRunSideOrdering(ordered);
        return MoveHostCornersLast(ordered);
    }

    private static List<PlacementOrchestrator.EligibleZone> OrderByDensity(List<PlacementOrchestrator.EligibleZone> eligibleZones)
    {
        if (eligibleZones.Count <= 1)
        {
            // Returns a new list even here, so the in-place passes that follow never modify the
            // caller's list.
            return [.. eligibleZones];
        }

        return [.. eligibleZones
            .OrderByDescending(zone => zone.Occupancy.FreeRatio)
            .ThenBy(zone => zone.OriginalIndex)];
    }

    /// <summary>
    /// After density ordering, prefer zones whose secondary axis runs along
    /// the resolved penetration run axis. If the run axis cannot be resolved,
    /// the density order stands. The returned list never drops zones.
    /// </summary>
    private static List<PlacementOrchestrator.EligibleZone> OrderByPenetrationRunAxis(
        PlacementCandidate candidate,
        List<PlacementOrchestrator.EligibleZone> eligibleZones)
    {
        var densityOrdered = OrderByDensity(eligibleZones);
        if (densityOrdered.Count <= 1)
        {
            return densityOrdered;
        }

        if (PenetrationRunAxisResolver.Resolve(candidate.Geometry) is not { } runAxis)
        {
            return densityOrdered;
        }

        // LINQ ordering is stable, so aligned zones move ahead and each group keeps its density
        // order.
        return [.. densityOrdered.OrderByDescending(zone => FacesAlongRun(zone, runAxis))];
    }

    private static bool FacesAlongRun(PlacementOrchestrator.EligibleZone zone, Vector2D runAxis)
    {
        // The absolute value makes opposite directions count as aligned; for unit vectors the
        // threshold equals cos 45°, so an axis within 45° of the run passes.
        const double runAlignmentThreshold = 0.70710678;
        return System.Math.Abs(zone.Zone.SecondaryAxisDirection.DotProduct(runAxis)) >= runAlignmentThreshold;
    }

    private static List<PlacementOrchestrator.EligibleZone> OrderByConvention(List<PlacementOrchestrator.EligibleZone> eligibleZones)
    {
        var ordered = eligibleZones.ToList();
        // Occupancy plays no part here; only the convention's original index decides.
        ordered.Sort((a, b) => a.OriginalIndex.CompareTo(b.OriginalIndex));
        return ordered;
    }

    private static void ApplyGridDirectionPriority(
        List<PlacementOrchestrator.EligibleZone> orderedZones,
        CardinalDirection? assignedDirection)
    {
        // No assigned direction, or a single zone, leaves the order as it is.
        if (!assignedDirection.HasValue || orderedZones.Count <= 1)
        {
            return;
        }

        var preferredIndex = orderedZones.FindIndex(candidateZone => candidateZone.Zone.Direction == assignedDirection);
        // -1 means no zone faces that direction and 0 means it already leads; either way nothing
        // moves. Only the first match moves.
        if (preferredIndex <= 0)
        {
            return;
        }

        var preferred = orderedZones[preferredIndex];
        // Remove then insert shifts every zone ahead of it down one place, keeping their relative
        // order.
        orderedZones.RemoveAt(preferredIndex);
        orderedZones.Insert(0, preferred);
    }

    private static void ApplyFlexPathSegmentOrdering(
        List<PlacementOrchestrator.EligibleZone> orderedZones,
        PlacementCandidate candidate,
        FlexPathAnchorPreference anchorPreference)
    {
        // The DefaultDensity anchor keeps the order produced so far.
        if (anchorPreference == FlexPathAnchorPreference.DefaultDensity)
        {
            return;
        }

        // Collect indices of all FlexDuctSegmentZone entries.
        var flexIndices = new List<int>();
        var flexEntries = new List<PlacementOrchestrator.EligibleZone>();
        var flexDensityRanks = new List<int>();

        for (var i = 0; i < orderedZones.Count; i++)
        {
            if (orderedZones[i].Zone is FlexDuctSegmentZone)
            {
                flexIndices.Add(i);
                flexEntries.Add(orderedZones[i]);
                // The slot index doubles as the density rank, because slot order is the order this
                // pass received.
                flexDensityRanks.Add(i);
            }
        }

        if (flexIndices.Count == 0)
        {
            return;
        }

        var startConnectedTo = candidate.Geometry.StartConnectedTo;
        var endConnectedTo = candidate.Geometry.EndConnectedTo;

        // Sort positions in the flex segment window by the selected flex-path
        // placement anchor.
        List<int> bucketOrder;

        if (anchorPreference == FlexPathAnchorPreference.PathCenter)
        {
            // Ranks flex segments by distance from the path midpoint; e.g. positions 0.5, 0.3 and
            // 0.9 give distances 0, 0.2 and 0.4, and equal distances fall back to the earlier
            // slot.
            var pathCenterOffset = flexEntries
                .Select((entry, idx) =>
                {
                    var seg = (FlexDuctSegmentZone)entry.Zone;
                    return new
                    {
                        Index = idx,
                        DistanceFromCenter = System.Math.Abs(seg.NormalizedPathPosition - 0.5),
                        DensityRank = flexDensityRanks[idx],
                    };
                });

            bucketOrder = [.. pathCenterOffset
                .OrderBy(entry => entry.DistanceFromCenter)
                .ThenBy(entry => entry.DensityRank)
                .Select(entry => entry.Index)];

            // Sorted entries are written back into the slots flex zones already held, so non-flex
            // zones stay where they were.
            for (var i = 0; i < bucketOrder.Count; i++)
            {
                var sourceIndex = bucketOrder[i];
                var destSlot = flexIndices[i];
                orderedZones[destSlot] = flexEntries[sourceIndex];
            }

            return;
        }

        // Maps the anchor to the element group its end must connect to; any other anchor yields
        // null and leaves the order unchanged.
        var selectedEndpoint = anchorPreference switch
        {
            FlexPathAnchorPreference.NearAirTerminalEnd => ElementGroup.AirTerminal,
            FlexPathAnchorPreference.NearDuctNetworkEnd => ElementGroup.Duct,
            _ => (ElementGroup?)null,
        };

        if (!selectedEndpoint.HasValue)
        {
            return;
        }

        var startIsPreferred = startConnectedTo == selectedEndpoint.Value;
        var endIsPreferred = endConnectedTo == selectedEndpoint.Value;
        // Only the air-terminal anchor lets end positions share bucket 0 when neither end connects
        // to the preferred group; the duct anchor then puts them in bucket 2 with interior
        // positions.
        var fallbackToNearestEnd = anchorPreference == FlexPathAnchorPreference.NearAirTerminalEnd;

        // Example: start connected to an air terminal with the NearAirTerminalEnd anchor, at
        // positions 0, 0.5 and 1, gives buckets 0, 2 and 1, so the order becomes 0, 1, 0.5. Ties
        // within a bucket keep the earlier slot first.
        bucketOrder = [.. flexEntries
            .Select((entry, idx) =>
            {
                var seg = (FlexDuctSegmentZone)entry.Zone;
                var bucket = ClassifyFlexPathEndpointBucket(seg, startIsPreferred, endIsPreferred, fallbackToNearestEnd);
                return new { Index = idx, Bucket = bucket, DensityRank = flexDensityRanks[idx] };
            })
            .OrderBy(entry => entry.Bucket)
            .ThenBy(entry => entry.DensityRank)
            .Select(entry => entry.Index)];

        // Apply the sorted order back into the result.
        for (var i = 0; i < bucketOrder.Count; i++)
        {
            var sourceIndex = bucketOrder[i];
            var destSlot = flexIndices[i];
            orderedZones[destSlot] = flexEntries[sourceIndex];
        }
    }

    private static int ClassifyFlexPathEndpointBucket(
        FlexDuctSegmentZone zone,
        bool startIsPreferred,
        bool endIsPreferred,
        bool fallbackToNearestEnd)
    {
        // Positions within 1e-6 of either end count as that end; anything between is interior.
        var isStartPosition = zone.NormalizedPathPosition <= 1e-6;
        var isEndPosition = zone.NormalizedPathPosition >= 0.999999;

        // Interior positions are bucket 2 regardless.
        if (!isStartPosition && !isEndPosition)
        {
            return 2;
        }

        // Preferred-connected end: bucket 0.
        if (startIsPreferred && endIsPreferred)
        {
            // Both ends connect to the preferred group, so either end position qualifies.
            return 0;
        }
        if (startIsPreferred)
        {
            // Only the start is preferred: the start position ranks first and the far end second.
            return isStartPosition ? 0 : 1;
        }
        if (endIsPreferred)
        {
            return isEndPosition ? 0 : 1;
        }

        if (!fallbackToNearestEnd)
        {
            return 2;
        }

        // Neither end is preferred-connected: treat both as bucket 0 (equal priority).
        return 0;
    }

    private static void ApplyTapRunSideOrdering(List<PlacementOrchestrator.EligibleZone> orderedZones)
    {
        var tapRunSideSlots = new List<int>();
        var tapRunSideEntries = new List<PlacementOrchestrator.EligibleZone>();
        for (var i = 0; i < orderedZones.Count; i++)
        {
            if (orderedZones[i].Zone is not ITapRunSideZone)
            {
                continue;
            }

            tapRunSideSlots.Add(i);
            tapRunSideEntries.Add(orderedZones[i]);
        }

        // Zero or one tap run-side zone leaves nothing to permute.
        if (tapRunSideSlots.Count <= 1)
        {
            return;
        }

        // Zones with a known edge alignment come first, then higher alignment, then longer edge.
        // Missing values count as 0, and final ties keep slot order.
        var bucketOrder = Enumerable.Range(0, tapRunSideEntries.Count)
            .OrderByDescending(i => ((ITapRunSideZone)tapRunSideEntries[i].Zone).RunSideEdgeAlignment.HasValue)
            .ThenByDescending(i => ((ITapRunSideZone)tapRunSideEntries[i].Zone).RunSideEdgeAlignment ?? 0)
            .ThenByDescending(i => ((ITapRunSideZone)tapRunSideEntries[i].Zone).RunSideEdgeLength ?? 0)
            .ThenBy(i => tapRunSideSlots[i])
            .ToList();

        for (var i = 0; i < bucketOrder.Count; i++)
        {
            // The i-th best entry fills the i-th slot that tap run-side zones held, so other zone
            // types keep their positions.
            orderedZones[tapRunSideSlots[i]] = tapRunSideEntries[bucketOrder[i]];
        }
    }

    /// <summary>
    /// Sweep elbow outer zones are reordered within their own slots so the
    /// apex and fan zones are tried first.
    /// </summary>
    private static void ApplySweepElbowOuterOrdering(
        PlacementCandidate candidate,
        List<PlacementOrchestrator.EligibleZone> orderedZones)
    {
        var outerSlots = new List<int>();
        var outerEntries = new List<PlacementOrchestrator.EligibleZone>();
        for (var i = 0; i < orderedZones.Count; i++)
        {
            if (orderedZones[i].Zone is not SweepElbowOuterZone)
            {
                continue;
            }

            outerSlots.Add(i);
            outerEntries.Add(orderedZones[i]);
        }

        // Zero or one outer zone leaves nothing to permute; past the existing criteria, ZoneIndex
        // settles any remaining ties.
        if (outerSlots.Count <= 1)
        {
            return;
        }

        // Among the outer zones, prefer the apex, then a fan zone, then
        // whichever points have the most free space.
        var bucketOrder = outerEntries.Select((entry, i) => new { Entry = entry, Index = i })
            .OrderByDescending(x => ((SweepElbowOuterZone)x.Entry.Zone).IsApex)
            .ThenByDescending(x => ((SweepElbowOuterZone)x.Entry.Zone).IsFan)
            .ThenByDescending(x => x.Entry.Occupancy.FreeRatio)
            .ThenBy(x => ((SweepElbowOuterZone)x.Entry.Zone).ZoneIndex)
            .ToList();

        for (var i = 0; i < outerSlots.Count; i++)
        {
            orderedZones[outerSlots[i]] = bucketOrder[i].Entry;
        }
    }

    private static List<PlacementOrchestrator.EligibleZone> MoveHostCornersLast(
        List<PlacementOrchestrator.EligibleZone> orderedZones)
    {
        // The split is stable, so non-corner zones keep their relative order ahead of the corners,
        // and the corners keep theirs behind.
        return [.. orderedZones.Where(entry => entry.Zone is not HostCornerZone)
            .Concat(orderedZones.Where(entry => entry.Zone is HostCornerZone))];
    }

    /// <summary>
    /// Mitered elbow legs are reordered within their own slots by free
    /// space, then by leg index.
    /// </summary>
    private static void ApplyMiteredElbowLegOrdering(
        List<PlacementOrchestrator.EligibleZone> orderedZones)
    {
        var legSlots = new List<int>();
        var legEntries = new List<PlacementOrchestrator.EligibleZone>();
        for (var i = 0; i < orderedZones.Count; i++)
        {
            if (orderedZones[i].Zone is not MiteredElbowLegZone)
            {
                continue;
            }

            legSlots.Add(i);
            legEntries.Add(orderedZones[i]);
        }

        // Zero or one leg leaves nothing to permute.
        if (legSlots.Count <= 1)
        {
            return;
        }

        var bucketOrder = legEntries.Select((entry, i) => new { Entry = entry, Index = i })
            .OrderByDescending(x => x.Entry.Occupancy.FreeRatio)
            .ThenBy(x => ((MiteredElbowLegZone)x.Entry.Zone).LegIndex)
            .ToList();

        // Writes the sorted legs back into the original leg slots in order, leaving every other
        // zone in place.
        for (var i = 0; i < legSlots.Count; i++)
        {
            orderedZones[legSlots[i]] = bucketOrder[i].Entry;
        }
    }

    private static double ComputeDistanceToPreferredEnd(
        double normalizedPos,
        ElementGroup preferredGroup,
        ElementGroup? startConnectedTo,
        ElementGroup? endConnectedTo,
        bool fallbackToNearestEnd)
    {
        var startIsPreferred = startConnectedTo == preferredGroup;
        var endIsPreferred = endConnectedTo == preferredGroup;

        if (startIsPreferred && endIsPreferred)
        {
            return System.Math.Min(normalizedPos, 1.0 - normalizedPos);
        }

        if (startIsPreferred)
        {
            return normalizedPos;
        }

        if (endIsPreferred)
        {
            return 1.0 - normalizedPos;
        }

        if (!fallbackToNearestEnd)
        {
            return 0.5;
        }

        return System.Math.Min(normalizedPos, 1.0 - normalizedPos);
    }
}
