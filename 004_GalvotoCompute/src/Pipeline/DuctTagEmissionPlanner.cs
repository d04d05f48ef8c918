/*
 * Runs the duct tag emission pipeline in a fixed order: build content runs, detect required
 * emissions, resolve soft-required hosts, plan frequency fill, deduplicate, and convert to atomic
 * requirements. Each stage receives the original input plus the previous stage's output. The runs
 * from the run builder feed detection, host resolution and fill. The result holds the deduplicated
 * plan, its atomic requirements, and the diagnostics from the run builder and fill planner.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline
{
    public sealed class DuctTagEmissionPlanner : IDuctTagEmissionPlanner
    {
        private readonly IDuctContentRunBuilder contentRunBuilder;
        private readonly IDuctRequiredEmissionDetector requiredDetector;
        private readonly IDuctSoftRequiredHostResolver softRequiredHostResolver;
        private readonly IDuctFrequencyFillPlanner frequencyFillPlanner;
        private readonly IDuctEmissionDeduplicator deduplicator;
        private readonly IDuctAtomicRequirementConverter converter;

        /// <summary>
        /// Wires the default implementation of every stage; the internal constructor lets code in
        /// the same assembly substitute individual stages.
        /// </summary>
        public DuctTagEmissionPlanner()
            : this(
                new DuctContentRunBuilder(),
                new DuctRequiredEmissionDetector(),
                new DuctSoftRequiredHostResolver(),
                new DuctFrequencyFillPlanner(),
                new DuctEmissionDeduplicator(),
                new DuctAtomicRequirementConverter())
        {
        }

        internal DuctTagEmissionPlanner(
            IDuctContentRunBuilder contentRunBuilder,
            IDuctRequiredEmissionDetector requiredDetector,
            IDuctSoftRequiredHostResolver softRequiredHostResolver,
            IDuctFrequencyFillPlanner frequencyFillPlanner,
            IDuctEmissionDeduplicator deduplicator,
            IDuctAtomicRequirementConverter converter)
        {
            // Stages are stored without null checks, so a null stage fails only when Plan first
            // calls it.
            this.contentRunBuilder = contentRunBuilder;
            this.requiredDetector = requiredDetector;
            this.softRequiredHostResolver = softRequiredHostResolver;
            this.frequencyFillPlanner = frequencyFillPlanner;
            this.deduplicator = deduplicator;
            this.converter = converter;
        }

        public DuctTagEmissionResult Plan(DuctTagEmissionInput input)
        {
            Guard.ThrowIfNull(input, nameof(input));

            var runResult = contentRunBuilder.Build(input);
            var required = requiredDetector.Detect(input, runResult.Runs);
            var resolvedRequired = softRequiredHostResolver.Resolve(input, required, runResult.Runs);
            // Fill planning receives only run entries whose HasValue is true, flattened across all
            // runs. It also receives the resolved required emissions, not the raw detector output.
            var fill = frequencyFillPlanner.PlanFillWithDiagnostics(
                input,
                resolvedRequired,
                runResult.Runs.SelectMany(run => run.Entries).Where(entry => entry.HasValue).ToList());
            // Required and fill emissions are concatenated before deduplication. A fill that lands
            // on the same run, element and content as a required emission therefore becomes a
            // single Required emission carrying both sets of reasons.
            var planned = deduplicator.Deduplicate(resolvedRequired.Concat(fill.FillEmissions).ToList());
            // Conversion uses the deduplicated list, so AtomicRequirements line up one-to-one and
            // in order with PlannedEmissions.
            var atomicRequirements = converter.Convert(input, planned);

            return new DuctTagEmissionResult
            {
                PlannedEmissions = planned,
                AtomicRequirements = atomicRequirements,
                Diagnostics = runResult.Diagnostics.Concat(fill.Diagnostics).ToList()
            };
        }
    }
}
