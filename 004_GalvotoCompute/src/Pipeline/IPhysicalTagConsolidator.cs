/*
 * Folds atomic content requirements into physical tag candidates under runtime settings.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Pipeline;

public interface IPhysicalTagConsolidator
{
    IReadOnlyList<PhysicalTagCandidate> Consolidate(IReadOnlyList<AtomicContentRequirement> requirements, RuntimeGalvotoSettings config);
}
