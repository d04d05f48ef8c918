// Stand-in for Revit's API: Element and its parameters, categories and locations, backed by a JSON
// element record of the model file (MODEL-FORMAT.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        internal Document Doc;
        internal JObject Data;
        private ElementId _id;

        internal Element() { }

        internal void Attach(Document doc, JObject data)
        {
            Doc = doc;
            Data = data;
            _id = new ElementId((long)data["id"]);
        }

        internal void Touch() => Doc.MarkModified(this);

        public Document Document => Doc;
        public ElementId Id => _id;
        public bool IsValidObject => Doc != null && Doc.IsAlive(this);
        public string UniqueId => J.Str(Data, "uniqueId") ?? ("6f1c4e2a-0b5d-4c1e-9a7f-" + StableHash(Doc.Title).ToString("x8") + "-" + Id.Value.ToString("x8"));

        private static uint StableHash(string s)
        {
            uint h = 2166136261;
            foreach (var c in s ?? "") { h ^= c; h *= 16777619; }
            return h;
        }

        public virtual string Name
        {
            get => J.Str(Data, "name") ?? DefaultName();
            set { Touch(); Data["name"] = value; }
        }
        internal virtual string DefaultName() => this is ElementType ? "" : TypeElement?.Name ?? "";

        public Category Category => Doc.CategoryOf(Data) ?? Doc.CategoryOf(DefaultCategory);
        internal virtual BuiltInCategory DefaultCategory => BuiltInCategory.INVALID;
        internal BuiltInCategory BuiltInCategoryValue => Category is Category c ? (BuiltInCategory)c.Id.Value : BuiltInCategory.INVALID;

        public ElementId LevelId => J.EId(Data, "levelId");
        public ElementId OwnerViewId => J.EId(Data, "ownerViewId");
        public bool ViewSpecific => J.Id(Data, "ownerViewId") >= 0;
        public WorksetId WorksetId => new WorksetId(J.Int(Data, "worksetId", 0));

        public ElementId GetTypeId() => J.EId(Data, "typeId");
        internal ElementType TypeElement => Doc.GetElement(GetTypeId()) as ElementType;

        public Location Location
        {
            get
            {
                if (J.Obj(Data, "curve") != null) return new LocationCurve(this);
                if (J.Xyz(Data, "point") != null) return new LocationPoint(this);
                return null;
            }
        }

        internal Curve LocationCurveValue => J.Curve(J.Obj(Data, "curve"));
        internal XYZ LocationPointValue => J.Xyz(Data, "point");

        public bool IsHidden(View view) => view != null && J.Ids(view.Data, "hiddenElements").Contains(Id.Value);

        // ---- parameters ----
        public ParameterSet Parameters
        {
            get
            {
                var set = new ParameterSet();
                foreach (var p in AllParameters()) set.Add(p);
                return set;
            }
        }

        internal IEnumerable<Parameter> AllParameters()
        {
            var bound = BoundParameters().ToList();
            foreach (var p in bound) yield return p;
            if (J.Arr(Data, "parameters") is JArray arr)
                foreach (var rec in arr.OfType<JObject>())
                {
                    var p = new Parameter(this, rec);
                    if (bound.Any(b => b.Bip != BuiltInParameter.INVALID && b.Bip == p.Bip)) continue;
                    yield return p;
                }
        }

        internal virtual IEnumerable<Parameter> BoundParameters()
        {
            yield return Parameter.Bound(this, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, null,
                () => J.Str(Data, "comments"), v => Data["comments"] = (string)v);
            yield return Parameter.Bound(this, BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, null,
                () => J.Str(Data, "mark"), v => Data["mark"] = (string)v);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.INVALID) return null;
            var bound = BoundParameters().FirstOrDefault(p => p.Bip == parameterId && p.Present);
            if (bound != null) return bound;
            if (J.Arr(Data, "parameters") is JArray arr)
                foreach (var rec in arr.OfType<JObject>())
                    if (Parameter.BipOf(rec) == parameterId) return new Parameter(this, rec);
            return null;
        }

        public Parameter LookupParameter(string name) =>
            AllParameters().FirstOrDefault(p => p.Present && string.Equals(p.Definition.Name, name, StringComparison.Ordinal));

        internal double ParamDouble(BuiltInParameter bip, double dflt = 0) => get_Parameter(bip) is Parameter p && p.StorageType == StorageType.Double ? p.AsDouble() : dflt;

        // ---- geometry ----
        public BoundingBoxXYZ get_BoundingBox(View view) => ComputeBoundingBox(view);

        internal virtual BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            if (J.Box(J.Obj(Data, "bbox")) is BoundingBoxXYZ b) return b;
            var geo = BuildGeometry(new Options { View = view });
            return geo?.ComputeBox();
        }

        public GeometryElement get_Geometry(Options options) => BuildGeometry(options ?? new Options());

        internal virtual GeometryElement BuildGeometry(Options options)
        {
            var box = J.Box(J.Obj(Data, "bbox"));
            if (box == null) return null;
            return new GeometryElement(new GeometryObject[] { Solid.Box(box.Min, box.Max, Transform.Identity, this) });
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            // A null reference gives null in this stub, while Revit throws an
            // ArgumentNullException.
            if (reference == null) return null;
            var geo = get_Geometry(new Options { ComputeReferences = true });
            if (geo == null) return null;
            foreach (var o in geo.Flatten())
            {
                if (o is Solid s)
                {
                    foreach (Face f in s.Faces) if (f.Reference != null && f.Reference.SameAs(reference)) return f;
                    foreach (Edge e in s.Edges) if (e.Reference != null && e.Reference.SameAs(reference)) return e;
                }
                if (o is Curve c && c.Reference != null && c.Reference.SameAs(reference)) return c;
            }
            return null;
        }

        // ---- extensible storage ----
        public Entity GetEntity(Schema schema)
        {
            // A null schema gives an empty Entity in this stub, while Revit throws an
            // ArgumentNullException.
            if (schema == null) return new Entity();
            var rec = J.Obj(Data, "entities")?[schema.GUID.ToString()] as JObject;
            return rec == null ? new Entity() : new Entity(schema, (JObject)rec.DeepClone());
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Touch();
            J.Obj(Data, "entities", true)[entity.Schema.GUID.ToString()] = entity.Fields.DeepClone();
            Doc.RememberSchema(entity.Schema);
        }

        // ---- dependencies (deletion cascades and connections) ----
        /// <summary>True when this element cannot exist without <paramref name="id"/> (tags, insulation, dimensions, viewports...).</summary>
        internal virtual bool DependsOn(long id) => J.Id(Data, "hostId") == id || (J.Id(Data, "ownerViewId") == id);
        /// <summary>Drops what this element keeps of a deleted element (connections).</summary>
        internal virtual void OnElementDeleted(long id)
        {
            if (J.Arr(Data, "connections") is JArray conns && conns.OfType<JObject>().Any(c => J.Id(c, "element") == id))
            {
                Touch();
                foreach (var c in conns.OfType<JObject>().Where(c => J.Id(c, "element") == id).ToList()) c.Remove();
            }
        }
        internal virtual void OnLocationChanged() { }

        /// <summary>
        /// Dispose does nothing in this stub, while Revit's Dispose releases the element's API
        /// wrapper.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => GetType().Name + " " + Id;
    }

    public class ElementType : Element
    {
        internal ElementType() { }
        public string FamilyName => J.Str(Data, "familyName") ?? (Doc.GetElement(J.EId(Data, "familyId"))?.Name ?? "");

        public virtual ElementType Duplicate(string name)
        {
            if (Doc.ElementsOfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name '" + name + "' is already in use.");
            var copy = (JObject)Data.DeepClone();
            copy.Remove("id");
            copy.Remove("uniqueId");
            copy["name"] = name;
            return (ElementType)Doc.AddElement(copy);
        }

        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) => null;
    }

    public class Category : APIObject
    {
        internal readonly Document Doc;
        internal readonly BuiltInCategory Bic;
        private readonly string _name;

        internal Category(Document doc, BuiltInCategory bic, string name)
        {
            Doc = doc; Bic = bic; _name = name;
        }

        public ElementId Id => new ElementId((long)Bic);
        public string Name => _name;
        public CategoryType CategoryType => Categories.TypeOf(Bic);
        public bool IsCuttable => Categories.IsCuttable(Bic);
        /// <summary>
        /// Parent is always null in this stub, even for a subcategory, while Revit returns the
        /// parent category of a subcategory.
        /// </summary>
        public Category Parent => null;
        /// <summary>
        /// SubCategories is always empty in this stub, while Revit returns the category's actual
        /// subcategories.
        /// </summary>
        public CategoryNameMap SubCategories => new CategoryNameMap();
        /// <summary>
        /// The view argument is ignored, so the answer depends only on the category type. Revit
        /// answers for the given view.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => CategoryType != CategoryType.Internal && CategoryType != CategoryType.Invalid;
        /// <summary>
        /// The graphics style type is ignored and a fixed weight is returned: 1 for annotation
        /// categories and 2 for all others. Revit returns the line weight set for that category and
        /// style type.
        /// </summary>
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => CategoryType == CategoryType.Annotation ? 1 : 2;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.CategoryOf(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId == null || categoryId == ElementId.InvalidElementId ? null : document.CategoryOf((BuiltInCategory)categoryId.Value);
    }

    public class CategoryNameMap : APIObject, System.Collections.IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Definition : APIObject
    {
        internal Definition(string name, string spec) { Name = name; Spec = spec; }
        internal readonly string Spec;
        public string Name { get; }
        public ForgeTypeId GetDataType() => SpecTypeId.FromSpec(Spec);
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, string spec, BuiltInParameter bip) : base(name, spec) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, string spec, Guid guid) : base(name, spec) { GUID = guid; }
        public Guid GUID { get; }
    }

    public class ParameterSet : APIObject, System.Collections.IEnumerable
    {
        private readonly List<Parameter> _items = new List<Parameter>();
        internal void Add(Parameter p) => _items.Add(p);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Parameter : APIObject
    {
        private readonly Element _owner;
        private readonly JObject _rec;
        private Func<object> _get;
        private Action<object> _set;
        private string _name;
        private string _spec;
        private StorageType _storage;
        private bool _readOnly;
        internal BuiltInParameter Bip;
        internal bool Present = true;

        internal Parameter(Element owner, JObject rec)
        {
            _owner = owner;
            _rec = rec;
            _name = J.Str(rec, "name") ?? "";
            _spec = J.Str(rec, "spec");
            Bip = BipOf(rec);
            _readOnly = J.Bool(rec, "readOnly");
            _storage = J.Enum(rec, "storage", StorageType.None);
            if (_storage == StorageType.None)
            {
                var v = rec["value"];
                _storage = v == null || v.Type == JTokenType.Null ? StorageType.String
                    : v.Type == JTokenType.Integer || v.Type == JTokenType.Boolean ? StorageType.Integer
                    : v.Type == JTokenType.Float ? StorageType.Double : StorageType.String;
            }
        }

        private Parameter(Element owner) { _owner = owner; }

        internal static Parameter Bound(Element owner, BuiltInParameter bip, string name, StorageType storage, string spec,
            Func<object> get, Action<object> set)
        {
            var p = new Parameter(owner)
            {
                Bip = bip, _name = name, _storage = storage, _spec = spec, _get = get, _set = set, _readOnly = set == null
            };
            return p;
        }

        internal static BuiltInParameter BipOf(JObject rec)
        {
            var s = J.Str(rec, "builtIn");
            if (s == null) return BuiltInParameter.INVALID;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return (BuiltInParameter)n;
            return Enum.TryParse<BuiltInParameter>(s, out var b) ? b : BuiltInParameter.INVALID;
        }

        public Definition Definition => Bip != BuiltInParameter.INVALID
            ? new InternalDefinition(_name, _spec, Bip)
            : IsShared ? new ExternalDefinition(_name, _spec, GUID) : new InternalDefinition(_name, _spec, BuiltInParameter.INVALID);

        public ElementId Id => Bip != BuiltInParameter.INVALID ? new ElementId((long)Bip) : new ElementId(J.Id(_rec, "id") >= 0 ? J.Id(_rec, "id") : 700000 + Math.Abs(_name.GetHashCode() % 100000));
        public bool IsShared => _rec != null && J.Str(_rec, "guid") != null;
        public Guid GUID => _rec != null && J.Str(_rec, "guid") is string g ? Guid.Parse(g) : Guid.Empty;
        public StorageType StorageType => _storage;
        public override bool IsReadOnly => _readOnly;
        public bool HasValue
        {
            get
            {
                var v = Raw();
                return v != null && !(v is string s && s.Length == 0 && _storage != StorageType.String) && !(v is JToken t && t.Type == JTokenType.Null);
            }
        }
        public bool UserModifiable => !_readOnly;
        public ForgeTypeId GetUnitTypeId()
        {
            if (_storage != StorageType.Double) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter does not hold a measurable value.");
            return new Units().GetFormatOptions(SpecTypeId.FromSpec(_spec)).GetUnitTypeId();
        }
        internal Element Element => _owner;

        private object Raw()
        {
            if (_get != null) return _get();
            var v = _rec["value"];
            if (v == null || v.Type == JTokenType.Null) return null;
            switch (_storage)
            {
                case StorageType.Double: return (double)v;
                case StorageType.Integer: return v.Type == JTokenType.Boolean ? ((bool)v ? 1 : 0) : (int)v;
                case StorageType.ElementId: return new ElementId((long)v);
                default: return (string)v;
            }
        }

        public double AsDouble() => Raw() is object o && _storage == StorageType.Double ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0.0;
        public int AsInteger() => Raw() is object o && _storage == StorageType.Integer ? Convert.ToInt32(o, CultureInfo.InvariantCulture) : 0;
        public string AsString() => _storage == StorageType.String ? Raw() as string : null;
        public ElementId AsElementId() => _storage == StorageType.ElementId ? (Raw() as ElementId ?? (Raw() is long l ? new ElementId(l) : ElementId.InvalidElementId)) : ElementId.InvalidElementId;

        public string AsValueString()
        {
            var raw = Raw();
            switch (_storage)
            {
                case StorageType.Double:
                    if (raw == null) return null;
                    return UnitFormatUtils.FormatSpec(_spec, AsDouble());
                case StorageType.Integer:
                    if (raw == null) return null;
                    if (_spec == "yesno") return AsInteger() != 0 ? "Yes" : "No";
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    return id == ElementId.InvalidElementId ? "<None>" : _owner.Doc.GetElement(id)?.Name ?? id.ToString();
                case StorageType.String:
                    return AsString();
                default:
                    return null;
            }
        }

        private bool Write(object value)
        {
            if (_readOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            _owner.Touch();
            if (_set != null) _set(value);
            else _rec["value"] = value is ElementId e ? new JValue(e.Value) : JToken.FromObject(value);
            return true;
        }

        public bool Set(double value) => _storage == StorageType.Double ? Write(value) : false;
        public bool Set(int value) => _storage == StorageType.Integer ? Write(value) : false;
        public bool Set(string value) => _storage == StorageType.String ? Write(value) : false;
        public bool Set(ElementId value) => _storage == StorageType.ElementId ? Write(value) : false;
    }

    public class Location : APIObject
    {
        internal readonly Element Owner;
        internal Location(Element owner) { Owner = owner; }

        public bool Move(XYZ translation) { ElementTransformUtils.Translate(Owner, translation); return true; }
        public bool Rotate(Line axis, double angle) { ElementTransformUtils.Rotate(Owner, axis, angle); return true; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Element owner) : base(owner) { }
        public Curve Curve
        {
            get => Owner.LocationCurveValue;
            set { Owner.Touch(); Owner.Data["curve"] = J.Of(value); Owner.OnLocationChanged(); }
        }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(Element owner) : base(owner) { }
        public XYZ Point
        {
            get => Owner.LocationPointValue;
            set
            {
                var old = Owner.LocationPointValue;
                Owner.Touch();
                Owner.Data["point"] = J.Of(value);
                if (old != null) ElementTransformUtils.ShiftDerived(Owner, value - old);
            }
        }
        public double Rotation => J.Dbl(Owner.Data, "rotation");
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is WorksetId w && Equals(w);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
}
