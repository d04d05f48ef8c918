/*
 * Wraps a Revit TransactionGroup as an IAtomicTaggingTransaction, so the transactions run inside
 * it are either merged into one by Assimilate or discarded together by RollBack. The expected
 * order is construct, Start, then Assimilate or RollBack, then Dispose. Any status other than the
 * expected one is raised as an InvalidOperationException rather than ignored.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

internal sealed class RevitAtomicTaggingTransaction : IAtomicTaggingTransaction, IDisposable
{
    private readonly TransactionGroup _transactionGroup;

    public RevitAtomicTaggingTransaction(Document document, string transactionGroupName)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));
        if (string.IsNullOrWhiteSpace(transactionGroupName))
            throw new ArgumentException("Transaction group name is required.", nameof(transactionGroupName));

        _transactionGroup = new TransactionGroup(document, transactionGroupName);
    }

    public bool IsStarted => _transactionGroup.GetStatus() == TransactionStatus.Started;

    public void Start()
    {
        var status = _transactionGroup.Start();
        if (status != TransactionStatus.Started)
            throw new InvalidOperationException($"Tagging transaction group did not start. Status: {status}.");
    }

    public void Assimilate()
    {
        var status = _transactionGroup.Assimilate();
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException($"Tagging transaction group was not assimilated. Status: {status}.");
    }

    /// <summary>
    /// Does nothing unless the group is currently Started. This lets a cleanup path call it after a
    /// successful Assimilate or a failed Start without raising an error.
    /// </summary>
    public void RollBack()
    {
        if (!IsStarted)
            return;

        var status = _transactionGroup.RollBack();
        if (status != TransactionStatus.RolledBack)
            throw new InvalidOperationException($"Tagging transaction group was not rolled back. Status: {status}.");
    }

    public void Dispose()
    {
        _transactionGroup.Dispose();
    }
}
