using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Orders a fully evaluated candidate list.
///
/// Contract (mirrors the spec exactly):
///
/// 1. Outer ordering: every candidate in the element's <c>ElementGroup</c> is
///    placed BEFORE any candidate in the next group. The relative order across
///    groups follows <see cref="ElementGroup"/> enum order (top-to-bottom
///    UI list):
///
///    <list type="number">
///      <item><c>Duct</c></item>
///      <item><c>FabricationDuct</c></item>
///      <item><c>DuctFitting</c></item>
///      <item><c>FabricationDuctFitting</c></item>
///      <item><c>DuctAccessory</c></item>
///      <item><c>FabricationDuctAccessory</c></item>
///      <item><c>FlexDuct</c></item>
///      <item><c>AirTerminal</c></item>
///      <item><c>MechanicalEquipment</c></item>
///      <item><c>GenericModel</c></item>
///      <item><c>Pipe</c></item>
///      <item><c>PipeFitting</c></item>
///      <item><c>PipeAccessory</c></item>
///      <item><c>DuctInsulation</c></item>
///      <item><c>PipeInsulation</c></item>
///    </list>
///
/// 2. Inner ordering within the same group:
///    a. All candidates belonging to one <see cref="ElementKey"/> stay together
///       (the focal element's candidates are not interleaved with another
///       element's candidates).
///    b. Elements are visited in **reading order** (top-to-bottom, then
///       left-to-right) by the element's <c>Center</c> = bounding-box center.
///       The first candidate of each element keys the reading order.
///    c. Within an element, candidates are visited in
///       <see cref="PlacementContentType"/> priority order:
///       <c>Coordinate</c> &gt; <c>Text</c> &gt; <c>Content</c> (Mode B) or
///       <c>Text</c> &gt; <c>ContentValue</c> (Mode A) &gt; <c>Content</c>.
///
/// Sort mechanics: the orderer buckets the input list by group, then sorts
/// each group's candidates per element. Groups are visited sequentially and
/// reading order is computed once per group.
/// </summary>
public sealed class CandidateOrderer
{
    /// <summary>
    /// Returns <paramref name="candidates"/> in placement-priority order.
    /// </summary>
    public IReadOnlyList<PlacementCandidate> Order(IReadOnlyList<PlacementCandidate> candidates)
    {
        // Bucket by group first so each group's candidate set is sorted
        // as a unit. We then concatenate buckets in group priority order.
        var byElement = new Dictionary<ElementGroup, List<PlacementCandidate>>();
        // Candidates keep their input order inside each bucket. Later sorting is stable, so this
        // order is the final tie-breaker.
        foreach (var c in candidates)
        {
            if (!byElement.TryGetValue(c.ElementGroup, out var bucket))
            {
                bucket = new List<PlacementCandidate>();
                byElement[c.ElementGroup] = bucket;
            }
            bucket.Add(c);
        }

        // Only groups yielded by EnumerateGroupsInPriorityOrder are copied into the result. A new
        // ElementGroup value must be added there, or its candidates will not be returned.
        var result = new List<PlacementCandidate>(candidates.Count);

        // Concatenate buckets in group-enum order (outer ordering rule) — every
        // candidate of group N gets placed before any candidate of group N+1.
        foreach (var group in EnumerateGroupsInPriorityOrder())
        {
            if (!byElement.TryGetValue(group, out var bucket)) continue;
            result.AddRange(OrderGroupByElementThenContent(bucket));
        }

        return result;
    }

    /// <summary>
    /// The sort is lazy, and AddRange in Order enumerates it exactly once. GroupBy keeps
    /// first-appearance order, and OrderBy/ThenBy are stable. For example, centers (5,10), (0,10),
    /// (2,3) come out as (0,10), (5,10), (2,3). Elements with identical centers keep the order in
    /// which they first appeared.
    /// </summary>
    private static IEnumerable<PlacementCandidate> OrderGroupByElementThenContent(
        IReadOnlyList<PlacementCandidate> candidates)
    {
        // Step 1: bucket by element. Each element's bucket is already known to
        // belong to one ElementGroup; CandidateEvaluator guarantees this.
        var perElement = candidates
            .GroupBy(c => c.ElementId)
            .Select(g => new
            {
                ElementId = g.Key,
                Candidates = g.ToList(),
                // Reading order key: the element's bounding-box center. The
                // element already knows its center via its Geometry, but pull
                // it from the first candidate to avoid a dictionary lookup.
                Center = g.First().Geometry.Center,
            })
            // Reading order: top-to-bottom (Y descending since test convention
            // uses Y up), then left-to-right (X ascending).
            .OrderByDescending(e => e.Center.Y)
            .ThenBy(e => e.Center.X);

        // Within an element, equal resolver priorities fall back to the PlacementContentType
        // integer value, then to input order.
        foreach (var element in perElement)
        {
            // Step 2: within the element, sort by PlacementContentType using
            // the centralized resolver so CandidateOrderer and the raw
            // ContentTypePriority public API cannot drift apart.
            var sorted = element.Candidates
                .OrderBy(c => GetContentTypePriority(c))
                .ThenBy(c => (int)c.PlacementContentType);

            foreach (var c in sorted)
                yield return c;
        }
    }

    /// <summary>
    /// Outer ordering: the canonical <see cref="ElementGroup"/> enum order,
    /// surfaced as a method so behavior tests can assert the contract directly.
    /// </summary>
    internal static IEnumerable<ElementGroup> EnumerateGroupsInPriorityOrder()
    {
        // The position in this sequence is the placement priority. Keep it in step with the list
        // in the class summary.
        yield return ElementGroup.Duct;
        yield return ElementGroup.FabricationDuct;
        yield return ElementGroup.DuctFitting;
        yield return ElementGroup.FabricationDuctFitting;
        yield return ElementGroup.DuctAccessory;
        yield return ElementGroup.FabricationDuctAccessory;
        yield return ElementGroup.FlexDuct;
        yield return ElementGroup.AirTerminal;
        yield return ElementGroup.MechanicalEquipment;
        yield return ElementGroup.GenericModel;
        yield return ElementGroup.Pipe;
        yield return ElementGroup.PipeFitting;
        yield return ElementGroup.PipeAccessory;
        yield return ElementGroup.DuctInsulation;
        yield return ElementGroup.PipeInsulation;
    }

    private static int GetContentTypePriority(PlacementCandidate candidate)
    {
        // The resolver receives the content type as a separate argument next to the candidate.
        return ContentTypePriorityResolver.Resolve(candidate, candidate.PlacementContentType);
    }
}
