/*
 * Groups the Revit document and view with the results of the measurement, placement and
 * tag-writing steps, plus settings, candidates, window handle, duration and telemetry id, into one
 * immutable value.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Pipeline.Secondary;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// As a positional record it compares members by their own equality, so reference-typed members
/// such as Candidates count as equal only when they are the same instance. TelemetryEventId may be
/// null.
/// </summary>
internal sealed record TaggingPostCommitContext(
    AutoTagPipelineProfile Profile,
    Document Document,
    View View,
    PipelineModel PipelineModel,
    TagMeasurementResult MeasurementResult,
    PlacementOutput PlacementOutput,
    TagPositionWriterResult WriteResult,
    SecondaryWriteBatchResult SecondaryWriteResult,
    RuntimeGalvotoSettings Config,
    IReadOnlyList<PhysicalTagCandidate> Candidates,
    RawBuildResult RawData,
    IntPtr RevitWindowHandle,
    TimeSpan CompletionDuration,
    Guid? TelemetryEventId);
