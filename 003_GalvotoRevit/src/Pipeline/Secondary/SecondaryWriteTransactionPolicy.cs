using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.Secondary
{
    /// <summary>A secondary group write failure after which the tagging run cannot be kept.</summary>
    public sealed class SecondaryWriteFatalException : Exception
    {
        public SecondaryWriteFatalException(string message)
            : base(message)
        {
        }

        public SecondaryWriteFatalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>How the secondary writer reads transaction statuses.</summary>
    internal static class SecondaryWriteTransactionPolicy
    {
        public static bool IsStarted(TransactionStatus status) => status == TransactionStatus.Started;

        public static bool IsCommitted(TransactionStatus status) => status == TransactionStatus.Committed;

        public static bool IsRolledBack(TransactionStatus status) => status == TransactionStatus.RolledBack;

        /// <summary>
        /// A commit that failed is only recoverable when the outer transaction ended rolled back, either by the
        /// failed commit itself or by the rollback after it; anything else leaves it in no final state.
        /// </summary>
        public static bool IsFatalOuterCommitFailure(TransactionStatus commitStatus, TransactionStatus rollbackStatus)
            => !IsCommitted(commitStatus) && !IsRolledBack(commitStatus) && !IsRolledBack(rollbackStatus);
    }
}
