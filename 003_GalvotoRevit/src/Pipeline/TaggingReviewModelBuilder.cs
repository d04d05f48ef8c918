/*
 * Turns a finished tagging run into a review model. Each candidate that got no tag becomes one
 * entry carrying the reason shown to the user, and each element group gets a row counting its
 * elements, tagged elements, placed tags and open entries. Entries are built first, from
 * measurement skips, placement failures and skips, write skips and failed group saves, in that
 * order. The placed list then takes placed tags and saved group members, minus any candidate with
 * an entry, and rows and summary are counted from both.
 */
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Review;
using Galvoto.Revit.Pipeline.Secondary;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Builds the tagging review from a finished run: one entry per candidate that got no tag (not measured, no free
/// spot, skipped by placement, not written, or its group not saved), with the reason shown to the user, and the
/// counts per element group.
/// </summary>
internal sealed class TaggingReviewModelBuilder
{
    public TaggingReviewModel Build(
        PipelineModel pipelineModel,
        TagMeasurementResult measurementResult,
        PlacementOutput placementOutput,
        TagPositionWriterResult writeResult,
        SecondaryWriteBatchResult secondaryWriteResult)
    {
        var rawTagIdByCandidate = measurementResult.RawTagRecords
            .GroupBy(record => record.Candidate.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().RawTagElementId, StringComparer.Ordinal);
        var entries = new List<TaggingReviewEntry>();
        var unplacedIds = new HashSet<string>(StringComparer.Ordinal);

        // Keeps the first reason per candidate id, so the order of the loops below sets the
        // priority; a candidate skipped at measurement keeps that reason even if it also fails
        // later. A null reason is shown as no free space, and family and type fall back to the tag
        // binding's names.
        void Add(PhysicalTagCandidate candidate, TaggingReviewReason? userReason, string? detail, string? family = null, string? type = null)
        {
            if (!unplacedIds.Add(candidate.Id))
            {
                return;
            }

            var reason = userReason ?? TaggingReviewReasons.NoFreeSpace;
            entries.Add(new TaggingReviewEntry(
                candidate.Id,
                TaggingReviewEntryType.TagPlacement,
                TaggingReviewStatus.Pending,
                candidate.Id,
                candidate.TagBinding.Id,
                candidate.ElementGroup,
                candidate.ElementId,
                candidate.TagBinding.CoveredContentTypes,
                candidate.TriggeredContentTypes,
                candidate.PlacementContentType,
                family ?? candidate.TagBinding.TagFamilyName,
                type ?? candidate.TagBinding.TagFamilyTypeName,
                null,
                reason.Message,
                new TaggingReviewNavigationTarget(candidate.ElementId, null))
            {
                Detail = detail,
                FindingKind = reason.Kind
            });
        }

        foreach (var skipped in measurementResult.SkippedCandidates ?? [])
        {
            Add(skipped.Candidate, skipped.UserReason ?? TaggingReviewReasons.TagNotMeasured, skipped.Reason,
                skipped.AttemptedTagFamilyName, skipped.AttemptedTagTypeName);
        }

        foreach (var failed in placementOutput.FailedCandidates)
        {
            Add(failed.Candidate, failed.PlacementFailureUserReason, failed.PlacementFailureReason);
        }

        foreach (var skipped in placementOutput.SkippedCandidates)
        {
            // Placement skips pass no user reason, so they are shown as no free space.
            Add(skipped.Candidate, null, skipped.Reason);
        }

        foreach (var skipped in writeResult.SkippedCandidates)
        {
            Add(skipped.Candidate, skipped.UserReason ?? TaggingReviewReasons.TagNotSaved, skipped.Reason,
                skipped.AttemptedTagFamilyName, skipped.AttemptedTagTypeName);
        }

        // Every placed member of a group whose save failed gets an entry carrying the group's
        // failure reason.
        foreach (var group in secondaryWriteResult.Groups.Where(group => !group.IsSuccess))
        {
            foreach (var member in group.Source.PlacedMembers)
            {
                Add(member.Candidate, TaggingReviewReasons.TagGroupNotSaved, group.FailureReason);
            }
        }

        // Placed tags plus members of saved groups, minus any candidate already in the entries,
        // with each candidate id kept once.
        var placed = placementOutput.PlacedTags
            .Select(tag => tag.Candidate)
            .Concat(secondaryWriteResult.Groups.Where(group => group.IsSuccess).SelectMany(group => group.Source.PlacedMembers.Select(member => member.Candidate)))
            .Where(candidate => !unplacedIds.Contains(candidate.Id))
            .GroupBy(candidate => candidate.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        // Elements repeated across the model's lists are kept once by element id, the first
        // occurrence deciding the group, and are then collected per group as id sets.
        var elementsByGroup = AllElements(pipelineModel)
            .GroupBy(element => element.ElementId)
            .Select(group => group.First())
            .GroupBy(element => element.Group)
            .ToDictionary(group => group.Key, group => group.Select(element => element.ElementId).ToHashSet());
        // Rows cover every group that has model elements, placed tags or entries, in sorted order.
        var groups = elementsByGroup.Keys
            .Concat(placed.Select(candidate => candidate.ElementGroup))
            .Concat(entries.Select(entry => entry.ElementGroup))
            .Distinct()
            .OrderBy(group => group)
            .ToList();
        var rows = groups
            .Select(group =>
            {
                // The total joins the group's model elements with its tagged elements, so a tagged
                // element missing from the model lists still counts. Example: elements {1,2,3} and
                // three placed tags on elements 3, 3 and 4 give a total of 4, 2 elements tagged
                // and 3 tags placed.
                var tagged = placed.Where(candidate => candidate.ElementGroup == group).Select(candidate => candidate.ElementId).ToHashSet();
                var total = elementsByGroup.TryGetValue(group, out var ids) ? ids.Union(tagged).Count() : tagged.Count;
                return new TaggingReviewBreakdownRow(
                    group,
                    total,
                    tagged.Count,
                    placed.Count(candidate => candidate.ElementGroup == group),
                    entries.Count(entry => entry.ElementGroup == group));
            })
            .ToList();
        var summary = new TaggingReviewSummary(
            rows.Sum(row => row.TotalElements),
            rows.Sum(row => row.ElementsTagged),
            rows.Sum(row => row.TagsPlacedSuccessfully),
            entries.Count);

        // No run time is measured here, so the duration is zero.
        return new TaggingReviewModel(TimeSpan.Zero, summary, rows, entries);
    }

    /// <summary>
    /// Only these ten lists count toward the group totals.
    /// </summary>
    private static IEnumerable<NormalizedElement> AllElements(PipelineModel model) =>
        Enumerable.Empty<NormalizedElement>()
            .Concat(model.Ducts)
            .Concat(model.FlexDucts)
            .Concat(model.DuctFittings)
            .Concat(model.DuctAccessories)
            .Concat(model.AirTerminals)
            .Concat(model.MechanicalEquipment)
            .Concat(model.Pipes)
            .Concat(model.PipeFittings)
            .Concat(model.PipeAccessories)
            .Concat(model.GenericModels);
}
