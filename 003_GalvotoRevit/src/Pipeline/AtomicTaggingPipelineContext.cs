/*
 * Carries the shared inputs of one tagging run: Revit document and view, services, license gate,
 * settings, raw and pipeline data, selection, obstacle area, planned deletions and retag-eligible
 * hosts.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Commands;

namespace Galvoto.Revit.Pipeline;

internal sealed record AtomicTaggingPipelineContext(
    AutoTagPipelineProfile Profile,
    IServiceProvider Services,
    LicenseGate LicenseGate,
    RuntimeGalvotoSettings Config,
    Document Document,
    View View,
    RawBuildResult RawData,
    PipelineModel PipelineModel,
    IReadOnlyCollection<ElementId> SelectedElementIds,
    ObstacleReadArea ObstacleArea,
    IReadOnlyList<long> PlannedDeleteTagIds,
    IReadOnlyList<long> PlannedDeleteOwnedCurveIds,
    IReadOnlyCollection<ElementKey> RetagEligibleHostIds)
{
    /// <summary>
    /// Set from local time at construction in yyyyMMdd-HHmmss form and, unlike the positional
    /// members, writable afterwards.
    /// </summary>
    public string RunStamp { get; set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss");
}
