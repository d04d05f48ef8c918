/*
 * Implements Revit's IExportContext2D so that export walks an entire view while discarding all
 * geometry and text. Every Begin callback returns Proceed and IsCanceled is always false, so the
 * traversal is never pruned or stopped. The only state is SegmentCallbacks, which shows after a
 * CustomExporter run whether any line segment or polyline output reached the context.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed class EmptyExport2DContext : IExportContext2D
{
    public int SegmentCallbacks { get; private set; }

    /// <summary>
    /// Returning true lets the export proceed past its start.
    /// </summary>
    public bool Start() => true;

    public void Finish()
    {
    }

    public bool IsCanceled() => false;

    public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;

    public void OnViewEnd(ElementId elementId)
    {
    }

    public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;

    public void OnElementEnd(ElementId elementId)
    {
    }

    public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Proceed;

    public void OnLinkEnd(LinkNode node)
    {
    }

    public RenderNodeAction OnElementBegin2D(ElementNode node) => RenderNodeAction.Proceed;

    public void OnElementEnd2D(ElementNode node)
    {
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;

    public void OnInstanceEnd(InstanceNode node)
    {
    }

    public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;

    public void OnFaceEnd(FaceNode node)
    {
    }

    public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) => RenderNodeAction.Proceed;

    public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) => RenderNodeAction.Proceed;

    /// <summary>
    /// Proceeding on curve and polyline nodes is what lets the segment callbacks below be raised
    /// for them.
    /// </summary>
    public RenderNodeAction OnCurve(CurveNode node) => RenderNodeAction.Proceed;

    public RenderNodeAction OnPolyline(PolylineNode node) => RenderNodeAction.Proceed;

    public void OnLight(LightNode node)
    {
    }

    public void OnMaterial(MaterialNode node)
    {
    }

    public void OnRPC(RPCNode node)
    {
    }

    public void OnPolymesh(PolymeshTopology node)
    {
    }

    /// <summary>
    /// Adds one per callback, not per segment, so the value counts deliveries rather than geometry.
    /// </summary>
    public void OnLineSegment(LineSegment segment) => SegmentCallbacks++;

    /// <summary>
    /// A whole PolylineSegments batch counts as a single callback, however many points it holds.
    /// </summary>
    public void OnPolylineSegments(PolylineSegments segments) => SegmentCallbacks++;

    public void OnText(TextNode node)
    {
    }
}
