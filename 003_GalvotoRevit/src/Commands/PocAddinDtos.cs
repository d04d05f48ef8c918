using System.Collections.Generic;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Commands;

internal sealed record PocStats(
    int TotalElements,
    int DrawnElements,
    int Segments,
    int Texts,
    int SkippedNodes,
    int PayloadKb);

/// <summary>
/// ElementTable and PaperAnchor default to null so callers can leave out the side panel and paper
/// anchor. They must stay last, because C# requires optional parameters after the required ones.
/// </summary>
internal sealed record PocViewVisualScene(
    string Method,
    string CacheStatus,
    string DocumentTitle,
    string ViewName,
    long ViewId,
    int ViewScale,
    PocTimings Timings,
    PocStats Stats,
    PocBounds Bounds,
    IReadOnlyList<IReadOnlyList<double[]>> CropLoops,
    string? SegmentsB64,
    IReadOnlyList<ViewVisualText> Texts,
    PocElementTable? ElementTable = null,
    PocPaperAnchor? PaperAnchor = null);

/// <summary>Batched element-info columns for the read-only floating panel (no per-row roundtrip).</summary>
internal sealed record PocElementTable(
    int RowWidth,
    IReadOnlyList<string> Kinds,
    IReadOnlyList<string> Categories,
    IReadOnlyList<long> Rows);

/// <summary>View-local <c>(0,0)</c> expressed in panel paper millimetres (same frame as <c>objectBoundsMm</c>).</summary>
internal sealed record PocPaperAnchor(double X, double Y, bool SectionFrame);
