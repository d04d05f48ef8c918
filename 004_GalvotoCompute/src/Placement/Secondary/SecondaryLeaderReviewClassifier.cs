namespace Galvoto.Compute.Placement.Secondary;

using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;

/// <summary>
/// Pure classifier: extracts tag IDs from read-only leader route intersection diagnostics.
///
/// No write, publication, rollback scope row, tag movement, leader route change,
/// native delete, MoveElements, frame, finishing command, diagnostics stream,
/// image, artifact, debug output, send gate, switch, UI wording, help text,
/// queue, count budget, size priority order setting, boundary, overlap,
/// reading-order, obstacle, mode change, visibility change, secondary group pack,
/// leader snapshot adapter, native parser/normalizer branch.
/// </summary>
public static class SecondaryLeaderReviewClassifier
{
    /// <summary>
    /// Whether the plan's <see cref="SecondaryGroupPlacementResult.LeaderIntersections"/>
    /// contains at least one real tag/element intersection record that should be reached as
    /// <c>NeedsReview</c> by the outer service. Background / raw segment / unavailable records
    /// alone must not downgrade a successful move to review.
    /// </summary>
    public static bool RequiresReviewForTagIntersection(
        IReadOnlyList<SecondaryLeaderIntersectionMark>? intersections)
    {
        // Null or empty input never triggers review.
        if (intersections == null || intersections.Count == 0)
        {
            return false;
        }

        foreach (SecondaryLeaderIntersectionMark mark in intersections)
        {
            // Null entries are skipped rather than throwing.
            if (mark == null)
            {
                continue;
            }

            // A whitespace-only candidate ID counts as absent, and an element ID must be valid.
            // Records with neither never trigger review.
            bool hasCandidate = !string.IsNullOrWhiteSpace(mark.IntersectedTagCandidateId);
            bool hasElement = mark.IntersectedTagElementId is { } element && element.IsValid;
            if (hasCandidate || hasElement)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Candidate-ID enriched lookup. Caller supplies the candidate.id -> tag element id map
    /// (for example a dictionary derived from the same plan result's placed-member layout, or from the
    /// host packet's member index). When the record carries a valid element id not yet collected it is used;
    /// otherwise the candidate-id map is consulted; otherwise the record contributes nothing.
    /// </summary>
    public static IReadOnlyList<ElementKey> CollectIntersectedTagElementIds(
        IReadOnlyList<SecondaryLeaderIntersectionMark>? intersections,
        IReadOnlyDictionary<string, long>? candidateIdToTagElementId = null)
    {
        if (intersections == null || intersections.Count == 0)
        {
            return Array.Empty<ElementKey>();
        }

        // The list keeps first-seen order. The set removes duplicates across direct IDs and map
        // lookups alike.
        var ordered = new List<ElementKey>();
        var seen = new HashSet<ElementKey>();
        foreach (SecondaryLeaderIntersectionMark? mark in intersections)
        {
            if (mark == null)
            {
                continue;
            }

            // A valid element ID already collected does not continue here. It falls through, so
            // the candidate map can still add a different element for that record.
            if (mark.IntersectedTagElementId is { } element && element.IsValid && seen.Add(element))
            {
                ordered.Add(element);
                continue;
            }

            // Mapped values at or below zero are ignored. Accepted values are wrapped with
            // ElementKey.Host before de-duplication.
            if (candidateIdToTagElementId != null
                && !string.IsNullOrWhiteSpace(mark.IntersectedTagCandidateId)
                && candidateIdToTagElementId.TryGetValue(mark.IntersectedTagCandidateId!, out long raw)
                && raw > 0)
            {
                var resolved = ElementKey.Host(raw);
                if (seen.Add(resolved))
                {
                    ordered.Add(resolved);
                }
            }
        }

        return ordered;
    }
}
