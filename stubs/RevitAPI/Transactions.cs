// Stand-in for Revit's API: transactions over the document's undo journal, and failure handling.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// What the three transaction kinds share: a frame in the document's undo journal that is started, then committed
    /// or rolled back once; disposing a started one rolls it back.
    /// </summary>
    public abstract class TransactionFrameScope : IDisposable
    {
        private protected readonly Document _doc;
        private readonly string _what;
        private Document.TxFrame _frame;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        private protected TransactionFrameScope(Document document, string what) { _doc = document; _what = what; }

        private protected TransactionStatus Open(Document.TxKind kind, string name)
        {
            _frame = _doc.OpenFrame(kind, name);
            return _status = TransactionStatus.Started;
        }
        private protected void EnsureStarted()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The {_what} has not been started.");
        }
        private protected TransactionStatus CommitFrame()
        {
            _doc.CommitFrame(_frame);
            return _status = TransactionStatus.Committed;
        }
        private protected TransactionStatus RollBackFrame()
        {
            _doc.RollBackFrame(_frame);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            return RollBackFrame();
        }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class Transaction : TransactionFrameScope
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) : base(document, "transaction") { Name = name; }

        public string Name { get; }
        /// <summary>
        /// A transaction with an empty name starts here without complaint, unlike Revit, which
        /// refuses to start a transaction that has no name.
        /// </summary>
        public TransactionStatus Start()
        {
            if (GetStatus() == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            return Open(Document.TxKind.Transaction, Name);
        }
        /// <summary>
        /// The name argument is ignored here, so the transaction keeps the name given to its
        /// constructor. Revit's Start(string) sets the transaction's name to the one passed.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        public TransactionStatus Commit()
        {
            EnsureStarted();
            var accessor = new FailuresAccessor(_doc, Name, _doc.PendingFailures.ToList());
            var result = FailureProcessingResult.Continue;
            if (accessor.Messages.Count > 0)
            {
                if (_options.Preprocessor != null) result = _options.Preprocessor.PreprocessFailures(accessor);
                if (result == FailureProcessingResult.Continue)
                {
                    var args = new FailuresProcessingEventArgs(accessor);
                    _doc.Application.RaiseFailuresProcessing(args);
                    result = args.ProcessingResult;
                }
                if (result == FailureProcessingResult.Continue && accessor.Messages.Any(m => m.GetSeverity() >= FailureSeverity.Error))
                    result = FailureProcessingResult.ProceedWithRollBack;
            }
            if (result == FailureProcessingResult.ProceedWithRollBack)
                return RollBackFrame();
            _doc.PendingFailures.Clear();
            return CommitFrame();
        }

        /// <summary>
        /// The options are ignored here and the rollback is a plain one. Revit applies the given
        /// failure handling options to the rollback.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();

        public bool IsValidObject => true;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options ?? new FailureHandlingOptions();
    }

    public class SubTransaction : TransactionFrameScope
    {
        public SubTransaction(Document document) : base(document, "sub-transaction") { }

        /// <summary>
        /// Starts even when no transaction is open on the document, unlike Revit, which allows a
        /// sub-transaction only inside an open transaction and throws otherwise.
        /// </summary>
        public TransactionStatus Start() => Open(Document.TxKind.Sub, "");
        public TransactionStatus Commit()
        {
            EnsureStarted();
            return CommitFrame();
        }
    }

    public class TransactionGroup : TransactionFrameScope
    {
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) : base(document, "transaction group") { Name = name; }

        public string Name { get; }
        public TransactionStatus Start()
        {
            if (_doc.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started inside an open transaction.");
            return Open(Document.TxKind.Group, Name);
        }
        /// <summary>
        /// Commit and Assimilate do the same here. In Revit, Commit keeps the group's transactions
        /// as separate undo steps, while Assimilate merges them into one.
        /// </summary>
        public TransactionStatus Commit() => Assimilate();
        public TransactionStatus Assimilate()
        {
            EnsureStarted();
            return CommitFrame();
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions : IDisposable
    {
        internal IFailuresPreprocessor Preprocessor;
        internal bool ClearAfterRollback;
        internal bool ForcedModalHandling = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) { ForcedModalHandling = forcedModalHandling; return this; }
        /// <summary>
        /// The flag is dropped here, unlike Revit, which records it in the options.
        /// </summary>
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) => this;
        public void Dispose() { }
    }

    public class GuidEnum
    {
        internal GuidEnum(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is GuidEnum g && g.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class FailureDefinitionId : GuidEnum
    {
        public FailureDefinitionId(Guid guid) : base(guid) { }
    }

    public static class BuiltInFailures
    {
        public static class EditingFailures
        {
            public static FailureDefinitionId CannotEditDeletedWorkset { get; } = new FailureDefinitionId(new Guid("b5f8bc35-4d43-4b5c-a0a5-8b7b3d0e0e01"));
        }
        internal static readonly FailureDefinitionId Generic = new FailureDefinitionId(new Guid("b5f8bc35-4d43-4b5c-a0a5-8b7b3d0e0e02"));
    }

    public class FailureMessageAccessor : IDisposable
    {
        private readonly string _text;
        private readonly FailureSeverity _severity;
        private readonly List<ElementId> _ids;
        private readonly FailureDefinitionId _def;
        internal FailureMessageAccessor(string text, FailureSeverity severity, IEnumerable<ElementId> ids, FailureDefinitionId def = null)
        {
            _text = text; _severity = severity; _ids = ids?.ToList() ?? new List<ElementId>(); _def = def ?? BuiltInFailures.Generic;
        }
        public string GetDescriptionText() => _text;
        public FailureSeverity GetSeverity() => _severity;
        public ICollection<ElementId> GetFailingElementIds() => _ids.ToList();
        public FailureDefinitionId GetFailureDefinitionId() => _def;
        /// <summary>
        /// Whether a failure has a resolution, and its caption, follow only from severity here. In
        /// Revit they come from the failure's definition.
        /// </summary>
        public bool HasResolutions() => _severity == FailureSeverity.Error;
        public string GetDefaultResolutionCaption() => _severity == FailureSeverity.Error ? "Delete Element(s)" : "";
        public void Dispose() { }
    }

    public class FailuresAccessor : IDisposable
    {
        private readonly Document _doc;
        private readonly string _name;
        internal readonly List<FailureMessageAccessor> Messages;
        internal FailuresAccessor(Document doc, string name, List<FailureMessageAccessor> messages) { _doc = doc; _name = name; Messages = messages; }
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => Messages.Where(m => m.GetSeverity() == severity).ToList();
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure is not a warning.");
            Messages.Remove(failure);
            _doc.PendingFailures.Remove(failure);
        }
        public void DeleteAllWarnings() { foreach (var m in Messages.Where(m => m.GetSeverity() == FailureSeverity.Warning).ToList()) DeleteWarning(m); }
        public string GetTransactionName() => _name;
        public Document GetDocument() => _doc;
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Max(m => m.GetSeverity());
        public void Dispose() { }
    }
}
