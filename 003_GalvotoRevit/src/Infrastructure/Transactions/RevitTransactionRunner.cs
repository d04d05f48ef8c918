/*
 * Runs a caller's delegate against the current Revit document inside a named transaction and
 * commits it. If Revit does not commit, it throws with the failure messages captured during
 * commit. Both overloads follow the same steps, and the generic one also returns the delegate's
 * value. A failure in the delegate rolls the transaction back and rethrows the original exception.
 */
using Autodesk.Revit.DB;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Infrastructure.Transactions;

public sealed class RevitTransactionRunner : IRevitTransactionRunner
{
    private readonly IRevitContextAccessor _contextAccessor;

    public RevitTransactionRunner(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    public void Run(string transactionName, Action<Document> operation)
    {
        Guard.ThrowIfNullOrWhiteSpace(transactionName, nameof(transactionName));
        Guard.ThrowIfNull(operation, nameof(operation));

        var document = GetRequiredDocument();
        // Each call gets its own transaction, and the using disposes it on every exit path.
        using var transaction = new Transaction(document, transactionName);

        var failureOptions = transaction.GetFailureHandlingOptions();
        // A fresh preprocessor per call keeps one run's failure messages out of the next run's
        // error.
        var diagnostics = new CaptureFailureMessagesPreprocessor();
        failureOptions.SetFailuresPreprocessor(diagnostics);
        transaction.SetFailureHandlingOptions(failureOptions);

        // Start is outside the try, so if it throws there is nothing to roll back.
        transaction.Start();

        try
        {
            operation(document);
            var status = transaction.Commit();
            // Any status other than Committed, such as RolledBack, becomes an exception whose text
            // lists the captured messages, e.g. "[Error] ...; [Warning] ...".
            if (status != TransactionStatus.Committed)
            {
                var extra = diagnostics.FailureMessages.Count > 0
                    ? " Revit failure messages: [" + string.Join("; ", diagnostics.FailureMessages) + "]"
                    : " No failure messages captured: check Revit's failure API output.";
                throw new InvalidOperationException(
                    $"Transaction '{transactionName}' was not committed by Revit. " +
                    $"Status: {status}.{extra}");
            }
        }
        catch
        {
            // Only a throw from the delegate leaves the transaction in Started. After Commit the
            // status has already changed, so no rollback is attempted and the exception is
            // rethrown.
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            throw;
        }
    }

    public T Run<T>(string transactionName, Func<Document, T> operation)
    {
        Guard.ThrowIfNullOrWhiteSpace(transactionName, nameof(transactionName));
        Guard.ThrowIfNull(operation, nameof(operation));

        var document = GetRequiredDocument();
        using var transaction = new Transaction(document, transactionName);

        var failureOptions = transaction.GetFailureHandlingOptions();
        var diagnostics = new CaptureFailureMessagesPreprocessor();
        failureOptions.SetFailuresPreprocessor(diagnostics);
        transaction.SetFailureHandlingOptions(failureOptions);

        transaction.Start();

        try
        {
            // The value is returned only after a successful commit. If the commit fails it is
            // discarded with the thrown exception.
            var result = operation(document);
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                var extra = diagnostics.FailureMessages.Count > 0
                    ? " Revit failure messages: [" + string.Join("; ", diagnostics.FailureMessages) + "]"
                    : " No failure messages captured: check Revit's failure API output.";
                throw new InvalidOperationException(
                    $"Transaction '{transactionName}' was not committed by Revit. " +
                    $"Status: {status}.{extra}");
            }

            return result;
        }
        catch
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            throw;
        }
    }

    private Document GetRequiredDocument()
    {
        // GetRequiredContext supplies the context. A null Document is turned into an exception
        // here, before any transaction is created.
        var document = _contextAccessor.GetRequiredContext().Document;
        return document ?? throw new InvalidOperationException(
            "RunTransaction: no active REVIT document is available in the current context. " +
            "Open a project document before running write operations.");
    }

    // Captures Revit failure messages during transaction commit so they can be
    // included in the exception thrown when the commit does not succeed.
    private class CaptureFailureMessagesPreprocessor : IFailuresPreprocessor
    {
        public List<string> FailureMessages { get; } = new List<string>();

        /// <summary>
        /// Records each failure as "[severity] description" and returns Continue, so it only
        /// observes and leaves resolving the failures to Revit.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();
            foreach (var msg in messages)
            {
                var severity = msg.GetSeverity();
                var description = msg.GetDescriptionText();
                FailureMessages.Add($"[{severity}] {description}");
            }
            return FailureProcessingResult.Continue;
        }
    }
}
