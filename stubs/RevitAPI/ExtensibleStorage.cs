// Stand-in for Revit's API: extensible storage. Schemas live in the session (and are written with
// the documents that use them); entities are stored in the element's record and read back typed.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public class Field : IDisposable
    {
        internal Field(string name, Type valueType, bool isArray) { FieldName = name; ValueType = valueType; IsArray = isArray; }
        public string FieldName { get; }
        public Type ValueType { get; }
        internal bool IsArray { get; }
        public void Dispose() { }
    }

    public class Schema : IDisposable
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields;

        internal Schema(Guid guid, string name, IEnumerable<Field> fields) { GUID = guid; SchemaName = name; Fields = fields.ToList(); }

        public Guid GUID { get; }
        public string SchemaName { get; }
        /// <summary>
        /// Always true in this stub; in Revit a schema object stops being valid once the schema has
        /// been erased.
        /// </summary>
        public bool IsValidObject => true;
        public Field GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => Fields.ToList();

        public static Schema Lookup(Guid guid) => Registry.TryGetValue(guid, out var s) ? s : null;
        public static IList<Schema> ListSchemas() => Registry.Values.ToList();

        internal static void Add(Schema s) => Registry[s.GUID] = s;

        private static readonly Dictionary<string, Type> TypeNames = new Dictionary<string, Type>
        {
            ["int"] = typeof(int), ["short"] = typeof(short), ["byte"] = typeof(byte), ["double"] = typeof(double), ["float"] = typeof(float),
            ["bool"] = typeof(bool), ["string"] = typeof(string), ["guid"] = typeof(Guid), ["elementId"] = typeof(ElementId), ["xyz"] = typeof(XYZ),
        };

        internal static void Register(JObject o)
        {
            var guid = Guid.Parse(J.Str(o, "guid"));
            if (Registry.ContainsKey(guid)) return;
            var fields = (J.Arr(o, "fields") ?? new JArray()).OfType<JObject>().Select(f =>
                new Field(J.Str(f, "name"), TypeNames.TryGetValue(J.Str(f, "type") ?? "string", out var t) ? t : typeof(string), J.Bool(f, "array")));
            Add(new Schema(guid, J.Str(o, "name"), fields));
        }

        internal static JArray ToJson(IEnumerable<Guid> guids)
        {
            var arr = new JArray();
            foreach (var g in guids)
            {
                var s = Lookup(g);
                if (s == null) continue;
                arr.Add(new JObject
                {
                    ["guid"] = s.GUID.ToString(), ["name"] = s.SchemaName,
                    ["fields"] = new JArray(s.Fields.Select(f => new JObject
                    {
                        ["name"] = f.FieldName, ["type"] = TypeNames.FirstOrDefault(kv => kv.Value == f.ValueType).Key ?? "string", ["array"] = f.IsArray,
                    })),
                });
            }
            return arr;
        }

        public void Dispose() { }
    }

    public class FieldBuilder : IDisposable
    {
        internal FieldBuilder() { }
        public FieldBuilder SetDocumentation(string documentation) => this;
        /// <summary>
        /// The spec is ignored here and never required, whereas Revit wants a spec on
        /// floating-point fields such as double and XYZ before the schema can be finished.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) => this;
        public void Dispose() { }
    }

    public class SchemaBuilder : IDisposable
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name;

        public SchemaBuilder(Guid guid)
        {
            if (Schema.Lookup(guid) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
            _guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (string.IsNullOrEmpty(schemaName) || !char.IsLetter(schemaName[0]) || !schemaName.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schema name is not a valid identifier.");
            _name = schemaName;
            return this;
        }
        /// <summary>
        /// Access levels and the vendor id are ignored here, so no entity read or write is ever
        /// refused, unlike Revit, which limits vendor and application access to the matching
        /// add-in.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;

        /// <summary>
        /// Any field name and any type are taken here; Revit throws for names that are not valid
        /// identifiers and for value types it cannot store.
        /// </summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) { AddField(fieldName, fieldType, false); return new FieldBuilder(); }
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) { AddField(fieldName, fieldType, true); return new FieldBuilder(); }

        private void AddField(string name, Type type, bool array)
        {
            if (_fields.Any(f => f.FieldName == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field '" + name + "' is already defined.");
            _fields.Add(new Field(name, type, array));
        }

        public Schema Finish()
        {
            // A schema name that was never set becomes "Schema" here, where Revit will not finish
            // a builder without one.
            var s = new Schema(_guid, _name ?? "Schema", _fields);
            Schema.Add(s);
            return s;
        }

        public void Dispose() { }
    }

    public class Entity : IDisposable
    {
        internal readonly JObject Fields;
        public Entity() { Fields = null; Schema = null; }
        public Entity(Schema schema) { Schema = schema; Fields = new JObject(); }
        internal Entity(Schema schema, JObject fields) { Schema = schema; Fields = fields; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null && Fields != null;
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;

        private Field FieldOf(string name) =>
            Schema?.GetField(name) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field '" + name + "' is not in the schema.");

        public FieldType Get<FieldType>(string fieldName)
        {
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            var f = FieldOf(fieldName);
            var tok = Fields[fieldName];
            if (f.IsArray)
            {
                var arr = (tok as JArray ?? new JArray()).Select(t => FromToken(t, f.ValueType));
                var listType = typeof(List<>).MakeGenericType(f.ValueType);
                var list = (System.Collections.IList)Activator.CreateInstance(listType);
                foreach (var v in arr) list.Add(v);
                return (FieldType)list;
            }
            if (tok == null) return (FieldType)Default(f.ValueType);
            return (FieldType)FromToken(tok, typeof(FieldType) == typeof(object) ? f.ValueType : typeof(FieldType));
        }

        /// <summary>
        /// The unit is ignored and the stored value comes back unchanged; Revit converts the value
        /// into the given unit.
        /// </summary>
        public FieldType Get<FieldType>(string fieldName, ForgeTypeId unitTypeId) => Get<FieldType>(fieldName);

        /// <summary>
        /// Nothing checks that the value's type matches the field's type here; Revit throws when
        /// they differ.
        /// </summary>
        public void Set<FieldType>(string fieldName, FieldType value)
        {
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            var f = FieldOf(fieldName);
            if (f.IsArray)
            {
                var arr = new JArray();
                foreach (var v in (System.Collections.IEnumerable)value ?? new object[0]) arr.Add(ToToken(v));
                Fields[fieldName] = arr;
            }
            else Fields[fieldName] = ToToken(value);
        }

        public void Set<FieldType>(string fieldName, FieldType value, ForgeTypeId unitTypeId) => Set(fieldName, value);

        private static object Default(Type t) => t == typeof(string) ? "" : t == typeof(ElementId) ? ElementId.InvalidElementId : t == typeof(XYZ) ? XYZ.Zero : t.IsValueType ? Activator.CreateInstance(t) : null;

        private static JToken ToToken(object v)
        {
            switch (v)
            {
                case null: return JValue.CreateNull();
                case ElementId id: return new JObject { ["elementId"] = id.Value };
                case XYZ p: return J.Of(p);
                case Guid g: return g.ToString();
                default: return JToken.FromObject(v);
            }
        }

        private static object FromToken(JToken t, Type type)
        {
            if (type == typeof(ElementId)) return new ElementId(t is JObject o ? (long)o["elementId"] : (long)t);
            if (type == typeof(XYZ)) return J.Xyz(t);
            if (type == typeof(Guid)) return Guid.Parse((string)t);
            return t.ToObject(type);
        }

        public void Dispose() { }
    }
}
