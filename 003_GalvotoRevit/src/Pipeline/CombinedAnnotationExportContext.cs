/*
 * Sends each Revit 2D export callback to two child contexts, one for tags and one for markers, as
 * a single context. Each Begin call saves the current pair of active flags on a stack, then
 * narrows each flag by whether that child answered Proceed. The matching End call restores the
 * saved flags. Leaf callbacks then reach only the children that are still active, so a child that
 * skips a node sees nothing beneath it.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Forwards 2D export traversal to a tag context and a marker context at once, tracking
/// per branch which of the two is still active.
/// </summary>
internal sealed class CombinedAnnotationExportContext : IExportContext2D
{
    private readonly IExportContext2D _tags;
    private readonly IExportContext2D _markers;
    /// <summary>
    /// Holds one saved flag pair per open Begin call, so each Begin must be matched by exactly one
    /// End or the restored flags will come from the wrong level.
    /// </summary>
    private readonly Stack<(bool tagsActive, bool markersActive)> _parents = new();
    private bool _tagsActive = true;
    private bool _markersActive = true;

    internal CombinedAnnotationExportContext(IExportContext2D tags, IExportContext2D markers)
    {
        _tags = tags;
        _markers = markers;
    }

    public bool Start()
    {
        // Both children are started before the results are combined, so the second child is
        // started even when the first returns false.
        var t = _tags.Start();
        var m = _markers.Start();
        return t && m;
    }

    public void Finish()
    {
        _tags.Finish();
        _markers.Finish();
    }

    /// <summary>
    /// The whole export counts as cancelled as soon as either child asks to cancel.
    /// </summary>
    public bool IsCanceled() => _tags.IsCanceled() || _markers.IsCanceled();

    private RenderNodeAction Begin(Func<IExportContext2D, RenderNodeAction> begin)
    {
        _parents.Push((_tagsActive, _markersActive));
        // Because of the &&, a child that is already inactive is not called and stays inactive for
        // the whole subtree. For example, if tags answers Skip and markers answers Proceed on an
        // element, only markers sees that element's nested nodes.
        _tagsActive = _tagsActive && begin(_tags) == RenderNodeAction.Proceed;
        _markersActive = _markersActive && begin(_markers) == RenderNodeAction.Proceed;
        // Skip goes back to Revit only when both children have declined, which prunes the subtree
        // for both.
        if (!_tagsActive && !_markersActive)
        {
            return RenderNodeAction.Skip;
        }

        return RenderNodeAction.Proceed;
    }

    private void End(Action<IExportContext2D> end)
    {
        // The flags are restored before forwarding, so the end call goes to each child that was
        // active at the parent level. This includes a child that answered Skip to the matching
        // begin.
        var previous = _parents.Pop();
        _tagsActive = previous.tagsActive;
        _markersActive = previous.markersActive;
        Visit(end);
    }

    private void Visit(Action<IExportContext2D> action)
    {
        if (_tagsActive)
        {
            action(_tags);
        }

        if (_markersActive)
        {
            action(_markers);
        }
    }

    private RenderNodeAction Visit(Func<IExportContext2D, RenderNodeAction> action)
    {
        // Each child is called only if active, and the node counts as proceeding if either child
        // proceeds.
        var tag = _tagsActive && action(_tags) == RenderNodeAction.Proceed;
        var marker = _markersActive && action(_markers) == RenderNodeAction.Proceed;
        return tag || marker ? RenderNodeAction.Proceed : RenderNodeAction.Skip;
    }

    public RenderNodeAction OnViewBegin(ViewNode node) =>
        Begin(c => c.OnViewBegin(node));

    public void OnViewEnd(ElementId id) =>
        End(c => c.OnViewEnd(id));

    public RenderNodeAction OnElementBegin(ElementId id) =>
        Begin(c => c.OnElementBegin(id));

    public void OnElementEnd(ElementId id) =>
        End(c => c.OnElementEnd(id));

    public RenderNodeAction OnElementBegin2D(ElementNode node) =>
        Begin(c => c.OnElementBegin2D(node));

    public void OnElementEnd2D(ElementNode node) =>
        End(c => c.OnElementEnd2D(node));

    public RenderNodeAction OnFaceBegin(FaceNode node) =>
        Begin(c => c.OnFaceBegin(node));

    public void OnFaceEnd(FaceNode node) =>
        End(c => c.OnFaceEnd(node));

    public RenderNodeAction OnInstanceBegin(InstanceNode node) =>
        Begin(c => c.OnInstanceBegin(node));

    public void OnInstanceEnd(InstanceNode node) =>
        End(c => c.OnInstanceEnd(node));

    public RenderNodeAction OnLinkBegin(LinkNode node) =>
        Begin(c => c.OnLinkBegin(node));

    public void OnLinkEnd(LinkNode node) =>
        End(c => c.OnLinkEnd(node));

    public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) =>
        Visit(c => c.OnFaceEdge2D(node));

    public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) =>
        Visit(c => c.OnFaceSilhouette2D(node));

    public RenderNodeAction OnCurve(CurveNode node) =>
        Visit(c => c.OnCurve(node));

    public RenderNodeAction OnPolyline(PolylineNode node) =>
        Visit(c => c.OnPolyline(node));

    public void OnPolylineSegments(PolylineSegments segments) =>
        Visit(c => c.OnPolylineSegments(segments));

    public void OnText(TextNode node) =>
        Visit(c => c.OnText(node));

    public void OnPolymesh(PolymeshTopology node) =>
        Visit(c => c.OnPolymesh(node));

    public void OnLight(LightNode node) =>
        Visit(c => c.OnLight(node));

    public void OnLineSegment(LineSegment segment) =>
        Visit(c => c.OnLineSegment(segment));

    public void OnMaterial(MaterialNode node) =>
        Visit(c => c.OnMaterial(node));

    public void OnRPC(RPCNode node) =>
        Visit(c => c.OnRPC(node));
}
