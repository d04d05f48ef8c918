/*
 * Defines immutable records reporting a view-visuals patch pass: changed-element counts, affected
 * area, export targets, per-phase timings and a split of export work, plus a verify report of
 * mismatch counts.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed record ViewVisualsPatchReport(
    int Dirty, int Deleted, int NewlyHidden, int NewlyVisible, int Areas,
    PaperRect Bounds, double AreaPercent,
    int HostTargets, int LinkTargets, int QueryHits,
    double SelectMs, double ExportMs, double MergeMs,
    int FreshElements, long FreshSegments, int FreshLinkElements,
    ViewVisualsPatchExportStats Split,
    string NewlyHiddenSample, string NewlyVisibleSample);

internal sealed record ViewVisualsPatchExportStats(
    double TopLevelElementMs, double LinkMs,
    int ElementVisits, int LinkVisits, int NonTargetSkips);

internal sealed record ViewVisualsVerifyReport(
    double FullExportMs, int Compared, int Missing, int Extra, int Different,
    IReadOnlyList<string> Samples, string GeometryDump)
{
    /// <summary>
    /// True only when Missing, Extra and Different are all zero; Compared, Samples and GeometryDump
    /// do not affect it.
    /// </summary>
    public bool Matches => Missing == 0 && Extra == 0 && Different == 0;
}
