// Stand-in for Revit's API: family instances and MEP elements (ducts, pipes, conduits, flex, fittings),
// connectors and their connections. Solids come from the curve and size, or the instance's box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Instance : Element
    {
        internal Instance() { }
        public Transform GetTransform() => InstanceTransform;
        /// <summary>
        /// Returns the same transform as GetTransform. In Revit, GetTotalTransform also includes
        /// any transform that the family type carries, so there the two can differ.
        /// </summary>
        public Transform GetTotalTransform() => InstanceTransform;
        internal virtual Transform InstanceTransform
        {
            get
            {
                if (J.Obj(Data, "transform") is JObject t) return J.Tf(t);
                var r = J.Dbl(Data, "rotation");
                var tf = Transform.CreateRotation(XYZ.BasisZ, r);
                tf.Origin = LocationPointValue ?? XYZ.Zero;
                return tf;
            }
        }
    }

    public class FamilyInstance : Instance
    {
        internal FamilyInstance() { }
        internal override BuiltInCategory DefaultCategory => Symbol?.BuiltInCategoryValue ?? BuiltInCategory.INVALID;

        public FamilySymbol Symbol
        {
            get => Doc.GetElement(GetTypeId()) as FamilySymbol;
            set { Touch(); Data["typeId"] = value.Id.Value; }
        }
        public Element Host => Doc.GetElement(J.EId(Data, "hostId"));
        public bool Mirrored => J.Bool(Data, "mirrored");
        public bool HandFlipped => J.Bool(Data, "handFlipped");
        public bool FacingFlipped => J.Bool(Data, "facingFlipped");
        public XYZ HandOrientation => InstanceTransform.BasisX;
        public XYZ FacingOrientation => InstanceTransform.BasisY;
        public Level Level => Doc.GetElement(LevelId) as Level;

        internal override Transform InstanceTransform
        {
            get
            {
                var t = base.InstanceTransform;
                if (HandFlipped) t.BasisX = -t.BasisX;
                if (FacingFlipped) t.BasisY = -t.BasisY;
                return t;
            }
        }

        private MEPModel _mep;
        public MEPModel MEPModel
        {
            get
            {
                var cat = BuiltInCategoryValue;
                if (J.Str(Data, "partType") != null || cat == BuiltInCategory.OST_DuctFitting || cat == BuiltInCategory.OST_PipeFitting
                    || cat == BuiltInCategory.OST_ConduitFitting || cat == BuiltInCategory.OST_CableTrayFitting)
                    return _mep is MechanicalFitting ? _mep : (_mep = new MechanicalFitting(this));
                if (J.Arr(Data, "connectors") == null && cat != BuiltInCategory.OST_MechanicalEquipment && cat != BuiltInCategory.OST_DuctTerminal
                    && cat != BuiltInCategory.OST_DuctAccessory && cat != BuiltInCategory.OST_PipeAccessory && cat != BuiltInCategory.OST_PlumbingFixtures)
                    return null;
                return _mep ??= new MEPModel(this);
            }
        }

        /// <summary>Box of the family's symbol geometry, in the instance's own frame.</summary>
        internal BoundingBoxXYZ LocalBox
        {
            get
            {
                if (J.Box(J.Obj(Data, "localBox")) is BoundingBoxXYZ lb) return lb;
                if (J.Box(J.Obj(Data, "bbox")) is BoundingBoxXYZ wb)
                {
                    var inv = InstanceTransform.Inverse;
                    var o = View.WorldBox(wb, inv);
                    return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
                }
                return null;
            }
        }

        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            if (ViewSpecific && J.Box(J.Obj(Data, "bbox")) is BoundingBoxXYZ b) return b;
            var lb = LocalBox;
            if (lb == null) return base.ComputeBoundingBox(view);
            var o = View.WorldBox(lb, InstanceTransform);
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        internal override GeometryElement BuildGeometry(Options options)
        {
            var lb = LocalBox;
            if (lb == null) return null;
            var symbolSolid = Solid.Box(lb.Min, lb.Max, Transform.Identity, this);
            if (BendFace() is RevolvedFace bend) symbolSolid = symbolSolid.WithFace((Face)bend.Transformed(InstanceTransform.Inverse));
            var symbolKey = (Symbol?.UniqueId ?? "symbol") + ":geometry";
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(new GeometryObject[] { symbolSolid }), InstanceTransform, symbolKey) });
        }

        /// <summary>An elbow's bend: the surface revolved about the axis normal to its two connector directions,
        /// at the bend radius (its "Bend Radius" parameter, else one and a half connector sizes) from the first connector.</summary>
        private RevolvedFace BendFace()
        {
            if (J.Str(Data, "partType") != "Elbow" || !(MEPModel is MEPModel m)) return null;
            var cons = m.ConnectorManager.All().ToList();
            if (cons.Count < 2) return null;
            var d1 = cons[0].CoordinateSystem.BasisZ; var d2 = cons[1].CoordinateSystem.BasisZ;
            var axis = d1.CrossProduct(d2);
            if (axis.GetLength() < 1e-6) return null;
            var inward = (d2 - d1 * d2.DotProduct(d1)).Normalize();
            var size = cons[0].Shape == ConnectorProfileType.Round ? cons[0].Radius * 2 : Math.Max(cons[0].Width, cons[0].Height);
            var r = LookupParameter("Bend Radius") is Parameter p && p.StorageType == StorageType.Double && p.AsDouble() > 0 ? p.AsDouble() : size * 1.5;
            return new RevolvedFace { Origin = cons[0].Origin + inward * r, Axis = axis.Normalize() };
        }

        /// <summary>
        /// Revit returns the reference planes that the family itself defines with this type, and an
        /// empty list when the family defines none. This stub makes one reference from the
        /// instance's local box instead. The three centre types give a reference even when there is
        /// no box, and then use the origin as the centre.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            var t = InstanceTransform;
            var lb = LocalBox;
            var c = lb == null ? XYZ.Zero : (lb.Min + lb.Max) / 2;
            XYZ normal; XYZ local;
            switch (referenceType)
            {
                case FamilyInstanceReferenceType.CenterLeftRight: normal = t.BasisX; local = new XYZ(0, c.Y, c.Z); break;
                case FamilyInstanceReferenceType.CenterFrontBack: normal = t.BasisY; local = new XYZ(c.X, 0, c.Z); break;
                case FamilyInstanceReferenceType.CenterElevation: normal = t.BasisZ; local = new XYZ(c.X, c.Y, 0); break;
                case FamilyInstanceReferenceType.Left when lb != null: normal = t.BasisX; local = new XYZ(lb.Min.X, c.Y, c.Z); break;
                case FamilyInstanceReferenceType.Right when lb != null: normal = t.BasisX; local = new XYZ(lb.Max.X, c.Y, c.Z); break;
                case FamilyInstanceReferenceType.Front when lb != null: normal = t.BasisY; local = new XYZ(c.X, lb.Min.Y, c.Z); break;
                case FamilyInstanceReferenceType.Back when lb != null: normal = t.BasisY; local = new XYZ(c.X, lb.Max.Y, c.Z); break;
                case FamilyInstanceReferenceType.Bottom when lb != null: normal = t.BasisZ; local = new XYZ(c.X, c.Y, lb.Min.Z); break;
                case FamilyInstanceReferenceType.Top when lb != null: normal = t.BasisZ; local = new XYZ(c.X, c.Y, lb.Max.Z); break;
                default: return new List<Reference>();
            }
            return new List<Reference> { Reference.ForGeometry(this, "ref:" + referenceType, t.OfPoint(local), normal.Normalize()) };
        }

        internal override IEnumerable<Parameter> BoundParameters()
        {
            foreach (var p in base.BoundParameters()) yield return p;
            yield return Parameter.Bound(this, BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, null, () => GetTypeId(), null);
            if (Level is Level lvl && LocationPointValue is XYZ pt)
                yield return Parameter.Bound(this, BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double, "length",
                    () => pt.Z - lvl.Elevation, v => Data["point"] = J.Of(new XYZ(pt.X, pt.Y, lvl.Elevation + (double)v)));
            if (LevelId != ElementId.InvalidElementId)
                yield return Parameter.Bound(this, BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", StorageType.ElementId, null, () => LevelId, null);
        }

        internal override void OnElementDeleted(long id)
        {
            base.OnElementDeleted(id);
        }
    }

    public class AnnotationSymbol : FamilyInstance
    {
        internal AnnotationSymbol() { }
        public IList<Leader> GetLeaders() => Leader.Read(this);
    }

    public class HostObject : Element
    {
        internal HostObject() { }
    }

    public class HostObjAttributes : ElementType
    {
        internal HostObjAttributes() { }
    }

    public class MEPSystem : Element
    {
        internal MEPSystem() { }
    }

    public class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }
        public MEPSystemClassification SystemClassification => J.Enum(Data, "systemClassification", MEPSystemClassification.UndefinedSystemClassification);
        internal string Abbreviation => J.Str(Data, "abbreviation") ?? "";
    }

    public class MEPCurveType : HostObjAttributes
    {
        internal MEPCurveType() { }
        public ConnectorProfileType Shape => J.Enum(Data, "shape", this is DuctType || this is FlexDuctType ? ConnectorProfileType.Rectangular : ConnectorProfileType.Round);
        public FamilySymbol Elbow
        {
            get => Doc.GetElement(J.EId(Data, "elbowId")) as FamilySymbol;
            set { Touch(); Data["elbowId"] = value.Id.Value; }
        }
        public FamilySymbol Union
        {
            get => Doc.GetElement(J.EId(Data, "unionId")) as FamilySymbol;
            set { Touch(); Data["unionId"] = value.Id.Value; }
        }
        public RoutingPreferenceManager RoutingPreferenceManager => new RoutingPreferenceManager(this);
    }

    public class MEPCurve : HostObject
    {
        internal MEPCurve() { }

        internal virtual BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        internal bool IsRound => J.Dbl(Data, "width") <= 0 && J.Dbl(Data, "diameter") > 0
            || (J.Dbl(Data, "width") <= 0 && TypeElement is MEPCurveType t && t.Shape == ConnectorProfileType.Round);

        public double Diameter
        {
            get => IsRound ? J.Dbl(Data, "diameter") : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is not round.");
            set { Touch(); Data["diameter"] = value; }
        }
        public double Width
        {
            get => IsRound ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is round.") : J.Dbl(Data, "width");
            set { Touch(); Data["width"] = value; }
        }
        public double Height
        {
            get => IsRound ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is round.") : J.Dbl(Data, "height");
            set { Touch(); Data["height"] = value; }
        }
        public Level ReferenceLevel
        {
            get => Doc.GetElement(LevelId) as Level;
            set { Touch(); Data["levelId"] = value.Id.Value; }
        }
        public MEPSystem MEPSystem => Doc.GetElement(J.EId(Data, "systemId")) as MEPSystem;
        internal MEPSystemType SystemType => Doc.GetElement(J.EId(Data, "systemTypeId")) as MEPSystemType;

        private ConnectorManager _cm;
        public ConnectorManager ConnectorManager => _cm ??= new ConnectorManager(this);

        internal (double W, double H) Section
        {
            get
            {
                if (IsRound) { var d = J.Dbl(Data, "diameter"); return (d, d); }
                return (J.Dbl(Data, "width"), J.Dbl(Data, "height"));
            }
        }

        internal Transform CurveFrame(Curve c)
        {
            var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
            var x = (b - a).Normalize();
            var y = Math.Abs(x.Z) > 0.999 ? XYZ.BasisX.CrossProduct(x).Normalize() : XYZ.BasisZ.CrossProduct(x).Normalize();
            var z = x.CrossProduct(y);
            var t = Transform.Identity;
            t.Origin = a; t.BasisX = x; t.BasisY = y; t.BasisZ = z;
            return t;
        }

        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            var c = LocationCurveValue;
            if (c == null) return base.ComputeBoundingBox(view);
            var (w, h) = Section;
            if (w <= 0) w = 1.0 / 12; if (h <= 0) h = w;
            var len = c.GetEndPoint(0).DistanceTo(c.GetEndPoint(1));
            var o = View.WorldBox(new BoundingBoxXYZ { Min = new XYZ(0, -w / 2, -h / 2), Max = new XYZ(len, w / 2, h / 2), Transform = CurveFrame(c) });
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        internal override GeometryElement BuildGeometry(Options options)
        {
            var c = LocationCurveValue;
            if (c == null) return null;
            var (w, h) = Section;
            if (w <= 0) w = 1.0 / 12; if (h <= 0) h = w;
            var len = c.GetEndPoint(0).DistanceTo(c.GetEndPoint(1));
            var solid = Solid.Box(new XYZ(0, -w / 2, -h / 2), new XYZ(len, w / 2, h / 2), CurveFrame(c), this);
            var centre = c.Clone();
            centre.Ref = new Reference(this);
            return new GeometryElement(options.IncludeNonVisibleObjects ? new GeometryObject[] { solid, centre } : new GeometryObject[] { solid });
        }

        internal override IEnumerable<Parameter> BoundParameters()
        {
            foreach (var p in base.BoundParameters()) yield return p;
            yield return Parameter.Bound(this, BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, null, () => GetTypeId(), null);
            if (IsRound)
                yield return Parameter.Bound(this, DiameterParameter, "Diameter", StorageType.Double, "length", () => J.Dbl(Data, "diameter"), v => Data["diameter"] = (double)v);
            else
            {
                yield return Parameter.Bound(this, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double, "length", () => J.Dbl(Data, "width"), v => Data["width"] = (double)v);
                yield return Parameter.Bound(this, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double, "length", () => J.Dbl(Data, "height"), v => Data["height"] = (double)v);
            }
            yield return Parameter.Bound(this, BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, "length", () => LocationCurveValue?.Length ?? 0, null);
            yield return Parameter.Bound(this, BuiltInParameter.RBS_CALCULATED_SIZE, "Size", StorageType.String, null, SizeText, null);
            if (ReferenceLevel is Level lvl && LocationCurveValue is Curve c)
            {
                yield return Parameter.Bound(this, BuiltInParameter.RBS_OFFSET_PARAM, "Middle Elevation", StorageType.Double, "length",
                    () => c.Evaluate(0.5, true).Z - lvl.Elevation, v => MoveVertically((double)v + lvl.Elevation - c.Evaluate(0.5, true).Z));
                yield return Parameter.Bound(this, BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId, null, () => LevelId, null);
            }
            if (SystemType is MEPSystemType st)
            {
                yield return Parameter.Bound(this, this is Plumbing.Pipe || this is Plumbing.FlexPipe ? BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM : BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
                    "System Type", StorageType.ElementId, null, () => st.Id, v => Data["systemTypeId"] = ((ElementId)v).Value);
                yield return Parameter.Bound(this, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String, null,
                    () => Units.Spaced(st.SystemClassification.ToString()), null);
                yield return Parameter.Bound(this, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, "System Abbreviation", StorageType.String, null, () => st.Abbreviation, null);
                yield return Parameter.Bound(this, BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, "System Abbreviation", StorageType.String, null, () => st.Abbreviation, null);
                yield return Parameter.Bound(this, BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String, null,
                    () => J.Str(Data, "systemName") ?? MEPSystem?.Name ?? st.Abbreviation + " 1", null);
            }
        }

        private string SizeText()
        {
            var (w, h) = Section;
            string Mm(double ft) => Math.Round(ft * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return IsRound ? Mm(w) + "ø" : Mm(w) + "x" + Mm(h);
        }

        private void MoveVertically(double dz)
        {
            var c = LocationCurveValue;
            Data["curve"] = J.Of(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, dz))));
        }

        internal static JObject NewCurveRecord(string cls, BuiltInCategory cat, Document doc, ElementId typeId, ElementId systemTypeId, ElementId levelId, XYZ start, XYZ end)
        {
            var type = doc.GetElement(typeId) as MEPCurveType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a curve type of this kind.");
            if (!(doc.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var rec = new JObject
            {
                ["class"] = cls, ["category"] = cat.ToString(), ["typeId"] = typeId.Value, ["levelId"] = levelId.Value,
                ["curve"] = J.Of(Line.CreateBound(start, end)),
            };
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId) rec["systemTypeId"] = systemTypeId.Value;
            if (type.Shape == ConnectorProfileType.Round) rec["diameter"] = J.Dbl(type.Data, "defaultDiameter", 100 / 304.8);
            else { rec["width"] = J.Dbl(type.Data, "defaultWidth", 300 / 304.8); rec["height"] = J.Dbl(type.Data, "defaultHeight", 200 / 304.8); }
            return rec;
        }
    }

    public class MEPModel : APIObject
    {
        internal readonly FamilyInstance Owner;
        internal MEPModel(FamilyInstance owner) { Owner = owner; }
        private ConnectorManager _cm;
        public ConnectorManager ConnectorManager => _cm ??= new ConnectorManager(Owner);
        public ConnectorSet ConnectorSet => ConnectorManager.Connectors;
    }

    public class ConnectorManager : APIObject
    {
        internal readonly Element Owner;
        internal ConnectorManager(Element owner) { Owner = owner; }

        public ConnectorSet Connectors
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var c in All()) set.Insert(c);
                return set;
            }
        }
        public ConnectorSet UnusedConnectors
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var c in All().Where(c => !c.IsConnected)) set.Insert(c);
                return set;
            }
        }
        public Connector Lookup(int index) => All().FirstOrDefault(c => c.Id == index);

        internal IEnumerable<Connector> All()
        {
            if (Owner is MEPCurve curve && curve.LocationCurveValue != null && J.Arr(curve.Data, "connectors") == null)
            {
                yield return new Connector(Owner, 0, null);
                yield return new Connector(Owner, 1, null);
                yield break;
            }
            if (Owner is FabricationPart fp && J.Arr(fp.Data, "connectors") == null && fp.LocationCurveValue != null)
            {
                yield return new Connector(Owner, 0, null);
                yield return new Connector(Owner, 1, null);
                yield break;
            }
            if (J.Arr(Owner.Data, "connectors") is JArray arr)
                foreach (var rec in arr.OfType<JObject>()) yield return new Connector(Owner, J.Int(rec, "id"), rec);
        }
    }

    public class ConnectorSet : APIObject, IEnumerable
    {
        private readonly List<Connector> _items = new List<Connector>();
        public ConnectorSet() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Connector connector) { if (!_items.Any(c => c.SameAs(connector))) _items.Add(connector); }
        public bool Contains(Connector connector) => _items.Any(c => c.SameAs(connector));
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(_items);
    }

    public class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> _items;
        private int _i = -1;
        internal ConnectorSetIterator(List<Connector> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    public class Connector : APIObject
    {
        private readonly Element _owner;
        private readonly JObject _rec;      // null for a curve's end connectors
        internal Connector(Element owner, int id, JObject rec) { _owner = owner; Id = id; _rec = rec; }

        public int Id { get; }
        public Element Owner => _owner;
        internal bool SameAs(Connector o) => o != null && o._owner.Id == _owner.Id && o.Id == Id && o._owner.Document == _owner.Document;

        private Curve OwnerCurve => _rec == null ? _owner.LocationCurveValue : null;

        public XYZ Origin
        {
            get
            {
                if (OwnerCurve is Curve c) return c.GetEndPoint(Id == 0 ? 0 : 1);
                var p = J.Xyz(_rec, "origin") ?? XYZ.Zero;
                return J.Bool(_rec, "local") && _owner is Instance inst ? inst.GetTotalTransform().OfPoint(p) : p;
            }
        }

        public Transform CoordinateSystem
        {
            get
            {
                XYZ z;
                if (OwnerCurve is Curve c)
                {
                    var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                    z = Id == 0 ? -d : d;
                }
                else
                {
                    z = (J.Xyz(_rec, "direction") ?? XYZ.BasisZ).Normalize();
                    if (J.Bool(_rec, "local") && _owner is Instance inst) z = inst.GetTotalTransform().OfVector(z).Normalize();
                }
                var x = Math.Abs(z.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
                return t;
            }
        }

        public ConnectorType ConnectorType => _rec == null ? ConnectorType.End : J.Enum(_rec, "type", ConnectorType.End);
        public ConnectorProfileType Shape
        {
            get
            {
                if (_rec != null) return J.Enum(_rec, "shape", ConnectorProfileType.Round);
                if (_owner is MEPCurve m) return m.IsRound ? ConnectorProfileType.Round : (m.TypeElement as MEPCurveType)?.Shape == ConnectorProfileType.Oval ? ConnectorProfileType.Oval : ConnectorProfileType.Rectangular;
                if (_owner is FabricationPart fp) return fp.Shape;
                return ConnectorProfileType.Round;
            }
        }
        public Domain Domain
        {
            get
            {
                if (_rec != null) return J.Enum(_rec, "domain", Domain.DomainHvac);
                if (_owner is Plumbing.Pipe || _owner is Plumbing.FlexPipe) return Domain.DomainPiping;
                if (_owner is Electrical.Conduit || _owner is Electrical.CableTray) return Domain.DomainCableTrayConduit;
                return Domain.DomainHvac;
            }
        }
        public FlowDirectionType Direction => _rec == null ? FlowDirectionType.Bidirectional : J.Enum(_rec, "flow", FlowDirectionType.Bidirectional);

        public double Radius
        {
            get
            {
                // A connector with its own record gives its stored value whatever its shape. A
                // fabrication part gives half its width with no shape check. Revit's
                // Connector.Radius throws when the connector is not round.
                if (_rec != null) return J.Dbl(_rec, "radius");
                if (_owner is MEPCurve m && m.IsRound) return m.Section.W / 2;
                if (_owner is FabricationPart fp) return fp.SizeW / 2;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not round.");
            }
        }
        public double Width
        {
            get
            {
                // As with Radius, a stored record or a fabrication part answers without a shape
                // check. Revit throws for Width and Height on a round connector.
                if (_rec != null) return J.Dbl(_rec, "width");
                if (_owner is MEPCurve m && !m.IsRound) return m.Section.W;
                if (_owner is FabricationPart fp) return fp.SizeW;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is round.");
            }
        }
        public double Height
        {
            get
            {
                if (_rec != null) return J.Dbl(_rec, "height");
                if (_owner is MEPCurve m && !m.IsRound) return m.Section.H;
                if (_owner is FabricationPart fp) return fp.SizeH;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is round.");
            }
        }

        public MEPSystem MEPSystem => _owner is MEPCurve m ? m.MEPSystem : _owner.Doc.GetElement(J.EId(_rec, "systemId")) as MEPSystem;

        public FabricationConnectorInfo GetFabricationConnectorInfo() =>
            _owner is FabricationPart ? new FabricationConnectorInfo(J.Int(_rec, "bodyConnectorId", Id)) : null;

        private IEnumerable<JObject> Links() =>
            (J.Arr(_owner.Data, "connections") ?? new JArray()).OfType<JObject>().Where(c => J.Int(c, "connector") == Id);

        public bool IsConnected => Links().Any(l => _owner.Doc.GetElement(J.EId(l, "element")) != null);

        /// <summary>
        /// Only the physical links stored in the owner's connections list are listed. Revit's
        /// AllRefs can also hold logical references, such as a connector owned by the element's MEP
        /// system.
        /// </summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var l in Links())
                {
                    var other = _owner.Doc.GetElement(J.EId(l, "element"));
                    var cm = ConnectorManagerOf(other);
                    var c = cm?.All().FirstOrDefault(x => x.Id == J.Int(l, "other"));
                    if (c != null) set.Insert(c);
                }
                return set;
            }
        }

        internal static ConnectorManager ConnectorManagerOf(Element e) =>
            e switch
            {
                MEPCurve m => m.ConnectorManager,
                FamilyInstance fi => fi.MEPModel?.ConnectorManager,
                FabricationPart fp => fp.ConnectorManager,
                _ => null,
            };

        public bool IsConnectedTo(Connector connector) => AllRefs.Contains(connector);

        public void ConnectTo(Connector connector)
        {
            if (IsConnectedTo(connector)) return;
            Link(this, connector);
        }

        public void DisconnectFrom(Connector connector)
        {
            _owner.Touch(); connector._owner.Touch();
            foreach (var l in Links().Where(l => J.Id(l, "element") == connector._owner.Id.Value && J.Int(l, "other") == connector.Id).ToList()) l.Remove();
            foreach (var l in connector.Links().Where(l => J.Id(l, "element") == _owner.Id.Value && J.Int(l, "other") == Id).ToList()) l.Remove();
        }

        internal static void Link(Connector a, Connector b)
        {
            a._owner.Touch(); b._owner.Touch();
            J.Arr(a._owner.Data, "connections", true).Add(new JObject { ["connector"] = a.Id, ["element"] = b._owner.Id.Value, ["other"] = b.Id });
            J.Arr(b._owner.Data, "connections", true).Add(new JObject { ["connector"] = b.Id, ["element"] = a._owner.Id.Value, ["other"] = a.Id });
        }
    }

    public class InsulationLiningBase : Element
    {
        internal InsulationLiningBase() { }
        public ElementId HostElementId => J.EId(Data, "hostId");
        public double Thickness
        {
            get => J.Dbl(Data, "thickness");
            set { Touch(); Data["thickness"] = value; }
        }

        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            var host = Doc.GetElement(HostElementId);
            var bb = host?.get_BoundingBox(view);
            if (bb == null) return null;
            var t = Thickness;
            // The host's box is grown outward by the thickness for insulation and lining alike. In
            // Revit, a duct lining lies inside the duct.
            return new BoundingBoxXYZ { Min = bb.Min - new XYZ(t, t, t), Max = bb.Max + new XYZ(t, t, t) };
        }

        internal override GeometryElement BuildGeometry(Options options)
        {
            var bb = ComputeBoundingBox(null);
            return bb == null ? null : new GeometryElement(new GeometryObject[] { Solid.Box(bb.Min, bb.Max, Transform.Identity, this) });
        }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId) =>
            document.AllElements.Where(e => (e is DuctInsulation || e is Plumbing.PipeInsulation) && J.Id(e.Data, "hostId") == elementId.Value).Select(e => e.Id).ToList();

        public static ICollection<ElementId> GetLiningIds(Document document, ElementId elementId) =>
            document.AllElements.Where(e => e is DuctLining && J.Id(e.Data, "hostId") == elementId.Value).Select(e => e.Id).ToList();
    }

    public class RoutingPreferenceManager : APIObject
    {
        private readonly MEPCurveType _type;
        internal RoutingPreferenceManager(MEPCurveType type) { _type = type; }
        private IEnumerable<JObject> Rules(RoutingPreferenceRuleGroupType g) =>
            (J.Obj(_type.Data, "routing")?[g.ToString()] as JArray ?? new JArray()).OfType<JObject>();
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Rules(groupType).Count();
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => new RoutingPreferenceRule(Rules(groupType).ElementAt(index));
    }

    public class RoutingPreferenceRule : APIObject
    {
        private readonly JObject _rec;
        internal RoutingPreferenceRule(JObject rec) { _rec = rec; }
        public string Description => J.Str(_rec, "description") ?? "";
        public ElementId MEPPartId => J.EId(_rec, "partId");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        internal Duct() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctCurves;
        public DuctType DuctType
        {
            get => TypeElement as DuctType;
            set { Touch(); Data["typeId"] = value.Id.Value; }
        }
        internal override IEnumerable<Parameter> BoundParameters()
        {
            foreach (var p in base.BoundParameters()) yield return p;
            if (Data["flow"] != null)
                yield return Parameter.Bound(this, BuiltInParameter.RBS_DUCT_FLOW_PARAM, "Flow", StorageType.Double, "airflow", () => J.Dbl(Data, "flow"), v => Data["flow"] = (double)v);
        }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(ductTypeId) is DuctType)) throw new Autodesk.Revit.Exceptions.ArgumentException("ductTypeId is not a duct type.");
            return (Duct)document.AddElement(NewCurveRecord("Duct", BuiltInCategory.OST_DuctCurves, document, ductTypeId, systemTypeId, levelId, startPoint, endPoint));
        }
    }

    public class FlexDuct : MEPCurve
    {
        internal FlexDuct() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexDuctCurves;
        public FlexDuctType FlexDuctType
        {
            get => TypeElement as FlexDuctType;
            set { Touch(); Data["typeId"] = value.Id.Value; }
        }
    }

    public class DuctType : MEPCurveType { internal DuctType() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctCurves; }
    public class FlexDuctType : MEPCurveType { internal FlexDuctType() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexDuctCurves; }
    public class DuctInsulation : InsulationLiningBase { internal DuctInsulation() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctInsulations; }
    public class DuctLining : InsulationLiningBase { internal DuctLining() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctLinings; }
    public class MechanicalSystemType : MEPSystemType { internal MechanicalSystemType() { } }
    public class MechanicalSystem : MEPSystem { internal MechanicalSystem() { } }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(FamilyInstance owner) : base(owner) { }
        public PartType PartType => J.Enum(Owner.Data, "partType", J.Enum(Owner.Symbol?.Family?.Data, "partType", PartType.Undefined));
    }

    public static class MechanicalUtils
    {
        /// <summary>Splits the duct at <paramref name="ptBreak"/>: the original keeps the start part, the new duct takes the rest and the end connection.</summary>
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak)
        {
            var duct = document.GetElement(ductId) as MEPCurve ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ductId is not a duct.");
            return CurveSplitter.Split(duct, ptBreak);
        }
    }
}

