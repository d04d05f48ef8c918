/*
 * Stage contracts for duct tag planning. The public ones resolve enabled content for ducts under
 * the settings, plan emissions from a DuctTagEmissionInput, deduplicate planned emissions and
 * convert them into atomic content requirements. The internal ones build content runs, detect
 * required emissions from runs, resolve soft-required hosts and plan frequency fill.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public interface IEnabledDuctTagContentResolver
{
    DuctTagContentResolution Resolve(IReadOnlyList<NormalizedDuct> ducts, RuntimeGalvotoSettings config);
}

public interface IDuctTagEmissionPlanner
{
    DuctTagEmissionResult Plan(DuctTagEmissionInput input);
}

public interface IDuctAtomicRequirementConverter
{
    IReadOnlyList<AtomicContentRequirement> Convert(DuctTagEmissionInput input, IReadOnlyList<PlannedDuctTagEmission> emissions);
}

public interface IDuctEmissionDeduplicator
{
    IReadOnlyList<PlannedDuctTagEmission> Deduplicate(IReadOnlyList<PlannedDuctTagEmission> emissions);
}

internal interface IDuctContentRunBuilder
{
    DuctContentRunResult Build(DuctTagEmissionInput input);
}

internal interface IDuctFrequencyFillPlanner
{
    /// <summary>
    /// Fill planning receives the required emissions still standing and the run entries that may
    /// host fill.
    /// </summary>
    DuctFrequencyFillResult PlanFillWithDiagnostics(
        DuctTagEmissionInput input,
        IReadOnlyList<PlannedDuctTagEmission> survivingRequiredEmissions,
        IReadOnlyList<DuctContentRunEntry> validFillHosts);
}

internal interface IDuctRequiredEmissionDetector
{
    IReadOnlyList<PlannedDuctTagEmission> Detect(DuctTagEmissionInput input, IReadOnlyList<DuctContentRun> runs);
}

internal interface IDuctSoftRequiredHostResolver
{
    /// <summary>
    /// Receives the emissions together with the runs that their hosts may be resolved against.
    /// </summary>
    IReadOnlyList<PlannedDuctTagEmission> Resolve(
        DuctTagEmissionInput input,
        IReadOnlyList<PlannedDuctTagEmission> emissions,
        IReadOnlyList<DuctContentRun> runs);
}
