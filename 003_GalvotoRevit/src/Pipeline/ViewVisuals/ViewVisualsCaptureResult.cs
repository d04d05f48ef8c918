/*
 * Carries one view-visuals capture's mode and elements, with optional full-export context, patch
 * and verify reports, timings and diagnostic strings.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed class ViewVisualsCaptureResult
{
    /// <summary>
    /// Only Mode and Elements must be set in the initializer; all members are init-only, so the
    /// result is fixed once built.
    /// </summary>
    public required ViewVisualsCaptureMode Mode { get; init; }
    public required IReadOnlyList<ViewVisualElement> Elements { get; init; }
    public ViewVisualsExportContext? FullContext { get; init; }
    public ViewVisualsPatchReport? Patch { get; init; }
    public ViewVisualsVerifyReport? Verify { get; init; }
    public string? FallbackReason { get; init; }
    public double ExportMs { get; init; }
    public double VisibleSetMs { get; init; }
    public double SignatureMs { get; init; }
    public bool CacheBypassed { get; init; }
    public string? VisibleDiff { get; init; }
    public string? CollectorDrift { get; init; }
    public int CachedLinkCount { get; init; }
}
