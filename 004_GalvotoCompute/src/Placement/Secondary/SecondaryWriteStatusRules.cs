namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Revit transaction status is intentionally decided outside the TaskCompletionSource callback.
/// Tag removal and transaction rollback are recoverable write failures; every other non-committed
/// status latches the host error state.
/// </summary>
public static class SecondaryWriteStatusRules
{
    public static bool IsFatalOuterCommitFailure(
        bool isCommitted, bool isPending, bool isRolledBack)
    {
        // Committed is checked first, so it wins over the pending and rolled-back flags.
        if (isCommitted)
        {
            return false;
        }
        if (isPending)
        {
            // The outer transaction has already been committed. A pending or failed
            // compensating operation leaves the session rollback state unknown and
            // therefore cannot consume the recoverable non-fatal error budget.
            return true;
        }
        // Not committed and not pending: the failure is fatal unless it was rolled back.
        return !isRolledBack;
    }

    public static bool CanReturnFailedBatchAfterRollback(bool isRolledBack) => isRolledBack;
}
