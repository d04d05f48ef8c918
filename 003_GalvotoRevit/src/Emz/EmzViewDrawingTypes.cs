using System;
using System.Collections.Generic;
using Galvoto.Compute.Emz;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Emz;

/// <summary>
/// The failure the Emz Done phase raises when there is no usable text/vector snapshot to
/// stage the playground with. The fail-soft rule catches only this typed
/// case, so other failures (a scene-frame problem, a host read error) still block.
/// </summary>
internal sealed class EmzViewDrawingException : Exception
{
    /// <param name="message">A short human-readable reason, shown by the Done phase.</param>
    /// <param name="inner">The underlying failure, when there is one.</param>
    public EmzViewDrawingException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// One DWG underlay layer a Site unit can match, as the playground's screening list names
/// it. A pure data row.
/// </summary>
/// <param name="LayerId">The Visuals layer id, its grouping identity.</param>
/// <param name="Name">The source model's title for a linked layer, else the layer name.</param>
/// <param name="IsLink">True when the layer comes from a linked model.</param>
/// <param name="IsHalftone">True when the linked model is itself floated halftone.</param>
internal sealed record EmzViewDrawingLayer(
    string LayerId,
    string Name,
    bool IsLink,
    bool IsHalftone);

/// <summary>
/// One DWG underlay element the playground draws: its Visuals visual,
/// the layer it belongs to, and the trade that colours it.
/// </summary>
/// <param name="Visual">The polyline or text shape, in native display feet.</param>
/// <param name="LayerId">The layer it belongs to, matching a <see cref="EmzViewDrawingLayer.LayerId"/>.</param>
/// <param name="Trade">The trade that colours it.</param>
/// <param name="IsHalftone">True when its layer is, or its linked model is, floated halftone.</param>
/// <param name="MayBlock">True when a Site may take it as an underlay host.</param>
internal sealed record EmzViewDrawingElement(
    ViewVisualElement Visual,
    string LayerId,
    EmzTrade Trade,
    bool IsHalftone,
    bool MayBlock);

/// <summary>
/// The Done phase's read of the active view's 2D DWG/HybridDwg underlay, staged
/// on the Emz context for both the placement playground and the committed write-back.
/// </summary>
/// <param name="Frame">The captured geometry, in the view's native display frame at read time.</param>
/// <param name="Layers">The screening list, classified from the same samples as <see cref="Elements"/>.</param>
/// <param name="Elements">Every captured polyline and text with its layer, trade and flags.</param>
/// <param name="Mode">Whether the read came from an active-view snapshot or a normalized plan view.</param>
/// <param name="CaptureMs">The read's wall-clock time, in milliseconds.</param>
/// <param name="ClassifyMs">The trade classifier's wall-clock time, in milliseconds.</param>
/// <param name="SegmentCount">The captured polyline segments, counted before validation.</param>
/// <param name="TextCount">The captured text rows, counted before validation.</param>
internal sealed record EmzViewDrawing(
    ViewVisualsFrame Frame,
    IReadOnlyList<EmzViewDrawingLayer> Layers,
    IReadOnlyList<EmzViewDrawingElement> Elements,
    ViewVisualsCaptureMode Mode,
    double CaptureMs,
    double ClassifyMs,
    long SegmentCount,
    int TextCount);
