/*
 * Merges planned duct emissions that share run, element and content type into one emission, then
 * sorts the result. A merged entry is Required if any of its members is Required, otherwise
 * FrequencyFill. Its reasons are the union of all members' reasons. The output is ordered by run
 * id (ordinal), position in run, element and content type, so the order does not depend on the
 * input order.
 */
namespace Galvoto.Compute.Pipeline
{
    internal sealed class DuctEmissionDeduplicator : IDuctEmissionDeduplicator
    {
        public IReadOnlyList<PlannedDuctTagEmission> Deduplicate(IReadOnlyList<PlannedDuctTagEmission> emissions)
        {
            Guard.ThrowIfNull(emissions, nameof(emissions));

            return emissions
                .GroupBy(emission => (emission.RunId, emission.ElementId, emission.ContentType))
                .Select(group =>
                {
                    // Every member of a group must report the same run position. Two copies at
                    // position 3 merge, but copies at positions 3 and 4 throw rather than pick
                    // one.
                    var positions = group.Select(emission => emission.PositionInRun).Distinct().ToList();
                    if (positions.Count != 1)
                        throw new InvalidOperationException(
                            $"Duplicate duct emissions for run '{group.Key.RunId}', element {group.Key.ElementId}, {group.Key.ContentType} have conflicting run positions.");

                    return new PlannedDuctTagEmission
                    {
                        RunId = group.Key.RunId,
                        ElementId = group.Key.ElementId,
                        PositionInRun = positions[0],
                        ContentType = group.Key.ContentType,
                        Kind = group.Any(emission => emission.Kind == DuctTagEmissionKind.Required)
                            ? DuctTagEmissionKind.Required
                            : DuctTagEmissionKind.FrequencyFill,
                        Reasons = ReadOnlySetHelper.Create(group.SelectMany(emission => emission.Reasons).ToHashSet())
                    };
                })
                .OrderBy(emission => emission.RunId, StringComparer.Ordinal)
                .ThenBy(emission => emission.PositionInRun)
                .ThenBy(emission => emission.ElementId)
                .ThenBy(emission => emission.ContentType)
                .ToList();
        }
    }
}