namespace Autodesk.Revit.DB
{
    internal static class CurveSplitter
    {
        public static ElementId Split(Element curveElement, XYZ point)
        {
            var c = curveElement.LocationCurveValue as Line ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a straight curve element.");
            var proj = c.Project(point);
            var p = proj.XYZPoint;
            var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
            var tol = 1.0 / 256.0;
            if (proj.Distance > 1e-6 || p.DistanceTo(a) < tol || p.DistanceTo(b) < tol)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the curve, or too close to its ends.");
            var doc = curveElement.Document;
            curveElement.Touch();
            var rec = (JObject)curveElement.Data.DeepClone();
            rec.Remove("id"); rec.Remove("uniqueId"); rec.Remove("connections"); rec.Remove("mark");
            rec["curve"] = J.Of(Line.CreateBound(p, b));
            curveElement.Data["curve"] = J.Of(Line.CreateBound(a, p));
            var created = doc.AddElement(rec);
            // The end connection moves to the new piece.
            var oldEnd = Connector.ConnectorManagerOf(curveElement).All().First(x => x.Id == 1);
            foreach (Connector other in oldEnd.AllRefs)
            {
                oldEnd.DisconnectFrom(other);
                Connector.Link(Connector.ConnectorManagerOf(created).All().First(x => x.Id == 1), other);
            }
            return created.Id;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        internal Pipe() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeCurves;
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        public PipeType PipeType => TypeElement as PipeType;

        internal override IEnumerable<Parameter> BoundParameters()
        {
            foreach (var p in base.BoundParameters()) yield return p;
            yield return Parameter.Bound(this, BuiltInParameter.RBS_PIPE_SLOPE, "Slope", StorageType.Double, "slope", () =>
            {
                var c = LocationCurveValue;
                if (c == null) return 0.0;
                var d = c.GetEndPoint(1) - c.GetEndPoint(0);
                var run = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                return run < 1e-9 ? 0.0 : Math.Abs(d.Z) / run;
            }, null);
            if (SystemType != null)
                yield return Parameter.Bound(this, BuiltInParameter.RBS_PIPE_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => SystemType.Id, null);
        }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(pipeTypeId) is PipeType)) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            return (Pipe)document.AddElement(NewCurveRecord("Pipe", BuiltInCategory.OST_PipeCurves, document, pipeTypeId, systemTypeId, levelId, startPoint, endPoint));
        }
    }

    public class FlexPipe : MEPCurve
    {
        internal FlexPipe() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexPipeCurves;
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
    }

    public class PipeType : MEPCurveType { internal PipeType() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeCurves; }
    public class FlexPipeType : MEPCurveType { internal FlexPipeType() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexPipeCurves; }
    public class PipeInsulation : InsulationLiningBase { internal PipeInsulation() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeInsulations; }
    public class PipingSystemType : MEPSystemType { internal PipingSystemType() { } }
    public class PipingSystem : MEPSystem { internal PipingSystem() { } }

    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) =>
            CurveSplitter.Split(document.GetElement(pipeId) as MEPCurve ?? throw new Autodesk.Revit.Exceptions.ArgumentException("pipeId is not a pipe."), ptBreak);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        internal Conduit() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Conduit;
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        internal override IEnumerable<Parameter> BoundParameters()
        {
            foreach (var p in base.BoundParameters()) yield return p;
            if (TypeElement is ConduitType t && t.Data["bendRadius"] != null)
                yield return Parameter.Bound(this, BuiltInParameter.RBS_CONDUIT_BEND_RADIUS_PARAM, "Bend Radius", StorageType.Double, "length", () => J.Dbl(t.Data, "bendRadius"), null);
        }

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (!(document.GetElement(conduitTypeId) is ConduitType)) throw new Autodesk.Revit.Exceptions.ArgumentException("conduitTypeId is not a conduit type.");
            return (Conduit)document.AddElement(NewCurveRecord("Conduit", BuiltInCategory.OST_Conduit, document, conduitTypeId, null, levelId, startPoint, endPoint));
        }
    }

    public class CableTray : MEPCurve { internal CableTray() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CableTray; }
    public class CableTrayType : MEPCurveType { internal CableTrayType() { } internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CableTray; }

    public class ConduitType : MEPCurveType
    {
        internal ConduitType() { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Conduit;
        public bool IsWithFitting => J.Bool(Data, "withFitting", true);
    }

    public class ConduitSize : APIObject
    {
        internal ConduitSize(JObject r)
        {
            NominalDiameter = J.Dbl(r, "nominal"); InnerDiameter = J.Dbl(r, "inner"); OuterDiameter = J.Dbl(r, "outer"); BendRadius = J.Dbl(r, "bendRadius");
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public double BendRadius { get; }
    }

    public class ConduitSizes : APIObject, IEnumerable<ConduitSize>
    {
        private readonly List<ConduitSize> _items;
        internal ConduitSizes(IEnumerable<ConduitSize> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<ConduitSize> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConduitSizeSettings : APIObject, IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private readonly Dictionary<string, ConduitSizes> _items = new Dictionary<string, ConduitSizes>();
        private ConduitSizeSettings(Document doc)
        {
            if (J.Obj(doc.Header, "conduitSizes") is JObject o)
                foreach (var kv in o)
                    _items[kv.Key] = new ConduitSizes((kv.Value as JArray ?? new JArray()).OfType<JObject>().Select(r => new ConduitSize(r)));
        }
        public static ConduitSizeSettings GetConduitSizeSettings(Document document) => new ConduitSizeSettings(document);
        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Wire : MEPCurve { internal Wire() { } }
}
