// Stand-in for Revit's API: CustomExporter. No renderer: it walks the elements the view shows and
// hands the context their geometry (faces as meshes, edges and curves as segments, projected on the
// view plane for 2D contexts) and the text of tags, dimensions and text notes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IExportContextBase : IExportContext
    {
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segment);
        void OnText(TextNode node);
    }

    public interface IExportContext2D : IExportContextBase
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
    }

    public class RenderNode : IDisposable
    {
        public string NodeName { get; internal set; } = "";
        public void Dispose() { }
    }

    public class ViewNode : RenderNode
    {
        internal ViewNode(View view) { ViewId = view.Id; }
        public ElementId ViewId { get; }
        /// <summary>
        /// Fixed at 8 and read-only here, while Revit lets the context set the level of detail used
        /// for tessellation; this stub's meshes come from Face.Triangulate whatever the value.
        /// </summary>
        public int LevelOfDetail => 8;
    }

    public class ElementNode : RenderNode
    {
        internal ElementNode(Document doc, ElementId id, ElementId link) { Document = doc; ElementId = id; LinkInstanceId = link; }
        public Document Document { get; }
        public ElementId ElementId { get; }
        public ElementId LinkInstanceId { get; }
    }

    public class GroupNode : RenderNode
    {
        private readonly Transform _t;
        internal GroupNode(Transform t) { _t = t; }
        public Transform GetTransform() => _t;
    }

    public class InstanceNode : GroupNode
    {
        internal InstanceNode(Transform t, ElementId symbolId) : base(t) { SymbolId = symbolId; }
        public ElementId SymbolId { get; }
    }

    public class LinkNode : GroupNode
    {
        private readonly Document _doc;
        internal LinkNode(Transform t, Document doc, ElementId symbolId) : base(t) { _doc = doc; SymbolId = symbolId; }
        public ElementId SymbolId { get; }
        public Document GetDocument() => _doc;
    }

    public class FaceNode : RenderNode
    {
        private readonly Face _face;
        internal FaceNode(Face face) { _face = face; }
        public Face GetFace() => _face;
    }

    public class FaceDetailNode : RenderNode
    {
        private readonly Transform _instance, _link;
        internal FaceDetailNode(Transform instance, Transform link) { _instance = instance; _link = link; }
        public Transform GetInstanceTransform() => _instance;
        public Transform GetLinkTransform() => _link;
    }

    public class FaceEdgeNode : FaceDetailNode
    {
        private readonly Edge _edge;
        internal FaceEdgeNode(Edge edge, Transform instance, Transform link) : base(instance, link) { _edge = edge; }
        public Edge GetFaceEdge() => _edge;
    }

    public class FaceSilhouetteNode : FaceDetailNode
    {
        internal FaceSilhouetteNode(Transform instance, Transform link) : base(instance, link) { }
    }

    public class CurveNode : RenderNode
    {
        private readonly Curve _curve;
        internal CurveNode(Curve curve, Color color) { _curve = curve; LineProperties = new LineProperties(color); }
        public Curve GetCurve() => _curve;
        public LineProperties LineProperties { get; }
    }

    public class PolylineNode : RenderNode
    {
        private readonly PolyLine _polyline;
        internal PolylineNode(PolyLine p) { _polyline = p; }
        public PolyLine GetPolyline() => _polyline;
    }

    public class LightNode : RenderNode { }
    public class MaterialNode : RenderNode { }
    public class RPCNode : RenderNode { }

    public class TextNode : RenderNode
    {
        internal TextNode() { }
        public string Text { get; internal set; } = "";
        public XYZ Position { get; internal set; } = XYZ.Zero;
        public XYZ BaseDirection { get; internal set; } = XYZ.BasisX;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public double FontHeight { get; internal set; }
        public string FontName { get; internal set; } = "Arial";
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public double WidthScale { get; internal set; } = 1.0;
        public bool IsBold { get; internal set; }
        public bool IsItalic { get; internal set; }
        public bool IsUnderlined { get; internal set; }
        public bool IsKeptReadable { get; internal set; } = true;
        public HorizontalTextAlignment HorizontalAlignment { get; internal set; } = HorizontalTextAlignment.Center;
        public VerticalTextAlignment VerticalAlignment { get; internal set; } = VerticalTextAlignment.Middle;
        public Color Color { get; internal set; } = new Color(0, 0, 0);
    }

    public class PolymeshTopology : IDisposable
    {
        private readonly Mesh _mesh;
        internal PolymeshTopology(Mesh mesh) { _mesh = mesh; }
        public int NumberOfPoints => _mesh.Vertices.Count;
        public int NumberOfFacets => _mesh.NumTriangles;
        public IList<XYZ> GetPoints() => _mesh.Vertices;
        public IList<PolymeshFacet> GetFacets() =>
            Enumerable.Range(0, _mesh.NumTriangles).Select(i => { var t = _mesh.get_Triangle(i); return new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2)); }).ToList();
        public void Dispose() { }
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class LineProperties : IDisposable
    {
        internal LineProperties(Color color) { Color = color; }
        public Color Color { get; }
        /// <summary>
        /// The pattern is always the invalid id and the weight always 1 in this stub, whereas Revit
        /// reports the element's actual line pattern and weight.
        /// </summary>
        public ElementId LinePatternId => ElementId.InvalidElementId;
        public int LineWeight => 1;
        public void Dispose() { }
    }

    public class LineSegment : IDisposable
    {
        internal LineSegment(XYZ a, XYZ b, LineProperties props) { StartPoint = a; EndPoint = b; LineProperties = props; EndParameter = a.DistanceTo(b); }
        public XYZ StartPoint { get; }
        public XYZ EndPoint { get; }
        public double StartParameter => 0;
        public double EndParameter { get; }
        public LineProperties LineProperties { get; }
        public void Dispose() { }
    }

    public class PolylineSegments : IDisposable
    {
        private readonly List<XYZ> _v;
        internal PolylineSegments(List<XYZ> v, LineProperties props, bool filled) { _v = v; LineProperties = props; IsFilled = filled; }
        public IList<XYZ> GetVertices() => _v.ToList();
        public double StartParameter => 0;
        public double EndParameter => _v.Zip(_v.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
        public bool IsFilled { get; }
        public LineProperties LineProperties { get; }
        public void Dispose() { }
    }

    public class CustomExporter : IDisposable
    {
        private readonly Document _doc;
        private readonly IExportContext _ctx;

        public CustomExporter(Document document, IExportContext context) { _doc = document; _ctx = context; }

        public bool IncludeGeometricObjects { get; set; } = true;
        public bool Export2DIncludingAnnotationObjects { get; set; }
        /// <summary>
        /// Never read by this stub, so setting it adds no pattern lines, unlike Revit, which
        /// exports them when it is true.
        /// </summary>
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>
        /// This stub never calls OnMaterial, OnLight, OnRPC or OnFaceSilhouette2D, all of which
        /// Revit can raise during an export.
        /// </summary>
        public void Export(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (!_ctx.Start()) return;
            try
            {
                if (_ctx.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                {
                    foreach (var e in new FilteredElementCollector(_doc, view.Id).ToElements())
                    {
                        if (_ctx.IsCanceled()) break;
                        try { ExportElement(view, _doc, e, ElementId.InvalidElementId, Transform.Identity); }
                        catch when (!ShouldStopOnError) { }
                    }
                }
                _ctx.OnViewEnd(view.Id);
            }
            finally
            {
                _ctx.Finish();
            }
        }

        public void Export(IList<ElementId> viewIds)
        {
            foreach (var id in viewIds) Export(_doc.GetElement(id) as View);
        }

        private bool Is2D => _ctx is IExportContext2D;

        private void ExportElement(View view, Document doc, Element e, ElementId linkId, Transform linkT)
        {
            var isAnnotation = e.Category?.CategoryType == CategoryType.Annotation || e is IndependentTag || e is Dimension || e is TextElement;
            if (isAnnotation && Is2D && !Export2DIncludingAnnotationObjects) return;
            ElementNode node = null;
            if (_ctx is IExportContext2D c2)
            {
                node = new ElementNode(doc, e.Id, linkId);
                if (c2.OnElementBegin2D(node) == RenderNodeAction.Skip) { c2.OnElementEnd2D(node); return; }
            }
            else if (_ctx.OnElementBegin(e.Id) == RenderNodeAction.Skip) { _ctx.OnElementEnd(e.Id); return; }

            if (e is RevitLinkInstance link && link.GetLinkDocument() is Document linked)
            {
                var t = link.GetTotalTransform();
                var ln = new LinkNode(t, linked, link.GetTypeId());
                if (_ctx.OnLinkBegin(ln) == RenderNodeAction.Proceed)
                    foreach (var le in new FilteredElementCollector(_doc, view.Id, link.Id).ToElements())
                        ExportElement(view, linked, le, link.Id, t);
                _ctx.OnLinkEnd(ln);
            }
            else
            {
                if (IncludeGeometricObjects)
                {
                    var geo = e.get_Geometry(new Options { View = view, ComputeReferences = true });
                    if (geo != null) ExportGeometry(view, geo, Transform.Identity, linkT);
                }
                if (isAnnotation) ExportText(view, e, linkT);
            }

            if (_ctx is IExportContext2D c2e) c2e.OnElementEnd2D(node);
            else _ctx.OnElementEnd(e.Id);
        }

        private XYZ Flat(View view, XYZ p)
        {
            if (!Is2D) return p;
            var n = view.ViewDirection;
            return p - n * (p - view.Origin).DotProduct(n);
        }

        private void ExportGeometry(View view, GeometryElement geo, Transform instanceT, Transform linkT)
        {
            var ctx = _ctx as IExportContextBase;
            // Every segment, polyline and curve is sent in black here, while Revit reports the
            // element's own line color.
            var props = new LineProperties(new Color(0, 0, 0));
            foreach (var o in geo)
            {
                switch (o)
                {
                    case GeometryInstance gi:
                        // The symbol id is always invalid here, whereas Revit gives the id of the
                        // instance's symbol.
                        var inode = new InstanceNode(gi.Transform, ElementId.InvalidElementId);
                        if (_ctx.OnInstanceBegin(inode) == RenderNodeAction.Proceed)
                            ExportGeometry(view, gi.GetSymbolGeometry(), instanceT.Multiply(gi.Transform), linkT);
                        _ctx.OnInstanceEnd(inode);
                        break;
                    case Solid s:
                        var full = linkT.Multiply(instanceT);
                        foreach (Face f in s.Faces)
                        {
                            var fn = new FaceNode(f);
                            if (_ctx.OnFaceBegin(fn) == RenderNodeAction.Proceed)
                            {
                                var m = (Mesh)f.Triangulate().Transformed(full);
                                _ctx.OnPolymesh(new PolymeshTopology(m));
                            }
                            _ctx.OnFaceEnd(fn);
                        }
                        if (_ctx is IExportContext2D c2)
                            foreach (Edge ed in s.Edges)
                            {
                                if (c2.OnFaceEdge2D(new FaceEdgeNode(ed, instanceT, linkT)) != RenderNodeAction.Proceed) continue;
                                var pts = ed.Tessellate().Select(p => Flat(view, full.OfPoint(p))).ToList();
                                if (pts[0].DistanceTo(pts[1]) < 1e-9) continue;
                                c2.OnLineSegment(new LineSegment(pts[0], pts[1], props));
                            }
                        break;
                    case Curve c when ctx != null && c.IsBound:
                        var world = c.CreateTransformed(linkT.Multiply(instanceT));
                        if (ctx.OnCurve(new CurveNode(world, new Color(0, 0, 0))) == RenderNodeAction.Proceed)
                        {
                            var pts = world.Tessellate().Select(p => Flat(view, p)).ToList();
                            if (pts.Count == 2) ctx.OnLineSegment(new LineSegment(pts[0], pts[1], props));
                            else ctx.OnPolylineSegments(new PolylineSegments(pts, props, false));
                        }
                        break;
                    case PolyLine pl when ctx != null:
                        var plw = (PolyLine)pl.Transformed(linkT.Multiply(instanceT));
                        if (ctx.OnPolyline(new PolylineNode(plw)) == RenderNodeAction.Proceed)
                            ctx.OnPolylineSegments(new PolylineSegments(plw.GetCoordinates().Select(p => Flat(view, p)).ToList(), props, false));
                        break;
                }
            }
        }

        private void ExportText(View view, Element e, Transform linkT)
        {
            if (!(_ctx is IExportContextBase ctx)) return;
            var scale = view.Scale;
            switch (e)
            {
                case IndependentTag tag:
                {
                    var type = _doc.GetElement(tag.GetTypeId());
                    var size = J.Dbl(type?.Data, "textSize", 2.5 / 304.8);
                    var (along, across, w, h) = tag.HeadFrame(view);
                    if (tag.HasLeader)
                        foreach (var r in tag.GetTaggedReferences())
                        {
                            var end = tag.GetLeaderEnd(r);
                            var pts = new List<XYZ> { tag.TagHeadPosition };
                            if (tag.HasLeaderElbow(r)) pts.Add(tag.GetLeaderElbow(r));
                            pts.Add(end);
                            ctx.OnPolylineSegments(new PolylineSegments(pts.Select(p => Flat(view, p)).ToList(), new LineProperties(new Color(0, 0, 0)), false));
                        }
                    ctx.OnText(new TextNode
                    {
                        Text = tag.TagText, Position = Flat(view, tag.TagHeadPosition), BaseDirection = along, UpDirection = across,
                        FontHeight = size, Width = w / scale, Height = h / scale, WidthScale = J.Dbl(type?.Data, "widthScale", 1.0),
                        FontName = J.Str(type?.Data, "textFont") ?? "Arial", IsBold = J.Bool(type?.Data, "bold"), IsItalic = J.Bool(type?.Data, "italic"),
                    });
                    break;
                }
                case TextElement te:
                    ctx.OnText(new TextNode
                    {
                        Text = te.Text, Position = Flat(view, te.Coord), BaseDirection = te.BaseDirection, UpDirection = te.UpDirection,
                        FontHeight = (te.TypeElement as LineAndTextAttrSymbol)?.TextSize ?? 2.5 / 304.8, Width = te.Width, Height = te.Height,
                        HorizontalAlignment = te.HorizontalAlignment, VerticalAlignment = te.VerticalAlignment,
                        FontName = (te.TypeElement as LineAndTextAttrSymbol)?.TextFont ?? "Arial", IsKeptReadable = J.Bool(te.Data, "keepReadable", true),
                    });
                    break;
                case Dimension d:
                {
                    var size = d.DimensionType?.TextSize ?? 2.5 / 304.8;
                    void Emit(string text, XYZ at)
                    {
                        ctx.OnText(new TextNode
                        {
                            Text = text, Position = Flat(view, at), BaseDirection = d.DimLine.Direction, UpDirection = view.ViewDirection.CrossProduct(d.DimLine.Direction).Normalize(),
                            FontHeight = size, Width = TextMetrics.Width(text, size, d.DimensionType?.WidthScale ?? 1), Height = TextMetrics.Height(text, size),
                            FontName = d.DimensionType?.TextFont ?? "Arial",
                        });
                    }
                    if (d.NumberOfSegments == 0) { if (d.ValueString != null) Emit(d.ValueString, d.TextPosition); }
                    else foreach (DimensionSegment s in d.Segments) Emit(s.ValueString, s.TextPosition);
                    break;
                }
            }
        }

        public void Dispose() { }
    }
}
