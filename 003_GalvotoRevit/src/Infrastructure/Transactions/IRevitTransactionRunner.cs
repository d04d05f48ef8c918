/*
 * Runs a caller's operation on a Revit document under a named transaction, with or without a
 * result.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Infrastructure.Transactions;

public interface IRevitTransactionRunner
{
    void Run(string transactionName, Action<Document> operation);

    T Run<T>(string transactionName, Func<Document, T> operation);
}
