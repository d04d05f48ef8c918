/*
 * Runs caller-supplied work inside a tagging transaction. It starts the transaction and lets the
 * work's returned decision choose between assimilating and rolling back. It runs the optional
 * hooks only on the assimilate path and disposes the transaction on every exit.
 */
using System;

namespace Galvoto.Revit.Pipeline;

public sealed record AtomicTaggingWorkResult<T>(
    T Value,
    AtomicTaggingDecision Decision);

public sealed class AtomicTaggingOrchestrator
{
    public T Execute<T>(
        IAtomicTaggingTransaction transaction,
        Func<AtomicTaggingWorkResult<T>> executeWork,
        Action<T>? beforeAssimilate = null,
        Action? beforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(executeWork);

        try
        {
            transaction.Start();
            var result = executeWork();
            if (result.Decision == AtomicTaggingDecision.Assimilate)
            {
                beforeAssimilate?.Invoke(result.Value);
                beforeCommit?.Invoke();
                transaction.Assimilate();
            }
            else
            {
                transaction.RollBack();
            }

            return result.Value;
        }
        catch
        {
            // An exception from the work or from either hook lands here. Rollback is guarded by
            // IsStarted, and the exception is then rethrown.
            if (transaction.IsStarted)
            {
                transaction.RollBack();
            }

            throw;
        }
        finally
        {
            transaction.Dispose();
        }
    }
}
