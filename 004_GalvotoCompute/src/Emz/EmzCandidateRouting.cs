using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Splits the PerFamily candidate run per element group: candidates whose
/// row resolves to Emz go to the Emz conversion, the rest to the classic
/// cores.  Mixed scenes (one spool a Duct Cluster row, the other Emz) route
/// each by its own row.  Every candidate must have a row in the index --
/// presets without an inventory fallback pass IsBuiltInProtectedInventory
/// checks in Prepare, so a gap here is an internal inconsistency and
/// throws.
/// </summary>
public static class EmzCandidateRouting
{
    /// <summary>
    /// Each list keeps the input order, and empty input returns two empty lists.
    /// </summary>
    public static (
        IReadOnlyList<PhysicalTagCandidate> Emz,
        IReadOnlyList<PhysicalTagCandidate> NonEmz) Split(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping> mappingIndex,
        PlacementStyle presetStyle)
    {
        Guard.ThrowIfNull(candidates, nameof(candidates));
        Guard.ThrowIfNull(mappingIndex, nameof(mappingIndex));

        var emz = new List<PhysicalTagCandidate>();
        var nonEmz = new List<PhysicalTagCandidate>();
        foreach (var candidate in candidates)
        {
            if (!MappingIndexLookup.TryResolveElementMapping(
                    mappingIndex,
                    candidate.ElementGroup,
                    candidate.HostFamilyName,
                    candidate.HostTypeName,
                    out var mapping))
            {
                throw new InvalidOperationException(
                    $"EMZ routing: no row for tag candidate {candidate.Id} " +
                    $"({candidate.ElementGroup} '{candidate.HostFamilyName}' / '{candidate.HostTypeName}').");
            }

            // The row's style is resolved against the preset style. Only an exact Emz result goes
            // to the Emz list, and every other style goes to NonEmz.
            var style = PlacementStylePolicy.ResolveRow(presetStyle, mapping);
            (style == PlacementStyle.Emz ? emz : nonEmz).Add(candidate);
        }

        return (emz, nonEmz);
    }
}
