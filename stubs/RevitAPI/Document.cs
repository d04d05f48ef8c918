// Stand-in for Revit's API: Document. It holds the elements read from a model file (JSON, see
// MODEL-FORMAT.md), keeps an undo journal per open transaction, and writes the model back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        public const string ModelFormat = "galvoto-revit-model/1";

        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly Dictionary<BuiltInCategory, Category> _categories = new Dictionary<BuiltInCategory, Category>();
        private readonly List<TxFrame> _frames = new List<TxFrame>();
        private readonly JObject _header;
        private long _nextId = 1000;
        private string _title;
        private Autodesk.Revit.Creation.Document _create;
        internal readonly List<FailureMessageAccessor> PendingFailures = new List<FailureMessageAccessor>();
        internal readonly List<string> CommittedTransactionNames = new List<string>();
        internal readonly Dictionary<string, Document> LinkedDocuments = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        internal ElementId ActiveViewIdValue = ElementId.InvalidElementId;

        internal Document(Application application, JObject model, string path)
        {
            Application = application ?? new Application();
            PathName = path ?? "";
            _header = model;
            _title = J.Str(model, "title") ?? (string.IsNullOrEmpty(path) ? "Project1" : System.IO.Path.GetFileNameWithoutExtension(path));
            IsWorkshared = J.Bool(model, "workshared");
            IsFamilyDocument = J.Bool(model, "familyDocument");
            if (J.Arr(model, "schemas") is JArray schemas)
                foreach (var s in schemas.OfType<JObject>()) ExtensibleStorage.Schema.Register(s);
            if (J.Arr(model, "elements") is JArray arr)
                foreach (var rec in arr.OfType<JObject>())
                {
                    var e = ElementFactory.Create(rec);
                    e.Attach(this, rec);
                    _elements[e.Id.Value] = e;
                    _nextId = Math.Max(_nextId, e.Id.Value + 1);
                }
            var active = J.Id(model, "activeViewId");
            if (active >= 0) ActiveViewIdValue = new ElementId(active);
            else if (ElementsOfType<View>().FirstOrDefault(v => !v.IsTemplate && v.ViewType != ViewType.DrawingSheet) is View first)
                ActiveViewIdValue = first.Id;
            Application.AddDocument(this);
        }

        /// <summary>Stand-in only: reads a model file (MODEL-FORMAT.md).</summary>
        public static Document Open(string path, Application application = null)
        {
            var model = JObject.Parse(File.ReadAllText(path));
            var format = J.Str(model, "format");
            if (format != null && format != ModelFormat)
                throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("Unknown model format '" + format + "' in " + path);
            return new Document(application, model, Path.GetFullPath(path));
        }

        /// <summary>Stand-in only: writes the document back to a model file (same format it reads).</summary>
        public void WriteModel(string path)
        {
            var model = new JObject
            {
                ["format"] = ModelFormat,
                ["title"] = _title,
            };
            if (IsWorkshared) model["workshared"] = true;
            if (ActiveViewIdValue != ElementId.InvalidElementId) model["activeViewId"] = ActiveViewIdValue.Value;
            var schemas = ExtensibleStorage.Schema.ToJson(UsedSchemas);
            if (schemas.Count > 0) model["schemas"] = schemas;
            model["elements"] = new JArray(_elements.Values.OrderBy(e => e.Id.Value).Select(e => e.Data.DeepClone()));
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, model.ToString(Formatting.Indented));
        }

        internal JObject Header => _header;
        internal readonly HashSet<Guid> UsedSchemas = new HashSet<Guid>();
        internal void RememberSchema(ExtensibleStorage.Schema schema) => UsedSchemas.Add(schema.GUID);

        public Application Application { get; }
        public string PathName { get; private set; }
        public string Title => _title;
        public bool IsWorkshared { get; }
        public bool IsFamilyDocument { get; }
        public bool IsLinked { get; internal set; }
        /// <summary>
        /// Fixed false in this stub, while Revit reports whether the document was opened detached
        /// from its central model.
        /// </summary>
        public bool IsDetached => false;
        /// <summary>
        /// Fixed false in this stub, while Revit reports whether the document is read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => _frames.Any(f => f.Kind != TxKind.Group);
        public bool IsModified { get; private set; }
        /// <summary>
        /// Always null in this stub, even when IsFamilyDocument is true, while in Revit a family
        /// document returns the family being edited.
        /// </summary>
        public Family OwnerFamily => null;

        /// <summary>The active view; the Revit stand-in program sets it (real Revit: UIDocument.ActiveView).</summary>
        public View ActiveView
        {
            get => GetElement(ActiveViewIdValue) as View;
            set => ActiveViewIdValue = value?.Id ?? ElementId.InvalidElementId;
        }

        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        public ProjectInfo ProjectInformation => ElementsOfType<ProjectInfo>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation => ElementsOfType<ProjectLocation>().FirstOrDefault() ?? (ProjectLocation)AddInternal("ProjectLocation", "Internal");

        private Element AddInternal(string cls, string name)
        {
            var rec = new JObject { ["class"] = cls, ["name"] = name };
            var e = ElementFactory.Create(rec);
            rec["id"] = _nextId++;
            e.Attach(this, rec);
            _elements[e.Id.Value] = e;
            return e;
        }

        // ---- element access ----
        internal IEnumerable<Element> AllElements => _elements.Values;
        internal IEnumerable<T> ElementsOfType<T>() where T : Element => _elements.Values.OfType<T>();
        internal bool IsAlive(Element e) => _elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        internal Category CategoryOf(JObject data)
        {
            var s = J.Str(data, "category");
            if (s == null) return null;
            if (long.TryParse(s, out var n)) return CategoryOf((BuiltInCategory)n);
            return Enum.TryParse<BuiltInCategory>(s, out var bic) ? CategoryOf(bic) : null;
        }

        internal Category CategoryOf(BuiltInCategory bic)
        {
            if (bic == BuiltInCategory.INVALID) return null;
            if (!_categories.TryGetValue(bic, out var c)) _categories[bic] = c = new Category(this, bic, Categories.NameOf(bic));
            return c;
        }

        /// <summary>Adds an element record (creation calls). The record gets a fresh id.</summary>
        internal Element AddElement(JObject rec)
        {
            RequireModifiable();
            rec["id"] = _nextId++;
            var e = ElementFactory.Create(rec);
            e.Attach(this, rec);
            _elements[e.Id.Value] = e;
            Top.Record(e, null);
            return e;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireModifiable();
            var deleted = new List<ElementId>();
            var queue = new Queue<ElementId>(elementIds);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                var e = GetElement(id);
                if (e == null) continue;
                Top.Record(e, (JObject)e.Data.DeepClone());
                _elements.Remove(id.Value);
                deleted.Add(id);
                foreach (var dep in _elements.Values.Where(x => x.DependsOn(id.Value)).Select(x => x.Id).ToList()) queue.Enqueue(dep);
                foreach (var other in _elements.Values.ToList()) other.OnElementDeleted(id.Value);
            }
            return deleted;
        }

        /// <summary>
        /// Does nothing in this stub, while Revit's Regenerate updates geometry and dependent data
        /// after changes.
        /// </summary>
        public void Regenerate() { }
        public bool Close(bool saveModified)
        {
            if (saveModified && !string.IsNullOrEmpty(PathName)) WriteModel(PathName);
            IsValidObject = false;
            Application.RemoveDocument(this);
            return true;
        }
        public bool Close() => Close(true);
        public void SaveAs(string filepath) { WriteModel(filepath); PathName = Path.GetFullPath(filepath); IsModified = false; }
        /// <summary>
        /// The options are ignored, so an existing file is always overwritten, while Revit throws
        /// when the file exists unless the options allow overwriting.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options) => SaveAs(filepath);
        /// <summary>
        /// A document with no path is not written but is still marked unmodified here, while Revit
        /// throws for a document that has never been saved.
        /// </summary>
        public void Save() { if (!string.IsNullOrEmpty(PathName)) WriteModel(PathName); IsModified = false; }
        public void Dispose() { }

        /// <summary>
        /// Gives fresh default units on every call rather than the units stored in the document, as
        /// Revit does.
        /// </summary>
        public Units GetUnits() => new Units();
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(J.Str(_header, "centralPath") ?? PathName) : null;
        /// <summary>
        /// Only linear dimension types and text note types are looked up, and every other group
        /// gives InvalidElementId here, while Revit returns that group's default type.
        /// </summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            switch (defaultTypeId)
            {
                case ElementTypeGroup.LinearDimensionType:
                    return ElementsOfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear)?.Id ?? ElementId.InvalidElementId;
                case ElementTypeGroup.TextNoteType:
                    return ElementsOfType<TextNoteType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
                default:
                    return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Builds a family document that holds only one text type and one label per type of the
        /// family, not the family's content. It also skips the check for an open transaction, in
        /// which case Revit throws.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || !loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            // The family document holds the family's label texts: one text type and label per type of the family.
            var elements = new JArray();
            var id = 1;
            foreach (var sym in ElementsOfType<FamilySymbol>().Where(s => J.Id(s.Data, "familyId") == loadedFamily.Id.Value))
            {
                var typeId = id++;
                elements.Add(new JObject { ["id"] = typeId, ["class"] = "TextElementType", ["name"] = sym.Name, ["textSize"] = J.Dbl(sym.Data, "textSize", 2.5 / 304.8), ["textFont"] = J.Str(sym.Data, "textFont") ?? "Arial" });
                elements.Add(new JObject { ["id"] = id++, ["class"] = "TextElement", ["category"] = "OST_GenericAnnotation", ["typeId"] = typeId, ["text"] = J.Str(sym.Data, "label") ?? "", ["coord"] = J.Of(XYZ.Zero) });
            }
            var model = new JObject { ["title"] = loadedFamily.Name, ["familyDocument"] = true, ["elements"] = elements };
            var fam = new Document(Application, model, null);
            fam.SourceFamily = loadedFamily;
            return fam;
        }
        internal Family SourceFamily;

        /// <summary>
        /// The load options are ignored and the target document is left unchanged: the call only
        /// returns the target's element with the source family's id, or else the source family
        /// itself, while Revit copies the family into the target.
        /// </summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument || SourceFamily == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This is not a family document.");
            return targetDocument.GetElement(SourceFamily.Id) as Family ?? SourceFamily;
        }

        public void ExportImage(ImageExportOptions options)
        {
            if (string.IsNullOrEmpty(options?.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("FilePath is empty.");
            ImageWriter.Write(this, ActiveView, options);
        }

        // ---- transactions (undo journal) ----
        internal enum TxKind { Transaction, Sub, Group }

        internal sealed class TxFrame
        {
            public TxKind Kind;
            public string Name;
            public readonly Dictionary<long, (Element Obj, JObject Original)> Journal = new Dictionary<long, (Element, JObject)>();
            public void Record(Element e, JObject original)
            {
                if (!Journal.ContainsKey(e.Id.Value)) Journal[e.Id.Value] = (e, original);
            }
        }

        private TxFrame Top => _frames.Count > 0 ? _frames[_frames.Count - 1] : throw NotModifiable();

        private static Exception NotModifiable() =>
            new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");

        internal void RequireModifiable()
        {
            if (!IsModifiable) throw NotModifiable();
        }

        internal void MarkModified(Element e)
        {
            RequireModifiable();
            if (!Top.Journal.ContainsKey(e.Id.Value)) Top.Record(e, (JObject)e.Data.DeepClone());
            IsModified = true;
        }

        internal TxFrame OpenFrame(TxKind kind, string name)
        {
            if (kind == TxKind.Sub && !IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            if (kind == TxKind.Transaction && IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            var f = new TxFrame { Kind = kind, Name = name };
            _frames.Add(f);
            if (kind == TxKind.Transaction) PendingFailures.Clear();
            return f;
        }

        internal bool HasOpenTransaction => _frames.Any(f => f.Kind == TxKind.Transaction);

        internal void CommitFrame(TxFrame f)
        {
            var i = _frames.LastIndexOf(f);
            if (i != _frames.Count - 1) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A nested transaction is still open.");
            _frames.RemoveAt(i);
            if (_frames.Count > 0)
            {
                var parent = _frames[_frames.Count - 1];
                foreach (var kv in f.Journal) if (!parent.Journal.ContainsKey(kv.Key)) parent.Journal[kv.Key] = kv.Value;
                if (f.Kind == TxKind.Transaction) RaiseChanged(f, UndoOperation.TransactionCommitted);
                return;
            }
            if (f.Kind == TxKind.Transaction) RaiseChanged(f, UndoOperation.TransactionCommitted);
            if (f.Kind == TxKind.Group && f.Journal.Count > 0) CommittedTransactionNames.Add(f.Name);
        }

        internal void RollBackFrame(TxFrame f)
        {
            var i = _frames.LastIndexOf(f);
            if (i < 0) return;
            while (_frames.Count > i + 1) RollBackFrame(_frames[_frames.Count - 1]);
            _frames.RemoveAt(i);
            var added = new List<ElementId>();
            var deleted = new List<ElementId>();
            var modified = new List<ElementId>();
            foreach (var kv in f.Journal)
            {
                var (obj, original) = kv.Value;
                var wasAlive = _elements.ContainsKey(kv.Key);
                if (original == null)
                {
                    _elements.Remove(kv.Key);
                    if (wasAlive) deleted.Add(new ElementId(kv.Key));
                }
                else
                {
                    obj.Data = original;
                    _elements[kv.Key] = obj;
                    (wasAlive ? modified : added).Add(new ElementId(kv.Key));
                }
            }
            if (f.Kind == TxKind.Transaction) PendingFailures.Clear();
            // Undoing a group undoes transactions it had committed: Revit reports that as a change.
            if (f.Kind == TxKind.Group && f.Journal.Count > 0)
                Application.RaiseDocumentChanged(new DocumentChangedEventArgs(this, UndoOperation.TransactionGroupRolledBack, f.Name, added, modified, deleted));
        }

        private void RaiseChanged(TxFrame f, UndoOperation op)
        {
            if (f.Journal.Count == 0) return;
            CommittedTransactionNames.Add(f.Name);
            var added = new List<ElementId>();
            var deleted = new List<ElementId>();
            var modified = new List<ElementId>();
            foreach (var kv in f.Journal)
            {
                var alive = _elements.ContainsKey(kv.Key);
                if (kv.Value.Original == null) { if (alive) added.Add(new ElementId(kv.Key)); }
                else if (!alive) deleted.Add(new ElementId(kv.Key));
                else modified.Add(new ElementId(kv.Key));
            }
            Application.RaiseDocumentChanged(new DocumentChangedEventArgs(this, op, f.Name, added, modified, deleted));
        }
    }

    internal static class ElementFactory
    {
        private static readonly string[] Namespaces =
        {
            "Autodesk.Revit.DB.", "Autodesk.Revit.DB.Mechanical.", "Autodesk.Revit.DB.Plumbing.", "Autodesk.Revit.DB.Electrical.",
        };

        public static Element Create(JObject rec)
        {
            var cls = J.Str(rec, "class") ?? "Element";
            foreach (var ns in Namespaces)
            {
                var t = typeof(Element).Assembly.GetType(ns + cls);
                if (t != null && typeof(Element).IsAssignableFrom(t) && !t.IsAbstract)
                    return (Element)Activator.CreateInstance(t, nonPublic: true);
            }
            throw new InvalidDataException("Unknown element class '" + cls + "' in the model file.");
        }
    }
}
