// Stand-in for Revit's API: Autodesk.Revit.ApplicationServices (the session's application objects).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : APIObject
    {
        private readonly List<Document> _documents = new List<Document>();
        private int _newProjects;

        /// <summary>Stand-in only: the Revit stand-in program creates the session's application.</summary>
        public Application() { }

        /// <summary>
        /// Fixed values in this stub; Revit reports the release, name and build of the session that
        /// is actually running.
        /// </summary>
        public string VersionNumber => "2024";
        public string VersionName => "Autodesk Revit 2024";
        public string VersionBuild => "24.0.4.427";
        public string Language => "English_USA";
        public double ShortCurveTolerance => 1.0 / 256.0;

        public DocumentSet Documents
        {
            get
            {
                var set = new DocumentSet();
                foreach (var d in _documents) set.Insert(d);
                return set;
            }
        }

        internal void AddDocument(Document d) { if (!_documents.Contains(d)) _documents.Add(d); }
        internal void RemoveDocument(Document d)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d));
            _documents.Remove(d);
        }

        public Document OpenDocumentFile(string fileName) => Document.Open(fileName, this);

        /// <summary>A new, unsaved project from the template (a model file); Revit's templates ship beside Revit.exe in Templates/.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var file = System.IO.File.Exists(templateFileName) ? templateFileName
                : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", System.IO.Path.GetFileName(templateFileName ?? ""));
            var model = System.IO.File.Exists(file) ? Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file)) : new Newtonsoft.Json.Linq.JObject();
            model["title"] = "Project" + ++_newProjects;
            return new Document(this, model, null);
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        /// <summary>
        /// No member of this stub invokes DocumentReloadedLatest or
        /// DocumentSynchronizedWithCentral, so their handlers never run here; Revit raises them
        /// after a reload latest and after a synchronize with central.
        /// </summary>
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        internal void RaiseFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);
    }

    public class ControlledApplication : APIObject
    {
        /// <summary>Stand-in only: wraps the session's application for IExternalApplication.OnStartup.</summary>
        public ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionName => Application.VersionName;
        public string VersionBuild => Application.VersionBuild;
    }
}

namespace Autodesk.Revit.DB
{
    public class DocumentSet : APIObject, System.Collections.IEnumerable
    {
        private readonly List<Document> _items = new List<Document>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Document d) { if (_items.Contains(d)) return false; _items.Add(d); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
