/*
 * Decides which existing tags in a view should be removed before retagging. ResolveEligibleHostIds
 * builds the set of element keys covered by the tagging data, and SelectTagElementIdsToDelete
 * takes that set plus each tag's host list and returns the tags that touch it. The second method
 * consumes the first one's result, so the set must be resolved before tags are selected.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Pipeline;

public sealed record TagHostMembership(
    long TagElementId,
    IReadOnlyList<ElementKey> HostElementIds);

public static class RetagTagDeletionPlanner
{
    /// <summary>
    /// Collects the keys of every element category in the data into one set, so that a key
    /// appearing in several categories is stored once.
    /// </summary>
    public static HashSet<ElementKey> ResolveEligibleHostIds(RawPipelineData taggingData)
    {
        if (taggingData is null)
            throw new ArgumentNullException(nameof(taggingData));

        var ids = new HashSet<ElementKey>();
        AddIds(ids, taggingData.DuctSegments.Select(x => x.ElementId));
        AddIds(ids, taggingData.FlexDucts.Select(x => x.ElementId));
        AddIds(ids, taggingData.DuctFittings.Select(x => x.ElementId));
        AddIds(ids, taggingData.DuctAccessories.Select(x => x.ElementId));
        AddIds(ids, taggingData.AirTerminals.Select(x => x.ElementId));
        AddIds(ids, taggingData.MechanicalEquipment.Select(x => x.ElementId));
        AddIds(ids, taggingData.GenericModels.Select(x => x.ElementId));
        AddIds(ids, taggingData.PipeSegments.Select(x => x.ElementId));
        // Pipe fittings and accessories flagged IsTopologyOnly are excluded, so tags hosted only
        // on them are never selected for deletion.
        AddIds(ids, taggingData.PipeFittings.Where(x => !x.IsTopologyOnly).Select(x => x.ElementId));
        AddIds(ids, taggingData.PipeAccessories.Where(x => !x.IsTopologyOnly).Select(x => x.ElementId));
        return ids;
    }

    public static IReadOnlyList<long> SelectTagElementIdsToDelete(
        IReadOnlyCollection<ElementKey> eligibleHostIds,
        IReadOnlyList<TagHostMembership> viewTagMemberships)
    {
        if (eligibleHostIds is null)
            throw new ArgumentNullException(nameof(eligibleHostIds));
        if (viewTagMemberships is null)
            throw new ArgumentNullException(nameof(viewTagMemberships));
        // An empty eligible set or an empty membership list returns an empty array without any
        // looping.
        if (eligibleHostIds.Count == 0 || viewTagMemberships.Count == 0)
            return Array.Empty<long>();

        // A HashSet passed in is reused as-is, keeping its own comparer; any other collection is
        // copied into a new set for O(1) lookups.
        var eligible = eligibleHostIds as HashSet<ElementKey> ?? new HashSet<ElementKey>(eligibleHostIds);
        var result = new List<long>();
        var seen = new HashSet<long>();

        foreach (var membership in viewTagMemberships)
        {
            if (membership.HostElementIds.Count == 0)
                continue;

            var touches = false;
            // One match is enough. For example, hosts [A, B] with eligible {B} selects the tag,
            // and the loop stops at B.
            foreach (var hostId in membership.HostElementIds)
            {
                if (eligible.Contains(hostId))
                {
                    touches = true;
                    break;
                }
            }

            // Adding to seen drops repeated memberships for the same tag id, so each tag is listed
            // once, in first-seen order.
            if (touches && seen.Add(membership.TagElementId))
                result.Add(membership.TagElementId);
        }

        return result;
    }

    private static void AddIds(HashSet<ElementKey> target, IEnumerable<ElementKey> ids)
    {
        foreach (var id in ids)
            target.Add(id);
    }
}
