// Stand-in for Revit's API: references to elements and to their geometry (faces, edges, family
// instance reference planes), with stable representations that survive writing the model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Reference : APIObject
    {
        internal ElementId Eid;
        internal ElementId LinkedId = ElementId.InvalidElementId;
        internal string Key = "";
        internal XYZ Point;     // a point of the referenced geometry (host coordinates)
        internal XYZ Normal;    // plane normal for surfaces / reference planes, else null

        public Reference(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            Eid = element.Id;
            Point = ElementAnchor(element, out Normal);
        }

        private Reference() { }

        /// <summary>A reference to <paramref name="element"/> picked at <paramref name="point"/> (PickObject PointOnElement).</summary>
        internal static Reference AtPoint(Element element, XYZ point) => new Reference { Eid = element.Id, Point = point };

        internal static Reference ForGeometry(Element owner, string key, XYZ point, XYZ normal) =>
            new Reference { Eid = owner.Id, Key = key, Point = point, Normal = normal };

        internal Reference Transformed(Transform t) =>
            new Reference { Eid = Eid, LinkedId = LinkedId, Key = Key, Point = Point == null ? null : t.OfPoint(Point), Normal = Normal == null ? null : t.OfVector(Normal).Normalize() };

        internal bool SameAs(Reference other) =>
            other != null && other.Eid == Eid && other.LinkedId == LinkedId && other.Key == Key;

        public ElementId ElementId => Eid;
        public ElementId LinkedElementId => LinkedId;
        /// <summary>
        /// GlobalPoint is always set here: it is the picked point or, for a reference made from an
        /// element, the element's anchor from ElementAnchor. Revit fills it only for references
        /// from a pick or a ray hit and gives null otherwise.
        /// </summary>
        public XYZ GlobalPoint => Point;
        public ElementReferenceType ElementReferenceType =>
            Key.StartsWith("face:") ? ElementReferenceType.REFERENCE_TYPE_SURFACE
            : Key.StartsWith("edge:") || Key.StartsWith("ref:") ? ElementReferenceType.REFERENCE_TYPE_LINEAR
            : LinkedId != ElementId.InvalidElementId ? ElementReferenceType.REFERENCE_TYPE_INSTANCE
            : ElementReferenceType.REFERENCE_TYPE_NONE;

        public Reference CreateLinkReference(RevitLinkInstance linkInstance)
        {
            if (LinkedId != ElementId.InvalidElementId) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is already a link reference.");
            var t = linkInstance.GetTotalTransform();
            var r = Transformed(t);
            r.Eid = linkInstance.Id;
            r.LinkedId = Eid;
            return r;
        }

        public string ConvertToStableRepresentation(Document document)
        {
            var host = document.GetElement(Eid) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference's element is not in the document.");
            if (LinkedId != ElementId.InvalidElementId)
            {
                var linkDoc = (host as RevitLinkInstance)?.GetLinkDocument();
                var linked = linkDoc?.GetElement(LinkedId);
                return host.UniqueId + ":0:RVTLINK/" + (linked?.UniqueId ?? LinkedId.ToString()) + ":" + Key;
            }
            return host.UniqueId + ":" + Key;
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (string.IsNullOrEmpty(representation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation is empty.");
            var link = representation.IndexOf(":0:RVTLINK", StringComparison.Ordinal);
            if (link >= 0)
            {
                // "<link uid>:0:RVTLINK/<linked uid>:<key>" (as written here) or "<link uid>:0:RVTLINK:<linked id>:<key>".
                var hostUid = representation.Substring(0, link);
                var rest = representation.Substring(link + ":0:RVTLINK".Length);
                var byId = rest.StartsWith(":", StringComparison.Ordinal);
                rest = rest.Substring(1);
                var sep = rest.IndexOf(':');
                var linkedKey = sep < 0 ? rest : rest.Substring(0, sep);
                var key = sep < 0 ? "" : rest.Substring(sep + 1);
                var inst = document.GetElement(hostUid) as RevitLinkInstance ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The link instance was not found.");
                var linkDoc = inst.GetLinkDocument() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The link is not loaded.");
                var linked = (byId && long.TryParse(linkedKey, out var linkedId) ? linkDoc.GetElement(new ElementId(linkedId)) : linkDoc.GetElement(linkedKey))
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The linked element was not found.");
                return Resolve(linked, key).CreateLinkReference(inst);
            }
            var s = representation.IndexOf(':');
            var uid = s < 0 ? representation : representation.Substring(0, s);
            var k = s < 0 ? "" : representation.Substring(s + 1);
            var e = document.GetElement(uid) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element of the representation was not found.");
            return Resolve(e, k);
        }

        /// <summary>Rebuilds a reference of <paramref name="e"/> from its key (face:i, edge:i, ref:Type, or none).</summary>
        internal static Reference Resolve(Element e, string key)
        {
            if (string.IsNullOrEmpty(key)) return new Reference(e);
            if (key == "plane" && e is Level level) return level.GetPlaneReference();
            // Revit's own forms: "<n>:SURFACE" / "<n>:LINEAR" name geometry n of the element; a negative n
            // ("-9999:1", "0:LINEAR" of a curve element) names one of the element's own reference planes or its centre.
            var parts = key.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out var n))
            {
                if (n >= 0 && (parts[1] == "SURFACE" || parts[1] == "LINEAR"))
                {
                    var k = (parts[1] == "SURFACE" ? "face:" : "edge:") + n;
                    if (e.get_Geometry(new Options { ComputeReferences = true }) is GeometryElement g
                        && g.Flatten().OfType<Solid>().SelectMany(x => x.Faces.Cast<Face>().Select(f => f.Reference).Concat(x.Edges.Cast<Edge>().Select(ed => ed.Reference)))
                            .FirstOrDefault(r => r?.Key == k) is Reference found)
                        return found;
                }
                if (n < 0 || (n == 0 && parts[1] == "LINEAR" && e.LocationCurveValue != null) || (n >= 0 && parts[1] != "SURFACE" && parts[1] != "LINEAR"))
                {
                    var center = new Reference(e);
                    center.Key = key;
                    return center;
                }
            }
            if (key.StartsWith("ref:") && e is FamilyInstance fi && Enum.TryParse<FamilyInstanceReferenceType>(key.Substring(4), out var rt))
                return fi.GetReferences(rt).FirstOrDefault() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such reference.");
            var geo = e.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
            if (geo != null)
                foreach (var o in geo.Flatten())
                {
                    if (o is Point pt && pt.Reference?.Key == key) return pt.Reference;
                    if (o is Solid sol)
                    {
                        foreach (Face f in sol.Faces) if (f.Reference?.Key == key) return f.Reference;
                        foreach (Edge ed in sol.Edges) if (ed.Reference?.Key == key) return ed.Reference;
                    }
                    if (o is Curve c && c.Reference?.Key == key) return c.Reference;
                }
            throw new Autodesk.Revit.Exceptions.ArgumentException("The geometry of the representation was not found.");
        }

        internal static XYZ ElementAnchor(Element e, out XYZ normal)
        {
            normal = null;
            switch (e)
            {
                case Level lvl:
                    normal = XYZ.BasisZ;
                    return new XYZ(0, 0, lvl.Elevation);
                case Grid g when g.Curve is Line gl:
                    normal = XYZ.BasisZ.CrossProduct(gl.Direction).Normalize();
                    return gl.GetEndPoint(0);
                case Wall w when w.LocationCurveValue is Line wl:
                    normal = XYZ.BasisZ.CrossProduct(wl.Direction).Normalize();
                    return wl.Evaluate(0.5, true);
            }
            if (e.LocationPointValue is XYZ p) return p;
            if (e.LocationCurveValue is Curve c) return c.Evaluate(0.5, true);
            if (e is IndependentTag t) return t.TagHeadPosition;
            if (e is TextElement te) return te.Coord;
            var bb = e.get_BoundingBox(null);
            return bb == null ? XYZ.Zero : (bb.Min + bb.Max) / 2;
        }
    }

    public class ReferenceArray : APIObject, IEnumerable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public ReferenceArray() { }
        public void Append(Reference reference) => _items.Add(reference);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Reference get_Item(int index) => _items[index];
        internal List<Reference> Items => _items;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class LinkElementId : IEquatable<LinkElementId>
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; LinkInstanceId = ElementId.InvalidElementId; LinkedElementId = ElementId.InvalidElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { HostElementId = ElementId.InvalidElementId; LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
        public bool Equals(LinkElementId other) => other is not null && other.HostElementId == HostElementId && other.LinkInstanceId == LinkInstanceId && other.LinkedElementId == LinkedElementId;
        public override bool Equals(object obj) => obj is LinkElementId l && Equals(l);
        public override int GetHashCode() => HostElementId.GetHashCode() ^ (LinkInstanceId.GetHashCode() * 31) ^ (LinkedElementId.GetHashCode() * 17);
    }
}
