/*
 * Bundles a finished tagging run's outputs: candidates, measurement, placement, primary and
 * secondary write results, and the number of tags deleted.
 */
using System.Collections.Generic;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Pipeline.Secondary;

namespace Galvoto.Revit.Pipeline;

internal sealed record CompletedTaggingRun(
    IReadOnlyList<PhysicalTagCandidate> Candidates,
    TagMeasurementResult MeasurementResult,
    PlacementOutput PlacementOutput,
    TagPositionWriterResult WriteResult,
    SecondaryWriteBatchResult SecondaryWriteResult,
    int TagsDeleted);
