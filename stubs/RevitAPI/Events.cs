// Stand-in for Revit's API: Autodesk.Revit.DB.Events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2, TransactionRolledBack = 3,
        TransactionGroupRolledBack = 4,
    }

    public enum RevitAPIEventStatus { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public class RevitAPIEventArgs : EventArgs
    {
        /// <summary>
        /// Always false in this stub, so no event here can be cancelled, unlike Revit, where
        /// pre-events such as document closing can be cancelled.
        /// </summary>
        public bool Cancellable => false;
    }

    public class RevitAPISingleEventArgs : RevitAPIEventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs { }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        /// <summary>
        /// Always Succeeded here, whereas Revit reports whether the operation failed or was
        /// cancelled.
        /// </summary>
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }

    public class RevitAPIPreDocEventArgs : RevitAPIPreEventArgs
    {
        internal RevitAPIPreDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
    {
        internal RevitAPIPostDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
        internal DocumentClosingEventArgs(Document document) : base(document) { }
    }

    public class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs
    {
        /// <summary>Stand-in only: raised by the Revit stand-in program.</summary>
        public DocumentReloadedLatestEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs
    {
        /// <summary>Stand-in only: raised by the Revit stand-in program.</summary>
        public DocumentSynchronizedWithCentralEventArgs(Document document) : base(document) { }
    }

    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        private readonly FailuresAccessor _accessor;
        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) { ProcessingResult = result; }
        internal FailureProcessingResult ProcessingResult = FailureProcessingResult.Continue;
    }

    public class DocumentChangedEventArgs : RevitAPISingleEventArgs
    {
        private readonly Document _document;
        private readonly string _name;
        private readonly List<ElementId> _added, _modified, _deleted;

        internal DocumentChangedEventArgs(Document document, UndoOperation op, string name,
            List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
        {
            _document = document; Operation = op; _name = name; _added = added; _modified = modified; _deleted = deleted;
        }

        public UndoOperation Operation { get; }
        public Document GetDocument() => _document;
        public IList<string> GetTransactionNames() => new List<string> { _name };
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => _added.Where(id => filter.PassesFilter(_document, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => _modified.Where(id => filter.PassesFilter(_document, id)).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
    }
}
